/*
 * A dialog that runs an install or an update on a background thread. Start launches Work, either
 * from the button or, in update mode, as soon as the form is shown. Work fetches the release,
 * unpacks runtime and app through Part, places the launcher, fetches the browser and registers the
 * program. All control changes go through Ui, which posts them to the UI thread. The progress bar
 * uses fixed ranges: runtime 0–55, app 55–70, browser done at 95, finished at 100.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Windows.Forms;

class SetupForm : Form
{
    readonly bool update;
    readonly Label title, status, note;
    readonly ProgressBar bar;
    readonly Button go, cancel;
    Thread worker;
    /// <summary>
    /// Volatile because the UI thread sets it and the worker reads it inside the download callback.
    /// </summary>
    volatile bool cancelled;
    /// <summary>
    /// Read and written only on the UI thread, inside the click handler and the Ui callback.
    /// </summary>
    bool finished;

    public SetupForm(bool update)
    {
        this.update = update;
        Text = update ? "Updating AI Video Studio" : "Install AI Video Studio";
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(560, 250);
        BackColor = Color.White;
        Font = new Font("Segoe UI", 9.5f);

        var panel = new Panel { BackColor = Color.FromArgb(11, 18, 32), Bounds = new Rectangle(0, 0, 560, 64) };
        Controls.Add(panel);

        title = new Label { Text = update ? "Updating AI Video Studio" : "AI Video Studio",
            ForeColor = Color.White, Font = new Font("Segoe UI Semibold", 16), Bounds = new Rectangle(20, 14, 520, 36) };
        panel.Controls.Add(title);

        note = new Label
        {
            Text = update
                ? "Getting the newest version. Your videos, settings and sign-in are kept."
                : "Turns a prompt into a finished YouTube tutorial video.\n" +
                  "About 300 MB is downloaded; it takes a few minutes on a normal connection.",
            Bounds = new Rectangle(20, 78, 520, 44)
        };
        Controls.Add(note);

        bar = new ProgressBar { Bounds = new Rectangle(20, 130, 520, 18) };
        Controls.Add(bar);

        status = new Label { Bounds = new Rectangle(20, 154, 520, 40), ForeColor = Color.FromArgb(90, 101, 119) };
        Controls.Add(status);

        go = new Button { Text = update ? "Updating..." : "Install", Bounds = new Rectangle(330, 205, 110, 32) };
        // Once finished is true, the same button opens the installed app instead of starting work.
        go.Click += delegate { if (finished) { Process.Start(Paths.InstalledExe); Close(); } else Start(); };
        Controls.Add(go);

        cancel = new Button { Text = "Cancel", Bounds = new Rectangle(450, 205, 90, 32) };
        // The worker is a background thread, so closing the form does not keep the process alive.
        // A running download also stops at its next progress report, which throws when cancelled
        // is set.
        cancel.Click += delegate { cancelled = true; Close(); };
        Controls.Add(cancel);

        AcceptButton = go;
        // Update mode starts by itself, with the button disabled until work ends.
        if (update) { go.Enabled = false; Shown += delegate { Start(); }; }
    }

    /// <summary>
    /// Actions are queued with BeginInvoke without waiting, and are dropped when the form has no
    /// window handle.
    /// </summary>
    void Ui(Action a) { if (IsHandleCreated) BeginInvoke(a); }
    void Say(string s) { Ui(() => status.Text = s); }

    void Start()
    {
        go.Enabled = false;
        worker = new Thread(Work);
        worker.IsBackground = true;
        worker.Start();
    }

    void Work()
    {
        try
        {
            Say("Checking the latest version...");
            var rel = Net.Latest();
            // A 404 (null) or a release with no version both end here, as the error shown to the
            // user.
            if (rel == null || Net.S(rel, "version") == "")
                throw new Exception("No download is published on https://studio.avs.example yet. Please try again later.");
            var files = Net.D(rel, "files");

            Directory.CreateDirectory(Paths.InstallDir);
            // Only updates stop running copies before files are replaced.
            if (update) Setup.StopRunning();

            Part(Net.D(files, "runtime"), Paths.Runtime, "Python runtime", 0, 55);
            Part(Net.D(files, "app"), Paths.App, "AI Video Studio " + Net.S(rel, "version"), 55, 70);

            Setup.PlaceExe(Net.D(files, "setup"), s => Say(s));

            Say("Downloading the recording browser (one time, about 150 MB)...");
            // Marquee style, because the browser install reports no progress of its own.
            Ui(() => bar.Style = ProgressBarStyle.Marquee);
            Setup.InstallBrowser();
            Ui(() => { bar.Style = ProgressBarStyle.Continuous; bar.Value = 95; });

            Setup.Register(Net.S(rel, "version"));

            Ui(() => bar.Value = 100);
            Ui(delegate
            {
                finished = true;
                status.Text = "Done. AI Video Studio " + Net.S(rel, "version") + " is installed.";
                go.Text = "Open";
                go.Enabled = true;
                cancel.Text = "Close";
                // An update reopens the app and closes the dialog without waiting for a click.
                if (update) { Process.Start(Paths.InstalledExe); Close(); }
            });
        }
        catch (Exception e)
        {
            // A failure after Cancel, including the OperationCanceledException from the download
            // callback, is not reported.
            if (cancelled) return;
            Ui(delegate
            {
                status.Text = "";
                MessageBox.Show(this, "Could not finish: " + e.Message +
                    "\n\nCheck the internet connection and try again.", Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                // Try again calls Start on a new thread, and Part skips parts whose marker already
                // matches.
                go.Text = "Try again"; go.Enabled = true;
            });
        }
    }

    void Part(System.Collections.Generic.Dictionary<string, object> f, string dest, string what, int p0, int p1)
    {
        if (f == null) throw new Exception("The release has no " + what + " file.");
        string sha = Net.S(f, "sha256");

        string marker = Path.Combine(dest, ".sha256");
        // The .sha256 marker holds the hash of the archive unpacked into dest. A match means the
        // part is already current, so the bar jumps to the end of its range.
        if (File.Exists(marker) && File.ReadAllText(marker).Trim() == sha) { Ui(() => bar.Value = p1); return; }

        string tmp = Path.Combine(Path.GetTempPath(), "avs-" + Net.S(f, "name"));
        Say("Downloading " + what + "...");
        string got = Net.Download(Net.S(f, "url"), tmp, (done, total) =>
        {
            if (cancelled) throw new OperationCanceledException();
            // The download fills 85% of the part's range. For example, halfway through the
            // runtime: 0 + 55 * 0.85 * 0.5 = 23.375, so 23. The rest of the range is reached at
            // the end of the method.
            int pct = total > 0 ? (int)(p0 + (p1 - p0) * 0.85 * done / total) : p0;
            Ui(() => { bar.Value = Math.Min(100, pct); status.Text = "Downloading " + what + ": " +
                (done >> 20) + " of " + (total >> 20) + " MB"; });
        });
        if (!string.Equals(got, sha, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(tmp);
            throw new Exception(what + " download was damaged (checksum). Please try again.");
        }

        Say("Unpacking " + what + "...");
        string stage = dest + ".new";
        // A staging folder left by an earlier failed run is removed first, because
        // ZipFile.ExtractToDirectory throws if a file already exists there.
        if (Directory.Exists(stage)) Directory.Delete(stage, true);
        ZipFile.ExtractToDirectory(tmp, stage);
        // The marker is written only after extraction succeeds, so a half-unpacked folder never
        // carries a matching marker.
        File.WriteAllText(Path.Combine(stage, ".sha256"), sha);
        File.Delete(tmp);

        string old = dest + ".old";
        if (Directory.Exists(old)) Directory.Delete(old, true);
        // Swap step: the current folder becomes .old and staging takes its place.
        if (Directory.Exists(dest)) Directory.Move(dest, old);
        Directory.Move(stage, dest);
        // A failed cleanup is ignored, and the next run deletes the leftover .old before its own
        // swap.
        try { if (Directory.Exists(old)) Directory.Delete(old, true); } catch { }
        Ui(() => bar.Value = p1);
    }
}

/*
 * Installation steps used by SetupForm and Program. These are: placing the launcher exe, fetching
 * the Playwright Chromium browser through the bundled Python, adding shortcuts and an uninstall
 * entry under HKEY_CURRENT_USER, stopping processes that run from the install folder, and
 * uninstalling. Uninstall runs in two phases. The first phase copies itself to the temp folder and
 * relaunches that copy, so the exe inside the install folder can be deleted.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

static class Setup
{
    /// <summary>
    /// f is the release's "setup" entry, with url and sha256. The method leaves a matching
    /// installed exe alone. Otherwise it prefers a verified download of the published launcher. If
    /// there is no entry, the running exe already matches, or the download's hash does not match,
    /// it copies the running exe instead.
    /// </summary>
    public static void PlaceExe(Dictionary<string, object> f, Action<string> say)
    {
        string me = Application.ExecutablePath;
        string installed = Paths.InstalledExe;
        if (f != null && File.Exists(installed) && Net.FileSha(installed) == Net.S(f, "sha256")) return;

        if (f != null && Net.FileSha(me) != Net.S(f, "sha256"))
        {
            say("Downloading the newest launcher...");
            string tmp = Path.Combine(Path.GetTempPath(), "avs-launcher.exe");
            string got = Net.Download(Net.S(f, "url"), tmp, null);
            // A download whose hash does not match is discarded in effect, and control falls
            // through to copying the running exe.
            if (got == Net.S(f, "sha256")) { CopyOver(tmp, installed); return; }
        }
        // This skips the copy when setup is already running as the installed exe, as with /update,
        // because the file would be copied onto itself.
        if (!string.Equals(Path.GetFullPath(me), Path.GetFullPath(installed), StringComparison.OrdinalIgnoreCase))
            CopyOver(me, installed);
    }

    static void CopyOver(string from, string to)
    {
        // IOException, such as a locked target, is retried every 500 ms. Attempts run for tries 0
        // to 21, which is 22 tries and 21 sleeps (about 10.5 s) before the exception is rethrown.
        // Other exception types propagate at once.
        for (int tries = 0; ; tries++)
        {
            try { File.Copy(from, to, true); return; }
            catch (IOException) { if (tries > 20) throw; System.Threading.Thread.Sleep(500); }
        }
    }

    public static void InstallBrowser()
    {
        Directory.CreateDirectory(Paths.Playwright);
        // Any existing folder named chromium* counts as done and skips the download.
        if (Directory.GetDirectories(Paths.Playwright, "chromium*").Length > 0) return;

        var psi = new ProcessStartInfo(Paths.Python, "-m playwright install chromium");
        psi.UseShellExecute = false;
        psi.CreateNoWindow = true;
        psi.WorkingDirectory = Paths.App;
        // Playwright installs into the same folder that the check above inspects.
        psi.EnvironmentVariables["PLAYWRIGHT_BROWSERS_PATH"] = Paths.Playwright;
        using (var p = Process.Start(psi))
        {
            // 1800000 ms is 30 minutes. A process that runs longer is killed and reported as too
            // slow, and a non-zero exit code is raised as an error carrying that code.
            if (!p.WaitForExit(1800000)) { try { p.Kill(); } catch { } throw new Exception("The recording browser download took too long."); }
            if (p.ExitCode != 0) throw new Exception("The recording browser could not be downloaded (code " + p.ExitCode + ").");
        }
    }

    public static void Register(string version)
    {
        string target = Paths.InstalledExe;
        // These two .lnk paths are the same ones that Uninstall deletes.
        Shortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "AI Video Studio.lnk"), target);
        Shortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "AI Video Studio.lnk"), target);

        using (var k = Registry.CurrentUser.CreateSubKey(Paths.UninstallKey))
        {
            k.SetValue("DisplayName", Paths.AppName);
            k.SetValue("DisplayVersion", version);
            k.SetValue("Publisher", "Sample Publisher Inc.");
            k.SetValue("DisplayIcon", target);
            k.SetValue("InstallLocation", Paths.InstallDir);
            // The quoted path followed by /uninstall reaches Program.Main, which checks that
            // command first.
            k.SetValue("UninstallString", "\"" + target + "\" /uninstall");
            k.SetValue("URLInfoAbout", "https://studio.avs.example");
            k.SetValue("HelpLink", "https://studio.avs.example/contact");
            k.SetValue("NoModify", 1, RegistryValueKind.DWord);
            k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            // The value is in kilobytes. For example, 314572800 bytes / 1024 = 307200. It is
            // measured after runtime and app are unpacked, so they are included.
            k.SetValue("EstimatedSize", (int)(DirSize(Paths.InstallDir) / 1024), RegistryValueKind.DWord);
        }
    }

    static long DirSize(string d)
    {
        long total = 0;
        // Any error stops the scan and returns the total counted so far, which is 0 if the folder
        // cannot be listed.
        try { foreach (var f in Directory.GetFiles(d, "*", SearchOption.AllDirectories)) total += new FileInfo(f).Length; }
        catch { }
        return total;
    }

    static void Shortcut(string lnk, string target)
    {
        // Late-bound COM: WScript.Shell's CreateShortcut returns a shortcut object whose
        // properties are set through reflection, and Save writes the .lnk file.
        var t = Type.GetTypeFromProgID("WScript.Shell");
        object shell = Activator.CreateInstance(t);
        object link = t.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
        Type lt = link.GetType();
        lt.InvokeMember("TargetPath", System.Reflection.BindingFlags.SetProperty, null, link, new object[] { target });
        lt.InvokeMember("WorkingDirectory", System.Reflection.BindingFlags.SetProperty, null, link, new object[] { Paths.InstallDir });
        // ",0" selects the first icon embedded in the exe.
        lt.InvokeMember("IconLocation", System.Reflection.BindingFlags.SetProperty, null, link, new object[] { target + ",0" });
        lt.InvokeMember("Description", System.Reflection.BindingFlags.SetProperty, null, link, new object[] { "Prompt to YouTube video" });
        lt.InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, link, null);
    }

    // Stop anything running out of the install folder.
    public static void StopRunning()
    {
        // Lowercased prefix comparison against the install folder. Processes whose MainModule
        // cannot be read throw, and the empty catch skips them.
        string folder = Paths.InstallDir.ToLowerInvariant();
        foreach (var p in Process.GetProcesses())
        {
            try
            {
                // Leaves out the current process, which may itself be running from the install
                // folder, as during an update.
                if (p.Id == Process.GetCurrentProcess().Id) continue;
                string path = p.MainModule.FileName.ToLowerInvariant();
                if (path.StartsWith(folder)) KillTree(p.Id);
            }
            catch { }
        }
        // The pause gives killed processes time to release their file handles before files are
        // replaced or deleted.
        System.Threading.Thread.Sleep(800);
    }

    public static void KillTree(int pid)
    {
        // /T also ends child processes and /F forces termination. The wait is capped at 10 s, and
        // every failure is ignored.
        var psi = new ProcessStartInfo("taskkill", "/PID " + pid + " /T /F");
        psi.CreateNoWindow = true;
        psi.UseShellExecute = false;
        try { using (var p = Process.Start(psi)) p.WaitForExit(10000); } catch { }
    }

    public static int Uninstall(string[] args)
    {
        string self = Application.ExecutablePath;
        bool fromTemp = Array.IndexOf(args, "/from-temp") >= 0;
        if (!fromTemp)
        {
            // Start a temp copy so the real exe can be deleted.
            if (MessageBox.Show("Remove AI Video Studio from this computer?\n\nYour finished videos in " +
                Paths.VideosDir + " are kept.", Paths.AppName, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return 0;
            bool all = MessageBox.Show("Also delete your settings, brand kits, sign-in and the working files of past videos?\n\n" +
                "(Choose No to keep them for a later re-install.)", Paths.AppName,
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
            string copy = Path.Combine(Path.GetTempPath(), "avs-uninstall.exe");
            File.Copy(self, copy, true);
            // "/uninstall" comes first so that Main sends the copy back to this method, where
            // /from-temp selects the second phase.
            Process.Start(copy, "/uninstall /from-temp" + (all ? " /wipe" : ""));
            return 0;
        }

        // Gives the first-phase process time to exit so its exe is no longer locked.
        System.Threading.Thread.Sleep(1500);
        StopRunning();
        try { File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "AI Video Studio.lnk")); } catch { }
        try { File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "AI Video Studio.lnk")); } catch { }
        try { Registry.CurrentUser.DeleteSubKeyTree(Paths.UninstallKey, false); } catch { }
        // Up to 10 attempts, with a 1-second wait after each failure, in case processes still hold
        // files open.
        for (int i = 0; i < 10 && Directory.Exists(Paths.InstallDir); i++)
        {
            try { Directory.Delete(Paths.InstallDir, true); }
            catch { System.Threading.Thread.Sleep(1000); }
        }
        // Wipe removes logs, browsers and other data. VideosDir in the user profile is not
        // touched.
        if (Array.IndexOf(args, "/wipe") >= 0)
            try { Directory.Delete(Path.GetDirectoryName(Paths.DataDir), true); } catch { }
        // Success is judged only by whether the install folder is gone.
        if (Directory.Exists(Paths.InstallDir))
        {
            MessageBox.Show("AI Video Studio could not be removed completely: some of its files are still in use.\n\n" +
                "Close them, then delete " + Paths.InstallDir + ".", Paths.AppName, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
        MessageBox.Show("AI Video Studio was removed.", Paths.AppName, MessageBoxButtons.OK, MessageBoxIcon.Information);
        return 0;
    }
}

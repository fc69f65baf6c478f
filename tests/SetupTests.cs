using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Xunit;

public class SetupTests : Helpers
{
    // Register, the last step of install and update, needs COM, which Mono lacks.
    const string Unfinished = "Could not finish: Unmanaged activation is not supported";

    /// <summary>
    /// Reads the checksum marker in a part's folder; after a fresh fetch it equals the part's
    /// published sha256.
    /// </summary>
    static string Marker(string folder) { return File.ReadAllText(Path.Combine(folder, ".sha256")); }

    [Fact]
    public void InstallFetchesThePartsAndPlacesTheLauncherAndTheBrowser()
    {
        var said = RunSetup(false);

        Assert.StartsWith(Unfinished, said[0]);
        // Setup ended in failure, so the button offers a retry instead of finishing.
        Assert.Equal("Try again", said[1]);
        Assert.True(File.Exists(Paths.Python));
        Assert.True(File.Exists(Path.Combine(Paths.App, "studio", "server.py")));
        Assert.Equal(Net.S(Part("runtime"), "sha256"), Marker(Paths.Runtime));
        Assert.Equal(Net.S(Part("app"), "sha256"), Marker(Paths.App));
        // The installed exe has no marker, so its own file hash is compared with the published
        // one.
        Assert.Equal(Net.S(Part("setup"), "sha256"), Net.FileSha(Paths.InstalledExe));
        Assert.NotEmpty(Directory.GetDirectories(Paths.Playwright, "chromium*"));
    }

    [Fact]
    public void InstallSaysWhenNothingIsPublished()
    {
        Environment.SetEnvironmentVariable("AVS_SERVER", release.Address + "/nothing");
        Assert.Null(Net.Latest());

        var said = RunSetup(false);

        Assert.Contains("No download is published", said[0]);
        Assert.Equal("Try again", said[1]);
        // Finding no release stops setup before it creates the install folder.
        Assert.False(Directory.Exists(Paths.InstallDir));
    }

    [Fact]
    public void ADamagedDownloadUnpacksNothingAndKeepsTheOldFolder()
    {
        var app = Part("app");
        // A checksum the downloaded file can't match, so Part has to reject it as damaged.
        app["sha256"] = new string('0', 64);
        Directory.CreateDirectory(Paths.App);
        File.WriteAllText(Path.Combine(Paths.App, "old"), "");

        OnUi(delegate
        {
            // SetupForm is a Windows Forms control, so it must be built and used on the shared UI
            // thread.
            var e = Assert.Throws<Exception>(() => Call(new SetupForm(false), "Part", app, Paths.App, "app", 55, 70));
            Assert.Contains("damaged (checksum)", e.Message);
        });
        Assert.True(File.Exists(Path.Combine(Paths.App, "old")));
        Assert.False(Directory.Exists(Paths.App + ".new"));
    }

    [Fact]
    public void RepairSkipsThePartsWhoseMarkerMatches()
    {
        RunSetup(false);
        // These extra files survive a second run only if setup leaves the part unpacked as it is.
        File.WriteAllText(Path.Combine(Paths.Runtime, "kept"), "");
        File.WriteAllText(Path.Combine(Paths.App, "kept"), "");

        Assert.StartsWith(Unfinished, RunSetup(false)[0]);
        Assert.True(File.Exists(Path.Combine(Paths.Runtime, "kept")));
        Assert.True(File.Exists(Path.Combine(Paths.App, "kept")));
    }

    [Fact]
    public void UpdateStartsByItselfAndReplacesAPartWhoseChecksumChanged()
    {
        RunSetup(false);
        File.WriteAllText(Path.Combine(Paths.Runtime, "kept"), "");
        // The app's marker no longer matches its published checksum, but the runtime's still does.
        File.WriteAllText(Path.Combine(Paths.App, ".sha256"), "an older release");

        // With update set, RunSetup presses no button, so the update has to start on its own.
        Assert.StartsWith(Unfinished, RunSetup(true)[0]);
        Assert.Equal(Net.S(Part("app"), "sha256"), Marker(Paths.App));
        Assert.True(File.Exists(Path.Combine(Paths.App, "studio", "server.py")));
        Assert.True(File.Exists(Path.Combine(Paths.Runtime, "kept")));
    }

    [Fact]
    public void UninstallRemovesTheInstallTheDataAndTheEntryButKeepsTheVideos()
    {
        Directory.CreateDirectory(Paths.App);
        Directory.CreateDirectory(Paths.LogDir);
        Directory.CreateDirectory(Paths.VideosDir);
        File.WriteAllText(Path.Combine(Paths.VideosDir, "video.mp4"), "");
        using (var k = Registry.CurrentUser.CreateSubKey(Paths.UninstallKey)) k.SetValue("DisplayName", Paths.AppName);

        // Ends in the "was removed" message box, so the process is ended once the folders are gone.
        var exe = Exe(typeof(Launcher).Assembly.Location, "/uninstall /from-temp /wipe");
        try
        {
            // With /wipe the whole data folder goes, so the wait is on the folder that holds
            // DataDir.
            WaitFor(() => !Directory.Exists(Path.GetDirectoryName(Paths.DataDir)));
            Assert.False(Directory.Exists(Paths.InstallDir));
            Assert.Null(Registry.CurrentUser.OpenSubKey(Paths.UninstallKey));
            Assert.True(File.Exists(Path.Combine(Paths.VideosDir, "video.mp4")));
        }
        finally { exe.Kill(); }
    }

    [Fact]
    public void UninstallSaysSoWhenAFileCannotBeRemoved()
    {
        // Linux deletes a file that is open, so an immutable file stands in for one that another program keeps locked.
        string locked = Path.Combine(Paths.App, "locked");
        Directory.CreateDirectory(Paths.App);
        File.WriteAllText(locked, "");
        Process.Start("chattr", "+i \"" + locked + "\"").WaitForExit();
        try
        {
            string said = null;
            int code = 0;
            OnUi(delegate
            {
                // Uninstall blocks in its message box, and this timer ticks inside it to close the
                // box and keep its text.
                var timer = new System.Windows.Forms.Timer { Interval = 100 };
                timer.Tick += delegate { said = CloseMessageBox() ?? said; };
                timer.Start();
                code = Setup.Uninstall(new[] { "/uninstall", "/from-temp" });
                timer.Stop();
            });
            Assert.Contains("could not be removed completely", said);
            // An incomplete removal is reported with exit code 1.
            Assert.Equal(1, code);
        }
        finally { Process.Start("chattr", "-i \"" + locked + "\"").WaitForExit(); }
    }
}

using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public class LauncherTests : Helpers
{
    ManualResetEventSlim stopped;

    static string PortFile { get { return Path.Combine(Paths.DataDir, "launcher.port"); } }
    static Process Server { get { return (Process)Field(typeof(Launcher), "server"); } }
    static string Settings { get { return "http://127.0.0.1:" + Field(typeof(Launcher), "port") + "/api/settings"; } }

    /// <summary>
    /// Installs, then runs Launcher.Run as the installed exe does, until its loop runs.
    /// </summary>
    void Launch()
    {
        RunSetup(false);
        var before = Field(typeof(Launcher), "tray");
        stopped = new ManualResetEventSlim();
        OnUi(delegate
        {
            Launcher.Run();
            // Run leaves its mutex owned by this thread, which the next test's Run shares.
            using (var m = Mutex.OpenExisting(@"Local\AIVideoStudio.Launcher")) m.ReleaseMutex();
            stopped.Set();
        }, false);
        WaitFor(() => Field(typeof(Launcher), "tray") != before, 120);
        // Answered once Run's loop runs, after it has opened the window.
        ((Control)Field(typeof(Launcher), "ui")).Invoke((Action)delegate { });
    }

    /// <summary>
    /// Calls a Launcher method on its UI thread, as the tray menu does.
    /// </summary>
    static void OnLauncher(string method, params object[] args)
    {
        ((Control)Field(typeof(Launcher), "ui")).Invoke((Action)(() => Call(typeof(Launcher), method, args)));
    }

    public override void Dispose()
    {
        if (stopped != null && !stopped.IsSet) { OnLauncher("Quit"); stopped.Wait(60000); }
        base.Dispose();
    }

    [Fact]
    public void TheInstalledExeStartsTheAppServerAndLogsIt()
    {
        RunSetup(false);
        var exe = Exe(Paths.InstalledExe);
        try
        {
            WaitFor(() => File.Exists(PortFile) && Get("http://127.0.0.1:" + File.ReadAllText(PortFile) + "/api/settings").StartsWith("{"), 120);
            Assert.Contains("starting v1.0.0 on port " + File.ReadAllText(PortFile), File.ReadAllText(Directory.GetFiles(Paths.LogDir).Single()));
        }
        finally { Setup.KillTree(exe.Id); }
    }

    [Fact]
    public void QuitEndsTheServerAndTheWindowAndRemovesThePortFile()
    {
        Launch();
        var server = Server;
        var window = (Process)Field(typeof(Launcher), "window");
        string settings = Settings;
        Assert.StartsWith("{", Get(settings));

        OnLauncher("Quit");

        Assert.True(stopped.Wait(60000));
        WaitFor(() => server.HasExited && window.HasExited, 10);
        Assert.Throws<WebException>(() => Get(settings));
        Assert.False(File.Exists(PortFile));
    }

    [Fact]
    public void OpenStartsAServerThatHasExitedAgain()
    {
        Launch();
        var first = Server;
        var window = (Process)Field(typeof(Launcher), "window");
        Setup.KillTree(first.Id);
        WaitFor(() => first.HasExited);
        try
        {
            OnLauncher("OpenWindow", Field(typeof(Launcher), "port"), "");

            Assert.NotSame(first, Server);
            Assert.StartsWith("{", Get(Settings));
        }
        // The second window hands itself to the first one's browser and exits, so Quit cannot end the first.
        finally { Setup.KillTree(window.Id); }
    }

    [Fact]
    public void CheckForUpdatesShowsTheInstallItemOnlyForANewerVersion()
    {
        Launch();
        var item = (ToolStripMenuItem)Field(typeof(Launcher), "updateItem");

        OnLauncher("CheckUpdate", true);
        Assert.Equal("", Field(typeof(Launcher), "updateVersion"));
        Assert.False(item.Available);

        using (new Release("2.0.0"))
            OnLauncher("CheckUpdate", true);
        WaitFor(() => item.Available, 10);
        Assert.Equal("Install update 2.0.0", item.Text);
    }
}

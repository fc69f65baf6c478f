using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The release server's stand-in, publishing the given version; AVS_SERVER points the program at it.
/// </summary>
public sealed class Release : IDisposable
{
    readonly Process server;

    public Release(string version)
    {
        var psi = new ProcessStartInfo("python3", "\"" + Path.Combine(Helpers.Root, "stubs", "release_server.py") + "\" \"" +
            typeof(Launcher).Assembly.Location + "\" --version " + version);
        psi.UseShellExecute = false;
        psi.RedirectStandardOutput = true;
        psi.RedirectStandardError = true;
        server = Process.Start(psi);
        server.BeginErrorReadLine();
        Address = server.StandardOutput.ReadLine();
        Environment.SetEnvironmentVariable("AVS_SERVER", Address);
    }

    public string Address { get; private set; }

    public void Dispose() { server.Kill(); server.WaitForExit(); }
}

/// <summary>
/// Each test gets folders of its own under a new XDG_DATA_HOME, and a release stand-in publishing 1.0.0.
/// </summary>
public abstract class Helpers : IDisposable
{
    public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
    const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
    readonly string data = Path.Combine(Path.GetTempPath(), "avs-test-" + Guid.NewGuid().ToString("N"));
    protected readonly Release release;

    public Helpers()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        release = new Release("1.0.0");
    }

    public virtual void Dispose()
    {
        release.Dispose();
        try { Directory.Delete(data, true); } catch { }
    }

    public static object Field(object on, string name)
    {
        return (on as Type ?? on.GetType()).GetField(name, Any).GetValue(on is Type ? null : on);
    }

    public static object Call(object on, string name, params object[] args)
    {
        try { return (on as Type ?? on.GetType()).GetMethod(name, Any).Invoke(on is Type ? null : on, args); }
        catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); throw; }
    }

    static readonly BlockingCollection<Action> work = new BlockingCollection<Action>();

    static Helpers()
    {
        var ui = new Thread(() => { foreach (var a in work.GetConsumingEnumerable()) a(); });
        ui.IsBackground = true;
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
    }

    /// <summary>
    /// All Windows Forms work runs on one thread, as in the program: Mono posts Application.ExitThread's
    /// quit message to the thread that first used Windows Forms.
    /// </summary>
    public static void OnUi(Action a, bool wait = true)
    {
        Exception error = null;
        var done = new ManualResetEventSlim();
        work.Add(delegate { try { a(); } catch (Exception e) { error = e; } finally { done.Set(); } });
        if (!wait) return;
        done.Wait();
        if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
    }

    /// <summary>
    /// Shows the install (or update) window as the program does, pressing Install unless it updates, until
    /// its worker ends in a message box, which every run here does (Register needs COM). Returns that
    /// message and the button's text after it.
    /// </summary>
    public static string[] RunSetup(bool update)
    {
        string said = null, button = null;
        OnUi(delegate
        {
            var form = new SetupForm(update);
            var go = (Button)Field(form, "go");
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            var until = DateTime.Now.AddSeconds(120);
            timer.Tick += delegate
            {
                if (said != null || DateTime.Now > until) { button = go.Text; timer.Stop(); form.Close(); return; }
                said = CloseMessageBox() ?? said;
            };
            if (!update) form.Shown += delegate { go.PerformClick(); };
            timer.Start();
            Application.Run(form);
        });
        return new[] { said, button };
    }

    /// <summary>
    /// Closes the message box on show, if any, and returns its text.
    /// </summary>
    public static string CloseMessageBox()
    {
        string said = null;
        foreach (var box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList())
        {
            said = (string)Field(box, "msgbox_text");
            box.Close();
        }
        return said;
    }

    public static Dictionary<string, object> Part(string name) { return Net.D(Net.D(Net.Latest(), "files"), name); }

    public static string Get(string url)
    {
        using (var web = new WebClient()) { web.Proxy = null; return web.DownloadString(url); }
    }

    public static void WaitFor(Func<bool> done, int seconds = 60)
    {
        for (var until = DateTime.Now.AddSeconds(seconds); ; Thread.Sleep(200))
        {
            try { if (done()) return; } catch { }
            if (DateTime.Now > until) throw new TimeoutException();
        }
    }

    public static Process Exe(string exe, string args = "")
    {
        var psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + args);
        psi.UseShellExecute = false;
        return Process.Start(psi);
    }
}

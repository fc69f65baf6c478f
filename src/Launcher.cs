/*
 * Runs a single-instance tray launcher that starts a local Python uvicorn server on a loopback
 * port, waits until it answers, then opens it as an Edge app window or in the default browser. A
 * named mutex picks the first instance; later launches read the port file it wrote and only open a
 * window onto that port. Static fields hold the shared state: the server and window processes, the
 * port, the tray, and a hidden control that Post uses to move background work onto the UI thread.
 * Update checks run shortly after start and then every six hours. Stop runs after the message loop
 * ends: it kills the process trees, deletes the port file and closes the log.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

static class Launcher {
  static Process server, window;
  static int port;
  static NotifyIcon tray;
  static Control ui;
  static ToolStripMenuItem updateItem;
  static bool quitting = false;
  static StreamWriter log;

  internal static int Run() {
    bool first;
    // Only the instance that creates the mutex gets first set to true; the Local\ prefix scopes it
    // to the current session.
    using (new Mutex(true, @"Local\AIVideoStudio.Launcher", out first)) {
      string portFile = Path.Combine(Paths.DataDir, "launcher.port");
      // A later instance returns 0 without opening anything if the port file is missing or does
      // not hold a number.
      if (!first) {
        int p;
        if (File.Exists(portFile) && int.TryParse(File.ReadAllText(portFile).Trim(), out p))
          OpenWindow(p, "");
        return 0;
      }
      Directory.CreateDirectory(Paths.LogDir);
      // The control is created on the UI thread so that it has a handle, which Post checks before
      // calling BeginInvoke.
      ui = new Control(); ui.CreateControl();

      // The port is written before the server starts, so a second launch during startup still
      // finds it.
      port = FreePort(47615);
      File.WriteAllText(portFile, port.ToString());
      StartServer();

      var splash = new Splash();
      splash.Show();
      Application.DoEvents();
      bool up = WaitUp(90);
      splash.Close();
      if (!up) {
        MessageBox.Show("AI Video Studio did not start. The log is in:\n" + Paths.LogDir,
                        "AI Video Studio", MessageBoxButtons.OK, MessageBoxIcon.Error);
        Stop(); return 1;
      }
      BuildTray();
      OpenWindow(port, "");
      var t = new System.Windows.Forms.Timer();
      // 6 × 60 × 60 × 1000 = 21,600,000 ms, which is six hours; this Forms timer ticks on the UI
      // thread.
      t.Interval = 6 * 60 * 60 * 1000;
      t.Tick += delegate { CheckUpdate(false); };
      t.Start();
      // The first check waits 15 seconds on a pool thread, so it never delays the window.
      ThreadPool.QueueUserWorkItem(delegate { Thread.Sleep(15000); CheckUpdate(false); });
      // Runs with no main form until Quit calls ExitThread; Stop then cleans up.
      Application.Run();
      Stop();
      return 0;
    }
  }

  /* ---- process control ---- */
  static int FreePort(int preferred) {
    // The preferred port is tried first, then 0, which makes the OS assign any free port. The
    // listener is stopped right away, so the port is only known to be free at that moment.
    foreach (int p in new int[] { preferred, 0 }) {
      try {
        var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, p);
        listener.Start(); var port = ((IPEndPoint)listener.LocalEndpoint).Port; listener.Stop();
        return port;
      } catch (System.Net.Sockets.SocketException) {}
    }
    // Reached only when both binds throw SocketException.
    throw new Exception("No free network port on this computer.");
  }

  /// <summary>
  /// Queues the action on the UI thread without waiting for it. If the handle is missing or
  /// BeginInvoke throws, the action is dropped silently.
  /// </summary>
  static void Post(Action a) { try { if (ui != null && ui.IsHandleCreated) ui.BeginInvoke(a); } catch {} }

  static void StartServer() {
    // One log file per day, opened for append, so each restart on the same day adds a new "----"
    // header to the same file.
    string logFile = Path.Combine(Paths.LogDir, "studio-" + DateTime.Now.ToString("yyyyMMdd") + ".log");
    // Closes the previous writer when OpenWindow restarts a server that has exited.
    if (log != null) { try { log.Close(); } catch {} }
    log = new StreamWriter(logFile, true, Encoding.UTF8); log.AutoFlush = true;
    log.WriteLine("---- " + DateTime.Now + " starting v" + BuildInfo.Version + " on port " + port);
    var psi = new ProcessStartInfo();
    psi.FileName = Paths.Python;
    psi.Arguments = "-m uvicorn studio.server:app --host 127.0.0.1 --port " + port + " --log-level warning";
    psi.UseShellExecute = false; psi.CreateNoWindow = true;
    psi.WorkingDirectory = Paths.App;
    psi.RedirectStandardOutput = true; psi.RedirectStandardError = true;
    psi.StandardOutputEncoding = Encoding.UTF8; psi.StandardErrorEncoding = Encoding.UTF8;
    psi.EnvironmentVariables["PLAYWRIGHT_BROWSERS_PATH"] = Paths.Playwright;
    psi.EnvironmentVariables["PYTHONIOENCODING"] = "utf-8";
    psi.EnvironmentVariables["PYTHONDONTWRITEBYTECODE"] = "1";
    server = new Process(); server.StartInfo = psi; server.EnableRaisingEvents = true;
    // Output and error lines arrive on pool threads, and the lock keeps their writes from
    // interleaving.
    server.OutputDataReceived += (s, e) => { if (e.Data != null) lock (log) log.WriteLine(e.Data); };
    server.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (log) log.WriteLine(e.Data); };
    server.Exited += (s, e) => {
      // Stays silent while quitting or before the tray exists; during startup, WaitUp notices the
      // exit instead.
      if (quitting || tray == null) return;
      Post(delegate {
        tray.ShowBalloonTip(8000, "AI Video Studio",
          "AI Video Studio stopped unexpectedly. Choose Open to start it again. (Log: " + Paths.LogDir + ")",
          ToolTipIcon.Error);
      });
    };
    // The async reads must start after Start; they drain both redirected pipes into the log.
    server.Start(); server.BeginOutputReadLine(); server.BeginErrorReadLine();
  }

  static bool WaitUp(int seconds) {
    var until = DateTime.Now.AddSeconds(seconds);
    while (DateTime.Now < until) {
      Application.DoEvents();
      // A server that has already exited ends the wait early with false.
      if (server.HasExited) return false;
      try {
        var req = WebRequest.Create("http://127.0.0.1:" + port + "/api/settings");
        req.Timeout = 2000; req.Proxy = null;
        // GetResponse throws on error statuses as well as on refused connections, so only a
        // successful answer ends the loop. A null proxy keeps the loopback request direct.
        using (req.GetResponse()) return true;
      } catch { Thread.Sleep(400); }
    }
    return false;
  }

  static string EdgePath() {
    // The default value of the App Paths key is checked under the current user first, then the
    // machine. A value is only used if that file exists.
    foreach (var root in new RegistryKey[] { Registry.CurrentUser, Registry.LocalMachine }) {
      try {
        using (var k = root.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\App Paths\msedge.exe"))
          if (k != null && k.GetValue("") != null && File.Exists((string)k.GetValue("")))
            return (string)k.GetValue("");
      } catch {}
    }
    // Falls back to the standard install folders. Returning null makes the caller open the default
    // browser instead.
    foreach (string dir in new string[] { Environment.GetEnvironmentVariable("ProgramFiles(x86)"),
                                          Environment.GetEnvironmentVariable("ProgramFiles") }) {
      if (dir == null) continue;
      string path = Path.Combine(dir, @"Microsoft\Edge\Application\msedge.exe");
      if (File.Exists(path)) return path;
    }
    return null;
  }

  internal static void OpenWindow(int p, string hash) {
    // The server is restarted only for this instance's own port. A second instance passes the
    // other instance's port and has no server, so it skips this.
    if (p == port && server != null && server.HasExited) {
      StartServer();
      if (!WaitUp(90)) {
        MessageBox.Show("AI Video Studio did not start. The log is in:\n" + Paths.LogDir, "AI Video Studio");
        return;
      }
    }
    // hash is appended after the slash, e.g. "#/account" gives a URL ending in "/#/account".
    string url = "http://127.0.0.1:" + p + "/" + hash;
    string edge = EdgePath();
    if (edge == null) { Process.Start(url); return; }
    // A separate user-data-dir gives the app window its own profile, apart from the user's normal
    // Edge profile.
    string prof = Path.Combine(Paths.DataDir, "window-profile");
    try {
      // Only the most recently started window process is kept, and that is the one Stop kills.
      window = Process.Start(edge, "--app=\"" + url + "\" --user-data-dir=\"" + prof +
                             "\" --window-size=1440,920 --no-first-run --no-default-browser-check");
    } catch { Process.Start(url); }
  }

  /* ---- tray ---- */
  static string updateVersion = "";

  static void BuildTray() {
    var menu = new ContextMenuStrip();
    menu.Items.Add("Open AI Video Studio", null, delegate { OpenWindow(port, ""); });
    menu.Items.Add("My account and plan", null, delegate { OpenWindow(port, "#/account"); });
    menu.Items.Add("Open my videos folder", null, delegate {
      Directory.CreateDirectory(Paths.VideosDir);
      Process.Start("explorer.exe", "\"" + Paths.VideosDir + "\"");
    });
    menu.Items.Add(new ToolStripSeparator());
    menu.Items.Add("Check for updates", null, delegate { CheckUpdate(true); });
    // Hidden until CheckUpdate finds a newer version.
    updateItem = new ToolStripMenuItem("Install update", null, delegate { InstallUpdate(); });
    updateItem.Visible = false;
    menu.Items.Add(updateItem);
    menu.Items.Add("Show the log", null, delegate { Process.Start("explorer.exe", "\"" + Paths.LogDir + "\""); });
    menu.Items.Add(new ToolStripSeparator());
    menu.Items.Add("Quit AI Video Studio", null, delegate { Quit(); });

    tray = new NotifyIcon();
    try { tray.Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
    catch { tray.Icon = System.Drawing.SystemIcons.Application; }
    tray.Text = "AI Video Studio";
    tray.ContextMenuStrip = menu;
    tray.Visible = true;
    tray.DoubleClick += delegate { OpenWindow(port, ""); };
    tray.ShowBalloonTip(5000, "AI Video Studio",
      "AI Video Studio is running. Closing its window keeps videos in progress going - right-click this icon to quit.",
      ToolTipIcon.Info);
  }

  /// <summary>
  /// With tell false, as in the background checks, the user sees a balloon only when an update is
  /// available; "latest version" and failure balloons appear only for a manual check.
  /// </summary>
  static void CheckUpdate(bool tell) {
    try {
      var latest = Net.Latest();
      object ua;
      // Only a real boolean true counts; a null result, a missing key or any other type means no
      // update.
      var available = latest != null && latest.TryGetValue("update_available", out ua) && ua is bool && (bool)ua;
      if (!available) {
        if (tell) Post(delegate { tray.ShowBalloonTip(4000, "AI Video Studio", "You have the latest version (" + BuildInfo.Version + ").", ToolTipIcon.Info); });
        return;
      }
      updateVersion = Net.S(latest, "version");
      object req;
      bool required = latest.TryGetValue("required", out req) && req is bool && (bool)req;
      Post(delegate {
        updateItem.Text = "Install update " + updateVersion;
        updateItem.Visible = true;
        tray.ShowBalloonTip(8000, "AI Video Studio",
          "Version " + updateVersion + " is ready" + (required ? " - it is needed to keep making videos" : "") +
          ". Right-click this icon and choose Install update.",
          required ? ToolTipIcon.Warning : ToolTipIcon.Info);
      });
    } catch (Exception e) {
      // The message is copied out first so the queued delegate captures only the string.
      string msg = e.Message;
      if (tell) Post(delegate { tray.ShowBalloonTip(4000, "AI Video Studio", "Could not check for updates: " + msg, ToolTipIcon.Warning); });
    }
  }

  static void InstallUpdate() {
    if (MessageBox.Show("Install version " + updateVersion + " now?\n\nAI Video Studio closes for a minute or two. A video that is being made right now continues after the update.",
        "AI Video Studio", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
    // The running executable is copied to a fixed temp name, overwriting any earlier copy, and
    // that copy is started with /update before this instance quits.
    string tmp = Path.Combine(Path.GetTempPath(), "avs-update.exe");
    File.Copy(Application.ExecutablePath, tmp, true);
    Process.Start(tmp, "/update");
    Quit();
  }

  /// <summary>
  /// Quit only ends the message loop; the process cleanup happens in Stop after Application.Run
  /// returns.
  /// </summary>
  static void Quit() { quitting = true; if (tray != null) tray.Visible = false; Application.ExitThread(); }

  /* ---- shutdown ---- */
  static void Stop() {
    quitting = true;
    // Setup.KillTree is given the server's process id; a server that has already exited is
    // skipped.
    if (server != null && !server.HasExited) Setup.KillTree(server.Id);
    // The try guards HasExited on a window process that may already be gone.
    if (window != null) { try { if (!window.HasExited) Setup.KillTree(window.Id); } catch {} }
    // Deleting the port file keeps later launches from opening a window onto a dead port.
    try { File.Delete(Path.Combine(Paths.DataDir, "launcher.port")); } catch {}
    if (log != null) { try { log.Close(); } catch {} }
  }
}

/// <summary>
/// Borderless, centered startup window shown while the launcher waits for the server; it still
/// appears in the taskbar.
/// </summary>
class Splash : Form {
  public Splash() {
    FormBorderStyle = FormBorderStyle.None;
    StartPosition = FormStartPosition.CenterScreen;
    ShowInTaskbar = true;
    Text = "AI Video Studio";
    ClientSize = new System.Drawing.Size(420, 120);
    BackColor = System.Drawing.Color.FromArgb(11, 18, 32);
    try { Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch {}
    var title = new Label { Text = "AI Video Studio", ForeColor = System.Drawing.Color.White,
      Font = new System.Drawing.Font("Segoe UI Semibold", 18) };
    title.SetBounds(24, 22, 380, 40);
    var sub = new Label { Text = "Starting...", ForeColor = System.Drawing.Color.FromArgb(41, 170, 225),
      Font = new System.Drawing.Font("Segoe UI", 10) };
    sub.SetBounds(26, 70, 380, 24);
    Controls.Add(title); Controls.Add(sub);
  }
}

/*
 * Decides at startup whether to uninstall, run an update, hand over to the installed launcher, or
 * show the setup dialog. The order of the checks matters: /uninstall and /update come before any
 * test of the install state. Any exception raised on this thread is shown in a message box, and
 * the exit code becomes 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        Net.Init();
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        // Only the first argument is read as a command, compared case-insensitively.
        string cmd = args.Length > 0 ? args[0].ToLowerInvariant() : "";
        // The install counts as present only when both the Python runtime and the app folder
        // exist, so a partial install falls through to setup.
        bool installed = File.Exists(Paths.Python) && Directory.Exists(Paths.App);
        bool fromInstallDir = string.Equals(Path.GetFullPath(Application.ExecutablePath),
            Path.GetFullPath(Paths.InstalledExe), StringComparison.OrdinalIgnoreCase);

        try
        {
            // Checked before the installed and install-folder tests so the registry UninstallString works
            // when run from the installed exe.
            if (cmd == "/uninstall") return Setup.Uninstall(args);
            if (cmd == "/update")
            {
                Application.Run(new SetupForm(true));
                return 0;
            }
            // The installed exe started normally hands over to Launcher. Passing /install forces
            // the setup dialog even from the install folder.
            if (installed && fromInstallDir && cmd != "/install") return Launcher.Run();

            if (installed && cmd != "/install")
            {
                var r = MessageBox.Show(
                    "AI Video Studio is already installed.\n\nYes = check for a newer version and repair it\n" +
                    "No = just open it", Paths.AppName,
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                // No, or closing the box, opens the installed copy and exits. Yes falls through to
                // a normal setup, where parts whose markers match are skipped.
                if (r != DialogResult.Yes)
                {
                    Process.Start(Paths.InstalledExe);
                    return 0;
                }
            }
            Application.Run(new SetupForm(false));
            return 0;
        }
        catch (Exception e)
        {
            // Errors on SetupForm's worker thread are handled inside the form and never reach this
            // handler.
            MessageBox.Show(e.Message, Paths.AppName, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }
}

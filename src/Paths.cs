/*
 * Per-user locations for the program, kept in one place. Installed code (runtime, app, launcher
 * exe) sits under InstallDir, while logs and the Playwright browsers sit under a separate DataDir
 * tree, which uninstall keeps unless asked to wipe it. Finished videos go in the user profile.
 * Each property rebuilds its path on every read.
 */
using System;
using System.IO;

static class Paths
{
    public const string AppName = "AI Video Studio";
    public const string ExeName = "AI Video Studio.exe";
    /// <summary>
    /// Setup.Register creates this key under HKEY_CURRENT_USER, and Setup.Uninstall deletes it.
    /// </summary>
    public const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\AIVideoStudio";

    public static string InstallDir
    {
        get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", AppName); }
    }
    public static string DataDir
    {
        // Setup.Uninstall's wipe option deletes the parent of this folder, which is the whole
        // AppName folder in LocalApplicationData. That is a different tree from InstallDir, which
        // lives under Programs.
        get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppName, "data"); }
    }
    public static string Runtime { get { return Path.Combine(InstallDir, "runtime"); } }
    public static string App { get { return Path.Combine(InstallDir, "app"); } }
    public static string Python { get { return Path.Combine(Runtime, "python.exe"); } }
    public static string InstalledExe { get { return Path.Combine(InstallDir, ExeName); } }
    public static string LogDir { get { return Path.Combine(DataDir, "logs"); } }
    public static string VideosDir
    {
        get
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), AppName);
        }
    }
    /// <summary>
    /// Setup.InstallBrowser downloads Chromium here, so it sits outside InstallDir and is not
    /// removed when InstallDir is deleted.
    /// </summary>
    public static string Playwright { get { return Path.Combine(DataDir, "ms-playwright"); } }
}

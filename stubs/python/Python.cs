// Stand-in for the Python runtime's python.exe, which the release server can't hand out here. It
// hands its arguments, working folder and environment to Debian's python3, with its own folder on
// PYTHONPATH so that the modules beside it are found, passes the output through and returns the
// exit code.
using System;
using System.Diagnostics;
using System.Linq;

static class Python
{
    static int Main(string[] args)
    {
        var psi = new ProcessStartInfo("/usr/bin/python3",
            string.Join(" ", args.Select(a => "\"" + a.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"")));
        psi.UseShellExecute = false;
        string path = Environment.GetEnvironmentVariable("PYTHONPATH");
        psi.EnvironmentVariables["PYTHONPATH"] = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/') +
            (string.IsNullOrEmpty(path) ? "" : ":" + path);
        using (var p = Process.Start(psi))
        {
            p.WaitForExit();
            return p.ExitCode;
        }
    }
}

/*
 * Helpers the installer uses to talk to its release server. GetJson fetches a JSON object, and
 * Latest uses it to ask for the newest release. Download streams a file to disk while hashing it
 * with SHA-256 and reporting progress, and FileSha hashes a file already on disk. S and D read
 * values out of the nested dictionaries that the JSON turns into. Init must run before any request
 * so that every connection uses TLS 1.2.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

static class Net
{
    /// <summary>
    /// A single shared serializer. It turns JSON objects, nested ones included, into
    /// Dictionary&lt;string, object&gt;, which is the shape S and D expect.
    /// </summary>
    static JavaScriptSerializer Json = new JavaScriptSerializer();

    /// <summary>
    /// This sets a process-wide setting, so Program.Main calls it before anything else touches the
    /// network.
    /// </summary>
    public static void Init() { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; }

    public static Dictionary<string, object> GetJson(string url)
    {
        var req = (HttpWebRequest)WebRequest.Create(url);
        req.UserAgent = "AIVideoStudio/" + BuildInfo.Version;
        req.Accept = "application/json";
        req.Timeout = 30000;
        try
        {
            using (var resp = req.GetResponse())
            using (var r = new StreamReader(resp.GetResponseStream(), System.Text.Encoding.UTF8))
                return Json.Deserialize<Dictionary<string, object>>(r.ReadToEnd());
        }
        catch (WebException e)
        {
            var hr = e.Response as HttpWebResponse;
            // A 404 becomes null, so callers can treat a missing resource as "nothing published".
            // Any other failure is rethrown, including timeouts, where Response is null.
            if (hr != null && hr.StatusCode == HttpStatusCode.NotFound) return null;
            throw;
        }
    }

    // Downloads url to file and returns the SHA-256 of what was read.
    public static string Download(string url, string file, Action<long, long> progress)
    {
        var req = (HttpWebRequest)WebRequest.Create(url);
        req.UserAgent = "AIVideoStudio/" + BuildInfo.Version;
        req.Timeout = 60000;
        req.ReadWriteTimeout = 120000;
        using (var resp = req.GetResponse())
        using (var stream = resp.GetResponseStream())
        using (var output = File.Create(file))
        using (var sha = SHA256.Create())
        {
            // ContentLength is -1 when the server sends no length. That value is passed to
            // progress unchanged, and SetupForm's callback handles total <= 0.
            long total = resp.ContentLength, done = 0, lastTick = 0;
            var buf = new byte[1 << 20];
            int n;
            while ((n = stream.Read(buf, 0, buf.Length)) > 0)
            {
                output.Write(buf, 0, n);
                sha.TransformBlock(buf, 0, n, null, 0);
                done += n;
                // A report fires only after more than 1 MiB has arrived since the last one. With
                // full 1 MiB reads, the first read gives done=1048576, which is not greater than 1
                // << 20, so the first report comes after the second read.
                if (progress != null && done - lastTick > (1 << 20))
                {
                    progress(done, total);
                    lastTick = done;
                }
            }
            // An empty final block closes the hash, so Hash covers exactly the bytes that were
            // written to the file.
            sha.TransformFinalBlock(new byte[0], 0, 0);
            // One last report always follows the loop, so the listener sees the final byte count
            // even when the threshold skipped it.
            if (progress != null) progress(done, total);
            return Hex(sha.Hash);
        }
    }

    public static string FileSha(string file)
    {
        using (var sha = SHA256.Create())
        using (var f = File.OpenRead(file))
            return Hex(sha.ComputeHash(f));
    }

    static string Hex(byte[] b)
    {
        var s = new System.Text.StringBuilder();
        // Each byte becomes two lowercase hex digits, giving 64 characters for SHA-256.
        // Setup.PlaceExe compares these strings case-sensitively, while SetupForm.Part ignores
        // case.
        foreach (var x in b) s.Append(x.ToString("x2"));
        return s.ToString();
    }

    public static string S(Dictionary<string, object> d, string k)
    {
        object v;
        // Returns "" for a null dictionary, a missing key or a null value. Anything else goes
        // through Convert.ToString, so JSON numbers come back as text.
        return d != null && d.TryGetValue(k, out v) && v != null ? Convert.ToString(v) : "";
    }
    public static Dictionary<string, object> D(Dictionary<string, object> d, string k)
    {
        object v;
        // Returns null when the key is missing or the value is not an object. Because D also
        // accepts a null dictionary, calls can be chained, as in D(D(rel, "files"), "app").
        return d != null && d.TryGetValue(k, out v) ? v as Dictionary<string, object> : null;
    }

    public static Dictionary<string, object> Latest()
    {
        // The AVS_SERVER environment variable, when set, replaces the built-in server. The current
        // version is escaped before it goes into the query string.
        return GetJson((Environment.GetEnvironmentVariable("AVS_SERVER") ?? BuildInfo.Server) + "/api/v1/app/latest?version="
            + Uri.EscapeDataString(BuildInfo.Version));
    }
}

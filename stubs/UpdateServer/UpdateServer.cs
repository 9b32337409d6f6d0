// Stand-in for the update server: not the real one. It publishes a release folder as a signed
// manifest with its blobs, the way Engine.FetchRelease reads them, and serves that folder over
// HTTP on this machine, with the range requests that a resumed download makes.
//   publish <release-folder> <out-folder>
//   serve <out-folder> [port]
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

public static class UpdateServer
{
    static int Main(string[] args)
    {
        if (args.Length == 3 && args[0] == "publish")
        {
            Publish(args[1], args[2]);
            return 0;
        }
        if ((args.Length == 2 || args.Length == 3) && args[0] == "serve")
        {
            int port = args.Length == 3 ? int.Parse(args[2]) : 8470;
            Serve(args[1], port);
            Console.WriteLine("serving " + Path.GetFullPath(args[1]) + " on http://127.0.0.1:" + port + "/");
            Thread.Sleep(Timeout.Infinite);
        }
        Console.Error.WriteLine("usage: publish <release-folder> <out-folder> | serve <out-folder> [port]");
        return 1;
    }

    // The key file lies beside this program.
    public static string KeyFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "release-key.xml");

    // release.json gives the release's own fields; every file under game/ becomes one entry.
    public static void Publish(string release, string outDir)
    {
        var json = new JavaScriptSerializer();
        var rel = (Dictionary<string, object>)json.DeserializeObject(File.ReadAllText(Path.Combine(release, "release.json")));
        Directory.CreateDirectory(Path.Combine(outDir, "blobs"));
        var m = new Dictionary<string, object>();
        m["format"] = rel.ContainsKey("format") ? rel["format"] : 1;
        foreach (var k in new[] { "version", "manifestUrl", "delete", "history", "links" })
        {
            if (rel.ContainsKey(k))
            {
                m[k] = rel[k];
            }
        }
        string game = Path.GetFullPath(Path.Combine(release, "game"));
        var files = new List<object>();
        var all = Directory.Exists(game) ? Directory.GetFiles(game, "*", SearchOption.AllDirectories) : new string[0];
        Array.Sort(all, StringComparer.Ordinal);
        foreach (var f in all)
        {
            files.Add(Entry(f, f.Substring(game.Length + 1).Replace('\\', '/'), outDir));
        }
        m["files"] = files;
        var up = rel.ContainsKey("updater") ? rel["updater"] as Dictionary<string, object> : null;
        if (up != null)
        {
            string file = Path.Combine(release, (string)up["file"]);
            var e = Entry(file, Path.GetFileName(file), outDir);
            e["version"] = up["version"];
            m["updater"] = e;
        }
        byte[] data = Encoding.UTF8.GetBytes(json.Serialize(m));
        byte[] sig;
        using (var rsa = RSA.Create())
        {
            rsa.FromXmlString(File.ReadAllText(KeyFile));
            sig = rsa.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        File.WriteAllBytes(Path.Combine(outDir, "manifest.json"), data);
        File.WriteAllText(Path.Combine(outDir, "manifest.json.sig"), Convert.ToBase64String(sig));
    }

    // One content is one blob, named by its hash, gzip-compressed only where that is smaller.
    static Dictionary<string, object> Entry(string file, string path, string outDir)
    {
        byte[] raw = File.ReadAllBytes(file);
        string sha;
        using (var h = SHA256.Create())
        {
            sha = BitConverter.ToString(h.ComputeHash(raw)).Replace("-", "").ToLowerInvariant();
        }
        byte[] gz;
        using (var ms = new MemoryStream())
        {
            using (var g = new GZipStream(ms, CompressionMode.Compress))
            {
                g.Write(raw, 0, raw.Length);
            }
            gz = ms.ToArray();
        }
        bool packed = gz.Length < raw.Length;
        byte[] stored = packed ? gz : raw;
        string blob = "blobs/" + sha + (packed ? ".gz" : "");
        File.WriteAllBytes(Path.Combine(outDir, blob), stored);
        return new Dictionary<string, object>
        {
            { "path", path }, { "sha256", sha }, { "size", raw.Length },
            { "blob", blob }, { "blobSize", stored.Length }, { "gz", packed }
        };
    }

    // Serves the folder until the process ends. Each request reads the file afresh, so what is
    // published again is what the next request gets.
    public static HttpListener Serve(string dir, int port)
    {
        string root = Path.GetFullPath(dir);
        var l = new HttpListener();
        l.Prefixes.Add("http://127.0.0.1:" + port + "/");
        l.Prefixes.Add("http://localhost:" + port + "/");
        l.Start();
        new Thread(() =>
        {
            while (l.IsListening)
            {
                HttpListenerContext c;
                try
                {
                    c = l.GetContext();
                }
                catch
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(_ => Answer(c, root));
            }
        }) { IsBackground = true }.Start();
        return l;
    }

    static void Answer(HttpListenerContext c, string root)
    {
        string path = Uri.UnescapeDataString(c.Request.Url.AbsolutePath);
        string range = c.Request.Headers["Range"];
        var r = c.Response;
        try
        {
            string file = Path.GetFullPath(Path.Combine(root, path.TrimStart('/')));
            if (!file.StartsWith(root + Path.DirectorySeparatorChar) || !File.Exists(file))
            {
                r.StatusCode = 404;
                return;
            }
            byte[] b = File.ReadAllBytes(file);
            long from = 0;
            if (range != null && range.StartsWith("bytes=") && range.EndsWith("-"))
            {
                from = long.Parse(range.Substring(6, range.Length - 7));
                if (from >= b.Length)
                {
                    r.StatusCode = 416;
                    r.AddHeader("Content-Range", "bytes */" + b.Length);
                    return;
                }
                r.StatusCode = 206;
                r.AddHeader("Content-Range", "bytes " + from + "-" + (b.Length - 1) + "/" + b.Length);
            }
            r.ContentLength64 = b.Length - from;
            r.OutputStream.Write(b, (int)from, (int)(b.Length - from));
        }
        catch (Exception e)
        {
            Console.WriteLine(path + ": " + e.Message);
        }
        finally
        {
            Console.WriteLine(path + " " + (range ?? "-") + " " + r.StatusCode);
            try
            {
                r.Close();
            }
            catch
            {
            }
        }
    }
}

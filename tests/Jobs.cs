/*
 * Runs the built IxleRa.exe under mono as a child process and checks its exit code, its output and
 * the files it leaves. Each test instance gets its own temporary root, a site folder under it and
 * a listener from UpdateServer.Serve on a free loopback port, and Dispose closes that listener and
 * deletes the root. A test builds release folders with Release and Game and publishes them into
 * the one site, so the fixed manifest address always gives the latest publish. It then reads back
 * patch_level.txt and the last run's part of updater.log.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Xunit;

// Each job as a user or a script runs it: mono IxleRa.exe as a process, against releases that
// the update server stand-in publishes and serves.
public class Jobs : IDisposable
{
    /// <summary>
    /// The tests expect IxleRa.exe here and a second build under v2 that logs itself as updater 2.
    /// </summary>
    static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
    static readonly string Exe = Path.Combine(Bin, "IxleRa.exe");
    static readonly string ExeTwo = Path.Combine(Bin, "v2", "IxleRa.exe");
    /// <summary>
    /// A fresh GUID in N form, which is 32 hex digits with no dashes, keeps each instance's folders
    /// apart from every other instance's.
    /// </summary>
    readonly string root = Path.Combine(Path.GetTempPath(), "ixlera-" + Guid.NewGuid().ToString("N"));
    readonly string site, url;
    readonly HttpListener server;

    public Jobs()
    {
        // The site folder must exist before Serve, because the listener resolves its full path
        // once at start.
        site = Dir("site");
        int port = FreePort();
        server = UpdateServer.Serve(site, port);
        url = "http://localhost:" + port + "/manifest.json";
    }

    /// <summary>
    /// Closing the listener makes the pending GetContext throw, which ends the accept thread. A
    /// failing delete is swallowed, so cleanup leaves the folder behind rather than failing a test.
    /// </summary>
    public void Dispose()
    {
        server.Close();
        try
        {
            Directory.Delete(root, true);
        }
        catch
        {
        }
    }

    string Dir(string name)
    {
        // CreateDirectory gives back an existing folder, so the same name twice means the same
        // folder.
        return Directory.CreateDirectory(Path.Combine(root, name)).FullName;
    }

    static byte[] B(string s)
    {
        return Encoding.UTF8.GetBytes(s);
    }

    // A small game: a text that gzip shrinks, a tiny file it does not, and the game's exe.
    static Dictionary<string, byte[]> Game(string tag)
    {
        // With tag a, Game.ini is the lines [Game] and Name=a (14 bytes with newlines) repeated 40
        // times, 560 bytes, which gzip shrinks. The one-byte x and the six-byte exe are smaller
        // than gzip's own header and trailer, so their blobs stay raw.
        return new Dictionary<string, byte[]>
        {
            { "L2Tallelio.exe", B("game " + tag) },
            { "L2UE5/Config/Game.ini", B(string.Concat(Enumerable.Repeat("[Game]\nName=" + tag + "\n", 40))) },
            { "L2UE5/x", B("1") },
        };
    }

    // A release folder: release.json holds the version and the extra fields given, game/ the files.
    string Release(int version, string extra, Dictionary<string, byte[]> files)
    {
        string dir = Dir("release" + Guid.NewGuid().ToString("N"));
        // extra is raw JSON spliced in after the version, so it must begin with a comma: version 2
        // with ,"delete":["L2UE5/old.txt"] gives {"version":2,"delete":["L2UE5/old.txt"]}.
        File.WriteAllText(Path.Combine(dir, "release.json"), "{\"version\":" + version + extra + "}");
        foreach (var f in files)
        {
            string p = Path.Combine(dir, "game", f.Key);
            Directory.CreateDirectory(Path.GetDirectoryName(p));
            File.WriteAllBytes(p, f.Value);
        }
        return dir;
    }

    static int FreePort()
    {
        // Binding port 0 lets the system pick an unused loopback port. Stopping the listener frees
        // that port for the server, or leaves nothing listening on it.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    // Publishes the release into this test's site; gives the manifest's address.
    string Serve(string release)
    {
        // Each publish rewrites manifest.json and its signature in the same site. Blobs are named
        // by hash, so earlier blobs stay and equal content shares one blob.
        UpdateServer.Publish(release, site);
        return url;
    }

    static (int Code, string Out) Run(string exe, params string[] args)
    {
        return Start("mono", new[] { exe }.Concat(args).ToArray());
    }

    static (int Code, string Out) Start(string file, params string[] args)
    {
        // Each argument is wrapped in double quotes, so paths with spaces stay one argument.
        var p = Process.Start(new ProcessStartInfo(file, string.Join(" ", args.Select(a => "\"" + a + "\"")))
        {
            UseShellExecute = false, RedirectStandardOutput = true
        });
        // Output is read to the end before the wait, so a child that writes a lot can't stall on a
        // full pipe. A child still running after 120 seconds fails the test.
        string output = p.StandardOutput.ReadToEnd();
        Assert.True(p.WaitForExit(120000), "still running: " + file);
        return (p.ExitCode, output);
    }

    (int Code, string Out) Auto(string game, string url, params string[] more)
    {
        return Run(Exe, new[] { "/auto", "/folder", game, "/url", url }.Concat(more).ToArray());
    }

    static void AssertInstalled(string game, Dictionary<string, byte[]> files)
    {
        // Only the listed files are compared, byte for byte; other files in the folder go
        // unchecked.
        foreach (var f in files)
        {
            Assert.Equal(f.Value, File.ReadAllBytes(Path.Combine(game, f.Key)));
        }
    }

    // The updater's own state folder in a game folder.
    static string Updater(string game, string name)
    {
        return Path.Combine(game, "L2UE5", "Saved", "Updater", name);
    }

    static string Log(string game)
    {
        // Cuts the log at the last " start: " so that only the latest run is checked. A log
        // without that text makes Substring(-1) throw.
        string log = File.ReadAllText(Updater(game, "updater.log"));
        return log.Substring(log.LastIndexOf(" start: "));
    }

    static string Level(string game)
    {
        return File.ReadAllText(Path.Combine(game, "L2UE5", "patch_level.txt"));
    }

    [Fact]
    public void AutoDownloadsTheWholeGameIntoAnEmptyFolder()
    {
        var files = Game("a");
        string game = Dir("game");
        var r = Auto(game, Serve(Release(3, "", files)));
        Assert.Equal(0, r.Code);
        Assert.Contains("up to date: version 3", r.Out);
        AssertInstalled(game, files);
        Assert.Equal("3", Level(game));
        // Game.ini shrinks under gzip and x doesn't, so the site must hold both blob kinds.
        var blobs = Directory.GetFiles(Path.Combine(site, "blobs"));
        Assert.Contains(blobs, b => b.EndsWith(".gz"));
        Assert.Contains(blobs, b => !b.EndsWith(".gz"));
    }

    [Fact]
    public void AutoFetchesOnlyWhatChangedRemovesAndInstallsSharedContentTwice()
    {
        var one = Game("a");
        one["L2UE5/old.txt"] = B("old");
        string game = Dir("game");
        Assert.Equal(0, Auto(game, Serve(Release(1, "", one))).Code);
        // The second release changes x, puts one content under two paths and gives Copy.ini the
        // bytes of Game.ini.
        var two = Game("a");
        two["L2UE5/x"] = B("2");
        two["L2UE5/twin.txt"] = B("twin");
        two["L2UE5/Sub/twin.txt"] = B("twin");
        two["L2UE5/Copy.ini"] = one["L2UE5/Config/Game.ini"];
        var r = Auto(game, Serve(Release(2, ",\"delete\":[\"L2UE5/old.txt\"]", two)));
        Assert.Equal(0, r.Code);
        AssertInstalled(game, two);
        Assert.False(File.Exists(Path.Combine(game, "L2UE5", "old.txt")));
        string log = Log(game);
        Assert.Contains("removed L2UE5/old.txt", log);
        Assert.Contains("copied L2UE5/Copy.ini from the game's own", log);
        // Only the new x and the shared twin content need the network, each once. Copy.ini comes
        // from the installed Game.ini, which itself stays untouched.
        Assert.Equal(2, log.Split('\n').Count(l => l.Contains(" downloaded ")));
        Assert.DoesNotContain("updated L2UE5/Config/Game.ini", log);
    }

    [Fact]
    public void RepairRestoresAFileThatAPlainRunTrusts()
    {
        var files = Game("a");
        string game = Dir("game"), url = Serve(Release(1, "", files));
        Assert.Equal(0, Auto(game, url).Code);
        string ini = Path.Combine(game, "L2UE5", "Config", "Game.ini");
        // Mono sets write times to the microsecond only, so the file first gets a whole second,
        // which a plain run hashes once and keeps.
        var stamp = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        File.SetLastWriteTimeUtc(ini, stamp);
        Assert.Equal(0, Auto(game, url).Code);
        // Flipping the low bit of the first byte keeps the length, and the restored stamp keeps
        // the write time. A plain run therefore keeps the bad bytes, and only /repair restores
        // them.
        byte[] bad = File.ReadAllBytes(ini);
        bad[0] ^= 1;
        File.WriteAllBytes(ini, bad);
        File.SetLastWriteTimeUtc(ini, stamp);
        Assert.Equal(0, Auto(game, url).Code);
        Assert.Equal(bad, File.ReadAllBytes(ini));
        Assert.Equal(0, Auto(game, url, "/repair").Code);
        AssertInstalled(game, files);
    }

    [Fact]
    public void AnInterruptedDownloadContinuesWithARangeRequest()
    {
        var files = Game("a");
        // Seed 7 gives the same 300000 bytes each time. Random bytes don't shrink under gzip, so
        // the blob is raw and begins with the same 100000 bytes as the partial file.
        var big = new byte[300000];
        new Random(7).NextBytes(big);
        files["L2UE5/big.bin"] = big;
        string game = Dir("game"), url = Serve(Release(1, "", files));
        string sha;
        using (var h = SHA256.Create())
        {
            sha = Engine.Hex(h.ComputeHash(big));
        }
        // The partial file sits in the updater's downloads folder under the content hash. Its
        // 100000 bytes should make the run ask for bytes=100000- and fetch only the rest.
        string part = Path.Combine(Directory.CreateDirectory(Updater(game, "downloads")).FullName, sha + ".part");
        File.WriteAllBytes(part, big.Take(100000).ToArray());
        Assert.Equal(0, Auto(game, url).Code);
        Assert.Contains("continuing L2UE5/big.bin at 100000 bytes", Log(game));
        AssertInstalled(game, files);
    }

    [Fact]
    public void ANewerUpdaterReplacesItselfAndFinishesTheUpdate()
    {
        // The release names the v2 build, stored as IxleRa.exe, as updater version 2.
        string release = Release(3, ",\"updater\":{\"file\":\"IxleRa.exe\",\"version\":2}", Game("a"));
        File.Copy(ExeTwo, Path.Combine(release, "IxleRa.exe"));
        string url = Serve(release), game = Dir("game"), me = Path.Combine(game, "IxleRa.exe");
        File.Copy(Exe, me);
        // /noself keeps the v1 copy in place. The next run swaps in v2, which finishes version 3
        // and leaves no .old file.
        Assert.Equal(0, Run(me, "/auto", "/url", url, "/noself").Code);
        Assert.Equal(File.ReadAllBytes(Exe), File.ReadAllBytes(me));
        var r = Run(me, "/auto", "/url", url);
        Assert.Equal(0, r.Code);
        Assert.Contains("up to date: version 3", r.Out);
        Assert.Equal(File.ReadAllBytes(ExeTwo), File.ReadAllBytes(me));
        Assert.Contains("start: updater 2, installed 3", Log(game));
        Assert.Empty(Directory.GetFiles(game, "*.old"));
    }

    [Fact]
    public void AnotherNameCopiesOverAnOlderUpdaterAndHandsOver()
    {
        string dir = Dir("download"), home = Path.Combine(dir, "IxleRa.exe"), named = Path.Combine(dir, "L2TallelioUpdater.exe");
        string other = Dir("other"), game = Dir("game");
        File.Copy(Exe, home);
        File.Copy(ExeTwo, named);
        File.WriteAllText(Path.Combine(other, "notes.txt"), "not a game");
        // Even though the folder isn't a game and the run ends with code 9, the newer named copy
        // has already replaced the older IxleRa.exe beside it.
        Assert.Equal(9, Run(named, "/auto", "/folder", other).Code);
        Assert.Equal(File.ReadAllBytes(ExeTwo), File.ReadAllBytes(home));
        Assert.Empty(Directory.GetFiles(dir, "*.old"));
        // Now the named copy is the older build, and it hands the update over to IxleRa.exe, which
        // is updater 2.
        File.Copy(Exe, named, true);
        Assert.Equal(0, Run(named, "/auto", "/folder", game, "/url", Serve(Release(3, "", Game("a")))).Code);
        Assert.Equal(File.ReadAllBytes(ExeTwo), File.ReadAllBytes(home));
        Assert.Contains("start: updater 2", Log(game));
    }

    [Fact]
    public void AMovedServerIsKeptAndUsedNextTime()
    {
        string moved = url.Replace("manifest.json", "moved/manifest.json"), game = Dir("game");
        // Release 4 of the b game goes under site/moved, and release 3 at the usual address points
        // there through manifestUrl.
        UpdateServer.Publish(Release(4, "", Game("b")), Path.Combine(site, "moved"));
        Assert.Equal(0, Auto(game, Serve(Release(3, ",\"manifestUrl\":\"" + moved + "\"", Game("a")))).Code);
        // A JSON writer may escape / as \/, so that form is undone before the search.
        Assert.Contains(moved, File.ReadAllText(Updater(game, "state.json")).Replace("\\/", "/"));
        // There's no /url here, so only the saved address can lead to version 4.
        var r = Run(Exe, "/auto", "/folder", game);
        Assert.Equal(0, r.Code);
        Assert.Contains("up to date: version 4", r.Out);
        AssertInstalled(game, Game("b"));
    }

    [Fact]
    public void TheGameIsFoundBesideTheExeThenInTheSavedFolderThenByFolder()
    {
        string url = Serve(Release(2, "", Game("a")));
        string beside = Dir("beside"), saved = Dir("saved"), given = Dir("given"), launcher = Dir("launcher");
        foreach (var game in new[] { beside, saved })
        {
            File.WriteAllText(Path.Combine(game, "L2Tallelio.exe"), "game");
            Directory.CreateDirectory(Path.Combine(game, "L2UE5"));
        }
        File.Copy(Exe, Path.Combine(beside, "IxleRa.exe"));
        Assert.Equal(0, Run(Path.Combine(beside, "IxleRa.exe"), "/auto", "/url", url).Code);
        Assert.Equal("2", Level(beside));
        File.Copy(Exe, Path.Combine(launcher, "IxleRa.exe"));
        // The launcher folder isn't empty and isn't a game, so only IxleRa.folder.txt, which names
        // saved, can lead the run there.
        File.WriteAllText(Path.Combine(launcher, "other.txt"), "not a game");
        File.WriteAllText(Path.Combine(launcher, "IxleRa.folder.txt"), saved);
        Assert.Equal(0, Run(Path.Combine(launcher, "IxleRa.exe"), "/auto", "/url", url).Code);
        Assert.Equal("2", Level(saved));
        // An explicit /folder wins over the saved one, and an empty folder is accepted as an
        // install target.
        Assert.Equal(0, Run(Path.Combine(launcher, "IxleRa.exe"), "/auto", "/url", url, "/folder", given).Code);
        Assert.Equal("2", Level(given));
    }

    [Fact]
    public void FailuresEndWithTheirExitCodes()
    {
        // Nothing listens on this port, so fetching the manifest fails with code 2.
        Assert.Equal(2, Auto(Dir("offline"), "http://localhost:" + FreePort() + "/manifest.json").Code);
        string url = Serve(Release(1, "", Game("a")));
        // One trailing space changes the signed bytes, which gives code 5.
        File.AppendAllText(Path.Combine(site, "manifest.json"), " ");
        Assert.Equal(5, Auto(Dir("signature"), url).Code);
        foreach (var path in new[] { "../x", "L2UE5/Saved/Updater/x" })
        {
            // The names come from the path lengths, unsafe4 and unsafe21. One delete leaves the
            // game folder and the other reaches the updater's own state, and both must be refused
            // before anything is installed.
            string game = Dir("unsafe" + path.Length);
            Serve(Release(1, ",\"delete\":[\"" + path + "\"]", Game("a")));
            var r = Auto(game, url);
            Assert.Equal(5, r.Code);
            Assert.Contains("The update failed its safety check.", r.Out);
            Assert.False(File.Exists(Path.Combine(game, "L2Tallelio.exe")));
        }
        Serve(Release(1, "", Game("a")));
        // All these releases are Game("a"), so the site keeps the same few blobs. Losing any one
        // of them with /tries 1 gives code 7, and the next publish writes it back.
        File.Delete(Directory.GetFiles(Path.Combine(site, "blobs"))[0]);
        Assert.Equal(7, Auto(Dir("missing"), url, "/tries", "1").Code);
        Serve(Release(1, "", Game("a")));
        string blob = Directory.GetFiles(Path.Combine(site, "blobs"))[0];
        // The blob keeps its length but holds only zero bytes, so its content no longer matches.
        File.WriteAllBytes(blob, new byte[new FileInfo(blob).Length]);
        Assert.Contains("A downloaded file failed its check twice.", Auto(Dir("corrupt"), url).Out);
        Serve(Release(1, ",\"format\":2", Game("b")));
        Assert.Equal(8, Auto(Dir("format"), url).Code);
        string other = Dir("other");
        File.WriteAllText(Path.Combine(other, "notes.txt"), "not a game");
        Assert.Equal(9, Auto(other, url).Code);
    }

    [Fact]
    public void AGameRunningFromTheFolderStopsTheInstall()
    {
        string game = Dir("game"), url = Serve(Release(1, "", Game("a")));
        Assert.Equal(0, Auto(game, url).Code);
        string l2 = Path.Combine(game, "L2UE5", "L2UE5");
        // Copying /bin/sleep to L2UE5/L2UE5 and running it for 60 seconds puts a process inside
        // the game folder. The update must stop with code 3 and leave the a files in place.
        File.Copy("/bin/sleep", l2);
        using (var running = Process.Start(new ProcessStartInfo(l2, "60") { UseShellExecute = false }))
        {
            try
            {
                Serve(Release(2, "", Game("b")));
                var r = Auto(game, url);
                Assert.Equal(3, r.Code);
                Assert.Contains("Please close the game first.", r.Out);
                AssertInstalled(game, Game("a"));
            }
            finally
            {
                running.Kill();
            }
        }
    }

    [Fact]
    public void TheWindowUpdatesSavesAShotAndCloses()
    {
        string game = Dir("game"), shot = Path.Combine(root, "shot.png");
        // xvfb-run -a gives the window a virtual X display on a free number. Without /auto the
        // window runs, and /shot with /scale 1 should save a 1120 by 640 PNG.
        var r = Start("xvfb-run", "-a", "mono", Exe, "/folder", game, "/url", Serve(Release(3, "", Game("a"))), "/shot", shot, "/scale", "1");
        Assert.Equal(0, r.Code);
        Assert.Equal("3", Level(game));
        using (var png = Image.FromFile(shot))
        {
            Assert.Equal(new Size(1120, 640), png.Size);
        }
    }

    [Fact]
    public void OldCopiesGoTheLogRotatesAndACrashIsWritten()
    {
        string game = Dir("game"), me = Path.Combine(game, "IxleRa.exe"), log = Updater(game, "updater.log");
        Directory.CreateDirectory(Path.GetDirectoryName(log));
        File.Copy(Exe, me);
        File.WriteAllText(me + ".1.old", "old");
        // The log is 1<<20 plus one bytes, which is 1048577. The run must delete the .1.old copy,
        // move the whole log to updater.log.1 and start a new log under 4096 bytes.
        File.WriteAllText(log, new string('x', (1 << 20) + 1));
        Assert.Equal(0, Run(me, "/auto", "/url", Serve(Release(1, "", Game("a")))).Code);
        Assert.False(File.Exists(me + ".1.old"));
        Assert.Equal((1 << 20) + 1, new FileInfo(log + ".1").Length);
        Assert.True(new FileInfo(log).Length < 4096);
        // A /tries value that isn't a number must end the run with code 1 and write a crash file
        // beside the exe.
        Assert.Equal(1, Run(me, "/auto", "/tries", "many").Code);
        Assert.Contains("FormatException", File.ReadAllText(Path.Combine(game, "IxleRa.crash.txt")));
    }
}

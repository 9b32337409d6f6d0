/*
 * Keeps a game folder in step with a signed release manifest fetched over HTTP. Run fetches the
 * manifest and its detached signature, checks the RSA SHA-256 signature and parses the signed
 * bytes into a Release. It then either downloads a newer updater and returns its path, or hashes
 * local files, deletes listed ones, downloads and verifies missing blobs into the downloads folder
 * and installs them. state.json holds the installed version, a redirected manifest URL and a
 * per-file size, time and hash cache; the constructor reads it and Run rewrites it at several
 * points. Every manifest path goes through Full before touching disk, and failures reach the
 * caller as UpdateFail.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Cache;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

/// <summary>
/// Failure shown to the user: Code takes a value from Codes, the base Message is the headline, and
/// Detail is the advice line.
/// </summary>
class UpdateFail : Exception {
    public readonly int Code;
    public readonly string Detail;
    public UpdateFail(int code, string msg, string detail) : base(msg) { Code = code; Detail = detail; }
}

/// <summary>
/// One manifest file: Path relative to the game folder, Sha as lowercase hex of the unpacked
/// content, Blob relative to the manifest URL, Size unpacked, BlobSize as sent, Gz when the blob is
/// gzip.
/// </summary>
class FileEntry { public string Path, Sha, Blob; public long Size, BlobSize; public bool Gz; }
class Note { public int Version; public string Date, Text; }

/// <summary>
/// Parsed manifest; the lists start empty, so a missing section leaves an empty list rather than
/// null.
/// </summary>
class Release {
    public int Format, Version, UpdaterVersion;
    public string MoveTo;
    public FileEntry Updater;
    public List<FileEntry> Files = new List<FileEntry>();
    public List<string> Delete = new List<string>();
    public List<Note> History = new List<Note>();
    public List<KeyValuePair<string, string>> Links = new List<KeyValuePair<string, string>>();
}

class Engine {
    /// <summary>
    /// Highest manifest format understood here; Run checks it only after the self-update branch, so
    /// an updater too old for the format can still replace itself.
    /// </summary>
    public const int Format = 1;

    public string Game;
    public string Url;
    public string PubKey;
    public string StateDir;
    public string DlDir;
    /// <summary>
    /// Attempts per blob in Fetch before it gives up with Codes.Broken.
    /// </summary>
    public int Tries = 6;
    public int MyVersion;
    /// <summary>
    /// Version from state.json, else from patch_level.txt, else 0; Download shows "Downloading the
    /// game..." when it is 0.
    /// </summary>
    public int Installed;
    /// <summary>
    /// Setting either this or JustUpdated blocks the self-update branch in Run.
    /// </summary>
    public bool NoSelf;
    public bool JustUpdated;
    public Release Rel;

    /// <summary>
    /// The callbacks default to empty delegates so they can be invoked without null checks.
    /// </summary>
    public Action<string, string> Status = delegate {};
    public Action<long, long> Progress = delegate {};
    public Action Fetched = delegate {};

    /// <summary>
    /// Hash to full path of game files verified in the current Run; Download copies these instead
    /// of fetching the same content again.
    /// </summary>
    readonly Dictionary<string, string> local = new Dictionary<string, string>();
    /// <summary>
    /// cache is the same object as state["cache"], so its edits are written whenever state is
    /// saved; keys are lowercase relative paths, values "length|ticks|sha".
    /// </summary>
    Dictionary<string, object> state, cache;

    /// <summary>
    /// Loads state.json; a missing, unreadable or non-object file leaves a fresh empty state
    /// instead of failing.
    /// </summary>
    public Engine(string game) {
        // The trailing separator is trimmed so that Game + Path.DirectorySeparatorChar works as a
        // prefix test in Full and GameRunning.
        Game = Path.GetFullPath(game).TrimEnd('\\', '/');
        StateDir = Path.Combine(Game, "L2UE5", "Saved", "Updater");
        DlDir = Path.Combine(StateDir, "downloads");
        Directory.CreateDirectory(DlDir);
        try { state = new JavaScriptSerializer().DeserializeObject(File.ReadAllText(Path.Combine(StateDir, "state.json"))) as Dictionary<string, object>; } catch { }
        if (state == null) state = new Dictionary<string, object>();
        cache = state.ContainsKey("cache") ? state["cache"] as Dictionary<string, object> : null;
        if (cache == null) { cache = new Dictionary<string, object>(); state["cache"] = cache; }
        Installed = state.ContainsKey("version") ? Convert.ToInt32(state["version"]) : 0;
        // A missing or unparsable patch_level.txt leaves Installed at 0.
        if (Installed == 0) try { Installed = int.Parse(File.ReadAllText(Path.Combine(Game, "L2UE5", "patch_level.txt")).Trim()); } catch { }
    }

    /// <summary>
    /// Manifest URL stored by Run when the server names a new one; null when none was saved.
    /// </summary>
    public string SavedUrl { get { return state.ContainsKey("manifestUrl") ? state["manifestUrl"] as string : null; } }

    /// <summary>
    /// Rotates past 1 MiB (1 &lt;&lt; 20 bytes): the log is copied over updater.log.1 and started
    /// again. Any failure is swallowed so logging never stops an update.
    /// </summary>
    public void Log(string s) {
        lock (logLock) try {
            string file = Path.Combine(StateDir, "updater.log");
            if (File.Exists(file) && new FileInfo(file).Length > 1 << 20) { File.Copy(file, file + ".1", true); File.Delete(file); }
            File.AppendAllText(file, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ", CultureInfo.InvariantCulture) + s + "\r\n");
        } catch { }
    }

    /// <summary>
    /// Writes to a .tmp file first, so a failure while serialising leaves the old state.json in
    /// place. MaxJsonLength is raised because the hash cache grows with the file count.
    /// </summary>
    void SaveState() {
        string f = Path.Combine(StateDir, "state.json");
        File.WriteAllText(f + ".tmp", new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(state));
        if (File.Exists(f)) File.Delete(f);
        File.Move(f + ".tmp", f);
    }

    /// <summary>
    /// Automatic decompression is off so gzip blobs arrive as stored and their length can be
    /// checked against BlobSize.
    /// </summary>
    HttpWebRequest Req(string url) {
        HttpWebRequest r = (HttpWebRequest)WebRequest.Create(url);
        r.UserAgent = Program.Name + "/" + MyVersion;
        r.Timeout = r.ReadWriteTimeout = 30000;
        r.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
        r.AutomaticDecompression = DecompressionMethods.None;
        return r;
    }

    /// <summary>
    /// Reads the whole response into memory; used only for the manifest and its signature.
    /// </summary>
    byte[] GetBytes(string url) {
        HttpWebRequest q = Req(url);
        q.Headers[HttpRequestHeader.CacheControl] = "no-cache";
        using (WebResponse p = q.GetResponse()) using (Stream s = p.GetResponseStream()) using (MemoryStream m = new MemoryStream()) { s.CopyTo(m); return m.ToArray(); }
    }

    /// <summary>
    /// Resolves a relative blob name against the directory of the manifest URL; an absolute blob
    /// URL is kept as is.
    /// </summary>
    string Resolve(string blob) { return new Uri(new Uri(Url), blob).ToString(); }

    /// <summary>
    /// pubXml is an RSA public key in XML form; the ephemeral, non-persisted key leaves nothing in
    /// the key store. Provider type 24 is needed because the default RSA provider cannot verify
    /// SHA-256 signatures.
    /// </summary>
    public static bool Verify(byte[] data, byte[] sig, string pubXml) {
        CspParameters p = new CspParameters(24); // PROV_RSA_AES
        p.Flags = CspProviderFlags.CreateEphemeralKey;
        using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(p)) {
            rsa.PersistKeyInCsp = false;
            rsa.FromXmlString(pubXml);
            return rsa.VerifyData(data, "SHA256", sig);
        }
    }

    /// <summary>
    /// Streams the file with a 1 MiB buffer and returns lowercase hex, the same form Entry gives
    /// manifest hashes.
    /// </summary>
    public static string Sha(string file) {
        using (SHA256 sha = new SHA256CryptoServiceProvider())
        using (FileStream s = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20))
            return Hex(sha.ComputeHash(s));
    }

    /// <summary>
    /// Two lowercase digits per byte: { 0x0A, 0xFF } gives "0aff".
    /// </summary>
    public static string Hex(byte[] b) { StringBuilder s = new StringBuilder(b.Length * 2); foreach (byte x in b) s.Append(x.ToString("x2")); return s.ToString(); }

    /// <summary>
    /// Returns null for a null dictionary, missing key or null value; numbers become
    /// invariant-culture strings. N turns a missing value into 0.
    /// </summary>
    static string S(Dictionary<string, object> d, string k) { object o; return d != null && d.TryGetValue(k, out o) && o != null ? Convert.ToString(o, CultureInfo.InvariantCulture) : null; }
    static long N(Dictionary<string, object> d, string k) { string s = S(d, k); return s == null ? 0 : long.Parse(s, CultureInfo.InvariantCulture); }
    static FileEntry Entry(Dictionary<string, object> d) {
        // Gz is set only when the value converts to "True", as a JSON true does.
        FileEntry f = new FileEntry { Path = S(d, "path"), Sha = (S(d, "sha256") ?? "").ToLowerInvariant(), Blob = S(d, "blob"), Size = N(d, "size"), BlobSize = N(d, "blobSize"), Gz = S(d, "gz") == "True" };
        // An entry without path or blob, or whose hash is not 64 characters, rejects the whole
        // manifest.
        if (f.Path == null || f.Blob == null || f.Sha.Length != 64) throw Unsafe();
        return f;
    }

    static UpdateFail Unsafe() { return new UpdateFail(Codes.Safety, "The update failed its safety check.", "Nothing was changed. Try again later, or tell Robin."); }

    /// <summary>
    /// Up to three rounds share one counter. A network error waits 2 s and after the third round
    /// throws Codes.Offline; a missing, non-base64 or mismatching signature waits 3 s and after the
    /// third round throws the safety failure. JSON is parsed only after the bytes verify.
    /// </summary>
    Release FetchRelease() {
        byte[] data = null, sig = null;
        for (int tries = 1; ; tries++) {
            // Reset each round so a signature from an earlier round never meets newer data.
            sig = null;
            try {
                data = GetBytes(Url);
                try { sig = Convert.FromBase64String(Encoding.ASCII.GetString(GetBytes(Url + ".sig")).Trim()); } catch (FormatException) { }
            } catch (WebException e) {
                Log("manifest: " + e.Message);
                if (tries >= 3) throw new UpdateFail(Codes.Offline, "Could not reach the update server.", "Check your internet connection, then press Try again. You can still play your current version.");
                Thread.Sleep(2000);
                continue;
            }
            if (sig != null && Verify(data, sig, PubKey)) break;
            Log("manifest signature does not match (try " + tries + ")");
            if (tries >= 3) throw Unsafe();
            Thread.Sleep(3000);
        }
        Dictionary<string, object> o = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(Encoding.UTF8.GetString(data)) as Dictionary<string, object>;
        if (o == null) throw Unsafe();
        // A missing format or version reads as 0.
        Release r = new Release { Format = (int)N(o, "format"), Version = (int)N(o, "version"), MoveTo = S(o, "manifestUrl") };
        Dictionary<string, object> u = o.ContainsKey("updater") ? o["updater"] as Dictionary<string, object> : null;
        if (u != null) { r.Updater = Entry(u); r.UpdaterVersion = (int)N(u, "version"); }
        object[] fl = o.ContainsKey("files") ? o["files"] as object[] : null; if (fl == null) fl = new object[0];
        foreach (object e in fl) r.Files.Add(Entry(e as Dictionary<string, object>));
        object[] dl = o.ContainsKey("delete") ? o["delete"] as object[] : null; if (dl == null) dl = new object[0];
        foreach (object p in dl) r.Delete.Add(Convert.ToString(p));
        object[] hl = o.ContainsKey("history") ? o["history"] as object[] : null; if (hl == null) hl = new object[0];
        foreach (object h in hl) { Dictionary<string, object> x = h as Dictionary<string, object>; r.History.Add(new Note { Version = (int)N(x, "version"), Date = S(x, "date") ?? "", Text = S(x, "notes") ?? "" }); }
        object[] kl = o.ContainsKey("links") ? o["links"] as object[] : null; if (kl == null) kl = new object[0];
        foreach (object k in kl) {
            Dictionary<string, object> x = k as Dictionary<string, object>;
            string label = S(x, "name"), link = S(x, "url");
            // Links need a non-empty name and an http or https URL; others are dropped without
            // error.
            if (!string.IsNullOrEmpty(label) && link != null && (link.StartsWith("https://") || link.StartsWith("http://"))) r.Links.Add(new KeyValuePair<string, string>(label, link));
        }
        return r;
    }

    /// <summary>
    /// Maps a manifest path to an absolute path in the game folder. It rejects empty paths, any
    /// colon, a leading slash and empty, "." or ".." segments such as "a//b" or "a/../b". Then it
    /// checks that the result lies under Game and outside StateDir.
    /// </summary>
    string Full(string rel) {
        if (string.IsNullOrEmpty(rel) || rel.IndexOf(':') >= 0 || rel[0] == '/' || rel[0] == '\\') throw Unsafe();
        foreach (string part in rel.Split('/', '\\')) if (part == "" || part == "." || part == "..") throw Unsafe();
        string f = Path.GetFullPath(Path.Combine(Game, rel.Replace('/', Path.DirectorySeparatorChar)));
        if (!f.StartsWith(Game + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || f.StartsWith(StateDir, StringComparison.OrdinalIgnoreCase)) throw Unsafe();
        return f;
    }

    /// <summary>
    /// Returns the path of a downloaded newer updater when a self-update is due, otherwise null
    /// once the game matches the manifest. repair ignores the hash cache and rehashes every file.
    /// </summary>
    public string Run(bool repair) {
        Log("start: updater " + MyVersion + ", installed " + Installed + ", " + Url + (repair ? ", repair" : ""));
        Status("Looking for updates...", "");
        Progress(0, 0);
        Rel = FetchRelease();
        // Cleared after fetching so paths verified in an earlier Run are not reused.
        local.Clear();
        Fetched();
        Log("server: version " + Rel.Version + ", " + Rel.Files.Count + " files, updater " + Rel.UpdaterVersion);

        // The new URL is only saved here; Url itself is not changed for this run.
        if (Rel.MoveTo != null && Rel.MoveTo != Url && Rel.MoveTo != SavedUrl) { state["manifestUrl"] = Rel.MoveTo; SaveState(); Log("server moves to " + Rel.MoveTo); }
        // Checked before the format test so an old updater can still fetch its replacement.
        if (Rel.Updater != null && Rel.UpdaterVersion > MyVersion && !NoSelf && !JustUpdated) {
            Status("Updating the launcher...", "");
            Log("new updater " + Rel.UpdaterVersion);
            return Download(new List<FileEntry> { Rel.Updater })[Rel.Updater.Sha];
        }
        if (Rel.Format > Format) throw new UpdateFail(Codes.TooOld, "This updater is too old.", "Ask Robin for the new " + Program.Name + ".exe.");

        List<FileEntry> todo = new List<FileEntry>();
        int n = 0;
        // Files that already match go into local so Download can copy identical content from them.
        foreach (FileEntry f in Rel.Files) {
            Status("Checking your game files...", ++n + " of " + Rel.Files.Count + " files");
            Progress(n - 1, Rel.Files.Count);
            if (!Matches(f, repair)) todo.Add(f); else local[f.Sha] = Full(f.Path);
        }
        List<string> drop = new List<string>();
        // Full throws on a bad delete path before anything has been removed.
        foreach (string p in Rel.Delete) if (File.Exists(Full(p))) drop.Add(p);
        // Saves the hashes Matches computed even if the download later fails.
        SaveState();
        Log(todo.Count + " files to update, " + drop.Count + " to remove");
        Dictionary<string, string> blobs;
        // With nothing to change, Download and the running-game check are skipped.
        if (todo.Count > 0 || drop.Count > 0) {
            blobs = Download(todo);
            // Checked after downloading and before any game file is touched.
            if (GameRunning()) throw new UpdateFail(Codes.GameOpen, "Please close the game first.", "Then press Try again.");
            Status("Installing update " + Rel.Version + "...", "");
            Progress(0, 0);
            try {
                foreach (string p in drop) {
                    string f = Full(p);
                    File.SetAttributes(f, FileAttributes.Normal);
                    File.Delete(f);
                    cache.Remove(p.ToLowerInvariant());
                    Log("removed " + p);
                }
                // Counts entries per hash so the blob is copied for all but the last and moved for
                // the last: two entries with hash X give 2, the first drops it to 1 and copies,
                // the second drops it to 0 and moves.
                Dictionary<string, int> uses = new Dictionary<string, int>();
                foreach (FileEntry f in todo) { int v; uses.TryGetValue(f.Sha, out v); uses[f.Sha] = v + 1; }
                foreach (FileEntry f in todo) { bool lastUse = --uses[f.Sha] == 0; Install(f, blobs[f.Sha], lastUse); }
            } catch (UnauthorizedAccessException e) {
                // State is saved so cache entries for files already installed spare the next run
                // from rehashing them.
                Log("install: " + e.Message); SaveState();
                throw NoAccess();
            } catch (IOException e) {
                Log("install: " + e.Message); SaveState();
                // The low 16 bits are the Win32 error: 32 and 33 are sharing and lock violations,
                // 112 and 39 are disk-full errors.
                int w = System.Runtime.InteropServices.Marshal.GetHRForException(e) & 0xFFFF;
                if (w == 32 || w == 33) throw new UpdateFail(Codes.GameOpen, "Please close the game first.", "Then press Try again.");
                if (w == 112 || w == 39) throw new UpdateFail(Codes.Disk, "Not enough free disk space.", "Free some space, then press Try again.");
                throw NoAccess();
            }
        }
        // patch_level.txt is rewritten when the version changed or files were installed.
        if (Installed != Rel.Version || todo.Count > 0) File.WriteAllText(Path.Combine(Game, "L2UE5", "patch_level.txt"), Rel.Version.ToString(CultureInfo.InvariantCulture));
        Installed = Rel.Version;
        state["version"] = Rel.Version;
        SaveState();
        // Clears the downloads folder; files that cannot be deleted are left.
        foreach (string p in Directory.GetFiles(DlDir)) try { File.Delete(p); } catch { }
        Log("up to date: version " + Rel.Version);
        return null;
    }

    static UpdateFail NoAccess() { return new UpdateFail(Codes.Access, "Windows did not let the updater change your game files.", "Close the game, or move the game folder out of Program Files, then press Try again."); }

    /// <summary>
    /// A missing file or a size mismatch returns false without hashing. A cache value is trusted
    /// only while its "length|ticks|" prefix still matches: 1024 bytes at ticks T gives "1024|T|",
    /// and the rest of the value is compared with f.Sha. Each rehash updates the cache, even when
    /// the hash differs.
    /// </summary>
    bool Matches(FileEntry f, bool repair) {
        FileInfo i = new FileInfo(Full(f.Path));
        if (!i.Exists || i.Length != f.Size) return false;
        string k = f.Path.ToLowerInvariant();
        string stamp = i.Length + "|" + i.LastWriteTimeUtc.Ticks + "|";
        object v;
        if (!repair && cache.TryGetValue(k, out v) && ((string)v).StartsWith(stamp)) return ((string)v).Substring(stamp.Length) == f.Sha;
        string sha = Sha(i.FullName);
        cache[k] = stamp + sha;
        if (sha != f.Sha) Log("differs: " + f.Path);
        return sha == f.Sha;
    }

    /// <summary>
    /// The blob first becomes target.updating, and only then is the target replaced, so the target
    /// is never a partly copied file. The read-only attribute is cleared before deleting. move
    /// consumes the blob, so Run passes true only for the last entry using it.
    /// </summary>
    void Install(FileEntry f, string src, bool move) {
        string target = Full(f.Path);
        string tmp = target + ".updating";
        Directory.CreateDirectory(Path.GetDirectoryName(target));
        if (File.Exists(tmp)) File.Delete(tmp);
        if (move) File.Move(src, tmp); else File.Copy(src, tmp, true);
        if (File.Exists(target)) { File.SetAttributes(target, FileAttributes.Normal); File.Delete(target); }
        File.Move(tmp, target);
        FileInfo i = new FileInfo(target);
        // Recording the new stamp lets the next Matches skip hashing this file.
        cache[f.Path.ToLowerInvariant()] = i.Length + "|" + i.LastWriteTimeUtc.Ticks + "|" + f.Sha;
        Log("updated " + f.Path + (move ? " (moved)" : ""));
    }

    /// <summary>
    /// Counts only processes with these names whose executable is inside this game folder;
    /// processes whose module cannot be read are skipped.
    /// </summary>
    public bool GameRunning() {
        foreach (string name in new string[] { "L2UE5", "TorreVan" })
            foreach (Process p in Process.GetProcessesByName(name))
                using (p) try { if (p.MainModule.FileName.StartsWith(Game + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return true; } catch { }
        return false;
    }

    /// <summary>
    /// Returns hash to path of a verified blob in DlDir, one per unique hash; with duplicate hashes
    /// the last entry is the one fetched.
    /// </summary>
    Dictionary<string, string> Download(List<FileEntry> files) {
        Dictionary<string, FileEntry> blobs = new Dictionary<string, FileEntry>(); // sha
        foreach (FileEntry f in files) blobs[f.Sha] = f;
        // An identical file already in the game's own folders is copied instead of fetched.
        foreach (FileEntry f in new List<FileEntry>(blobs.Values)) {
            string mid = Path.Combine(DlDir, f.Sha), have;
            // Skipped when the blob is already downloaded or no verified local copy exists. The
            // copy is rehashed because the source may have changed since Matches.
            if (File.Exists(mid) || !local.TryGetValue(f.Sha, out have)) continue;
            File.Copy(have, mid + ".tmp", true);
            if (Sha(mid + ".tmp") == f.Sha) { File.Move(mid + ".tmp", mid); Log("copied " + f.Path + " from the game's own " + have.Substring(Game.Length + 1)); }
            else File.Delete(mid + ".tmp");
        }
        // A rebuild can name the same blob twice under different paths. Count and
        // space are of unique blobs.
        sentTotal = sent = 0;
        long need = 0, logical = 0;
        // A duplicate entry needs room for an extra installed copy, so its unpacked size is added.
        foreach (FileEntry f in files) if (blobs[f.Sha] != f) logical += f.Size;
        foreach (FileEntry f in blobs.Values) {
            sentTotal += f.BlobSize;
            string mid = Path.Combine(DlDir, f.Sha), part = mid + ".part";
            if (File.Exists(mid)) { sentTotal -= f.BlobSize; continue; }
            // Bytes already in a .part file count as sent, at most BlobSize.
            long done = File.Exists(part) ? Math.Min(new FileInfo(part).Length, f.BlobSize) : 0;
            sent += done;
            need += f.BlobSize - done;
            // A gzip blob needs room for its unpacked file next to the compressed one; a plain
            // blob is renamed in place.
            if (f.Gz) logical += f.Size;
        }
        try {
            DriveInfo drive = new DriveInfo(Path.GetPathRoot(Game));
            // For example a 500 MiB download plus 100 MiB of unpacked and duplicate files needs
            // 664 MiB free.
            long free = need + logical + (64L << 20); // the download, the unpacked and duplicate files, and a margin
            if (drive.AvailableFreeSpace < free) throw new UpdateFail(Codes.Disk, "Not enough free disk space.", "The update needs " + Size(free - drive.AvailableFreeSpace) + " more on drive " + drive.Name.TrimEnd('\\') + ". Free some space, then press Try again.");
        } catch (ArgumentException) { }
        if (need > 0) Status(Installed == 0 ? "Downloading the game..." : "Downloading update " + Rel.Version + "...", "");
        Progress(sent, sentTotal);
        Dictionary<string, string> got = new Dictionary<string, string>();
        // Blobs are fetched one by one; the first failure throws, and finished blobs stay for the
        // next run.
        foreach (FileEntry f in blobs.Values) got[f.Sha] = GetBlob(f);
        return got;
    }

    /// <summary>
    /// Below 1 GiB it rounds to whole MiB with a minimum of 1: 1.5 MiB gives (1572864 + 524288)
    /// &gt;&gt; 20 = 2, so "2 MB", and 300 bytes gives "1 MB". From 1 GiB on it shows one decimal
    /// in GiB, labelled GB.
    /// </summary>
    public static string Size(long b) { return b < 1 << 30 ? Math.Max(1, (b + (1 << 19)) >> 20).ToString(CultureInfo.InvariantCulture) + " MB" : (b / 1073741824.0).ToString("0.0", CultureInfo.InvariantCulture) + " GB"; }

    /// <summary>
    /// Two rounds of fetching, then unpacking or renaming into .tmp and checking its length and
    /// hash; only a file that passes takes the final name. A failed round deletes both files and
    /// takes the blob off sent so progress starts it again. A corrupt gzip counts as a failed
    /// check.
    /// </summary>
    string GetBlob(FileEntry f) {
        string blob = Path.Combine(DlDir, f.Sha), part = blob + ".part", tmp = blob + ".tmp";
        if (File.Exists(blob)) return blob;
        for (int round = 1; round <= 2; round++) {
            Fetch(Resolve(f.Blob), part, f.BlobSize, f.Path);
            bool ok = false;
            try {
                if (File.Exists(tmp)) File.Delete(tmp);
                // The .part file is deleted only after the whole stream is unpacked.
                if (f.Gz) { using (FileStream si = File.OpenRead(part)) using (GZipStream g = new GZipStream(si, CompressionMode.Decompress)) using (FileStream so = File.Create(tmp)) g.CopyTo(so); File.Delete(part); }
                else File.Move(part, tmp);
                ok = new FileInfo(tmp).Length == f.Size && Sha(tmp) == f.Sha;
            } catch (InvalidDataException) { }
            if (ok) { File.Move(tmp, blob); Log("downloaded " + f.Path + " (" + f.BlobSize + " bytes), checked"); return blob; }
            Log("check failed: " + f.Path + " (round " + round + "), downloading it again");
            if (File.Exists(tmp)) File.Delete(tmp);
            if (File.Exists(part)) File.Delete(part);
            sent -= f.BlobSize;
        }
        throw new UpdateFail(Codes.Safety, "A downloaded file failed its check twice.", "Nothing was changed. Try again later, or tell Robin.");
    }

    void Fetch(string url, string part, long expected, string name) {
        // Resumes from the current .part length with a Range request. Waits follow this table by
        // attempt number and stay at 15 s beyond its end; after Tries attempts it throws.
        int[] wait = new int[] { 1, 2, 4, 8, 15, 15 };
        for (int attempt = 1; ; attempt++) {
            long have = File.Exists(part) ? new FileInfo(part).Length : 0;
            // A partial file longer than expected cannot be resumed and is dropped. Download
            // counts a leftover one as the whole blob, so the blob's size comes off the count.
            if (have > expected) { File.Delete(part); sent -= expected; have = 0; }
            // A part already complete, for example from an earlier run, needs no request.
            if (have == expected) return;
            try {
                HttpWebRequest q = Req(url);
                if (have > 0) q.AddRange(have);
                bool continues;
                using (HttpWebResponse r = (HttpWebResponse)q.GetResponse()) {
                    // Status 206 means the range was honoured; otherwise the whole body arrives,
                    // the file is recreated and the bytes counted earlier come off sent.
                    continues = have > 0 && r.StatusCode == HttpStatusCode.PartialContent;
                    if (have > 0 && !continues) { Log("server ignored the range: " + name + " starts again"); sent -= have; have = 0; }
                    else if (have > 0) Log("continuing " + name + " at " + have + " bytes");
                    using (Stream s = r.GetResponseStream())
                    using (FileStream f = new FileStream(part, continues ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16)) {
                        byte[] b = new byte[65536];
                        int n;
                        while ((n = s.Read(b, 0, b.Length)) > 0) { f.Write(b, 0, n); Sent(n); }
                    }
                }
                // A short body becomes an IOException, caught below and retried from the new
                // length.
                have = new FileInfo(part).Length;
                if (have == expected) break;
                throw new IOException("got " + have + " of " + expected + " bytes");
            } catch (WebException e) {
                HttpWebResponse r = e.Response as HttpWebResponse;
                // 416 means the range starts past the server's file, so the part is dropped and
                // the next attempt starts from zero.
                if (r != null && r.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable && File.Exists(part)) { sent -= new FileInfo(part).Length; File.Delete(part); }
                Log("download " + name + ": " + e.Message);
            } catch (IOException e) { Log("download " + name + ": " + e.Message); }
            // The advice holds because the .part file is kept between runs.
            if (attempt >= Tries) throw new UpdateFail(Codes.Broken, "The download stopped.", "Press Try again: it continues where it stopped.");
            Thread.Sleep(wait[Math.Min(attempt, wait.Length) - 1] * 1000);
        }
    }

    /// <summary>
    /// Static, so one lock serialises logging across all Engine instances.
    /// </summary>
    static readonly object logLock = new object();
    /// <summary>
    /// Byte counts for the current Download; it resets them, and Fetch and GetBlob adjust them
    /// whenever a blob restarts.
    /// </summary>
    long sent, sentTotal;
    DateTime lastTick;
    /// <summary>
    /// Reports at most every 100 ms, but always reports once sent reaches sentTotal.
    /// </summary>
    void Sent(long n) {
        sent += n;
        if ((DateTime.UtcNow - lastTick).TotalMilliseconds < 100 && sent < sentTotal) return;
        lastTick = DateTime.UtcNow;
        Progress(sent, sentTotal);
    }
}

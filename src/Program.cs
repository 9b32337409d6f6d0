using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

// The IxleRa updater. Brings the game files up to date, all from this one app.
//
// The build embeds these resources: name (the title, default "IxleRa"), url, pubkey and version.
//   /auto     do the update now and show no window        /noself    do not renew copies
//   /repair   check every file against the manifest        /tries <n>  attempts
//   /folder X use X as the game folder                     /url X       where the update lives
//   /updated  internal: started by a copy that has just replaced itself
//   /forwarded internal: started by a copy running under another name
//   /shot X.png        save one screenshot       /shotmid X   save it a few seconds in
//   /scale <n>         window scale factor, at most 3
static class Program
{
    private const string OldName = "L2TallelioUpdater";
    public static string Name = "IxleRa";

    [DllImport("user32.dll", SetLastError = false)] static extern bool SetProcessDPIAware();

    public static Stream Res(string name)
    {
        return Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
    }

    static string ResText(string name)
    {
        using (var s = Res(name))
        {
            if (s == null)
            {
                return null;
            }
            return new StreamReader(s).ReadToEnd().Trim();
        }
    }

    static bool IsGame(string d)
    {
        return d != null && File.Exists(Path.Combine(d, "L2Tallelio.exe")) && Directory.Exists(Path.Combine(d, "L2UE5"));
    }

    // The updater's own files. Everything else in an empty target folder disqualifies it.
    static bool IsLauncherFile(string file)
    {
        // This is a prefix match, so IxleRa.exe, IxleRa.folder.txt and IxleRa.crash.txt all
        // count as the updater's own.
        return file.StartsWith(Program.Name, StringComparison.OrdinalIgnoreCase) ||
            file.StartsWith(OldName, StringComparison.OrdinalIgnoreCase);
    }

    // No game at all, so the update is the whole game download. The updater's own files
    // don't count, so the folder a new user starts it from isn't refused for holding it.
    static bool IsEmptyTarget(string d)
    {
        if (d == null || !Directory.Exists(d))
        {
            return false;
        }
        foreach (var entry in Directory.GetFileSystemEntries(d))
        {
            var file = Path.GetFileName(entry);
            if (File.Exists(entry) && IsLauncherFile(file))
            {
                continue;
            }
            // A game folder holding only L2UE5\Saved\Updater is what an earlier failed or partial
            // run leaves, so it still counts as empty.
            if (Directory.Exists(entry) && file.Equals("L2UE5", StringComparison.OrdinalIgnoreCase) && OnlyUpdaterState(entry))
            {
                continue;
            }
            return false;
        }
        // A folder with no entries at all is also an empty target. A missing folder is not.
        return true;
    }

    static bool OnlyUpdaterState(string l2)
    {
        var entries = Directory.GetFileSystemEntries(l2);
        // At each level exactly one entry is allowed: L2UE5 holds only Saved, and Saved holds only
        // Updater. What is inside Updater is not checked.
        if (entries.Length != 1)
        {
            return false;
        }
        var saved = entries[0];
        if (!Path.GetFileName(saved).Equals("Saved", StringComparison.OrdinalIgnoreCase) || !Directory.Exists(saved))
        {
            return false;
        }
        entries = Directory.GetFileSystemEntries(saved);
        return entries.Length == 1 &&
            Path.GetFileName(entries[0]).Equals("Updater", StringComparison.OrdinalIgnoreCase) &&
            Directory.Exists(entries[0]);
    }

    static string Quote(string a)
    {
        // An empty argument becomes "" so it survives the restart. For example, my dir becomes "my
        // dir" and a"b becomes "a\"b".
        if (a.Length <= 0 || a.IndexOfAny(new char[] { ' ', '\t', '"' }) >= 0)
        {
            return "\"" + a.Replace("\"", "\\\"") + "\"";
        }
        return a;
    }

    // Command line minus whatever tells the new copy where it is running from.
    static string Join(string[] args, string drop, string add)
    {
        var parts = new System.Collections.Generic.List<string>();
        foreach (var a in args)
        {
            if (a != drop)
            {
                parts.Add(Quote(a));
            }
        }
        if (add != null)
        {
            parts.Add(add);
        }
        return string.Join(" ", parts.ToArray());
    }

    // Swaps this copy for a finished download and restarts. The file is moved aside first
    // and back again if the swap fails, because otherwise there is no updater at all.
    public static Process SelfSwap(string ready, string[] args, Engine eng)
    {
        string me = Application.ExecutablePath;
        // The tick count makes each set-aside name unique, so an earlier .old that is still locked
        // never blocks this move. Windows lets a running executable be renamed but not
        // overwritten, which is why it is moved rather than replaced.
        string old = me + "." + DateTime.UtcNow.Ticks + ".old";
        try
        {
            File.Move(me, old);
            try
            {
                File.Copy(ready, me);
            }
            catch
            {
                // No updater left behind is the worst outcome there is. Put this one back.
                File.Move(old, me);
                // This rethrow lands in the outer catch, which logs it and returns null, so the
                // caller keeps running as the old copy.
                throw;
            }
            eng.Log("updater replaced, restarting");
            // Join drops any /updated already present and appends one, so the new copy sees it
            // exactly once however many swaps happen in a row.
            return Process.Start(new ProcessStartInfo(me, Join(args, "/updated", "/updated"))
            {
                UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(me)
            });
        }
        catch (Exception e)
        {
            eng.Log("self-update failed: " + e.Message);
            return null;
        }
    }

    // Started under another name. Hand off to IxleRa.exe beside us, and copy this one over
    // first if it is the older of the two. Copying the file rather than downloading it saves
    // going online for the rename alone.
    static Process Forward(string me, int myVersion, string[] args)
    {
        string home = Path.Combine(Path.GetDirectoryName(me), Program.Name + ".exe");
        try
        {
            int have = -1;
            if (File.Exists(home))
            {
                try
                {
                    // This compares the other file's major file version with our embedded number,
                    // so the build has to stamp both with the same value for the test to mean
                    // anything.
                    have = FileVersionInfo.GetVersionInfo(home).FileMajorPart;
                }
                catch
                {
                    // Not one of ours, so it is older than anything we could be.
                }
            }
            // have stays -1 when the file is missing or its version can't be read, so any embedded
            // version of 0 or more copies over it.
            if (have < myVersion)
            {
                // The copy goes to a .new file first, so the existing IxleRa.exe stays in place
                // until a complete copy exists.
                File.Copy(me, home + ".new", true);
                string set = null;
                if (File.Exists(home))
                {
                    // Move the existing file aside rather than overwriting it.
                    set = home + "." + DateTime.UtcNow.Ticks + ".old";
                    File.Move(home, set);
                }
                try
                {
                    File.Move(home + ".new", home);
                }
                catch
                {
                    if (set != null)
                    {
                        try
                        {
                            // This is a best-effort restore. The rethrow below still sends control
                            // to the outer catch, which cleans up the .new file and returns null.
                            File.Move(set, home);
                        }
                        catch
                        {
                        }
                    }
                    throw;
                }
            }
            return Process.Start(new ProcessStartInfo(home, Join(args, "/forwarded", "/forwarded"))
            {
                UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(home)
            });
        }
        catch
        {
            // Any copy that never finished arriving is no use.
            try
            {
                File.Delete(home + ".new");
            }
            catch
            {
            }
            return null;
        }
    }

    [STAThread]
    static int Main(string[] args)
    {
        // This has to run before anything uses Program.Name, because file names and the
        // empty-folder test depend on it.
        Name = ResText("name") ?? Name;

        // The silent check runs here, ahead of Launch's parsing, so the handler covers failures on
        // other threads from the start.
        bool silent = Array.Exists(args, delegate (string x) { string s = x.ToLowerInvariant(); return s == "/auto" || s == "-auto"; });
        if (silent)
        {
            // Anything unhandled otherwise just ends the process with no record and no sign.
            AppDomain.CurrentDomain.UnhandledException += delegate (object s, UnhandledExceptionEventArgs e)
            {
                Crash(e.ExceptionObject as Exception);
                Environment.Exit(Codes.Other);
            };
        }
        try
        {
            return Launch(args);
        }
        catch (Exception e)
        {
            Crash(e);
            if (!silent)
            {
                MessageBox.Show("The launcher stopped: " + e.Message, Program.Name, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            return Codes.Other;
        }
    }

    static void Crash(Exception x)
    {
        try
        {
            var path = Path.GetDirectoryName(Application.ExecutablePath);
            // Writing the crash log is best effort. An exception here would escape the handler it
            // is called from.
            File.AppendAllText(Path.Combine(path, Program.Name + ".crash.txt"), DateTime.Now + " " + x + "\r\n");
        }
        catch
        {
        }
    }

    static int Launch(string[] args)
    {
        // The |= adds TLS 1.2 to whatever protocols are already enabled, because .NET 4.5 does not
        // turn it on by default.
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        // The default is 2 connections per host for client apps. This raises it to 8.
        ServicePointManager.DefaultConnectionLimit = 8;
        string folder = null;
        string url = null;
        string shot = null;
        string shotMid = null;
        bool silent = false;
        bool repair = false;
        bool noself = false;
        bool updated = false;
        bool forwarded = false;
        int tries = 6;
        float scale = 0f;
        for (int i = 0; i < args.Length; i++)
        {
            var s = args[i].ToLowerInvariant();
            // -auto and /auto are treated alike. The values that follow a flag are taken as typed,
            // not lowercased.
            if (s.StartsWith("-"))
            {
                s = "/" + s.Substring(1);
            }
            if (s == "/auto")
            {
                silent = true;
            }
            else if (s == "/repair")
            {
                repair = true;
            }
            else if (s == "/noself")
            {
                noself = true;
            }
            else if (s == "/updated")
            {
                updated = true;
            }
            else if (s == "/forwarded")
            {
                forwarded = true;
            }
            else if (s == "/folder" && i + 1 < args.Length)
            {
                folder = args[++i];
            }
            else if (s == "/url" && i + 1 < args.Length)
            {
                url = args[++i];
            }
            else if (s == "/tries" && i + 1 < args.Length)
            {
                // A non-number here throws, and Main reports it as exit code 1.
                tries = int.Parse(args[++i]);
            }
            else if (s == "/shot" && i + 1 < args.Length)
            {
                shot = args[++i];
            }
            else if (s == "/shotmid" && i + 1 < args.Length)
            {
                shotMid = args[++i];
            }
            else if (s == "/scale" && i + 1 < args.Length)
            {
                // If parsing fails, scale stays 0. Launch caps it at 3 when the window is created.
                float.TryParse(args[++i], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out scale);
            }
        }

        // Who we are. The number the build embedded, not anything the file itself reports,
        // since the file is what a self-update replaces.
        int me = int.Parse(ResText("version") ?? "1", System.Globalization.CultureInfo.InvariantCulture);
        string meExe = Application.ExecutablePath;
        string myFolder = Path.GetDirectoryName(meExe);

        // The download names this file L2TallelioUpdater.exe. Started under any name other than
        // IxleRa, hand off to the IxleRa.exe beside us, and if it is the older of the two, copy
        // ourselves over it first. There is no reason to go online just to rename a file.
        if (!forwarded && !Path.GetFileNameWithoutExtension(meExe).Equals(Program.Name, StringComparison.OrdinalIgnoreCase))
        {
            var real = Forward(meExe, me, args);
            // If forwarding fails, we fall through and run under the current name.
            if (real != null)
            {
                // With a window, the forwarded copy owns the session and this one leaves at once.
                // In silent mode, it waits so the script gets the real exit code.
                if (!silent)
                {
                    return Codes.Ok;
                }
                real.WaitForExit();
                return real.ExitCode;
            }
        }

        // Leftovers of earlier swaps. Only our own files, so the game's launcher is never touched.
        foreach (var old in new[] { Path.GetFileName(meExe) + ".*.old", Program.Name + ".exe.*.old", OldName + ".exe.*.old" })
        {
            foreach (var leftover in Directory.GetFiles(myFolder, old))
            {
                try
                {
                    File.Delete(leftover);
                }
                catch
                {
                }
            }
        }

        // Where the game is. Kept in a small file so it is only asked for once.
        string memory = Path.Combine(myFolder, Program.Name + ".folder.txt");
        // /folder skips all of the guessing below. Order of the checks: a game beside us, then an
        // empty folder beside us, then a saved path.
        if (folder == null && IsGame(myFolder))
        {
            folder = myFolder;
        }
        // Empty but not new: the updater was downloaded on its own, with nothing else in
        // the folder. A game must come down here whole.
        if (folder == null && IsEmptyTarget(myFolder))
        {
            folder = myFolder;
        }
        // Then the folder saved by an earlier run, under this name or the old one.
        foreach (var fm in new[] { memory, Path.Combine(myFolder, OldName + ".folder.txt") })
        {
            // A saved path is used only if it still holds a game, and the new name is tried before
            // the old one.
            if (folder == null && File.Exists(fm))
            {
                var f = File.ReadAllText(fm).Trim();
                if (IsGame(f))
                {
                    folder = f;
                }
            }
        }

        if (!silent)
        {
            try
            {
                SetProcessDPIAware();
            }
            catch
            {
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
        }

        // A /folder that is neither a game nor empty ends up here too. Both tests are false for
        // null.
        if (!IsGame(folder) && !IsEmptyTarget(folder))
        {
            if (silent)
            {
                return Codes.NoGame;
            }
            using (var fd = new FolderBrowserDialog())
            {
                fd.Description = "Pick your game folder: the one that holds L2Tallelio.exe.";
                while (true)
                {
                    if (fd.ShowDialog() != DialogResult.OK)
                    {
                        return Codes.NoGame;
                    }
                    // Offers a fresh install instead of just refusing, so someone who has not
                    // installed anything is not dead-ended by the folder they happen to pick.
                    if (IsGame(fd.SelectedPath))
                    {
                        folder = fd.SelectedPath;
                        break;
                    }
                    // The download offer appears only for an empty target. Any other folder gets
                    // the warning and the dialog again.
                    if (IsEmptyTarget(fd.SelectedPath) && MessageBox.Show("No game in this folder. Download the full game (about 32 GB) into it?",
                        Program.Name, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    {
                        folder = fd.SelectedPath;
                        break;
                    }
                    MessageBox.Show("That is not the game folder. Pick the folder that holds L2Tallelio.exe.",
                        Program.Name, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            try
            {
                // The choice is saved only after a manual pick. A folder found on its own is never
                // written.
                File.WriteAllText(memory, folder);
            }
            catch
            {
            }
        }

        var eng = new Engine(folder);
        eng.PubKey = ResText("pubkey");
        eng.Tries = tries;
        eng.NoSelf = noself;
        eng.JustUpdated = updated;
        eng.MyVersion = me;
        // Where the update lives: /url first, then the one an earlier run saved, then the
        // one the build embedded.
        eng.Url = url ?? eng.SavedUrl ?? ResText("url");

        if (!silent)
        {
            Application.Run(new Launcher(eng, args, shot, shotMid, Math.Min(3f, scale)));
            return Codes.Ok;
        }

        try
        {
            var ready = eng.Run(repair);
            // A null result means no newer updater arrived. Otherwise ready is the path of the
            // downloaded copy.
            if (ready == null)
            {
                Console.WriteLine("up to date: version " + eng.Installed);
                return Codes.Ok;
            }
            // A newer updater came down: swap it in and let it carry on.
            var swapped = SelfSwap(ready, args, eng);
            if (swapped == null)
            {
                return Codes.Other;
            }
            // Wait for the new copy and report its exit code.
            swapped.WaitForExit();
            // The new copy's exit code passes straight through to the script.
            return swapped.ExitCode;
        }
        catch (UpdateFail uf)
        {
            eng.Log("problem: " + uf.Message + " " + uf.Detail);
            Console.WriteLine(uf.Message + " " + uf.Detail);
            return uf.Code;
        }
        catch (Exception e)
        {
            eng.Log("error: " + e);
            Console.WriteLine(e.Message);
            return Codes.Other;
        }
    }
}

// Exit codes of /auto, for whatever started it.
internal static class Codes
{
    /// <summary>
    /// Scripts depend on these numbers, so existing values must keep their meaning.
    /// </summary>
    public const int Ok = 0;
    public const int Other = 1;
    public const int Offline = 2;
    public const int GameOpen = 3;
    public const int Disk = 4;
    public const int Safety = 5;
    public const int Access = 6;
    public const int Broken = 7;
    public const int TooOld = 8;
    public const int NoGame = 9;  // no /folder given, nothing saved, and not a game folder
}

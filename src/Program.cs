/*
 * Prepares a game client folder and then starts the game. Main first sets the static paths
 * (Client, CfgPath, LogPath, GameIni) that every other method reads, so they must be assigned
 * before any helper runs. FolderChecks then verifies the required files, runs the updater with
 * --no-launch to restore some of them, and corrects ClientFolder in LoaderConfig.ini. A screen
 * mode is then taken from the command line, from MimeVo.ini or from a dialog; it is saved and
 * written into the [ScreenMode] section of GameSetup.Ini before StartGame launches the configured
 * target. Most failures are logged to MimeVo.log rather than stopping the launch.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace MimeVo
{
    // One EXE, same folder as Conquer.exe. It checks the client folder, shows the
    // DallaLio mode picker, writes the screen mode into ini\GameSetup.Ini,
    // then starts the game.
    internal static class Program
    {
        /// <summary>
        /// Each key is the value stored as Mode= and accepted by -mode, and anything else is
        /// replaced by a fallback. The picker shows one radio per entry in this order: rows start
        /// at y=10 with 36 px spacing, so the third 32 px row ends at 114, inside the 124 px panel.
        /// </summary>
        private static readonly Mode[] Modes =
        {
            new Mode("full1080", "Fullscreen 1920x1080", 1920, 1080, 1, 4),
            new Mode("win1080",  "Windowed 1920x1080",   1920, 1080, 1, 2),
            new Mode("win1024",  "Windowed 1024x768",    1024,  768, 1, 2),
        };

        // Files the updater can put back when they are missing (see TestClientFiles).
        private static readonly string[] Restorable = { "CoLoader.exe", "CoHook.dll", "Env_DX9\\Conquer.exe" };

        /// <summary>
        /// Absolute folder with no trailing separator, except a drive root, which keeps its "\"
        /// (see Main).
        /// </summary>
        private static string Client;
        private static string CfgPath;
        private static string LogPath;
        private static string GameIni;
        /// <summary>
        /// Set by -checkonly. It skips the mutex and makes Msg print to the console instead of
        /// showing a dialog.
        /// </summary>
        private static bool CheckOnly;
        /// <summary>
        /// Set by -nolaunch. Settings and GameSetup.Ini are still written; only StartGame returns
        /// early.
        /// </summary>
        private static bool NoLaunch;

        /// <summary>
        /// Used only by ProcPath to read the executable path of another running process.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(int access, bool inherit, int pid);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool QueryFullProcessImageName(IntPtr h, int flags, StringBuilder name, ref int size);
        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr h);

        /// <summary>
        /// WinForms dialogs (the picker and the message boxes) need a single-threaded apartment.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            string mode = "", clientArg = "";
            bool last = false;
            for (int i = 0; i < args.Length; i++)
            {
                // Switches are case-insensitive and have leading dashes or slashes stripped, so
                // "--Mode", "/mode" and "-MODE" all match. A value switch given as the last
                // argument, and any unknown argument, is ignored.
                string a = args[i].ToLowerInvariant().TrimStart('-', '/');
                if (a == "mode" && i + 1 < args.Length) mode = args[++i].ToLowerInvariant();
                else if (a == "client" && i + 1 < args.Length) clientArg = args[++i];
                else if (a == "last") last = true;
                else if (a == "nolaunch" || a == "no-launch") NoLaunch = true;
                else if (a == "checkonly" || a == "check-only") CheckOnly = true;
            }
            // Example: "-mode WIN1080" is lowercased to win1080 and kept, while "-mode 800x600"
            // becomes "" and the choice falls through to -last, AskEveryTime or the picker.
            if (Modes.All(m => m.Key != mode)) mode = "";   // unknown -> as if no mode was given

            // BaseDirectory ends with a separator; trimming it gives the same form as a --client
            // path.
            string folder = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');
            // A relative --client value is resolved against the current working directory, not the
            // launcher's folder.
            Client = string.IsNullOrEmpty(clientArg) ? folder : Path.GetFullPath(clientArg).TrimEnd('\\', '/');
            // Example: "-client D:\" gives "D:\", which is trimmed to "D:". Without restoring the
            // backslash, combining "D:" with MimeVo.ini would give the drive-relative
            // "D:MimeVo.ini".
            if (Client.Length == 2 && Client[1] == ':') Client += "\\";   // Path.Combine refuses split drive folders
            CfgPath = Path.Combine(Client, "MimeVo.ini");
            LogPath = Path.Combine(Client, "MimeVo.log");
            GameIni = Path.Combine(Client, "ini", "GameSetup.Ini");
            // Failures here are ignored, so the launcher carries on with default rendering.
            try { Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); } catch { }

            // One launcher per folder - a second instance exits right away.
            Mutex mutex = null;
            // Check-only runs take no mutex, so they can run while a normal launcher is open.
            if (!CheckOnly)
            {
                // An AbandonedMutexException means the mutex was acquired after another owner
                // died, so the launcher simply goes on.
                try
                {
                    bool owned;
                    // The Local\ prefix scopes the name to the current session. FolderHash makes
                    // "D:\Games\X" and "d:\games\x\" map to the same mutex.
                    mutex = new Mutex(true, "Local\\MimeVo-" + FolderHash(Client), out owned);
                    // If the mutex is held elsewhere and cannot be taken at once, this launcher
                    // exits with code 0.
                    if (!owned && !mutex.WaitOne(0)) { Log("another launcher is already open for this folder - exiting"); return 0; }
                }
                catch (AbandonedMutexException) { }
                catch (Exception ex) { Log("launcher mutex skipped: " + ex.Message); }
            }
            try
            {
                if (CheckOnly)
                {
                    bool fine = FolderChecks();
                    Console.WriteLine("folder checks: " + (fine ? "OK" : "FILES MISSING"));
                    // Exit code 3 means required files are missing after any restore attempt,
                    // which may have run the updater even in check-only mode.
                    return fine ? 0 : 3;
                }

                // A failed check still returns 0; only the log and the dialog show why.
                if (!FolderChecks()) return 0;        // help dialog already shown
                var cfg = ReadCfg();
                try
                {
                    string sel;
                    // Priority: an explicit -mode, then the saved Mode when -last is given or
                    // AskEveryTime is 0, then the picker. ReadCfg has already validated
                    // cfg["Mode"], so sel is always a key from Modes.
                    if (mode != "") sel = mode;
                    else if (last || cfg["AskEveryTime"] == "0") sel = cfg["Mode"];
                    else { sel = PickGui(cfg); if (sel == null) { Log("cancelled by player"); return 0; } }
                    // The choice is saved before GameSetup.Ini is touched, so it persists even if
                    // that write throws.
                    cfg["Mode"] = sel;
                    SaveCfg(cfg);
                    SetScreenMode(sel);
                }
                catch (Exception ex) { Log("screen mode step failed, starting game anyway: " + ex.Message); }
                // Runs whether or not the screen mode step succeeded.
                StartGame(cfg);
                return 0;
            }
            finally
            {
                // Releasing lets a later launcher for this folder start. Exceptions are ignored,
                // for example when this thread does not own the mutex.
                try { if (mutex != null) mutex.ReleaseMutex(); } catch { }
            }
        }

        // ------------------------------------------------------------------ core

        private static string FolderHash(string s)
        {
            // Lowercases the path, strips trailing backslashes, hashes the UTF-8 bytes with SHA-1
            // and keeps the first 16 hex characters (8 bytes) as the mutex name suffix.
            using (var sha = SHA1.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(s.ToLowerInvariant().TrimEnd('\\')))).Replace("-", "").Substring(0, 16);
        }

        /// <summary>
        /// Appends one line with a local timestamp and CRLF ending. Any failure is swallowed, so
        /// logging never stops the launcher.
        /// </summary>
        private static void Log(string s)
        {
            try { File.AppendAllText(LogPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + s + "\r\n"); } catch { }
        }

        // MessageBox owned by a hidden top-most form so it cannot end up behind other windows.
        private static void Msg(string text, MessageBoxIcon icon)
        {
            // Replacing CRLF keeps each message on a single log line.
            Log("message (" + icon + "): " + text.Replace("\r\n", " | "));
            if (CheckOnly) { Console.WriteLine("[" + icon + "] " + text); return; }
            try
            {
                // The owner form is 1x1 px and fully transparent, so only the message box is
                // visible; it is disposed once the box closes.
                using (var f = new Form { TopMost = true, ShowInTaskbar = false, StartPosition = FormStartPosition.CenterScreen, Size = new Size(1, 1), FormBorderStyle = FormBorderStyle.None, Opacity = 0 })
                {
                    f.Show(); f.Activate();
                    MessageBox.Show(f, text, "DallaLio", MessageBoxButtons.OK, icon);
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns the current culture's ANSI code page, used to read and write both ini files and
        /// to test whether a path survives that code page. It falls back to Encoding.Default if the
        /// code page cannot be loaded.
        /// </summary>
        private static Encoding Ansi()
        {
            try { return Encoding.GetEncoding(System.Globalization.CultureInfo.CurrentCulture.TextInfo.ANSICodePage); }
            catch { return Encoding.Default; }
        }

        // ------------------------------------------------------------ config file

        private static Dictionary<string, string> ReadCfg()
        {
            // Defaults ensure every key read later exists. The case-insensitive comparer lets
            // "mode=win1024" override "Mode".
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "Mode", "full1080" }, { "Launch", "DallaLioUpdater.exe" }, { "LaunchArgs", "" }, { "AskEveryTime", "1" }
            };
            try
            {
                if (File.Exists(CfgPath))
                    foreach (var raw in File.ReadAllLines(CfgPath))
                    {
                        var line = raw.Trim();
                        // Lines are trimmed first, so comments are recognized only when ';' or '#'
                        // is the first non-blank character.
                        if (line.StartsWith(";") || line.StartsWith("#")) continue;
                        int p = line.IndexOf('=');
                        // Skips lines without '=' and lines that start with '='.
                        if (p <= 0) continue;
                        string k = line.Substring(0, p).Trim();
                        // Keys with any non-letter are skipped, so "Launch Args=x" or "Mode2=x"
                        // are ignored. Spaces around '=' are fine because k is trimmed.
                        if (!k.All(char.IsLetter)) continue;
                        // Later duplicates override earlier ones.
                        d[k] = line.Substring(p + 1).Trim();
                    }
            }
            catch (Exception ex) { Log("could not read settings: " + ex.Message); }
            // An unknown saved mode falls back to full1080, so Main and the picker always get a
            // valid key.
            if (Modes.All(m => m.Key != d["Mode"])) d["Mode"] = "full1080";
            // A Launch value ending in .ps1 is replaced with the updater executable.
            if (d["Launch"].EndsWith(".ps1", StringComparison.OrdinalIgnoreCase)) d["Launch"] = "DallaLioUpdater.exe";
            return d;
        }

        /// <summary>
        /// Rewrites the whole file from the four keys as UTF-8 without BOM, so hand-written
        /// comments or extra keys in the old file are dropped. Failures are only logged.
        /// </summary>
        private static void SaveCfg(Dictionary<string, string> d)
        {
            try
            {
                File.WriteAllLines(CfgPath, new[]
                {
                    "; DallaLio launcher settings (written by MimeVo.exe)",
                    "; Mode = full1080 | win1080 | win1024     AskEveryTime=0 -> start with Mode without showing the picker",
                    "Mode=" + d["Mode"],
                    "AskEveryTime=" + d["AskEveryTime"],
                    "Launch=" + d["Launch"],
                    "LaunchArgs=" + d["LaunchArgs"]
                }, new UTF8Encoding(false));
            }
            catch (Exception ex) { Log("could not save settings: " + ex.Message); }
        }

        // ------------------------------------------------------- GameSetup.Ini write

        // Lines as read, keeping their line ending; written back whole with the same
        // encoding and newline style so nothing else in the file changes.
        private static List<string> SplitLines(string raw, out string nl, out bool trailing)
        {
            // The newline style comes from the presence of any CRLF, so a file mixing both styles
            // is written back with CRLF throughout.
            nl = raw.Contains("\r\n") ? "\r\n" : "\n";
            var lines = raw.Replace("\r\n", "\n").Split('\n').ToList();
            // Example: "a\r\nb\r\n" splits into ["a","b",""], so trailing is true and lines become
            // ["a","b"], which rejoin to the original text. An empty file gives no lines with
            // trailing set.
            trailing = lines.Count > 0 && lines[lines.Count - 1] == "";
            if (trailing) lines.RemoveAt(lines.Count - 1);
            return lines;
        }

        // A section header line is the entire line like [Name] - trimming is
        // allowed, a comment tail is not.
        private static bool IsSection(string l, out string name)
        {
            string t = l.Trim();
            name = null;
            // Length of at least 3 excludes "[]", and the inner name is trimmed, so "[ ScreenMode
            // ]" matches.
            if (t.Length >= 3 && t[0] == '[' && t[t.Length - 1] == ']') { name = t.Substring(1, t.Length - 2).Trim(); return true; }
            return false;
        }

        // "Key" = the trimmed text before the first "="; a line without "=" or with
        // a ";" before it counts as a plain line.
        private static bool KeyOf(string l, out string key)
        {
            key = null;
            int p = l.IndexOf('=');
            if (p <= 0) return false;
            string k = l.Substring(0, p);
            // Example: "; ScrWidth=800" has no key, while "ScrWidth = 800" yields "ScrWidth".
            if (k.IndexOf(';') >= 0) return false;
            key = k.Trim();
            // A key of only whitespace does not count.
            return key.Length > 0;
        }

        /// <summary>
        /// Modes.First throws for an unknown key; Main catches that and still starts the game.
        /// </summary>
        private static void SetScreenMode(string key)
        {
            Mode m = Modes.First(x => x.Key == key);
            // A missing GameSetup.Ini is never created.
            if (!File.Exists(GameIni)) { Log("missing " + GameIni + " - not touched"); return; }
            string bak = GameIni + ".orig-launcher";
            // The backup is made once and never overwritten, so it keeps the file as it was before
            // the first change.
            if (!File.Exists(bak)) { File.Copy(GameIni, bak); Log("one-time backup " + bak); }

            Encoding enc = Ansi();
            // Reading and writing with the same ANSI encoding keeps the bytes of untouched lines
            // intact.
            string raw = File.ReadAllText(GameIni, enc);
            string nl; bool trailing;
            var lines = SplitLines(raw, out nl, out trailing);
            var want = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "ScrWidth", m.W.ToString() }, { "ScrHeight", m.H.ToString() },
                { "FullScrType", m.Full.ToString() }, { "ScreenModeRecord", m.Record.ToString() }
            };
            // Fixes the order in which missing keys are inserted.
            string[] order = { "ScrWidth", "ScrHeight", "FullScrType", "ScreenModeRecord" };
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Rewrite the four keys wherever they already are, inside [ScreenMode].
            bool inSect = false;
            // With several [ScreenMode] headers, the keys are rewritten in each one, but sectOpen
            // and sectEnd describe the last one, where missing keys go.
            int sectOpen = -1, sectEnd = -1;
            for (int i = 0; i < lines.Count; i++)
            {
                string name;
                if (IsSection(lines[i], out name))
                {
                    // Leaving the section records the next header's index as its end.
                    if (inSect) { sectEnd = i; inSect = false; }
                    if (string.Equals(name, "ScreenMode", StringComparison.OrdinalIgnoreCase)) { inSect = true; sectOpen = i; }
                    continue;
                }
                if (!inSect) continue;
                string k;
                if (!KeyOf(lines[i], out k) || !want.ContainsKey(k)) continue;
                // The rewritten line keeps the file's key casing but drops indentation, spacing
                // and any trailing text, e.g. "ScrWidth = 800 ; x" becomes "ScrWidth=1920".
                lines[i] = k + "=" + want[k];
                seen.Add(k);
            }
            // A section that runs to the end of the file ends at lines.Count.
            if (inSect) sectEnd = lines.Count;
            // The new header is appended directly after the last line, with no blank line added.
            if (sectOpen < 0)
            {                                                   // no [ScreenMode] block at all: append one
                lines.Add("[ScreenMode]");
                sectOpen = lines.Count - 1;
                sectEnd = lines.Count;
            }
            // Missing keys go at the end of the block, before its trailing blank lines.
            int ins = sectEnd;
            while (ins - 1 > sectOpen && lines[ins - 1].Trim() == "") ins--;
            foreach (string k in order)
                if (!seen.Contains(k)) { lines.Insert(ins, k + "=" + want[k]); ins++; }

            // Lines are rejoined with the original newline, and the final newline is restored only
            // if the file had one.
            string outs = string.Join(nl, lines);
            if (trailing) outs += nl;
            // The file is written only when the content changed, so repeating the same mode leaves
            // it untouched; the log line below is written either way.
            if (outs != raw) File.WriteAllBytes(GameIni, enc.GetBytes(outs));
            Log("screen mode " + key + " (" + m.Label + ") written to " + GameIni);
        }

        // --------------------------------------------------------- folder checks

        // ClientFolder from LoaderConfig if it names an Env_DXn folder here that holds
        // Conquer.exe; with no ClientFolder set and a full Conquer.exe at the top
        // level, the main folder (""); otherwise Env_DX9.
        private static string EnvDir()
        {
            // Every ClientFolder key in any section is considered, and the first one whose folder
            // holds the game executable wins. set turns true for any ClientFolder key, even an
            // empty one.
            string cfg = Path.Combine(Client, "LoaderConfig.ini");
            bool set = false;
            try
            {
                if (File.Exists(cfg))
                    foreach (var raw in File.ReadAllLines(cfg, Ansi()))
                    {
                        string k;
                        if (!KeyOf(raw, out k) || !string.Equals(k, "ClientFolder", StringComparison.OrdinalIgnoreCase)) continue;
                        set = true;
                        // Example: "ClientFolder=D:\Games\X\Env_DX8\" trims to "...\Env_DX8",
                        // giving leaf "Env_DX8". The leaf is looked up under Client, not under the
                        // folder the value names.
                        string v = raw.Substring(raw.IndexOf('=') + 1).Trim().TrimEnd('\\', '/');
                        string leaf = v.Length > 0 ? Path.GetFileName(v) : "";
                        // The leaf must be exactly "Env_DX" followed by digits, in any letter
                        // case.
                        if (Regex.IsMatch(leaf, @"^Env_DX\d+$", RegexOptions.IgnoreCase) && File.Exists(Path.Combine(Client, leaf, "Conquer.exe")))
                            return leaf;
                    }
            }
            catch { }
            string full = Path.Combine(Client, "Conquer.exe");
            // Only with no ClientFolder key at all; a key naming an unusable folder still yields
            // Env_DX9.
            if (!set && File.Exists(full) && new FileInfo(full).Length >= 100000) return "";   // full client, main folder
            return "Env_DX9";
        }

        // Required files that are missing; a Conquer.exe under 100000 bytes counts
        // as missing too.
        private static List<string> MissingFiles()
        {
            // The fourth entry is the game executable under the chosen env folder, or at the top
            // level when EnvDir returned "".
            string envDir = EnvDir();
            string[] pick = { "CoLoader.exe", "CoHook.dll", "LoaderConfig.ini",
                              envDir != "" ? envDir + "\\Conquer.exe" : "Conquer.exe" };
            var missing = new List<string>();
            foreach (string rel in pick)
            {
                string p = Path.Combine(Client, rel);
                if (!File.Exists(p)) { missing.Add(rel); continue; }
                // The size rule applies to whichever executable path was picked above.
                if (rel.EndsWith("Conquer.exe", StringComparison.OrdinalIgnoreCase) && new FileInfo(p).Length < 100000) missing.Add(rel);
            }
            return missing;
        }

        /// <summary>
        /// For a drive root "D:\" this gives --client "D:\.", so the closing quote does not follow
        /// a backslash, which Windows command-line parsing would read as an escaped quote.
        /// </summary>
        private static string ClientArg() { string c = Client; if (c.EndsWith("\\")) c += "."; return "--client \"" + c + "\""; }

        // Runs DallaLioUpdater.exe --client <folder> --no-launch so it can put missing
        // files back without starting the game.
        // Returns true when the updater actually ran this folder and exited - only
        // then it is worth checking whether it restored anything.
        private static bool RunUpdaterNoLaunch()
        {
            string upd = Path.Combine(Client, "DallaLioUpdater.exe");
            if (!File.Exists(upd)) { Log("restore: DallaLioUpdater.exe missing - cannot restore"); return false; }
            // If an updater from this folder is still running after 180 s, no second one is
            // started, but true is returned so the caller rechecks the files anyway.
            if (!WaitNoUpdater(180)) { Log("restore: another updater from this folder is still running after 3 min - not starting a second one"); return true; }
            try
            {
                string arg = ClientArg() + " --no-launch";
                Log("restore: starting " + upd + " " + arg);
                // Runs with no shell and no window, in the client folder.
                var ps = new ProcessStartInfo(upd, arg) { WorkingDirectory = Client, UseShellExecute = false, CreateNoWindow = true };
                using (var p = Process.Start(ps))
                {
                    // On timeout after 180000 ms the updater is left running and true is returned.
                    if (!p.WaitForExit(180000)) { Log("restore: updater still running after 3 min - not waiting any longer"); return true; }
                    Log("restore: updater exit code " + p.ExitCode);
                }
                // A nonzero exit code is only logged; the run still counts.
                return true;
            }
            catch (Exception ex) { Log("restore: updater start failed: " + ex.Message); return false; }
        }

        private static string UpdaterLogTail()
        {
            // Returns up to the last 20 lines joined with "\n", or "" when the log is missing or
            // unreadable.
            try { var l = File.ReadAllLines(Path.Combine(Client, "DallaLioUpdater.log")); return string.Join("\n", l.Skip(Math.Max(0, l.Length - 20))); }
            catch { return ""; }
        }

        private static void ShowFilesRemovedHelp(List<string> gone, bool downloadedAgain, bool offline)
        {
            // When downloadedAgain and offline are both true, the downloadedAgain wording is used.
            string list = string.Join("\r\n", gone.Select(g => "  - " + g));
            Msg((downloadedAgain
                  ? "The launcher downloaded these game files again, but they were removed again right away:"
                  : offline
                  ? "These game files are missing and the update server could not be reached to download them again (check your internet, then start again):"
                  : "These game files are missing and could not be put back:") + "\r\n" + list +
                "\r\n\r\nUsually a security program removed them. Open Windows Security > Virus & threat protection > Protection history and restore the DallaLio files, or ask for help in the DallaLio Discord." +
                "\r\n\r\nThen start DallaLio again (missing files are downloaded again automatically).", MessageBoxIcon.Warning);
        }

        /// <summary>
        /// Returns true only when nothing is missing, either at first or after a restore. A missing
        /// updater is only logged here.
        /// </summary>
        private static bool TestClientFiles()
        {
            if (!File.Exists(Path.Combine(Client, "DallaLioUpdater.exe"))) Log("note: DallaLioUpdater.exe missing - the game starts without updates");
            List<string> missing = MissingFiles();
            if (missing.Count == 0) { Log("folder check ok: " + Client); return true; }
            Log("missing: " + string.Join(", ", missing));
            // Only entries in Restorable trigger the updater, so a missing LoaderConfig.ini, a
            // top-level executable or one in a folder other than Env_DX9 never does.
            var fixable = missing.Where(m => Restorable.Contains(m, StringComparer.OrdinalIgnoreCase)).ToList();
            // Zip paths are never touched: only game files that are really in the folder can be restored.
            if (fixable.Count > 0 && !Regex.IsMatch(Client, @"\\(Temp|INetCache)\\|\.zip", RegexOptions.IgnoreCase) && RunUpdaterNoLaunch())
            {
                // Files are rechecked after the updater has run, or after the wait for a running
                // one has ended.
                var still = MissingFiles();
                // The 8 s wait and second check happen only when the first recheck found fewer
                // missing files, and the second result replaces the first.
                if (still.Count < missing.Count)
                {
                    Thread.Sleep(8000);                  // one extra check after the restore
                    still = MissingFiles();
                }
                if (still.Count == 0) { Log("restore: OK, put back: " + string.Join(", ", fixable)); return true; }
                // These are restorable files still missing after the updater, whether or not they
                // had been put back in between.
                var deleted = still.Where(m => Restorable.Contains(m, StringComparer.OrdinalIgnoreCase)).ToList();
                if (deleted.Count > 0)   // the restorable files are still gone after the updater ran
                {
                    string log = UpdaterLogTail();
                    // Matches "updated <relative path> " in the updater log tail, e.g. "updated
                    // CoHook.dll " with the trailing space, for any file still missing.
                    bool downloadedAgain = deleted.Any(s => log.IndexOf("updated " + s + " ", StringComparison.OrdinalIgnoreCase) >= 0);
                    // The first phrase is matched ignoring case; "UPDATE FAILED" must match
                    // exactly.
                    bool offline  = log.IndexOf("no update source reachable", StringComparison.OrdinalIgnoreCase) >= 0
                                 || log.IndexOf("UPDATE FAILED", StringComparison.Ordinal) >= 0;
                    ShowFilesRemovedHelp(deleted, downloadedAgain, offline);
                    return false;
                }
                // Only non-restorable files remain, so the generic message below lists them.
                missing = still;
            }
            string msg = "DallaLio cannot start: these files are missing from\r\n" + Client + "\r\n\r\n" + string.Join("\r\n", missing.Select(m => "  - " + m)) + "\r\n\r\n";
            // A path containing \Temp\ or \INetCache\, or ".zip" anywhere, is treated as a run
            // from inside an archive; the same test blocks the restore step above.
            if (Regex.IsMatch(Client, @"\\(Temp|INetCache)\\|\.zip", RegexOptions.IgnoreCase))
                msg += "It looks like the game was started from INSIDE the zip file. Right-click the zip > Extract All..., then start DallaLio from the extracted folder.";
            else
                msg += "Usually this means:\r\n  - a security program removed them (Windows Security > Protection history), or" +
                       "\r\n  - the client zip was not fully extracted (extract ALL files again into this folder), or" +
                       "\r\n  - this shortcut points at an old or wrong folder.\r\nThen start DallaLio again.";
            // A false result makes Main exit without changing settings or starting the game.
            Msg(msg, MessageBoxIcon.Error);
            return false;
        }

        // LoaderConfig.ini ClientFolder must name the game folder and its path must
        // round-trip through the ANSI code page, otherwise the loader builds the wrong
        // path. Only Loader\ClientFolder= is ever rewritten - the file is backed up
        // (one time, kept on purpose) and everything else stays byte for byte.
        private static void RepairLoaderConfig()
        {
            // Does nothing when LoaderConfig.ini is absent.
            string path = Path.Combine(Client, "LoaderConfig.ini");
            if (!File.Exists(path)) return;
            string envDir = EnvDir();
            // For a drive root client "D:\" with EnvDir "" the target is "D:".
            string target = envDir != "" ? Path.Combine(Client, envDir) : Client.TrimEnd('\\');
            Encoding enc = Ansi();
            // Characters that the ANSI code page cannot encode come back changed after the round
            // trip, so the strings differ. This only warns; the file is still rewritten.
            if (enc.GetString(enc.GetBytes(target)) != target)
            {
                Msg("The game folder name contains characters the game loader cannot read:\r\n" + Client +
                    "\r\n\r\nPlease move the whole folder to a simple path such as C:\\DallaLio-Client and start DallaLio there.", MessageBoxIcon.Warning);
            }
            // Example: a target of 248 characters gives 260 and shows the warning. The file is
            // still rewritten.
            if (target.Length + 12 >= 260)
            {
                Msg("The game folder path is too long for the game loader:\r\n" + Client + "\r\n\r\nMove the folder to a short path such as C:\\DallaLio-Client.", MessageBoxIcon.Warning);
            }

            string nl; bool trailing;
            var lines = SplitLines(File.ReadAllText(path, enc), out nl, out trailing);
            bool inLoader = false;
            int loaderOpen = -1, cf = -1;
            string cur = "";
            for (int i = 0; i < lines.Count; i++)
            {
                string name;
                // loaderOpen records only the first [Loader] header, and cf the first ClientFolder
                // key found in any [Loader] section; later ones are left alone.
                if (IsSection(lines[i], out name)) { inLoader = string.Equals(name, "Loader", StringComparison.OrdinalIgnoreCase); if (inLoader && loaderOpen < 0) loaderOpen = i; continue; }
                if (!inLoader || cf >= 0) continue;
                string k;
                if (!KeyOf(lines[i], out k) || !string.Equals(k, "ClientFolder", StringComparison.OrdinalIgnoreCase)) continue;
                cf = i;
                cur = lines[i].Substring(lines[i].IndexOf('=') + 1).Trim();
            }
            // Trailing separators and letter case are ignored in the comparison. When they match,
            // nothing is written and no backup is made.
            if (cf >= 0 && string.Equals(cur.TrimEnd('\\', '/'), target, StringComparison.OrdinalIgnoreCase)) return;
            // Rewrites the found line, or inserts right after the first [Loader] header, or
            // appends a new [Loader] section at the end.
            if (cf >= 0) lines[cf] = "ClientFolder=" + target;
            else if (loaderOpen >= 0) lines.Insert(loaderOpen + 1, "ClientFolder=" + target);
            else { lines.Add("[Loader]"); lines.Add("ClientFolder=" + target); }
            string outs = string.Join(nl, lines);
            if (trailing) outs += nl;
            string orig = path + ".orig-launcher";
            // The backup is made only when a change is about to be written, and never overwritten.
            if (!File.Exists(orig)) { File.Copy(path, orig); Log("one-time backup " + orig); }
            // The new content goes to a temporary file first, so a failed write leaves
            // LoaderConfig.ini unchanged; the copy then replaces it and the temp file is removed.
            string tmp = path + ".tcnew";
            File.WriteAllBytes(tmp, enc.GetBytes(outs));
            File.Copy(tmp, path, true);
            File.Delete(tmp);
            Log("LoaderConfig.ini ClientFolder: \"" + cur + "\" -> \"" + target + "\"");
        }

        /// <summary>
        /// An exception inside TestClientFiles is logged and treated as success, since ok stays
        /// true. The LoaderConfig repair runs only after passing checks, and its failure never
        /// stops the launch.
        /// </summary>
        private static bool FolderChecks()
        {
            Log("launcher v4 exe, folder " + Client);
            bool ok = true;
            try { ok = TestClientFiles(); }
            catch (Exception ex) { Log("file check failed: " + ex.Message); }
            if (!ok) return false;
            try { RepairLoaderConfig(); }
            catch (Exception ex) { Log("LoaderConfig step failed: " + ex.Message); }
            return true;
        }

        // --------------------------------------------------------- updater / start

        private static string ProcPath(Process p)
        {
            // Returns null when the process cannot be opened, for example for lack of access.
            IntPtr h = OpenProcess(0x1000, false, p.Id);   // PROCESS_QUERY_LIMITED_INFORMATION
            if (h == IntPtr.Zero) return null;
            try
            {
                var sb = new StringBuilder(1024);
                // size passes the buffer length in characters, 1024 here; the call sets it to the
                // path length on success.
                int size = sb.Capacity;
                return QueryFullProcessImageName(h, 0, sb, ref size) ? sb.ToString() : null;
            }
            finally { CloseHandle(h); }
        }

        // True when a DallaLioUpdater.exe from this folder is running.
        private static bool UpdaterRunning()
        {
            string upd = Path.Combine(Client, "DallaLioUpdater.exe");
            // Matches by process name, then compares full executable paths, so an updater started
            // from another folder is ignored. Each Process is disposed.
            foreach (var p in Process.GetProcessesByName("DallaLioUpdater"))
            {
                try
                {
                    string exe = ProcPath(p);
                    if (exe != null && string.Equals(Path.GetFullPath(exe), Path.GetFullPath(upd), StringComparison.OrdinalIgnoreCase)) return true;
                }
                catch { }
                finally { p.Dispose(); }
            }
            return false;
        }

        /// <summary>
        /// Polls every 500 ms and returns true as soon as no updater from this folder runs. With 0
        /// seconds it checks only once.
        /// </summary>
        private static bool WaitNoUpdater(int seconds)
        {
            DateTime until = DateTime.Now.AddSeconds(seconds);
            while (true)
            {
                if (!UpdaterRunning()) return true;
                if (DateTime.Now >= until) return false;
                Thread.Sleep(500);
            }
        }

        private static void StartGame(Dictionary<string, string> cfg)
        {
            if (NoLaunch) return;
            // A single check: a running updater from this folder means the game is already being
            // handled.
            if (!WaitNoUpdater(0))
            {
                Log("updater already running from this folder (game is updating/starting) - not starting a second one");
                Msg("DallaLio is already updating and will start by itself in a moment.\r\n\r\nPlease wait - do not click Play again.", MessageBoxIcon.Information);
                return;
            }
            string target = cfg["Launch"];
            try
            {
                // A relative Launch value is resolved against the client folder; an absolute one
                // is used as is.
                if (!Path.IsPathRooted(target)) target = Path.Combine(Client, target);
                if (!File.Exists(target))
                {
                    target = Path.Combine(Client, "CoLoader.exe");
                    Log("launch target missing, using CoLoader.exe");
                }
                string launchArgs = cfg["LaunchArgs"] ?? "";
                // --client is added only for the updater and only when it is not in LaunchArgs
                // already, e.g. "" becomes --client "D:\Games\DallaLio".
                if (string.Equals(Path.GetFileName(target), "DallaLioUpdater.exe", StringComparison.OrdinalIgnoreCase) && launchArgs.IndexOf("--client", StringComparison.OrdinalIgnoreCase) < 0)
                    launchArgs = (ClientArg() + " " + launchArgs).Trim();
                // The shell starts the target and the launcher does not wait for it; Main returns
                // right after.
                Process.Start(new ProcessStartInfo(target, launchArgs) { WorkingDirectory = Client, UseShellExecute = true });
                Log("started " + target + " " + launchArgs);
            }
            catch (Exception ex)
            {
                Log("start failed: " + ex.Message + " - trying CoLoader.exe directly");
                // The fallback starts CoLoader.exe with no arguments, and its failure is only
                // logged.
                try { Process.Start(new ProcessStartInfo(Path.Combine(Client, "CoLoader.exe")) { WorkingDirectory = Client, UseShellExecute = true }); }
                catch (Exception ex2) { Log("CoLoader start failed: " + ex2.Message); }
            }
        }

        // ------------------------------------------------------------ mode picker

        // Returns the chosen mode key, or null when the player cancels.
        private static string PickGui(Dictionary<string, string> cfg)
        {
            // Builds a fixed-size, top-most dialog by hand. Only the radios, the checkbox and the
            // dialog result are read back.
            Color back = Color.FromArgb(12, 16, 10);
            Color panelBack = Color.FromArgb(22, 30, 18);
            Color accent = Color.FromArgb(140, 255, 60);
            Color dim = Color.FromArgb(90, 150, 50);
            using (var f = new Form())
            {
                f.Text = "DallaLio";
                f.ClientSize = new Size(420, 330);
                f.StartPosition = FormStartPosition.CenterScreen;
                f.FormBorderStyle = FormBorderStyle.FixedSingle;
                f.MaximizeBox = false;
                f.MinimizeBox = false;
                f.BackColor = back;
                f.ForeColor = accent;
                f.TopMost = true;
                // No auto scaling: every control keeps the exact pixel bounds given by SetBounds.
                f.AutoScaleMode = AutoScaleMode.None;
                try { f.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

                var title = new Label { Text = "☣ DALLALIO ☣", Font = new Font("Impact", 26f), ForeColor = accent, TextAlign = ContentAlignment.MiddleCenter };
                title.SetBounds(0, 12, 420, 48);
                f.Controls.Add(title);
                var sub = new Label { Text = "CHOOSE YOUR SCREEN MODE", Font = new Font("Segoe UI", 9f, FontStyle.Bold), ForeColor = dim, TextAlign = ContentAlignment.MiddleCenter };
                sub.SetBounds(0, 60, 420, 20);
                f.Controls.Add(sub);
                var panel = new Panel { BackColor = panelBack };
                panel.SetBounds(40, 92, 340, 124);
                f.Controls.Add(panel);

                var radios = new List<RadioButton>();
                int y = 10;
                foreach (Mode m in Modes)
                {
                    // The saved mode starts checked, and Tag holds the key that is returned.
                    var rb = new RadioButton { Text = m.Label, Font = new Font("Segoe UI", 12f), ForeColor = accent, Checked = m.Key == cfg["Mode"], Tag = m.Key };
                    rb.SetBounds(22, y, 300, 32);
                    panel.Controls.Add(rb);
                    radios.Add(rb);
                    y += 36;
                }

                // The box starts unticked only when the saved value is exactly "0".
                var ask = new CheckBox { Text = "Ask every time (untick = start straight away next time)", Font = new Font("Segoe UI", 8.5f), ForeColor = dim, Checked = cfg["AskEveryTime"] != "0" };
                ask.SetBounds(40, 222, 360, 22);
                f.Controls.Add(ask);

                // The button's DialogResult closes the dialog with OK, and AcceptButton makes
                // Enter press it.
                var play = new Button { Text = "PLAY", Font = new Font("Impact", 18f), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(40, 70, 20), ForeColor = accent, DialogResult = DialogResult.OK };
                play.FlatAppearance.BorderColor = accent;
                play.FlatAppearance.BorderSize = 2;
                play.SetBounds(130, 256, 160, 50);
                f.Controls.Add(play);
                f.AcceptButton = play;

                var hint = new Label { Text = "Esc = cancel", Font = new Font("Segoe UI", 7.5f), ForeColor = dim, TextAlign = ContentAlignment.MiddleRight };
                hint.SetBounds(300, 308, 112, 18);
                f.Controls.Add(hint);

                // KeyPreview lets Escape reach the form even while a control has focus; closing
                // with the title bar button also gives a result other than OK.
                f.KeyPreview = true;
                f.KeyDown += (s, e) =>
                {
                    if (e.KeyCode == Keys.Escape) { f.DialogResult = DialogResult.Cancel; f.Close(); }
                };

                if (f.ShowDialog() != DialogResult.OK) return null;
                // AskEveryTime changes only when PLAY is pressed. On cancel the settings stay as
                // they were, and Main returns before saving.
                cfg["AskEveryTime"] = ask.Checked ? "1" : "0";
                var chosen = radios.FirstOrDefault(r => r.Checked);
                // Radios in one panel are mutually exclusive; if none is checked, the saved mode
                // is returned.
                return chosen != null ? (string)chosen.Tag : cfg["Mode"];
            }
        }
    }
}

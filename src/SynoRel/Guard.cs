/*
 * Keeps game windows running across crashes through a separate guard process that watches
 * per-process session cards and relaunches a window that died without a clean exit. Each window
 * calls Ensure to start one guard per data directory, SaveResume to keep a .res file with its
 * arguments and resume marks, and EndClean on a normal exit to delete that file. The guard's Run
 * loop calls Tick every few seconds. Tick treats a card whose process is gone, whose .res file
 * exists and whose stamp is recent as a crash, confirms it on a later tick, and hands it to
 * Relaunch, which rate-limits restarts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace SynoRel
{
    internal static class Guard
    {
        /// <summary>
        /// Folder shared by the windows and the guard: Tick reads cards (*.txt), SaveResume writes
        /// *.res files, and Relaunch writes token files here.
        /// </summary>
        private static string Dir { get { return Path.Combine(Program.DataDir, "session"); } }

        /// <summary>
        /// The path is made full, stripped of trailing backslashes and lower-cased before hashing,
        /// so C:\Data\ and c:\data give the same mutex and so the same guard. Only the first 8 hash
        /// bytes are used, giving 16 hex characters.
        /// </summary>
        private static string MutexName()
        {
            using (SHA1 sh = SHA1.Create())
            {
                byte[] h = sh.ComputeHash(Encoding.UTF8.GetBytes(Path.GetFullPath(Program.DataDir).TrimEnd('\\').ToLowerInvariant()));
                return "Local\\SynoRel-Guard-" + BitConverter.ToString(h, 0, 8).Replace("-", "");
            }
        }

        [DllImport("user32.dll")]
        private static extern int GetSystemMetrics(int index);
        /// <summary>
        /// GetSystemMetrics returns nonzero for this index while the Windows session is shutting
        /// down.
        /// </summary>
        private const int SM_SHUTTINGDOWN = 0x2000;

        /// <summary>
        /// Any failure is only logged. The check and the start are separate steps, so two windows
        /// can both launch a guard; Run's created check makes the later guard return at once.
        /// </summary>
        internal static void Ensure()
        {
            try
            {
                Mutex existing;
                if (Mutex.TryOpenExisting(MutexName(), out existing))
                {
                    existing.Dispose();
                    return;
                }

                // The trailing backslash is trimmed so it cannot escape the closing quote.
                string args = "--guard \"--data-dir=" + Program.DataDir.TrimEnd('\\') + "\"";
                Process.Start(new ProcessStartInfo(Application.ExecutablePath, args)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                });
                GameForm.StartLog("ตัวคุม: เปิดตัวคุมหน้าต่างดับ");
            }
            catch (Exception ex)
            {
                GameForm.StartLog("ตัวคุม: เปิดไม่ได้ " + ex.GetType().Name + " " + ex.Message);
            }
        }

        /// <summary>
        /// Path of this process's .res file, fixed on the first SaveResume.
        /// </summary>
        private static string _resFile;
        /// <summary>
        /// Marks last written; null when no file is known to exist.
        /// </summary>
        private static string _resLast;
        /// <summary>
        /// Volatile so that EndClean setting it on one thread is seen by SaveResume on another.
        /// </summary>
        private static volatile bool _ended;

        /// <summary>
        /// Called repeatedly. It writes only when the marks change or the file has vanished, does
        /// nothing after EndClean, and swallows all errors.
        /// </summary>
        internal static void SaveResume(string marks, string[] args)
        {
            if (_ended) return;
            try
            {
                if (_resFile == null) _resFile = Path.Combine(Dir, Process.GetCurrentProcess().Id.ToString() + ".res");
                string target = _resFile;

                // Marks must be one line, because the file is line-based and Relaunch reads them
                // as the third line.
                bool valid = !string.IsNullOrEmpty(marks)
                    && marks.IndexOf("ro-resume-mark", StringComparison.Ordinal) >= 0
                    && marks[0] == '{' && marks[marks.Length - 1] == '}'
                    && marks.IndexOf('\n') < 0 && marks.Length < 16 * 1024;
                if (!valid)
                {
                    // Invalid marks remove a file written earlier, so an old state is not resumed.
                    if (_resLast != null)
                    {
                        File.Delete(target);
                        _resLast = null;
                    }
                    return;
                }
                if (marks == _resLast && File.Exists(target)) return;

                // Arguments are joined with NUL and base64-encoded, so spaces, quotes or newlines
                // inside them cannot break the line layout; {"a","b c"} becomes the text a\0b c.
                string line = Convert.ToBase64String(Encoding.UTF8.GetBytes(string.Join("\0", args ?? new string[0])));
                // Written to a temporary file and swapped in, so the guard never reads a
                // half-written file. File.Replace needs an existing target, hence the Move branch.
                string tmp = target + ".tmp";
                File.WriteAllText(tmp, "r1\n" + line + "\n" + marks + "\n", new UTF8Encoding(false));
                if (File.Exists(target)) File.Replace(tmp, target, null);
                else File.Move(tmp, target);
                _resLast = marks;
                // EndClean may have deleted the file while it was written here. Its flag is set
                // before its delete, so this check then removes the file it missed.
                if (_ended) File.Delete(target);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// On a normal exit, removing the .res file makes Tick treat the dead card as clean and
        /// dismiss it.
        /// </summary>
        internal static void EndClean()
        {
            // The flag is set before the delete, so a SaveResume call on another thread either
            // stops before writing or deletes its file again afterwards.
            _ended = true;
            try
            {
                if (_resFile != null) File.Delete(_resFile);
                _resLast = null;
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Poll interval of the guard loop.
        /// </summary>
        private const int LoopMs = 3000;
        /// <summary>
        /// A death must still hold this long after it is first seen.
        /// </summary>
        private const int ConfirmMs = 4000;
        /// <summary>
        /// A card stamp older than this is not resumed.
        /// </summary>
        private const int FreshMs = 90000;
        /// <summary>
        /// The guard quits after this long with no live window and no pending death.
        /// </summary>
        private const int IdleExitMs = 60000;

        internal static void Run()
        {
            Mutex guardMutex = null;
            try
            {
                bool created;
                // The guard owns this mutex for its whole life, and Ensure tests it; a second
                // guard returns here.
                guardMutex = new Mutex(true, MutexName(), out created);
                if (!created) return;
                GameForm.StartLog("ตัวคุม: เริ่ม");

                Stopwatch up = Stopwatch.StartNew();
                long idleSince = 0;
                for (;;)
                {
                    Thread.Sleep(LoopMs);

                    if (GetSystemMetrics(SM_SHUTTINGDOWN) != 0)
                    {
                        GameForm.StartLog("ตัวคุม: เครื่องกำลังปิด ⇒ เลิก");
                        return;
                    }

                    // The idle timer restarts whenever a window is live or a death awaits
                    // confirmation. If the last window closes at 30 s, the loop breaks on the
                    // first tick after 90 s.
                    if (Tick(up.ElapsedMilliseconds) == 0 && _seenDead.Count == 0)
                    {
                        if (up.ElapsedMilliseconds - idleSince > IdleExitMs) break;
                    }
                    else idleSince = up.ElapsedMilliseconds;
                }
                GameForm.StartLog("ตัวคุม: ไม่มีหน้าต่างเกมแล้ว ⇒ ปิดตัวเอง");
            }
            catch (Exception ex)
            {
                GameForm.StartLog("ตัวคุม: ล้ม " + ex.GetType().Name + " " + ex.Message);
            }
            finally
            {
                // Closing the handle lets a later Ensure start a new guard.
                try { if (guardMutex != null) guardMutex.Dispose(); } catch (Exception) { }
            }
        }

        /// <summary>
        /// Relaunch times across all windows, pruned to the last hour.
        /// </summary>
        private static readonly List<DateTime> _all = new List<DateTime>();
        /// <summary>
        /// Relaunch times per mark key, pruned to the last ten minutes.
        /// </summary>
        private static readonly Dictionary<string, List<DateTime>> _byMark = new Dictionary<string, List<DateTime>>();

        /// <summary>
        /// Pids already relaunched or dismissed, so each dead card is acted on at most once per
        /// guard.
        /// </summary>
        private static readonly HashSet<string> _done = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Returns the count of live windows. An unreadable folder counts as one, so a passing
        /// error does not let the guard idle out.
        /// </summary>
        private static int Tick(long now)
        {
            int live = 0;
            string[] cards;
            try { cards = Directory.Exists(Dir) ? Directory.GetFiles(Dir, "*.txt") : new string[0]; }
            catch (Exception) { return 1; }

            var present = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string txt in cards)
            {
                string pid = Path.GetFileNameWithoutExtension(txt);
                present.Add(pid);

                string[] p;
                // Parses field n as a long, giving 0 on failure. Field 2 goes to StillRunning, and
                // field 3 is a millisecond stamp compared with NowMs.
                long L(int n) { long t; return long.TryParse(p[n], NumberStyles.Integer, CultureInfo.InvariantCulture, out t) ? t : 0; }
                // An unreadable card counts as live rather than dead.
                try { p = WdSession.ReadShared(txt).Trim().Split(' '); }
                catch (Exception) { live++; continue; }
                if (p.Length < 9 || p[0] != "v1") continue;

                if (WdSession.StillRunning(txt, L(2))) { live++; _seenDead.Remove(pid); continue; }
                if (_done.Contains(pid)) continue;

                string res = Path.Combine(Dir, pid + ".res");
                // A missing .res file, as after EndClean, or a stamp over 90 s old dismisses the
                // pid for good; a stamp 120000 ms old is dismissed.
                if (!File.Exists(res) || SysInfo.NowMs() - L(3) > FreshMs) { _done.Add(pid); _seenDead.Remove(pid); continue; }

                long first;
                // The first sighting only records the time. With 3 s ticks, the tick 3 s later is
                // under 4 s and waits, and the one at 6 s relaunches.
                if (!_seenDead.TryGetValue(pid, out first)) { _seenDead[pid] = now; continue; }
                if (now - first < ConfirmMs) continue;
                _seenDead.Remove(pid);
                _done.Add(pid);

                Relaunch(pid, res, L(3));
            }

            // Pending deaths whose card has disappeared are dropped.
            foreach (string k in _seenDead.Keys.Where(k => !present.Contains(k)).ToList()) _seenDead.Remove(k);
            CleanStale(present);

            return live;
        }

        /// <summary>
        /// Time of the last stale-file sweep.
        /// </summary>
        private static long _cleanAt;

        /// <summary>
        /// Runs at most every five minutes. It deletes .res and .res.tmp files that belong to no
        /// present card and were last written over ten minutes ago.
        /// </summary>
        private static void CleanStale(HashSet<string> present)
        {
            long now = SysInfo.NowMs();
            if (now - _cleanAt < 300000) return;
            _cleanAt = now;
            try
            {
                foreach (string f in Directory.GetFiles(Dir, "*.res*"))
                {
                    // The pid is the name before the first dot, so 1234.res.tmp gives 1234.
                    string pid = Path.GetFileName(f).Split('.')[0];
                    if (present.Contains(pid)) continue;
                    if ((DateTime.UtcNow - File.GetLastWriteTimeUtc(f)).TotalMinutes <= 10) continue;
                    File.Delete(f);
                }
            }
            catch (Exception) { }
        }

        private static void Relaunch(string pid, string res, long lastStamp)
        {
            string[] lines;
            string mark;
            try
            {
                lines = File.ReadAllText(res, Encoding.UTF8).Split('\n');
                // The file is deleted right after reading, so a crash is relaunched at most once
                // even if later steps fail.
                File.Delete(res);
            }
            catch (Exception ex) { GameForm.StartLog("ตัวคุม: อ่านป้ายของ pid " + pid + " ไม่ได้ " + ex.GetType().Name); return; }
            if (lines.Length < 3 || lines[0] != "r1" || lines[2].Length < 2) return;

            string[] args;
            try
            {
                string raw = Encoding.UTF8.GetString(Convert.FromBase64String(lines[1]));
                // An empty string means no arguments, since Split would give one empty argument;
                // bad base64 also gives none.
                args = raw.Length == 0 ? new string[0] : raw.Split('\0');
            }
            catch (Exception) { args = new string[0]; }
            mark = lines[2];

            var now = DateTime.UtcNow;
            _all.RemoveAll(x => now - x > TimeSpan.FromHours(1));
            string key = MarkKey(mark);
            List<DateTime> ours;
            if (!_byMark.TryGetValue(key, out ours)) _byMark[key] = ours = new List<DateTime>();
            ours.RemoveAll(x => now - x > TimeSpan.FromMinutes(10));
            int global = _all.Count(x => now - x <= TimeSpan.FromMinutes(10));

            // Refused if this mark was relaunched twice in ten minutes, four relaunches happened
            // in ten minutes overall, or eight in the last hour. Refusals are not recorded, so
            // they do not extend the limits.
            if (ours.Count >= 2 || global >= 4 || _all.Count >= 8)
            {
                GameForm.StartLog("ตัวคุม: หน้าต่าง pid " + pid + " ดับ แต่เปิดกลับไปถี่แล้ว (ตัวนี้ " + ours.Count + " · 10 นาที " + global + " · ชม. " + _all.Count + ") ⇒ ไม่เปิด");
                return;
            }
            ours.Add(now);
            _all.Add(now);

            // The token names the .mark and .wd files and is passed to the new process as
            // --wd-resume.
            string token = Guid.NewGuid().ToString("N");
            // Whole seconds since the card's last stamp, floored at 0; 12500 ms gives 12.
            long age = Math.Max(0, (SysInfo.NowMs() - lastStamp) / 1000);
            try
            {
                File.WriteAllText(Path.Combine(Dir, token + ".mark"), mark, new UTF8Encoding(false));
                // gp carries the dead pid, or 0 if the pid is not numeric, and gs carries the age.
                File.WriteAllText(Path.Combine(Dir, token + ".wd"),
                    "\"sil\":0,\"do\":\"g\",\"unr\":0,\"gp\":" + (int.TryParse(pid, out int id) ? id : 0) + ",\"gs\":" + age,
                    new UTF8Encoding(false));
            }
            catch (Exception ex) { GameForm.StartLog("ตัวคุม: เขียนป้ายไม่ได้ " + ex.GetType().Name); return; }

            // Earlier control flags are stripped and fresh ones appended, so they do not pile up
            // across relaunches. Quotes are removed and trailing backslashes doubled, so each
            // argument stays one quoted token and C:\dir\ does not escape its closing quote.
            string joined = string.Join(" ", args
                .Where(a => !a.StartsWith("--wd-resume=", StringComparison.OrdinalIgnoreCase)
                         && !a.StartsWith("--wv-retry=", StringComparison.OrdinalIgnoreCase)
                         && !string.Equals(a, "--updated", StringComparison.OrdinalIgnoreCase)
                         && !string.Equals(a, "--wd-guard", StringComparison.OrdinalIgnoreCase)
                         && !string.Equals(a, "--guard", StringComparison.OrdinalIgnoreCase))
                .Select(a => "\"" + Regex.Replace(a.Replace("\"", ""), @"\\+\z", "$0$0") + "\"")
                .Concat(new[] { "--updated", "--wd-guard", "--wd-resume=" + token }));
            try
            {
                var p = Process.Start(new ProcessStartInfo(Application.ExecutablePath, joined) { UseShellExecute = false });
                GameForm.StartLog("ตัวคุม: หน้าต่าง pid " + pid + " ดับ (ประทับล่าสุด " + age + " วิก่อน) ⇒ เปิดกลับแล้ว pid " + (p?.Id ?? 0));
            }
            catch (Exception ex) { GameForm.StartLog("ตัวคุม: เปิดหน้าต่างกลับไม่ได้ " + ex.GetType().Name + " " + ex.Message); }
        }

        /// <summary>
        /// Extracts the ro-resume-mark value so that limits count per mark, not per full marks
        /// text. 18 is the length of the quoted key with its colon and opening quote;
        /// {"ro-resume-mark":"abc","x":1} gives abc. The whole text is used when no value is found.
        /// </summary>
        private static string MarkKey(string marks)
        {
            int i = marks.IndexOf("\"ro-resume-mark\":\"", StringComparison.Ordinal);
            if (i < 0) return marks;
            i += 18;
            int j = marks.IndexOf("\",", i, StringComparison.Ordinal);
            if (j < 0) j = marks.IndexOf("\"}", i, StringComparison.Ordinal);
            return j <= i ? marks : marks.Substring(i, j - i);
        }

        private static readonly Dictionary<string, long> _seenDead = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
    }

}

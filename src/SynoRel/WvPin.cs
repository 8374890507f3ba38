using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;

namespace SynoRel
{
    // Pins the WebView2 Runtime that pages load in to a build the team has verified.
    //
    // New browsers start on the pinned build when both of these hold:
    //   - Windows' own runtime is newer than the pinned build.
    //   - Windows' major version lies inside the manifest's min/max range.
    // The pinned build is a .cab named in a signed manifest. It is downloaded once,
    // checked against its sha256, and unpacked under DataDir.
    // A window that is already open keeps the runtime its process chose. The
    // WEBVIEW2_BROWSER_EXECUTABLE_FOLDER environment variable always wins.
    // Any failure falls back to Windows' own runtime.
    internal static class WvPin
    {
        // Runtime folders live under DataDir as wv-<version>.
        private const string DirPrefix = "wv-";

        // The signed manifest, as last fetched successfully.
        private const string CfgName = "wv-pin.txt";

        // Per machine: holds on a pinned build that failed to run here, and back-off
        // for archives that failed to download or unpack.
        private const string StateName = "wv-state.ini";

        /// <summary>
        /// Holds the .cab.part files. The name starts with DirPrefix, so Cleanup skips it by name.
        /// </summary>
        private const string DlDir = "wv-dl";

        // Background downloads are paced to this rate.
        private const long BackgroundRate = 4 * 1024 * 1024; // bytes/second

        // True while a downloaded .cab is being unpacked.
        internal static volatile bool Extracting = false;

        // While true, downloads are paced to BackgroundRate.
        internal static volatile bool Throttle = true;

        /// <summary>
        /// Written through Interlocked because Progress reads it from other threads. 0 means no
        /// transfer is open in this process.
        /// </summary>
        private static long _have;  // bytes in the open download's .part
        /// <summary>
        /// The exact text _cfg was parsed from. Both fields change together under
        /// lock(typeof(WvPin)).
        /// </summary>
        private static string _cfgText;
        private static Config _cfg;
        /// <summary>
        /// The shared install task. It is replaced only after it has completed.
        /// </summary>
        private static Task<bool> _install;
        /// <summary>
        /// Set once and never cleared, so the background job runs at most once per process.
        /// </summary>
        private static Task _bg;
        /// <summary>
        /// Versions IsReady has confirmed. Entries are never removed, so later checks of that
        /// version in this process skip the disk.
        /// </summary>
        private static readonly HashSet<string> _verified = new HashSet<string>();

        private static string PathOf(string name) { return Path.Combine(Program.DataDir, name); }
        private static string DirOf(string ver) { return PathOf(DirPrefix + ver); }
        /// <summary>
        /// For example DataDir\wv-dl\120.0.2210.91.cab.part. Cleanup keeps files that start with
        /// "&lt;ver&gt;.cab".
        /// </summary>
        private static string PartOf(Config c) { return Path.Combine(PathOf(DlDir), c.Ver + ".cab.part"); }
        private static void Log(string line) { GameForm.StartLog("WebView2 ที่ล็อกรุ่น: " + line); }

        private static long Now()
        {
            // Every time stored in the state file is in Unix seconds.
            return DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }

        // The number before the first dot, which is what a manifest's min/max are
        // written in.
        internal static int Major(string ver)
        {
            if (ver == null) return 0;
            int d = ver.IndexOf('.');
            int v;
            // NumberStyles.None rejects signs and spaces. "118.0.1" gives 118, while null, "" and
            // "x.1" give 0. A leading dot makes the whole string fail to parse.
            return int.TryParse(d > 0 ? ver.Substring(0, d) : ver, NumberStyles.None, CultureInfo.InvariantCulture, out v) ? v : 0;
        }

        // Windows may report extra text after the version; only the dotted part is
        // compared.
        private static Version Ver4(string s)
        {
            if (s == null) return null;
            string t = s.Trim();
            int sp = t.IndexOf(' ');
            Version v;
            // "120.0.2210.91 beta" compares as 120.0.2210.91. Anything Version.TryParse rejects
            // gives null.
            return Version.TryParse(sp > 0 ? t.Substring(0, sp) : t, out v) ? v : null;
        }

        // Besides the launcher's own servers, only HTTPS hosts of Microsoft's CDN.
        private static bool AllowedDownload(Uri u)
        {
            if (LaunchOptions.Allowed(u)) return true;
            string h = u.Host.ToLowerInvariant();
            // The leading dot means a subdomain is required, so the bare domain itself does not
            // match. The host is lowercased first, so the ordinal test ignores case.
            return u.Scheme == Uri.UriSchemeHttps
                && (h.EndsWith(".microsoft.com", StringComparison.Ordinal) || h.EndsWith(".azureedge.net", StringComparison.Ordinal));
        }

        internal sealed class Config
        {
            public bool Off;
            public string Ver;
            public int Min;
            public int Max;            // 0 = no upper limit
            public string Sha256;
            public long Size;
            public int Files;
            public long Bytes;
            public List<Uri> Urls = new List<Uri>();
        }

        // "wv=off" yields Off. Reading it never touches the network. A malformed
        // manifest, a bad signature or no usable URL yields null.
        internal static Config Parse(string text)
        {
            // The size cap is applied before splitting, so an oversized body is never scanned.
            if (string.IsNullOrEmpty(text) || text.Length > 16 * 1024) return null;
            var kv = new Dictionary<string, string>();
            // Splits on '\n' only. Trim removes a trailing '\r', so CRLF files parse the same way.
            foreach (var line in text.Split('\n'))
            {
                int e = line.IndexOf('=');
                // A repeated key keeps its last value. Lines without '=' or starting with '=' are
                // ignored.
                if (e > 0) kv[line.Substring(0, e).Trim()] = line.Substring(e + 1).Trim();
            }
            string v;
            if (!kv.TryGetValue("wv", out v)) return null;
            // Returns before any other key, including sig, is read.
            if (string.Equals(v, "off", StringComparison.OrdinalIgnoreCase)) return new Config { Off = true };

            Version ver = Ver4(v);
            string arch, sha, mn, mx, sz, fl, by, sig;
            int min, max, files; long size, bytes;
            // ToString(4) must equal the text, so exactly four canonical parts pass.
            // "120.0.2210.91" passes, but "120.0.2210" and "120.00.2210.91" fail. The size must be
            // from 1 MiB to 2 GiB, and the unpacked byte total must be at least the archive size.
            if (ver == null || ver.Revision < 0 || ver.ToString(4) != v
                || !kv.TryGetValue("arch", out arch) || arch != "x64"
                || !kv.TryGetValue("min", out mn) || !int.TryParse(mn, NumberStyles.None, CultureInfo.InvariantCulture, out min)
                || !kv.TryGetValue("max", out mx) || !int.TryParse(mx, NumberStyles.None, CultureInfo.InvariantCulture, out max)
                || !kv.TryGetValue("sha256", out sha) || sha.Length != 64 || !sha.All(ch => ch >= '0' && ch <= '9' || ch >= 'a' && ch <= 'f')
                || !kv.TryGetValue("size", out sz) || !long.TryParse(sz, NumberStyles.None, CultureInfo.InvariantCulture, out size) || size < 1024 * 1024 || size > 2048L * 1024 * 1024
                || !kv.TryGetValue("files", out fl) || !int.TryParse(fl, NumberStyles.None, CultureInfo.InvariantCulture, out files) || files < 10
                || !kv.TryGetValue("bytes", out by) || !long.TryParse(by, NumberStyles.None, CultureInfo.InvariantCulture, out bytes) || bytes < size
                || !kv.TryGetValue("sig", out sig)
                || !Updater.VerifySig("SynoRelWebWV\n" + v + "\n" + arch + "\n" + min + "\n" + max + "\n" + sha + "\n" + size + "\n" + files + "\n" + bytes + "\n", sig))
                return null;

            var c = new Config { Ver = v, Min = min, Max = max, Sha256 = sha, Size = size, Files = files, Bytes = bytes };
            // This order is the order InstallAsync tries the URLs in.
            foreach (string k in new[] { "url", "url2", "url3" })
            {
                string s; Uri u;
                // A URL that fails to parse or is not allowed is dropped without a log line.
                if (kv.TryGetValue(k, out s) && Uri.TryCreate(s, UriKind.Absolute, out u) && AllowedDownload(u)) c.Urls.Add(u);
            }
            // A valid signature with no usable URL still yields null.
            return c.Urls.Count > 0 ? c : null;
        }

        internal static Config Load()
        {
            try
            {
                string f = PathOf(CfgName);
                if (!File.Exists(f)) return null;
                string t = File.ReadAllText(f, Encoding.UTF8);
                // The file is read outside the lock. Only the cache pair is guarded. A text that
                // fails to parse is cached as null, so it is not parsed again.
                lock (typeof(WvPin))
                {
                    if (t != _cfgText) { _cfgText = t; _cfg = Parse(t); }
                    return _cfg;
                }
            }
            catch (Exception) { return null; }
        }

        // Downloads the manifest into DataDir/wv-pin.txt, but only once its own
        // signature checks out, so a glitched server or proxy cannot replace a good
        // local copy.
        internal static async Task<bool> RefreshAsync(Uri url, int timeoutMs)
        {
            try
            {
                string body;
                using (HttpClient http = new HttpClient { Timeout = TimeSpan.FromMilliseconds(timeoutMs) })
                {
                    http.DefaultRequestHeaders.UserAgent.ParseAdd("SynoRelWin/" + Program.Version);
                    // Asks proxies and caches for a fresh copy of the manifest.
                    http.DefaultRequestHeaders.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true };
                    body = await http.GetStringAsync(url).ConfigureAwait(false);
                }
                Config c = Parse(body);
                // Only a manifest that Parse accepts is written, "wv=off" included.
                if (c == null) { Log("ไฟล์กำหนดรุ่นจากเว็บอ่านไม่ออก/ลายเซ็นไม่ผ่าน ⇒ คงค่าเดิม"); return false; }
                Directory.CreateDirectory(Program.DataDir);
                string f = PathOf(CfgName);
                string cur = null;
                // A read error leaves cur null, which counts as changed and forces a rewrite.
                try { cur = File.Exists(f) ? File.ReadAllText(f, Encoding.UTF8) : null; } catch (Exception) { }
                if (cur != body)
                {
                    // The process id in the temp name keeps two launchers from writing the same
                    // file.
                    string tmp = f + "." + Process.GetCurrentProcess().Id + ".tmp";
                    File.WriteAllText(tmp, body, new UTF8Encoding(false));
                    // If the swap fails with IOException, the old copy stays and the temp file is
                    // removed. The method still returns true, because true means the served
                    // manifest verified, whether or not it was written.
                    try { if (File.Exists(f)) File.Replace(tmp, f, null); else File.Move(tmp, f); }
                    catch (IOException) { try { File.Delete(tmp); } catch (Exception) { } }
                    // For example "120.0.2210.91 (ของ Windows 118-130)", or "118+" when Max is 0.
                    Log("ไฟล์กำหนดรุ่นเปลี่ยน ⇒ " + (c.Off ? "off" : c.Ver + " (ของ Windows " + c.Min + (c.Max > 0 ? "-" + c.Max : "+") + ")"));
                }
                return true;
            }
            catch (Exception) { return false; }
        }

        // ---------- Per-machine state -----------------------------------------------

        private static Dictionary<string, string> ReadState()
        {
            // A missing or unreadable state file reads as empty.
            var d = new Dictionary<string, string>();
            try
            {
                foreach (string line in File.ReadAllLines(PathOf(StateName)))
                {
                    int e = line.IndexOf('=');
                    if (e > 0) d[line.Substring(0, e).Trim()] = line.Substring(e + 1).Trim();
                }
            }
            catch (Exception) { }
            return d;
        }

        private static void WriteState(Dictionary<string, string> d)
        {
            try
            {
                Directory.CreateDirectory(Program.DataDir);
                string f = PathOf(StateName);
                // Written whole to a temp file and swapped in, so a reader never sees half a file.
                string tmp = f + "." + Process.GetCurrentProcess().Id + ".tmp";
                File.WriteAllLines(tmp, d.Select(kv => kv.Key + "=" + kv.Value));
                if (File.Exists(f)) File.Replace(tmp, f, null);
                else File.Move(tmp, f);
            }
            catch (Exception) { }
        }

        // Until the recorded time, a version that failed here is not used and
        // Windows' runtime is used instead.
        private static bool Held(string ver)
        {
            string v;
            if (!ReadState().TryGetValue("hold", out v)) return false;
            string[] p = v.Split('|');
            long until;
            // The hold value is "ver|until|count|last". A hold recorded for another version does
            // not block this one.
            return p.Length >= 2 && p[0] == ver && long.TryParse(p[1], out until) && Now() < until;
        }

        internal static void NoteBad(string ver, string why)
        {
            try
            {
                var d = ReadState();
                int n = 0;
                string v;
                if (d.TryGetValue("hold", out v))
                {
                    string[] p = v.Split('|');
                    // The strike count carries over only for the same version. Any other version
                    // starts again at 1.
                    if (p.Length >= 3 && p[0] == ver)
                    {
                        int.TryParse(p[2], out n);
                        long last;
                        // One game runs many WebView2 processes, and a single dead version
                        // kills all of them within seconds. Only a failure after the first
                        // one has had time to start counts as evidence the version is bad.
                        if (p.Length >= 4 && long.TryParse(p[3], out last) && Now() - last < 120) return;
                    }
                }
                n++;
                // The first and second strikes hold for 24 h. The third and every later strike
                // holds for 720 h.
                int hours = n >= 3 ? 720 : 24; // 24 h, then 30 days
                // A third strike at time T writes "ver|T+2592000|3|T". The last field feeds the
                // 120 s window above.
                d["hold"] = ver + "|" + (Now() + hours * 3600) + "|" + n + "|" + Now();
                WriteState(d);
                Log(ver + " ใช้ไม่ได้ (" + why + ") ครั้งที่ " + n + " ⇒ พัก " + hours + " ชม. ใช้ของ Windows");
            }
            catch (Exception) { }
        }

        // Ends every browser process that runs from one of the pinned runtime folders.
        internal static void KillPinnedBrowsers()
        {
            try
            {
                // The prefix ends in "\wv-", so processes running from wv-tmp-* folders match as
                // well.
                string root = Path.GetFullPath(Program.DataDir).TrimEnd('\\') + "\\" + DirPrefix;
                foreach (Process proc in Process.GetProcessesByName("msedgewebview2"))
                {
                    using (proc)
                    {
                        try
                        {
                            // MainModule can throw for processes this one cannot inspect. The
                            // inner catch lets the loop go on.
                            string exe = proc.MainModule.FileName;
                            if (exe != null && exe.StartsWith(root, StringComparison.OrdinalIgnoreCase)) proc.Kill();
                        }
                        catch (Exception) { }
                    }
                }
            }
            catch (Exception) { }
        }

        // A runtime folder is ready once its .ok list exists and every file in it is
        // present with the recorded size. A positive answer is remembered.
        internal static bool IsReady(string ver)
        {
            lock (_verified)
            {
                if (_verified.Contains(ver)) return true;
            }
            try
            {
                string dir = DirOf(ver);
                string okFile = Path.Combine(dir, ".ok");
                if (!File.Exists(okFile) || !File.Exists(Path.Combine(dir, "msedgewebview2.exe"))) return false;
                string[] lines = File.ReadAllLines(okFile, Encoding.UTF8);
                // The first line must name this exact version. At least three lines are needed:
                // the header and two files.
                if (lines.Length < 3 || lines[0] != "wv=" + ver) return false;
                int count = 0;
                for (int i = 1; i < lines.Length; i++)
                {
                    int bar = lines[i].IndexOf('|');
                    // Lines without a size are skipped and do not count toward the minimum.
                    if (bar <= 0) continue;
                    string rel = lines[i].Substring(bar + 1);
                    FileInfo fi = new FileInfo(Path.Combine(dir, rel));
                    // Only sizes are compared, written as invariant decimal text. File contents
                    // are not re-hashed.
                    if (!fi.Exists || fi.Length.ToString(CultureInfo.InvariantCulture) != lines[i].Substring(0, bar))
                    {
                        Log(ver + " ไฟล์ไม่ครบ (" + rel + ") ⇒ ไม่ใช้ จะโหลดใหม่");
                        return false;
                    }
                    count++;
                }
                // A negative answer is not cached, so the next call checks the disk again.
                if (count < 2) return false;
                lock (_verified)
                {
                    _verified.Add(ver);
                }
                return true;
            }
            catch (Exception) { return false; }
        }

        // ---------- Decision --------------------------------------------------------

        internal sealed class Plan
        {
            public string Folder;        // the browser folder to start WebView2 from
            public bool Pinned;          // Folder is one of the pinned runtime folders
            public string Tag;           // what gets logged about the pin's state
            public string Why;           // which rule decided Folder
            public string SysVer;        // Windows' runtime at decision time
            public Config Need;          // pinned but not here yet: start the download
        }

        private static bool X64Os()
        {
            // The manifest only accepts x64 archives. OSArchitecture keeps out 64-bit Windows on
            // ARM64, where Is64BitOperatingSystem is also true.
            try { return Environment.Is64BitOperatingSystem && RuntimeInformation.OSArchitecture == Architecture.X64; }
            catch (Exception) { return false; }
        }

        private static string SystemVersion(string sysFolder)
        {
            // Any exception gives null, which makes Applies false.
            try { return CoreWebView2Environment.GetAvailableBrowserVersionString(sysFolder); }
            catch (Exception) { return null; }
        }

        private static bool Applies(Config c, string sysVer)
        {
            Version sv = Ver4(sysVer), pv = Ver4(c.Ver);
            if (sv == null || pv == null || !X64Os()) return false;
            int m = sv.Major;
            return m >= c.Min && (c.Max <= 0 || m <= c.Max) && sv > pv;
        }

        // The folder this exact process is running, or null when it is not one of ours.
        private static string PinnedDirOf(string cmd)
        {
            try
            {
                // A null cmd throws here and gives null.
                string c = cmd.TrimStart();
                string exe;
                if (c.StartsWith("\"", StringComparison.Ordinal))
                {
                    // For example "\"C:\D\wv-120.0.2210.91\msedgewebview2.exe\" --type=renderer"
                    // yields the folder C:\D\wv-120.0.2210.91.
                    int q = c.IndexOf('"', 1);
                    exe = q > 1 ? c.Substring(1, q - 1) : null;
                }
                else
                {
                    int e = c.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
                    // An unquoted command line is cut just after its first ".exe".
                    exe = e > 0 ? c.Substring(0, e + 4) : null;
                }
                if (exe == null) return null;
                string dir = Path.GetDirectoryName(Path.GetFullPath(exe));
                string root = Path.GetFullPath(Program.DataDir).TrimEnd('\\') + "\\" + DirPrefix;
                return dir != null && dir.StartsWith(root, StringComparison.OrdinalIgnoreCase) && File.Exists(Path.Combine(dir, "msedgewebview2.exe")) ? dir : null;
            }
            catch (Exception) { return null; }
        }

        // Folder is always filled: Windows' own runtime folder when nothing is pinned.
        internal static Plan Decide(string running, LaunchOptions opt)
        {
            // Every early return keeps this default: Windows' runtime folder.
            var p = new Plan { Folder = opt.WvSystemFolder, Why = "ของ Windows" };
            try
            {
                // A null WvUrl turns pinning off entirely.
                if (opt.WvUrl == null) { p.Why = "ไม่ล็อกรุ่น (ตัวเทส/--no-wv)"; return p; }
                if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER")))
                {
                    p.Why = "env WEBVIEW2_BROWSER_EXECUTABLE_FOLDER กำหนดไว้"; return p;
                }
                Config c = Load();

                // An open window chose its runtime when its first page started, and
                // WebView2 cannot move a page to another browser process afterwards.
                if (running != null)
                {
                    string d = PinnedDirOf(running);
                    // The tag is the folder name without its prefix, so "wv-120.0.2210.91" gives
                    // "120.0.2210.91". A hold does not stop a window from following its open
                    // sibling.
                    if (d != null) { p.Folder = d; p.Pinned = true; p.Tag = Path.GetFileName(d).Substring(DirPrefix.Length); p.Why = "ตามหน้าต่างที่เปิดอยู่ (ตัวที่ล็อกรุ่น)"; return p; }
                    p.Why = "ตามหน้าต่างที่เปิดอยู่ (ของ Windows)";
                    // The tags here only describe the pin's state. Folder stays Windows' runtime
                    // and Need stays null, so this path never starts a download.
                    if (c != null && !c.Off) { p.SysVer = SystemVersion(opt.WvSystemFolder); if (Applies(c, p.SysVer)) p.Tag = Held(c.Ver) ? "err" : (IsReady(c.Ver) ? "follow" : "wait"); }
                    return p;
                }

                // The checks run in a fixed order: manifest, version range, hold, then readiness.
                // Only the last one can pin.
                if (c == null || c.Off) { p.Why = c == null ? "ยังไม่มีไฟล์กำหนดรุ่น" : "ทีมงานปิดการล็อกรุ่น (off)"; return p; }
                p.SysVer = SystemVersion(opt.WvSystemFolder);
                if (!Applies(c, p.SysVer)) { p.Why = "ของ Windows ไม่อยู่ในช่วงที่ต้องล็อก"; return p; }
                if (Held(c.Ver)) { p.Tag = "err"; p.Why = "ตัวที่ล็อกรุ่น " + c.Ver + " ถูกพักบนเครื่องนี้"; return p; }
                if (IsReady(c.Ver))
                {
                    p.Folder = DirOf(c.Ver); p.Pinned = true; p.Tag = c.Ver; p.Why = "ล็อกรุ่น";
                }
                else { p.Tag = "wait"; p.Why = "ตัวที่ล็อกรุ่น " + c.Ver + " ยังโหลดไม่เสร็จ"; p.Need = c; }
            }
            catch (Exception e)
            {
                // Defensive: any surprise reverts to the old behaviour rather than to a
                // window that never appears.
                p.Folder = opt.WvSystemFolder; p.Pinned = false; p.Need = null;
                p.Why = "ตัดสินไม่ได้ " + e.GetType().Name;
            }
            return p;
        }

        // ---------- Download --------------------------------------------------------

        // How much of the open download's .part is on disk, whatever has been checked.
        internal static long Progress(Config c)
        {
            long h = Interlocked.Read(ref _have);
            // Without an open transfer here, the size of .part on disk is reported instead, which
            // may be growing in another process.
            if (h > 0) return h;
            try { FileInfo fi = new FileInfo(PartOf(c)); return fi.Exists ? fi.Length : 0; }
            catch (Exception) { return 0; }
        }

        // One of these at a time: every caller that needs the runtime shares it.
        internal static Task<bool> InstallShared(Config c)
        {
            lock (typeof(WvPin))
            {
                // While a task is running, a call with a different Config gets that running task.
                if (_install == null || _install.IsCompleted) _install = Task.Run(() => InstallAsync(c));
                return _install;
            }
        }

        // ---------- Folder housekeeping ----------------------------------------------

        // After a delay, refreshes the manifest, clears old runtimes, and downloads the
        // pinned build when it is needed and missing.
        internal static void StartBackground(LaunchOptions opt)
        {
            lock (typeof(WvPin))
            {
                if (_bg != null) return;
                _bg = Task.Run(async () =>
                {
                    try
                    {
                        // Starts paced. Other code may clear Throttle to download at full speed.
                        Throttle = true;
                        await Task.Delay(20000).ConfigureAwait(false);
                        // The result is ignored: Load reads whatever manifest is on disk after the
                        // refresh.
                        await RefreshAsync(opt.WvUrl, 20000).ConfigureAwait(false);
                        Config cfg = Load();
                        // Runs even when cfg is null, in which case only stale tmp folders are
                        // removed.
                        Cleanup(cfg);
                        // An override owns the runtime outright.
                        if (cfg == null || cfg.Off || !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER"))) return;
                        if (!Applies(cfg, SystemVersion(opt.WvSystemFolder)) || Held(cfg.Ver) || IsReady(cfg.Ver)) return;
                        // Up to three attempts, a minute apart.
                        for (int attempt = 0; attempt < 3; attempt++)
                        {
                            // InstallAsync also returns false during back-off. IsReady catches
                            // another process that finished first.
                            if (await InstallShared(cfg).ConfigureAwait(false) || IsReady(cfg.Ver)) return;
                            await Task.Delay(60000).ConfigureAwait(false);
                        }
                    }
                    catch (Exception e) { Log("งานเบื้องหลังล้ม " + e.GetType().Name + " " + e.Message); }
                });
            }
        }

        // Old runtimes and their download files go once they stop being the pinned
        // build, so updates do not grow DataDir without limit.
        private static void Cleanup(Config cfg)
        {
            try
            {
                if (!Directory.Exists(Program.DataDir)) return;
                // Temporary folders left behind by a crash, once older than two hours.
                foreach (string d in Directory.GetDirectories(Program.DataDir, DirPrefix + "tmp-*"))
                    try { if ((DateTime.UtcNow - Directory.GetLastWriteTimeUtc(d)).TotalHours > 2) Directory.Delete(d, true); } catch (Exception) { }
                if (cfg == null || cfg.Off) return;
                foreach (string d in Directory.GetDirectories(Program.DataDir, DirPrefix + "*"))
                {
                    string n = Path.GetFileName(d);
                    // Keeps the current version, wv-dl, tmp folders, and any wv- name whose
                    // remainder is not a version.
                    if (n == DirPrefix + cfg.Ver || n == DlDir || n.StartsWith(DirPrefix + "tmp-", StringComparison.Ordinal) || Ver4(n.Substring(DirPrefix.Length)) == null) continue;
                    try
                    {
                        string junk = PathOf(DirPrefix + "tmp-del-" + Process.GetCurrentProcess().Id + "-" + n.Substring(DirPrefix.Length));
                        // Moving first means a half-deleted folder is left under a tmp- name,
                        // which the two-hour sweep removes. A folder in use fails the move and
                        // stays whole.
                        Directory.Move(d, junk); Directory.Delete(junk, true);
                        Log("ลบ runtime รุ่นเก่า " + n);
                    }
                    catch (Exception) { }
                }
                // Only the current version's download files are kept.
                string dl = PathOf(DlDir);
                if (Directory.Exists(dl))
                    foreach (string f in Directory.GetFiles(dl))
                        if (!Path.GetFileName(f).StartsWith(cfg.Ver + ".cab", StringComparison.Ordinal)) { try { File.Delete(f); } catch (Exception) { } }
            }
            catch (Exception) { }
        }

        // One runtime per machine. Each URL of the manifest is tried in turn, resuming
        // the .part where possible; anything oversized or not matching the pinned
        // sha256 is discarded.
        private static async Task<bool> InstallAsync(Config c)
        {
            string part;
            FileStream lck = null;
            try
            {
                if (IsReady(c.Ver)) return true;
                Directory.CreateDirectory(Program.DataDir);
                var st = ReadState();
                int bad = 0;
                string v;
                if (st.TryGetValue("dl", out v))
                {
                    string[] p = v.Split('|');
                    long until;
                    // The back-off value is "sha256|count|until" and applies only to this
                    // archive's hash. An expired entry keeps its count, so the next failure
                    // escalates.
                    if (p.Length >= 3 && p[0] == c.Sha256 && int.TryParse(p[1], out bad) && long.TryParse(p[2], out until) && Now() < until) return false;
                    // A different archive starts the count at 0.
                    if (p.Length < 1 || p[0] != c.Sha256) bad = 0;
                }
                // The .cab, the extracted folder, and the rename's old-folder move can all
                // coexist before the old folder is deleted: roughly 4x the archive at peak.
                try
                {
                    string root = Path.GetPathRoot(Path.GetFullPath(Program.DataDir));
                    long free = new DriveInfo(root).AvailableFreeSpace;
                    // For example, a 200 MiB archive needs 4 × 200 + 300 = 1100 MiB free. Errors
                    // reading free space do not block the download.
                    long need = c.Size * 4 + 300L * 1024 * 1024;
                    if (free < need) { Log("ดิสก์ " + root + " ว่าง " + (free / 1048576) + " MB ไม่พอ (ต้อง ~" + (need / 1048576) + " MB) ⇒ ไม่โหลด ใช้ของ Windows"); return false; }
                }
                catch (Exception) { }

                // A second process started while the first is downloading waits here
                // and then uses the finished folder, instead of downloading the same
                // file again.
                Stopwatch waited = Stopwatch.StartNew();
                for (;;)
                {
                    if (IsReady(c.Ver)) return true;
                    // FileShare.None on wv.lock lets one process at a time in. The lock is kept
                    // until the finally block, whichever version is being installed.
                    try { lck = new FileStream(PathOf("wv.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); break; }
                    catch (IOException) { if (waited.Elapsed.TotalMinutes > 45) return false; await Task.Delay(700).ConfigureAwait(false); }
                }
                // Checked again because the previous lock holder may have just finished.
                if (IsReady(c.Ver)) return true;
                Directory.CreateDirectory(PathOf(DlDir));
                part = PartOf(c);

                Stopwatch sw = Stopwatch.StartNew();
                bool got = false, mismatch = false;
                foreach (Uri u in c.Urls)
                {
                    string err;
                    try { err = await DownloadAsync(u, part, c.Size).ConfigureAwait(false); }
                    catch (Exception e) { err = e.GetType().Name + " " + e.Message; }
                    // "wrong…" errors mean a size mismatch, so .part is dropped and it counts
                    // toward back-off. Other errors keep .part so the next URL can resume it.
                    if (err != null) { Log("โหลด " + c.Ver + " จาก " + u.Host + " ไม่จบ: " + err); if (err.StartsWith("wrong", StringComparison.Ordinal)) { mismatch = true; TryDelete(part); } continue; }
                    // A large file, so hashed off the calling thread.
                    string h = await Task.Run(() => Sha256File(part)).ConfigureAwait(false);
                    if (h != c.Sha256)
                    {
                        Log("ไฟล์ " + c.Ver + " จาก " + u.Host + " sha256 ไม่ตรง (" + h.Substring(0, 8) + " ≠ " + c.Sha256.Substring(0, 8) + ") ⇒ ทิ้ง");
                        mismatch = true; TryDelete(part); continue;
                    }
                    got = true;
                    Log("โหลด " + c.Ver + " จาก " + u.Host + " ครบ " + (c.Size / 1048576) + " MB sha256 ตรง (" + (sw.ElapsedMilliseconds / 1000) + " วิ)");
                    break;
                }
                // Reset so that Progress falls back to the size on disk.
                Interlocked.Exchange(ref _have, 0);
                // Network errors alone never set a back-off. Only a wrong size or hash does.
                if (!got) { if (mismatch) NoteDownloadBad(c, bad + 1); return false; }

                Extracting = true;
                string failure;
                try { failure = await Task.Run(() => Extract(c, part)).ConfigureAwait(false); }
                finally { Extracting = false; }
                if (failure != null)
                {
                    Log("ติดตั้ง " + c.Ver + " ไม่สำเร็จ: " + failure);
                    NoteDownloadBad(c, bad + 1);
                    // Before the fourth failure the verified .cab is kept, so the next attempt
                    // only hashes and unpacks it again.
                    if (bad + 1 >= 4) TryDelete(part);
                    return false;
                }
                TryDelete(part);
                // Success clears the back-off for this archive.
                st = ReadState(); if (st.Remove("dl")) WriteState(st);
                Log("ติดตั้ง " + c.Ver + " เสร็จ (รวม " + (sw.ElapsedMilliseconds / 1000) + " วิ) ⇒ ใช้ตอนเปิดเกมใหม่ทุกจอ");
                // Confirms the new folder and fills the _verified cache.
                return IsReady(c.Ver);
            }
            catch (Exception e) { Log("โหลด/ติดตั้งล้ม " + e.GetType().Name + " " + e.Message); return false; }
            finally { Interlocked.Exchange(ref _have, 0); if (lck != null) lck.Dispose(); }
        }

        // Each failed archive backs off longer: 1 h, 6 h, 24 h, then a week.
        private static void NoteDownloadBad(Config c, int n)
        {
            // n of 1 gives 1 h, 2 gives 6 h, 3 gives 24 h, and 4 or more gives 168 h.
            int hours = n <= 1 ? 1 : (n == 2 ? 6 : (n == 3 ? 24 : 168));
            var d = ReadState(); d["dl"] = c.Sha256 + "|" + n + "|" + (Now() + hours * 3600); WriteState(d);
            Log("ไฟล์ runtime ใช้ไม่ได้ครั้งที่ " + n + " ⇒ ลองใหม่ได้อีก " + hours + " ชม.");
        }

        private static void TryDelete(string f)
        {
            try { File.Delete(f); } catch (Exception) { }
        }

        private static string Sha256File(string f)
        {
            using (SHA256 h = SHA256.Create())
            using (FileStream s = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, FileOptions.SequentialScan))
                return BitConverter.ToString(h.ComputeHash(s)).Replace("-", "").ToLowerInvariant();
        }

        // Resumes an existing .part with a Range request; a size above `size` stops the
        // stream rather than filling the disk. Returns null when .part now holds exactly
        // `size` bytes.
        private static async Task<string> DownloadAsync(Uri url, string part, long size)
        {
            long have = 0;
            try { FileInfo fi = new FileInfo(part); have = fi.Exists ? fi.Length : 0; } catch (Exception) { }
            // An oversized .part can never become valid, so it is discarded.
            if (have > size) { TryDelete(part); have = 0; }
            // Already complete: the caller goes straight to hashing.
            if (have == size) return null;
            // No overall timeout: connecting is bounded at 30 s and each read at 45 s.
            using (HttpClient http = new HttpClient { Timeout = System.Threading.Timeout.InfiniteTimeSpan })
            using (HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Get, url))
            {
                // The launcher's own servers get its product name. The CDN gets a generic browser
                // agent.
                req.Headers.UserAgent.ParseAdd(LaunchOptions.Allowed(url) ? "SynoRelWin/" + Program.Version : "Mozilla/5.0");
                if (have > 0) req.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(have, null);
                // SendAsync without a bound can hang before headers arrive on a network
                // that blackholes an address.
                Task<HttpResponseMessage> send = http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead);
                if (await Task.WhenAny(send, Task.Delay(30000)).ConfigureAwait(false) != send) return "ต่อเซิร์ฟไม่ติดใน 30 วิ";
                using (HttpResponseMessage resp = await send.ConfigureAwait(false))
                {
                    int code = (int)resp.StatusCode;
                    // The requested range cannot be served: start over next time.
                    if (code == 416) { TryDelete(part); return "http 416"; }
                    if (code != 200 && code != 206) return "http " + code;
                    // A 200 after a Range request is the whole file. A 206 that does not
                    // start where .part ends would join two different byte ranges and
                    // produce a file of the right size and the wrong content.
                    var cr = resp.Content.Headers.ContentRange;
                    // A 206 is also rejected when no Range was sent.
                    if (code == 206 && (have == 0 || cr == null || cr.From != have)) return "http " + code + " ช่วงไม่ตรง";
                    if (code == 200) have = 0;
                    var len = resp.Content.Headers.ContentLength;
                    // Checked only when Content-Length is sent. For example, 50 MiB resumed plus
                    // 150 MiB sent must equal a 200 MiB size.
                    if (len.HasValue && have + len.Value != size) return "wrong size " + (have + len.Value) + " ≠ " + size;
                    using (Stream src = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (FileStream dst = new FileStream(part, have > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.Read, 1 << 16))
                    {
                        byte[] buf = new byte[1 << 16];
                        Stopwatch clock = Stopwatch.StartNew();
                        long paced = 0;
                        bool wasThrottled = Throttle;
                        Interlocked.Exchange(ref _have, have);
                        for (;;)
                        {
                            // A bounded read: 45 s without a byte ends the transfer.
                            Task<int> read = src.ReadAsync(buf, 0, buf.Length);
                            // Disposing the response aborts the pending read.
                            if (await Task.WhenAny(read, Task.Delay(45000)).ConfigureAwait(false) != read) { resp.Dispose(); return "ไม่มีข้อมูลไหล 45 วิ (ได้ " + (have / 1048576) + " MB)"; }
                            int n = await read.ConfigureAwait(false);
                            if (n <= 0) break;
                            // Returns before writing, so .part never grows past size.
                            if (have + n > size) return "wrong size เกิน " + size;
                            dst.Write(buf, 0, n); have += n;
                            Interlocked.Exchange(ref _have, have);
                            // A switch between background and foreground restarts the
                            // clock, so this never throttles the foreground for minutes.
                            bool thr = Throttle;
                            if (thr != wasThrottled) { wasThrottled = thr; paced = 0; clock.Restart(); }
                            if (thr)
                            {
                                paced += n;
                                // At 4 MiB/s, 8 MiB paced needs 2000 ms. If 1500 ms have passed,
                                // it sleeps 500 ms. Each sleep is capped at 1 s, and gaps of 20 ms
                                // or less are not slept.
                                long need = paced * 1000 / BackgroundRate;
                                long slack = need - clock.ElapsedMilliseconds;
                                if (slack > 20) await Task.Delay((int)Math.Min(slack, 1000)).ConfigureAwait(false);
                            }
                        }
                    }
                }
            }
            // A stream that ends early keeps .part for a later resume.
            return have == size ? null : "ได้ไม่ครบ " + have + "/" + size;
        }

        // Unpacks the .cab with Windows' expand.exe into a temporary folder, checks the
        // version of msedgewebview2.exe, moves it into place and writes the .ok list of
        // every file with its size. Returns null on success, otherwise the reason.
        private static string Extract(Config c, string cab)
        {
            // The name "wv-tmp-<pid>-<n>" matches Cleanup's pattern, so a crash leftover is swept
            // after two hours.
            string tmp = PathOf(DirPrefix + "tmp-" + Process.GetCurrentProcess().Id + "-" + (DateTime.UtcNow.Ticks % 1000000).ToString(CultureInfo.InvariantCulture));
            try
            {
                Directory.CreateDirectory(tmp);
                // Taken from the System folder rather than looked up on PATH.
                string expand = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "expand.exe");
                if (!File.Exists(expand)) return "ไม่มี expand.exe";
                var psi = new ProcessStartInfo(expand, "\"" + cab + "\" -F:* \"" + tmp + "\"") { UseShellExecute = false, CreateNoWindow = true };
                using (Process proc = Process.Start(psi))
                {
                    try { proc.PriorityClass = ProcessPriorityClass.BelowNormal; } catch (Exception) { }
                    if (!proc.WaitForExit(15 * 60 * 1000))
                    {
                        try { proc.Kill(); } catch (Exception) { }
                        return "expand.exe ไม่จบใน 15 นาที";
                    }
                    if (proc.ExitCode != 0) return "expand.exe exit " + proc.ExitCode;
                }
                // msedgewebview2.exe is accepted at the top level or exactly one folder down,
                // using the first such subfolder.
                string from = File.Exists(Path.Combine(tmp, "msedgewebview2.exe"))
                    ? tmp
                    : Directory.GetDirectories(tmp).FirstOrDefault(d => File.Exists(Path.Combine(d, "msedgewebview2.exe")));
                if (from == null) return "ใน .cab ไม่มี msedgewebview2.exe";
                FileVersionInfo fv = FileVersionInfo.GetVersionInfo(Path.Combine(from, "msedgewebview2.exe"));
                // Built from the file's version resource in the same four-part form as the
                // manifest's wv.
                string found = fv.FileMajorPart + "." + fv.FileMinorPart + "." + fv.FileBuildPart + "." + fv.FilePrivatePart;
                if (found != c.Ver) return "รุ่นในไฟล์ " + found + " ≠ " + c.Ver;
                string dest = DirOf(c.Ver);
                // Directory.Move cannot overwrite, so an earlier incomplete folder is moved aside
                // first. If it is in use, the move throws and the install fails.
                if (Directory.Exists(dest))
                {
                    string old = PathOf(DirPrefix + "tmp-old-" + Process.GetCurrentProcess().Id + "-" + DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture));
                    Directory.Move(dest, old);
                    try { Directory.Delete(old, true); } catch (Exception) { }
                }
                // Source and target both sit under DataDir, so this is a rename on one volume.
                Directory.Move(from, dest);
                // Done before .ok exists, so access is set before the folder can count as ready.
                GrantAppPackages(dest);
                var list = new StringBuilder("wv=" + c.Ver + "\n");
                int files = 0;
                long bytes = 0;
                foreach (string f in Directory.GetFiles(dest, "*", SearchOption.AllDirectories))
                {
                    string rel = f.Substring(dest.Length).TrimStart('\\');
                    // Skipped because an earlier .ok can come along with a replaced folder.
                    if (rel == ".ok") continue;
                    long len = new FileInfo(f).Length;
                    list.Append(len.ToString(CultureInfo.InvariantCulture)).Append('|').Append(rel).Append('\n');
                    files++;
                    bytes += len;
                }
                // On a mismatch, dest stays without .ok, so IsReady rejects it and the next
                // install replaces it.
                if (files != c.Files || bytes != c.Bytes)
                    return "แตกไฟล์ได้ไม่ครบ (" + files + "/" + c.Files + " ไฟล์ " + bytes + "/" + c.Bytes + " ไบต์)";
                // Written last: its presence is what marks the folder ready.
                File.WriteAllText(Path.Combine(dest, ".ok"), list.ToString(), new UTF8Encoding(false));
                return null;
            }
            catch (Exception e) { return e.GetType().Name + " " + e.Message; }
            finally
            {
                try { if (Directory.Exists(tmp)) Directory.Delete(tmp, true); } catch (Exception) { }
            }
        }

        // Lets sandboxed app-package processes read and run the runtime folder.
        private static void GrantAppPackages(string dir)
        {
            try
            {
                DirectorySecurity sec = Directory.GetAccessControl(dir);
                // These are the well-known SIDs for all application packages and all restricted
                // application packages. The rule is inherited by subfolders and files.
                foreach (string sid in new[] { "S-1-15-2-1", "S-1-15-2-2" })
                    sec.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid), FileSystemRights.ReadAndExecute,
                        InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
                Directory.SetAccessControl(dir, sec);
            }
            catch (Exception e) { Log("ตั้งสิทธิ์โฟลเดอร์ runtime ไม่ได้ " + e.GetType().Name + " (ใช้ต่อได้)"); }
        }
    }
}

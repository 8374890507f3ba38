/*
 * Keeps a heartbeat file for each process so the next launch can tell whether the previous run
 * ended without a clean shutdown. Begin records the start time and boot id. Under a named mutex it
 * scans the session folder for files left by dead processes and reports recent ones, then opens
 * this process's own file and writes the first row. Stamp overwrites that single row in place, and
 * EndClean closes and deletes the file.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

namespace SynoRel
{
    /// <summary>
    /// ไฟล์ heartbeat — ไว้ตอบคำถามเดียว คือ "รอบก่อนมันปิดยังไง"
    ///
    /// ไฟล์เขียนด้วย WRITE_THROUGH แถวเดียว ASCII ล้วน (ปัดด้วย space ให้ยาว 240 ตัว แล้วตามด้วย CRLF)
    /// เขียนแถวเดิมที่ offset 0 ทุกครั้ง ไม่ใช่ append
    ///
    /// ปิดสมบูรณ์ (EndClean) ลบไฟล์ทิ้ง
    /// → ถ้ายังเหลือไฟล์ แปลว่าโดน kill แบบกะทันหัน หรือ crash
    /// </summary>
    internal static class WdSession
    {
        /// <summary>
        /// This process's file, named by its PID. It stays null until Begin gets that far.
        /// </summary>
        static string _file;
        static FileStream _fs;                  // เปิดค้างไว้ตลอดช่วง session — ดู Stamp
        /// <summary>
        /// Start time from SysInfo.NowMs. It goes into every row, and StillRunning compares it with
        /// a process's real start time.
        /// </summary>
        static long _started;
        static int _bootId;

        static string Dir { get { return Path.Combine(Program.DataDir, "session"); } }
        internal static long Started { get { return _started; } }

        internal static void Begin(Uri game)
        {
            _started = SysInfo.NowMs();
            _bootId = SysInfo.BootId();
            try
            {
                Directory.CreateDirectory(Dir);

                // หาไฟล์ของรอบก่อน มุทเท็กซ์กันสองรอบเริ่มพร้อมกัน
                using (var mtx = new Mutex(false, @"Local\SynoRel-Session"))
                {
                    bool own;
                    // After 3 seconds without the mutex, the leftover scan is skipped, but this
                    // process's own file is still created.
                    try { own = mtx.WaitOne(3000); }
                    catch (AbandonedMutexException) { own = true; }     // ปล่อยที่ตายค้างเอง ไม่เป็นไร
                    if (own) try { ReportLeftovers(game); } finally { mtx.ReleaseMutex(); }
                }

                // The PID in the name lets StillRunning find the owning process from the file name
                // alone.
                _file = Path.Combine(Dir, Process.GetCurrentProcess().Id + ".txt");
                _fs = new FileStream(_file, FileMode.Create, FileAccess.Write,
                    FileShare.Read | FileShare.Delete, 512, FileOptions.WriteThrough);
                Stamp(0, 0, 0);
            }
            catch (Exception e) { GameForm.StartLog("ไฟล์ session ใช้ไม่ได้ " + e.GetType().Name + ": " + e.Message); }
        }

        /// <summary>
        /// เขียนแถวสถานะล่าสุดทับที่ต้นไฟล์
        /// </summary>
        internal static void Stamp(long lastUi, long lastPong, int stage)
        {
            var fs = _fs;                       // EndClean อาจทิ้งมันระหว่างนี้ — จับเป็นตัวแปรท้องถิ่นไว้
            if (fs == null) return;
            try
            {
                var inv = CultureInfo.InvariantCulture;
                var line = string.Join(" ", "v1", Program.Version,
                    _started.ToString(inv), SysInfo.NowMs().ToString(inv), lastUi.ToString(inv), lastPong.ToString(inv),
                    stage.ToString(inv), SysInfo.UpMs().ToString(inv), _bootId.ToString(inv));
                // Every row has the same length, so rewriting at offset 0 leaves no stray tail
                // from an earlier row, provided the joined line fits in 240 characters.
                var b = System.Text.Encoding.ASCII.GetBytes(line.PadRight(240) + "\r\n");
                // Locking on the stream keeps concurrent Stamp calls from interleaving the seek
                // and the write.
                lock (fs) { fs.Position = 0; fs.Write(b, 0, b.Length); fs.Flush(); }
            }
            catch (Exception) { }               // ไฟล์ถูกลบหรือโดนล็อค — ข้ามไปเฉยๆ
        }

        // ปิดปกติ = ปิดไฟล์แล้วลบทิ้ง
        internal static void EndClean()
        {
            try
            {
                // Clearing _fs makes any later Stamp return early instead of writing to a disposed
                // stream.
                _fs?.Dispose(); _fs = null;
                if (_file != null) File.Delete(_file);
            }
            catch (Exception) { }
            Guard.EndClean();
        }

        static void ReportLeftovers(Uri game)
        {
            foreach (var f in Directory.GetFiles(Dir, "*.txt"))
            {
                try
                {
                    // The claim name includes this PID, so two launches claiming the same file
                    // pick different targets.
                    var claim = f + "." + Process.GetCurrentProcess().Id + ".old";
                    var p = ReadShared(f).Trim().Split(' ');
                    // Reads field i as a long, or 0 if it does not parse. Fields as Stamp writes
                    // them: 0 tag, 1 version, 2 start, 3 last write, 4 last UI, 5 last pong, 6
                    // stage, 7 uptime, 8 boot id.
                    long L(int i) { long v; return long.TryParse(p[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : 0; }
                    // Seconds from the given time to the last write. With L(3)=100000 and ms=95000
                    // it gives 5, and a zero time gives -1.
                    string Sec(long ms) { return ms > 0 ? Math.Max(0, (L(3) - ms) / 1000).ToString(CultureInfo.InvariantCulture) : "-1"; }

                    // ไฟล์ที่อ่านไม่ได้หรือรูปแบบไม่ตรง — ลบทิ้งเมื่อเก่ากว่า 5 นาที
                    if (p.Length < 9 || p[0] != "v1")
                    {
                        if ((DateTime.UtcNow - File.GetLastWriteTimeUtc(f)).TotalMinutes > 5)
                        { try { File.Delete(f); } catch (Exception) { } }
                        continue;
                    }

                    // A reused PID whose start time does not match counts as dead, so its file is
                    // still processed.
                    if (StillRunning(f, L(2))) continue;
                    // If another launch has already moved the file, Move throws and the catch
                    // skips the report, so each leftover is reported at most once.
                    File.Move(f, claim);                // รอบถัดไปตอน Directory.GetFiles จะไม่เห็นมันอีก
                    File.Delete(claim);

                    // รายงานเฉพาะรอบที่ไม่เก่ากว่า 7 วัน
                    if (SysInfo.NowMs() - L(3) > 604800000L) continue;
                    // For rb, -1 means either boot id is unknown (0), 0 means the same boot, and 1
                    // means the machine rebooted since.
                    int b0 = (int)L(8);
                    var body = "{\"k\":\"prev\",\"pv\":\"" + Clean(p[1])
                        + "\",\"ui\":" + Sec(L(4)) + ",\"pg\":" + Sec(L(5)) + ",\"st\":" + L(6)
                        + ",\"up0\":" + (L(7) / 60000) + ",\"b0\":" + b0 + ",\"up\":" + (SysInfo.UpMs() / 60000)
                        + ",\"b\":" + _bootId + ",\"rb\":" + (b0 == 0 || _bootId == 0 ? -1 : (b0 == _bootId ? 0 : 1)) + "}";
                    GameForm.StartLog("รอบก่อนไม่ได้ปิดเอง ⇒ " + body);
                    WdReport.Send(game, "exe-prev", L(2), L(3), body);
                }
                catch (Exception) { }
            }
        }

        internal static string ReadShared(string f)
        {
            // Allowing Write and Delete sharing lets this read open a file that its owner still
            // holds open for writing.
            using (var fs = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
            using (var sr = new StreamReader(fs, System.Text.Encoding.ASCII)) return sr.ReadToEnd();
        }

        // ค่าจากไฟล์เชื่อถือไม่ได้ — เก็บเฉพาะตัวอักษร ตัวเลข และจุด
        static string Clean(string s) { return new string(s.Where(c => char.IsLetterOrDigit(c) || c == '.').Take(16).ToArray()); }

        internal static bool StillRunning(string f, long started)
        {
            int p;
            // A name that is not a plain number is treated as not running.
            if (!int.TryParse(Path.GetFileNameWithoutExtension(f), NumberStyles.None, CultureInfo.InvariantCulture, out p)) return false;
            try
            {
                using (var pr = Process.GetProcessById(p))
                    return Math.Abs(new DateTimeOffset(pr.StartTime).ToUnixTimeMilliseconds() - started) < 120000; // เผื่อ rounding
            }
            catch (ArgumentException) { return false; }     // กระบวนการตายแล้ว
            catch (Exception) { return true; }              // อ่านข้อมูลกระบวนการไม่ได้ — ถือว่ายังรันอยู่
        }
    }
}

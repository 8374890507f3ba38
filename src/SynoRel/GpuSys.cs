using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace SynoRel
{
    /// <summary>
    /// The private memory of the runtime's process tree for reports: sampled in the background,
    /// with a coarse history, and a report when the machine runs low on RAM.
    /// </summary>
    internal static class GpuSys
    {
        private const int HistoryMax = 30;
        private const long AlertEveryMs = 3600000;
        private const long SelfResetMs = 10000;

        private static readonly object _lock = new object();
        private static readonly Stopwatch _clock = Stopwatch.StartNew();
        private static readonly List<string> _history = new List<string>();
        private static Timer _timer;
        private static Action<string, string> _send;
        private static int _alertPct, _coarseSec;
        private static int _gpu, _browser;
        private static int[] _renderers = new int[0], _others = new int[0];
        private static bool _powerSave;
        private static long _powerSaveAt = -1, _historyAt = -1, _alertAt = -1;
        private static string _now = "{}";

        internal static void Start(int sampleMs, Action<string, string> send, int alertPct, int coarseSec)
        {
            lock (_lock)
            {
                if (_timer != null) return;
                _send = send;
                _alertPct = alertPct;
                _coarseSec = coarseSec;
                _timer = new Timer(delegate { Sample(); }, null, sampleMs, sampleMs);
            }
        }

        internal static void SetPids(int gpu, int browser)
        {
            lock (_lock) { _gpu = gpu; _browser = browser; }
        }

        internal static void SetTree(int[] renderers, int[] others)
        {
            lock (_lock) { _renderers = renderers; _others = others; }
        }

        internal static void SetPowerSave(bool on)
        {
            lock (_lock)
            {
                if (on == _powerSave) return;
                _powerSave = on;
                _powerSaveAt = _clock.ElapsedMilliseconds;
            }
        }

        /// <summary>
        /// A GPU exit within 10 s of a power-save change is the runtime restarting the GPU process
        /// for the new memory target, not a crash.
        /// </summary>
        internal static bool IsSelfReset()
        {
            lock (_lock) return _powerSaveAt >= 0 && _clock.ElapsedMilliseconds - _powerSaveAt <= SelfResetMs;
        }

        /// <summary>
        /// The latest snapshot as one JSON object, "{}" before the first sample.
        /// </summary>
        internal static string MbNow()
        {
            lock (_lock) return _now;
        }

        /// <summary>
        /// The snapshot without its history (sx is always the last member).
        /// </summary>
        internal static string MbDropSx(string json)
        {
            int i = json.IndexOf(",\"sx\":", StringComparison.Ordinal);
            return i < 0 ? json : json.Substring(0, i) + "}";
        }

        internal static void OnGpuFail(string reason, int code, int count, string angle, Action<string, string> send)
        {
            send("exe-gpu", "\"r\":\"" + reason + "\",\"x\":" + code + ",\"n\":" + count + ",\"a\":\"" + angle + "\"");
        }

        private static void Sample()
        {
            int gpu, browser;
            int[] renderers, others;
            bool powerSave;
            lock (_lock) { gpu = _gpu; browser = _browser; renderers = _renderers; others = _others; powerSave = _powerSave; }
            long g = Mb(gpu), b = Mb(browser);
            long[] r = renderers.Select(Mb).ToArray(), o = others.Select(Mb).ToArray();
            int load;
            GpuMem.FreeRamMb(out load);
            long now = _clock.ElapsedMilliseconds;
            bool alert;
            lock (_lock)
            {
                if (_historyAt < 0 || now - _historyAt >= _coarseSec * 1000L)
                {
                    _historyAt = now;
                    _history.Add("[" + now / 60000 + "," + g + "," + b + "," + r.Where(x => x > 0).Sum() + "," + o.Where(x => x > 0).Sum() + "]");
                    if (_history.Count > HistoryMax) _history.RemoveAt(0);
                }
                _now = "{\"g\":" + g + ",\"b\":" + b + ",\"r\":[" + string.Join(",", r) + "],\"o\":[" + string.Join(",", o) +
                    "],\"ps\":" + (powerSave ? 1 : 0) + ",\"sx\":[" + string.Join(",", _history) + "]}";
                alert = load >= 0 && load >= _alertPct && (_alertAt < 0 || now - _alertAt >= AlertEveryMs);
                if (alert) _alertAt = now;
            }
            if (alert) _send("exe-mem", "\"al\":" + _alertPct);
        }

        /// <summary>
        /// Private MB of a process; -1 for one that is gone or unknown.
        /// </summary>
        private static long Mb(int pid)
        {
            if (pid <= 0) return -1;
            try { using (Process p = Process.GetProcessById(pid)) return p.PrivateMemorySize64 / (1024 * 1024); }
            catch (Exception) { return -1; }
        }
    }
}

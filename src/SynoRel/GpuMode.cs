using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;

namespace SynoRel
{
    /// <summary>
    /// The render mode in DataDir\gpu.ini: D3D11, or D3D11on12 for Intel GPUs that lose their
    /// context often. key=value lines, written whole like wv-state.ini.
    /// </summary>
    internal static class GpuMode
    {
        internal sealed class State
        {
            public bool On12;
            public string Auto;         // "on12" set automatically, "off" never switch automatically again, null set by hand
            public long AutoAt;         // Unix ms of the automatic switch
            public int AutoBefore;      // D3D11 crashes that led to it
        }

        private static string IniPath { get { return Path.Combine(Program.DataDir, "gpu.ini"); } }

        internal static bool WantOn12 { get { return Read().On12; } }

        /// <summary>
        /// No file, or one that cannot be read, is D3D11 with Auto null.
        /// </summary>
        internal static State Read()
        {
            var d = new Dictionary<string, string>();
            try
            {
                foreach (string line in File.ReadAllLines(IniPath))
                {
                    int e = line.IndexOf('=');
                    if (e > 0) d[line.Substring(0, e).Trim()] = line.Substring(e + 1).Trim();
                }
            }
            catch (Exception) { }
            string v;
            long at;
            int before;
            d.TryGetValue("auto-at", out v);
            long.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out at);
            d.TryGetValue("auto-before", out v);
            int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out before);
            return new State
            {
                On12 = d.TryGetValue("on12", out v) && v == "1",
                Auto = d.TryGetValue("auto", out v) && v.Length > 0 ? v : null,
                AutoAt = at,
                AutoBefore = before,
            };
        }

        internal static void Set(bool on12, string why, string auto, long autoAt, int autoBefore)
        {
            try
            {
                Directory.CreateDirectory(Program.DataDir);
                var ci = CultureInfo.InvariantCulture;
                var lines = new List<string>
                {
                    "on12=" + (on12 ? 1 : 0),
                    "auto=" + (auto ?? ""),
                    "auto-at=" + autoAt.ToString(ci),
                    "auto-before=" + autoBefore.ToString(ci),
                    // One line: the reason may quote a renderer name.
                    "why=" + new string((why ?? "").Select(c => char.IsControl(c) ? ' ' : c).ToArray()),
                    "at=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", ci),
                };
                string f = IniPath;
                string tmp = f + "." + Process.GetCurrentProcess().Id + ".tmp";
                File.WriteAllLines(tmp, lines);
                if (File.Exists(f)) File.Replace(tmp, f, null);
                else File.Move(tmp, f);
            }
            catch (Exception ex) { GameForm.StartLog("เขียน gpu.ini ไม่ได้ " + ex.GetType().Name + " " + ex.Message); }
        }
    }
}

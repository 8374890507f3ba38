using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace SynoRel
{
    /// <summary>
    /// The window's placement in DataDir\window.ini: normal bounds, maximised and fullscreen.
    /// </summary>
    internal static class WindowSettings
    {
        private static string IniPath { get { return Path.Combine(Program.DataDir, "window.ini"); } }

        /// <summary>
        /// Restores bounds that still lie on a screen and the maximised state; returns the
        /// fullscreen flag, which the form re-applies once shown. Without a usable file the window
        /// opens at a default size, centred on the primary screen's working area.
        /// </summary>
        internal static void Apply(GameForm form, out bool full)
        {
            full = false;
            var d = new Dictionary<string, int>();
            try
            {
                foreach (string line in File.ReadAllLines(IniPath))
                {
                    int e = line.IndexOf('='), v;
                    if (e > 0 && int.TryParse(line.Substring(e + 1).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out v)) d[line.Substring(0, e).Trim()] = v;
                }
            }
            catch (Exception) { }
            int x, y, w, h, max, fs;
            if (d.TryGetValue("x", out x) && d.TryGetValue("y", out y) && d.TryGetValue("w", out w) && d.TryGetValue("h", out h) && w > 0 && h > 0)
            {
                var r = new Rectangle(x, y, w, h);
                if (Screen.AllScreens.Any(s => s.WorkingArea.IntersectsWith(r)))
                {
                    form.Bounds = r;
                    if (d.TryGetValue("max", out max) && max == 1) form.WindowState = FormWindowState.Maximized;
                    full = d.TryGetValue("full", out fs) && fs == 1;
                    return;
                }
            }
            Rectangle work = Screen.PrimaryScreen.WorkingArea;
            var size = new Size(Math.Min(1280, work.Width), Math.Min(800, work.Height));
            form.Bounds = new Rectangle(work.X + (work.Width - size.Width) / 2, work.Y + (work.Height - size.Height) / 2, size.Width, size.Height);
        }

        internal static void Save(GameForm form)
        {
            try
            {
                Rectangle r = form.NormalBounds;
                File.WriteAllLines(IniPath, new[]
                {
                    "x=" + r.X, "y=" + r.Y, "w=" + r.Width, "h=" + r.Height,
                    "max=" + (form.NormalMaximized ? 1 : 0), "full=" + (form.IsFullscreen ? 1 : 0),
                });
            }
            catch (Exception) { }
        }
    }
}

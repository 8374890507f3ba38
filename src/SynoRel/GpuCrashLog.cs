/*
 * Reads the GPU crash lines from gpu-fail.log.old, then gpu-fail.log, under DataDir and returns
 * them as Ev records in file order, older file first. A line counts only if it starts with a
 * 19-character local timestamp and carries reason= and angle= words; anything else is dropped
 * silently.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace SynoRel
{
    /// <summary>
    /// The GPU crashes that GameForm.NoteGpuFail wrote to gpu-fail.log (and gpu-fail.log.old), for
    /// the automatic render mode check.
    /// </summary>
    internal static class GpuCrashLog
    {
        internal sealed class Ev
        {
            public DateTime At;         // local time
            public bool On12;
        }

        /// <summary>
        /// One per line "yyyy-MM-dd HH:mm:ss … reason=… angle=on12|d3d11". SelfReset lines are not
        /// crashes; lines that do not read are skipped.
        /// </summary>
        internal static List<Ev> Events()
        {
            var list = new List<Ev>();
            string path = Path.Combine(Program.DataDir, "gpu-fail.log");
            foreach (string f in new[] { path + ".old", path })
            {
                string text;
                try
                {
                    if (!File.Exists(f)) continue;
                    // ReadWrite and Delete sharing let the log be read while another handle still
                    // writes, renames or deletes it; an open that fails skips that file.
                    using (var fs = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    using (var sr = new StreamReader(fs, Encoding.UTF8)) text = sr.ReadToEnd();
                }
                catch (Exception) { continue; }
                foreach (string raw in text.Split('\n'))
                {
                    string line = raw.TrimEnd('\r');
                    DateTime at;
                    // The length check skips short pieces, such as the empty one after a final
                    // newline, before Substring could throw.
                    if (line.Length < 19 || !DateTime.TryParseExact(line.Substring(0, 19), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out at)) continue;
                    string reason = null, angle = null;
                    foreach (string w in line.Substring(19).Split(' '))
                    {
                        if (w.StartsWith("reason=", StringComparison.Ordinal)) reason = w.Substring(7);
                        else if (w.StartsWith("angle=", StringComparison.Ordinal)) angle = w.Substring(6);
                    }
                    // A line with no reason=, a SelfReset reason, or an angle other than on12 or
                    // d3d11 is not counted, so On12 is false only for d3d11.
                    if (reason == null || reason == "SelfReset" || (angle != "on12" && angle != "d3d11")) continue;
                    list.Add(new Ev { At = at, On12 = angle == "on12" });
                }
            }
            return list;
        }
    }
}

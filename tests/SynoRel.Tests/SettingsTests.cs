/*
 * Covers the settings the launcher keeps between runs: the stored GPU render mode, the crash log
 * it reads back, the automatic switch between d3d11 and on12 made after the WebGL probe, and the
 * saved window placement. CrashLine builds lines in the crash-log format, and each test seeds
 * files in a fresh DataDir. GameRun then starts the app against that folder with --no-update and
 * --no-wv, and the test waits on its log or state before reading what was persisted.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using Xunit;

namespace SynoRel.Tests
{
    public class SettingsTests
    {
        private static string CrashLine(DateTime at, string reason, string angle)
        {
            // Local time, then pid, version, args, reason, exit code and angle; the angle "on12"
            // marks a crash in on12 mode.
            return at.ToString("yyyy-MM-dd HH:mm:ss") + " pid=1 v1.0.0 args=1 reason=" + reason + " exit=137 angle=" + angle + "\r\n";
        }

        [Fact]
        public void GpuMode_StoresExactlyWhatItIsGiven()
        {
            using (new DataDir())
            {
                GpuMode.State none = GpuMode.Read();
                Assert.False(none.On12);
                Assert.Null(none.Auto);
                // The asserts below show the order: on12 flag, reason, auto mode, then AutoAt
                // (1700000000123) and AutoBefore (2), each read back unchanged.
                GpuMode.Set(true, "auto d3d11 ล่ม 2 ครั้ง\n", "on12", 1700000000123, 2);
                GpuMode.State s = GpuMode.Read();
                Assert.True(s.On12 && GpuMode.WantOn12);
                Assert.Equal("on12", s.Auto);
                Assert.Equal(1700000000123, s.AutoAt);
                Assert.Equal(2, s.AutoBefore);
                // A null auto mode clears Auto, and WantOn12 follows the stored flag.
                GpuMode.Set(false, "hotkey", null, 0, 0);
                Assert.Null(GpuMode.Read().Auto);
                Assert.False(GpuMode.WantOn12);
            }
        }

        [Fact]
        public void CrashLog_CountsCrashesOfBothFilesButNotSelfResets()
        {
            using (var dir = new DataDir())
            {
                DateTime t = new DateTime(2026, 12, 1, 10, 20, 30);
                // The rotated .old file counts as well.
                File.WriteAllText(dir.File("gpu-fail.log.old"), CrashLine(t, "Terminated", "d3d11"));
                // The SelfReset line, the "garbage" line and the line with only a timestamp and
                // reason are all expected to be dropped.
                File.WriteAllText(dir.File("gpu-fail.log"), CrashLine(t.AddHours(1), "Crashed", "on12") + CrashLine(t, "SelfReset", "d3d11")
                    + "garbage\r\n" + t.ToString("yyyy-MM-dd HH:mm:ss") + " reason=Crashed\r\n");
                var ev = GpuCrashLog.Events();
                // Only two events survive, in time order: t from the .old file, then t+1h from the
                // current file.
                Assert.Equal(new[] { t, t.AddHours(1) }, ev.Select(e => e.At));
                Assert.Equal(new[] { false, true }, ev.Select(e => e.On12));
            }
        }

        /// <summary>The automatic render mode, as the WebGL probe after the first load runs it.</summary>
        [Theory]
        [InlineData("two d3d11 crashes and a passing probe switch to on12")]
        [InlineData("on12 crashing as often goes back to d3d11 for good")]
        [InlineData("off is for good")]
        public void GpuAuto_SwitchesRevertsAndStops(string rule)
        {
            using (var dir = new DataDir())
            {
                // Local time, because crash lines carry local timestamps.
                DateTime now = DateTime.Now;
                string log;
                // Three d3d11 crashes, but the one 80 h back falls outside the 72 h window,
                // leaving the two that AutoBefore records.
                if (rule.StartsWith("two"))
                    log = CrashLine(now.AddHours(-80), "Crashed", "d3d11") + CrashLine(now.AddHours(-2), "Crashed", "d3d11") + CrashLine(now.AddHours(-1), "Crashed", "d3d11");
                else if (rule.StartsWith("on12"))
                {
                    // Auto switched to on12 three hours ago; the -4 h crash predates the switch,
                    // so only the -2 h and -1 h crashes count against on12.
                    GpuMode.Set(true, "auto", "on12", DateTimeOffset.UtcNow.AddHours(-3).ToUnixTimeMilliseconds(), 2);
                    log = CrashLine(now.AddHours(-4), "Crashed", "on12") + CrashLine(now.AddHours(-2), "Crashed", "on12") + CrashLine(now.AddHours(-1), "Crashed", "on12");
                }
                else
                {
                    // off was chosen after a failed probe, so later d3d11 crashes must not start
                    // any automatic change.
                    GpuMode.Set(false, "probe-fail", "off", 0, 0);
                    log = CrashLine(now.AddHours(-2), "Crashed", "d3d11") + CrashLine(now.AddHours(-1), "Crashed", "d3d11");
                }
                File.WriteAllText(dir.File("gpu-fail.log"), log);
                using (var g = new GameRun(dir, null, "--no-update", "--no-wv"))
                {
                    // An Intel GPU by its renderer name, that draws in either mode.
                    g.Answer = js => js.Contains("UNMASKED_RENDERER_WEBGL") ? "\"ANGLE (Intel, Intel(R) UHD Graphics Direct3D11on12 vs_5_0 ps_5_0)\"" : null;
                    g.Wait(() => g.Log.Contains("WebGL "), "the probe did not run");
                    g.Get(f => 0);
                    GpuMode.State s;
                    if (rule.StartsWith("two"))
                    {
                        g.Wait(() => g.Log.Contains("GpuAuto(start): โหมดปกติล่ม 2 ครั้งใน 72 ชม."), "no switch to on12");
                        s = GpuMode.Read();
                        Assert.True(s.On12);
                        Assert.Equal("on12", s.Auto);
                        Assert.Equal(2, s.AutoBefore);
                    }
                    else if (rule.StartsWith("on12"))
                    {
                        g.Wait(() => g.Log.Contains("GpuAuto(start): D3D11on12 ล่ม 2 ครั้ง"), "on12 was not reverted");
                        s = GpuMode.Read();
                        Assert.False(s.On12);
                        Assert.Equal("off", s.Auto);
                    }
                    else
                    {
                        // Not a single GpuAuto line may be logged.
                        Assert.DoesNotContain("GpuAuto", g.Log);
                        Assert.Equal("off", GpuMode.Read().Auto);
                    }
                }
            }
        }

        [Fact]
        public void Placement_IsRestoredNextStartAndOffScreenFallsBackToTheDefault()
        {
            using (var dir = new DataDir())
            {
                Rectangle placed;
                using (var g = new GameRun(dir, null, "--no-update", "--no-wv"))
                {
                    g.WaitWeb();
                    // NormalBounds keeps this windowed rectangle after the switch to fullscreen,
                    // and that size is what gets saved.
                    g.Do(f => f.Bounds = new Rectangle(60, 50, 900, 600));
                    placed = g.Get(f => f.NormalBounds);
                    g.Do(f => f.SetFullscreen(true));
                }
                // window.ini is written when the run closes, with the windowed width.
                Assert.Contains("w=" + placed.Width, dir.Read("window.ini"));
                using (var g = new GameRun(dir, null, "--no-update", "--no-wv"))
                {
                    // Fullscreen is restored, and the windowed size under it is kept too.
                    g.Wait(() => g.Get(f => f.IsFullscreen), "fullscreen was not restored");
                    Assert.Equal(placed.Size, g.Get(f => f.NormalBounds.Size));
                }

                // A saved position far off every screen.
                File.WriteAllText(dir.File("window.ini"), "x=-30000\ny=-30000\nw=900\nh=600\nmax=0\nfull=0\n");
                using (var g = new GameRun(dir, null, "--no-update", "--no-wv"))
                {
                    Rectangle work = System.Windows.Forms.Screen.PrimaryScreen.WorkingArea;
                    Rectangle r = g.Get(f => f.NormalBounds);
                    // The fallback width is 1280, narrowed to the work area when the screen is
                    // smaller.
                    Assert.Equal(Math.Min(1280, work.Width), r.Width);
                    Assert.True(work.IntersectsWith(r));
                }
            }
        }
    }
}

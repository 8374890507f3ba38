/*
 * Drives the game window through a `GameRun` harness and checks one job per test by what shows up
 * outside it. The evidence is the request log of a local `TestPage`, the log text, files in the
 * data directory, and scripts or fields on the form and its WebView. Reads go through `g.Get` and
 * actions through `g.Do`. Because results arrive asynchronously, each check polls with `g.Wait`,
 * which takes a condition, a failure message and sometimes a limit. `Guard.Tick`,
 * `GameForm.InitWebView` and the `_ctl` field are private, so they are reached by reflection.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Xunit;

namespace SynoRel.Tests
{
    /// <summary>One test a job of shared/JOBS.md, through GameForm on the WebView2 stand-in.</summary>
    public class JobTests
    {
        /// <summary>
        /// Passed as the first argument in most runs, but left out of the self-update tests so that
        /// the update address is actually fetched.
        /// </summary>
        private const string Offline = "--no-update";
        /// <summary>
        /// The game runs inside the test process, so its session card and resume file in the
        /// session folder are named after this process's id.
        /// </summary>
        private static readonly int Pid = System.Diagnostics.Process.GetCurrentProcess().Id;

        /// <summary>
        /// Checks four things: the first request for the root path carries the launcher's user
        /// agent, the title is set, the runtime version is logged, and a document script defines
        /// the window object with the version.
        /// </summary>
        [Fact]
        public void Job01_Play_OpensTheGameAddressWithTheLauncherUserAgent()
        {
            // `--no-wv` is passed to nearly every run. Only `Job02` adds a runtime folder to it.
            using (var g = new GameRun(Offline, "--no-wv"))
            {
                // Wait until the root page has been requested before reading `Hits`, otherwise
                // `First` would throw on an empty sequence.
                g.Wait(() => g.Page.Count("/") > 0, "the page was never asked for");
                Assert.Contains("SynoRelWin/1.0.0", g.Page.Hits.First(h => h.Path == "/").UserAgent);
                Assert.Equal("Play SynoRel", g.Get(f => f.Text));
                Assert.Contains(" WebView2 1.0.2903.40 · ไม่ล็อกรุ่น", g.Log);
                Assert.Contains(g.Get(f => g.Web.DocumentScripts.ToList()), s => s.Contains("window.SynoRelWin={version:'1.0.0'"));
            }
        }

        /// <summary>
        /// Points the runtime folder at a path that does not exist, so creating the page must fail
        /// with the runtime-not-found exception.
        /// </summary>
        [Fact]
        public void Job02_StartFailure_NoRuntimeInTheFolder()
        {
            using (var g = new GameRun(Offline, "--no-wv", "--wv-folder=/nowhere/synorel-wv"))
            {
                // The dialog that follows needs Control.DeviceDpi, which Mono lacks: the test stops at
                // the exception that leads to it, creating the page once more as the start did.
                Task init = g.Get(f => (Task)typeof(GameForm).GetMethod("InitWebView", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(f, null));
                // The task faults instead of throwing, so the real exception is
                // `init.Exception.InnerException`. `Exception` is an `AggregateException`.
                g.Wait(() => init.IsCompleted, "creating the page did not end");
                Assert.IsType<WebView2RuntimeNotFoundException>(init.Exception.InnerException);
                // `Web` stays null because no WebView was created. The log must show neither an
                // HRESULT-style failure nor a runtime version line.
                Assert.Null(g.Web);
                Assert.DoesNotContain("fail 0x", g.Log);
                Assert.DoesNotContain(" WebView2 ", g.Log);
            }
        }

        [Fact]
        public void Job03_SelfUpdate_UnsignedManifestLeavesAllAsIs()
        {
            // Lists the files beside the executable before the run, so the test can prove
            // afterwards that an update with a bad signature wrote, renamed or deleted nothing
            // there.
            string exeDir = Path.GetDirectoryName(Application.ExecutablePath);
            string[] before = Directory.GetFiles(exeDir);
            var page = new TestPage();
            // A manifest offering a higher version but carrying a signature that cannot verify.
            page.Answer["/win/update.txt"] = "version=9.9.9\nurl=https://synorel.example/SynoRel.exe\nsha256=" + new string('a', 64) + "\nsig=AAAA\nsize=100\n";
            using (var g = new GameRun(null, page, "--no-wv", "--update-url={root}win/update.txt"))
            {
                g.Wait(() => g.Page.Count("/") > 0, "the game did not start");
                // The manifest is fetched exactly once and then rejected, and the game still opens
                // its page.
                Assert.Equal(1, g.Page.Count("/win/update.txt"));
                Assert.Equal(before, Directory.GetFiles(exeDir));
            }
        }

        [Fact]
        public void Job03_SelfUpdate_UnreachableServerIsTriedAgainAfterTheGameOpens()
        {
            // The update address has no answer here, so the expected result is two fetches and one
            // page load: the retry comes after the game has opened.
            using (var g = new GameRun("--no-wv", "--update-url={root}win/update.txt"))
            {
                // No answer (404) at the update address: the first fetch throws.
                g.Wait(() => g.Page.Count("/win/update.txt") == 2, "the update was not tried again");
                Assert.Equal(1, g.Page.Count("/"));
            }
        }

        [Fact]
        public async Task Job04_PinnedRuntime_KeepsOnlyAManifestThatParses()
        {
            var page = new TestPage();
            // A minimal manifest that only switches pinning off. It parses, so it is stored as it
            // is.
            page.Answer["/win/wv-pin.txt"] = "wv=off";
            using (var g = new GameRun(null, page, Offline, "--wv-url={root}win/wv-pin.txt"))
            {
                g.Wait(() => g.Page.Count("/") > 0, "the game did not start");
                Assert.Equal("wv=off", g.Dir.Read("wv-pin.txt"));
                Assert.Contains("ไฟล์กำหนดรุ่นเปลี่ยน ⇒ off", g.Log);
                Assert.Contains("ทีมงานปิดการล็อกรุ่น (off)", g.Log);

                // A full manifest whose signature fails. The refresh must return false and leave
                // the earlier stored value and the log entry unchanged.
                g.Page.Answer["/win/wv-pin.txt"] = "wv=120.0.2210.91\narch=x64\nmin=100\nmax=0\nsha256=" + new string('b', 64) +
                    "\nsize=2000000\nfiles=10\nbytes=3000000\nsig=AAAA\nurl=https://synorel.example/wv.cab\n";
                Assert.False(await WvPin.RefreshAsync(new Uri(g.Page.Root + "win/wv-pin.txt"), 5000));
                Assert.Equal("wv=off", g.Dir.Read("wv-pin.txt"));
                Assert.Contains("ลายเซ็นไม่ผ่าน ⇒ คงค่าเดิม", g.Log);
            }
        }

        [Fact]
        public void Job05_SessionRecord_StampedWhileRunningAndGoneAfterACleanClose()
        {
            // Declared outside the `using` block so that the path can still be checked after the
            // window has closed.
            string card;
            using (var g = new GameRun(Offline, "--no-wv"))
            {
                card = g.Dir.File(Path.Combine("session", Pid + ".txt"));
                // The watchdog stamps the UI's last tick (field 4) about every 15 s.
                g.Wait(() => g.Dir.Read(card).Split(' ').Length > 4 && g.Dir.Read(card).Split(' ')[4] != "0", "the card was never stamped", 40);
                Assert.StartsWith("v1 1.0.0 ", g.Dir.Read(card));
                // Closing through the form, not by ending the process, is the clean close after
                // which the card must be deleted.
                g.Do(f => f.Close());
                g.Wait(() => g.Closed, "the window did not close");
                Assert.False(File.Exists(card));
            }
        }

        /// <summary>
        /// Calls `Guard.Tick` directly on a fresh data directory, with no game window, to test how
        /// dead windows are relaunched.
        /// </summary>
        [Fact]
        public void Job06_Guard_RelaunchesADeadWindowWithResumeMarksAtMostTwicePerMark()
        {
            using (var dir = new DataDir())
            {
                string session = Directory.CreateDirectory(dir.File("session")).FullName;
                // The cards below are stamped relative to this moment: started a minute ago and
                // last seen now.
                long now = SysInfo.NowMs();
                // The saved command line is the arguments joined with NUL, encoded as UTF-8 and
                // then Base64. The data-dir value deliberately ends with a backslash.
                string args = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("--url=http://127.0.0.1:1/\0--data-dir=C:\\Games\\SynoRel\\"));
                // Three windows of the same game, dead, that left the same resume mark.
                foreach (int pid in new[] { 999991, 999992, 999993 })
                {
                    // Process ids chosen so that no live process is expected to have them, which
                    // makes all three windows read as dead.
                    File.WriteAllText(Path.Combine(session, pid + ".txt"), "v1 1.0.0 " + (now - 60000) + " " + now + " 0 0 0 0 0");
                    File.WriteAllText(Path.Combine(session, pid + ".res"), "r1\n" + args + "\n{\"ro-resume-mark\":\"m1\"}\n");
                }
                MethodInfo tick = typeof(Guard).GetMethod("Tick", BindingFlags.NonPublic | BindingFlags.Static);
                // A death is confirmed on two ticks at least 4 s apart.
                tick.Invoke(null, new object[] { 0L });
                // After a single tick no relaunch may happen yet.
                Assert.Empty(Directory.GetFiles(session, "*.mark"));
                tick.Invoke(null, new object[] { 5000L });

                string[] marks = Directory.GetFiles(session, "*.mark");
                // Three windows share mark m1 but only two are relaunched, which is the per-mark
                // cap. Each relaunch leaves a `.mark` file holding the saved JSON and a `.wd`
                // file.
                Assert.Equal(2, marks.Length);
                Assert.All(marks, m => Assert.Equal("{\"ro-resume-mark\":\"m1\"}", File.ReadAllText(m)));
                Assert.Equal(2, Directory.GetFiles(session, "*.wd").Length);
                Assert.StartsWith("\"sil\":0,\"do\":\"g\"", File.ReadAllText(Directory.GetFiles(session, "*.wd")[0]));
                Assert.Contains("เปิดกลับไปถี่แล้ว (ตัวนี้ 2", dir.Log);
                // A saved argument that ends with a backslash keeps its closing quote.
                Assert.DoesNotContain("เปิดหน้าต่างกลับไม่ได้", dir.Log);
            }
        }

        [Fact]
        public void Job07_Watchdog_ASilentPageIsActedOnAndItsMarksKept()
        {
            // A limit above the watchdog's 5 s loop, so the window is not taken for stuck.
            using (var g = new GameRun(Offline, "--no-wv", "--wd=8"))
            {
                // Shared with the answer callback, which can run off the test thread, so it is
                // incremented with `Interlocked`.
                int pings = 0;
                // The page answers the first ping with the game host and a mark, then falls silent.
                g.Answer = js => js.Contains("ro-resume-mark") && Interlocked.Increment(ref pings) == 1
                    ? "{\"h\":\"127.0.0.1\",\"m\":{\"ro-resume-mark\":\"w1\"}}" : null;
                g.Wait(() => g.Log.Contains("เฝ้าเกม: ปิด หน้าเกม process"), "the watchdog did not act", 45);
                Assert.Contains("เฝ้าเกม: หน้าเกมไม่ตอบ", g.Log);
                string res = g.Dir.File(Path.Combine("session", Pid + ".res"));
                // After acting, the watchdog must have written the mark from the first ping into
                // this process's `.res` file.
                g.Wait(() => g.Dir.Read(res).Contains("{\"ro-resume-mark\":\"w1\"}"), "the marks were not kept", 30);
            }
        }

        [Fact]
        public void Job08_GpuCrash_IsLoggedToldToThePageAndReloadsOnIntel()
        {
            // `--gpu-intel` makes the run take the Intel path, where a GPU crash schedules a page
            // reload.
            using (var g = new GameRun(Offline, "--no-wv", "--gpu-intel"))
            {
                g.WaitWeb();
                // Kills the real GPU process of the WebView, found by kind, to cause the failure.
                using (var gpu = System.Diagnostics.Process.GetProcessById(g.Pid(CoreWebView2ProcessKind.Gpu))) gpu.Kill();
                g.Wait(() => g.Dir.Read("gpu-fail.log").Contains(" reason=Terminated exit="), "no gpu-fail.log line");
                Assert.Contains(" angle=d3d11", g.Dir.Read("gpu-fail.log"));
                g.Wait(() => g.Log.Contains("GPU ล่ม (Intel) ⇒ จะโหลดหน้าเกมใหม่ใน "), "no reload was scheduled");
                // The page is told with a counter starting at 1 for the first crash.
                g.Wait(() => g.Scripts.Any(s => s.Contains("window.SynoRelWin.gpuFail={n:1,")), "the page was not told");
            }
        }

        [Fact]
        public void Job09_RenderMode_On12ThatCannotDrawGoesBackToD3D11ForGood()
        {
            using (var dir = new DataDir())
            {
                // Turns the D3D12 mode on in the shared data directory before the game starts, so
                // that the first page is built on it.
                GpuMode.Set(true, "hotkey", null, 0, 0);
                using (var g = new GameRun(dir, null, Offline, "--no-wv"))
                {
                    // No script engine: the WebGL probe answers null, drawing is unusable.
                    g.Wait(() => g.Log.Split('\n').Count(l => l.Contains(" WebView2 ")) == 2, "the page was not rebuilt");
                    Assert.Contains("WebGL on12: null", g.Log);
                    // Both keys are written to `gpu.ini` so that the fallback holds across later
                    // starts.
                    Assert.Contains("on12=0", dir.Read("gpu.ini"));
                    Assert.Contains("auto=off", dir.Read("gpu.ini"));
                    g.Wait(() => g.Page.Count("/") == 2, "the rebuilt page did not load");
                }
            }
        }

        [Fact]
        public void Job10_BrowserExit_RebuildsThePage()
        {
            using (var g = new GameRun(Offline, "--no-wv"))
            {
                g.Wait(() => g.Page.Count("/") == 1, "the game did not start");
                // Kept to prove that the page after the rebuild is a new `CoreWebView2` object and
                // not the old one.
                CoreWebView2 first = g.Web;
                // Kills the browser process itself. The form must notice this and load the page a
                // second time.
                using (var b = System.Diagnostics.Process.GetProcessById(g.Pid(CoreWebView2ProcessKind.Browser))) b.Kill();
                g.Wait(() => g.Page.Count("/") == 2, "the page was not loaded again");
                Assert.NotSame(first, g.Web);
                Assert.Contains("browser process ดับ (Terminated exit=", g.Log);
            }
        }

        [Fact]
        public void Job11_Keys_F11TogglesFullscreen()
        {
            using (var g = new GameRun(Offline, "--no-wv"))
            {
                g.WaitWeb();
                g.Key("F11");
                // Polls instead of asserting at once, because the key is handled on the UI thread
                // after `Key` returns.
                g.Wait(() => g.Get(f => f.IsFullscreen), "F11 did not go fullscreen");
                Assert.Equal(FormBorderStyle.None, g.Get(f => f.FormBorderStyle));
                g.Key("F11");
                g.Wait(() => !g.Get(f => f.IsFullscreen), "F11 did not come back");
                // Leaving fullscreen must restore a sizable border, not only the size.
                Assert.Equal(FormBorderStyle.Sizable, g.Get(f => f.FormBorderStyle));
            }
        }

        [Fact]
        public void Job12_PageMessages_MaximiseAndPowerSave()
        {
            using (var g = new GameRun(Offline, "--no-wv", "--debug-port=9222"))
            {
                g.Wait(() => g.Page.Count("/") > 0, "the game did not start");
                // The primary screen's working width. A maximised window is at least this wide.
                int workWidth = Screen.PrimaryScreen.WorkingArea.Width;
                g.Do(f => g.Web.RaiseWebMessage("synorel-win:max"));
                g.Wait(() => g.Get(f => f.Width) >= workWidth, "the window was not maximised");
                g.Do(f => g.Web.RaiseWebMessage("synorel-win:powersave:on"));
                // The message must lower the WebView memory target to `Low` and also write a line
                // to `memtarget.log`.
                g.Wait(() => g.Get(f => g.Web.MemoryUsageTargetLevel) == CoreWebView2MemoryUsageTargetLevel.Low, "the memory target stayed Normal");
                g.Wait(() => g.Dir.Read("memtarget.log").Contains(" Low"), "memtarget.log was not written");
            }
        }

        [Fact]
        public void Job13_Navigation_OtherHostsHistoryAndClose()
        {
            using (var other = new TestPage())
            using (var g = new GameRun(Offline, "--no-wv"))
            {
                g.Wait(() => g.Page.Count("/") > 0, "the game did not start");
                // A navigation to another host, a back/forward to the game host and a popup are
                // raised in turn. None of them may reach a server, as the hit list shows.
                g.Do(f => g.Web.Navigate(other.Root + "elsewhere"));
                g.Do(f => g.Web.Go(g.Page.Root + "back", CoreWebView2NavigationKind.BackOrForward));
                // The test requires `RaiseNewWindow` to return true for the popup request.
                Assert.True(g.Get(f => g.Web.RaiseNewWindow(g.Page.Root + "popup")));
                g.Do(f => g.Web.Navigate(g.Page.Root + "next"));
                g.Wait(() => g.Page.Count("/next") == 1, "a navigation on the game host did not go through");
                // Only the first load and the later ordinary navigation on the game host were
                // requested.
                Assert.Equal(new[] { "/", "/next" }, g.Page.Hits.Select(h => h.Path).ToArray());
                Assert.Empty(other.Hits);

                // A script's `window.close()` is modelled by this event, and it must close the
                // form.
                g.Do(f => g.Web.RaiseWindowCloseRequested());
                g.Wait(() => g.Closed, "window.close() did not close the window");
            }
        }

        [Fact]
        public void Job14_Minimise_StopsDrawingAndKeepsTheMachineAwake()
        {
            using (var g = new GameRun(Offline, "--no-wv"))
            {
                g.WaitWeb();
                g.Do(f => f.WindowState = FormWindowState.Minimized);
                g.Wait(() => g.Log.Contains("พับหน้าต่าง ⇒ หยุดวาดภาพจอนี้"), "minimising did not stop drawing");
                // Reads the private controller field by reflection. Minimising must hide the
                // controller, not just the form.
                Assert.False(g.Get(f => g.Field<CoreWebView2Controller>("_ctl").IsVisible));
                Assert.Contains("กันเครื่องพัก: เปิด\r\n", g.Log);
            }
        }

        [Fact]
        public void Job15_Telemetry_ReachesThePage()
        {
            // `--gpu-sample=1` is passed to this run.
            using (var g = new GameRun(Offline, "--no-wv", "--gpu-sample=1"))
            {
                g.Wait(() => g.Scripts.Any(s => s.Contains("window.SynoRelWin.gpuMem={t:")), "no GPU figures reached the page");
                // Each kind of figures is checked separately, since they arrive as separate
                // scripts.
                g.Wait(() => g.Scripts.Any(s => s.Contains("window.SynoRelWin.net={w:0,")), "no network figures reached the page");
            }
        }
    }
}

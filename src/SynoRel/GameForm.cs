/*
 * Hosts the game page in a WebView2 control inside a Windows Forms window and keeps the page
 * alive. On load it may apply an update, may wait for a version-pinned WebView2 runtime, and then
 * creates the controller. The browser flags for that controller follow an already-running browser
 * process, gpu.ini and the retry count, and only then does it navigate to the game URL. Event
 * handlers keep navigation on the game host, turn page messages into window actions, and answer
 * process failures with redraw nudges, reloads or a full web view recreation. Timers push GPU
 * memory, network and renderer data into the page's window.SynoRelWin object. A background
 * watchdog thread pings the page and escalates through process kills, recreation and a relaunch,
 * sharing timestamps with the UI thread through Interlocked and volatile fields.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Timer = System.Windows.Forms.Timer;

namespace SynoRel
{
    internal sealed class GameForm : Form
    {
        /// <summary>
        /// Virtual-key codes compared against the VirtualKey of AcceleratorKeyPressed events in
        /// OnAcceleratorKey.
        /// </summary>
        const int VK_RETURN = 0x0D, VK_F5 = 0x74, VK_F11 = 0x7A, VK_F12 = 0x7B;
        /// <summary>
        /// Added together when _gpuArgsOn is set. InitWebView looks only for the first flag in a
        /// running browser's command line to tell whether that process was started with this set.
        /// </summary>
        static readonly string[] GpuArgs = new string[] { "--disable-domain-blocking-for-3d-apis", "--disable-gpu-process-crash-limit" };
        /// <summary>
        /// Flag that selects the D3D11on12 backend. Its presence in a running browser command line
        /// sets _on12, and RecreateWebView can wait for a process carrying it to disappear.
        /// </summary>
        const string AngleOn12 = "--use-angle=d3d11on12";
        /// <summary>
        /// Recursively clears onbeforeunload in the window and every reachable frame so a reload is
        /// not held up by a leave-page prompt. Cross-origin frames throw and are skipped by the
        /// inner catch. The trailing 1 gives ExecuteScriptAsync a plain result.
        /// </summary>
        const string NoUnloadPromptJs =
            "(function z(w){try{w.onbeforeunload=null}catch(e){}" +
            "try{for(var i=0;i<w.frames.length;i++)z(w.frames[i])}catch(e){}})(window);1";
        private readonly LaunchOptions _opt;
        private CoreWebView2Controller _ctl;
        private CoreWebView2 _web;
        private bool _fullscreen;
        private FormWindowState _preState;
        private Rectangle _preBounds;
        /// <summary>
        /// _gpuArgsOn and _on12 describe the flags the current browser really runs with.
        /// _recreating stops overlapping RecreateWebView calls and makes nudges and reloads stand
        /// down. _probed limits the WebGL probe to once per created web view.
        /// </summary>
        private bool _gpuArgsOn, _on12, _recreating, _probed;
        /// <summary>
        /// Update that must be installed by hand. InitWebView injects ManualUpdateScript for it
        /// into every new document.
        /// </summary>
        private Updater.Info _manualUpdate;
        /// <summary>
        /// Set when the pre-game update fetch throws. InitWebView then starts UpdateInBackground
        /// once navigation has begun.
        /// </summary>
        private bool _updateLater;
        private Label _status;
        /// <summary>
        /// _wvFolder is the browser executable folder passed to
        /// CoreWebView2Environment.CreateAsync. _wvPinVer holds the pinned tag only while the
        /// running version matches it. _wvTag is the tag appended to the user agent.
        /// </summary>
        private string _wvFolder, _wvPinVer, _wvTag;
        /// <summary>
        /// Short renderer-mode code pushed to the page as SynoRelWin.angle. It is cleared on
        /// recreation so a stale code is not pushed into the new page.
        /// </summary>
        private string _angleText;
        /// <summary>
        /// Returns the unmasked WebGL renderer string cut to 200 characters, 'none' when no context
        /// can be made, or 'err ...' on an exception. It loses the context afterwards so the probe
        /// does not keep GPU resources.
        /// </summary>
        private const string ProbeJs =
            "(function(){try{var c=document.createElement('canvas');" +
            "var g=c.getContext('webgl2')||c.getContext('webgl');if(!g)return 'none';" +
            "var e=g.getExtension('WEBGL_debug_renderer_info');" +
            "var r=e?g.getParameter(e.UNMASKED_RENDERER_WEBGL):g.getParameter(g.RENDERER);" +
            "var l=g.getExtension('WEBGL_lose_context');if(l)l.loseContext();" +
            "return String(r).slice(0,200)}catch(x){return 'err '+x}})()";
        /// <summary>
        /// Separate user data folder for ProbeOn12Separate, so the probe's browser never joins the
        /// game's running browser process.
        /// </summary>
        private static readonly string ProbeUdfName = "WebView2-probe";
        /// <summary>
        /// Set by RunningBrowserCmd when the WMI query fails. It is volatile because the query runs
        /// on a pool thread and InitWebView reads the flag afterwards.
        /// </summary>
        private static volatile bool _wmiBlind;
        /// <summary>
        /// Number of GPU process exits that were not self-resets. Self-resets are logged but not
        /// counted.
        /// </summary>
        private int _gpuFailCount;
        /// <summary>
        /// Last five GPU failures as JSON arrays [unixMs,"reason",exitCode], pushed to the page by
        /// PushGpuFails.
        /// </summary>
        private readonly List<string> _gpuFails = new List<string>();
        private Timer _nudgeTimer;
        private int _nudgeStep, _nudgeCount;
        /// <summary>
        /// Delays after a GPU failure at which RedrawNudge fires, measured from the failure itself.
        /// RedrawNudge turns them into intervals between steps.
        /// </summary>
        static readonly int[] RedrawNudgeAtMs = new int[] { 5000, 20000 };
        /// <summary>
        /// At most GpuReloadMax reloads happen within GpuReloadWindow. The first waits
        /// GpuReloadFirstMs plus GpuReloadStepMs for each earlier-started instance, so rank 2 waits
        /// 6000 + 2 * 5000 = 16000 ms.
        /// </summary>
        const int GpuReloadMax = 2;
        const int GpuReloadFirstMs = 6000, GpuReloadStepMs = 5000;
        static readonly TimeSpan GpuReloadWindow = TimeSpan.FromMinutes(10);
        private readonly List<DateTime> _gpuReloads = new List<DateTime>();
        /// <summary>
        /// Browser process exit times, pruned to the last 10 minutes by RecoverBrowserExit.
        /// </summary>
        private readonly List<DateTime> _browserExits = new List<DateTime>();
        private Timer _grTimer;
        /// <summary>
        /// Records a GPU reload skipped while the window was minimized. SyncMinimized runs it when
        /// the window is restored.
        /// </summary>
        private bool _grPending;
        /// <summary>
        /// One-shot timer that runs GpuAutoCheck after a crash. _gaBusy stops checks from
        /// overlapping.
        /// </summary>
        private Timer _gaTimer;
        private bool _gaBusy;
        /// <summary>
        /// Renderer string from the last WebGL probe. IsIntelGpu looks for the vendor name in it.
        /// </summary>
        private string _renderer;
        private const int GaWindowHours = 72;
        /// <summary>
        /// GPU memory sampling state. Sampling stops for good after five consecutive failures. It
        /// also tracks GPU pid changes, peak dedicated, shared and adapter-shared MB, the last JSON
        /// snapshot and up to 24 history points.
        /// </summary>
        private Timer _gmTimer;
        private int _gmN, _gmFails, _gmPidChanges, _gmLastPid;
        private long _gmMaxD, _gmMaxS, _gmMaxAs;
        private bool _gmBusy;
        private string _gmJs, _gmErr;
        private readonly Stopwatch _gmClock = Stopwatch.StartNew();
        private readonly List<string> _gmHist = new List<string>();
        /// <summary>
        /// Debounced timer that refreshes GpuSys process ids 5 s after the most recent request.
        /// </summary>
        private Timer _gsTimer;
        private string _netJs;
        private bool _netBusy;
        /// <summary>
        /// True while the controller is hidden because the window is minimized.
        /// </summary>
        private bool _minHidden;
        private bool _noSleep;
        /// <summary>
        /// Returns the previous execution state. A result of 0 means the call failed, which
        /// SyncNoSleep logs.
        /// </summary>
        [DllImport("kernel32.dll")]
        static extern uint SetThreadExecutionState(uint esFlags);
        /// <summary>
        /// Watchdog loop period, page ping period, and a limit of three recovery sequences within
        /// 30 minutes.
        /// </summary>
        const int WdLoopMs = 5000, WdPingMs = 15000;
        const int WdMaxActions = 3;
        private static readonly TimeSpan WdActionWindow = TimeSpan.FromMinutes(30);
        private Thread _wdThread;
        private volatile bool _wdStop;
        private readonly Stopwatch _wdClock = Stopwatch.StartNew();
        /// <summary>
        /// Last UI tick, page answer and browser answer, in _wdClock milliseconds. They are written
        /// with Interlocked because the watchdog thread reads them.
        /// </summary>
        private long _wdLastUi, _wdLastPong, _wdLastBrowser;
        /// <summary>
        /// Wall-clock copies of the UI tick and page answer, stored in the session stamp by WdLoop.
        /// </summary>
        private long _wdLastUiWall, _wdLastPongWall;
        /// <summary>
        /// When the last page and browser pings were sent. WdUiTick, running on the UI thread, uses
        /// them to space the pings.
        /// </summary>
        private long _wdPingAt, _wdBrowserPingAt;
        /// <summary>
        /// _wdArmed turns on after the first page answer from the game host and enables WdCheck.
        /// _wdExtOk turns on once extended process info succeeds, so browser staleness starts to
        /// count. _wdUiPosted stops WdLoop from queuing another WdUiTick before the last one runs.
        /// </summary>
        private volatile bool _wdArmed, _wdExtOk, _wdUiPosted;
        /// <summary>
        /// Process ids the watchdog may kill. The render and GPU pids are learned by WdPingBrowser
        /// and reset by WdAttach.
        /// </summary>
        private volatile int _wdRenderPid, _wdGpuPid, _wdBrowserPid;
        /// <summary>
        /// JSON object of sessionStorage marks last read from the page. It is carried into a
        /// recreated page or a relaunched process.
        /// </summary>
        private volatile string _wdMarks;
        /// <summary>
        /// Marks to inject once into the next created page, consumed by WdRestoreMarks.
        /// </summary>
        private string _wdRestore;
        private int _wdUnresponsive;
        /// <summary>
        /// Returns the hostname and up to four sessionStorage keys whose values are shorter than
        /// 2000 characters. WdPingPage parses the JSON text that ExecuteScriptAsync gives back.
        /// </summary>
        const string WdPingJs =
            "(function(){var m={};try{['ro-resume-mark','ro-resume-mark-2','ro-dual-mark','ro-dual-hold']" +
            ".forEach(function(k){var v=sessionStorage.getItem(k);if(v&&v.length<2000)m[k]=v})}catch(e){}" +
            "return {h:location.hostname,m:m}})()";
        /// <summary>
        /// Current recovery stage, from 0 (none) to 5, as executed by WdAct. Recovery is detected
        /// by comparing the last page answer with the stage start time.
        /// </summary>
        private int _wdStage;
        private long _wdStageAt;
        /// <summary>
        /// _wdLastPong value when the current silence began, used to report the total silent
        /// seconds.
        /// </summary>
        private long _wdSilentFrom;
        /// <summary>
        /// Keep-alive time noted during a stage by WdArmedKeep. WdCheck measures time in a stage
        /// from the later of this and _wdStageAt.
        /// </summary>
        private long _wdStageNote;
        private bool _wdGaveUp;
        private int _wdRetries;
        private string _wdRelaunchInfo;
        /// <summary>
        /// Path of stages taken in this recovery, for example "1&gt;2&gt;3", sent in reports.
        /// </summary>
        private string _wdSteps = "";
        private readonly List<DateTime> _wdActions = new List<DateTime>();
        /// <summary>
        /// Last time an exe-stall report was sent, or -1 if none has been sent. Reports are limited
        /// to one per hour.
        /// </summary>
        private long _wdStallReportAt = -1;

        /// <summary>
        /// Restores the saved window placement. A saved fullscreen state is applied on Shown,
        /// because SetFullscreen reads the monitor from the window handle.
        /// </summary>
        public GameForm(LaunchOptions opt)
        {
            _opt = opt;
            Text = "Play SynoRel";
            BackColor = Color.Black;
            StartPosition = FormStartPosition.Manual;
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            bool full;
            WindowSettings.Apply(this, out full);
            if (full) Shown += delegate { SetFullscreen(true); };
        }

        /// <summary>
        /// Runs the startup sequence in order: update check, pinned runtime preparation, session
        /// start, then web view creation. Each failure path either relaunches the process or shows
        /// a dialog and closes the form.
        /// </summary>
        protected override async void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            Updater.CleanupOld();
            WdTakeResumeFile();
            // Starts the pinned-runtime refresh before the update check so the two overlap. It is
            // awaited only if no restart for an update happened.
            Task<bool> wvRefresh = _opt.WvUrl != null ? WvPin.RefreshAsync(_opt.WvUrl, 2500) : null;
            // True means a restarted process has already been launched and this form is closing.
            if (await UpdateBeforeGame()) return;
            try
            {
                if (wvRefresh != null)
                {
                    await wvRefresh;
                    await WvBeforeGame();
                }
            }
            catch (Exception ex)
            {
                // Any failure while preparing the pinned runtime is only logged. The game still
                // starts with whatever runtime InitWebView picks.
                StartLog("WebView2 ที่ล็อกรุ่น: เตรียมก่อนเข้าเกมล้ม " + ex.GetType().Name + " " + ex.Message + " ⇒ เข้าเกมตามปกติ");
                HideStatus();
            }
            // The form may have been closed during the awaits above.
            if (IsDisposed) return;
            WdSession.Begin(_opt.Url);
            WdSendRelaunchReport();
            Guard.Ensure();
            try
            {
                await InitWebView();
            }
            catch (Exception ex) when ((ex.HResult == unchecked((int)0x8007139F) || ex is WvPinHangException) && _opt.WvRetry < 3 && RelaunchForRetry(ex))
            {
                Close();
            }
            catch (WebView2RuntimeNotFoundException)
            {
                ShowStartFailure("เครื่องนี้ยังไม่มี Microsoft Edge WebView2 Runtime ที่ SynoRel ต้องใช้\n\nกด \"ติดตั้ง WebView2\" เพื่อเปิดหน้าดาวน์โหลดของ Microsoft\nติดตั้งเสร็จแล้วเปิด SynoRel ใหม่อีกครั้ง", true);
                Close();
            }
            catch (Exception ex)
            {
                StartLog("fail 0x" + ex.HResult.ToString("X8") + " " + ex.GetType().Name + ": " + ex.Message);
                ShowStartFailure("เปิดเกมไม่สำเร็จ\n\n" + ex.Message, false);
                Close();
            }
        }

        /// <summary>
        /// Older than Windows 10, or forced by the AsOldWindows option for testing this path.
        /// </summary>
        private bool OldWindows { get { return _opt.AsOldWindows || Environment.OSVersion.Version.Major < 10; } }

        private void ShowStartFailure(string message, bool offerInstall)
        {
            // Appends advice that depends on the Windows version before the dialog is built.
            if (OldWindows)
                message += "\n\nเครื่องนี้เป็น Windows 7 / 8 — Microsoft ให้ WebView2 ได้ถึงรุ่น 109 เท่านั้น\n(รุ่นเก่าที่ไม่อัปเดตแล้ว) ยังเล่นได้ แต่แนะนำ Windows 10 / 11\nถ้าติดตั้งแล้วยังเปิดไม่ได้ ให้กด \"เล่นผ่านเบราว์เซอร์\" แทน";
            else
                message += "\n\nหรือกด \"เล่นผ่านเบราว์เซอร์\" เพื่อเล่นใน Chrome / Edge ได้ทันที";
            // Scale factor for the dialog's pixel sizes. At 144 DPI it is 1.5, so the 14 px
            // padding becomes 21 px.
            float scale = DeviceDpi / 96f;
            using (var f = new Form
            {
                Text = "Play SynoRel", Font = SystemFonts.MessageBoxFont, FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterScreen, MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false,
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink
            })
            {
                Icon icon = offerInstall ? SystemIcons.Information : SystemIcons.Error;
                var table = new TableLayoutPanel { AutoSize = true, ColumnCount = 2, RowCount = 2, Padding = new Padding((int)(14 * scale)) };
                table.Controls.Add(new PictureBox { Image = icon.ToBitmap(), SizeMode = PictureBoxSizeMode.AutoSize, Margin = new Padding(0, 0, (int)(12 * scale), 0) }, 0, 0);
                table.Controls.Add(new Label { Text = message, AutoSize = true, MaximumSize = new Size((int)(540 * scale), 0) }, 1, 0);
                var buttons = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Anchor = AnchorStyles.Right, Margin = new Padding(0, (int)(16 * scale), 0, 0) };
                Button AddButton(string text, DialogResult result)
                {
                    var b = new Button
                    {
                        Text = text, DialogResult = result, AutoSize = true, MinimumSize = new Size((int)(88 * scale), 0),
                        Padding = new Padding((int)(6 * scale), (int)(2 * scale), (int)(6 * scale), (int)(2 * scale))
                    };
                    buttons.Controls.Add(b);
                    return b;
                }
                // The buttons flow right to left, so Close ends up rightmost. Escape maps to
                // Close. Enter maps to the install button when one is offered, otherwise to the
                // browser button.
                f.CancelButton = AddButton("ปิด", DialogResult.Cancel);
                Button browser = AddButton("เล่นผ่านเบราว์เซอร์", DialogResult.No);
                f.AcceptButton = offerInstall ? AddButton("ติดตั้ง WebView2", DialogResult.Yes) : browser;
                table.Controls.Add(buttons, 0, 1);
                table.SetColumnSpan(buttons, 2);
                f.Controls.Add(table);
                f.Shown += delegate { ((Control)f.AcceptButton).Focus(); };
                // Yes opens the WebView2 download page and No opens the game URL in the default
                // browser. Close does nothing further; the caller closes the form.
                DialogResult r = f.ShowDialog(this);
                if (r == DialogResult.Yes) { OpenExternal("https://go.microsoft.com/fwlink/p/?LinkId=2124703"); return; }
                if (r == DialogResult.No) OpenExternal(_opt.Url.AbsoluteUri);
            }
        }

        /// <summary>
        /// Picks the browser flags, the runtime folder and the pinned plan, creates the controller,
        /// configures it, and navigates to the game. RecreateWebView calls it again to replace the
        /// controller.
        /// </summary>
        private async Task InitWebView()
        {
            Loader.Prepare();
            string udf = Path.Combine(Program.DataDir, "WebView2");
            // The WMI query runs on a pool thread so the UI stays responsive while it runs.
            string running = await Task.Run(delegate { return RunningBrowserCmd(udf); });
            bool blind = _wmiBlind;
            // Test option that pretends WMI could see nothing.
            if (_opt.TestNoWmi) { running = null; blind = true; }
            bool want = GpuMode.WantOn12;
            // A new environment on the same user data folder joins the running browser, so the
            // flags are copied from its command line rather than taken from gpu.ini.
            if (running != null)
            {
                _gpuArgsOn = running.IndexOf(GpuArgs[0], StringComparison.Ordinal) >= 0;
                _on12 = running.IndexOf(AngleOn12, StringComparison.Ordinal) >= 0;
                if (!_gpuArgsOn) StartLog("browser process เดิมไม่มี GpuArgs ⇒ ใช้ตัวเลือกชุดเก่า");
                if (_on12 != want)
                    StartLog("gpu.ini ขอ on12=" + (want ? 1 : 0) + " แต่ browser process ที่เปิดอยู่ใช้ " + (_on12 ? 1 : 0) + " ⇒ ตามตัวที่เปิดอยู่");
            }
            else
            {
                // With no running browser the flags come from gpu.ini. When WMI failed, so an
                // existing browser may have gone unseen, each retry tries another combination.
                // Retry 1 flips on12 (want = true gives on12 = false), and retry 2 drops both
                // GpuArgs and on12.
                _gpuArgsOn = true;
                _on12 = want;
                if (blind && _opt.WvRetry == 1) _on12 = !want;
                else if (blind && _opt.WvRetry == 2) { _gpuArgsOn = false; _on12 = false; }
                if (blind && _opt.WvRetry > 0)
                    StartLog("เปิดใหม่รอบ " + _opt.WvRetry + " (มองไม่เห็น browser process เดิม) ⇒ ลอง GpuArgs=" + (_gpuArgsOn ? 1 : 0) + " on12=" + (_on12 ? 1 : 0));
            }
            WvPin.Plan plan = WvPin.Decide(running, _opt);
            _wvFolder = plan.Folder;
            _wvPinVer = plan.Pinned ? plan.Tag : null;
            try
            {
                // The on12 fallback is allowed only when no pinned runtime is used, so a pinned
                // failure is handled by the catch below instead.
                Task<CoreWebView2Controller> create = CreateControllerOn12Safe(udf, running, _wvFolder, !plan.Pinned);
                // A pinned runtime starting a new browser gets a creation time limit of 60 s, or 5
                // s in the hang test.
                if (plan.Pinned && running == null)
                {
                    int limitMs = _opt.TestWvHang ? 5000 : 60000;
                    // The hang test swaps in a task that never completes to force the timeout
                    // path. It still observes the real task's exception so the exception is not
                    // left unobserved.
                    if (_opt.TestWvHang)
                    {
                        create.ContinueWith(delegate(Task<CoreWebView2Controller> t) { _ = t.Exception; });
                        create = new TaskCompletionSource<CoreWebView2Controller>().Task;
                    }
                    // On timeout it marks the tag bad, kills the stuck pinned browsers and throws
                    // WvPinHangException. OnLoad turns that exception into a relaunch.
                    if (await Task.WhenAny(create, Task.Delay(limitMs)) != create)
                    {
                        StartLog("WebView2 ที่ล็อกรุ่น " + plan.Tag + " ไม่ตอบใน " + (limitMs / 1000) + " วิ ⇒ พักตัวนี้ ปิด browser ที่ค้าง แล้วเปิดใหม่ด้วยของ Windows");
                        WvPin.NoteBad(plan.Tag, "ไม่ตอบใน " + (limitMs / 1000) + " วิ");
                        create.ContinueWith(delegate(Task<CoreWebView2Controller> t) { _ = t.Exception; });
                        WvPin.KillPinnedBrowsers();
                        throw new WvPinHangException();
                    }
                }
                _ctl = await create;
            }
            catch (Exception ex) when (plan.Pinned && running == null && !(ex is WvPinHangException) && ex.HResult != unchecked((int)0x8007139F))
            {
                StartLog("WebView2 ที่ล็อกรุ่น " + plan.Tag + " เปิดไม่ขึ้น 0x" + ex.HResult.ToString("X8") + " " + ex.GetType().Name + ": " + ex.Message + " ⇒ ใช้ของ Windows");
                WvPin.NoteBad(plan.Tag, "create 0x" + ex.HResult.ToString("X8"));
                CoreWebView2Controller old = _ctl;
                _ctl = null;
                try { if (old != null) old.Close(); } catch { }
                _wvFolder = _opt.WvSystemFolder;
                _wvPinVer = null;
                plan.Pinned = false;
                plan.Tag = "err";
                plan.Why = "ตัวที่ล็อกรุ่นเปิดไม่ขึ้น";
                // plan is updated above so the tag "err" and its reason reach the log and the user
                // agent.
                _ctl = await CreateControllerOn12Safe(udf, running, _wvFolder, true);
            }
            // Bounds are set before SyncMinimized. _minHidden is reset so visibility is applied
            // afresh to the new controller.
            _ctl.DefaultBackgroundColor = Color.Black;
            _ctl.Bounds = ClientRectangle;
            _minHidden = false;
            SyncMinimized();
            _web = _ctl.CoreWebView2;
            CoreWebView2Settings s = _web.Settings;
            s.AreBrowserAcceleratorKeysEnabled = false;
            s.AreDefaultContextMenusEnabled = false;
            // DevTools is enabled only when a remote debugging port was requested.
            s.AreDevToolsEnabled = _opt.DebugPort > 0;
            s.IsZoomControlEnabled = false;
            s.IsPinchZoomEnabled = false;
            s.IsStatusBarEnabled = false;
            s.IsPasswordAutosaveEnabled = false;
            s.IsGeneralAutofillEnabled = false;
            string ua = s.UserAgent ?? "";
            string wvTag = plan.Tag;
            // The pinned runtime may not be what actually loaded. If the user agent lacks
            // "Edg/<major>.", for example "Edg/120." for a major version of 120, the tag becomes
            // "follow" and no pinned version is tracked.
            if (plan.Pinned && ua.IndexOf("Edg/" + WvPin.Major(plan.Tag) + ".", StringComparison.Ordinal) < 0)
            {
                wvTag = "follow";
                _wvPinVer = null;
            }
            _wvTag = wvTag;
            string wvActual = null;
            try { wvActual = _web.Environment.BrowserVersionString; } catch { }
            StartLog("WebView2 " + (wvActual ?? "?") + (_wvPinVer != null ? " (ล็อกรุ่น)" : "") + " · " + plan.Why +
                (plan.SysVer != null ? " · ของ Windows " + plan.SysVer : "") + (wvTag != null ? " · tag " + wvTag : ""));
            // The user agent suffix tells the page the app version and which pin tag is in use.
            s.UserAgent = ua + " SynoRelWin/" + Program.Version + (wvTag != null ? " WVPin/" + wvTag : "");
            _ctl.AcceleratorKeyPressed += OnAcceleratorKey;
            _web.NavigationStarting += OnNavigationStarting;
            _web.NewWindowRequested += OnNewWindow;
            // A page-initiated window.close closes the whole form.
            _web.WindowCloseRequested += delegate { Close(); };
            // Page fullscreen requests drive the form's own borderless fullscreen.
            _web.ContainsFullScreenElementChanged += delegate { SetFullscreen(_web.ContainsFullScreenElement); };
            _web.ProcessFailed += OnProcessFailed;
            // Stores 'full' as the page's screen size only when no value exists yet, so a choice
            // the player has saved is not overwritten.
            await _web.AddScriptToExecuteOnDocumentCreatedAsync(
                "try{if(window.top===window&&!localStorage.getItem('synorel.screensize'))localStorage.setItem('synorel.screensize','full')}catch(e){}");
            // Injected into the top window of every document. Version strings pass through JsStr
            // so quotes and line breaks cannot break the literal.
            await _web.AddScriptToExecuteOnDocumentCreatedAsync(
                "if(window.top===window)window.SynoRelWin={version:'" + Program.Version +
                "',windowSize:true,autoUpdate:true,powerSaveMemory:true,gpuArgs:" + (_gpuArgsOn ? "true" : "false") +
                ",angle:'" + (_on12 ? "on12" : "d3d11") + "',wv:'" + JsStr(wvActual) + "',wvPin:'" + JsStr(wvTag) + "'};");
            if (_manualUpdate != null)
                await _web.AddScriptToExecuteOnDocumentCreatedAsync(ManualUpdateScript(_manualUpdate));
            _web.WebMessageReceived += OnWebMessage;
            // A new document loses the pushed values, so every completed navigation pushes them
            // again. The WebGL probe runs after the first successful navigation only.
            _web.NavigationCompleted += delegate(object o, CoreWebView2NavigationCompletedEventArgs e)
            {
                PushGpuFails();
                PushGpuMem();
                if (e.IsSuccess && !_probed)
                {
                    _probed = true;
                    ProbeWebGl();
                }
            };
            // Registered before Navigate so the restore script applies to the very first document.
            await WdRestoreMarks();
            _web.Navigate(_opt.Url.AbsoluteUri);
            // Attached after Navigate so the watchdog learns this controller's browser pid and
            // resets its clocks.
            WdAttach();
            if (!_opt.NoActivate) _ctl.MoveFocus(CoreWebView2MoveFocusReason.Programmatic);
            StartGpuMem();
            if (_opt.WvUrl != null) WvPin.StartBackground(_opt);
            // Runs a background update that was deferred because the pre-game fetch threw.
            if (_updateLater)
            {
                _updateLater = false;
                UpdateInBackground();
            }
        }

        /// <summary>
        /// Returns true only when an update was applied and a restarted process was launched. A
        /// fetch that throws defers to a background update, and a null result means no update is
        /// available.
        /// </summary>
        private async Task<bool> UpdateBeforeGame()
        {
            if (_opt.UpdateUrl == null || _opt.JustUpdated) return false;
            Updater.Info info;
            try { info = await Updater.FetchAsync(_opt.UpdateUrl, 2500); }
            catch { _updateLater = true; return false; }
            if (info == null) return false;
            ShowStatus("กำลังอัปเดต SynoRel Web เป็นเวอร์ชัน " + info.VersionText + " …");
            Updater.Result result;
            try { result = await Updater.ApplyAsync(info, 30000); }
            catch { result = Updater.Result.Failed; }
            // Manual means the update cannot be applied here, so it is advertised to the page by
            // InitWebView instead.
            if (result == Updater.Result.Updated) { RestartUpdated(); return true; }
            if (result == Updater.Result.Manual) _manualUpdate = info;
            HideStatus();
            return false;
        }

        /// <summary>
        /// Uses longer time limits than the pre-game path. Every failure is swallowed, since the
        /// game is already running.
        /// </summary>
        private async Task UpdateInBackground()
        {
            try
            {
                Updater.Info info = await Updater.FetchAsync(_opt.UpdateUrl, 20000);
                if (info == null) return;
                // Registers the notice for future documents and also runs it in the current one,
                // so the page sees it without a reload.
                if (await Updater.ApplyAsync(info, 120000) == Updater.Result.Manual && _web != null)
                {
                    _manualUpdate = info;
                    string js = ManualUpdateScript(info);
                    await _web.AddScriptToExecuteOnDocumentCreatedAsync(js);
                    await _web.ExecuteScriptAsync(js);
                }
            }
            catch { }
        }

        /// <summary>
        /// Builds the script that publishes SynoRelWin.update and fires 'synorel-win-update'. Only
        /// backslash and single quote are escaped, since the values sit inside single-quoted
        /// literals.
        /// </summary>
        private static string ManualUpdateScript(Updater.Info info)
        {
            string Js(string s) { return s.Replace("\\", "\\\\").Replace("'", "\\'"); }
            return "if(window.top===window&&window.SynoRelWin){window.SynoRelWin.update={version:'" + Js(info.VersionText) +
                "',url:'" + Js(info.Url.AbsoluteUri) + "'};try{window.dispatchEvent(new Event('synorel-win-update'))}catch(e){}}";
        }

        private void RestartUpdated()
        {
            // Each argument is requoted with its inner quotes removed and its trailing backslashes
            // doubled (so they do not escape the closing quote), and --updated is appended
            // once so the restarted process skips updating. Example: [a b, --updated] becomes "a
            // b" --updated.
            IEnumerable<string> args = (_opt.Args ?? new string[0])
                .Where(a => !string.Equals(a, "--updated", StringComparison.OrdinalIgnoreCase))
                .Select(a => "\"" + Regex.Replace(a.Replace("\"", ""), @"\\+\z", "$0$0") + "\"")
                .Concat(new[] { "--updated" });
            // If the new process cannot start, the player is asked to reopen the program. The form
            // closes either way.
            try { Process.Start(new ProcessStartInfo(Application.ExecutablePath, string.Join(" ", args)) { UseShellExecute = false }); }
            catch
            {
                MessageBox.Show(this, "อัปเดต SynoRel Web เรียบร้อย กรุณาเปิดโปรแกรมใหม่อีกครั้ง", "Play SynoRel", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            Close();
        }

        /// <summary>
        /// Covers the client area with a black label that is created on first use. Refresh paints
        /// it at once so the text shows before the caller's next await.
        /// </summary>
        private void ShowStatus(string text)
        {
            if (_status == null)
            {
                _status = new Label
                {
                    Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.Gainsboro,
                    BackColor = Color.Black, Font = new Font("Tahoma", 12f)
                };
                Controls.Add(_status);
            }
            _status.Text = text;
            _status.Refresh();
        }

        /// <summary>
        /// Removes and disposes the overlay. Calling it when no overlay exists does nothing.
        /// </summary>
        private void HideStatus()
        {
            if (_status == null) return;
            Controls.Remove(_status);
            _status.Dispose();
            _status = null;
        }

        /// <summary>
        /// Same host, ignoring case, and same port as the game URL. The scheme is not compared.
        /// </summary>
        private bool IsGameHost(Uri u)
        {
            return u != null && string.Equals(u.Host, _opt.Url.Host, StringComparison.OrdinalIgnoreCase) && u.Port == _opt.Url.Port;
        }

        /// <summary>
        /// Cancels back and forward navigation. URIs that do not parse pass through untouched.
        /// about, data and blob URLs and the game host load in place and reset the memory target to
        /// Normal. Any other URL is cancelled and handed to the default browser.
        /// </summary>
        private void OnNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            if (e.NavigationKind == CoreWebView2NavigationKind.BackOrForward) { e.Cancel = true; return; }
            Uri u;
            if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out u)) return;
            if (u.Scheme == "about" || u.Scheme == "data" || u.Scheme == "blob" || IsGameHost(u))
            {
                SetMemoryTarget(false);
                return;
            }
            e.Cancel = true;
            OpenExternal(e.Uri);
        }

        /// <summary>
        /// No popup windows are created. Each request goes to OpenExternal, which drops anything
        /// that is not http or https.
        /// </summary>
        private void OnNewWindow(object sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            e.Handled = true;
            OpenExternal(e.Uri);
        }

        /// <summary>
        /// SystemKeyDown and SystemKeyUp mean Alt is held. Handled keys are marked Handled on both
        /// down and up so the page never sees them. WasKeyDown == 0 ignores autorepeat. BeginInvoke
        /// runs the action after the event returns.
        /// </summary>
        private void OnAcceleratorKey(object sender, CoreWebView2AcceleratorKeyPressedEventArgs e)
        {
            bool down = e.KeyEventKind == CoreWebView2KeyEventKind.KeyDown || e.KeyEventKind == CoreWebView2KeyEventKind.SystemKeyDown;
            bool alt = e.KeyEventKind == CoreWebView2KeyEventKind.SystemKeyDown || e.KeyEventKind == CoreWebView2KeyEventKind.SystemKeyUp;
            int key = (int)e.VirtualKey;
            bool toggle = (key == VK_RETURN && alt) || (key == VK_F11 && !alt);
            // Ctrl+Shift+F12 opens the GPU mode dialog.
            if (key == VK_F12 && !alt && (ModifierKeys & (Keys.Shift | Keys.Control)) == (Keys.Shift | Keys.Control))
            {
                e.Handled = true;
                if (down && e.PhysicalKeyStatus.WasKeyDown == 0) BeginInvoke(new Action(AskGpuMode));
                return;
            }
            // Alt+Enter or F11 toggles fullscreen. Ctrl+F5 reloads through the DevTools protocol
            // with ignoreCache set.
            if (toggle || (key == VK_F5 && (ModifierKeys & Keys.Control) != 0))
            {
                e.Handled = true;
                if (!down || e.PhysicalKeyStatus.WasKeyDown != 0) return;
                if (toggle)
                {
                    BeginInvoke(new Action(delegate { SetFullscreen(!_fullscreen); }));
                    return;
                }
                _web.CallDevToolsProtocolMethodAsync("Page.reload", "{\"ignoreCache\":true}");
            }
        }

        /// <summary>
        /// Messages from any other host are ignored. TryGetWebMessageAsString throws
        /// ArgumentException for non-string messages, which are dropped.
        /// </summary>
        private void OnWebMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            Uri src;
            if (!Uri.TryCreate(e.Source, UriKind.Absolute, out src) || !IsGameHost(src)) return;
            string msg;
            try { msg = e.TryGetWebMessageAsString(); }
            catch (ArgumentException) { return; }
            if (msg == "synorel-win:max")
            {
                BeginInvoke(new Action(delegate { if (!_fullscreen) WindowState = FormWindowState.Maximized; }));
                return;
            }
            // Power save switches GpuSys mode on the calling thread and the WebView2 memory target
            // on the UI thread.
            if (msg == "synorel-win:powersave:on" || msg == "synorel-win:powersave:off")
            {
                bool low = msg.EndsWith(":on", StringComparison.Ordinal);
                GpuSys.SetPowerSave(low);
                BeginInvoke(new Action(delegate { SetMemoryTarget(low); }));
                return;
            }
            const string sizePrefix = "synorel-win:size:";
            if (msg == null || !msg.StartsWith(sizePrefix, StringComparison.Ordinal)) return;
            string[] parts = msg.Substring(sizePrefix.Length).Split('x');
            int w, h;
            // Example message "synorel-win:size:1280x720". NumberStyles.None rejects signs and
            // spaces. Sizes are in 96-DPI units.
            if (parts.Length == 2 &&
                int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out w) &&
                int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out h) &&
                w >= 640 && w <= 7680 && h >= 480 && h <= 4320)
                BeginInvoke(new Action(delegate { SetGameArea(w, h); }));
        }

        /// <summary>
        /// Sets the WebView2 memory usage target to Low or Normal. If the setter throws, the level
        /// is recorded as unsupported. The level is logged only when a debug port is set.
        /// </summary>
        private void SetMemoryTarget(bool low)
        {
            if (_web == null) return;
            string level;
            try
            {
                _web.MemoryUsageTargetLevel = low ? CoreWebView2MemoryUsageTargetLevel.Low : CoreWebView2MemoryUsageTargetLevel.Normal;
                level = _web.MemoryUsageTargetLevel.ToString();
            }
            catch (Exception ex) { level = "unsupported " + ex.GetType().Name; }
            if (_opt.DebugPort > 0)
            {
                try
                {
                    File.AppendAllText(Path.Combine(Program.DataDir, "memtarget.log"),
                        DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + " " + level + "\r\n");
                }
                catch { }
            }
        }

        /// <summary>
        /// Leaves fullscreen and maximized state first, because ClientSize and Location apply only
        /// to a normal window.
        /// </summary>
        private void SetGameArea(int w, int h)
        {
            if (_fullscreen) SetFullscreen(false);
            if (WindowState != FormWindowState.Normal) WindowState = FormWindowState.Normal;
            Rectangle work = Screen.FromHandle(Handle).WorkingArea;
            double scale = DeviceDpi / 96d;
            int frameW = Width - ClientSize.Width, frameH = Height - ClientSize.Height;
            // Example at 144 DPI: 1280x720 becomes 1920x1080 client pixels, each side capped so
            // the window with its frame fits the working area.
            ClientSize = new Size(Math.Min((int)Math.Round(w * scale), work.Width - frameW), Math.Min((int)Math.Round(h * scale), work.Height - frameH));
            // Centers the resized window in the working area.
            Location = new Point(work.X + (work.Width - Width) / 2, work.Y + (work.Height - Height) / 2);
        }

        protected override bool ShowWithoutActivation { get { return _opt != null && _opt.NoActivate; } }

        /// <summary>
        /// Falls back to D3D11 only on a first attempt that starts a new browser with on12
        /// requested, and not for a missing runtime or this HResult. The fallback is saved to
        /// gpu.ini so later launches start in D3D11.
        /// </summary>
        private async Task<CoreWebView2Controller> CreateControllerOn12Safe(string udf, string running, string folder, bool on12Fallback)
        {
            try
            {
                return await CreateController(udf, _gpuArgsOn, _on12, folder);
            }
            catch (Exception ex) when (on12Fallback && _on12 && running == null && _opt.WvRetry == 0 &&
                !(ex is WebView2RuntimeNotFoundException) && ex.HResult != unchecked((int)0x8007139F))
            {
                StartLog("เปิดด้วย D3D11on12 ไม่สำเร็จ 0x" + ex.HResult.ToString("X8") + " " + ex.Message + " ⇒ กลับโหมดเดิม");
                GpuMode.Set(false, "create-fail", "off", 0, 0);
                _on12 = false;
                return await CreateController(udf, _gpuArgsOn, false, folder);
            }
        }

        /// <summary>
        /// Waits for the shared pinned runtime to install before entering the game, up to
        /// WvWaitSec. It applies only when pinning is configured and no browser is running for this
        /// profile, unless WMI blindness is being tested.
        /// </summary>
        private async Task WvBeforeGame()
        {
            WvPin.Config cfg = WvPin.Load();
            if (cfg == null || cfg.Off || _opt.WvWaitSec <= 0) return;
            Loader.Prepare();
            string udf = Path.Combine(Program.DataDir, "WebView2");
            if (await Task.Run(delegate { return RunningBrowserCmd(udf); }) != null && !_opt.TestNoWmi) return;
            WvPin.Plan plan = WvPin.Decide(null, _opt);
            if (plan.Need == null) return;
            Stopwatch sw = Stopwatch.StartNew();
            ShowStatus("กำลังเตรียมตัวแสดงผลของเกม (ครั้งแรกครั้งเดียว) …");
            // Throttle is off while the player waits and back on afterwards, so a download that is
            // still running continues in the background.
            WvPin.Throttle = false;
            Task<bool> install = WvPin.InstallShared(plan.Need);
            long maxMs = _opt.WvWaitSec * 1000L;
            long firstHave = -1, firstAt = 0;
            string why = "เสร็จ";
            // Polls every 400 ms. The loop stops when the version is ready, the install finishes,
            // the time limit passes, or the download looks too slow.
            while (!install.IsCompleted)
            {
                await Task.WhenAny(install, Task.Delay(400));
                if (IsDisposed) return;
                if (WvPin.IsReady(plan.Need.Ver)) break;
                long have = WvPin.Progress(plan.Need);
                if (WvPin.Extracting)
                    ShowStatus("กำลังเตรียมตัวแสดงผลของเกม (ครั้งแรกครั้งเดียว) … กำลังติดตั้ง");
                else if (have > 0)
                    ShowStatus("กำลังเตรียมตัวแสดงผลของเกม (ครั้งแรกครั้งเดียว) … " + Math.Min(99L, have * 100 / Math.Max(1L, plan.Need.Size)) + "%");
                if (sw.ElapsedMilliseconds > maxMs)
                {
                    why = "เกิน " + _opt.WvWaitSec + " วิ";
                    break;
                }
                if (have > 0 && !WvPin.Extracting)
                {
                    // Download speed is measured from the first sample that has data, and only
                    // once 8 s have passed.
                    if (firstHave < 0)
                    {
                        firstHave = have;
                        firstAt = sw.ElapsedMilliseconds;
                        continue;
                    }
                    if (sw.ElapsedMilliseconds - firstAt < 8000) continue;
                    // Example: 1 MB at the first sample and 9 MB eight seconds later gives 1 MB/s.
                    // With 100 MB in total, about 91 s remain. If the elapsed time plus the
                    // remaining time plus a 15 s margin exceeds maxMs, waiting stops.
                    double bps = (have - firstHave) * 1000d / (sw.ElapsedMilliseconds - firstAt);
                    double leftMs = bps <= 0 ? double.MaxValue : (plan.Need.Size - have) * 1000d / bps;
                    if (!(sw.ElapsedMilliseconds + leftMs + 15000 > maxMs)) continue;
                    why = "เน็ตช้า (" + (long)(bps / 1024) + " KB/s) ไม่ทัน " + _opt.WvWaitSec + " วิ";
                    break;
                }
                // Gives up when no bytes have arrived after 15 s.
                if (have <= 0 && sw.ElapsedMilliseconds > 15000)
                {
                    why = "15 วิยังไม่ได้ข้อมูล";
                    break;
                }
            }
            WvPin.Throttle = true;
            // A broken loop leaves the install running, so ready also accepts a completed install
            // that reported success.
            bool ready = WvPin.IsReady(plan.Need.Ver) || (install.IsCompleted && !install.IsFaulted && install.Result);
            StartLog("WebView2 ที่ล็อกรุ่น " + plan.Need.Ver + ": รอก่อนเข้าเกม " + sw.ElapsedMilliseconds + " ms ⇒ " +
                (ready ? "พร้อมใช้รอบนี้เลย" : install.IsCompleted ? "ไม่สำเร็จ ใช้ของ Windows ไปก่อน" : why + " ⇒ เข้าเกมด้วยของ Windows โหลดต่อเบื้องหลัง"));
            HideStatus();
        }

        /// <summary>
        /// Starts a new instance with the retry number raised by one and returns whether the start
        /// succeeded. OnLoad's exception filter relies on this result.
        /// </summary>
        private bool RelaunchForRetry(Exception ex)
        {
            int next = _opt.WvRetry + 1;
            StartLog("fail 0x" + ex.HResult.ToString("X8") + " " + ex.Message + " ⇒ เปิดตัวเองใหม่รอบ " + next + "/3 (ไม่ขึ้นกล่อง)");
            // Drops earlier retry and update flags. The relaunch then carries --updated to skip
            // the update check, plus the new retry count.
            IEnumerable<string> args = (_opt.Args ?? new string[0])
                .Where(a => !a.StartsWith("--wv-retry=", StringComparison.OrdinalIgnoreCase) && !string.Equals(a, "--updated", StringComparison.OrdinalIgnoreCase))
                .Select(a => "\"" + Regex.Replace(a.Replace("\"", ""), @"\\+\z", "$0$0") + "\"")
                .Concat(new[] { "--updated", "--wv-retry=" + next });
            try
            {
                // Pauses 1.2 s on the UI thread before the new process starts.
                Thread.Sleep(1200);
                Process.Start(new ProcessStartInfo(Application.ExecutablePath, string.Join(" ", args)) { UseShellExecute = false });
                return true;
            }
            catch (Exception e)
            {
                StartLog("เปิดตัวเองใหม่ไม่ได้ " + e.GetType().Name + ": " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Builds the browser command line: autoplay and anti-throttling flags always, then
        /// GpuArgs, the on12 flag and the debug port as requested.
        /// </summary>
        private Task<CoreWebView2Controller> CreateController(string udf, bool gpuArgs, bool on12, string folder)
        {
            var args = new List<string>
            {
                "--autoplay-policy=no-user-gesture-required", "--disable-background-timer-throttling",
                "--disable-renderer-backgrounding", "--disable-backgrounding-occluded-windows"
            };
            if (gpuArgs) args.AddRange(GpuArgs);
            if (on12) args.Add(AngleOn12);
            if (_opt.DebugPort > 0) args.Add("--remote-debugging-port=" + _opt.DebugPort);
            return CreateControllerWith(udf, string.Join(" ", args), folder);
        }

        /// <summary>
        /// Creates an environment for the given runtime folder and user data folder, then a
        /// controller parented to this form's handle.
        /// </summary>
        private async Task<CoreWebView2Controller> CreateControllerWith(string udf, string args, string folder)
        {
            var options = new CoreWebView2EnvironmentOptions(args, null, null, false, null);
            CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(folder, udf, options);
            return await env.CreateCoreWebView2ControllerAsync(Handle);
        }

        /// <summary>
        /// Appends to a log shared with other instances. A named mutex serializes writers, but
        /// after 500 ms the write proceeds without it, and an abandoned mutex counts as owned.
        /// </summary>
        private static void AppendShared(string file, string text)
        {
            byte[] bytes = new UTF8Encoding(false).GetBytes(text);
            using (var mutex = new Mutex(false, "Local\\SynoRel-AppLog"))
            {
                bool owned = false;
                try
                {
                    try { owned = mutex.WaitOne(500); }
                    catch (AbandonedMutexException) { owned = true; }
                    // Retries IOException nine times with sleeps of 15, 25 … 95 ms, 495 ms in all.
                    // The tenth failure propagates to the caller.
                    for (int tries = 0; ; tries++)
                    {
                        try
                        {
                            using (var fs = new FileStream(file, FileMode.Append, FileAccess.Write, FileShare.Read | FileShare.Delete))
                                fs.Write(bytes, 0, bytes.Length);
                            return;
                        }
                        catch (IOException) when (tries < 9)
                        {
                            Thread.Sleep(15 + tries * 10);
                        }
                    }
                }
                finally { if (owned) mutex.ReleaseMutex(); }
            }
        }

        /// <summary>
        /// Start log with a time, pid and version on each line. Once the file exceeds 32 KB it is
        /// deleted and started again. All errors are swallowed.
        /// </summary>
        internal static void StartLog(string line)
        {
            try
            {
                string path = Path.Combine(Program.DataDir, "start.log");
                var fi = new FileInfo(path);
                if (fi.Exists && fi.Length > 32768) File.Delete(path);
                AppendShared(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) +
                    " pid=" + Process.GetCurrentProcess().Id + " v" + Program.Version + " " + line + "\r\n");
            }
            catch { }
        }

        /// <summary>
        /// Returns the command line of the browser process that serves this user data folder, or
        /// null. Sets _wmiBlind when WMI itself fails.
        /// </summary>
        private static string RunningBrowserCmd(string udf)
        {
            _wmiBlind = false;
            try
            {
                Stopwatch sw = Stopwatch.StartNew();
                string found = null;
                using (var searcher = new ManagementObjectSearcher("SELECT CommandLine FROM Win32_Process WHERE Name='msedgewebview2.exe'"))
                using (ManagementObjectCollection list = searcher.Get())
                {
                    foreach (ManagementBaseObject o in list)
                    {
                        string cmd = o["CommandLine"] as string;
                        o.Dispose();
                        // Child processes carry --type=, so the match is the main browser process
                        // whose command line contains the udf path, ignoring case.
                        if (cmd != null && cmd.IndexOf("--type=", StringComparison.Ordinal) < 0 && cmd.IndexOf(udf, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            found = cmd;
                            break;
                        }
                    }
                }
                if (sw.ElapsedMilliseconds > 1500) StartLog("ตรวจ browser process ช้า " + sw.ElapsedMilliseconds + " ms");
                return found;
            }
            catch (Exception ex)
            {
                StartLog("ตรวจ browser process ไม่ได้: " + ex.GetType().Name + " " + ex.Message);
                _wmiBlind = true;
                return null;
            }
        }

        /// <summary>
        /// Records one GPU process exit and starts recovery. Exits that GpuSys classes as
        /// self-resets are logged but only get a pid refresh and redraw nudges.
        /// </summary>
        private void NoteGpuFail(CoreWebView2ProcessFailedEventArgs e)
        {
            string reason = "?"; int code = 0;
            try { reason = e.Reason.ToString(); code = e.ExitCode; } catch { }
            long at = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            bool selfReset = GpuSys.IsSelfReset();
            if (selfReset) reason = "SelfReset";
            else _gpuFailCount++;
            _gpuFails.Add("[" + at + ",\"" + reason + "\"," + code + "]");
            if (_gpuFails.Count > 5) _gpuFails.RemoveAt(0);
            try
            {
                string path = Path.Combine(Program.DataDir, "gpu-fail.log");
                var fi = new FileInfo(path);
                // Once the log passes 64 KB it is copied to .old, overwriting any earlier copy,
                // and restarted.
                if (fi.Exists && fi.Length > 65536)
                {
                    File.Copy(path, path + ".old", true);
                    File.Delete(path);
                }
                AppendShared(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) +
                    " pid=" + Process.GetCurrentProcess().Id + " v" + Program.Version + " args=" + (_gpuArgsOn ? 1 : 0) +
                    " reason=" + reason + " exit=" + code + " angle=" + (_on12 ? "on12" : "d3d11") + "\r\n");
            }
            catch { }
            PushGpuFails();
            if (selfReset)
            {
                GpuSysRefreshSoon();
                ScheduleRedrawNudge();
                return;
            }
            GpuSys.OnGpuFail(reason, code, _gpuFailCount, _on12 ? "on12" : "d3d11", WdSend);
            GpuSysRefreshSoon();
            ScheduleRedrawNudge();
            ScheduleGpuReload();
            // Schedules one GpuAutoCheck 15 s after the first crash. Further crashes before it
            // fires do not restart the timer.
            if (_gaTimer == null)
            {
                _gaTimer = new Timer { Interval = WdPingMs };
                _gaTimer.Tick += delegate
                {
                    _gaTimer.Stop();
                    _gaTimer.Dispose();
                    _gaTimer = null;
                    GpuAutoCheck("crash");
                };
                _gaTimer.Start();
            }
        }

        /// <summary>
        /// Restarts the nudge sequence from its first step on every failure, so a crash during a
        /// sequence pushes it back.
        /// </summary>
        private void ScheduleRedrawNudge()
        {
            if (_nudgeTimer == null) { _nudgeTimer = new Timer(); _nudgeTimer.Tick += delegate { _nudgeTimer.Stop(); RedrawNudge(); }; }
            _nudgeTimer.Stop();
            _nudgeStep = 0;
            _nudgeTimer.Interval = RedrawNudgeAtMs[0];
            _nudgeTimer.Start();
        }

        /// <summary>
        /// Forces a full repaint by shrinking the controller by one pixel for 250 ms and then
        /// restoring its size.
        /// </summary>
        private async Task RedrawNudge()
        {
            int n = _nudgeStep++;
            // Schedules the next step first. Step 0 fires at 5000 ms and sets the next interval to
            // 20000 - 5000 = 15000 ms, which lands at 20 s after the failure.
            if (_nudgeStep < RedrawNudgeAtMs.Length)
            {
                _nudgeTimer.Interval = RedrawNudgeAtMs[_nudgeStep] - RedrawNudgeAtMs[n];
                _nudgeTimer.Start();
            }
            string tag = (n + 1) + "/" + RedrawNudgeAtMs.Length;
            CoreWebView2Controller ctl = _ctl;
            if (ctl == null || _recreating || IsDisposed) { StartLog("GPU กลับแล้ว ⇒ ข้ามการสะกิดวาดใหม่ " + tag + " (กำลังเปิดหน้าเกมใหม่)"); return; }
            if (WindowState == FormWindowState.Minimized || _minHidden) { StartLog("GPU กลับแล้ว ⇒ ข้ามการสะกิดวาดใหม่ " + tag + " (หน้าต่างพับอยู่)"); return; }
            Rectangle r = ClientRectangle;
            if (r.Width < 2 || r.Height < 2) return;
            try
            {
                ctl.Bounds = new Rectangle(r.X, r.Y, r.Width, r.Height - 1);
                await Task.Delay(250);
                // The controller may have been replaced or the form closed during the delay.
                if (ctl != _ctl || IsDisposed) return;
                if (WindowState != FormWindowState.Minimized) ctl.Bounds = ClientRectangle;
                _nudgeCount++;
                StartLog("GPU กลับแล้ว ⇒ สะกิดวาดภาพใหม่ทั้งบาน " + tag + " " + r.Width + "x" + r.Height + " (ครั้งที่ " + _nudgeCount + ")");
            }
            catch (Exception ex)
            {
                StartLog("สะกิดวาดภาพใหม่ไม่สำเร็จ " + tag + " " + ex.GetType().Name + ": " + ex.Message);
                try { if (ctl == _ctl && WindowState != FormWindowState.Minimized) ctl.Bounds = ClientRectangle; } catch { }
            }
        }

        /// <summary>
        /// Plans a page reload after a GPU crash, only for the GPU vendor IsIntelGpu detects and
        /// within the reload budget. Instances are staggered by WindowRank.
        /// </summary>
        private void ScheduleGpuReload()
        {
            if (!IsIntelGpu()) return;
            DateTime now = DateTime.Now;
            _gpuReloads.RemoveAll(delegate(DateTime t) { return (now - t) > GpuReloadWindow; });
            if (_gpuReloads.Count >= GpuReloadMax)
            {
                StartLog("GPU ล่ม (Intel) ⇒ ไม่โหลดหน้าเกมใหม่ (โหลดไปแล้ว " + _gpuReloads.Count + " ครั้งใน 10 นาที) ใช้การกู้ภาพในเกมแทน");
                return;
            }
            int rank = WindowRank();
            int ms = GpuReloadFirstMs + rank * GpuReloadStepMs;
            if (_grTimer == null) { _grTimer = new Timer(); _grTimer.Tick += delegate { _grTimer.Stop(); GpuReload("timer"); }; }
            _grTimer.Stop();
            _grTimer.Interval = ms;
            _grTimer.Start();
            StartLog("GPU ล่ม (Intel) ⇒ จะโหลดหน้าเกมใหม่ใน " + ms + " ms (ลำดับหน้าต่าง " + rank + ")");
        }

        /// <summary>
        /// Counts instances of the same executable started earlier than this one, breaking ties by
        /// lower pid, capped at 9. Processes whose start time cannot be read are skipped. Any other
        /// failure gives 0.
        /// </summary>
        private static int WindowRank()
        {
            try
            {
                using (var me = Process.GetCurrentProcess())
                {
                    DateTime t0 = me.StartTime;
                    int ahead = 0;
                    Process[] others = Process.GetProcessesByName(me.ProcessName);
                    for (int i = 0; i < others.Length; i++)
                    {
                        Process p = others[i];
                        try
                        {
                            if (p.Id == me.Id) continue;
                            if (p.StartTime < t0 || (p.StartTime == t0 && p.Id < me.Id)) ahead++;
                        }
                        catch { }
                        finally { p.Dispose(); }
                    }
                    return Math.Min(ahead, 9);
                }
            }
            catch { return 0; }
        }

        /// <summary>
        /// Reloads the page after a GPU crash. While minimized it only sets _grPending for
        /// SyncMinimized.
        /// </summary>
        private async Task GpuReload(string why)
        {
            CoreWebView2 web = _web;
            if (web == null || _recreating || IsDisposed)
            {
                StartLog("GPU ล่ม ⇒ ข้ามการโหลดหน้าเกมใหม่ (กำลังเปิดหน้าเกมใหม่อยู่แล้ว)");
                return;
            }
            if (WindowState == FormWindowState.Minimized || _minHidden)
            {
                if (!_grPending) StartLog("GPU ล่ม ⇒ หน้าต่างพับอยู่ จะโหลดหน้าเกมใหม่ตอนกาง");
                _grPending = true;
                return;
            }
            _grPending = false;
            DateTime now = DateTime.Now;
            // Pruned and checked again because time has passed since scheduling.
            _gpuReloads.RemoveAll(delegate(DateTime t) { return (now - t) > GpuReloadWindow; });
            if (_gpuReloads.Count >= GpuReloadMax)
            {
                StartLog("GPU ล่ม ⇒ ไม่โหลดหน้าเกมใหม่ (" + why + " · โหลดไปแล้ว " + _gpuReloads.Count + " ครั้งใน 10 นาที)");
                return;
            }
            _gpuReloads.Add(now);
            // Pending redraw nudges are pointless once the page reloads.
            if (_nudgeTimer != null) _nudgeTimer.Stop();
            try { await web.ExecuteScriptAsync(NoUnloadPromptJs); } catch { }
            // The web view may have been replaced while the prompt-clearing script ran.
            if (web != _web || IsDisposed) return;
            try { web.Reload(); StartLog("GPU ล่ม (Intel) ⇒ โหลดหน้าเกมใหม่ (" + why + " · ครั้งที่ " + _gpuReloads.Count + " ใน 10 นาที)"); }
            catch (Exception ex) { StartLog("โหลดหน้าเกมใหม่หลัง GPU ล่มไม่สำเร็จ " + ex.GetType().Name + ": " + ex.Message); }
        }

        /// <summary>
        /// Publishes the failure count and the last five failures as SynoRelWin.gpuFail. Nothing is
        /// sent until a failure has been recorded.
        /// </summary>
        private void PushGpuFails()
        {
            if (_web == null || _gpuFails.Count == 0) return;
            string js = "if(window.SynoRelWin)window.SynoRelWin.gpuFail={n:" + _gpuFailCount +
                ",l:[" + string.Join(",", _gpuFails) + "]};";
            try { _web.ExecuteScriptAsync(js); } catch { }
        }

        /// <summary>
        /// Unresponsive renderers only feed the watchdog counter. GPU exits go to NoteGpuFail, and
        /// renderer exits reload the page.
        /// </summary>
        private void OnProcessFailed(object sender, CoreWebView2ProcessFailedEventArgs e)
        {
            if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessUnresponsive)
            {
                WdNoteUnresponsive();
            }
            else if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.GpuProcessExited)
            {
                NoteGpuFail(e);
            }
            else if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessExited)
            {
                _web.Reload();
            }
            else if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited)
            {
                // Ignores browser exits reported by a CoreWebView2 that is no longer current.
                // Recovery is queued with BeginInvoke so it runs outside the event.
                if (sender != _web) return;
                string reason = "?"; int code = 0;
                try { reason = e.Reason.ToString(); code = e.ExitCode; } catch { }
                BeginInvoke(new Action(delegate { RecoverBrowserExit(reason + " exit=" + code); }));
            }
        }

        /// <summary>
        /// Recreates the web view after the browser process dies. The third exit within 10 minutes
        /// waits 60 s instead of 1 s and marks the pinned version bad.
        /// </summary>
        private async Task RecoverBrowserExit(string why)
        {
            DateTime now = DateTime.Now;
            _browserExits.RemoveAll(delegate(DateTime x) { return (now - x).TotalMinutes > 10; });
            _browserExits.Add(now);
            int wait = _browserExits.Count >= 3 ? 60000 : 1000;
            if (_wvPinVer != null && _browserExits.Count >= 3)
                WvPin.NoteBad(_wvPinVer, "browser ดับ " + _browserExits.Count + " ครั้งใน 10 นาที");
            await RecreateWebView("browser process ดับ (" + why + ") ครั้งที่ " + _browserExits.Count + " ใน 10 นาที",
                false, wait, wait > 1000 ? "เกมหยุดทำงาน กำลังเปิดใหม่ใน 1 นาที …" : "กำลังเปิดเกมใหม่ …");
        }

        /// <summary>
        /// Replaces the controller. Overlapping calls return at once. It saves the watchdog marks,
        /// closes the old controller and waits, then tries InitWebView up to three times, 2 s
        /// apart. A final failure shows the start failure dialog and closes the form.
        /// </summary>
        private async Task RecreateWebView(string why, bool waitOn12Gone, int delayMs, string statusText)
        {
            if (_recreating) return;
            _recreating = true;
            string udf = Path.Combine(Program.DataDir, "WebView2");
            try
            {
                StartLog(why + " ⇒ ปิดหน้าเกม แล้วเปิดใหม่เอง (ไม่มีกล่องถาม)");
                WdBeforeRecreate();
                CoreWebView2Controller old = _ctl;
                _ctl = null; _web = null; _probed = false; _angleText = null;
                try { if (old != null) old.Close(); } catch { }

                ShowStatus(statusText);
                Stopwatch sw = Stopwatch.StartNew();
                // InitWebView copies the flags of a running browser, so the D3D11 switch waits up
                // to 60 s, polling every 500 ms, until no browser for this profile carries the
                // on12 flag.
                if (waitOn12Gone)
                {
                    string running = null;
                    while (sw.ElapsedMilliseconds < 60000)
                    {
                        running = await Task.Run(delegate { return RunningBrowserCmd(udf); });
                        if (running == null || running.IndexOf(AngleOn12, StringComparison.Ordinal) < 0) break;
                        await Task.Delay(500);
                    }
                    StartLog("browser ตัวเดิม" + (running == null ? "ปิดแล้ว" : (running.IndexOf(AngleOn12, StringComparison.Ordinal) < 0 ? " = โหมดปกติแล้ว (จออื่นเปิดใหม่ก่อน)" : "ยังไม่ปิดใน 60 วิ")) + " หลัง " + sw.ElapsedMilliseconds + " ms ⇒ เปิดหน้าเกมใหม่");
                }
                else
                {
                    await Task.Delay(delayMs);
                    StartLog("รอ " + sw.ElapsedMilliseconds + " ms ⇒ เปิดหน้าเกมใหม่");
                }

                for (int attempt = 1; ; attempt++)
                {
                    try { await InitWebView(); break; }
                    catch (Exception ex) when (attempt < 3 && !(ex is WebView2RuntimeNotFoundException))
                    {
                        StartLog("เปิดหน้าเกมใหม่ครั้งที่ " + attempt + " ไม่ขึ้น 0x" + ex.HResult.ToString("X8") + " " + ex.Message + " ⇒ ลองใหม่");
                        CoreWebView2Controller c = _ctl;
                        _ctl = null; _web = null;
                        try { if (c != null) c.Close(); } catch { }
                        await Task.Delay(2000);
                    }
                }
                HideStatus();
            }
            catch (Exception ex)
            {
                StartLog("เปิดหน้าเกมใหม่ไม่สำเร็จ 0x" + ex.HResult.ToString("X8") + " " + ex.GetType().Name + ": " + ex.Message);
                HideStatus();
                ShowStartFailure("เปิดเกมไม่สำเร็จ\n\n" + ex.Message, false);
                Close();
            }
            finally { _recreating = false; }
        }

        /// <summary>
        /// Toggles gpu.ini between D3D11 and D3D11on12 after a confirmation whose default button is
        /// No. A switch to on12 clears the automatic state, a switch back sets it to "off". Nothing
        /// changes in this session.
        /// </summary>
        private void AskGpuMode()
        {
            bool on12 = GpuMode.WantOn12;
            string msg =
                "โหมดวาดภาพที่ใช้อยู่ตอนนี้: " + (_on12 ? "D3D11on12 (โหมดสำหรับการ์ดจอ Intel)" : "D3D11 (ปกติ)") + "\n\n" +
                (on12 ? "ต้องการกลับไปใช้โหมดปกติ (D3D11) หรือไม่?" :
                    "ต้องการเปลี่ยนเป็นโหมด D3D11on12 หรือไม่?\n" +
                    "โหมดนี้ทำไว้สำหรับการ์ดจอ Intel ที่ภาพหลุด (Graphics Context Lost) บ่อย\n" +
                    "ถ้าเปิดแล้วเกมแสดงภาพไม่ได้ ระบบจะกลับเป็นโหมดปกติให้เอง") +
                "\n\nมีผลเมื่อปิดเกมทุกหน้าต่างแล้วเปิดใหม่";
            if (MessageBox.Show(this, msg, "Play SynoRel", MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            GpuMode.Set(!on12, "hotkey", on12 ? "off" : null, 0, 0);
            StartLog("ผู้เล่นเปลี่ยนโหมดใน gpu.ini เป็น on12=" + (on12 ? 0 : 1) + " (ตอนนี้ใช้ " + (_on12 ? 1 : 0) + ")");
            MessageBox.Show(this, "บันทึกแล้ว\n\nปิดเกมทุกหน้าต่างแล้วเปิดใหม่ เพื่อใช้โหมด " + (on12 ? "ปกติ (D3D11)" : "D3D11on12"),
                "Play SynoRel", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Reads the WebGL renderer 1.5 s after the first page load. It sets _angleText and
        /// _renderer, then either runs the automatic mode check or falls back to D3D11 when on12
        /// cannot render.
        /// </summary>
        private async Task ProbeWebGl()
        {
            string raw;
            try
            {
                await Task.Delay(1500);
                if (_web == null) return;
                raw = await _web.ExecuteScriptAsync(ProbeJs);
            }
            catch (Exception ex) { StartLog("ตรวจ WebGL ไม่ได้ " + ex.GetType().Name); return; }
            // ExecuteScriptAsync returns JSON, so the surrounding quotes are stripped and only \"
            // and \\ are unescaped.
            if (raw != null && raw.Length >= 2 && raw[0] == '"' && raw[raw.Length - 1] == '"')
                raw = raw.Substring(1, raw.Length - 2).Replace("\\\"", "\"").Replace("\\\\", "\\");
            raw = raw ?? "null";
            if (_on12 && _opt.FakeOn12Bad) { raw = "none"; StartLog("--gpu-fake-on12-bad ⇒ ถือว่า on12 วาดภาพไม่ได้"); }
            // A missing context, an error or a software renderer counts as unable to render.
            bool bad = raw == "none" || raw == "null" || raw.StartsWith("err", StringComparison.Ordinal) ||
                raw.IndexOf("SwiftShader", StringComparison.OrdinalIgnoreCase) >= 0;
            _renderer = raw;
            GpuMode.State st = GpuMode.Read();
            string text;
            if (!_on12)
            {
                // Under D3D11: d3d11r when auto mode is off, d3d11p when gpu.ini wants on12
                // anyway, plain d3d11 otherwise.
                text = st.Auto == "off" ? "d3d11r" : (st.On12 ? "d3d11p" : "d3d11");
            }
            else
            {
                // Under on12: on12a when chosen automatically, on12 when chosen by hand, on12-bad
                // when it cannot render, on12? when the renderer string lacks 11on12 but looks
                // usable.
                text = raw.IndexOf("11on12", StringComparison.OrdinalIgnoreCase) >= 0
                    ? (st.Auto == "on12" ? "on12a" : "on12")
                    : (bad ? "on12-bad" : "on12?");
            }
            _angleText = text;
            StartLog("WebGL " + (_on12 ? "on12" : "d3d11") + ": " + raw);
            PushGpuMem();
            if (!(_on12 && bad)) GpuAutoCheck("start");
            if (_on12 && bad)
            {
                // Saves D3D11 in gpu.ini, then recreates the web view in D3D11 mode.
                GpuMode.Set(false, "probe-fail " + raw, "off", 0, 0);
                RecoverToD3D11(raw);
                return;
            }
        }

        /// <summary>
        /// Recreates in D3D11 after waiting for the on12 browser to exit, since the new environment
        /// would otherwise join it.
        /// </summary>
        private Task RecoverToD3D11(string why)
        {
            return RecreateWebView("D3D11on12 วาดภาพไม่ได้ (" + why + ") ⇒ รอ browser ตัวเดิมปิด ใช้โหมดปกติ", true, 0, "กำลังเปิดเกมใหม่ …");
        }

        /// <summary>
        /// True when forced by option or when the probed renderer string contains the vendor name.
        /// </summary>
        private bool IsIntelGpu()
        {
            return _opt.GpuVendorIntel || (_renderer != null && _renderer.IndexOf("Intel", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Switches gpu.ini between modes from the shared crash log, for the GPU vendor IsIntelGpu
        /// detects only. An exclusive lock file means only one instance runs the check at a time;
        /// the others skip it.
        /// </summary>
        private async Task GpuAutoCheck(string why)
        {
            if (_gaBusy || _web == null || !IsIntelGpu()) return;
            _gaBusy = true;
            FileStream lk = null;
            try
            {
                try
                {
                    lk = new FileStream(Path.Combine(Program.DataDir, "gpuauto.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                }
                catch (IOException) { return; }
                GpuMode.State st = GpuMode.Read();
                DateTime since = DateTime.Now.AddHours(-GaWindowHours);
                List<GpuCrashLog.Ev> ev = GpuCrashLog.Events();
                if (st.On12)
                {
                    if (st.Auto != "on12") return;
                    // For an automatic switch to on12, crashes count only from the later of the
                    // switch time and 72 hours ago.
                    DateTime switchedAt = st.AutoAt > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(st.AutoAt).LocalDateTime : DateTime.MinValue;
                    if (switchedAt > since) since = switchedAt;
                    int on12Crashes = ev.Count(delegate(GpuCrashLog.Ev e) { return e.On12 && e.At >= since; });
                    // Reverts once on12 crashes at least as often as D3D11 did before the switch,
                    // with a minimum of 2. Example: switched after 3 D3D11 crashes, so a third
                    // on12 crash reverts.
                    int limit = Math.Max(2, st.AutoBefore);
                    if (on12Crashes >= limit)
                    {
                        GpuMode.Set(false, "auto-revert on12 ล่ม " + on12Crashes + " ครั้ง (ก่อนเปลี่ยน " + st.AutoBefore + ")", "off", 0, 0);
                        StartLog("GpuAuto(" + why + "): D3D11on12 ล่ม " + on12Crashes + " ครั้ง ไม่น้อยกว่าเดิม (" + st.AutoBefore + ") ⇒ กลับโหมดปกติ (มีผลรอบเปิดเกมใหม่ทุกจอ) ไม่ลองอีก");
                    }
                    return;
                }
                // "off" means an earlier probe failed or a revert happened, so on12 is never tried
                // again automatically.
                if (st.Auto == "off") return;
                int d3d11Crashes = ev.Count(delegate(GpuCrashLog.Ev e) { return !e.On12 && e.At >= since; });
                // Two D3D11 crashes within 72 hours trigger an isolated probe of on12.
                if (d3d11Crashes < 2) return;
                string probe = await ProbeOn12Separate();
                bool ok = probe.IndexOf("11on12", StringComparison.OrdinalIgnoreCase) >= 0 &&
                          probe.IndexOf("SwiftShader", StringComparison.OrdinalIgnoreCase) < 0;
                // The probe must report an 11on12 renderer that is not software. Success saves
                // on12 with the switch time and crash count. Failure sets auto to off.
                if (ok)
                {
                    GpuMode.Set(true, "auto d3d11 ล่ม " + d3d11Crashes + " ครั้งใน " + GaWindowHours + " ชม.",
                        "on12", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), d3d11Crashes);
                    StartLog("GpuAuto(" + why + "): โหมดปกติล่ม " + d3d11Crashes + " ครั้งใน " + GaWindowHours + " ชม. · ทดสอบแยกผ่าน (" + probe + ") ⇒ เปิด D3D11on12 ให้ (มีผลรอบเปิดเกมใหม่ทุกจอ)");
                }
                else
                {
                    GpuMode.Set(false, "auto-probe-bad " + probe, "off", 0, 0);
                    StartLog("GpuAuto(" + why + "): ทดสอบ D3D11on12 แยกไม่ผ่าน (" + probe + ") ⇒ คงโหมดปกติ ไม่ลองอีก");
                }
                // Updates the displayed mode code to match the new gpu.ini decision.
                if (_angleText != null && !_on12) { _angleText = ok ? "d3d11p" : "d3d11r"; PushGpuMem(); }
            }
            catch (Exception ex) { StartLog("GpuAuto(" + why + ") ล้ม: " + ex.GetType().Name + " " + ex.Message); }
            finally { if (lk != null) lk.Dispose(); _gaBusy = false; }
        }

        /// <summary>
        /// Tests on12 in a throwaway browser on a hidden 64x64 form placed off screen, with its own
        /// user data folder. Returns the renderer string, "timeout create", "timeout nav" or "err
        /// ...".
        /// </summary>
        private async Task<string> ProbeOn12Separate()
        {
            string udf = Path.Combine(Program.DataDir, ProbeUdfName);
            var exited = new TaskCompletionSource<bool>();
            Stopwatch sw = Stopwatch.StartNew();
            EventHandler<CoreWebView2BrowserProcessExitedEventArgs> onExit = delegate { exited.TrySetResult(true); };
            Form form = null;
            CoreWebView2Controller ctl = null;
            CoreWebView2Environment env = null;
            try
            {
                form = new Form { ShowInTaskbar = false, FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual, Location = new Point(-32000, -32000), Size = new Size(64, 64) };
                IntPtr hwnd = form.Handle;
                env = await CoreWebView2Environment.CreateAsync(_wvFolder, udf, new CoreWebView2EnvironmentOptions(AngleOn12, null, null, false, null));
                env.BrowserProcessExited += onExit;
                Task<CoreWebView2Controller> ctask = env.CreateCoreWebView2ControllerAsync(hwnd);
                // Controller creation has 20 s, and navigation to a blank page 15 s.
                Task done = await Task.WhenAny(ctask, Task.Delay(20000));
                if (done != ctask) return "timeout create";
                ctl = await ctask;
                var nav = new TaskCompletionSource<bool>();
                EventHandler<CoreWebView2NavigationCompletedEventArgs> onNav = delegate(object s, CoreWebView2NavigationCompletedEventArgs ev) { nav.TrySetResult(ev.IsSuccess); };
                ctl.CoreWebView2.NavigationCompleted += onNav;
                ctl.CoreWebView2.NavigateToString("<!doctype html><title>probe</title>");
                Task ndone = await Task.WhenAny(nav.Task, Task.Delay(WdPingMs));
                if (ndone != nav.Task) return "timeout nav";
                string raw = await ctl.CoreWebView2.ExecuteScriptAsync(ProbeJs);
                if (raw != null && raw.Length >= 2 && raw[0] == '"' && raw[raw.Length - 1] == '"')
                    raw = raw.Substring(1, raw.Length - 2).Replace("\\\"", "\"").Replace("\\\\", "\\");
                return raw ?? "null";
            }
            catch (Exception ex) { return "err " + ex.GetType().Name + " 0x" + ex.HResult.ToString("X8"); }
            finally
            {
                try { if (ctl != null) ctl.Close(); } catch { }
                if (form != null) form.Dispose();
                StartLog("ทดสอบ D3D11on12 แยกใช้เวลา " + sw.ElapsedMilliseconds + " ms");
                // The probe folder is deleted in the background once its browser process exits, or
                // after 15 s.
                if (env != null)
                    Task.Run(async delegate
                    {
                        await Task.WhenAny(exited.Task, Task.Delay(WdPingMs));
                        try { Directory.Delete(udf, true); } catch { }
                    });
            }
        }

        /// <summary>
        /// Escapes a value for a single-quoted JS literal. Line breaks become spaces, and null
        /// becomes an empty string.
        /// </summary>
        private static string JsStr(string s)
        {
            return (s ?? "").Replace("\\", "\\\\").Replace("'", "\\'").Replace("\r", " ").Replace("\n", " ");
        }

        /// <summary>
        /// Starts the periodic GPU memory, pid and network sampling once. The GpuSys sampler runs
        /// at most every 10 s, even when GpuSampleSec is larger.
        /// </summary>
        private void StartGpuMem()
        {
            if (_gmTimer != null) return;
            _gmTimer = new Timer { Interval = _opt.GpuSampleSec * 1000 };
            _gmTimer.Tick += delegate { SampleGpuMem(); GpuSysPids(); SampleNet(); };
            _gmTimer.Start();
            GpuSys.Start(Math.Min(10, _opt.GpuSampleSec) * 1000, WdSend, _opt.MemAlertPct, _opt.MemCoarseSec);
            GpuSysRefreshSoon();
            NetInfo.FakeWifi = _opt.NetFakeWifi;
            SampleNet();
        }

        /// <summary>
        /// Debounce: each call restarts the 5 s timer, so pids are refreshed once after a burst of
        /// events.
        /// </summary>
        private void GpuSysRefreshSoon()
        {
            if (_gsTimer == null)
            {
                _gsTimer = new Timer { Interval = 5000 };
                _gsTimer.Tick += delegate { _gsTimer.Stop(); GpuSysPids(); };
            }
            _gsTimer.Stop();
            _gsTimer.Start();
        }

        /// <summary>
        /// Sends the GPU pid, the browser pid, the renderer pids and all other pids to GpuSys. The
        /// browser pid is always first in the other list.
        /// </summary>
        private void GpuSysPids()
        {
            if (_web == null) return;
            try
            {
                int gpu = 0;
                var ren = new List<int>();
                var oth = new List<int> { (int)_web.BrowserProcessId };
                foreach (CoreWebView2ProcessInfo pi in _web.Environment.GetProcessInfos())
                {
                    if (pi.Kind == CoreWebView2ProcessKind.Gpu) gpu = pi.ProcessId;
                    else if (pi.Kind == CoreWebView2ProcessKind.Renderer) ren.Add(pi.ProcessId);
                    else oth.Add(pi.ProcessId);
                }
                GpuSys.SetPids(gpu, (int)_web.BrowserProcessId);
                GpuSys.SetTree(ren.ToArray(), oth.ToArray());
            }
            catch { }
        }

        /// <summary>
        /// Single-flight network sample. A null result leaves the previous value in place.
        /// </summary>
        private async void SampleNet()
        {
            if (_netBusy || _web == null) return;
            _netBusy = true;
            try
            {
                string j = await NetInfo.GetAsync(_opt.Url.Host);
                if (j != null) { _netJs = j; PushGpuMem(); }
            }
            catch { }
            finally { _netBusy = false; }
        }

        /// <summary>
        /// Bytes to MB, rounded to the nearest MB. Negative input means unknown and yields -1.
        /// Example: 1572864 bytes gives (1572864 + 524288) / 1048576 = 2.
        /// </summary>
        private static long Mb(long bytes) { return bytes < 0 ? -1 : (bytes + 512 * 1024) / (1024 * 1024); }

        /// <summary>
        /// Samples GPU memory for the GPU process, keeps peaks and history, and pushes the JSON
        /// snapshot. It skips a tick while a sample is still running.
        /// </summary>
        private async void SampleGpuMem()
        {
            if (_gmBusy || _web == null || _gmFails >= 5) return;
            _gmBusy = true;
            try
            {
                int pid = 0;
                try
                {
                    foreach (CoreWebView2ProcessInfo pi in _web.Environment.GetProcessInfos())
                        if (pi.Kind == CoreWebView2ProcessKind.Gpu) { pid = pi.ProcessId; break; }
                }
                catch { }
                GpuMem.Sample m = await Task.Run(delegate { return GpuMem.Read(pid); });
                // Counts GPU process restarts seen between samples.
                if (pid > 0 && _gmLastPid > 0 && pid != _gmLastPid) _gmPidChanges++;
                if (pid > 0) _gmLastPid = pid;
                _gmErr = m.Err;
                _gmN++;
                long d = Mb(m.Ded), s = Mb(m.Shr), adD = Mb(m.AdDed), adS = Mb(m.AdShr), free = Mb(m.FreeRam);
                _gmMaxD = Math.Max(_gmMaxD, d);
                _gmMaxS = Math.Max(_gmMaxS, s);
                _gmMaxAs = Math.Max(_gmMaxAs, adS);
                // History keeps about one point per 300 s. With GpuSampleSec = 10 that is every
                // 30th sample, plus the first. Only 24 points are kept.
                int every = Math.Max(1, 300 / _opt.GpuSampleSec);
                if (_gmN == 1 || _gmN % every == 0)
                {
                    _gmHist.Add("[" + (long)_gmClock.Elapsed.TotalMinutes + "," + d + "," + s + "," + adS + "," + free + "]");
                    if (_gmHist.Count > 24) _gmHist.RemoveAt(0);
                }
                var ci = CultureInfo.InvariantCulture;
                _gmJs = "{t:" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString(ci) +
                    ",d:" + d + ",s:" + s + ",p:" + Mb(m.Priv) +
                    ",ad:" + adD + ",as:" + adS + ",fr:" + free + ",tr:" + Mb(m.TotalRam) + ",ld:" + m.Load +
                    ",md:" + _gmMaxD + ",ms:" + _gmMaxS + ",mas:" + _gmMaxAs +
                    ",n:" + _gmN + ",pc:" + _gmPidChanges + (_gmErr != null ? ",e:'" + JsStr(_gmErr) + "'" : "") +
                    ",h:[" + string.Join(",", _gmHist) + "]}";
                // Only consecutive failures count toward the stop at five.
                _gmFails = 0;
                PushGpuMem();
            }
            catch (Exception ex)
            {
                _gmFails++;
                _gmErr = ex.GetType().Name;
                // A failure before any success still publishes an error snapshot so the page can
                // show it.
                if (_gmJs == null) { _gmJs = "{t:" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture) + ",n:0,e:'" + JsStr(_gmErr) + "'}"; PushGpuMem(); }
            }
            finally { _gmBusy = false; }
        }

        /// <summary>
        /// Writes whichever of gpuMem, net and angle are known into SynoRelWin in one script.
        /// </summary>
        private void PushGpuMem()
        {
            if (_web == null || (_gmJs == null && _angleText == null && _netJs == null)) return;
            string js = "if(window.SynoRelWin){" + (_gmJs != null ? "window.SynoRelWin.gpuMem=" + _gmJs + ";" : "") +
                (_netJs != null ? "window.SynoRelWin.net=" + _netJs + ";" : "") +
                (_angleText != null ? "window.SynoRelWin.angle='" + _angleText + "';" : "") + "}";
            try { _web.ExecuteScriptAsync(js); } catch { }
        }

        /// <summary>
        /// Enters fullscreen by saving the window state and bounds and making the window borderless
        /// over its whole monitor. Leaving it restores them and exits page fullscreen if the page
        /// still holds it.
        /// </summary>
        internal void SetFullscreen(bool on)
        {
            if (on == _fullscreen) return;
            _fullscreen = on;
            SuspendLayout();
            if (on)
            {
                _preState = WindowState;
                // A maximized window's normal bounds come from RestoreBounds.
                _preBounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
                FormBorderStyle = FormBorderStyle.None;
                WindowState = FormWindowState.Normal;
                Bounds = Screen.FromHandle(Handle).Bounds;
            }
            else
            {
                FormBorderStyle = FormBorderStyle.Sizable;
                Bounds = _preBounds;
                WindowState = _preState == FormWindowState.Maximized ? FormWindowState.Maximized : FormWindowState.Normal;
                if (_web != null && _web.ContainsFullScreenElement)
                    _web.ExecuteScriptAsync("document.fullscreenElement && document.exitFullscreen()");
            }
            ResumeLayout();
        }
        internal bool IsFullscreen { get { return _fullscreen; } }
        /// <summary>
        /// Report the windowed placement even while fullscreen, taken from the saved state.
        /// </summary>
        internal Rectangle NormalBounds { get { return _fullscreen ? _preBounds : (WindowState == FormWindowState.Normal ? Bounds : RestoreBounds); } }
        internal bool NormalMaximized { get { return _fullscreen ? _preState == FormWindowState.Maximized : WindowState == FormWindowState.Maximized; } }
        protected override void WndProc(ref Message m)
        {
            // Dropping SC_KEYMENU stops Alt or F10 from entering the window menu and pulling
            // keyboard focus away from the game.
            if (m.Msg == 0x0112 && ((int)m.WParam & 0xFFF0) == 0xF100) return; // WM_SYSCOMMAND / SC_KEYMENU
            base.WndProc(ref m);
        }
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // Controller bounds are not resized while minimized, when the client area collapses.
            if (_ctl != null && WindowState != FormWindowState.Minimized) _ctl.Bounds = ClientRectangle;
            SyncMinimized();
        }

        /// <summary>
        /// on = true asks Windows to keep the system awake until it is turned off. Repeated calls
        /// with the same value do nothing.
        /// </summary>
        private void SyncNoSleep(bool on)
        {
            if (on == _noSleep) return;
            uint prev = 0;
            try { prev = SetThreadExecutionState(on ? 0x80000001u : 0x80000000u); }
            catch { }
            _noSleep = on;
            StartLog("กันเครื่องพัก: " + (on ? "เปิด" : "ปิด") + (prev == 0 ? " (ไม่สำเร็จ)" : ""));
        }

        /// <summary>
        /// Minimizing hides the controller and keeps the system awake. Restoring shows it, resizes
        /// it and runs any GPU reload that was deferred.
        /// </summary>
        private void SyncMinimized()
        {
            bool hide = WindowState == FormWindowState.Minimized;
            SyncNoSleep(hide);
            if (_ctl == null) return;
            if (hide == _minHidden) return;
            _minHidden = hide;
            StartLog(hide ? "พับหน้าต่าง ⇒ หยุดวาดภาพจอนี้" : "กางหน้าต่าง ⇒ วาดภาพต่อ");
            try { _ctl.IsVisible = !hide; if (!hide) _ctl.Bounds = ClientRectangle; } catch { }
            if (!hide && _grPending) BeginInvoke(new Action(delegate { GpuReload("restore"); }));
        }
        protected override void OnMove(EventArgs e)
        {
            base.OnMove(e);
            // Keeps WebView2's notion of its screen position in step with the form.
            if (_ctl != null) _ctl.NotifyParentWindowPositionChanged();
        }
        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
            // Returns keyboard focus to the page whenever the window is activated.
            if (_ctl != null) _ctl.MoveFocus(CoreWebView2MoveFocusReason.Programmatic);
        }
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Placement is saved before base handling. The watchdog stops and the session ends
            // cleanly only if the close was not cancelled.
            WindowSettings.Save(this);
            base.OnFormClosing(e);
            if (!e.Cancel) { _wdStop = true; WdSession.EndClean(); }
        }
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            if (_ctl != null) _ctl.Close();
            base.OnFormClosed(e);
        }

        /// <summary>
        /// Opens only absolute http and https URLs through the shell. Failures are ignored.
        /// </summary>
        static void OpenExternal(string url)
        {
            Uri u;
            if (!Uri.TryCreate(url, UriKind.Absolute, out u) || (u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps)) return;
            try { Process.Start(new ProcessStartInfo(u.AbsoluteUri) { UseShellExecute = true }); } catch { }
        }

        #region Watchdog

        /// <summary>
        /// Monotonic watchdog time in ms. WdLimit is the silence threshold. WdStep is the time
        /// between escalations, at least 45 s. Example: WdSec = 120 gives 120000 and 60000.
        /// </summary>
        private long WdNow { get { return _wdClock.ElapsedMilliseconds; } }
        private long WdLimit { get { return _opt.WdSec * 1000L; } }
        private long WdStep { get { return Math.Max(45 * 1000L, WdLimit / 2); } }

        /// <summary>
        /// Binds the watchdog to the current controller and resets its clocks. The thread starts
        /// once, and only when WdSec &gt; 0.
        /// </summary>
        private void WdAttach()
        {
            try { _wdBrowserPid = (int)_web.BrowserProcessId; } catch { _wdBrowserPid = 0; }
            _wdRenderPid = 0; _wdGpuPid = 0;
            WdArmedKeep();
            if (_wdThread == null && _opt.WdSec > 0)
            {
                Interlocked.Exchange(ref _wdLastUi, WdNow);
                _wdThread = new Thread(WdLoop) { IsBackground = true, Name = "watchdog", Priority = ThreadPriority.AboveNormal };
                _wdThread.Start();
                // Test hook that blocks the UI thread forever to exercise stage 4.
                if (_opt.TestUiHang > 0)
                {
                    var t = new Timer { Interval = _opt.TestUiHang * 1000 };
                    t.Tick += delegate { t.Stop(); StartLog("--test-ui-hang ⇒ หน้าต่างหยุดนิ่ง"); Thread.Sleep(Timeout.Infinite); };
                    t.Start();
                }
            }
        }

        /// <summary>
        /// Injects saved sessionStorage marks into the new page. Only keys not already present are
        /// set, and only in the top window on the game host. The script is removed after the first
        /// successful navigation.
        /// </summary>
        private async Task WdRestoreMarks()
        {
            string p = _wdRestore;
            _wdRestore = null;
            if (string.IsNullOrEmpty(p)) return;
            var web = _web;
            string id = await web.AddScriptToExecuteOnDocumentCreatedAsync(
                "if(window.top===window&&location.hostname==='" + JsStr(_opt.Url.Host) + "'){try{var o=" + p +
                ";for(var k in o)if(!sessionStorage.getItem(k))sessionStorage.setItem(k,o[k])}catch(e){}}");
            EventHandler<CoreWebView2NavigationCompletedEventArgs> done = null;
            done = delegate(object s, CoreWebView2NavigationCompletedEventArgs e)
            {
                if (!e.IsSuccess) return;
                web.NavigationCompleted -= done;
                try { web.RemoveScriptToExecuteOnDocumentCreated(id); } catch { }
            };
            web.NavigationCompleted += done;
            StartLog("ใส่ป้ายกลับเข้าเกมคืนให้หน้าใหม่");
        }

        /// <summary>
        /// Saves the current marks for the next page, keeping older ones if none were read, and
        /// resets the clocks so teardown time is not counted as silence.
        /// </summary>
        private void WdBeforeRecreate()
        {
            _wdRestore = _wdMarks ?? _wdRestore;
            WdArmedKeep();
        }

        /// <summary>
        /// During a stage it refreshes _wdStageNote instead of _wdLastPong, so time spent
        /// recreating does not count toward the next escalation.
        /// </summary>
        private void WdArmedKeep()
        {
            if (_wdStage == 0) Interlocked.Exchange(ref _wdLastPong, WdNow);
            else Interlocked.Exchange(ref _wdStageNote, WdNow);
            Interlocked.Exchange(ref _wdLastBrowser, WdNow);
        }

        /// <summary>
        /// Runs on the UI thread through BeginInvoke; its arrival proves the UI is alive. Page and
        /// browser pings are spaced at 14.5 s so loop jitter does not skip a 15 s slot, for example
        /// ticks at 0, 5, 10 and 15 s ping at 0 and 15.
        /// </summary>
        private void WdUiTick()
        {
            Interlocked.Exchange(ref _wdLastUi, WdNow);
            Interlocked.Exchange(ref _wdLastUiWall, SysInfo.NowMs());
            _wdUiPosted = false;
            if (_web == null || _recreating || IsDisposed) return;
            long now = WdNow;
            if (now - _wdPingAt >= 14500)
            {
                _wdPingAt = now;
                WdPingPage(_web);
            }
            if (now - _wdBrowserPingAt >= 14500)
            {
                _wdBrowserPingAt = now;
                WdPingBrowser(_web);
            }
        }

        /// <summary>
        /// A non-null answer from the current web view counts as a pong. Marks are captured and the
        /// watchdog armed only when the answer comes from the game host.
        /// </summary>
        private async Task WdPingPage(CoreWebView2 web)
        {
            try
            {
                string json = await web.ExecuteScriptAsync(WdPingJs);
                if (web != _web || string.IsNullOrEmpty(json) || json == "null") return;
                Interlocked.Exchange(ref _wdLastPong, WdNow);
                Interlocked.Exchange(ref _wdLastPongWall, SysInfo.NowMs());
                const string head = "{\"h\":\"";
                // The result looks like {"h":"host","m":{...}}. m + 6 skips "," "m": and the
                // length drops the final brace, so "m":{} leaves "{}", which is stored as null.
                int m = json.IndexOf("\",\"m\":", StringComparison.Ordinal);
                if (m > head.Length && json.StartsWith(head, StringComparison.Ordinal) &&
                    string.Equals(json.Substring(head.Length, m - head.Length), _opt.Url.Host, StringComparison.OrdinalIgnoreCase))
                {
                    _wdArmed = true;
                    string marks = json.Substring(m + 6, json.Length - m - 7);
                    _wdMarks = marks.Length > 2 ? marks : null;
                }
            }
            catch { }
        }

        /// <summary>
        /// Any successful extended-info call proves the browser responds. Pids are updated only for
        /// the current web view, and the renderer chosen is the one hosting its main frame.
        /// </summary>
        private async Task WdPingBrowser(CoreWebView2 web)
        {
            try
            {
                IReadOnlyList<CoreWebView2ProcessExtendedInfo> infos = await web.Environment.GetProcessExtendedInfosAsync();
                Interlocked.Exchange(ref _wdLastBrowser, WdNow);
                _wdExtOk = true;
                if (web != _web) return;
                uint me = web.FrameId;
                foreach (CoreWebView2ProcessExtendedInfo x in infos)
                {
                    if (x.ProcessInfo.Kind == CoreWebView2ProcessKind.Gpu)
                        _wdGpuPid = x.ProcessInfo.ProcessId;
                    else if (x.ProcessInfo.Kind == CoreWebView2ProcessKind.Renderer && x.AssociatedFrameInfos.Any(f => f.FrameId == me))
                        _wdRenderPid = x.ProcessInfo.ProcessId;
                }
            }
            catch { }
        }

        /// <summary>
        /// Background loop: every 5 s it detects suspend or stalls, stamps the session and resume
        /// data, posts a UI tick, and checks for silence once armed.
        /// </summary>
        private void WdLoop()
        {
            long last = WdNow;
            long lastAwake = SysInfo.AwakeMs();
            long lastStamp = 0;
            while (!_wdStop)
            {
                Thread.Sleep(WdLoopMs);
                try
                {
                    long now = WdNow;
                    long awake = SysInfo.AwakeMs();
                    long gap = now - last - WdLoopMs;
                    long awakeGap = awake - lastAwake - WdLoopMs;
                    last = now;
                    lastAwake = awake;
                    // A wake-up more than 15 s late resets every clock. If awake time advanced
                    // less than half the gap the machine slept; otherwise the whole machine
                    // stalled. Example: gap 40000, awakeGap 2000 means slept.
                    if (gap > 15000)
                    {
                        Interlocked.Exchange(ref _wdLastUi, now);
                        Interlocked.Exchange(ref _wdLastPong, now);
                        Interlocked.Exchange(ref _wdLastBrowser, now);
                        _wdStageAt = now;
                        bool slept = awakeGap < gap / 2;
                        StartLog("เฝ้าเกม: เครื่องหยุดไป " + gap / 1000 + " วิ (" + (slept ? "หลับ" : "หน่วงทั้งเครื่อง") + ") ⇒ เริ่มนับใหม่");
                        // A stall over 60 s without sleep is reported at most once per hour.
                        if (!slept && gap > 60000 && (_wdStallReportAt < 0 || now - _wdStallReportAt > 3600000))
                        {
                            _wdStallReportAt = now;
                            WdSend("exe-stall", "\"gap\":" + gap / 1000 + ",\"aw\":" + awakeGap / 1000);
                        }
                    }
                    // Every ~15 s the session stamp and resume file are written, but not once
                    // stopping has begun.
                    if (now - lastStamp >= 14500)
                    {
                        lastStamp = now;
                        WdSession.Stamp(Interlocked.Read(ref _wdLastUiWall), Interlocked.Read(ref _wdLastPongWall), _wdStage);
                        if (!_wdStop) Guard.SaveResume(_wdMarks, _opt.Args);
                    }
                    // Only one WdUiTick is queued at a time, so a frozen UI thread does not pile
                    // up posted calls.
                    if (!_wdUiPosted && IsHandleCreated)
                    {
                        _wdUiPosted = true;
                        BeginInvoke(new Action(WdUiTick));
                    }
                    if (_wdArmed) WdCheck(now);
                }
                catch (Exception ex)
                {
                    if (!_wdStop) StartLog("เฝ้าเกม: " + ex.GetType().Name + " " + ex.Message);
                }
            }
        }

        private void WdCheck(long now)
        {
            long pong = Interlocked.Read(ref _wdLastPong);
            long silent = now - pong;
            // Recovery is detected by a pong stamped after the last action. Only a real page
            // answer moves _wdLastPong past _wdStageAt, because WdArmedKeep leaves it alone while
            // a stage is active.
            if (_wdStage > 0 && pong > _wdStageAt)
            {
                StartLog("เฝ้าเกม: กลับมาแล้ว (เงียบรวม " + (pong - _wdSilentFrom) / 1000 + " วิ · " + _wdSteps + ")");
                WdSend("exe-wd", "\"ok\":1,\"sil\":" + (pong - _wdSilentFrom) / 1000 + ",\"do\":\"" + _wdSteps + "\",\"unr\":" + _wdUnresponsive);
                _wdStage = 0;
                _wdSteps = "";
                _wdGaveUp = false;
                return;
            }
            // Acts only once the page has been silent for WdLimit. The UI counts as stuck after
            // the same limit; the browser counts as stuck after max(30 s, WdLimit / 2), and only
            // once extended info has worked.
            if (silent < WdLimit) return;
            bool uiStuck = now - Interlocked.Read(ref _wdLastUi) > WdLimit;
            bool browserStuck = _wdExtOk && now - Interlocked.Read(ref _wdLastBrowser) > Math.Max(30000L, WdLimit / 2);
            // Starting a recovery: more than three within 30 minutes leads to waiting, logged and
            // reported once. A stuck UI or browser jumps to stage 3; otherwise stage 1 if the
            // renderer pid is known, else stage 2.
            if (_wdStage == 0)
            {
                DateTime t = DateTime.Now;
                _wdActions.RemoveAll(delegate(DateTime x) { return t - x > WdActionWindow; });
                if (_wdActions.Count >= WdMaxActions)
                {
                    if (!_wdGaveUp)
                    {
                        _wdGaveUp = true;
                        StartLog("เฝ้าเกม: เงียบ " + silent / 1000 + " วิ แต่กู้ไปแล้ว " + _wdActions.Count + " ครั้งใน 30 นาที ⇒ รอก่อน");
                        WdSend("exe-wd", "\"ok\":0,\"sil\":" + silent / 1000 + ",\"do\":\"wait\"");
                    }
                    return;
                }
                _wdActions.Add(t);
                _wdSilentFrom = pong;
                _wdRetries = 0;
                _wdSteps = "";
                StartLog("เฝ้าเกม: หน้าเกมไม่ตอบ " + silent / 1000 + " วิ (หน้าต่าง" + (uiStuck ? "ค้าง" : "ปกติ") +
                    " · browser " + (!_wdExtOk ? "ไม่ทราบ" : browserStuck ? "ค้าง" : "ปกติ") +
                    " · แจ้งไม่ตอบสนอง " + _wdUnresponsive + " ครั้ง)");
                if (uiStuck || browserStuck) { WdAct(3, now); return; }
                WdAct(_wdRenderPid > 0 ? 1 : 2, now);
                return;
            }
            // Escalation waits WdStep from the later of the stage start and the last keep-alive,
            // or up to three steps while a recreation runs and the UI is fine.
            long inStage = now - Math.Max(_wdStageAt, Interlocked.Read(ref _wdStageNote));
            if (inStage < WdStep || (_recreating && !uiStuck && inStage < WdStep * 3)) return;
            // Order: stuck UI goes to stage 3, then 4. Otherwise 1 goes to 2 (or 3 if the browser
            // is stuck), then 3, then stage 5 twice, then giving up. Example with WdSec = 120: 120
            // s of silence starts stage 1, and each later stage follows 60 s on.
            if (uiStuck) { WdAct(_wdStage < 3 ? 3 : 4, now); return; }
            if (_wdStage == 1 && !browserStuck) { WdAct(2, now); return; }
            if (_wdStage < 3) { WdAct(3, now); return; }
            if (_wdRetries < 2) { _wdRetries++; WdAct(5, now); return; }
            if (!_wdGaveUp)
            {
                _wdGaveUp = true;
                StartLog("เฝ้าเกม: กู้ไม่สำเร็จ (" + _wdSteps + ") รอหน้าเกมกลับมาเอง");
                WdSend("exe-wd", "\"ok\":0,\"sil\":" + (now - _wdSilentFrom) / 1000 + ",\"do\":\"" + _wdSteps + "\"");
            }
        }

        /// <summary>
        /// Runs on the watchdog thread and hands UI work over with BeginInvoke. Stage 4 relaunches
        /// the process.
        /// </summary>
        private void WdAct(int stage, long now)
        {
            _wdStage = stage; _wdStageAt = now;
            _wdSteps = _wdSteps + (_wdSteps.Length > 0 ? ">" : "") + stage;
            switch (stage)
            {
                case 1:
                    WdKill(_wdRenderPid, "หน้าเกม");
                    break;
                case 2:
                    WdKill(_wdGpuPid, "GPU");
                    BeginInvoke(new Action(delegate { RecreateWebView("เฝ้าเกม: หน้าเกมไม่ตอบ", false, 1000, "เกมค้าง กำลังเปิดใหม่ให้ …"); }));
                    break;
                case 3:
                    WdKill(_wdBrowserPid, "browser");
                    break;
                case 4:
                    WdRelaunch();
                    break;
                case 5:
                    // Stage 5 kills the browser only if it has also stopped answering, then
                    // recreates.
                    if (_wdExtOk && now - Interlocked.Read(ref _wdLastBrowser) > WdStep) WdKill(_wdBrowserPid, "browser");
                    BeginInvoke(new Action(delegate { RecreateWebView("เฝ้าเกม: หน้าเกมยังไม่กลับ", false, 1000, "เกมค้าง กำลังเปิดใหม่ให้ …"); }));
                    break;
            }
        }

        /// <summary>
        /// Kills a process by pid after checking its name, so a reused pid belonging to another
        /// program is left alone. Waits up to 10 s for it to exit.
        /// </summary>
        private void WdKill(int pid, string what)
        {
            if (pid <= 0)
            {
                StartLog("เฝ้าเกม: ไม่รู้ pid ของ " + what);
                return;
            }
            try
            {
                using (Process p = Process.GetProcessById(pid))
                {
                    // The name check keeps a recycled pid from ending an unrelated process.
                    if (!string.Equals(p.ProcessName, "msedgewebview2", StringComparison.OrdinalIgnoreCase)) return;
                    p.Kill();
                    if (!p.WaitForExit(10000))
                    {
                        StartLog("เฝ้าเกม: " + what + " process (pid " + pid + ") สั่งปิดแล้วแต่ยังไม่จบใน 10 วิ");
                        return;
                    }
                }
                StartLog("เฝ้าเกม: ปิด " + what + " process (pid " + pid + ")");
            }
            catch (ArgumentException) { StartLog("เฝ้าเกม: " + what + " process (pid " + pid + ") ปิดไปแล้ว"); }
            catch (Win32Exception) { StartLog("เฝ้าเกม: " + what + " process (pid " + pid + ") กำลังปิดอยู่"); }
            catch (Exception ex) { StartLog("เฝ้าเกม: ปิด " + what + " process ไม่ได้ " + ex.GetType().Name); }
        }

        /// <summary>
        /// Starts a fresh instance and kills this one, used when the UI thread is stuck. Only one
        /// relaunch is made per chain.
        /// </summary>
        private void WdRelaunch()
        {
            if (_opt.WdRelaunched)
            {
                StartLog("เฝ้าเกม: เปิดโปรแกรมใหม่ไปแล้ว 1 ครั้ง ไม่เปิดซ้ำ");
                return;
            }
            List<string> args = (_opt.Args ?? new string[0])
                .Where(a => !a.StartsWith("--wd-resume=", StringComparison.OrdinalIgnoreCase) &&
                            !a.StartsWith("--wv-retry=", StringComparison.OrdinalIgnoreCase) &&
                            !string.Equals(a, "--updated", StringComparison.OrdinalIgnoreCase))
                .Select(a => "\"" + Regex.Replace(a.Replace("\"", ""), @"\\+\z", "$0$0") + "\"")
                .ToList();
            args.Add("--updated");
            // A random id names the marks and report files and is passed as --wd-resume, so the
            // new process can find them.
            string id = Guid.NewGuid().ToString("N");
            try
            {
                string dir = Path.Combine(Program.DataDir, "session");
                Directory.CreateDirectory(dir);
                File.WriteAllText(Path.Combine(dir, id + ".mark"), _wdMarks ?? _wdRestore ?? "", new UTF8Encoding(false));
            }
            catch { }
            args.Add("--wd-resume=" + id);
            try
            {
                string mb = GpuSys.MbNow();
                string info = "\"sil\":" + (_wdClock.ElapsedMilliseconds - _wdSilentFrom) / 1000 + ",\"do\":\"" + _wdSteps +
                    "\",\"unr\":" + _wdUnresponsive + ",\"mb0\":" + mb;
                File.WriteAllText(Path.Combine(Program.DataDir, "session", id + ".wd"), info, new UTF8Encoding(false));
            }
            catch { }
            StartLog("เฝ้าเกม: หน้าต่างไม่ขยับ ⇒ เปิดโปรแกรมใหม่แล้วปิดตัวเก่า");
            Process.Start(new ProcessStartInfo(Application.ExecutablePath, string.Join(" ", args)) { UseShellExecute = false });
            WdSession.EndClean();
            // Ends without a normal close, because the stuck UI thread could not run one.
            Process.GetCurrentProcess().Kill();
        }

        /// <summary>
        /// Reads the marks and report left by a stage 4 relaunch, then deletes them. Files older
        /// than 10 minutes, out of size range or not shaped as expected are ignored.
        /// </summary>
        private void WdTakeResumeFile()
        {
            if (_opt.WdResume == null) return;
            try
            {
                string path = Path.Combine(Program.DataDir, "session", _opt.WdResume + ".mark");
                var fi = new FileInfo(path);
                if (fi.Exists && fi.Length > 2 && fi.Length < 16384 && (DateTime.UtcNow - fi.LastWriteTimeUtc).TotalMinutes < 10)
                {
                    string text = File.ReadAllText(path, Encoding.UTF8);
                    if (text[0] == '{' && text[text.Length - 1] == '}') _wdRestore = text;
                }
                File.Delete(path);
            }
            catch { }
            try
            {
                string path = Path.Combine(Program.DataDir, "session", _opt.WdResume + ".wd");
                var fi = new FileInfo(path);
                if (fi.Exists && fi.Length > 2 && fi.Length < 4096 && (DateTime.UtcNow - fi.LastWriteTimeUtc).TotalMinutes < 10)
                {
                    string text = File.ReadAllText(path, Encoding.UTF8);
                    if (text.StartsWith("\"sil\":", StringComparison.Ordinal)) _wdRelaunchInfo = text;
                }
                File.Delete(path);
            }
            catch { }
        }

        /// <summary>
        /// Sends the earlier process's stage 4 report once from a pool thread, marked ok:2 and
        /// rl:1.
        /// </summary>
        private void WdSendRelaunchReport()
        {
            string info = _wdRelaunchInfo;
            _wdRelaunchInfo = null;
            if (info == null) return;
            StartLog("เฝ้าเกม: เปิดใหม่จากขั้น 4 ⇒ ส่งรายงาน exe-wd");
            Task.Run(delegate { WdSend("exe-wd", "\"ok\":2,\"rl\":1," + info); });
        }

        /// <summary>
        /// Adds uptime in minutes, the boot id, free RAM, load and a GpuSys snapshot to the report.
        /// If the payload would exceed 3500 characters, part of the snapshot is dropped.
        /// </summary>
        private void WdSend(string kind, string more)
        {
            int load;
            long free = GpuMem.FreeRamMb(out load);
            string head = "{\"k\":\"" + kind + "\"," + more +
                ",\"up\":" + (SysInfo.UpMs() / 60000) + ",\"b\":" + SysInfo.BootId() +
                ",\"fr\":" + free + ",\"ld\":" + load + ",\"mb\":";
            string tail = GpuSys.MbNow();
            if (head.Length + tail.Length > 3500) tail = GpuSys.MbDropSx(tail);
            WdReport.Send(_opt.Url, kind, WdSession.Started, SysInfo.NowMs(), head + tail + "}");
        }

        /// <summary>
        /// Counts unresponsive-renderer events for watchdog reports.
        /// </summary>
        private void WdNoteUnresponsive()
        {
            _wdUnresponsive++;
        }

        #endregion
    }
}

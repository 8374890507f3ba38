/*
 * Runs a web game inside an embedded WebView2 controller hosted in a WinForms window, and keeps it
 * running through updates, GPU process crashes and browser process exits. OnLoad first runs the
 * updater. InitWebView then creates the environment, copying the flags of any browser process
 * already running on the same user data folder, wires the navigation, key, message and failure
 * handlers, injects a window.SynoRelWin object and navigates. Later state reaches the page through
 * ExecuteScriptAsync: GPU memory, network info, render mode and crash lists. GPU crashes drive
 * redraw nudges, page reloads on Intel adapters capped at two per ten minutes, and an automatic
 * switch between D3D11 and D3D11on12 recorded through GpuMode. Browser exits and a failed on12
 * probe go through RecreateWebView, which _recreating guards so only one runs at a time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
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
        /// Virtual-key codes compared against e.VirtualKey in OnAcceleratorKey.
        /// </summary>
        private const int VK_RETURN = 0x0D, VK_F5 = 0x74, VK_F11 = 0x7A, VK_F12 = 0x7B;

        /// <summary>
        /// Extra GPU flags added when _gpuArgsOn is set. InitWebView searches a running browser's
        /// command line for the first entry to tell whether that process was started with this set.
        /// </summary>
        private static readonly string[] GpuArgs = { "--disable-domain-blocking-for-3d-apis",
            "--disable-gpu-process-crash-limit" };
        /// <summary>
        /// Passed on the command line to select D3D11on12, and also searched for in running command
        /// lines to learn which mode a shared browser process is using.
        /// </summary>
        private const string AngleOn12 = "--use-angle=d3d11on12";
        /// <summary>
        /// Offsets from a GPU crash, not intervals. The timer waits 5000 ms, then the difference of
        /// 15000 ms, so nudges land 5 s and 20 s after the crash.
        /// </summary>
        private static readonly int[] RedrawNudgeAtMs = { 5000, 20000 };
        /// <summary>
        /// Sliding window used to prune _gpuReloads. The log text calls it 10 minutes, so the two
        /// must change together.
        /// </summary>
        private static readonly TimeSpan GpuReloadWindow = TimeSpan.FromMinutes(10);
        /// <summary>
        /// Holds at most five "[unixMs,\"reason\",exitCode]" entries with the oldest dropped first;
        /// PushGpuFails joins them into the page's l array.
        /// </summary>
        private readonly List<string> _gpuFails = new List<string>();
        /// <summary>
        /// Times of GPU-triggered reloads, pruned to GpuReloadWindow before each cap check.
        /// </summary>
        private readonly List<DateTime> _gpuReloads = new List<DateTime>();
        /// <summary>
        /// Times of browser process exits within the last 10 minutes; their count picks the restart
        /// delay.
        /// </summary>
        private readonly List<DateTime> _browserExits = new List<DateTime>();

        private readonly LaunchOptions _opt;
        private CoreWebView2Controller _ctl;
        private CoreWebView2 _web;
        /// <summary>
        /// Set only by SetFullscreen; _preState and _preBounds hold the window state to return to
        /// when fullscreen ends.
        /// </summary>
        private bool _fullscreen;
        private FormWindowState _preState;
        private Rectangle _preBounds;
        /// <summary>
        /// These two flags describe the browser process actually in use, which can differ from what
        /// gpu.ini requests when another window started it.
        /// </summary>
        private bool _gpuArgsOn;
        private bool _on12;
        /// <summary>
        /// True while the controller is hidden because the form is minimized; RedrawNudge and
        /// GpuReload skip work while it is set.
        /// </summary>
        private bool _minHidden;
        /// <summary>
        /// Last keep-awake state sent to SetThreadExecutionState, so repeated calls with the same
        /// value are skipped.
        /// </summary>
        private bool _noSleep;

        /// <summary>
        /// ES_CONTINUOUS with ES_SYSTEM_REQUIRED keeps the system awake until changed;
        /// ES_CONTINUOUS alone clears that request.
        /// </summary>
        private const uint ES_CONTINUOUS = 0x80000000, ES_SYSTEM_REQUIRED = 0x00000001;

        [DllImport("kernel32.dll")]
        private static extern uint SetThreadExecutionState(uint esFlags);

        /// <summary>
        /// Restores the saved window placement. When that placement was maximized, fullscreen is
        /// entered on Shown because SetFullscreen needs a real handle for Screen.FromHandle.
        /// </summary>
        public GameForm(LaunchOptions opt)
        {
            _opt = opt;
            Text = "Play SynoRel";
            BackColor = Color.Black;
            StartPosition = FormStartPosition.Manual;
            // If the icon cannot be extracted the form keeps its default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            bool maximized;
            WindowSettings.Apply(this, out maximized);
            if (maximized)
            {
                Shown += (s, e) => SetFullscreen(true);
            }
        }

        /// <summary>
        /// Async void override: the update step, WebView creation and failure dialogs all run on
        /// the UI thread in order. When UpdateBeforeGame returns true the restart has already been
        /// launched and the form closed, so nothing else may run.
        /// </summary>
        protected override async void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            Updater.CleanupOld();
            if (await UpdateBeforeGame()) return;
            try
            {
                await InitWebView();
            }
            catch (WebView2RuntimeNotFoundException)
            {
                // Runtime missing: the dialog offers an install button, and the form closes after
                // the dialog whatever the answer.
                ShowStartFailure("เครื่องนี้ยังไม่มี Microsoft Edge WebView2 Runtime ที่ SynoRel ต้องใช้\n\nกด \"ติดตั้ง WebView2\" เพื่อเปิดหน้าดาวน์โหลดของ Microsoft\nติดตั้งเสร็จแล้วเปิด SynoRel ใหม่อีกครั้ง", offerInstall: true);
                Close();
            }
            catch (Exception ex)
            {
                // X8 prints the HResult as eight hex digits, including negative values in
                // two's-complement form, so start.log matches the usual Windows error notation.
                StartLog("fail 0x" + ex.HResult.ToString("X8") + " " + ex.GetType().Name + ": " + ex.Message);
                ShowStartFailure("เปิดเกมไม่สำเร็จ\n\n" + ex.Message, offerInstall: false);
                Close();
            }
        }

        /// <summary>
        /// True when forced by the launch option or when the OS major version is below 10 (Windows
        /// 7 and 8 report 6).
        /// </summary>
        private bool OldWindows => _opt.AsOldWindows || Environment.OSVersion.Version.Major < 10;

        /// <summary>
        /// Builds a custom modal dialog so the buttons can carry their own captions. Yes opens the
        /// WebView2 download page, No opens the game URL in the default browser, and Cancel or
        /// closing does nothing. The extra advice appended to the message depends on OldWindows.
        /// </summary>
        private void ShowStartFailure(string message, bool offerInstall)
        {
            if (OldWindows) message += "\n\nเครื่องนี้เป็น Windows 7 / 8 — Microsoft ให้ WebView2 ได้ถึงรุ่น 109 เท่านั้น\n(รุ่นเก่าที่ไม่อัปเดตแล้ว) ยังเล่นได้ แต่แนะนำ Windows 10 / 11\nถ้าติดตั้งแล้วยังเปิดไม่ได้ ให้กด \"เล่นผ่านเบราว์เซอร์\" แทน";
            else message += "\n\nหรือกด \"เล่นผ่านเบราว์เซอร์\" เพื่อเล่นใน Chrome / Edge ได้ทันที";
            // Pixel sizes below are given at 96 DPI and multiplied by this factor. At 144 DPI the
            // scale is 1.5, so the 14-pixel padding becomes 21.
            float scale = DeviceDpi / 96f;
            using (var f = new Form { Text = "Play SynoRel", Font = SystemFonts.MessageBoxFont,
                FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterScreen,
                MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false,
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink })
            {
                // The Information icon is used when installing is offered and the Error icon
                // otherwise.
                var icon = (offerInstall ? SystemIcons.Information : SystemIcons.Error).ToBitmap();
                var layout = new TableLayoutPanel { AutoSize = true, ColumnCount = 2, RowCount = 2, Padding = new Padding((int)(14 * scale)) };
                layout.Controls.Add(new PictureBox { Image = icon, SizeMode = PictureBoxSizeMode.AutoSize,
                    Margin = new Padding(0, 0, (int)(12 * scale), 0) }, 0, 0);
                // The width cap makes long messages wrap. A height of 0 leaves the height
                // unbounded.
                layout.Controls.Add(new Label { Text = message, AutoSize = true, MaximumSize = new Size((int)(540 * scale), 0) }, 1, 0);
                // With RightToLeft flow, the first button added ends up rightmost, so "close" sits
                // at the right edge.
                var buttons = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft,
                    Anchor = AnchorStyles.Right, Margin = new Padding(0, (int)(16 * scale), 0, 0) };
                // Local helper: creates a button that closes the dialog with the given result and
                // appends it to the flow panel.
                Button Add(string text, DialogResult result)
                {
                    var b = new Button { Text = text, DialogResult = result, AutoSize = true,
                        MinimumSize = new Size((int)(88 * scale), 0), Padding = new Padding((int)(6 * scale), (int)(2 * scale), (int)(6 * scale), (int)(2 * scale)) };
                    buttons.Controls.Add(b);
                    return b;
                }
                // Setting the Close button as CancelButton maps Esc to DialogResult.Cancel.
                f.CancelButton = Add("ปิด", DialogResult.Cancel);
                var play = Add("เล่นผ่านเบราว์เซอร์", DialogResult.No);
                // Enter triggers the install button when it exists and the play-in-browser button
                // otherwise.
                f.AcceptButton = offerInstall ? Add("ติดตั้ง WebView2", DialogResult.Yes) : (IButtonControl)play;
                layout.Controls.Add(buttons, 0, 1); layout.SetColumnSpan(buttons, 2);
                f.Controls.Add(layout);
                // Focus goes to the default button once the dialog is visible, so a bare Enter or
                // Space presses it.
                f.Shown += (s, e) => ((Control)f.AcceptButton).Focus();
                var answer = f.ShowDialog(this);
                if (answer == DialogResult.Yes) OpenExternal("https://go.microsoft.com/fwlink/p/?LinkId=2124703");
                else if (answer == DialogResult.No) OpenExternal(_opt.Url.AbsoluteUri);
            }
        }

        /// <summary>
        /// Data folder for the throwaway on12 probe. Being separate from the main "WebView2"
        /// folder, it starts its own browser process with different flags.
        /// </summary>
        private static readonly string ProbeUdfName = "WebView2-probe";

        /// <summary>
        /// Returns true only when an update was applied and a restart launched. A fetch error
        /// within 2.5 s sets _updateLater so InitWebView retries in the background. A null Info
        /// means there is nothing to install.
        /// </summary>
        private async Task<bool> UpdateBeforeGame()
        {
            // No update URL configured, or JustUpdated set, means the game starts straight away.
            if (_opt.UpdateUrl == null || _opt.JustUpdated) return false;
            Updater.Info info;
            try { info = await Updater.FetchAsync(_opt.UpdateUrl, 2500); }
            catch { _updateLater = true; return false; }
            if (info == null) return false;
            // The status label covers the whole form while ApplyAsync runs, for up to 30 s.
            ShowStatus("กำลังอัปเดต SynoRel Web เป็นเวอร์ชัน " + info.VersionText + " …");
            Updater.Result r;
            try { r = await Updater.ApplyAsync(info, 30000); }
            catch { r = Updater.Result.Failed; }
            if (r == Updater.Result.Updated) { RestartUpdated(); return true; }
            // Any other result only removes the status label before the game starts.
            if (r == Updater.Result.Manual) _manualUpdate = info;  // แจ้งในหน้าเกม ไม่ผุดกล่อง
            HideStatus();
            return false;
        }

        /// <summary>
        /// Runs during play with longer limits: 20 s to fetch and 120 s to apply. Only a Manual
        /// result changes anything visible, by telling the page. Every exception is swallowed, so a
        /// failed background update never interrupts the game.
        /// </summary>
        private async Task UpdateInBackground()
        {
            try
            {
                var info = await Updater.FetchAsync(_opt.UpdateUrl, 20000);
                if (info == null) return;
                var r = await Updater.ApplyAsync(info, 120000);
                if (r == Updater.Result.Manual && _web != null)
                {
                    _manualUpdate = info;
                    var js = ManualUpdateScript(info);
                    // Registering the script covers later documents, and executing it covers the
                    // document already loaded.
                    await _web.AddScriptToExecuteOnDocumentCreatedAsync(js);
                    await _web.ExecuteScriptAsync(js);
                }
            }
            catch { }
        }

        /// <summary>
        /// Js escapes backslashes first and then single quotes, so the added backslashes are not
        /// doubled and values fit inside single-quoted literals: O'X becomes O\'X. The script acts
        /// only in the top frame when SynoRelWin exists, then fires a synorel-win-update event.
        /// </summary>
        private static string ManualUpdateScript(Updater.Info info)
        {
            string Js(string s) { return s.Replace("\\", "\\\\").Replace("'", "\\'"); }
            return "if(window.top===window&&window.SynoRelWin){window.SynoRelWin.update={version:'" + Js(info.VersionText) + "',url:'" + Js(info.Url.AbsoluteUri) +
                "'};try{window.dispatchEvent(new Event('synorel-win-update'))}catch(e){}}";
        }

        /// <summary>
        /// Rebuilds the command line: every existing --updated is dropped, double quotes are
        /// stripped from each argument before it is wrapped in quotes, and one --updated is
        /// appended. For example {a b, --updated} becomes "a b" --updated. The form closes whether
        /// or not the new process started; on failure the user is told to reopen.
        /// </summary>
        private void RestartUpdated()
        {
            var args = string.Join(" ", (_opt.Args ?? new string[0]).Where(a => !string.Equals(a, "--updated", StringComparison.OrdinalIgnoreCase)).Select(a => "\"" + a.Replace("\"", "") + "\"").Concat(new[] { "--updated" }));
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Application.ExecutablePath, args) { UseShellExecute = false }); }
            catch { MessageBox.Show(this, "อัปเดต SynoRel Web เรียบร้อย กรุณาเปิดโปรแกรมใหม่อีกครั้ง", "Play SynoRel", MessageBoxButtons.OK, MessageBoxIcon.Information); }
            Close();
        }

        /// <summary>
        /// Creates the full-form label on first use. Refresh paints it at once, so the text appears
        /// before the following awaits.
        /// </summary>
        private void ShowStatus(string text)
        {
            if (_status == null)
            {
                _status = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.Gainsboro,
                    BackColor = Color.Black, Font = new Font("Tahoma", 12f) };
                Controls.Add(_status);
            }
            _status.Text = text;
            _status.Refresh();
        }

        /// <summary>
        /// Removes and disposes the label; the next ShowStatus builds a fresh one.
        /// </summary>
        private void HideStatus()
        {
            if (_status == null) return;
            Controls.Remove(_status);
            _status.Dispose();
            _status = null;
        }

        private Label _status;
        /// <summary>
        /// Total GPU crashes since this form started; unlike _gpuFails it is never trimmed.
        /// </summary>
        private int _gpuFailCount;
        private Timer _nudgeTimer;
        /// <summary>
        /// Index of the next entry in RedrawNudgeAtMs; _nudgeCount counts nudges actually
        /// performed.
        /// </summary>
        private int _nudgeStep;
        private int _nudgeCount;

        private const int GpuReloadMax = 2;
        private const int GpuReloadFirstMs = 6000;
        private const int GpuReloadStepMs = 5000;
        private Timer _grTimer;
        /// <summary>
        /// Set when a GPU reload was due while minimized; SyncMinimized runs it on restore.
        /// </summary>
        private bool _grPending;
        /// <summary>
        /// Recursively clears onbeforeunload in the window and every reachable frame, so the
        /// following Reload is not held by a leave-page prompt. The trailing 1 gives the script a
        /// plain return value.
        /// </summary>
        private const string NoUnloadPromptJs = "(function z(w){try{w.onbeforeunload=null}catch(e){}try{for(var i=0;i<w.frames.length;i++)z(w.frames[i])}catch(e){}})(window);1";
        private Timer _gaTimer;
        private bool _gaBusy;
        /// <summary>
        /// True while RecreateWebView runs. Nudges, reloads and further recreations check it and
        /// back off.
        /// </summary>
        private bool _recreating;
        /// <summary>
        /// Allows one ProbeWebGl per controller; cleared when the controller is recreated.
        /// </summary>
        private bool _probed;
        /// <summary>
        /// Last WebGL renderer string, used by IsIntelGpu. It stays null until the first probe
        /// completes.
        /// </summary>
        private string _renderer;
        /// <summary>
        /// Short mode code published to the page as SynoRelWin.angle; ProbeWebGl and GpuAutoCheck
        /// derive it.
        /// </summary>
        private string _angleText;
        /// <summary>
        /// GpuAutoCheck counts crashes only within this many hours.
        /// </summary>
        private const int GaWindowHours = 72;
        /// <summary>
        /// Creates a canvas, takes a WebGL2 or WebGL context, reads the unmasked renderer when the
        /// debug extension exists, and then loses the context to release it. It returns at most 200
        /// characters, 'none' without a context, or 'err ...' on an exception.
        /// </summary>
        private const string ProbeJs = "(function(){try{var c=document.createElement('canvas');var g=c.getContext('webgl2')||c.getContext('webgl');if(!g)return 'none';var e=g.getExtension('WEBGL_debug_renderer_info');var r=e?g.getParameter(e.UNMASKED_RENDERER_WEBGL):g.getParameter(g.RENDERER);var l=g.getExtension('WEBGL_lose_context');if(l)l.loseContext();return String(r).slice(0,200)}catch(x){return 'err '+x}})()";

        private Timer _gmTimer;
        /// <summary>
        /// GPU memory sampling state: sample count, consecutive failures (five stop sampling), GPU
        /// process id changes, and the last seen id.
        /// </summary>
        private int _gmN, _gmFails, _gmPidChanges;
        private int _gmLastPid;
        /// <summary>
        /// Running maxima in MB of dedicated, shared and adapter-shared memory, reported to the
        /// page as md, ms and mas.
        /// </summary>
        private long _gmMaxD, _gmMaxS, _gmMaxAs;
        private bool _gmBusy;
        private string _gmJs;
        private string _gmErr;
        private readonly List<string> _gmHist = new List<string>();
        /// <summary>
        /// Started with the form. History entries are stamped in whole minutes since then.
        /// </summary>
        private readonly System.Diagnostics.Stopwatch _gmClock = System.Diagnostics.Stopwatch.StartNew();

        /// <summary>
        /// Last network object literal from NetInfo; a failed or null sample keeps the previous
        /// value.
        /// </summary>
        private string _netJs;
        private bool _netBusy;

        //-------------------------------------------------------------- navigation / messages
        private bool IsGameHost(Uri u)
        {
            // Compares only host (case-insensitive) and port with the game URL; scheme and path
            // are ignored. A null URI is never the game host.
            return u != null && string.Equals(u.Host, _opt.Url.Host, StringComparison.OrdinalIgnoreCase) && u.Port == _opt.Url.Port;
        }

        /// <summary>
        /// Back and forward navigation is always cancelled. A URI that does not parse is let
        /// through unchanged. about, data, blob and game-host URIs load in place; any other
        /// navigation is cancelled and handed to OpenExternal, which only opens http and https.
        /// </summary>
        private void OnNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            if (e.NavigationKind == CoreWebView2NavigationKind.BackOrForward) { e.Cancel = true; return; }
            Uri u;
            if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out u)) return;
            if (u.Scheme == "about" || u.Scheme == "data" || u.Scheme == "blob" || IsGameHost(u))
            {
                // Each in-app navigation resets the memory target to Normal, so a low target
                // requested by the old page through powersave:on does not carry over.
                SetMemoryTarget(false);
                return;
            }
            e.Cancel = true;
            OpenExternal(e.Uri);
        }

        private void OnNewWindow(object sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            // Every popup request is suppressed; its URL goes through OpenExternal instead.
            e.Handled = true;
            OpenExternal(e.Uri);
        }

        /// <summary>
        /// Browser accelerator keys are disabled, so this handler supplies the app's own. Alt+Enter
        /// or F11 toggles fullscreen, Ctrl+F5 reloads while bypassing the cache, and Ctrl+Shift+F12
        /// asks about the GPU mode. Matching keys are marked handled on both down and up, but act
        /// only on the first key-down, so auto-repeat fires nothing.
        /// </summary>
        private void OnAcceleratorKey(object sender, CoreWebView2AcceleratorKeyPressedEventArgs e)
        {
            bool down = e.KeyEventKind == CoreWebView2KeyEventKind.KeyDown || e.KeyEventKind == CoreWebView2KeyEventKind.SystemKeyDown;
            bool sys = e.KeyEventKind == CoreWebView2KeyEventKind.SystemKeyDown || e.KeyEventKind == CoreWebView2KeyEventKind.SystemKeyUp;
            int vk = (int)e.VirtualKey;
            // && binds tighter than ||: Enter counts only as a system key (Alt held), and F11 only
            // without Alt.
            bool toggle = vk == VK_RETURN && sys || vk == VK_F11 && !sys;
            if (vk == VK_F12 && !sys && (ModifierKeys & (Keys.Shift | Keys.Control)) == (Keys.Shift | Keys.Control))
            {
                e.Handled = true;
                // BeginInvoke defers the modal dialog until this event handler has returned.
                if (down && e.PhysicalKeyStatus.WasKeyDown == 0) BeginInvoke(new Action(AskGpuMode));
                return;
            }
            if (toggle || vk == VK_F5 && (ModifierKeys & Keys.Control) != 0)
            {
                e.Handled = true;
                if (!down || e.PhysicalKeyStatus.WasKeyDown != 0) return;
                if (toggle)
                {
                    BeginInvoke(new Action(() => SetFullscreen(!_fullscreen)));
                    return;
                }
                // Fire-and-forget DevTools call; the result is not awaited.
                _web.CallDevToolsProtocolMethodAsync("Page.reload", "{\"ignoreCache\":true}");
            }
        }

        /// <summary>
        /// Only string messages from the game host are accepted; non-string payloads throw
        /// ArgumentException and are ignored. Recognised messages are max, powersave:on or off, and
        /// size:WxH; everything else is dropped.
        /// </summary>
        private void OnWebMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            Uri source;
            if (!Uri.TryCreate(e.Source, UriKind.Absolute, out source) || !IsGameHost(source)) return;
            string msg;
            try { msg = e.TryGetWebMessageAsString(); }
            catch (ArgumentException) { return; }
            if (msg == "synorel-win:max")
            {
                // Maximize is ignored while fullscreen, because fullscreen has its own saved
                // state.
                BeginInvoke(new Action(() => { if (!_fullscreen) WindowState = FormWindowState.Maximized; }));
                return;
            }
            if (msg == "synorel-win:powersave:on" || msg == "synorel-win:powersave:off")
            {
                bool low = msg.EndsWith(":on", StringComparison.Ordinal);
                BeginInvoke(new Action(() => SetMemoryTarget(low)));
                return;
            }
            // For "synorel-win:size:1280x720", parts are 1280 and 720. NumberStyles.None rejects
            // signs, spaces and separators, and "1x2x3" gives three parts and is rejected.
            if (msg == null || !msg.StartsWith("synorel-win:size:", StringComparison.Ordinal)) return;
            var parts = msg.Substring("synorel-win:size:".Length).Split('x');
            int w, h;
            // Accepted sizes run from 640x480 to 7680x4320 inclusive; anything outside is dropped
            // silently.
            if (parts.Length == 2
                && int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out w)
                && int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out h)
                && w >= 640 && w <= 7680 && h >= 480 && h <= 4320)
            {
                BeginInvoke(new Action(() => SetGameArea(w, h)));
            }
        }

        /// <summary>
        /// No-op without a WebView. The level is read back so the log shows the value the runtime
        /// kept. Runtimes without this property throw, and the log then records "unsupported" with
        /// the exception type. Logging happens only when a debug port is set.
        /// </summary>
        private void SetMemoryTarget(bool low)
        {
            if (_web == null) return;
            string result;
            try
            {
                _web.MemoryUsageTargetLevel = low ? CoreWebView2MemoryUsageTargetLevel.Low : CoreWebView2MemoryUsageTargetLevel.Normal;
                result = _web.MemoryUsageTargetLevel.ToString();
            }
            catch (Exception ex) { result = "unsupported " + ex.GetType().Name; }
            if (_opt.DebugPort > 0)
            {
                try
                {
                    File.AppendAllText(Path.Combine(Program.DataDir, "memtarget.log"),
                        DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + " " + result + "\r\n");
                }
                catch { }
            }
        }

        /// <summary>
        /// Leaves fullscreen and maximize, scales the requested page size by DPI, and caps it to
        /// the working area minus the frame. For example, 1280x720 at 120 DPI (scale 1.25) asks for
        /// a 1600x900 client area. With a 1920x1040 working area and a 16x39 frame, the height cap
        /// is 1001, so 900 stays.
        /// </summary>
        private void SetGameArea(int w, int h)
        {
            if (_fullscreen) SetFullscreen(false);
            if (WindowState != FormWindowState.Normal) WindowState = FormWindowState.Normal;
            var area = Screen.FromHandle(Handle).WorkingArea;
            double scale = DeviceDpi / 96d;
            int frameW = Width - ClientSize.Width;
            int frameH = Height - ClientSize.Height;
            ClientSize = new Size(Math.Min((int)Math.Round(w * scale), area.Width - frameW),
                Math.Min((int)Math.Round(h * scale), area.Height - frameH));
            // Centering uses the outer size measured after ClientSize was applied.
            Location = new Point(area.X + (area.Width - Width) / 2, area.Y + (area.Height - Height) / 2);
        }

        //-------------------------------------------------------------- logs
        private static void AppendShared(string file, string text)
        {
            // A session-local named mutex serialises appends from several game processes. The wait
            // is 500 ms, and the write proceeds even without ownership; an abandoned mutex counts
            // as acquired. UTF-8 without a BOM keeps appended chunks free of stray markers.
            var bytes = new UTF8Encoding(false).GetBytes(text);
            using (var mutex = new Mutex(false, "Local\\SynoRel-AppLog"))
            {
                bool owned = false;
                try
                {
                    try { owned = mutex.WaitOne(500); }
                    catch (AbandonedMutexException) { owned = true; }
                    // Up to ten attempts: IOExceptions on attempts 0 to 8 sleep 15, 25, … 95 ms,
                    // about 0.5 s in all, and the tenth failure propagates to the caller.
                    for (int attempt = 0; ; attempt++)
                    {
                        try
                        {
                            // Sharing read and delete lets other processes read the log, and lets
                            // it be deleted or rotated while this handle is open.
                            using (var fs = new FileStream(file, FileMode.Append, FileAccess.Write, FileShare.Read | FileShare.Delete))
                                fs.Write(bytes, 0, bytes.Length);
                            return;
                        }
                        catch (IOException) when (attempt < 9)
                        {
                            Thread.Sleep(15 + attempt * 10);
                        }
                    }
                }
                finally
                {
                    // Released only when acquired, because ReleaseMutex throws for a thread that
                    // does not own it.
                    if (owned) mutex.ReleaseMutex();
                }
            }
        }

        private static void StartLog(string line)
        {
            // Deletes start.log once it passes 32 KB and starts it again. Each line carries a
            // timestamp, process id and version. Any failure is swallowed so logging never breaks
            // the caller.
            try
            {
                var path = Path.Combine(Program.DataDir, "start.log");
                var fi = new FileInfo(path);
                if (fi.Exists && fi.Length > 32768) File.Delete(path);
                AppendShared(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " pid=" +
                    System.Diagnostics.Process.GetCurrentProcess().Id + " v" + Program.Version + " " + line + "\r\n");
            }
            catch { }
        }

        private static string RunningBrowserCmd(string udf)
        {
            // Queries msedgewebview2.exe processes through WMI. Command lines containing --type=
            // belong to child processes such as renderer or GPU, so only a browser main process
            // whose line contains the data folder path matches. Returns null when nothing matches
            // or the query fails, and logs queries slower than 1.5 s; callers run it on the thread
            // pool because the query blocks.
            try
            {
                var sw = Stopwatch.StartNew();
                string found = null;
                using (var searcher = new ManagementObjectSearcher("SELECT CommandLine FROM Win32_Process WHERE Name='msedgewebview2.exe'"))
                using (var results = searcher.Get())
                {
                    foreach (ManagementBaseObject o in results)
                    {
                        var cmd = o["CommandLine"] as string;
                        // Each WMI object is disposed as soon as its command line has been read.
                        o.Dispose();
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
            catch (Exception e)
            {
                StartLog("ตรวจ browser process ไม่ได้: " + e.GetType().Name + " " + e.Message);
                return null;
            }
        }

        //-------------------------------------------------------------- GPU crash handling
        private void NoteGpuFail(CoreWebView2ProcessFailedEventArgs e)
        {
            // Records a GPU process crash in memory and in gpu-fail.log, then starts every
            // recovery path: page push, redraw nudges, Intel reload, and a one-shot auto-check 15
            // s later. Crashes during those 15 s do not restart the timer.
            string reason = "?";
            int code = 0;
            // Reading Reason or ExitCode can throw; the crash is then recorded as "?" and 0.
            try { reason = e.Reason.ToString(); code = e.ExitCode; } catch { }
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            _gpuFailCount++;
            _gpuFails.Add("[" + now + ",\"" + reason + "\"," + code + "]");
            if (_gpuFails.Count > 5) _gpuFails.RemoveAt(0);
            try
            {
                var path = Path.Combine(Program.DataDir, "gpu-fail.log");
                var fi = new FileInfo(path);
                // Past 64 KB the log is copied over any previous .old file and restarted.
                if (fi.Exists && fi.Length > 65536)
                {
                    File.Copy(path, path + ".old", true);
                    File.Delete(path);
                }
                AppendShared(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " pid=" +
                    System.Diagnostics.Process.GetCurrentProcess().Id + " v" + Program.Version + " args=" + (_gpuArgsOn ? 1 : 0) +
                    " reason=" + reason + " exit=" + code + " angle=" + (_on12 ? "on12" : "d3d11") + "\r\n");
            }
            catch { }
            PushGpuFails();
            ScheduleRedrawNudge();
            ScheduleGpuReload();
            if (_gaTimer == null)
            {
                // One-shot timer: the Tick stops and disposes it and clears the field, so the next
                // crash can arm a new one.
                _gaTimer = new Timer { Interval = 15000 };
                _gaTimer.Tick += (s, ev) =>
                {
                    _gaTimer.Stop();
                    _gaTimer.Dispose();
                    _gaTimer = null;
                    GpuAutoCheck("crash");
                };
                _gaTimer.Start();
            }
        }

        private void ScheduleRedrawNudge()
        {
            // Each crash restarts the sequence from step 0, so the first nudge always comes 5 s
            // after the most recent crash.
            if (_nudgeTimer == null)
            {
                _nudgeTimer = new Timer();
                // Tick stops the timer before RedrawNudge runs; RedrawNudge re-arms it for the
                // next step. The returned task is not awaited.
                _nudgeTimer.Tick += (s, ev) => { _nudgeTimer.Stop(); RedrawNudge(); };
            }
            _nudgeTimer.Stop();
            _nudgeStep = 0;
            _nudgeTimer.Interval = RedrawNudgeAtMs[0];
            _nudgeTimer.Start();
        }

        /// <summary>
        /// Re-arms the timer before doing any work, so a skipped step still uses up its slot. After
        /// step 0 the interval is 20000 − 5000 = 15000; after the last step nothing is armed. The
        /// nudge shrinks the controller by one pixel for 250 ms and then restores it, making the
        /// whole frame redraw.
        /// </summary>
        private async Task RedrawNudge()
        {
            int step = _nudgeStep++;
            if (_nudgeStep < RedrawNudgeAtMs.Length)
            {
                _nudgeTimer.Interval = RedrawNudgeAtMs[_nudgeStep] - RedrawNudgeAtMs[step];
                _nudgeTimer.Start();
            }
            string tag = (step + 1) + "/" + RedrawNudgeAtMs.Length;
            var ctl = _ctl;
            if (ctl == null || _recreating || IsDisposed)
            {
                StartLog("GPU กลับแล้ว ⇒ ข้ามการสะกิดวาดใหม่ " + tag + " (กำลังเปิดหน้าเกมใหม่)");
                return;
            }
            if (WindowState == FormWindowState.Minimized || _minHidden)
            {
                StartLog("GPU กลับแล้ว ⇒ ข้ามการสะกิดวาดใหม่ " + tag + " (หน้าต่างพับอยู่)");
                return;
            }
            var r = ClientRectangle;
            // Client areas under 2 pixels are skipped without a log line, because the one-pixel
            // shrink needs room.
            if (r.Width < 2 || r.Height < 2) return;
            try
            {
                ctl.Bounds = new Rectangle(r.X, r.Y, r.Width, r.Height - 1);
                await Task.Delay(250);
                // If the controller was replaced during the delay, the old one is left alone.
                if (ctl != _ctl || IsDisposed) return;
                if (WindowState != FormWindowState.Minimized) ctl.Bounds = ClientRectangle;
                _nudgeCount++;
                StartLog("GPU กลับแล้ว ⇒ สะกิดวาดภาพใหม่ทั้งบาน " + tag + " " + r.Width + "x" + r.Height + " (ครั้งที่ " + _nudgeCount + ")");
            }
            catch (Exception e)
            {
                StartLog("สะกิดวาดภาพใหม่ไม่สำเร็จ " + tag + " " + e.GetType().Name + ": " + e.Message);
                try
                {
                    // Best effort to restore full bounds after a failure, but only on the same
                    // controller while not minimized.
                    if (ctl == _ctl && WindowState != FormWindowState.Minimized) ctl.Bounds = ClientRectangle;
                }
                catch { }
            }
        }

        private void ScheduleGpuReload()
        {
            // Applies only to Intel adapters. After two reloads inside the window, the game is
            // left to recover its own rendering.
            if (!IsIntelGpu()) return;
            var now = DateTime.Now;
            _gpuReloads.RemoveAll(t => now - t > GpuReloadWindow);
            if (_gpuReloads.Count >= GpuReloadMax)
            {
                StartLog("GPU ล่ม (Intel) ⇒ ไม่โหลดหน้าเกมใหม่ (โหลดไปแล้ว " + _gpuReloads.Count + " ครั้งใน 10 นาที) ใช้การกู้ภาพในเกมแทน");
                return;
            }
            int rank = WindowRank();
            // Delay is 6000 + rank × 5000 ms: the first window waits 6 s, the third 16 s, and rank
            // 9 (the cap) waits 51 s. Windows started later therefore reload later.
            int delay = GpuReloadFirstMs + rank * GpuReloadStepMs;
            if (_grTimer == null)
            {
                _grTimer = new Timer();
                // Every crash re-arms one timer, so bursts of crashes produce one reload. The
                // returned task is not awaited.
                _grTimer.Tick += (s, ev) => { _grTimer.Stop(); GpuReload("timer"); };
            }
            _grTimer.Stop();
            _grTimer.Interval = delay;
            _grTimer.Start();
            StartLog("GPU ล่ม (Intel) ⇒ จะโหลดหน้าเกมใหม่ใน " + delay + " ms (ลำดับหน้าต่าง " + rank + ")");
        }

        private static int WindowRank()
        {
            try
            {
                // Counts other processes with the same name that started earlier, or at the same
                // time with a lower id. Processes that cannot be read are skipped, every Process
                // is disposed, and any failure yields rank 0.
                using (var me = System.Diagnostics.Process.GetCurrentProcess())
                {
                    var started = me.StartTime;
                    int earlier = 0;
                    foreach (var p in System.Diagnostics.Process.GetProcessesByName(me.ProcessName))
                    {
                        try
                        {
                            if (p.Id != me.Id && (p.StartTime < started || p.StartTime == started && p.Id < me.Id)) earlier++;
                        }
                        catch { }
                        finally { p.Dispose(); }
                    }
                    return Math.Min(earlier, 9);
                }
            }
            catch { return 0; }
        }

        private async Task GpuReload(string why)
        {
            // Works on the WebView captured here and stops if it has been replaced or is being
            // recreated.
            var web = _web;
            if (web == null || _recreating || IsDisposed)
            {
                StartLog("GPU ล่ม ⇒ ข้ามการโหลดหน้าเกมใหม่ (กำลังเปิดหน้าเกมใหม่อยู่แล้ว)");
                return;
            }
            // While minimized the reload is deferred; SyncMinimized calls this again with
            // "restore". The pending flag also keeps the log line to one entry.
            if (WindowState == FormWindowState.Minimized || _minHidden)
            {
                if (!_grPending) StartLog("GPU ล่ม ⇒ หน้าต่างพับอยู่ จะโหลดหน้าเกมใหม่ตอนกาง");
                _grPending = true;
                return;
            }
            _grPending = false;
            var now = DateTime.Now;
            // The cap is checked again because time has passed since scheduling and the restore
            // path skips ScheduleGpuReload.
            _gpuReloads.RemoveAll(t => now - t > GpuReloadWindow);
            if (_gpuReloads.Count >= GpuReloadMax)
            {
                StartLog("GPU ล่ม ⇒ ไม่โหลดหน้าเกมใหม่ (" + why + " · โหลดไปแล้ว " + _gpuReloads.Count + " ครั้งใน 10 นาที)");
                return;
            }
            // Counted before Reload runs, so a reload that throws still uses up one of the two
            // slots.
            _gpuReloads.Add(now);
            // Pending nudges are stopped because the reload redraws everything.
            _nudgeTimer?.Stop();
            try { await web.ExecuteScriptAsync(NoUnloadPromptJs); } catch { }
            // The script await may outlast the controller; a replaced or disposed one is left
            // alone.
            if (web != _web || IsDisposed) return;
            try
            {
                web.Reload();
                StartLog("GPU ล่ม (Intel) ⇒ โหลดหน้าเกมใหม่ (" + why + " · ครั้งที่ " + _gpuReloads.Count + " ใน 10 นาที)");
            }
            catch (Exception e)
            {
                StartLog("โหลดหน้าเกมใหม่หลัง GPU ล่มไม่สำเร็จ " + e.GetType().Name + ": " + e.Message);
            }
        }

        private void OnProcessFailed(object sender, CoreWebView2ProcessFailedEventArgs e)
        {
            // GPU crashes go to NoteGpuFail, renderer crashes reload at once, and browser exits
            // are recovered through the UI message queue. Other failure kinds are ignored.
            if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.GpuProcessExited)
            {
                NoteGpuFail(e);
                return;
            }
            if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessExited)
            {
                _web.Reload();
                return;
            }
            if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited)
            {
                // Events from an older CoreWebView2 that has already been replaced are ignored.
                if (sender != _web) return;
                string reason = "?";
                int code = 0;
                try { reason = e.Reason.ToString(); code = e.ExitCode; } catch { }
                BeginInvoke(new Action(() => RecoverBrowserExit(reason + " exit=" + code)));
            }
        }

        private async Task RecoverBrowserExit(string why)
        {
            // Exits older than 10 minutes are dropped before counting. The third exit within that
            // span waits 60 s before restarting; earlier ones wait 1 s. For example, exits at
            // minutes 0, 4 and 9 make the third wait a minute.
            var now = DateTime.Now;
            _browserExits.RemoveAll(t => (now - t).TotalMinutes > 10);
            _browserExits.Add(now);
            int delay = _browserExits.Count >= 3 ? 60000 : 1000;
            await RecreateWebView("browser process ดับ (" + why + ") ครั้งที่ " + _browserExits.Count + " ใน 10 นาที", false, delay,
                delay > 1000 ? "เกมหยุดทำงาน กำลังเปิดใหม่ใน 1 นาที …" : "กำลังเปิดเกมใหม่ …");
        }

        private void AskGpuMode()
        {
            // want is what gpu.ini requests, which can differ from _on12 if another window's
            // browser process set the mode. The prompt defaults to No, and a confirmed choice
            // flips want.
            bool want = GpuMode.WantOn12;
            string text = "โหมดวาดภาพที่ใช้อยู่ตอนนี้: " + (_on12 ? "D3D11on12 (โหมดสำหรับการ์ดจอ Intel)" : "D3D11 (ปกติ)") + "\n\n" +
                (want ? "ต้องการกลับไปใช้โหมดปกติ (D3D11) หรือไม่?"
                      : "ต้องการเปลี่ยนเป็นโหมด D3D11on12 หรือไม่?\nโหมดนี้ทำไว้สำหรับการ์ดจอ Intel ที่ภาพหลุด (Graphics Context Lost) บ่อย\nถ้าเปิดแล้วเกมแสดงภาพไม่ได้ ระบบจะกลับเป็นโหมดปกติให้เอง") +
                "\n\nมีผลเมื่อปิดเกมทุกหน้าต่างแล้วเปิดใหม่";
            if (MessageBox.Show(this, text, "Play SynoRel", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            // Flags take effect only when a browser process starts, so the change waits until
            // every window sharing it has closed.
            GpuMode.Set(!want, "hotkey", want ? "off" : null);
            StartLog("ผู้เล่นเปลี่ยนโหมดใน gpu.ini เป็น on12=" + (want ? 0 : 1) + " (ตอนนี้ใช้ " + (_on12 ? 1 : 0) + ")");
            MessageBox.Show(this, "บันทึกแล้ว\n\nปิดเกมทุกหน้าต่างแล้วเปิดใหม่ เพื่อใช้โหมด " + (!want ? "D3D11on12" : "ปกติ (D3D11)"),
                "Play SynoRel", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Runs once per controller after the first successful navigation and a 1.5 s pause. It
        /// records the renderer, derives _angleText and publishes it. When on12 produced a bad
        /// renderer it switches the config to D3D11 and recreates; otherwise it runs the
        /// auto-check.
        /// </summary>
        private async Task ProbeWebGl()
        {
            string r;
            try
            {
                await Task.Delay(1500);
                if (_web == null) return;
                r = await _web.ExecuteScriptAsync(ProbeJs);
            }
            catch (Exception e)
            {
                StartLog("ตรวจ WebGL ไม่ได้ " + e.GetType().Name);
                return;
            }
            // ExecuteScriptAsync returns JSON, so a quoted result is unwrapped, with only \" and
            // \\ unescaped; other escapes stay as they are.
            if (r != null && r.Length >= 2 && r[0] == '"' && r[r.Length - 1] == '"') r = r.Substring(1, r.Length - 2).Replace("\\\"", "\"").Replace("\\\\", "\\");
            r = r ?? "null";
            // With the FakeOn12Bad option, an on12 session reports "none", which drives the
            // fallback below.
            if (_on12 && _opt.FakeOn12Bad)
            {
                r = "none";
                StartLog("--gpu-fake-on12-bad ⇒ ถือว่า on12 วาดภาพไม่ได้");
            }
            // Bad means no context, a null result, a script error, or SwiftShader (software
            // rendering).
            bool bad = r == "none" || r == "null" || r.StartsWith("err", StringComparison.Ordinal) || r.IndexOf("SwiftShader", StringComparison.OrdinalIgnoreCase) >= 0;
            _renderer = r;
            var st = GpuMode.Read();
            // Off on12: d3d11r when Auto is "off", d3d11p when gpu.ini asks for on12 but the
            // running process lacks it, and d3d11 otherwise. On on12: on12a or on12 when the
            // renderer names 11on12 (on12a if switched automatically), else on12-bad or on12?.
            if (!_on12) _angleText = st.Auto == "off" ? "d3d11r" : st.On12 ? "d3d11p" : "d3d11";
            else if (r.IndexOf("11on12", StringComparison.OrdinalIgnoreCase) >= 0) _angleText = st.Auto == "on12" ? "on12a" : "on12";
            else _angleText = bad ? "on12-bad" : "on12?";
            StartLog("WebGL " + (_on12 ? "on12" : "d3d11") + ": " + r);
            PushGpuMem();
            if (!(_on12 && bad)) GpuAutoCheck("start");
            if (_on12 && bad)
            {
                GpuMode.Set(false, "probe-fail " + r, "off");
                RecoverToD3D11(r);
            }
        }

        private bool IsIntelGpu()
        {
            // Before the first probe only the forcing option can make this true.
            return _opt.GpuVendorIntel || _renderer != null && _renderer.IndexOf("Intel", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Intel only, one check at a time per window (_gaBusy) and across windows (an exclusive
        /// lock file). In on12 mode that was switched automatically, it reverts once on12 crashes
        /// reach the number of D3D11 crashes that caused the switch, with a minimum of two. In
        /// D3D11 mode, two or more crashes within 72 h start a separate on12 probe, whose result
        /// either enables on12 or marks it "off" for good.
        /// </summary>
        private async Task GpuAutoCheck(string why)
        {
            if (_gaBusy || _web == null || !IsIntelGpu()) return;
            _gaBusy = true;
            FileStream lk = null;
            try
            {
                try { lk = new FileStream(Path.Combine(Program.DataDir, "gpuauto.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
                catch (IOException) { return; }   // หน้าต่างของ SynoRel อีกบานกำลังเช็คอยู่
                var st = GpuMode.Read();
                var since = DateTime.Now.AddHours(-GaWindowHours);
                var evs = GpuCrashLog.Events();
                if (st.On12)
                {
                    if (st.Auto != "on12") return;    // คนสั่ง on12 เอง — ไม่ยุ่ง
                    // AutoAt is Unix milliseconds, and 0 means unknown. A switch time later than
                    // the 72 h start narrows the count to after the switch.
                    var at = st.AutoAt > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(st.AutoAt).LocalDateTime : DateTime.MinValue;
                    if (at > since) since = at;       // นับเฉพาะหลังเปิด on12
                    // For example, a switch made after 4 D3D11 crashes reverts at 4 on12 crashes;
                    // AutoBefore 0 still requires 2.
                    int fails = evs.Count(e => e.On12 && e.At >= since), need = Math.Max(2, st.AutoBefore);
                    if (fails >= need)
                    {
                        GpuMode.Set(false, "auto-revert on12 ล่ม " + fails + " ครั้ง (ก่อนเปลี่ยน " + st.AutoBefore + ")", "off");
                        StartLog("GpuAuto(" + why + "): D3D11on12 ล่ม " + fails + " ครั้ง ไม่น้อยกว่าเดิม (" + st.AutoBefore + ") ⇒ กลับโหมดปกติ (มีผลรอบเปิดเกมใหม่ทุกจอ) ไม่ลองอีก");
                    }
                    return;
                }
                if (st.Auto == "off") return;
                int fails11 = evs.Count(e => !e.On12 && e.At >= since);
                if (fails11 < 2) return;
                // The probe can take up to about 35 s of timeouts, and the lock file stays held
                // throughout.
                var str = await ProbeOn12Separate();
                // The probe passes only when the renderer names 11on12 and is not SwiftShader.
                bool ok = str.IndexOf("11on12", StringComparison.OrdinalIgnoreCase) >= 0 && str.IndexOf("SwiftShader", StringComparison.OrdinalIgnoreCase) < 0;
                if (ok)
                {
                    GpuMode.Set(true, "auto d3d11 ล่ม " + fails11 + " ครั้งใน " + GaWindowHours + " ชม.", "on12",
                        DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), fails11);
                    StartLog("GpuAuto(" + why + "): โหมดปกติล่ม " + fails11 + " ครั้งใน " + GaWindowHours + " ชม. · ทดสอบแยกผ่าน (" + str + ") ⇒ เปิด D3D11on12 ให้ (มีผลรอบเปิดเกมใหม่ทุกจอ)");
                }
                else
                {
                    GpuMode.Set(false, "auto-probe-bad " + str, "off");   // เครื่องนี้ on12 ใช้ไม่ได้แน่ = จดไว้อย่าลองอีก
                    StartLog("GpuAuto(" + why + "): ทดสอบ D3D11on12 แยกไม่ผ่าน (" + str + ") ⇒ คงโหมดปกติ ไม่ลองอีก");
                }
                // Once a probe has produced _angleText and this window runs D3D11, the page is
                // told whether on12 is now pending (d3d11p) or refused (d3d11r).
                if (_angleText != null && !_on12)
                {
                    _angleText = ok ? "d3d11p" : "d3d11r";
                    PushGpuMem();
                }
            }
            catch (Exception e) { StartLog("GpuAuto(" + why + ") ล้ม: " + e.GetType().Name + " " + e.Message); }
            finally { lk?.Dispose(); _gaBusy = false; }
        }

        private async Task<string> ProbeOn12Separate()
        {
            // A throwaway environment in its own data folder, with only the on12 flag, starts a
            // fresh browser process regardless of the main one. It returns the renderer string or
            // a "timeout create", "timeout nav" or "err Type 0xHRESULT" text.
            var udf = Path.Combine(Program.DataDir, ProbeUdfName);
            var exited = new TaskCompletionSource<bool>();
            var sw = Stopwatch.StartNew();
            Form host = null; CoreWebView2Controller tmp = null; CoreWebView2Environment env = null;
            IntPtr h = IntPtr.Zero;
            try
            {
                host = new Form { ShowInTaskbar = false, FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual,
                    Location = new Point(-32000, -32000), Size = new Size(64, 64) };
                // Reading Handle creates the window now, before the controller is attached to it.
                h = host.Handle;
                var opt = new CoreWebView2EnvironmentOptions(AngleOn12, null, null, false, null);
                env = await CoreWebView2Environment.CreateAsync(null, udf, opt);
                env.BrowserProcessExited += (s, e) => exited.TrySetResult(true);
                var create = env.CreateCoreWebView2ControllerAsync(h);
                if (await Task.WhenAny(create, Task.Delay(20000)) != create) return "timeout create";
                tmp = await create;
                var nav = new TaskCompletionSource<bool>();
                tmp.CoreWebView2.NavigationCompleted += (s, e) => nav.TrySetResult(e.IsSuccess);
                tmp.CoreWebView2.NavigateToString("<!doctype html><title>probe</title>");
                if (await Task.WhenAny(nav.Task, Task.Delay(15000)) != nav.Task) return "timeout nav";
                var r = await tmp.CoreWebView2.ExecuteScriptAsync(ProbeJs);
                if (r != null && r.Length >= 2 && r[0] == '"' && r[r.Length - 1] == '"') r = r.Substring(1, r.Length - 2).Replace("\\\"", "\"").Replace("\\\\", "\\");
                return r ?? "null";
            }
            catch (Exception e) { return "err " + e.GetType().Name + " 0x" + e.HResult.ToString("X8"); }
            finally
            {
                try { tmp?.Close(); } catch { }
                host?.Dispose();
                StartLog("ทดสอบ D3D11on12 แยกใช้เวลา " + sw.ElapsedMilliseconds + " ms");
                // Waits up to 15 s for the probe's browser process to exit before deleting its
                // folder, whose files are in use while it runs. Delete errors are ignored.
                if (env != null) _ = Task.Run(async () =>
                {
                    await Task.WhenAny(exited.Task, Task.Delay(15000));
                    try { System.IO.Directory.Delete(udf, true); } catch { }
                });
            }
        }

        private Task RecoverToD3D11(string why)
        {
            // Waits for the on12 browser process to go away instead of using a fixed delay.
            return RecreateWebView("D3D11on12 วาดภาพไม่ได้ (" + why + ") ⇒ รอ browser ตัวเดิมปิด ใช้โหมดปกติ", true, 0, "กำลังเปิดเกมใหม่ …");
        }

        private static string JsStr(string s)
        {
            // Prepares text for a single-quoted JS literal: null becomes empty, backslashes and
            // quotes are escaped, and CR and LF become spaces.
            return (s ?? "").Replace("\\", "\\\\").Replace("'", "\\'").Replace("\r", " ").Replace("\n", " ");
        }

        private void StartGpuMem()
        {
            // Started once per form. The timer outlives controller recreation because every tick
            // re-checks _web. GpuSampleSec must be positive, both for the timer interval and for
            // the division in SampleGpuMem.
            if (_gmTimer != null) return;
            _gmTimer = new Timer { Interval = _opt.GpuSampleSec * 1000 };
            _gmTimer.Tick += (s, e) => { SampleGpuMem(); SampleNet(); };
            _gmTimer.Start();
            NetInfo.FakeWifi = _opt.NetFakeWifi;
            // Network info is sampled immediately; GPU memory waits for the first tick.
            SampleNet();
        }

        private async void SampleNet()
        {
            // Async void with a busy flag, so overlapping ticks skip instead of queueing. A null
            // result keeps the previous value.
            if (_netBusy || _web == null) return;
            _netBusy = true;
            try { var j = await NetInfo.GetAsync(_opt.Url.Host); if (j != null) { _netJs = j; PushGpuMem(); } }
            catch { }
            finally { _netBusy = false; }
        }

        /// <summary>
        /// Rounds bytes to the nearest MiB: 1572864 becomes 2 and 1048575 becomes 1. A negative
        /// value means unknown and maps to −1.
        /// </summary>
        private static long Mb(long bytes) { return bytes < 0 ? -1 : (bytes + (1 << 20) / 2) / (1 << 20); }

        private async void SampleGpuMem()
        {
            // Sampling stops for good after five consecutive failures; a success resets the count.
            if (_gmBusy || _web == null || _gmFails >= 5) return;
            _gmBusy = true;
            try
            {
                int pid = 0;
                try
                {
                    // The GPU process id comes from the environment's process list; 0 when there
                    // is none or the call fails. GpuMem.Read then runs off the UI thread.
                    var infos = _web.Environment.GetProcessInfos();
                    foreach (CoreWebView2ProcessInfo inf in infos)
                        if (inf.Kind == CoreWebView2ProcessKind.Gpu) { pid = inf.ProcessId; break; }
                }
                catch { }
                var s = await Task.Run(() => GpuMem.Read(pid));
                // Only changes between two non-zero ids are counted, so pc tracks replacements of
                // the GPU process.
                if (pid > 0 && _gmLastPid > 0 && pid != _gmLastPid) _gmPidChanges++;
                if (pid > 0) _gmLastPid = pid;
                _gmErr = s.Err; _gmN++;
                long d = Mb(s.Ded), sh = Mb(s.Shr), ad = Mb(s.AdDed), ash = Mb(s.AdShr), fr = Mb(s.FreeRam);
                _gmMaxD = Math.Max(_gmMaxD, d); _gmMaxS = Math.Max(_gmMaxS, sh); _gmMaxAs = Math.Max(_gmMaxAs, ash);
                // History is taken about every 300 s: at 10 s sampling, the first sample and then
                // every 30th; at 600 s, every sample. Only the last 24 entries are kept.
                int every = Math.Max(1, 300 / _opt.GpuSampleSec);
                if (_gmN == 1 || _gmN % every == 0)
                {
                    _gmHist.Add("[" + (long)_gmClock.Elapsed.TotalMinutes + "," + d + "," + sh + "," + ash + "," + fr + "]");
                    if (_gmHist.Count > 24) _gmHist.RemoveAt(0);
                }
                var inv = System.Globalization.CultureInfo.InvariantCulture;
                _gmJs = "{t:" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString(inv) +
                    ",d:" + d + ",s:" + sh + ",p:" + Mb(s.Priv) + ",ad:" + ad + ",as:" + ash + ",fr:" + fr + ",tr:" + Mb(s.TotalRam) +
                    ",ld:" + s.Load + ",md:" + _gmMaxD + ",ms:" + _gmMaxS + ",mas:" + _gmMaxAs +
                    ",n:" + _gmN + ",pc:" + _gmPidChanges + (_gmErr != null ? ",e:'" + JsStr(_gmErr) + "'" : "") +
                    ",h:[" + string.Join(",", _gmHist) + "]}";
                _gmFails = 0;
                PushGpuMem();
            }
            catch (Exception e)
            {
                _gmFails++; _gmErr = e.GetType().Name;
                // If the very first sample fails, a minimal object with n:0 and the error is still
                // pushed, so the page can show why data is absent.
                if (_gmJs == null) { _gmJs = "{t:" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString(System.Globalization.CultureInfo.InvariantCulture) + ",n:0,e:'" + JsStr(_gmErr) + "'}"; PushGpuMem(); }
            }
            finally { _gmBusy = false; }
        }

        private void PushGpuMem()
        {
            // Does nothing until at least one of the three values exists. Each present value is
            // assigned on window.SynoRelWin only if that object exists, and the script is not
            // awaited.
            if (_web == null || _gmJs == null && _angleText == null && _netJs == null) return;
            var js = "if(window.SynoRelWin){" +
                (_gmJs != null ? "window.SynoRelWin.gpuMem=" + _gmJs + ";" : "") +
                (_netJs != null ? "window.SynoRelWin.net=" + _netJs + ";" : "") +
                (_angleText != null ? "window.SynoRelWin.angle='" + _angleText + "';" : "") + "}";
            try { _web.ExecuteScriptAsync(js); } catch { }
        }

        private void PushGpuFails()
        {
            if (_web == null || _gpuFailCount == 0) return;
            // n is the total crash count and l holds up to the last five entries.
            var js = "if(window.SynoRelWin)window.SynoRelWin.gpuFail={n:" + _gpuFailCount + ",l:[" + string.Join(",", _gpuFails) + "]};";
            try { _web.ExecuteScriptAsync(js); } catch { }
        }

        //-------------------------------------------------------------- WebView2
        private async Task InitWebView()
        {
            Loader.Prepare();
            var udf = Path.Combine(Program.DataDir, "WebView2");
            // Another game window may already have a browser process on this folder; copying its
            // flags keeps the new environment consistent with the running process.
            var running = await Task.Run(() => RunningBrowserCmd(udf));
            bool wantOn12 = GpuMode.WantOn12;
            if (running != null)
            {
                // The first GPU flag marks whether the running process was started with the full
                // GPU set.
                _gpuArgsOn = running.IndexOf(GpuArgs[0], StringComparison.Ordinal) >= 0;
                _on12 = running.IndexOf(AngleOn12, StringComparison.Ordinal) >= 0;
                if (!_gpuArgsOn) StartLog("browser process เดิมไม่มี GpuArgs ⇒ ใช้ตัวเลือกชุดเก่า");
                if (_on12 != wantOn12)
                    StartLog("gpu.ini ขอ on12=" + (wantOn12 ? 1 : 0) + " แต่ browser process ที่เปิดอยู่ใช้ " + (_on12 ? 1 : 0) + " ⇒ ตามตัวที่เปิดอยู่");
            }
            else
            {
                _gpuArgsOn = true;
                _on12 = wantOn12;
            }
            // If on12 creation fails while starting our own browser process, and the runtime
            // exists, gpu.ini is set off and creation is retried once without on12. A second
            // failure propagates to the caller.
            try { _ctl = await CreateController(udf, _gpuArgsOn, _on12); }
            catch (Exception ex) when (_on12 && running == null && ex is WebView2RuntimeNotFoundException == false)
            {
                StartLog("เปิดด้วย D3D11on12 ไม่สำเร็จ 0x" + ex.HResult.ToString("X8") + " " + ex.Message + " ⇒ กลับโหมดเดิม");
                GpuMode.Set(false, "create-fail", "off");
                _on12 = false;
                _ctl = await CreateController(udf, _gpuArgsOn, false);
            }
            _ctl.DefaultBackgroundColor = Color.Black;
            _ctl.Bounds = ClientRectangle;
            // _minHidden resets for the new controller; SyncMinimized then hides it if the form is
            // minimized now.
            _minHidden = false;
            SyncMinimized();
            _web = _ctl.CoreWebView2;
            var st = _web.Settings;
            // Browser accelerators are off so OnAcceleratorKey can apply its own keys. DevTools is
            // enabled only with a debug port.
            st.AreBrowserAcceleratorKeysEnabled = false;
            st.AreDefaultContextMenusEnabled = false;
            st.AreDevToolsEnabled = _opt.DebugPort > 0;
            st.IsZoomControlEnabled = false;
            st.IsPinchZoomEnabled = false;
            st.IsStatusBarEnabled = false;
            st.IsPasswordAutosaveEnabled = false;
            st.IsGeneralAutofillEnabled = false;
            st.UserAgent = st.UserAgent + " SynoRelWin/" + Program.Version;

            _ctl.AcceleratorKeyPressed += OnAcceleratorKey;
            _web.NavigationStarting += OnNavigationStarting;
            _web.NewWindowRequested += OnNewWindow;
            _web.WindowCloseRequested += (o, e) => Close();
            // A page element entering or leaving fullscreen drives the form's fullscreen.
            _web.ContainsFullScreenElementChanged += (o, e) => SetFullscreen(_web.ContainsFullScreenElement);
            _web.ProcessFailed += OnProcessFailed;

            // Sets the screensize default to 'full' only when the top frame has no stored value.
            await _web.AddScriptToExecuteOnDocumentCreatedAsync(
                "try{if(window.top===window&&!localStorage.getItem('synorel.screensize'))localStorage.setItem('synorel.screensize','full')}catch(e){}");
            // Defines SynoRelWin before the manual-update script, whose code only acts when
            // window.SynoRelWin exists.
            await _web.AddScriptToExecuteOnDocumentCreatedAsync(
                "if(window.top===window)window.SynoRelWin={version:'" + Program.Version + "',windowSize:true,autoUpdate:true,powerSaveMemory:true,gpuArgs:" + (_gpuArgsOn ? "true" : "false") + ",angle:'" + (_on12 ? "on12" : "d3d11") + "'};");
            if (_manualUpdate != null)    // รู้ตัวตั้งแต่เริ่ม = แปะให้ทุกหน้า
                await _web.AddScriptToExecuteOnDocumentCreatedAsync(ManualUpdateScript(_manualUpdate));
            _web.WebMessageReceived += OnWebMessage;
            // Every completed navigation gets a new document, so crash and memory state are pushed
            // again. The first successful one also starts ProbeWebGl, which is not awaited.
            _web.NavigationCompleted += (o, e) => { PushGpuFails(); PushGpuMem(); if (e.IsSuccess && !_probed) { _probed = true; ProbeWebGl(); } };
            _web.Navigate(_opt.Url.AbsoluteUri);
            _ctl.MoveFocus(CoreWebView2MoveFocusReason.Programmatic);
            StartGpuMem();
            // _updateLater is set when the startup fetch failed; the retry runs once and is not
            // awaited.
            if (_updateLater) { _updateLater = false; UpdateInBackground(); }  // เน็ตช้าตอนเปิด: เช็ค+โหลดของใหม่ระหว่างเล่น
        }

        private Task<CoreWebView2Controller> CreateController(string udf, bool gpuArgs, bool on12)
        {
            // The fixed flags let media autoplay and keep timers and rendering running while the
            // window is in the background or covered.
            var args = new List<string> { "--autoplay-policy=no-user-gesture-required", "--disable-background-timer-throttling",
                "--disable-renderer-backgrounding", "--disable-backgrounding-occluded-windows" };
            if (gpuArgs) args.AddRange(GpuArgs);
            if (on12) args.Add(AngleOn12);
            // All flags are joined with spaces into a single argument string.
            if (_opt.DebugPort > 0) args.Add("--remote-debugging-port=" + _opt.DebugPort);
            return CreateControllerWith(udf, string.Join(" ", args));
        }

        private async Task<CoreWebView2Controller> CreateControllerWith(string udf, string args)
        {
            // A null browser folder uses the installed runtime; the controller is parented to this
            // form's handle.
            var options = new CoreWebView2EnvironmentOptions(args, null, null, false, null);
            var env = await CoreWebView2Environment.CreateAsync(null, udf, options);
            return await env.CreateCoreWebView2ControllerAsync(Handle);
        }

        private async Task RecreateWebView(string why, bool waitOn12Gone, int delayMs, string statusText)
        {
            // Re-entrant calls return at once, and _recreating is cleared in finally whatever
            // happens.
            if (_recreating) return;
            _recreating = true;
            var udf = Path.Combine(Program.DataDir, "WebView2");
            try
            {

            StartLog(why + " ⇒ ปิดหน้าเกม แล้วเปิดใหม่เอง (ไม่มีกล่องถาม)");
            // Fields are cleared before Close so handlers see no WebView. _probed is reset so the
            // new controller is probed again, and _angleText stays empty until then.
            var old = _ctl; _ctl = null; _web = null; _probed = false;
            _angleText = null;
            try { old?.Close(); } catch { }
            ShowStatus(statusText);
            var sw = Stopwatch.StartNew();
            // Polls every 500 ms, for up to 60 s, until no browser process on the folder carries
            // the on12 flag; another window may already have restarted it without on12.
            if (waitOn12Gone)
            {
                string cmd = null;
                while (sw.ElapsedMilliseconds < 60000)
                {
                    cmd = await Task.Run(() => RunningBrowserCmd(udf));
                    if (cmd == null || cmd.IndexOf(AngleOn12, StringComparison.Ordinal) < 0) break;
                    await Task.Delay(500);
                }
                StartLog("browser ตัวเดิม" + (cmd == null ? "ปิดแล้ว" : cmd.IndexOf(AngleOn12, StringComparison.Ordinal) < 0 ? " = โหมดปกติแล้ว (จออื่นเปิดใหม่ก่อน)" : "ยังไม่ปิดใน 60 วิ") + " หลัง " + sw.ElapsedMilliseconds + " ms ⇒ เปิดหน้าเกมใหม่");
            }
            else
            {
                await Task.Delay(delayMs);
                StartLog("รอ " + sw.ElapsedMilliseconds + " ms ⇒ เปิดหน้าเกมใหม่");
            }
            // Up to three attempts 2 s apart. A missing runtime is not retried, and the third
            // failure falls to the outer catch, which shows the failure dialog and closes.
            for (int attempt = 1; ; attempt++)
            {
                try { await InitWebView(); break; }
                catch (Exception ex) when (attempt < 3 && ex is WebView2RuntimeNotFoundException == false)
                {
                    StartLog("เปิดหน้าเกมใหม่ครั้งที่ " + attempt + " ไม่ขึ้น 0x" + ex.HResult.ToString("X8") + " " + ex.Message + " ⇒ ลองใหม่");
                    // InitWebView may have set _ctl before failing; that half-built controller is
                    // closed.
                    var half = _ctl; _ctl = null; _web = null;
                    try { half?.Close(); } catch { }
                    await Task.Delay(2000);
                }
            }
            HideStatus();
            }
            catch (Exception e)
            {
                StartLog("เปิดหน้าเกมใหม่ไม่สำเร็จ 0x" + e.HResult.ToString("X8") + " " + e.GetType().Name + ": " + e.Message);
                HideStatus();
                ShowStartFailure("เปิดเกมไม่สำเร็จ\n\n" + e.Message, offerInstall: false);
                Close();
            }
            finally { _recreating = false; }
        }

        private Updater.Info _manualUpdate;
        private bool _updateLater;

        //-------------------------------------------------------------- window
        internal void SetFullscreen(bool on)
        {
            // Repeated calls with the current state return at once. Entering saves the normal
            // bounds (RestoreBounds when maximized) and then covers the whole monitor, taskbar
            // included. Leaving restores the border, bounds and maximized state, and exits page
            // fullscreen, whose change event calls back here as a no-op.
            if (on == _fullscreen) return;
            _fullscreen = on;
            SuspendLayout();
            if (on)
            {
                _preState = WindowState;
                _preBounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
                FormBorderStyle = FormBorderStyle.None;
                // The window goes to Normal before Bounds is set, so the assignment sizes the
                // window itself.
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

        internal bool IsFullscreen => _fullscreen;

        /// <summary>
        /// Bounds to save for the next launch: pre-fullscreen bounds, or RestoreBounds when
        /// minimized or maximized.
        /// </summary>
        internal Rectangle NormalBounds
        {
            get
            {
                if (_fullscreen) return _preBounds;
                return WindowState != FormWindowState.Normal ? RestoreBounds : Bounds;
            }
        }

        internal bool NormalMaximized
        {
            get
            {
                if (_fullscreen) return _preState == FormWindowState.Maximized;
                return WindowState == FormWindowState.Maximized;
            }
        }

        /// <summary>
        /// Other messages, including other system commands, reach the base handler. The low four
        /// bits of the command are masked off before comparing.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            // WM_SYSCOMMAND / SC_KEYMENU: ไม่ให้ Alt เปิดเมนูระบบของหน้าต่าง
            if (m.Msg == 0x0112 && ((int)m.WParam & 0xFFF0) == 0xF100) return;
            base.WndProc(ref m);
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // Skipped while minimized, when the client rectangle is empty.
            if (_ctl != null && WindowState != FormWindowState.Minimized) _ctl.Bounds = ClientRectangle;
            SyncMinimized();
        }

        /// <summary>
        /// Only state changes reach the API; a zero return is logged as a failure. SyncMinimized
        /// turns keep-awake on while the window is minimized.
        /// </summary>
        private void SyncNoSleep(bool on)
        {
            if (on == _noSleep) return;
            uint result = 0;
            try { result = SetThreadExecutionState(on ? ES_CONTINUOUS | ES_SYSTEM_REQUIRED : ES_CONTINUOUS); } catch { }
            _noSleep = on;
            StartLog("กันเครื่องพัก: " + (on ? "เปิด" : "ปิด") + (result == 0 ? " (ไม่สำเร็จ)" : ""));
        }

        private void SyncMinimized()
        {
            // Keep-awake follows the minimized state even before a controller exists. The
            // controller is hidden while minimized, so it stops rendering. On restore its bounds
            // are refreshed and any deferred GPU reload runs.
            bool min = WindowState == FormWindowState.Minimized;
            SyncNoSleep(min);
            if (_ctl == null || min == _minHidden) return;
            _minHidden = min;
            StartLog(min ? "พับหน้าต่าง ⇒ หยุดวาดภาพจอนี้" : "กางหน้าต่าง ⇒ วาดภาพต่อ");
            try
            {
                _ctl.IsVisible = !min;
                if (!min) _ctl.Bounds = ClientRectangle;
            }
            catch { }
            if (!min && _grPending) BeginInvoke(new Action(() => GpuReload("restore")));
        }

        /// <summary>
        /// The controller is told when the parent window moves, and focus returns to the web
        /// content when the form is activated.
        /// </summary>
        protected override void OnMove(EventArgs e) { base.OnMove(e); _ctl?.NotifyParentWindowPositionChanged(); }
        protected override void OnActivated(EventArgs e) { base.OnActivated(e); _ctl?.MoveFocus(CoreWebView2MoveFocusReason.Programmatic); }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Placement is saved before closing, while fullscreen state is still readable.
            WindowSettings.Save(this);
            base.OnFormClosing(e);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            _ctl?.Close();
            base.OnFormClosed(e);
        }

        private static void OpenExternal(string url)
        {
            Uri u;
            // Only absolute http and https URLs open, in the default browser through the shell;
            // anything else, and any launch error, is ignored.
            if (!Uri.TryCreate(url, UriKind.Absolute, out u) || (u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps)) return;
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(u.AbsoluteUri) { UseShellExecute = true }); }
            catch { }
        }
    }
}

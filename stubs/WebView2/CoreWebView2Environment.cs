// Stand-in for the WebView2 runtime (Microsoft.Web.WebView2.Core), for machines where the Edge
// runtime cannot run. It renders nothing. Its browser, GPU and renderer processes are placeholders:
// a copy of the system's shell named msedgewebview2 in the user data folder, looping while the host
// lives. When one of them exits, the events the runtime raises are raised on the UI thread.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
        private const string ProcessName = "msedgewebview2";
        private static string _loaderFolder;

        private readonly string _udf, _args;
        private readonly SynchronizationContext _ui;
        private readonly List<CoreWebView2Controller> _controllers = new List<CoreWebView2Controller>();
        private Process _browser, _gpu;
        private bool _ended;

        public event EventHandler<CoreWebView2BrowserProcessExitedEventArgs> BrowserProcessExited;

        private CoreWebView2Environment(string udf, string args)
        {
            _udf = udf;
            _args = args ?? "";
            _ui = SynchronizationContext.Current;
            Directory.CreateDirectory(udf);
            _browser = Spawn("--user-data-dir=\"" + udf + "\" " + _args);
            _gpu = Spawn("--type=gpu-process");
        }

        public static async Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            await Task.Yield();
            CheckFolder(browserExecutableFolder);
            return new CoreWebView2Environment(userDataFolder ?? Path.Combine(Path.GetTempPath(), "WebView2"), options?.AdditionalBrowserArguments);
        }

        public static string GetAvailableBrowserVersionString(string browserExecutableFolder)
        {
            CheckFolder(browserExecutableFolder);
            return Version;
        }

        public static void SetLoaderDllFolderPath(string folderPath) { _loaderFolder = folderPath; }

        public string BrowserVersionString { get { return Version; } }

        public async Task<CoreWebView2Controller> CreateCoreWebView2ControllerAsync(IntPtr ParentWindow)
        {
            await Task.Yield();
            var ctl = new CoreWebView2Controller(this, ParentWindow);
            _controllers.Add(ctl);
            ctl.Renderer = Spawn("--type=renderer");
            return ctl;
        }

        public IReadOnlyList<CoreWebView2ProcessInfo> GetProcessInfos()
        {
            return GetProcessExtendedInfos().Select(x => x.ProcessInfo).ToList();
        }

        public Task<IReadOnlyList<CoreWebView2ProcessExtendedInfo>> GetProcessExtendedInfosAsync()
        {
            return Task.FromResult(GetProcessExtendedInfos());
        }

        internal static string Version { get { return typeof(CoreWebView2Environment).Assembly.GetName().Version.ToString(); } }

        internal uint BrowserPid { get { return (uint)_browser.Id; } }

        private static void CheckFolder(string folder)
        {
            // As the runtime: a folder that is named but holds no runtime.
            if (folder != null && !Directory.Exists(folder))
                throw new WebView2RuntimeNotFoundException("Couldn't find a compatible Webview2 Runtime installation in " + folder);
        }

        private IReadOnlyList<CoreWebView2ProcessExtendedInfo> GetProcessExtendedInfos()
        {
            var list = new List<CoreWebView2ProcessExtendedInfo>();
            void Add(Process p, CoreWebView2ProcessKind kind, CoreWebView2 frame)
            {
                if (p != null && !p.HasExited) list.Add(new CoreWebView2ProcessExtendedInfo(new CoreWebView2ProcessInfo(p.Id, kind), frame));
            }
            Add(_browser, CoreWebView2ProcessKind.Browser, null);
            Add(_gpu, CoreWebView2ProcessKind.Gpu, null);
            foreach (CoreWebView2Controller c in _controllers) Add(c.Renderer, CoreWebView2ProcessKind.Renderer, c.CoreWebView2);
            return list;
        }

        internal Process Spawn(string args)
        {
            string exe = Path.Combine(_udf, ProcessName);
            if (!File.Exists(exe)) File.Copy("/bin/sh", exe);
            string loop = "while kill -0 " + Process.GetCurrentProcess().Id + " 2>/dev/null; do sleep 1; done";
            Process p = Process.Start(new ProcessStartInfo(exe, "-c \"" + loop + "\" " + ProcessName + " " + args) { UseShellExecute = false });
            p.EnableRaisingEvents = true;
            p.Exited += delegate { OnUi(delegate { Exited(p); }); };
            return p;
        }

        private void OnUi(Action a)
        {
            if (_ui != null) _ui.Post(delegate { a(); }, null);
            else a();
        }

        private static int ExitCode(Process p)
        {
            try { return p.ExitCode; } catch (InvalidOperationException) { return -1; }
        }

        private void Exited(Process p)
        {
            if (_ended) return;
            int code = ExitCode(p);
            if (p == _browser)
            {
                // The others end with the browser; only the browser's exit is told.
                _ended = true;
                KillAll();
                foreach (CoreWebView2Controller c in _controllers.ToList())
                    c.CoreWebView2.RaiseProcessFailed(CoreWebView2ProcessFailedKind.BrowserProcessExited, code);
                BrowserProcessExited?.Invoke(this, new CoreWebView2BrowserProcessExitedEventArgs(CoreWebView2BrowserProcessExitKind.Failed, (uint)p.Id));
                return;
            }
            if (p == _gpu)
            {
                _gpu = Spawn("--type=gpu-process");
                foreach (CoreWebView2Controller c in _controllers.ToList())
                    c.CoreWebView2.RaiseProcessFailed(CoreWebView2ProcessFailedKind.GpuProcessExited, code);
                return;
            }
            CoreWebView2Controller owner = _controllers.FirstOrDefault(c => c.Renderer == p);
            if (owner != null) owner.CoreWebView2.RaiseProcessFailed(CoreWebView2ProcessFailedKind.RenderProcessExited, code);
        }

        // A page that loads again after its renderer died gets a new one.
        internal void Revive(CoreWebView2Controller ctl)
        {
            if (!_ended && ctl.Renderer.HasExited) ctl.Renderer = Spawn("--type=renderer");
        }

        internal void Closed(CoreWebView2Controller ctl)
        {
            _controllers.Remove(ctl);
            Kill(ctl.Renderer);
            if (_controllers.Count > 0 || _ended) return;
            _ended = true;
            KillAll();
            Process browser = _browser;
            Task.Run(delegate { browser.WaitForExit(); }).ContinueWith(delegate
            {
                OnUi(delegate { BrowserProcessExited?.Invoke(this, new CoreWebView2BrowserProcessExitedEventArgs(CoreWebView2BrowserProcessExitKind.Normal, (uint)browser.Id)); });
            });
        }

        private void KillAll()
        {
            Kill(_browser);
            Kill(_gpu);
            foreach (CoreWebView2Controller c in _controllers) Kill(c.Renderer);
        }

        private static void Kill(Process p)
        {
            try { if (p != null && !p.HasExited) p.Kill(); } catch (InvalidOperationException) { }
        }
    }

    public class CoreWebView2EnvironmentOptions
    {
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments = null, string language = null, string targetCompatibleBrowserVersion = null,
            bool allowSingleSignOnUsingOSPrimaryAccount = false, List<CoreWebView2CustomSchemeRegistration> customSchemeRegistrations = null)
        {
            AdditionalBrowserArguments = additionalBrowserArguments;
        }

        public string AdditionalBrowserArguments { get; set; }
    }

    // Named by the options' constructor only.
    public class CoreWebView2CustomSchemeRegistration
    {
    }

    public class WebView2RuntimeNotFoundException : Exception
    {
        public WebView2RuntimeNotFoundException(string message) : base(message) { }
    }
}

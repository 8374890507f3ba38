using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Xunit;

// One GameForm, one data dir and one Program.DataDir at a time, as in the program.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SynoRel.Tests
{
    internal static class Harness
    {
        internal static void Eventually(Func<bool> done, string what, int seconds = 15, Func<string> more = null)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (!done())
            {
                if (DateTime.UtcNow > end) Assert.Fail(what + (more != null ? more() : ""));
                Thread.Sleep(100);
            }
        }
    }

    /// <summary>A game server on 127.0.0.1: serves the page and what Answer holds, records every request.</summary>
    internal sealed class TestPage : IDisposable
    {
        internal sealed class Hit { public string Method, Path, Query, UserAgent, Body; }

        private readonly HttpListener _http = new HttpListener();
        internal readonly ConcurrentQueue<Hit> Hits = new ConcurrentQueue<Hit>();
        internal readonly ConcurrentDictionary<string, string> Answer = new ConcurrentDictionary<string, string>();
        internal readonly string Root;

        internal TestPage()
        {
            var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Root = "http://127.0.0.1:" + port + "/";
            _http.Prefixes.Add(Root);
            _http.Start();
            Answer["/"] = "<!doctype html><title>SynoRel test page</title>";
            new Thread(Serve) { IsBackground = true }.Start();
        }

        internal int Count(string path) { return Hits.Count(h => h.Path == path); }

        private void Serve()
        {
            while (_http.IsListening)
            {
                HttpListenerContext c;
                try { c = _http.GetContext(); } catch (Exception) { return; }
                string body;
                using (var r = new StreamReader(c.Request.InputStream, Encoding.UTF8)) body = r.ReadToEnd();
                Hits.Enqueue(new Hit { Method = c.Request.HttpMethod, Path = c.Request.Url.AbsolutePath, Query = c.Request.Url.Query, UserAgent = c.Request.UserAgent, Body = body });
                string text;
                c.Response.StatusCode = Answer.TryGetValue(c.Request.Url.AbsolutePath, out text) ? 200 : 404;
                byte[] b = Encoding.UTF8.GetBytes(text ?? "");
                try { c.Response.OutputStream.Write(b, 0, b.Length); c.Response.Close(); } catch (Exception) { }
            }
        }

        public void Dispose() { try { _http.Close(); } catch (Exception) { } }
    }

    /// <summary>A temporary DataDir, as --data-dir= gives Program.</summary>
    internal sealed class DataDir : IDisposable
    {
        internal readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "synorel-test-" + Guid.NewGuid().ToString("N"));

        internal DataDir()
        {
            Directory.CreateDirectory(Path);
            Program.DataDir = Path;
        }

        internal string File(string name) { return System.IO.Path.Combine(Path, name); }

        internal string Log { get { return Read("start.log"); } }

        internal string Read(string name)
        {
            try
            {
                using (var fs = new FileStream(File(name), FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var sr = new StreamReader(fs, Encoding.UTF8)) return sr.ReadToEnd();
            }
            catch (IOException) { return ""; }
        }

        public void Dispose() { try { Directory.Delete(Path, true); } catch (Exception) { } }
    }

    /// <summary>
    /// The one UI thread of the test process. Mono's WinForms posts every thread's continuations to
    /// the first message loop, so all windows live on this one, as they would in one program.
    /// </summary>
    internal static class Ui
    {
        private static readonly Control _host;
        internal static volatile GameRun Current;

        static Ui()
        {
            // Maximised and minimised windows, and key presses, need a window manager on the display.
            try { Process.Start(new ProcessStartInfo("openbox", "--sm-disable") { UseShellExecute = false, RedirectStandardError = true }); Thread.Sleep(1000); }
            catch (Exception) { }
            var ready = new ManualResetEventSlim();
            Control host = null;
            var t = new Thread(delegate ()
            {
                Application.ThreadException += (s, e) => { GameRun g = Current; if (g != null) lock (g.Errors) g.Errors.Add(e.Exception); };
                host = new Control();
                host.CreateControl();
                ready.Set();
                Application.Run();
            }) { IsBackground = true };
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            ready.Wait();
            _host = host;
        }

        internal static T Invoke<T>(Func<T> f) { return (T)_host.Invoke(f); }
    }

    /// <summary>
    /// GameForm as Program starts it: options parsed from a command line, shown on the message loop,
    /// on the WebView2 stand-in. The guard is kept from starting (its mutex is held here).
    /// </summary>
    internal sealed class GameRun : IDisposable
    {
        internal readonly TestPage Page;
        internal readonly DataDir Dir;
        internal readonly List<Exception> Errors = new List<Exception>();
        internal readonly GameForm Form;
        private readonly ManualResetEventSlim _closed = new ManualResetEventSlim();
        private readonly Mutex _guard;
        private readonly bool _ownDir;

        internal GameRun(params string[] args) : this(null, null, args) { }

        /// <summary>{root} in an argument stands for the page's address.</summary>
        internal GameRun(DataDir dir, TestPage page, params string[] args)
        {
            Page = page ?? new TestPage();
            _ownDir = dir == null;
            Dir = dir ?? new DataDir();
            Program.DataDir = Dir.Path;
            Ui.Current = this;
            // A process of its own for each window: nothing of an earlier one's clean close carries over.
            typeof(Guard).GetField("_ended", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            _guard = new Mutex(false, (string)typeof(Guard).GetMethod("MutexName", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null));
            string[] all = new[] { "--url=" + Page.Root }.Concat(args).Select(a => a.Replace("{root}", Page.Root)).ToArray();
            CoreWebView2.ScriptHook = (web, js) => { Scripts.Enqueue(js); return Answer?.Invoke(js); };
            Form = Ui.Invoke(delegate
            {
                var f = new GameForm(LaunchOptions.Parse(all));
                f.FormClosed += delegate { _closed.Set(); };
                f.Show();
                return f;
            });
        }

        internal bool Closed { get { return _closed.IsSet; } }

        internal string Log { get { return Dir.Log; } }

        /// <summary>A real key press on the window (xdotool), as a player makes it.</summary>
        internal void Key(string key)
        {
            Do(f => f.Activate());
            using (Process p = Process.Start(new ProcessStartInfo("xdotool", "key " + key) { UseShellExecute = false })) p.WaitForExit();
        }

        internal T Get<T>(Func<GameForm, T> f) { return (T)Form.Invoke(new Func<T>(() => f(Form))); }

        internal void Do(Action<GameForm> a) { Form.Invoke(new Action(() => a(Form))); }

        internal T Field<T>(string name)
        {
            return Get(f => (T)typeof(GameForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f));
        }

        /// <summary>The page of the moment (null while it is being rebuilt).</summary>
        internal CoreWebView2 Web { get { return Field<CoreWebView2>("_web"); } }

        /// <summary>Every script the page was sent; Answer, when set, answers them.</summary>
        internal readonly ConcurrentQueue<string> Scripts = new ConcurrentQueue<string>();
        internal Func<string, string> Answer;

        internal int Pid(CoreWebView2ProcessKind kind) { return Get(f => Web.Environment.GetProcessInfos().First(p => p.Kind == kind).ProcessId); }

        internal void WaitWeb() { Wait(() => Web != null, "the page never came"); }

        /// <summary>Waits for done; on a time-out the failure carries start.log and the UI thread's errors.</summary>
        internal void Wait(Func<bool> done, string what, int seconds = 30)
        {
            Harness.Eventually(done, what, seconds, () => { lock (Errors) return "\n" + Dir.Log + string.Join("\n", Errors); });
        }

        public void Dispose()
        {
            try { if (!Closed) Form.BeginInvoke(new Action(Form.Close)); } catch (Exception) { }
            _closed.Wait(30000);
            Ui.Current = null;
            CoreWebView2.ScriptHook = null;
            _guard.Dispose();
            Page.Dispose();
            if (_ownDir) Dir.Dispose();
        }
    }
}

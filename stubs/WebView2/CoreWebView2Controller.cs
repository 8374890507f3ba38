// Stand-in for the WebView2 runtime (Microsoft.Web.WebView2.Core): the controller is a plain label on
// the host window that shows the page's address and title as text. Key presses on the host window
// are raised as AcceleratorKeyPressed, as the runtime raises them while the page has focus.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Controller
    {
        private readonly CoreWebView2Environment _env;
        private readonly Form _host;
        private readonly Label _label;
        private readonly HashSet<Keys> _down = new HashSet<Keys>();
        private bool _visible = true, _closed;

        public event EventHandler<CoreWebView2AcceleratorKeyPressedEventArgs> AcceleratorKeyPressed;

        internal CoreWebView2Controller(CoreWebView2Environment env, IntPtr parentWindow)
        {
            _env = env;
            _host = Control.FromHandle(parentWindow).FindForm();
            _label = new Label { AutoSize = false, ForeColor = Color.Gainsboro, TextAlign = ContentAlignment.MiddleCenter };
            _host.Controls.Add(_label);
            _label.BringToFront();
            _host.KeyPreview = true;
            _host.KeyDown += OnKeyDown;
            _host.KeyUp += OnKeyUp;
            CoreWebView2 = new CoreWebView2(env, this);
        }

        public CoreWebView2 CoreWebView2 { get; }

        public Rectangle Bounds { get { return _label.Bounds; } set { _label.Bounds = value; } }

        public bool IsVisible { get { return _visible; } set { _visible = value; _label.Visible = value; } }

        public Color DefaultBackgroundColor { get { return _label.BackColor; } set { _label.BackColor = value; } }

        public void MoveFocus(CoreWebView2MoveFocusReason reason) { _host.Focus(); }

        // The label moves with its window; there is nothing to reposition.
        public void NotifyParentWindowPositionChanged() { }

        public void Close()
        {
            if (_closed) return;
            _closed = true;
            _host.KeyDown -= OnKeyDown;
            _host.KeyUp -= OnKeyUp;
            _host.Controls.Remove(_label);
            _label.Dispose();
            _env.Closed(this);
        }

        internal Process Renderer { get; set; }

        internal bool IsClosed { get { return _closed; } }

        internal void ShowPage(string uri, string title)
        {
            if (!_closed) _label.Text = uri + (string.IsNullOrEmpty(title) ? "" : "\n" + title);
        }

        internal void Revive() { _env.Revive(this); }

        private void OnKeyDown(object sender, KeyEventArgs e) { Key(e, true); }

        private void OnKeyUp(object sender, KeyEventArgs e) { Key(e, false); }

        private void Key(KeyEventArgs e, bool down)
        {
            // The runtime reports keys pressed with Alt held as system keys, and a held key's
            // repeats with WasKeyDown set.
            bool was = down ? !_down.Add(e.KeyCode) : _down.Remove(e.KeyCode);
            CoreWebView2KeyEventKind kind = e.Alt
                ? (down ? CoreWebView2KeyEventKind.SystemKeyDown : CoreWebView2KeyEventKind.SystemKeyUp)
                : (down ? CoreWebView2KeyEventKind.KeyDown : CoreWebView2KeyEventKind.KeyUp);
            var args = new CoreWebView2AcceleratorKeyPressedEventArgs(kind, (uint)e.KeyCode, new CoreWebView2PhysicalKeyStatus { WasKeyDown = was ? 1 : 0 });
            AcceleratorKeyPressed?.Invoke(this, args);
            if (args.Handled) { e.Handled = true; e.SuppressKeyPress = true; }
        }
    }
}

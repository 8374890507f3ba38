// Stand-in for the WebView2 runtime (Microsoft.Web.WebView2.Core): the event data and values it
// hands out, with the package's names and numbers (the values SynoRel meets).
using System;
using System.Collections.Generic;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2NavigationKind { Reload = 0, BackOrForward = 1, NewDocument = 2 }

    public enum CoreWebView2KeyEventKind { KeyDown = 0, KeyUp = 1, SystemKeyDown = 2, SystemKeyUp = 3 }

    public enum CoreWebView2MoveFocusReason { Programmatic = 0 }

    public enum CoreWebView2MemoryUsageTargetLevel { Normal = 0, Low = 1 }

    public enum CoreWebView2BrowserProcessExitKind { Normal = 0, Failed = 1 }

    public enum CoreWebView2ProcessKind { Browser = 0, Renderer = 1, Gpu = 4 }

    public enum CoreWebView2ProcessFailedKind { BrowserProcessExited = 0, RenderProcessExited = 1, RenderProcessUnresponsive = 2, GpuProcessExited = 6 }

    public enum CoreWebView2ProcessFailedReason { Terminated = 2 }

    public struct CoreWebView2PhysicalKeyStatus
    {
        public int WasKeyDown;
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri, CoreWebView2NavigationKind kind) { Uri = uri; NavigationKind = kind; }
        public string Uri { get; }
        public CoreWebView2NavigationKind NavigationKind { get; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess) { IsSuccess = isSuccess; }
        public bool IsSuccess { get; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs(string uri) { Uri = uri; }
        public string Uri { get; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2AcceleratorKeyPressedEventArgs : EventArgs
    {
        internal CoreWebView2AcceleratorKeyPressedEventArgs(CoreWebView2KeyEventKind kind, uint virtualKey, CoreWebView2PhysicalKeyStatus status)
        {
            KeyEventKind = kind; VirtualKey = virtualKey; PhysicalKeyStatus = status;
        }
        public CoreWebView2KeyEventKind KeyEventKind { get; }
        public uint VirtualKey { get; }
        public CoreWebView2PhysicalKeyStatus PhysicalKeyStatus { get; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        private readonly string _message;
        internal CoreWebView2WebMessageReceivedEventArgs(string source, string message) { Source = source; _message = message; }
        public string Source { get; }

        // The runtime throws ArgumentException for a message that is not a string.
        public string TryGetWebMessageAsString()
        {
            if (_message == null) throw new ArgumentException("The message is not a string.");
            return _message;
        }
    }

    public class CoreWebView2ProcessFailedEventArgs : EventArgs
    {
        internal CoreWebView2ProcessFailedEventArgs(CoreWebView2ProcessFailedKind kind, CoreWebView2ProcessFailedReason reason, int exitCode)
        {
            ProcessFailedKind = kind; Reason = reason; ExitCode = exitCode;
        }
        public CoreWebView2ProcessFailedKind ProcessFailedKind { get; }
        public CoreWebView2ProcessFailedReason Reason { get; }
        public int ExitCode { get; }
    }

    public class CoreWebView2BrowserProcessExitedEventArgs : EventArgs
    {
        internal CoreWebView2BrowserProcessExitedEventArgs(CoreWebView2BrowserProcessExitKind kind, uint pid) { BrowserProcessExitKind = kind; BrowserProcessId = pid; }
        public CoreWebView2BrowserProcessExitKind BrowserProcessExitKind { get; }
        public uint BrowserProcessId { get; }
    }

    public class CoreWebView2ProcessInfo
    {
        internal CoreWebView2ProcessInfo(int processId, CoreWebView2ProcessKind kind) { ProcessId = processId; Kind = kind; }
        public int ProcessId { get; }
        public CoreWebView2ProcessKind Kind { get; }
    }

    public class CoreWebView2FrameInfo
    {
        internal CoreWebView2FrameInfo(uint frameId) { FrameId = frameId; }
        public uint FrameId { get; }
    }

    public class CoreWebView2ProcessExtendedInfo
    {
        internal CoreWebView2ProcessExtendedInfo(CoreWebView2ProcessInfo info, CoreWebView2 frame)
        {
            ProcessInfo = info;
            AssociatedFrameInfos = frame == null ? new CoreWebView2FrameInfo[0] : new[] { new CoreWebView2FrameInfo(frame.FrameId) };
        }
        public CoreWebView2ProcessInfo ProcessInfo { get; }
        public IReadOnlyList<CoreWebView2FrameInfo> AssociatedFrameInfos { get; }
    }
}

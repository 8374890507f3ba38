using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Web.WebView2.Core;

namespace SynoRel
{
    /// <summary>
    /// Hands WebView2 its native loader. The package build carries WebView2Loader.dll for each
    /// architecture inside the exe; it is written under DataDir and its folder given to WebView2
    /// before any other WebView2 call.
    /// </summary>
    internal static class Loader
    {
        private static bool _done;

        internal static void Prepare()
        {
            if (_done) return;
            _done = true;
            string arch = RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "arm64" : (Environment.Is64BitProcess ? "x64" : "x86");
            using (Stream s = typeof(Loader).Assembly.GetManifestResourceStream("WebView2Loader." + arch + ".dll"))
            {
                // The stand-in build carries no loader.
                if (s == null) return;
                string dir = Path.Combine(Program.DataDir, "loader-" + arch);
                string file = Path.Combine(dir, "WebView2Loader.dll");
                try
                {
                    var fi = new FileInfo(file);
                    if (!fi.Exists || fi.Length != s.Length)
                    {
                        Directory.CreateDirectory(dir);
                        using (FileStream f = File.Create(file)) s.CopyTo(f);
                    }
                }
                // Another window may have the file loaded; the copy on disk is used as it is.
                catch (IOException ex) { GameForm.StartLog("เขียน WebView2Loader.dll ไม่ได้ " + ex.GetType().Name + " " + ex.Message); }
                CoreWebView2Environment.SetLoaderDllFolderPath(dir);
            }
        }
    }
}

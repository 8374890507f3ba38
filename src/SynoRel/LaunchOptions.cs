using System;
using System.Globalization;

namespace SynoRel
{
    /// <summary>
    /// The command line. Args keeps the arguments as given, for the relaunches that pass them on.
    /// </summary>
    internal sealed class LaunchOptions
    {
        /// <summary>
        /// The launcher's own game site. Updates, the pinned runtime manifest and downloads come only
        /// from it (see Allowed).
        /// </summary>
        internal const string Site = "https://synorel.example/";

        public string[] Args;
        public Uri Url = new Uri(Site);
        public Uri UpdateUrl = new Uri(Site + "win/update.txt");
        public Uri WvUrl = new Uri(Site + "win/wv-pin.txt");
        public string WvSystemFolder;           // null: the runtime installed in Windows
        public bool JustUpdated;
        public int WvRetry;
        public string WdResume;
        public bool WdRelaunched;
        public int WvWaitSec = 120;
        public int WdSec = 60;                  // 0 turns the watchdog off
        public int GpuSampleSec = 10;           // a timer interval and a divisor: never below 1
        public int MemAlertPct = 90;
        public int MemCoarseSec = 60;
        public int DebugPort;
        public bool NoActivate;
        public bool AsOldWindows;
        public bool GpuVendorIntel;
        public bool FakeOn12Bad;
        public bool NetFakeWifi;
        public bool TestNoWmi;
        public bool TestWvHang;
        public int TestUiHang;                  // seconds

        internal static LaunchOptions Parse(string[] args)
        {
            var o = new LaunchOptions { Args = args };
            foreach (string a in args)
            {
                int eq = a.IndexOf('=');
                string key = (eq > 0 ? a.Substring(0, eq) : a).ToLowerInvariant();
                string v = eq > 0 ? a.Substring(eq + 1) : null;
                switch (key)
                {
                    case "--url": o.Url = UrlOf(v) ?? o.Url; break;
                    case "--update-url": o.UpdateUrl = UrlOf(v) ?? o.UpdateUrl; break;
                    case "--no-update": o.UpdateUrl = null; break;
                    case "--wv-url": o.WvUrl = UrlOf(v) ?? o.WvUrl; break;
                    case "--no-wv": o.WvUrl = null; break;
                    case "--wv-folder": o.WvSystemFolder = string.IsNullOrEmpty(v) ? null : v; break;
                    case "--updated": o.JustUpdated = true; break;
                    case "--wv-retry": o.WvRetry = Int(v, o.WvRetry); break;
                    case "--wd-resume": o.WdResume = string.IsNullOrEmpty(v) ? null : v; o.WdRelaunched = o.WdResume != null; break;
                    case "--wv-wait": o.WvWaitSec = Int(v, o.WvWaitSec); break;
                    case "--wd": o.WdSec = Int(v, o.WdSec); break;
                    case "--gpu-sample": o.GpuSampleSec = Math.Max(1, Int(v, o.GpuSampleSec)); break;
                    case "--mem-alert": o.MemAlertPct = Int(v, o.MemAlertPct); break;
                    case "--mem-coarse": o.MemCoarseSec = Int(v, o.MemCoarseSec); break;
                    case "--debug-port": o.DebugPort = Int(v, o.DebugPort); break;
                    case "--no-activate": o.NoActivate = true; break;
                    case "--as-old-windows": o.AsOldWindows = true; break;
                    case "--gpu-intel": o.GpuVendorIntel = true; break;
                    case "--gpu-fake-on12-bad": o.FakeOn12Bad = true; break;
                    case "--net-fake-wifi": o.NetFakeWifi = true; break;
                    case "--test-no-wmi": o.TestNoWmi = true; break;
                    case "--test-wv-hang": o.TestWvHang = true; break;
                    case "--test-ui-hang": o.TestUiHang = Int(v, o.TestUiHang); break;
                    // --wd-guard (added by Guard), --data-dir and --guard (read by Program) need
                    // nothing here; anything else is ignored.
                }
            }
            return o;
        }

        private static Uri UrlOf(string v)
        {
            Uri u;
            return Uri.TryCreate(v, UriKind.Absolute, out u) && (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps) ? u : null;
        }

        private static int Int(string v, int fallback)
        {
            int n;
            return int.TryParse(v, NumberStyles.None, CultureInfo.InvariantCulture, out n) ? n : fallback;
        }

        /// <summary>
        /// The launcher's own servers: https on the site's host or its subdomains. --url does not
        /// widen this.
        /// </summary>
        internal static bool Allowed(Uri u)
        {
            string site = new Uri(Site).Host;
            string h = u.Host.ToLowerInvariant();
            return u.Scheme == Uri.UriSchemeHttps && (h == site || h.EndsWith("." + site, StringComparison.Ordinal));
        }
    }
}

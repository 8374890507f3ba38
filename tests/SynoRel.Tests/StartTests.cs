/*
 * Checks startup input handling: command-line options, the host check on downloaded addresses,
 * update signature rejection, and the hold on a failing pinned runtime build. LaunchOptions.Parse
 * is checked with every option set, then with bad values that must fall back to defaults. Allowed
 * is driven by a table of addresses. WvPin writes its hold record to wv-state.ini in a scratch
 * DataDir.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace SynoRel.Tests
{
    public class StartTests
    {
        [Fact]
        public void Options_AreReadFromTheCommandLine()
        {
            // --unknown must be ignored without breaking the parse.
            string[] args =
            {
                "--url=http://127.0.0.1:8080/", "--no-update", "--no-wv", "--wv-folder=/opt/wv", "--updated", "--wv-retry=2",
                "--wd-resume=abc", "--wv-wait=30", "--wd=0", "--gpu-sample=0", "--mem-alert=80", "--mem-coarse=5", "--debug-port=9222",
                "--no-activate", "--as-old-windows", "--gpu-intel", "--gpu-fake-on12-bad", "--net-fake-wifi", "--test-no-wmi",
                "--test-wv-hang", "--test-ui-hang=7", "--wd-guard", "--unknown",
            };
            LaunchOptions o = LaunchOptions.Parse(args);
            // The parsed options keep the very array they were given.
            Assert.Same(args, o.Args);
            Assert.Equal("http://127.0.0.1:8080/", o.Url.AbsoluteUri);
            // With --no-update and --no-wv, the update and runtime-pin addresses stay null.
            Assert.Null(o.UpdateUrl);
            Assert.Null(o.WvUrl);
            Assert.Equal("/opt/wv", o.WvSystemFolder);
            Assert.True(o.JustUpdated && o.WdRelaunched && o.NoActivate && o.AsOldWindows && o.GpuVendorIntel && o.FakeOn12Bad
                && o.NetFakeWifi && o.TestNoWmi && o.TestWvHang);
            Assert.Equal("abc", o.WdResume);
            // --wd=0 is kept as 0, while --gpu-sample=0 is raised to 1 below.
            Assert.Equal(new[] { 2, 30, 0, 80, 5, 9222, 7 }, new[] { o.WvRetry, o.WvWaitSec, o.WdSec, o.MemAlertPct, o.MemCoarseSec, o.DebugPort, o.TestUiHang });
            // A timer interval and a divisor: never below 1.
            Assert.Equal(1, o.GpuSampleSec);
        }

        [Fact]
        public void Options_DefaultToTheLaunchersOwnSiteAndKeepDefaultsForBadValues()
        {
            // The ftp URL is refused in favour of the default site, "soon" leaves --wd at 60, and
            // -5 gives the default 10 rather than the clamp to 1.
            LaunchOptions o = LaunchOptions.Parse(new[] { "--url=ftp://elsewhere/", "--wd=soon", "--gpu-sample=-5" });
            Assert.Equal("https://synorel.example/", o.Url.AbsoluteUri);
            Assert.Equal("https://synorel.example/win/update.txt", o.UpdateUrl.AbsoluteUri);
            Assert.Equal("https://synorel.example/win/wv-pin.txt", o.WvUrl.AbsoluteUri);
            Assert.Null(o.WvSystemFolder);
            Assert.Equal(new[] { 120, 60, 10, 90, 60, 0 }, new[] { o.WvWaitSec, o.WdSec, o.GpuSampleSec, o.MemAlertPct, o.MemCoarseSec, o.DebugPort });
            Assert.False(o.WdRelaunched);
        }

        [Theory]
        [InlineData("https://synorel.example/win/SynoRel.exe", true)]
        [InlineData("https://cdn.synorel.example/wv.cab", true)]
        [InlineData("http://synorel.example/win/SynoRel.exe", false)]
        [InlineData("https://synorel.example.evil.test/x", false)]
        [InlineData("https://evilsynorel.example/x", false)]
        [InlineData("https://127.0.0.1/x", false)]
        public void Allowed_IsTheLaunchersOwnServersOverHttps(string url, bool allowed)
        {
            // Only https on the launcher's own host or its subdomains passes; http, a look-alike
            // suffix or prefix, and a bare IP all fail.
            Assert.Equal(allowed, LaunchOptions.Allowed(new Uri(url)));
        }

        [Fact]
        public void VerifySig_RefusesBadBase64AndAForeignKey()
        {
            const string text = "SynoRelWebWV\n120.0.2210.91\n";
            // Bad base64 yields false rather than an exception.
            Assert.False(Updater.VerifySig(text, "not base64!"));
            // A key made on the spot signs correctly, but it is not the key the updater checks
            // against, so the check must fail.
            using (var foreign = new RSACryptoServiceProvider(2048))
            {
                string sig = Convert.ToBase64String(foreign.SignData(Encoding.UTF8.GetBytes(text), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
                Assert.False(Updater.VerifySig(text, sig));
            }
        }

        [Fact]
        public void PinnedRuntime_AFailingBuildIsHeldAndABurstCountsOnce()
        {
            using (var dir = new DataDir())
            {
                long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                WvPin.NoteBad("120.0.2210.91", "test");
                // Every process of a dead build fails within seconds: one strike.
                WvPin.NoteBad("120.0.2210.91", "test");
                // The hold value is "build|until Unix seconds|strike count".
                string[] hold = File.ReadAllLines(dir.File("wv-state.ini")).Single(l => l.StartsWith("hold=")).Substring(5).Split('|');
                Assert.Equal("120.0.2210.91", hold[0]);
                Assert.Equal("1", hold[2]);
                // The hold lasts 24 h from now, within 5 s either way.
                Assert.InRange(long.Parse(hold[1]) - now, 24 * 3600 - 5, 24 * 3600 + 5);
                Assert.Contains("ครั้งที่ 1 ⇒ พัก 24 ชม.", dir.Log);
                Assert.DoesNotContain("ครั้งที่ 2", dir.Log);
            }
        }
    }
}

/*
 * Checks the telemetry probes: per-process GPU and RAM readings, the GpuSys background sampler and
 * its alert callback, and the network link description. GpuSys runs once per process, so its test
 * runs in a separate AppDomain and hands its results back as strings through SetData and GetData.
 * The NetInfo test toggles the static FakeWifi flag and resets it in a finally block.
 */
using System;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace SynoRel.Tests
{
    public class TelemetryTests
    {
        [Fact]
        public void GpuMem_NamesWhatItCannotReadInsteadOfThrowing()
        {
            // Unreadable values come back as -1, and Err names each source that failed.
            GpuMem.Sample s = GpuMem.Read(Process.GetCurrentProcess().Id);
            // No GPU counters here; RAM comes from GlobalMemoryStatusEx.
            Assert.Equal(-1, s.Ded);
            Assert.Equal(-1, s.AdShr);
            Assert.Contains("proc", s.Err);
            Assert.Contains("adapter", s.Err);
            Assert.True(s.Priv > 0);
            Assert.InRange(s.FreeRam, 1, s.TotalRam);
            Assert.InRange(s.Load, 0, 100);
            int load;
            // FreeRamMb reports megabytes, so its upper bound is total bytes divided by 1 MiB.
            Assert.InRange(GpuMem.FreeRamMb(out load), 1, s.TotalRam / (1024 * 1024));
        }

        /// <summary>GpuSys starts once a process: it runs in an application domain of its own.</summary>
        [Fact]
        public void GpuSys_SnapshotsTheTreeAndAlertsOncePerHour()
        {
            AppDomain d = AppDomain.CreateDomain("gpusys", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                d.DoCallBack(SampleInDomain);
                // Before SetPids, MbNow gives an empty object.
                Assert.Equal("{}", d.GetData("before"));
                int me = Process.GetCurrentProcess().Id;
                // Expects positive g and b, the own pid's figure in r, -1 in o for pid 999999
                // which has no process, ps 1 from power-save, and sx samples.
                Assert.Matches("^\\{\"g\":[1-9]\\d*,\"b\":[1-9]\\d*,\"r\":\\[[1-9]\\d*\\],\"o\":\\[-1\\],\"ps\":1,\"sx\":\\[\\[0,\\d+,\\d+,\\d+,0\\](,\\[0,[^]]+\\])*\\]\\}$", (string)d.GetData("now"));
                // MbDropSx gives the same snapshot without the sx part.
                Assert.Matches("^\\{\"g\":\\d+,\"b\":\\d+,\"r\":\\[\\d+\\],\"o\":\\[-1\\],\"ps\":1\\}$", (string)d.GetData("dropped"));
                // Exactly one exe-mem report, with al 0.
                Assert.Equal("exe-mem \"al\":0", d.GetData("sent"));
                Assert.Equal(true, d.GetData("selfReset"));
            }
            finally { AppDomain.Unload(d); }
        }

        private static void SampleInDomain()
        {
            AppDomain me = AppDomain.CurrentDomain;
            int pid = Process.GetCurrentProcess().Id;
            me.SetData("before", GpuSys.MbNow());
            string sent = null;
            int count = 0;
            GpuSys.SetPids(pid, pid);
            GpuSys.SetTree(new[] { pid }, new[] { 999999 });
            GpuSys.SetPowerSave(true);
            me.SetData("selfReset", GpuSys.IsSelfReset());
            // Any load reaches an alert at 0 %: still one report within the hour.
            GpuSys.Start(100, (kind, more) => { sent = kind + " " + more; Interlocked.Increment(ref count); }, 0, 1);
            // Gives the sampler time to run several times, so a second alert would show up in the
            // count.
            Thread.Sleep(1500);
            string now = GpuSys.MbNow();
            me.SetData("now", now);
            me.SetData("dropped", GpuSys.MbDropSx(now));
            me.SetData("sent", count == 1 ? sent : count + " reports");
        }

        [Fact]
        public async Task NetInfo_TellsTheLinkToTheGameServer()
        {
            string plain = await NetInfo.GetAsync("127.0.0.1");
            // Loopback is not Wi-Fi; sp may be negative, and rtt is a whole number.
            Assert.Matches("^\\{w:0,sp:-?\\d+,rtt:\\d+\\}$", plain);
            NetInfo.FakeWifi = true;
            try { Assert.StartsWith("{w:1,", await NetInfo.GetAsync("127.0.0.1")); }
            finally { NetInfo.FakeWifi = false; }
            // A host that cannot be resolved yields null.
            Assert.Null(await NetInfo.GetAsync("synorel.invalid"));
        }
    }
}

/*
 * Checks the watchdog's session bookkeeping: the clock helpers, the one-shot report sender and the
 * per-process session cards left in the data folder. DataDir gives each test a scratch data folder
 * and its log. TestPage is a local HTTP endpoint that records every hit. Reports and log lines
 * appear asynchronously, so the tests poll with Harness.Eventually rather than asserting right
 * after a call.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace SynoRel.Tests
{
    public class SessionTests
    {
        [Fact]
        public void Clocks_AwakeIsNeverAheadOfUp()
        {
            long awake = SysInfo.AwakeMs(), up = SysInfo.UpMs();
            // Awake time must be at least 1 ms and can never exceed uptime.
            Assert.InRange(awake, 1, up);
            // NowMs must agree with wall-clock Unix milliseconds within one second either way.
            Assert.InRange(SysInfo.NowMs() - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), -1000, 1000);
        }

        [Fact]
        public void Report_ReachesTheGameServerAndAFailureIsLogged()
        {
            using (var dir = new DataDir())
            using (var page = new TestPage())
            {
                page.Answer["/win/report"] = "";
                // The base ends in "game/", but the hit asserted below is at /win/report, so the
                // report path resolves from the host root.
                WdReport.Send(new Uri(page.Root + "game/"), "exe-wd", 123, 456, "{\"k\":\"exe-wd\"}");
                Harness.Eventually(() => page.Hits.Any(), "no report arrived");
                TestPage.Hit h = page.Hits.Single();
                // kind, started and at travel as query parameters in this order, and the JSON goes
                // as the request body unchanged.
                Assert.Equal("POST /win/report ?kind=exe-wd&started=123&at=456", h.Method + " " + h.Path + " " + h.Query);
                Assert.Equal("{\"k\":\"exe-wd\"}", h.Body);
                Assert.StartsWith("SynoRelWin/1.0.0", h.UserAgent);

                // Nothing listens on loopback port 1, so the send fails; the failure must appear
                // in the log instead of being thrown.
                WdReport.Send(new Uri("http://127.0.0.1:1/"), "exe-stall", 1, 2, "{}");
                Harness.Eventually(() => dir.Log.Contains("ส่งรายงาน exe-stall ไม่ได้"), "the failed report was not logged");
            }
        }

        [Fact]
        public void Session_ALeftoverOfAKilledRunIsReportedOnceAndRemoved()
        {
            using (var dir = new DataDir())
            using (var page = new TestPage())
            using (Process live = Process.Start(new ProcessStartInfo("sleep", "30") { UseShellExecute = false }))
            {
                page.Answer["/win/report"] = "";
                string session = Directory.CreateDirectory(dir.File("session")).FullName;
                long now = SysInfo.NowMs();
                // Three cards: pid 999999 stands for a run that is gone, the live sleep process's
                // pid for one still running, and 998 for a card that cannot be parsed.
                string dead = Path.Combine(session, "999999.txt"), alive = Path.Combine(session, live.Id + ".txt"), odd = Path.Combine(session, "998.txt");
                // Worked numbers for the expected log below: with at = now-20000, ui 10 is the 10
                // s gap back to now-30000 and pg 30 the 30 s gap back to now-50000.
                File.WriteAllText(dead, "v1 0.9.0 " + (now - 600000) + " " + (now - 20000) + " " + (now - 30000) + " " + (now - 50000) + " 2 120000 7");
                // The card carries the sleep process's real start time, so it matches a run that
                // is still alive.
                long liveStart = new DateTimeOffset(live.StartTime).ToUnixTimeMilliseconds();
                File.WriteAllText(alive, "v1 1.0.0 " + liveStart + " " + now + " 0 0 0 0 0");
                File.WriteAllText(odd, "not a card");

                WdSession.Begin(new Uri(page.Root));
                try
                {
                    Assert.False(File.Exists(dead));
                    Assert.True(File.Exists(alive));
                    Assert.True(File.Exists(odd));   // unreadable cards go only once older than 5 minutes
                    Assert.Contains("รอบก่อนไม่ได้ปิดเอง ⇒ {\"k\":\"prev\",\"pv\":\"0.9.0\",\"ui\":10,\"pg\":30,\"st\":2,\"up0\":2,\"b0\":7,", dir.Log);
                    Harness.Eventually(() => page.Hits.Any(), "no exe-prev report arrived");
                    Assert.StartsWith("?kind=exe-prev&started=" + (now - 600000) + "&at=" + (now - 20000), page.Hits.Single().Query);
                    // Begin also writes a card for the current process, and EndClean must remove
                    // it again.
                    Assert.True(File.Exists(Path.Combine(session, Process.GetCurrentProcess().Id + ".txt")));
                }
                finally { WdSession.EndClean(); }
                Assert.False(File.Exists(Path.Combine(session, Process.GetCurrentProcess().Id + ".txt")));
                live.Kill();
            }
        }
    }
}

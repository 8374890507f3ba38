using System;
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace SynoRel
{
    /// <summary>
    /// Reports from the watchdog, the session record and GpuSys to the game server.
    /// </summary>
    internal static class WdReport
    {
        private const string ReportPath = "win/report";

        /// <summary>
        /// Posts the JSON body to the game server that game names, in the background. A report that
        /// fails is logged and dropped.
        /// </summary>
        internal static void Send(Uri game, string kind, long started, long at, string body)
        {
            var ci = CultureInfo.InvariantCulture;
            Uri url = new Uri(game, "/" + ReportPath + "?kind=" + Uri.EscapeDataString(kind) + "&started=" + started.ToString(ci) + "&at=" + at.ToString(ci));
            Task.Run(async delegate
            {
                try
                {
                    using (HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) })
                    {
                        http.DefaultRequestHeaders.UserAgent.ParseAdd("SynoRelWin/" + Program.Version);
                        using (HttpResponseMessage r = await http.PostAsync(url, new StringContent(body, Encoding.UTF8, "application/json")).ConfigureAwait(false))
                            r.EnsureSuccessStatusCode();
                    }
                }
                catch (Exception e) { GameForm.StartLog("ส่งรายงาน " + kind + " ไม่ได้ " + e.GetType().Name + " " + e.Message); }
            });
        }
    }
}

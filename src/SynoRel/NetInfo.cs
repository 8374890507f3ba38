using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace SynoRel
{
    /// <summary>
    /// The connection to the game server, for the page: Wi-Fi or not, link speed and round trip.
    /// </summary>
    internal static class NetInfo
    {
        /// <summary>
        /// --net-fake-wifi: report Wi-Fi whatever the interface is.
        /// </summary>
        internal static volatile bool FakeWifi;

        /// <summary>
        /// A JS object literal {w,sp,rtt}: w 1 on Wi-Fi, sp the link in Mbit/s, rtt a ping in ms;
        /// -1 for what cannot be measured. null when host does not resolve.
        /// </summary>
        internal static async Task<string> GetAsync(string host)
        {
            IPAddress ip;
            try
            {
                IPAddress[] all = await Dns.GetHostAddressesAsync(host).ConfigureAwait(false);
                ip = all.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? all.FirstOrDefault();
            }
            catch (Exception) { return null; }
            if (ip == null) return null;
            bool wifi = FakeWifi;
            long speed = -1;
            try
            {
                // The interface that carries traffic to the host owns the address a UDP socket
                // connected to it is given; connecting sends nothing.
                IPAddress local;
                using (var s = new Socket(ip.AddressFamily, SocketType.Dgram, ProtocolType.Udp))
                {
                    s.Connect(ip, 9);
                    local = ((IPEndPoint)s.LocalEndPoint).Address;
                }
                NetworkInterface ni = NetworkInterface.GetAllNetworkInterfaces()
                    .FirstOrDefault(n => n.GetIPProperties().UnicastAddresses.Any(u => u.Address.Equals(local)));
                if (ni != null)
                {
                    wifi |= ni.NetworkInterfaceType == NetworkInterfaceType.Wireless80211;
                    speed = ni.Speed > 0 ? ni.Speed / 1000000 : -1;
                }
            }
            catch (Exception) { }
            long rtt = -1;
            try
            {
                using (var p = new Ping())
                {
                    PingReply r = await p.SendPingAsync(ip, 1000).ConfigureAwait(false);
                    if (r.Status == IPStatus.Success) rtt = r.RoundtripTime;
                }
            }
            catch (Exception) { }
            return "{w:" + (wifi ? 1 : 0) + ",sp:" + speed + ",rtt:" + rtt + "}";
        }
    }
}

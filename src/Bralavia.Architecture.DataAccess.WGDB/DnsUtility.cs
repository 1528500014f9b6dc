/*
 * Resolves the local host name and returns its first IPv4 address that is not loopback, in the
 * order the resolver lists them. It skips IPv6 addresses and returns IPAddress.None when no
 * address qualifies.
 */
using System.Net;
using System.Net.Sockets;

namespace Bralavia.Architecture.DataAccess.WGDB
{
    public class DnsUtility
    {
        public static IPAddress GetFirstIp()
        {
            foreach (IPAddress ip in Dns.GetHostAddresses(Dns.GetHostName()))
            {
                if (ip.AddressFamily == AddressFamily.InterNetwork)
                {
                    if (IPAddress.IsLoopback(ip))
                    {
                        continue;
                    }

                    return ip;
                }
            }

            return IPAddress.None;
        }
    } // DnsUtility
}

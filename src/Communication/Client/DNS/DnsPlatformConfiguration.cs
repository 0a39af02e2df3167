/*
 * Collects the IPv4 DNS server addresses configured on network interfaces that are up, report a
 * non-zero speed, and are neither loopback nor tunnel interfaces. Addresses are gathered in
 * interface order. A server listed on two interfaces appears twice, and with no matching interface
 * the list is empty.
 */
using Common;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Communication.Client.DNS
{
    public static class DnsPlatformConfiguration
    {
        // scans all (possible) network interfaces and retrieves the list of IPv4 DNS server addresses
        public static IEnumerable<IPAddress> DiscoverDnsServerAddresses()
        {
            List<IPAddress> result = new List<IPAddress>();

            foreach(NetworkInterface iface in NetworkInterface.GetAllNetworkInterfaces())
            {
                // scan UP && fast && wan ifaces
                if(iface.OperationalStatus == OperationalStatus.Up
                  && iface.Speed > 0L
                  && iface.NetworkInterfaceType != NetworkInterfaceType.Loopback
                  && iface.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
                {
                    // IPv6 DNS server addresses are dropped here.
                    result.AddRange(iface.GetIPProperties().DnsAddresses.Where(delegate (IPAddress a) { return a.AddressFamily == AddressFamily.InterNetwork; }));
                }
            }
            return result;
        }
    }
}

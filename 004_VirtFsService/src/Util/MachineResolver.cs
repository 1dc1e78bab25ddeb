/*
 * Derives the local machine's fully qualified host name and its first IPv4 address from DNS and
 * network settings.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;

namespace VirtFsService.Util
{
    public class MachineResolver
    {
        public static string GetHostFqdn()
        {
            string domainName = IPGlobalProperties.GetIPGlobalProperties().DomainName;
            string hostName = Dns.GetHostName();
            // An empty domain name is contained in every string, so in that case the bare host
            // name is returned.
            if (!hostName.Contains(domainName))
            {
                return hostName + "." + domainName;
            }
            return hostName;
        }

        public static string GetHostFirstIp()
        {
            string retval = string.Empty;
            // Returns the first IPv4 address in DNS resolution order, or an empty string when
            // there are only IPv6 addresses.
            IPAddress[] addresses =
               Dns.GetHostEntry(Dns.GetHostName()).AddressList;
            foreach (var address in addresses)
            {
                if (address.AddressFamily ==
                   System.Net.Sockets.AddressFamily.InterNetwork)
                {
                    retval = address.ToString();
                    break;
                }
            }
            return retval;
        }
    }
}

/*
 * Gathers wake-on-LAN details. It lists the physical addresses of non-loopback interfaces as
 * distinct, non-empty hex strings, and it gets the public IP address through UserClient.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading.Tasks;

namespace Common.Client.Helpers
{
    public static class WakeOnLanHelper
    {
        public static List<string> GetMacAddresses()
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(n => n.GetPhysicalAddress().ToString())
                .Where(a => !string.IsNullOrEmpty(a))
                .Distinct()
                .ToList();
        }

        public static IPAddress GetPublicIPAddress()
        {
            // Blocks the caller until the call on the thread pool returns. GetResult rethrows the
            // call's own exception, not an AggregateException.
            return Task.Run(() => UserClient.GetPublicIp()).GetAwaiter().GetResult();
        }
    }
}

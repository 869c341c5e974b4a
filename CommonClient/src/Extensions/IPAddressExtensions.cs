/*
 * Tests whether two IP addresses share one network part under a subnet mask by comparing them byte
 * by byte after masking.
 */
using System.Net;

namespace Common.Client.Extensions
{
    public static class IPAddressExtensions
    {
        /// <summary>
        /// Returns true if both addresses have the same network part under the given subnet mask
        /// </summary>
        public static bool IsInSameSubnet(this IPAddress address, IPAddress otherAddress, IPAddress subnetMask)
        {
            var addressBytes = address.GetAddressBytes();
            var otherAddressBytes = otherAddress.GetAddressBytes();
            var subnetMaskBytes = subnetMask.GetAddressBytes();

            // An IPv4 address checked against an IPv6 address or mask gives false here instead of
            // reading past the shorter array.
            if (addressBytes.Length != otherAddressBytes.Length || addressBytes.Length != subnetMaskBytes.Length)
            {
                return false;
            }

            for (var i = 0; i < addressBytes.Length; i++)
            {
                if ((addressBytes[i] & subnetMaskBytes[i]) != (otherAddressBytes[i] & subnetMaskBytes[i]))
                {
                    return false;
                }
            }

            return true;
        }
    }
}

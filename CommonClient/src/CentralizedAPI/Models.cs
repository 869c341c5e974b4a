/*
 * Plain data holders for wake-on-LAN details and a subscription version.
 */
namespace CentralizedAPI.Models
{
    public class WakeOnLanInfos
    {
        public string IpAddress { get; set; }
        public string MacAddresses { get; set; }
        /// <summary>
        /// Nullable, so an unknown state stays distinct from false.
        /// </summary>
        public bool? IsEnabled { get; set; }
    }

    public class Subscription
    {
        public int Version { get; set; }
    }
}

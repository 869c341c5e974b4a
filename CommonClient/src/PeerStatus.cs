/*
 * Two-state peer status, with Connecting as the zero default.
 */
namespace Common.Client
{
    public enum PeerStatus
    {
        Connecting = 0,
        Connected = 1
    }
}

/*
 * Carries a peer's info, its new direct-connection status and the reason, and is passed to the
 * status-change callbacks.
 */
using Common.Client.Messages;

namespace Common.Client
{
    public class DirectConnectionEvent
    {
        public PeerInfoMessage PeerInfo;
        public DirectConnectionStatus Status;
        public DirectConnectionStatusChangeReason Reason;

    }
}

/*
 * Tracks one remote peer's direct-connection state. A new peer starts Connecting with CreatedAt
 * set to now, and ConnectionAttempt counts timeouts up to MaxConnectionAttempt.
 */
using System;
using Common.Client.Messages;

namespace Common.Client
{
    public class Peer
    {
        public const int MaxConnectionAttempt = 3;

        public int ConnectionAttempt;
        public PeerStatus Status;
        public DateTime CreatedAt;
        public DateTime LastAck;
        public PeerInfoMessage Info;

        public Peer()
        {
            CreatedAt = DateTime.UtcNow;
            Status = PeerStatus.Connecting;
        }
    }
}

/*
 * Two enums describe a direct connection: its state, from connecting to connected or aborted, and
 * the reason code attached when that state changes.
 */
namespace Common.Client
{
    public enum DirectConnectionStatusChangeReason
    {
        None = 0,
        InvalidIpAddress = 1,
        InvalidPort = 2,
        InvalidClientId = 3,
        AlreadyAdded = 4,
        NotInTheSameSubnet = 5,
        Timeout = 6,
        MaxRetryAttemptReached = 7,
        FailedToLoadNetworkInfo = 8,
        ListenerNotStarted = 9
    }

    public enum DirectConnectionStatus
    {
        Connecting = 0,
        Reconnecting = 1,
        Connected = 2,
        Aborted = 3
    }
}

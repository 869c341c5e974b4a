/*
 * Lists, as byte codes 1 to 14, the reasons a connection can be refused: duplicate identities,
 * connection limits, license or trial state, passwords and unattended setup.
 */
namespace Common.Client
{
    /// <summary>
    /// No member has the value 0, so a default value matches none of these reasons.
    /// </summary>
    public enum CannotConnectReason : byte
    {
        SharerAlreadyExist = 1,
        TooManyConnectionFromDifferentAgent = 2,
        TooManyConnectionFromDifferentComputerName = 3,
        TooManyConnectionFromSameComputerName = 4,
        InvalidLicense = 5,
        TrialExpired = 6,
        UnauthenticatedSession = 7,
        UnattendedComputerNotRegistered = 8,
        UnattendedIdAlreadyExist = 9,
        SharerIsNotConnected = 10,
        InvalidPassword = 11,
        UnattendedServiceNotStarted = 12,
        TooManyConnectionFromSameAgent = 13,
        UsernameAlreadyUsed = 14
    }
}

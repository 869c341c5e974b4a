/*
 * Byte-sized reasons for requesting room usernames: a name clash or a user list refresh.
 */
namespace Common.Client
{
    public enum GetRoomUsernamesReason : byte
    {
        UsernameAlreadyUsed = 1,
        UpdateRoomUserList = 2
    }
}

/*
 * Byte-based enumeration of command names, which declares no members.
 */
namespace Common.Client
{
    public enum CommandName : byte
    {
    }
}

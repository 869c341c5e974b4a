/*
 * Byte-backed operating system identifiers that start at 1, so zero matches no member.
 */
namespace Common.Client
{
    public enum OperatingSystemName : byte
    {
        Windows = 1,
        MacOs = 2,
        Linux = 3
    }
}

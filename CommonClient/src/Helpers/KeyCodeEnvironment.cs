/*
 * Platform values, one per operating system, used for key code handling.
 */
namespace Common.Client.Helpers
{
    public enum KeyCodeEnvironment
    {
        Mac,
        Windows,
        Linux
    }
}

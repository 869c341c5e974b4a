/*
 * Constant section names for grouping global settings, each equal to its identifier through
 * nameof.
 */
namespace Common.Client.Settings
{
    internal static class GlobalSettingsSection
    {
        internal const string Global = nameof(Global);
        internal const string Unattended = nameof(Unattended);

        internal const string Beta = nameof(Beta);
    }
}

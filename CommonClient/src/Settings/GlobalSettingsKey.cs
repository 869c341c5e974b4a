/*
 * Constant key names for global settings, grouped by area. Most keys use nameof, so each key
 * string equals its identifier, and renaming the identifier changes the key string itself.
 * RecordingDirectory and IsWakeOnlanEnabled are literal strings that contain spaces, so their keys
 * stay the same whatever the identifiers are called.
 */
namespace Common.Client.Settings
{
    internal static class GlobalSettingsKey
    {
        internal const string Lang = nameof(Lang);

        // Quality
        internal const string VideoQuality = nameof(VideoQuality);

        // Updates
        internal const string AutoUpdate = nameof(AutoUpdate);

        // Ui
        internal const string ExpandedMenu = nameof(ExpandedMenu);

        // Info
        internal const string MachineId = nameof(MachineId);

        // Security
        internal const string SignatureGuid = nameof(SignatureGuid);
        internal const string SignatureKey = nameof(SignatureKey);

        // Last connections
        internal const string LastConnections = nameof(LastConnections);

        // Unattended access        
        internal const string Enable = nameof(Enable);
        internal const string Password = nameof(Password);
        internal const string StopService = nameof(StopService);

        // Window size
        internal const string LastViewerWidthRatio = nameof(LastViewerWidthRatio);
        /// <summary>
        /// The viewer window's size and location are kept as four separate ratio keys, one each for
        /// width, height, X and Y.
        /// </summary>
        internal const string LastViewerHeightRatio = nameof(LastViewerHeightRatio);
        internal const string LastViewerLocationXRatio = nameof(LastViewerLocationXRatio);
        internal const string LastViewerLocationYRatio = nameof(LastViewerLocationYRatio);

        // Recording
        internal const string RecordingDirectory = "Recorded sessions";

        // Wakeonlan
        internal const string IsWakeOnlanEnabled = "Is Wakeonlan Enabled";

        // SharerPassword
        internal const string SharerPassword = nameof(SharerPassword);

        // P2P
        internal const string EnableP2P = nameof(EnableP2P);
    }
}

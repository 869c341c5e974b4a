/*
 * Defines string names for app notifications, sub-view actions, page identifiers and permissions.
 * Each value equals its constant's name, so senders and receivers match on plain strings. Only
 * Action offers a validity check, and it works against a hand-kept list.
 */
using System;
using System.Collections.Generic;

namespace Common.Client.Mac.Models
{
    /// <summary>
    /// Notification names. Two notifications match only if their strings are exactly equal, so
    /// renaming a value breaks every listener that still uses the old string.
    /// </summary>
    public static class Notification
    {
        public const string SendCommand = "SendCommand";
        public const string SetVideoQuality = "SetVideoQuality";
        public const string DisplaySubView = "DisplaySubView";
        public const string UploadFiles = "UploadFiles";
        public const string WindowActivityChange = "WindowActivityChange";
        public const string ChangeClipboardText = "ChangeClipboardText";
        public const string ChangeClipboardSynchronization = "ChangeClipboardSynchronization";
        public const string TakeScreenshot = "TakeScreenshot";
        public const string ChangeRecordingState = "ChangeRecordingState";
        public const string ChangeMonitor = "ChangeMonitor";
        public const string ChangeDebugMode = "ChangeDebugMode";
        public const string SharerConnectionStatusChange = "SharerConnectionStatusChange";
        public const string StartSharer = "StartSharer";
        public const string LanguageChanged = "LanguageChanged";
        public const string DisplayMainPage = "DisplayMainPage";
        public const string DisplayAccountPage = "DisplayAccountPage";
        public const string RefreshEditView = "RefreshEditView";
        public const string RefreshLicenseView = "RefreshLicenseView";
        public const string PermissionChanged = "PermissionChanged";
        public const string CaptureUACButtonChangedState = "CaptureUACButtonChangedState";
        public const string ConnectToComputer = "ConnectToComputer";
        public const string SharerOSInfoReceived = "SharerOSInfoReceived";
        public const string MainWindowMoved = "MainWindowMoved";
        public const string ChangeCustomizationLogo = "ChangeCustomizationLogo";
        public const string ChangeCustomizationProductName = "ChangeCustomizationProductName";
        public const string ChangeCustomizationSubtitle = "ChangeCustomizationSubtitle";
        public const string ChangeCustomizationColor = "ChangeCustomizationColor";
        public const string ChangeCustomizationMode = "ChangeCustomizationMode";
        public const string ChangeCustomizationPasswordNumberOfCharacters = "ChangeCustomizationPasswordNumberOfCharacters";
        public const string ClientDownloadEnded = "ClientDownloadEnded";

        /// <summary>
        /// Action names. IsValid accepts only the names in AllActions.
        /// </summary>
        public static class Action
        {
            public const string DisplayChat = "DisplayChat";
            public const string ShowProgressView = "ShowProgressView";
            public const string ShowPermissionsView = "ShowPermissionsView";
            public const string StartRecording = "StartRecording";
            public const string PauseRecording = "PauseRecording";
            public const string StopRecording = "StopRecording";
            public const string ShowRemoteComputerInformation = "ShowRemoteComputerInformation";
            public const string ShowCaptureUACScreensView = "ShowCaptureUACScreensView";
            public const string HideCurrentSubView = "HideCurrentSubView";

            /// <summary>
            /// Must be updated whenever an Action constant is added, or IsValid will reject the new
            /// action. The order of entries does not matter.
            /// </summary>
            private static readonly List<string> AllActions = new List<string>
            {
                DisplayChat,
                ShowRemoteComputerInformation,
                HideCurrentSubView,
                ShowProgressView,
                ShowPermissionsView,
                ShowCaptureUACScreensView,
                StartRecording,
                PauseRecording,
                StopRecording
            };

            /// <summary>
            /// Uses the default string equality of List.Contains. The match is case-sensitive, so
            /// "displaychat" fails, and null returns false.
            /// </summary>
            public static bool IsValid(string action)
            {
                return AllActions.Contains(action);
            }
        }

        /// <summary>
        /// Page identifiers, compared as exact strings.
        /// </summary>
        public static class PageIdentifier
        {
            public const string Sessions = "Sessions";
            public const string Account = "Account";
            public const string EditYourInformation = "EditYourInformation";
            public const string Login = "Login";
            public const string Register = "Register";
            public const string ForgotPassword = "ForgotPassword";
        }


        /// <summary>
        /// Permission names, compared as exact strings.
        /// </summary>
        public static class PermissionName
        {
            public const string ScreenRecording = "ScreenRecording";
            public const string Accessibility = "Accessibility";
            public const string FullDiskAccess = "FullDiskAccess";
        }
    }
}

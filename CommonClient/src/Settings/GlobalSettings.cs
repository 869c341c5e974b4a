/*
 * Keeps application-wide settings in an INI document held in memory and mirrored to
 * settings/global.ini, read and written as UTF-16 under a file lock. The static constructor
 * decides whether writing is allowed, loads defaults merged with the file, and creates a machine
 * id on first use. Every property setter changes the in-memory document and immediately rewrites
 * the whole file, while getters read only memory, falling back to empty strings for missing keys.
 * When the working directory is not under /Applications/, or reading fails, nothing is written and
 * changes last only for the process lifetime. Passwords are stored encrypted with the machine id.
 */
using Common.Client.Helpers;
using Common.Client.Messages;
using Common.Client.Models;
using IniParser;
using IniParser.Exceptions;
using IniParser.Model;
using log4net;
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Common.Client.Settings
{
    public static class GlobalSettings
    {
        private static readonly ILog log = LogManager.GetLogger("GlobalSettings");

        /// <summary>
        /// Relative path, so the file resolves against the current working directory.
        /// </summary>
        public static string DirectoryPath = "settings";
        public static string FilePath;
        private static IniData Data;
        private static FileIniDataParser parser;

        /// <summary>
        /// Set by the static constructor and cleared by a failed Reload; while false, Save returns
        /// without writing.
        /// </summary>
        public static bool CanSave = true;

	static GlobalSettings()
	{
            // Decided before Reload, because Reload and Save both stop early when it is false.
            CanSave = IsInApplicationFolder();
            FilePath = Path.Combine(DirectoryPath, "global.ini");

            //Load current settings
            Reload();

            // Generate a new ID if this is the first use
            if (string.IsNullOrEmpty(MachineId))
            {
                // Setting MachineId calls Save, so the new id persists only when CanSave is true;
                // otherwise a fresh id is generated on each start. Both stored passwords pass this
                // id to SecretHelper.
                MachineId = Models.Password.Generate(64);
            }
	}

        public static void Reload()
        {
            try
            {
                // Starting from defaults each time means keys missing from the file still have a
                // value, and values read from the file replace them in Merge.
                Data = GetDefaultData();

                if (!CanSave)
                {
                    // Do not write sensitive informations inside an installer archive or a drive
                    return;
                }

                // Reading and writing both go through ExecuteWithFileLocked on the same path.
                ConcurrencyHelper.ExecuteWithFileLocked(FilePath, () =>
                {
                    try
                    {
                        if (!Directory.Exists(DirectoryPath))
                            Directory.CreateDirectory(DirectoryPath);

                        // The parser is created only here; a Reload that fails before this point
                        // also clears CanSave, and Save then returns before using it.
                        parser = new IniParser.FileIniDataParser();

                        if (File.Exists(FilePath))
                        {
                            try
                            {
                                // UTF-16 must match the encoding used by Save, or the file would
                                // not round-trip.
                                IniData iniData = parser.ReadFile(FilePath, Encoding.Unicode);
                                Data.Merge(iniData);
                            }
                            catch (ParsingException pe)
                            {
                                log.Error("An error occurred while parsing configuration file: " + FilePath, pe);
                                throw;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        log.Error("An error occurred while parsing configuration file: " + FilePath, e);
                        // Each rethrow carries the error out of the locked section to the outer
                        // catch, which logs it again.
                        throw;
                    }
                });
            }
            catch (Exception e)
            {
                log.Error("An error occurred while reloading global settings", e);
                // Keep the settings file that could not be read: saving the defaults would overwrite it
                CanSave = false;
            }
        }

        /// <summary>
        /// Returns true if the executable is running from the Applications folder and not from within a mounted drive
        /// </summary>
        private static bool IsInApplicationFolder()
        {
            // Checks the working directory, not the executable's location; a path such as
            // C:\Program Files matches neither pattern, so saving is disabled there.
            bool executableRunsFromMountedDrive = Regex.IsMatch(Environment.CurrentDirectory, @"^/Volumes/");
            bool executableRunsFromApplicationFolder = Regex.IsMatch(Environment.CurrentDirectory, @"^/Applications/");
            return !executableRunsFromMountedDrive && executableRunsFromApplicationFolder;
        }

        /// <summary>
        /// Provides a default settings file with predefined values
        /// </summary>
        private static IniData GetDefaultData()
        {
            // Only these keys get defaults; keys that getters read but are absent here, such as
            // ExpandedMenu and Recorded sessions, come back as empty strings from GetValue until
            // set.
            var iniData = new IniData();
            iniData.Sections.AddSection("Global");
            iniData["Global"].AddKey("Lang", string.Empty);
            // The default quality is stored by name, matching how the VideoQuality getter parses
            // it with Enum.Parse.
            iniData["Global"].AddKey("VideoQuality", Enum.GetName(typeof(VideoQualityMessage.VideoQuality), VideoQualityMessage.VideoQuality.Automatic));
            iniData["Global"].AddKey("AutoUpdate", "yes");
            iniData["Global"].AddKey("MachineId", string.Empty);
            iniData["Global"].AddKey("SignatureGuid", string.Empty);
            iniData["Global"].AddKey("SignatureKey", string.Empty);
            iniData["Global"].AddKey("LastConnections", string.Empty);
            iniData["Global"].AddKey("LastViewerLocationXRatio", string.Empty);
            iniData["Global"].AddKey("LastViewerLocationYRatio", string.Empty);
            iniData["Global"].AddKey("LastViewerWidthRatio", string.Empty);
            iniData["Global"].AddKey("LastViewerHeightRatio", string.Empty);
            iniData["Global"].AddKey("SharerPassword", string.Empty);
            iniData["Global"].AddKey("EnableP2P", "yes");
            iniData.Sections.AddSection("Unattended");
            iniData["Unattended"].AddKey("Enable", "no");
            iniData["Unattended"].AddKey("Password", string.Empty);
            iniData["Unattended"].AddKey("StopService", "yes");
            iniData["Unattended"].AddKey("Is Wakeonlan Enabled", "no");
            iniData.Sections.AddSection("Beta");
            return iniData;
        }

        public static class Unattended
        {
            public static bool Enable
            {
                // Only the exact lower-case string yes counts as true; Yes, YES or 1 read as
                // false, as in every yes/no property here.
                get { return "yes".Equals(GetValue("Unattended", "Enable")); }
                set
                {
                    Data["Unattended"]["Enable"] = value ? "yes" : "no";
                    Save();
                }
            }

            public static bool IsWakeOnLanEnabled
            {
                get { return "yes".Equals(GetValue("Unattended", "Is Wakeonlan Enabled")); }
                set
                {
                    Data["Unattended"]["Is Wakeonlan Enabled"] = value ? "yes" : "no";
                    Save();
                }
            }

            public static bool StopService
            {
                get { return "yes".Equals(GetValue("Unattended", "StopService")); }
                set
                {
                    Data["Unattended"]["StopService"] = value ? "yes" : "no";
                    Save();
                }
            }

            public static string Password
            {
                get
                {
                    var encryptedValue = GetValue("Unattended", "Password");
                    if (string.IsNullOrEmpty(encryptedValue))
                    {
                        return string.Empty;
                    }

                    // Decrypted on every read using the current MachineId, the same value the
                    // setter encrypts with.
                    return SecretHelper.UnattendedPassword.DecryptString(MachineId, encryptedValue);
                }
                set
                {
                    // Even an empty value is passed through encryption; the getter only returns
                    // early when the stored text itself is empty.
                    Data["Unattended"]["Password"] = SecretHelper.UnattendedPassword.EncryptString(MachineId, value);
                    Save();
                }
            }

            public static bool ValidatePassword(string password)
            {
                // A disabled unattended mode, an empty attempt or no stored password each return
                // false before any comparison.
                if (!Enable)
                {
                    return false;
                }

                if (string.IsNullOrEmpty(password))
                {
                    log.Error("Cannot validate password as the provided password is empty");
                    return false;
                }

                if (string.IsNullOrEmpty(Password))
                {
                    log.Error("Cannot validate password as the unattended password is not set");
                    return false;
                }

                // Ordinal, case-sensitive comparison against a freshly decrypted copy of the
                // stored password.
                return Password.Equals(password);
            }
        }

        public static string MachineId
        {
            get { return GetValue("Global", "MachineId"); }
            set
            {
                Data["Global"]["MachineId"] = value;
                Save();
            }
        }

        public static string SignatureKey
        {
            get { return GetValue("Global", "SignatureKey"); }
            set
            {
                Data["Global"]["SignatureKey"] = value;
                Save();
            }
        }

        public static Guid SignatureGuid
        {
            get
            {
                Guid guidParsed;
                // A missing or malformed value yields Guid.Empty rather than an exception.
                if (Guid.TryParse(GetValue("Global", "SignatureGuid"), out guidParsed))
                {
                    return guidParsed;
                }

                return Guid.Empty;
            }
            set
            {
                // Stored in the default hyphenated format, which Guid.TryParse reads back.
                Data["Global"]["SignatureGuid"] = value.ToString();
                Save();
            }
        }

        public static string Lang
        {
            get { return GetValue("Global", "Lang"); }
            set
            {
                Data["Global"]["Lang"] = value;
                Save();
            }
        }

        public static bool AutoUpdate
        {
            get { return "yes".Equals(GetValue("Global", "AutoUpdate")); }
            set
            {
                Data["Global"]["AutoUpdate"] = value ? "yes" : "no";
                Save();
            }
        }

        public static float LastViewerWidthRatio
        {
            get
            {
                var value = GetValue("Global", "LastViewerWidthRatio");
                try
                {
                    // Parses with the current culture, matching ToString in the setter, and
                    // returns -1 for the empty default or any unparsable text, as do the other
                    // three ratio getters; e.g. an unset ratio reads as -1.
                    return float.Parse(value);
                }catch(Exception ) { }
                return -1;
            }
            set
            {
                Data["Global"]["LastViewerWidthRatio"] = value.ToString();
                Save();
            }
        }

        public static float LastViewerHeightRatio
        {
            get
            {
                var value = GetValue("Global", "LastViewerHeightRatio");
                try
                {
                    return float.Parse(value);
                }
                catch (Exception) { }
                return -1;
            }
            set
            {
                Data["Global"]["LastViewerHeightRatio"] = value.ToString();
                Save();
            }
        }

        public static float LastViewerLocationXRatio
        {
            get
            {
                var value = GetValue("Global", "LastViewerLocationXRatio");
                try
                {
                    return float.Parse(value);
                }
                catch (Exception) { }
                return -1;
            }
            set
            {
                Data["Global"]["LastViewerLocationXRatio"] = value.ToString();
                Save();
            }
        }

        public static float LastViewerLocationYRatio
        {
            get
            {
                var value = GetValue("Global", "LastViewerLocationYRatio");
                try
                {
                    return float.Parse(value);
                }
                catch (Exception) { }
                return -1;
            }
            set
            {
                Data["Global"]["LastViewerLocationYRatio"] = value.ToString();
                Save();
            }
        }

        public static bool ExpandedMenu
        {
            // ExpandedMenu has no default key, so it reads as false until first set.
            get { return "yes".Equals(GetValue("Global", "ExpandedMenu")); }
            set
            {
                Data["Global"]["ExpandedMenu"] = value ? "yes" : "no";
                Save();
            }
        }

        public static VideoQualityMessage.VideoQuality VideoQuality
        {
            // Unlike the other getters this indexes Data directly and uses Enum.Parse, so the
            // stored text must be a member name of VideoQuality, such as the default Automatic.
            get { return (VideoQualityMessage.VideoQuality)Enum.Parse(typeof(VideoQualityMessage.VideoQuality), Data["Global"]["VideoQuality"]);
		}
            set
            {
                Data["Global"]["VideoQuality"] = Enum.GetName(typeof(VideoQualityMessage.VideoQuality), value);
                Save();
            }
        }

        public static string LastConnections
        {
            get { return GetValue("Global", "LastConnections"); }
            set
            {
                Data["Global"]["LastConnections"] = value;
                Save();
            }
        }

        public static string SharerPassword
        {
            get
            {
                var encryptedValue = GetValue("Global", "SharerPassword");
                if (string.IsNullOrEmpty(encryptedValue))
                {
                    return string.Empty;
                }
                
                // Uses the same helper and MachineId as the unattended password.
                return SecretHelper.UnattendedPassword.DecryptString(MachineId, encryptedValue);
            }
            set
            {
                Data["Global"]["SharerPassword"] = SecretHelper.UnattendedPassword.EncryptString(MachineId, value);
                Save();
            }
        }

        public static bool EnableP2P
        {
            get { return "yes".Equals(GetValue("Global", "EnableP2P")); }
            set
            {
                Data["Global"]["EnableP2P"] = value ? "yes" : "no";
                Save();
            }
        }

        public static string RecordingDirectory
        {
            get{
                // The key name contains a space and has no default, so until it is set the path is
                // built anew on each read from the current desktop folder.
                string recordingDir = GetValue("Global", "Recorded sessions");
                if (string.IsNullOrEmpty(recordingDir))
                {
                    return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Remote Support");
                }
                return recordingDir;
            }
            set
            {
                Data["Global"]["Recorded sessions"] = value;
                Save();
            }
        }

        private static void Save()
        {
            if (!CanSave)
            {
                // Do not write sensitive informations inside an installer archive or a drive
                return;
            }

            try
            {
                // Rewrites the whole in-memory document on each call, so after a successful write
                // the file matches Data.
                ConcurrencyHelper.ExecuteWithFileLocked(FilePath, () =>
                {
                    try
                    {
                        parser.WriteFile(FilePath, Data, Encoding.Unicode);
                    }
                    catch (Exception e)
                    {
                        // Write errors are logged and swallowed, so setters do not throw and the
                        // in-memory value stays changed even when the file was not updated.
                        log.Error("An error occurred while saving global.ini file", e);
                    }
                });
            }
            catch (Exception e)
            {
                log.Error("An error occurred while saving global settings", e);
            }
        }

        private static string GetValue(string section, string keyName)
        {
            string returnValue = string.Empty;
            // Returns an empty string when either the section or the key is missing, which the
            // yes/no getters read as false and the ratio getters as -1.
            if (Data.Sections.ContainsSection(section) && Data[section].ContainsKey(keyName))
            {
                returnValue = Data[section][keyName];
            }

            return returnValue;
        }

        private static void SetValue(string section, string keyName, string value)
        {
            // Writes then saves, the same two steps each property setter performs inline.
            Data[section][keyName] = value;
            Save();
        }
    }
}

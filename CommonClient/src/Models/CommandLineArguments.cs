/*
 * Parses the process arguments once, at construction, into public flags and values that callers
 * read afterwards. Each element is lower-cased for matching, while values taken from the following
 * element keep their original case. A relay link is handed to ConnectionInfo.TryParse and must
 * describe an unattended-sharer connection. Options that change the stored client configuration
 * also set IsClientConfiguration, so callers can tell a configuration run from a normal start.
 */
using System;
using System.Linq;
using Common.Client.Messages;

namespace Common.Client.Models
{
    public class CommandLineArguments
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger("CommandLineArguments");

        /// <summary>
        /// True when any of the unattended, wake-on-LAN, password, computer-name, owner-email or
        /// folder-name options was applied; the value options only count when their value was
        /// present.
        /// </summary>
        public bool IsClientConfiguration { get; private set; }
        public bool IsUpdate;
        public bool IsOem = false;
        public int WaitForPid { get; private set; }
        public string UpdateDestinationFolder { get; private set; } = string.Empty;
        public bool IsUpdateUnattendedService = false;
        public string IdToConnectTo = string.Empty;
        public string PasswordToUseToConnectTo = string.Empty;
        public string UnattendedPassword = string.Empty;
        public string ComputerName = string.Empty;
        public string FolderName = string.Empty;
        public string OwnerEmail = string.Empty;
        public ConnectionInfo Info;
        public bool ForceLiteMode = false;
        public bool EnableUnattended = false;
        /// <summary>
        /// Null means neither /enable-wakeonlan nor /disable-wakeonlan appeared; when both appear,
        /// the later one wins.
        /// </summary>
        public bool? EnableWakeOnLan = null;
        public bool UpdateChecked = false;

        public CommandLineArguments(string[] args)
        {
            ParseArguments(args);
        }

        private void ParseArguments(string[] args)
        {
            for (int i = 0; i < args.Length; i++)
            {
                // Lower-casing makes option names case-insensitive, e.g. /LITE matches /lite.
                string argument = args[i].ToLowerInvariant();
                if (string.IsNullOrEmpty(argument))
                    continue;

                // TryParse reads args[0] and args[1] rather than the current element, and always
                // assigns Info, so Info is non-null afterwards even when parsing fails; a failed
                // parse falls through to the switch and is logged as invalid.
                if (argument.StartsWith("remotesupport://") && ConnectionInfo.TryParse(args, out Info))
                {
                    // A parsed link with any other role, such as view, aborts construction with
                    // the full argument list in the exception message.
                    if (!ConnectionInfo.ConnectionRole.UnattendedSharer.Equals(Info.Role))
                    {
                        throw new ApplicationException("Arguments used are invalid: " + string.Join(" ", args));
                    }

                    continue;
                }

                switch (argument)
                {
                    case "/enable-unattended":
                        EnableUnattended = true;
                        IsClientConfiguration = true;
                        continue;

                    case "/enable-wakeonlan":
                        EnableWakeOnLan = true;
                        IsClientConfiguration = true;
                        continue;

                    case "/disable-wakeonlan":
                        EnableWakeOnLan = false;
                        IsClientConfiguration = true;
                        continue;

                    case "/unattended-password":
                        // The value is consumed (i advances past it) only when a non-empty next
                        // element exists; e.g. {"/unattended-password", ""} leaves the password
                        // unchanged, does not mark a configuration run, and the empty element is
                        // skipped on the next pass.
                        if (args.Length > i + 1 && args[i + 1] is string unattendedPasswordValue && !string.IsNullOrEmpty(unattendedPasswordValue))
                        {
                            UnattendedPassword = unattendedPasswordValue;
                            ++i;

                            IsClientConfiguration = true;
                        }

                        continue;

                    case "/computer-name":
                        if (args.Length > i + 1 && args[i + 1] is string computerNameValue && !string.IsNullOrEmpty(computerNameValue))
                        {
                            ComputerName = computerNameValue;
                            ++i;

                            IsClientConfiguration = true;
                        }

                        continue;

                    case "/owner-email":
                        if (args.Length > i + 1 && args[i + 1] is string ownerEmailValue && !string.IsNullOrEmpty(ownerEmailValue))
                        {
                            OwnerEmail = ownerEmailValue;
                            ++i;

                            IsClientConfiguration = true;
                        }

                        continue;

                    case "/folder-name":
                        if (args.Length > i + 1 && args[i + 1] is string folderNameValue && !string.IsNullOrEmpty(folderNameValue))
                        {
                            FolderName = folderNameValue;
                            ++i;

                            IsClientConfiguration = true;
                        }

                        continue;

                    case "/update":
                    case "-update":
                        IsUpdate = true;
                        continue;

                    case "/oem":
                    case "-oem":
                        IsOem = true;
                        continue;

                    case "-wait":
                        // The pid is taken only when the next element parses as an int; e.g. -wait
                        // abc leaves WaitForPid at 0, and abc is then logged as an invalid
                        // argument.
                        if (args.Length > i + 1 && args[i + 1] is string waitValue && int.TryParse(waitValue, out int waitIntValue))
                        {
                            WaitForPid = waitIntValue;
                            ++i;
                        }
                        continue;

                    case "-destinationfolder":
                        if (args.Length > i + 1 && args[i + 1] is string destinationFolder && !string.IsNullOrEmpty(destinationFolder))
                        {
                            UpdateDestinationFolder = destinationFolder;
                            ++i;
                        }
                        continue;

                    case "/lite":
                        ForceLiteMode = true;
                        continue;

                    case "/support":
                        // Unlike the other options, this one writes to Product instead of a member
                        // of this object.
                        Product.isMelvoVoSupport = true;
                        continue;

                    case "/update-unattended-service":
                        IsUpdateUnattendedService = true;
                        continue;

                    case "/id":
                        if (args.Length > i + 1 && args[i + 1] is string idValue && !string.IsNullOrEmpty(idValue))
                        {
                            // /id and /password take their values like the other value options but
                            // do not set IsClientConfiguration.
                            IdToConnectTo = idValue;
                            ++i;
                        }
                        continue;

                    case "/password":
                        if (args.Length > i + 1 && args[i + 1] is string passwordValue && !string.IsNullOrEmpty(passwordValue))
                        {
                            PasswordToUseToConnectTo = passwordValue;
                            ++i;
                        }
                        continue;

                    case "/update-checked":
                        UpdateChecked = true;
                        continue;

                    default:
                        // Unknown options are logged and skipped, so parsing continues with the
                        // next element.
                        log.Debug("Invalid argument: " + argument);
                        continue;
                }
            }
        }
    }
}

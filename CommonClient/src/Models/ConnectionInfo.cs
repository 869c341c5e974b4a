using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;

namespace Common.Client.Models
{
    public class ConnectionInfo
    {
        /// <summary>
        /// Byte-backed roles; Undefined (255) is what GetRole returns for unrecognised text and
        /// what a new instance starts with.
        /// </summary>
        public enum ConnectionRole : byte
        {
            Viewer = 0,
            Sharer = 1,
            Unattended = 2,
            UnattendedSharer = 3,
            CommandSender = 4,
            Undefined = 255
        }
        private const string Protocol = "remotesupport";

        private static readonly log4net.ILog log = log4net.LogManager.GetLogger("ConnectionInfo");
        /// <summary>
        /// Read once when the type initializes; both ComputerName and the unattended-sharer
        /// username use this cached value.
        /// </summary>
        private static readonly string computerName = Environment.MachineName;

        /// <summary>
        /// Matching is exact and case-sensitive: share-unattended maps to UnattendedSharer, while
        /// Share or an empty string map to Undefined.
        /// </summary>
        public static ConnectionRole GetRole(string roleArgument)
        {
            ConnectionRole connectionRole = ConnectionRole.Undefined;
            switch (roleArgument)
            {
                case "share":
                    connectionRole = ConnectionRole.Sharer;
                    break;
                case "view":
                    connectionRole = ConnectionRole.Viewer;
                    break;
                case "share-unattended":
                    connectionRole = ConnectionRole.UnattendedSharer;
                    break;
                case "send-command":
                    connectionRole = ConnectionRole.CommandSender;
                    break;
            }

            return connectionRole;
        }

        /// <summary>
        /// Both plain and unattended sharers count as sharing; Viewer, Unattended, CommandSender
        /// and Undefined do not.
        /// </summary>
        public static bool IsSharerRole(ConnectionRole role)
        {
            return ConnectionRole.Sharer.Equals(role)
                   || ConnectionRole.UnattendedSharer.Equals(role);
        }

        public ConnectionRole Role
        {
            get
            {
                return role;
            }
            set
            {
                role = value;
                log.Debug("Role: " + Enum.GetName(typeof(ConnectionRole), value));
            }
        }

        public string RelayHostname
        {
            get
            {
                return relayHostname;
            }
            set
            {
                // Rejects null or empty with ArgumentException; TryParse writes the field directly
                // and does not pass through here.
                if (string.IsNullOrEmpty(value))
                    throw new ArgumentException("Relay hostname is null or empty");
                relayHostname = value;
                log.Debug("Relay Hostname: " + value);
            }
        }

        public string RoomId
        {
            get
            {
                return roomId;
            }
            set
            {
                if (string.IsNullOrEmpty(value))
                    throw new ArgumentException("room id is null or empty");
                roomId = value;
                log.Debug("Room ID: " + value);
            }
        }

        public string Username
        {
            get
            {
                return username;
            }
            set
            {
                // Rejects null or empty; for unattended sharers TryParse later replaces whatever
                // username was passed in.
                if (string.IsNullOrEmpty(value))
                    throw new ArgumentException("username is null or empty");
                username = value;
                log.Debug("Username: " + value);
            }
        }

        public string Password
        {
            get
            {
                return password;
            }
            set
            {
                // Null is stored as an empty string, so the getter returns null only before a
                // first assignment; unlike the other setters this one logs nothing.
                password = value ?? string.Empty;
            }
        }

        public string ComputerName
        {
            get
            {
                return computerName;
            }
        }

        public int Port
        {
            get
            {
                return port;
            }
            set
            {
                port = value;
                log.Debug("Port: " + value);
            }
        }
        
        public int UserId
        {
            get
            {
                return userId;
            }
            set
            {
                userId = value;
                log.Debug("User ID: " + value);
            }
        }

        public string WebSessionId
        {
            get
            {
                return websessionId;
            }
            set
            {
                websessionId = value;
                log.Debug("Session ID: " + value);
            }
        }

        private ConnectionRole role;

        private string relayHostname;

        private string roomId;

        private string username;

        private int port;

        private int userId;

        private string websessionId;

        private string password;

        public ConnectionInfo()
        {
            // userId stays 0, and websessionId and password stay null until set.
            this.role = ConnectionRole.Undefined;
            this.relayHostname = "localhost";
            this.roomId = "";
            this.port = 443;
            this.username = Environment.UserName;
        }

        public static bool TryParse(string[] args, out ConnectionInfo info)
        {
            // Assigned before any check so callers always receive an instance, holding constructor
            // defaults when parsing fails early.
            info = new ConnectionInfo();
            try
            {
                log.Debug("Arguments provided: " + string.Join(" ", args));

                if (args.Length == 0)
                {
                    log.Debug("No program argument provided.");
                    return false;
                }
                
                // special arguments
                if (args.Length > 0 && args[0].StartsWith("/"))
                {
                    log.Debug("Special argument detected - do not parse");
                    return false;
                }

                // The optional second element is the username; an empty one makes the setter
                // throw, which the catch below turns into false.
                if (args.Length > 1)
                {
                    info.Username = args[1];
                }

                log.Debug("Received parameters: " + args[0]);

                // Drops as many leading characters as the protocol prefix has, without comparing
                // them, then splits on '/'; e.g. the remainder host:8443/view/r1 splits into
                // host:8443, view and r1.
                var parameters = args[0].Substring((Protocol + "://").Length).Split('/');
                // Only three parts (host, role, room) or five (adding user id and web session id)
                // are accepted; four is rejected.
                if (parameters.Length != 3 && parameters.Length != 5)
                {
                    log.Debug("Provided parameters length is unexpected: " + parameters.Length);
                    return false;
                }
                if (string.IsNullOrEmpty(parameters[0]))
                {
                    log.Debug("Provided relay URL is null or empty");
                    return false;
                }
                if (string.IsNullOrEmpty(parameters[1]))
                {
                    log.Debug("Provided connection type is null or empty");
                    return false;
                }
                if (string.IsNullOrEmpty(parameters[2]))
                {
                    log.Debug("Provided room ID is null or empty");
                    return false;
                }

                var hostnameWithPort = parameters[0].Split(':');
                // A port suffix is used only when it parses as an int; host:abc keeps the whole
                // text as hostname and the default port 443.
                if (hostnameWithPort.Length.Equals(2) && int.TryParse(hostnameWithPort[1], out var portValue))
                {
                    info.relayHostname = hostnameWithPort[0];
                    info.port = portValue;
                }
                else
                {
                    info.relayHostname = parameters[0];
                }

                // A non-numeric user id is ignored and userId stays 0.
                if (parameters.Length > 3 && !string.IsNullOrEmpty(parameters[3]) && int.TryParse(parameters[3], out var userId))
                {
                    info.userId = userId;
                }

                // The session id must be a valid GUID, but the original string is stored rather
                // than a reformatted one.
                if (parameters.Length > 4 && !string.IsNullOrEmpty(parameters[4]) && Guid.TryParse(parameters[4], out _))
                {
                    info.websessionId = parameters[4];
                }

                info.role = GetRole(parameters[1]);

                if (ConnectionRole.UnattendedSharer.Equals(info.role))
                {
                    // For unattended sharers the username becomes the machine name, a #, and the
                    // current process's session id, e.g. PC1#2, replacing any args[1] value.
                    info.Username = string.Format("{0}#{1}", computerName, Process.GetCurrentProcess().SessionId);
                }

                info.roomId = parameters[2];

                log.Debug("Parsed Relay Hostname: " + info.relayHostname);
                log.Debug("Parsed SessionId: " + info.websessionId);
                log.Debug("Parsed Role: " + Enum.GetName(typeof(ConnectionRole), info.role));
                log.Debug("Parsed Room ID: " + info.roomId);
            }
            catch (Exception ex)
            {
                // Any exception, including the Username setter's ArgumentException or a too-short
                // args[0] in Substring, is logged and reported as false; info keeps whatever
                // fields were set before the failure.
                log.Error("An error occurred while parsing parameters", ex);
                return false;
            }

            return true;
        }
    }
}

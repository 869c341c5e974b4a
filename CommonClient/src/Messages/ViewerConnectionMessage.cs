/*
 * Encodes and decodes the message a Viewer sends at start-up: its role, its account id and six
 * strings. A 24-byte head holds the common header, a protocol version byte, the role, the user id
 * and six two-byte lengths. The UTF-8 strings then follow back to back in a fixed order: room,
 * username, machine, computer name, web session, password. GetMessage reads back the same offsets
 * and rebuilds the message through the constructor.
 */
using System;
using System.Text;

namespace Common.Client.Messages
{
    public class ViewerConnectionMessage : GenericMessage
    {
        public override MessageType Type => MessageType.ViewerConnection;
        public string RoomId { get; private set; }
        public string Username { get; private set; }
        public int UserId { get; private set; }
        public string MachineId { get; private set; }
        public string ComputerName { get; private set; }
        public string WebSessionId { get; private set; }
        public string Password { get; private set; }
        public byte Role { get; private set; }

        /// <summary>
        /// Message sent by a Viewer at start-up to inform its account and room credentials
        /// </summary>
        /// <param name="roomId">RoomId connection credential</param>
        /// <param name="username">Username of the Viewer</param>
        /// <param name="userId">Id of the Viewer's account</param>
        /// <param name="machineId">Id of the Viewer's machine</param>
        /// <param name="computerName">Name of the Viewer's computer</param>
        /// <param name="webSessionId">Web session of the Viewer's account</param>
        /// <param name="password">Password of the room (unattended access)</param>
        /// <param name="role">Connection role of the Viewer</param>
        public ViewerConnectionMessage(string roomId, string username, int userId, string machineId, string computerName, string webSessionId, string password, byte role)
        {
            // Null strings become empty, so GetRawMessage can encode every field. As a result, a
            // decoded message never tells null apart from empty.
            RoomId = roomId ?? string.Empty;
            Username = username ?? string.Empty;
            UserId = userId;
            MachineId = machineId ?? string.Empty;
            ComputerName = computerName ?? string.Empty;
            WebSessionId = webSessionId ?? string.Empty;
            Password = password ?? string.Empty;
            Role = role;
        }

        public override byte[] GetRawMessage()
        {
            var roomBytes = Encoding.UTF8.GetBytes(RoomId);
            var usernameBytes = Encoding.UTF8.GetBytes(Username);
            var machineIdBytes = Encoding.UTF8.GetBytes(MachineId);
            var computerNameBytes = Encoding.UTF8.GetBytes(ComputerName);
            var webSessionIdBytes = Encoding.UTF8.GetBytes(WebSessionId);
            var passwordBytes = Encoding.UTF8.GetBytes(Password);
            // 24 fixed bytes plus the six strings. Example: room "ab", username "bob" and the rest
            // empty give 24 + 2 + 3 = 29 bytes.
            var messageLength = 24 + roomBytes.Length + usernameBytes.Length + machineIdBytes.Length + computerNameBytes.Length + webSessionIdBytes.Length + passwordBytes.Length;
            var bytes = new byte[messageLength];
            bytes[1] = (byte)MessageType.ViewerConnection;
            // The total length goes at bytes 2 to 5 in BitConverter byte order. Byte 0 is never
            // set and stays zero.
            Buffer.BlockCopy(BitConverter.GetBytes(messageLength), 0, bytes, 2, 4);

            bytes[6] = 2; // Protocol Version 2
            bytes[7] = Role;
            // The user id is written in machine byte order, unlike the string lengths below, which
            // put the high byte first.
            Buffer.BlockCopy(BitConverter.GetBytes(UserId), 0, bytes, 8, 4);
            // Each length is stored as its high byte then its low byte. For example, 300 becomes 1
            // and 44.
            bytes[12] = (byte)(roomBytes.Length / 256);
            bytes[13] = (byte)(roomBytes.Length % 256);
            bytes[14] = (byte)(usernameBytes.Length / 256);
            bytes[15] = (byte)(usernameBytes.Length % 256);
            bytes[16] = (byte)(machineIdBytes.Length / 256);
            bytes[17] = (byte)(machineIdBytes.Length % 256);
            bytes[18] = (byte)(computerNameBytes.Length / 256);
            bytes[19] = (byte)(computerNameBytes.Length % 256);
            bytes[20] = (byte)(webSessionIdBytes.Length / 256);
            bytes[21] = (byte)(webSessionIdBytes.Length % 256);
            bytes[22] = (byte)(passwordBytes.Length / 256);
            bytes[23] = (byte)(passwordBytes.Length % 256);

            // The strings have no separators, so this order and the lengths above must match the
            // reads in GetMessage exactly.
            var offset = 24;
            Buffer.BlockCopy(roomBytes, 0, bytes, offset, roomBytes.Length);
            offset += roomBytes.Length;
            Buffer.BlockCopy(usernameBytes, 0, bytes, offset, usernameBytes.Length);
            offset += usernameBytes.Length;
            Buffer.BlockCopy(machineIdBytes, 0, bytes, offset, machineIdBytes.Length);
            offset += machineIdBytes.Length;
            Buffer.BlockCopy(computerNameBytes, 0, bytes, offset, computerNameBytes.Length);
            offset += computerNameBytes.Length;
            Buffer.BlockCopy(webSessionIdBytes, 0, bytes, offset, webSessionIdBytes.Length);
            offset += webSessionIdBytes.Length;
            Buffer.BlockCopy(passwordBytes, 0, bytes, offset, passwordBytes.Length);

            return bytes;
        }

        public static GenericMessage GetMessage(byte[] message)
        {
            // Byte 6, the protocol version, is not read here.
            var role = message[7];
            var userId = BitConverter.ToInt32(message, 8);
            // Rebuilds each length as high * 256 + low, the reverse of the writes in
            // GetRawMessage.
            var roomLength = message[12] * 256 + message[13];
            var usernameLength = message[14] * 256 + message[15];
            var machineIdLength = message[16] * 256 + message[17];
            var computerNameLength = message[18] * 256 + message[19];
            var webSessionIdLength = message[20] * 256 + message[21];
            var passwordLength = message[22] * 256 + message[23];

            var offset = 24;
            // Each read moves the offset by the length it used. A length that reaches past the end
            // of the array, as in a truncated message, makes GetString throw
            // ArgumentOutOfRangeException.
            var roomId = Encoding.UTF8.GetString(message, offset, roomLength);
            offset += roomLength;
            var username = Encoding.UTF8.GetString(message, offset, usernameLength);
            offset += usernameLength;
            var machineId = Encoding.UTF8.GetString(message, offset, machineIdLength);
            offset += machineIdLength;
            var computerName = Encoding.UTF8.GetString(message, offset, computerNameLength);
            offset += computerNameLength;
            var webSessionId = Encoding.UTF8.GetString(message, offset, webSessionIdLength);
            offset += webSessionIdLength;
            // Any bytes after the password are ignored.
            var password = Encoding.UTF8.GetString(message, offset, passwordLength);

            return new ViewerConnectionMessage(roomId, username, userId, machineId, computerName, webSessionId, password, role);
        }
    }
}

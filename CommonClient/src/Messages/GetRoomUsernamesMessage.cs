/*
 * Carries a reason code and an optional list of room usernames. The layout is the common header, a
 * reason byte at 6, a big-endian two-byte byte count at 7 and 8, then the names as UTF-8 joined by
 * '|' from offset 9.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Common.Client.Messages
{
    public class GetRoomUsernamesMessage : GenericMessage
    {
        static readonly char Delimiter = '|';

        public GetRoomUsernamesReason Reason { get; private set; }

        public List<string> RoomUsernames { get; private set; }

        public GetRoomUsernamesMessage(GetRoomUsernamesReason reason, List<string> roomUsernames = null)
        {
            Reason = reason;
            RoomUsernames = roomUsernames;
        }

        public override MessageType Type { get { return MessageType.GetRoomUsernames; } }

        public override byte[] GetRawMessage()
        {
            // With no list, a single zero byte is sent with count 1, so parsing yields a
            // one-element list holding that decoded byte rather than null.
            var usernamesBytes = new byte[1];

            if (RoomUsernames != null)
            {
                usernamesBytes = Encoding.UTF8.GetBytes(string.Join(Delimiter.ToString(), RoomUsernames));
            }

            var messageLength = CommonHeaderLength + 1 + 2 + usernamesBytes.Length;
            var message = new byte[messageLength];

            message[1] = (byte)MessageType.GetRoomUsernames;

            Buffer.BlockCopy(BitConverter.GetBytes(messageLength), 0, message, 2, 4);

            message[6] = (byte)Reason;

            // A count of 300 is stored as 1 and 44; the two bytes can express at most 65535.
            message[7] = (byte)(usernamesBytes.Length / 256);
            message[8] = (byte)(usernamesBytes.Length % 256);

            Buffer.BlockCopy(usernamesBytes, 0, message, 9, usernamesBytes.Length);

            return message;
        }

        public static GenericMessage GetMessage(byte[] message)
        {
            if (message.Length < 9)
            {
                return null;
            }

            var reason = (GetRoomUsernamesReason)message[6];

            var usernamesLength = (message[7] * 256) + message[8];

            if (9 + usernamesLength > message.Length)
            {
                return null;
            }

            // Split breaks on every '|', so a name containing one comes back as separate entries.
            var usernames = Encoding.UTF8.GetString(message, 9, usernamesLength).Split(Delimiter).ToList();

            return new GetRoomUsernamesMessage(reason, usernames);
        }
    }
}

/*
 * Encodes and decodes a chat line made of a username and a text, both UTF-8, placed after the
 * common header and two big-endian length fields. On decode, notices from the sender RELAY of the
 * form "name JOINED" or "name LEFT" are rewritten into translated system messages.
 */
using System;
using System.Text;

namespace Common.Client.Messages
{
    public class ChatMessage : GenericMessage
    {
        public string Username { get; private set; }
        public string Text { get; private set; }

        public ChatMessage(string username, string text)
        {
            Username = username;
            Text = text;
        }

        public override MessageType Type { get { return MessageType.Chat; } }

        public override byte[] GetRawMessage()
        {
            byte[] username = Encoding.UTF8.GetBytes(Username);
            byte[] text = Encoding.UTF8.GetBytes(Text);
            // Ten bytes of header and length fields come before the strings. For username "Bob"
            // and text "hi", the size is 10 + 3 + 2 = 15, bytes 6–7 are 0,3 and bytes 8–9 are 0,2.
            int messageSize = 10 + username.Length + text.Length;
            byte[] message = new byte[messageSize];
            message[1] = (byte)MessageType.Chat;
            Buffer.BlockCopy(BitConverter.GetBytes(messageSize), 0, message, 2, 4);
            // The lengths are stored high byte first. This differs from the size in bytes 2–5,
            // which uses BitConverter's machine byte order.
            message[6] = (byte)(username.Length / 256);
            message[7] = (byte)(username.Length % 256);
            message[8] = (byte)(text.Length / 256);
            message[9] = (byte)(text.Length % 256);
            Buffer.BlockCopy(username, 0, message, 10, username.Length);
            Buffer.BlockCopy(text, 0, message, 10 + username.Length, text.Length);

            return message;
        }

        public static GenericMessage GetMessage(byte[] message)
        {
            // Rebuilds the big-endian username length from bytes 6 and 7. The text length stored
            // in bytes 8–9 is not read.
            int usernameLength = message[6] * 256 + message[7];
            // The text runs to the end of the message, as its two-byte length can't count past 65535
            int textLength = message.Length - 10 - usernameLength;
            string username = Encoding.UTF8.GetString(message, 10, usernameLength);
            string text = Encoding.UTF8.GetString(message, 10 + usernameLength, textLength);
            var chatMessage = new ChatMessage(username, text);
            // The RELAY rewrite runs here, so every decoded ChatMessage already has its system
            // text in place.
            chatMessage.RetrieveRelayChatMessageTranslation();

            return chatMessage;
        }

        /// <summary>
        /// Only acts on messages whose username is exactly RELAY. For "alice JOINED", it sets
        /// Username to the translated "System" and puts alice into the joined-room template. A text
        /// that is exactly " JOINED" or " LEFT" yields an empty name and is left unchanged.
        /// </summary>
        private void RetrieveRelayChatMessageTranslation()
        {
            if (!Username.Equals("RELAY")) return;

            if (Text.EndsWith(" JOINED"))
            {
                var username = Text.Substring(0, Text.Length - " JOINED".Length);
                if (username != null && username.Length > 0)
                {
                    Username = Lang.Translate("V1", "System");
                    Text = Lang.Translate("V1", "USERNAMEHasJoinedTheRoom").Replace("%USERNAME%", username);
                    return;
                }
            }

            if (Text.EndsWith(" LEFT"))
            {
                var username = Text.Substring(0, Text.Length - " LEFT".Length);
                if (username != null && username.Length > 0)
                {
                    Username = Lang.Translate("V1", "System");
                    Text = Lang.Translate("V1", "USERNAMEHasLeftTheRoom").Replace("%USERNAME%", username);

                    return;
                }
            }
        }
    }
}

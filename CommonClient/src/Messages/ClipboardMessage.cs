/*
 * Carries clipboard text as UTF-8 after the common header and a two-byte big-endian length.
 * Decoding takes every byte from offset 8 to the end as the content.
 */
using System;
using System.Text;

namespace Common.Client.Messages
{
    public class ClipboardMessage : GenericMessage
    {
        public string Content { get; private set; }

        public ClipboardMessage(string content)
        {
            Content = content;
        }

        public override MessageType Type { get { return MessageType.ClipboardChanged; } }

        public override byte[] GetRawMessage()
        {
            byte[] content = Encoding.UTF8.GetBytes(Content);
            // For "abc" the size is 8 + 3 = 11, with bytes 6–7 set to 0,3 and the content in bytes
            // 8–10.
            int messageSize = 8 + content.Length;
            byte[] message = new byte[messageSize];
            message[1] = (byte)MessageType.ClipboardChanged;
            Buffer.BlockCopy(BitConverter.GetBytes(messageSize), 0, message, 2, 4);
            // The length is stored high byte first, unlike the machine-order size field in bytes
            // 2–5.
            message[6] = (byte)(content.Length / 256);
            message[7] = (byte)(content.Length % 256);
            Buffer.BlockCopy(content, 0, message, 8, content.Length);

            return message;
        }

        public static GenericMessage GetMessage(byte[] message)
        {
            // The content runs to the end of the message, as its two-byte length can't count past 65535
            int contentLength = message.Length - 8;
            string content = Encoding.UTF8.GetString(message, 8, contentLength);

            return new ClipboardMessage(content);
        }
    }
}

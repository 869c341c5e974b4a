/*
 * Carries a non-blank ApiKey as UTF-8 text behind a two-byte big-endian byte count at offsets 6
 * and 7, with the key from offset 8.
 */
using System;
using System.Text;

namespace Common.Client.Messages
{
    public class MemoryDumpMessage : GenericMessage
    {
        public string ApiKey { get; private set; }

        public MemoryDumpMessage(string apiKey)
        {
            // Parsing also goes through this check, so a message whose key decodes to empty or
            // whitespace throws ArgumentException from GetMessage instead of returning null.
            if (string.IsNullOrWhiteSpace(apiKey))
            {
                throw new ArgumentException(nameof(apiKey));
            }

            ApiKey = apiKey;
        }

        public override MessageType Type { get { return MessageType.MemoryDump; } }

        public override byte[] GetRawMessage()
        {
            var apiKeyBytes = Encoding.UTF8.GetBytes(ApiKey);

            // A 36-byte key gives 6 + 2 + 36 = 44 bytes, with 0 and 36 in the count bytes.
            var messageLength = CommonHeaderLength + 2 + apiKeyBytes.Length;
            var message = new byte[messageLength];

            message[1] = (byte)MessageType.MemoryDump;

            Buffer.BlockCopy(BitConverter.GetBytes(messageLength), 0, message, 2, 4);

            message[6] = (byte)(apiKeyBytes.Length / 256);
            message[7] = (byte)(apiKeyBytes.Length % 256);

            Buffer.BlockCopy(apiKeyBytes, 0, message, 8, apiKeyBytes.Length);

            return message;
        }

        public static GenericMessage GetMessage(byte[] message)
        {
            if (message.Length < 8)
            {
                return null;
            }

            var length = (message[6] * 256) + message[7];

            if (8 + length > message.Length)
            {
                return null;
            }

            var apiKey = Encoding.UTF8.GetString(message, 8, length);

            return new MemoryDumpMessage(apiKey);
        }
    }
}

/*
 * Carries a non-blank Dump string as UTF-8 from offset 8. It is laid out like MemoryDumpMessage,
 * but read back to the end of the buffer instead of through its length prefix.
 */
using System;
using System.Text;

namespace Common.Client.Messages
{
    public class MemoryDumpResponseMessage : GenericMessage
    {
        public string Dump { get; private set; }

        public MemoryDumpResponseMessage(string dump)
        {
            if (string.IsNullOrWhiteSpace(dump))
            {
                throw new ArgumentException(nameof(dump));
            }

            Dump = dump;
        }

        public override MessageType Type { get { return MessageType.MemoryDumpResponse; } }

        public override byte[] GetRawMessage()
        {
            var dumpBytes = Encoding.UTF8.GetBytes(Dump);

            var messageLength = CommonHeaderLength + 2 + dumpBytes.Length;
            var message = new byte[messageLength];

            // Type returns MessageType.MemoryDumpResponse, so this writes the same byte the
            // sibling classes write from the constant.
            message[1] = (byte)Type;

            Buffer.BlockCopy(BitConverter.GetBytes(messageLength), 0, message, 2, 4);

            message[6] = (byte)(dumpBytes.Length / 256);
            message[7] = (byte)(dumpBytes.Length % 256);

            Buffer.BlockCopy(dumpBytes, 0, message, 8, dumpBytes.Length);

            return message;
        }

        public static GenericMessage GetMessage(byte[] message)
        {
            if (message.Length < 8)
            {
                return null;
            }

            // The dump runs to the end of the message, as its two-byte length can't count past 65535
            var length = message.Length - 8;

            if (8 + length > message.Length)
            {
                return null;
            }

            // An 8-byte message decodes to an empty string, which the constructor rejects with
            // ArgumentException; a 20-byte one decodes its last 12 bytes.
            var dump = Encoding.UTF8.GetString(message, 8, length);

            return new MemoryDumpResponseMessage(dump);
        }
    }
}

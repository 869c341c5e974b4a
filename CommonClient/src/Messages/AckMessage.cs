/*
 * Builds and reads the P2PAck message, 70 bytes on the wire: the six-byte common header, then the
 * Sha256 string as 64 ASCII bytes at offset 6. That is the same offset and width FragmentMessage
 * uses for its own hash field.
 */
using System;
using System.Text;

namespace Common.Client.Messages
{
    public class AckMessage : GenericMessage
    {
        public string Sha256 { get; private set; }

        public AckMessage(string sha256)
        {
            Sha256 = sha256;
        }

        public override MessageType Type { get { return MessageType.P2PAck; } }

        public override byte[] GetRawMessage()
        {
            var dataBytes = Encoding.ASCII.GetBytes(Sha256);

            var messageLength = CommonHeaderLength + 64;
            var message = new byte[messageLength];

            message[1] = (byte)MessageType.P2PAck;

            Buffer.BlockCopy(BitConverter.GetBytes(messageLength), 0, message, 2, 4);
            // BlockCopy takes exactly 64 bytes, so Sha256 must encode to at least 64 ASCII bytes
            // or the copy throws; a 64-hex-digit string fills the field exactly.
            Buffer.BlockCopy(dataBytes, 0, message, 6, 64);

            return message;
        }

        public static GenericMessage GetMessage(byte[] message)
        {
            var sha256 = Encoding.ASCII.GetString(message, 6, 64);

            return new AckMessage(sha256);
        }
    }
}

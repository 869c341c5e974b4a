/*
 * Defines a six-byte message with no payload; only its type and a length of 6 are written, and
 * GetMessage returns a new instance without reading the buffer.
 */
using System;

namespace Common.Client.Messages
{
    public class NoViewerLeftRelayMessage : GenericMessage
    {
        public NoViewerLeftRelayMessage() { }

        public override MessageType Type { get { return MessageType.NoViewerLeft; } }

        public override byte[] GetRawMessage()
        {
            var messageLength = CommonHeaderLength;
            var message = new byte[messageLength];

            message[1] = (byte)MessageType.NoViewerLeft;

            Buffer.BlockCopy(BitConverter.GetBytes(messageLength), 0, message, 2, 4);

            return message;
        }

        public static GenericMessage GetMessage(byte[] message)
        {
            return new NoViewerLeftRelayMessage();
        }
    }
}

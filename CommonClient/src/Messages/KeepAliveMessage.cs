/*
 * Builds and reads a 22-byte keep-alive message laid out like HolePunchMessage: the common header,
 * then a 16-byte Guid at offset 6. A new instance gets a random Guid. GetMessage copies the 16
 * bytes back into a Guid, which ToByteArray and new Guid(byte[]) keep identical across the round
 * trip.
 */
using System;

namespace Common.Client.Messages
{
    public class KeepAliveMessage : GenericMessage
    {
        public Guid KeepAliveId { get; private set; }

        public KeepAliveMessage()
        {
            KeepAliveId = Guid.NewGuid();
        }

        public KeepAliveMessage(Guid guid)
        {
            KeepAliveId = guid;
        }

        public override MessageType Type { get { return MessageType.P2PKeepAlive; } }

        public override byte[] GetRawMessage()
        {
            var messageLength = CommonHeaderLength + 16;
            var message = new byte[messageLength];

            message[1] = (byte)MessageType.P2PKeepAlive;

            Buffer.BlockCopy(BitConverter.GetBytes(messageLength), 0, message, 2, 4);
            Buffer.BlockCopy(KeepAliveId.ToByteArray(), 0, message, 6, 16);

            return message;
        }

        public static GenericMessage GetMessage(byte[] message)
        {
            var guidBytes = new byte[16];

            Buffer.BlockCopy(message, 6, guidBytes, 0, 16);

            return new KeepAliveMessage(new Guid(guidBytes));
        }
    }
}

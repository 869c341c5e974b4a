/*
 * Builds and reads a 22-byte hole-punch message: the common header plus a 16-byte Guid at offset
 * 6. The parameterless constructor picks a fresh random Guid, and GetMessage rebuilds a received
 * one. Guid.ToByteArray and new Guid(byte[]) use the same byte order, so the value round-trips.
 */
using System;

namespace Common.Client.Messages
{
    public class HolePunchMessage : GenericMessage
    {
        public Guid HolePunchId { get; private set; }

        public HolePunchMessage()
        {
            HolePunchId = Guid.NewGuid();
        }

        public HolePunchMessage(Guid guid)
        {
            HolePunchId = guid;
        }

        public override MessageType Type { get { return MessageType.P2PHolePunch; } }

        public override byte[] GetRawMessage()
        {
            var messageLength = CommonHeaderLength + 16;
            var message = new byte[messageLength];

            message[1] = (byte)MessageType.P2PHolePunch;

            Buffer.BlockCopy(BitConverter.GetBytes(messageLength), 0, message, 2, 4);
            Buffer.BlockCopy(HolePunchId.ToByteArray(), 0, message, 6, 16);

            return message;
        }

        public static GenericMessage GetMessage(byte[] message)
        {
            var guidBytes = new byte[16];

            Buffer.BlockCopy(message, 6, guidBytes, 0, 16);

            return new HolePunchMessage(new Guid(guidBytes));
        }
    }
}

/*
 * Defines a header-only message of exactly six bytes, carrying just its type and a total length of
 * 6, so GetMessage ignores its input and returns a new instance.
 */
using System;

namespace Common.Client.Messages
{
    public class ForceNextKeyFrameMessage : GenericMessage
    {
        public ForceNextKeyFrameMessage()
        {

        }

        public override MessageType Type => MessageType.ForceNextKeyFrameMessage;

        public override byte[] GetRawMessage()
        {
            // With no payload the length field holds 6, the smallest value GenericMessage.Read
            // accepts.
            var messageLength = CommonHeaderLength;
            var message = new byte[messageLength];

            message[1] = (byte)MessageType.ForceNextKeyFrameMessage;

            Buffer.BlockCopy(BitConverter.GetBytes(messageLength), 0, message, 2, 4);

            return message;
        }

        public static GenericMessage GetMessage(byte[] message)
        {
            return new ForceNextKeyFrameMessage();
        }
    }
}

/*
 * Builds and reads a 10-byte message holding one integer, TrialDaysLeft, at offset 6 after the
 * common header.
 */
using System;

namespace Common.Client.Messages
{
    public class LicenseIsTrialMessage : GenericMessage
    {
        public int TrialDaysLeft { get; private set; }

        public LicenseIsTrialMessage(int trialDaysLeft)
        {
            TrialDaysLeft = trialDaysLeft;
        }

        public override MessageType Type
        {
            get
            {
                return MessageType.LicenseIsTrial;
            }
        }

        public override byte[] GetRawMessage()
        {
            var messageLength = CommonHeaderLength + 4;
            var message = new byte[messageLength];

            message[1] = (byte)MessageType.LicenseIsTrial;

            Buffer.BlockCopy(BitConverter.GetBytes(messageLength), 0, message, 2, 4);

            Buffer.BlockCopy(BitConverter.GetBytes(TrialDaysLeft), 0, message, 6, 4);

            return message;
        }

        public static GenericMessage GetMessage(byte[] message)
        {
            // Offset 6 is read directly, so a buffer shorter than 10 bytes makes
            // BitConverter.ToInt32 throw rather than return null.
            var trialDaysLeft = BitConverter.ToInt32(message, 6);

            return new LicenseIsTrialMessage(trialDaysLeft);
        }
    }
}

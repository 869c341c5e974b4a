/*
 * Defines the header-only CannotCaptureSession message, which carries nothing beyond its type and
 * size. It also builds the translated three-part text shown when the sharer's desktop cannot be
 * captured.
 */
using System;

namespace Common.Client.Messages
{
    public class CannotCaptureSessionMessage : GenericMessage
    {
        public string GetText()
        {
            return Lang.Translate("V1", "TheSharerSCurrentDesktopCannotBeCapturedAtTheMoment") + Environment.NewLine +
                       Lang.Translate("V1", "PleaseWaitUntilTheSharerComesBackToTheLastDesktopDisplayed") + Environment.NewLine + Environment.NewLine +
                       Lang.Translate("V3", "CaptureUACAlternative");
        }

        public override MessageType Type { get { return MessageType.CannotCaptureSession; } }

        public override byte[] GetRawMessage()
        {
            // Byte 0 stays zero and byte 1 holds the type. Bytes 2–5 hold the total size, written
            // by BitConverter in the machine's byte order.
            int messageSize = CommonHeaderLength;
            byte[] message = new byte[messageSize];
            message[1] = (byte)MessageType.CannotCaptureSession;
            Buffer.BlockCopy(BitConverter.GetBytes(messageSize), 0, message, 2, 4);

            return message;
        }

        public static GenericMessage GetMessage(byte[] message)
        {
            // The incoming bytes are not read, since this message has no payload past the header.
            return new CannotCaptureSessionMessage();
        }
    }
}

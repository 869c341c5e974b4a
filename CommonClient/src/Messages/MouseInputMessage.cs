/*
 * Builds and reads a 15-byte mouse message. It holds the common header, an Action byte at 6, then
 * ViewerPourcentageWidth and ViewerPourcentageHeight as four-byte floats at 7 and 11 in
 * BitConverter's native byte order.
 */
using System;

namespace Common.Client.Messages
{
    public class MouseInputMessage : GenericMessage
    {
        public byte Action { get; private set; }

        public float ViewerPourcentageWidth { get; private set; }

        public float ViewerPourcentageHeight { get; private set; }

        /// <summary>
        /// Arguments come width first, then height, the same order in which they are written and
        /// read on the wire.
        /// </summary>
        public MouseInputMessage(byte action, float viewerPourcentageWidth, float viewerPourcentageHeight)
        {
            Action = action;
            ViewerPourcentageHeight = viewerPourcentageHeight;
            ViewerPourcentageWidth = viewerPourcentageWidth;
        }

        public override MessageType Type { get { return MessageType.MouseInput; } }

        public override byte[] GetRawMessage()
        {
            var messageLength = CommonHeaderLength + 1 + 8;
            var message = new byte[messageLength];

            message[1] = (byte)MessageType.MouseInput;

            Buffer.BlockCopy(BitConverter.GetBytes(messageLength), 0, message, 2, 4);

            message[6] = Action;

            Buffer.BlockCopy(BitConverter.GetBytes(ViewerPourcentageWidth), 0, message, 7, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(ViewerPourcentageHeight), 0, message, 11, 4);

            return message;
        }

        public static GenericMessage GetMessage(byte[] message)
        {
            // Offsets are read directly, so a buffer shorter than 15 bytes throws from the index
            // or BitConverter.ToSingle rather than returning null.
            var action = message[6];
            var viewerPourcentageWidth = BitConverter.ToSingle(message, 7);
            var viewerPourcentageHeight = BitConverter.ToSingle(message, 11);

            return new MouseInputMessage(action, viewerPourcentageWidth, viewerPourcentageHeight);
        }
    }
}

/*
 * Defines the header-only ChangeMonitor message. GetRawMessage writes just the type and size, and
 * GetMessage rebuilds the message without reading the bytes.
 */
namespace Common.Client.Messages
{
    public class ChangeMonitorMessage : GenericMessage
    {
        public ChangeMonitorMessage() { }

        public override MessageType Type { get { return MessageType.ChangeMonitor; } }

        public override byte[] GetRawMessage()
        {
            int messageSize = CommonHeaderLength;
            byte[] message = new byte[messageSize];
            message[1] = (byte)MessageType.ChangeMonitor;
            System.Buffer.BlockCopy(System.BitConverter.GetBytes(messageSize), 0, message, 2, 4);

            return message;
        }

        public static GenericMessage GetMessage(byte[] message)
        {
            return new ChangeMonitorMessage();
        }
    }
}

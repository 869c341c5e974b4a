/*
 * Serializes one key event with its modifier state and the text it produced. After the common
 * header come the Shift, Control and Alt flag bytes at 6 to 8, and the input's UTF-8 byte count as
 * two big-endian bytes at 9 and 10. KeyCode follows as a four-byte integer at 11, then the
 * caps-lock flag at 15 and the input text from 16. One byte for OperatingSystem and one for
 * Command sit right after the text.
 */
using log4net;
using System;
using System.Text;

namespace Common.Client.Messages
{
    public class KeyboardInputMessage : GenericMessage
    {
        static readonly ILog log = LogManager.GetLogger("KeyboardInputMessage");

        public int KeyCode { get; private set; }

        public bool Shift { get; private set; }

        public bool Control { get; private set; }

        public bool Alt { get; private set; }

        public bool Command { get; private set; }

        public string Input { get; private set; }
        public bool IsCapsLocked { get; private set; }

        public OperatingSystemName OperatingSystem { get; private set; }

        public KeyboardInputMessage() { }

        public KeyboardInputMessage(int keyCode, bool shift, bool control, bool alt, bool command, int keyValue, bool isCapsLock, string input, OperatingSystemName operatingSystem = OperatingSystemName.Windows)
        {
            KeyCode = keyCode;
            Shift = shift;
            Control = control;
            Alt = alt;
            Input = input;
            IsCapsLocked = isCapsLock;
            OperatingSystem = operatingSystem;
            Command = command;
        }

        public override MessageType Type { get { return MessageType.KeyboardInput; } }

        public override byte[] GetRawMessage()
        {
            var inputBytes = Encoding.UTF8.GetBytes(Input);

            // An input of "a" is one UTF-8 byte, giving 6 + 3 + 2 + 4 + 1 + 1 + 1 + 1 = 19 bytes.
            // Input must be non-null, since Encoding.GetBytes throws on null.
            var messageLength = CommonHeaderLength + 3 + 2 + 4 + 1 + inputBytes.Length + 1 + 1; //OperatingSystemName, then Command
            var message = new byte[messageLength];

            message[1] = (byte)MessageType.KeyboardInput;

            Buffer.BlockCopy(BitConverter.GetBytes(messageLength), 0, message, 2, 4);

            message[6] = Shift ? (byte)1 : (byte)0;
            message[7] = Control ? (byte)1 : (byte)0;
            message[8] = Alt ? (byte)1 : (byte)0;

            message[9] = (byte)(inputBytes.Length / 256);
            message[10] = (byte)(inputBytes.Length % 256);

            Buffer.BlockCopy(BitConverter.GetBytes(KeyCode), 0, message, 11, 4);

            message[15] = IsCapsLocked ? (byte)1 : (byte)0;

            Buffer.BlockCopy(inputBytes, 0, message, 16, inputBytes.Length);

            message[16 + inputBytes.Length] = (byte)OperatingSystem;

            message[16 + inputBytes.Length + 1] = Command ? (byte)1 : (byte)0;

            return message;
        }

        public static GenericMessage GetMessage(byte[] message)
        {
            if (message.Length < 16)
            {
                return null;
            }

            var length = (message[9] * 256) + message[10];

            // The two extra bytes are the OperatingSystem and Command bytes that follow the text;
            // a shorter buffer returns null rather than reading past the end.
            if (16 + length + 2 > message.Length)
            {
                return null;
            }

            var input = Encoding.UTF8.GetString(message, 16, length);

            // Flags read as true only for exactly 1. The object initializer can use the private
            // setters because it runs inside the class.
            return new KeyboardInputMessage()
            {
                Shift = (message[6] == 1),
                Control = (message[7] == 1),
                Alt = (message[8] == 1),
                IsCapsLocked = (message[15] == 1),
                KeyCode = BitConverter.ToInt32(message, 11),
                Input = input,
                OperatingSystem = (OperatingSystemName)(message[16 + length]),
                Command = (message[16 + length + 1] == 1)
            };
        }
    }
}

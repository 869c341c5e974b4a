/*
 * Carries a password for an unattended Sharer to check, together with the answer. After the common
 * header come a flag byte and the UTF-8 password, prefixed by its length.
 */
using System;
using System.Text;

namespace Common.Client.Messages
{
    public class ValidatePasswordMessage : GenericMessage
    {
        public override MessageType Type => MessageType.ValidatePassword;
        public string Password { get; private set; }
        public bool IsValid { get; private set; }

        /// <summary>
        /// Message asking an unattended Sharer to validate a password, and carrying its answer
        /// </summary>
        /// <param name="password">Password to validate</param>
        /// <param name="isValid">True if the Sharer accepted the password</param>
        public ValidatePasswordMessage(string password, bool isValid)
        {
            Password = password;
            IsValid = isValid;
        }

        public override byte[] GetRawMessage()
        {
            var passwordBytes = Encoding.UTF8.GetBytes(Password);
            // Layout: byte 1 holds the type, bytes 2 to 5 the total length in BitConverter byte
            // order, byte 6 the flag, bytes 7 and 8 the password length (high byte first), and the
            // password starts at byte 9. Example: a 5-byte password gives a 14-byte message.
            var messageLength = 9 + passwordBytes.Length;
            var bytes = new byte[messageLength];
            bytes[1] = (byte)MessageType.ValidatePassword;
            Buffer.BlockCopy(BitConverter.GetBytes(messageLength), 0, bytes, 2, 4);

            bytes[6] = IsValid ? (byte)1 : (byte)0;
            bytes[7] = (byte)(passwordBytes.Length / 256);
            bytes[8] = (byte)(passwordBytes.Length % 256);

            Buffer.BlockCopy(passwordBytes, 0, bytes, 9, passwordBytes.Length);

            return bytes;
        }

        public static GenericMessage GetMessage(byte[] message)
        {
            // Any byte other than 1 reads as false.
            var isValid = message[6] == 1;
            var passwordLength = message[7] * 256 + message[8];
            // GetString throws ArgumentOutOfRangeException if the stated length goes past the end
            // of the array.
            var password = Encoding.UTF8.GetString(message, 9, passwordLength);

            return new ValidatePasswordMessage(password, isValid);
        }
    }
}

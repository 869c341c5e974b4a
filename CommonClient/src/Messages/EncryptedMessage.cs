/*
 * Wraps another message in AES ciphertext from SecretHelper. On the wire it is the common header,
 * the plaintext length at offset 6, the ciphertext length at offset 10 and the ciphertext from
 * offset 14. Sending goes through the GenericMessage constructor, which serializes the inner
 * message with GetRawMessage and encrypts it. Receiving goes through GetMessage and then
 * TryDecryptMessage, which decrypts with a caller-supplied key and hands the plaintext to
 * TryParseDirectMessage, so only types in that dispatch can be unwrapped.
 */
using Common.Client.Helpers;
using System;

namespace Common.Client.Messages
{
    public class EncryptedMessage : GenericMessage
    {
        public int DataLength { get; private set; }

        public int EncryptedDataLength { get; private set; }

        public byte[] EncryptedData { get; private set; }

        public EncryptedMessage(int dataLength, byte[] encryptedData)
        {
            DataLength = dataLength;
            EncryptedData = encryptedData;
            EncryptedDataLength = encryptedData.Length;
        }

        public EncryptedMessage(GenericMessage message)
        {
            // An already encrypted message is copied field by field instead of being encrypted a
            // second time; the cast relies on a Type of Encrypted meaning the object really is an
            // EncryptedMessage.
            if (MessageType.Encrypted.Equals(message.Type))
            {
                var genericEncryptedMessage = (EncryptedMessage)message;
                EncryptedData = genericEncryptedMessage.EncryptedData;
                EncryptedDataLength = genericEncryptedMessage.EncryptedDataLength;
                DataLength = genericEncryptedMessage.DataLength;
            }
            else
            {
                var messageBytes = message.GetRawMessage();
                EncryptedData = SecretHelper.AESEncryption.Encrypt(messageBytes);
                EncryptedDataLength = EncryptedData.Length;
                // DataLength records the plaintext size, which can differ from the ciphertext size
                // and is passed back to Decrypt in TryDecryptMessage.
                DataLength = messageBytes.Length;
            }
        }

        public override MessageType Type { get { return MessageType.Encrypted; } }

        public override byte[] GetRawMessage()
        {
            // The fixed part is 14 bytes, so 32 bytes of ciphertext give a 46-byte message.
            var messageLength = CommonHeaderLength + 4 + 4 + EncryptedDataLength;
            var message = new byte[messageLength];

            message[1] = (byte)MessageType.Encrypted;

            Buffer.BlockCopy(BitConverter.GetBytes(messageLength), 0, message, 2, 4);

            Buffer.BlockCopy(BitConverter.GetBytes(DataLength), 0, message, 6, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(EncryptedDataLength), 0, message, 10, 4);
            Buffer.BlockCopy(EncryptedData, 0, message, 14, EncryptedDataLength);

            return message;
        }

        public static int GetDataLength(byte[] message)
        {
            return BitConverter.ToInt32(message, 6);
        }

        public static int GetEncryptedDataLength(byte[] message)
        {
            return BitConverter.ToInt32(message, 10);
        }

        public static GenericMessage GetMessage(byte[] message)
        {
            if (message.Length < 14)
            {
                return null;
            }

            var dataLength = GetDataLength(message);
            var encryptedDataLength = GetEncryptedDataLength(message);

            // Rejects lengths the buffer cannot hold. In a 46-byte message the ciphertext may be
            // at most 32 bytes, and the plaintext length must lie between 0 and the ciphertext
            // length.
            if (encryptedDataLength < 0 || encryptedDataLength > message.Length - 14 || dataLength < 0 || dataLength > encryptedDataLength)
            {
                return null;
            }

            var encryptedData = new byte[encryptedDataLength];

            Buffer.BlockCopy(message, 14, encryptedData, 0, encryptedDataLength);

            return new EncryptedMessage(dataLength, encryptedData);
        }

        public bool TryDecryptMessage(string encryptionKey, out GenericMessage decryptedMessage)
        {
            decryptedMessage = null;

            var decryptedRawMessage = SecretHelper.AESEncryption.Decrypt(EncryptedData, DataLength, encryptionKey);

            // A null result from Decrypt makes this report failure, with decryptedMessage left
            // null.
            if (decryptedRawMessage == null)
            {
                return false;
            }

            return TryParseDirectMessage(decryptedRawMessage, out decryptedMessage);
        }
    }
}

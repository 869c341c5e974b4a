using System;
using System.Security.Cryptography;
using System.Text;
using log4net;

namespace Common.Client.Helpers
{
    public static class SecretHelper
    {
        private static readonly ILog log = LogManager.GetLogger("SecretHelper");

        private const int IvLength = 16;

        /// <summary>
        /// Computes the SHA256 hash of the given bytes
        /// </summary>
        /// <returns>The hash as 64 lowercase hexadecimal characters</returns>
        public static string ComputeSha256Hash(byte[] bytes)
        {
            return Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        }

        /// <summary>
        /// Encrypts with AES (CBC), the random IV written before the encrypted data
        /// </summary>
        private static byte[] Encrypt(byte[] data, byte[] key)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = key;
                aes.GenerateIV();
                var encryptedData = aes.EncryptCbc(data, aes.IV);

                var result = new byte[IvLength + encryptedData.Length];
                Buffer.BlockCopy(aes.IV, 0, result, 0, IvLength);
                Buffer.BlockCopy(encryptedData, 0, result, IvLength, encryptedData.Length);

                return result;
            }
        }

        private static byte[] Decrypt(byte[] encryptedData, byte[] key)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = key;
                var iv = new byte[IvLength];
                Buffer.BlockCopy(encryptedData, 0, iv, 0, IvLength);

                return aes.DecryptCbc(new ReadOnlySpan<byte>(encryptedData, IvLength, encryptedData.Length - IvLength), iv);
            }
        }

        /// <summary>
        /// Encryption of the direct connection messages: each process encrypts with its own key, that it gives to its peers
        /// </summary>
        public static class AESEncryption
        {
            private static readonly string encryptionKey = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));

            /// <summary>
            /// Returns the key of this process as 64 hexadecimal characters
            /// </summary>
            public static string GetEncryptionKey()
            {
                return encryptionKey;
            }

            public static byte[] Encrypt(byte[] data)
            {
                return SecretHelper.Encrypt(data, Convert.FromHexString(encryptionKey));
            }

            /// <summary>
            /// Decrypts data encrypted by a peer with its key
            /// </summary>
            /// <param name="encryptedData">IV followed by the encrypted data</param>
            /// <param name="dataLength">Length of the data before encryption</param>
            /// <param name="peerKey">Key of the peer as 64 hexadecimal characters</param>
            /// <returns>The decrypted data, null if it cannot be decrypted</returns>
            public static byte[] Decrypt(byte[] encryptedData, int dataLength, string peerKey)
            {
                try
                {
                    var data = SecretHelper.Decrypt(encryptedData, Convert.FromHexString(peerKey));

                    if (data.Length != dataLength)
                    {
                        return null;
                    }

                    return data;
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Encryption of the passwords stored in the settings, with a key derived from the machine ID
        /// </summary>
        public static class UnattendedPassword
        {
            private static byte[] GetKey(string machineId)
            {
                return SHA256.HashData(Encoding.UTF8.GetBytes(machineId));
            }

            /// <returns>The encrypted text in base64</returns>
            public static string EncryptString(string machineId, string text)
            {
                return Convert.ToBase64String(SecretHelper.Encrypt(Encoding.UTF8.GetBytes(text), GetKey(machineId)));
            }

            /// <returns>The decrypted text, empty if it cannot be decrypted</returns>
            public static string DecryptString(string machineId, string encryptedText)
            {
                try
                {
                    var encryptedData = Convert.FromBase64String(encryptedText);

                    return Encoding.UTF8.GetString(SecretHelper.Decrypt(encryptedData, GetKey(machineId)));
                }
                catch (Exception e)
                {
                    log.Error("An error occurred while decrypting a password", e);
                    return string.Empty;
                }
            }
        }
    }
}

/*
 * Builds random passwords from a 31-character set using a cryptographic random generator. Each
 * character is drawn separately with rejection sampling, so every character in the set is equally
 * likely.
 */
using System.Security.Cryptography;
using System.Text;

namespace Common.Client.Models
{
    public static class Password
    {
        private static readonly string PasswordChar = "ABCDEFGHKMNPQRSTUVWXYZ123456789";

        public static string Generate(int charNumber = 4)
        {
            // A zero or negative length gives an empty string.
            if (charNumber <= 0)
            {
                return string.Empty;
            }

            StringBuilder randomPassword = new StringBuilder(charNumber);
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
            {
                for (int i = 0; i < charNumber; i++)
                {
                    randomPassword.Append(GetRandomLetter(random));
                }
            }
            return randomPassword.ToString();
        }

        private static string GetRandomLetter(RandomNumberGenerator random)
        {
            byte[] randomByte = new byte[1];
            // 256 % 31 = 8, so the limit is 248. Bytes 248–255 are redrawn, leaving each of the 31
            // characters mapped from exactly 8 byte values.
            int limit = 256 - (256 % PasswordChar.Length);
            do
            {
                random.GetBytes(randomByte);
            }
            while (randomByte[0] >= limit);

            return PasswordChar[randomByte[0] % PasswordChar.Length].ToString();
        }
    }
}

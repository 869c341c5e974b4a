using Common.Client.Settings;
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Common.Client.Helpers
{
    public static class SignatureHelper
    {
        // Signature: base64 of HMAC-SHA256, keyed by the UTF-8 bytes of the signature key,
        // over the UTF-8 bytes of "METHOD\nPATH?QUERY\nTIMESTAMP\nBODY" (timestamp in Unix seconds, no body: empty)
        public static bool TryGenerateSignature(string method, string uri, out string signature, out string timestamp, string body = null)
        {
            signature = null;
            timestamp = null;

            var key = GlobalSettings.SignatureKey;
            if (string.IsNullOrEmpty(key))
            {
                return false;
            }

            timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
            var canonical = method + "\n" + new Uri(uri).PathAndQuery + "\n" + timestamp + "\n" + (body ?? string.Empty);

            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(key)))
            {
                signature = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(canonical)));
            }

            return true;
        }
    }
}

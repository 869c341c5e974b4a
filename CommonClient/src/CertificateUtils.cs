/*
 * Validates a server certificate by accepting it only when TLS reported no policy errors; sender,
 * certificate and chain are ignored.
 */
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace Common.Client
{
    public static class CertificateUtils
    {
        public static bool App_CertificateValidation(object sender, X509Certificate certificate, X509Chain chain,
            SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == SslPolicyErrors.None;

        }
    }
}

using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace com.garmevan.ssl
{
    /// <summary>
    /// Certificate checks for the console's TLS connections.
    /// </summary>
    public static partial class OpenSSLCerts
    {
        /// <summary>
        /// Validation callback for every HTTPS request: a server certificate is accepted only when
        /// the platform found no name, chain or availability error, so a platform's certificate
        /// must be trusted on the machine running the console.
        /// </summary>
        public static bool IsCertificateValid(object sender, X509Certificate certificate, X509Chain chain,
                                              SslPolicyErrors sslPolicyErrors)
        {
            return certificate != null && sslPolicyErrors == SslPolicyErrors.None;
        }
    }
}

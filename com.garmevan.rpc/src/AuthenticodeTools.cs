using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace com.garmevan.ssl
{
    /// <summary>
    /// Checks of the Authenticode signature of a downloaded installer.
    /// </summary>
    public static class AuthenticodeTools
    {
        /// <summary>
        /// True when the file is signed and its signing certificate chains to a trusted root.
        /// </summary>
        public static bool IsWinTrusted(string path)
        {
            X509Certificate2 signer = Signer(path);
            if (signer == null)
                return false;
            using (var chain = new X509Chain())
                return chain.Build(signer);
        }

        /// <summary>
        /// True when the file is signed by the same publisher as the running console.
        /// </summary>
        public static bool IsTrusted(string path)
        {
            X509Certificate2 signer = Signer(path);
            var entry = System.Reflection.Assembly.GetEntryAssembly();
            X509Certificate2 own = entry == null ? null : Signer(entry.Location);
            return signer != null && own != null && signer.Subject == own.Subject;
        }

        private static X509Certificate2 Signer(string path)
        {
            try
            {
                return new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
            }
            catch (CryptographicException)
            {
                return null;
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace com.garmevan.ssl
{
    /// <summary>
    /// The group certificate and key members the accounts view's certificate and key jobs call.
    /// Declared here so that the accounts view builds; the RSA/X.509 work itself is not in this
    /// build yet (it belongs to the certificate and keys jobs), so each of them says so.
    /// </summary>
    public static partial class OpenSSLCerts
    {
        private const string NotInBuild = "Group certificates and keys are not available in this build.";

        public static bool VerifyRSA(string keyFile, string passphrase) => throw new NotSupportedException(NotInBuild);

        public static bool VerifyPublicKey(X509Certificate2 certificate, string keyFile, string passphrase) => throw new NotSupportedException(NotInBuild);

        public static string[] DecryptKeys(IEnumerable<string> encryptedKeys, string keyFile, string passphrase) => throw new NotSupportedException(NotInBuild);

        public static void SaveNewRsaPrivateKey(string keyFile, string oldPassphrase, string newPassphrase) => throw new NotSupportedException(NotInBuild);

        public static void CertRequest(string baseDir, string keyFile, string csrFile, string commonName, string organisation,
                                       string organisationalUnit, string state, string locality, string country, string email,
                                       string passphrase) => throw new NotSupportedException(NotInBuild);

        public static void SignCertRequest(string baseDir, string appDataDir, string keyFile, string certFile, string csrFile,
                                           string passphrase, string outCertFile, Subject subject) => throw new NotSupportedException(NotInBuild);
    }
}

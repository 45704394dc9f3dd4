using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using X509Certificate2 = System.Security.Cryptography.X509Certificates.X509Certificate2;

namespace com.garmevan.ssl
{
    /// <summary>
    /// A group's certificate and keys, as OpenSSL writes them: an RSA private key in PEM, encrypted
    /// with a passphrase; a certificate request; certificates signed with the group's key; account
    /// keys encrypted for the group's certificate (RSA, PKCS#1 padding, base64).
    /// </summary>
    public static partial class OpenSSLCerts
    {
        private const int KeyBits = 2048;
        private const string SignatureAlgorithm = "SHA256WITHRSA";
        private static readonly SecureRandom Random = new SecureRandom();

        private class Passphrase : IPasswordFinder
        {
            private readonly string value;
            public Passphrase(string value) { this.value = value ?? ""; }
            public char[] GetPassword() => value.ToCharArray();
        }

        private static object ReadPem(string file, string passphrase = null)
        {
            using (var reader = new StreamReader(file))
                return new PemReader(reader, new Passphrase(passphrase)).ReadObject();
        }

        private static void WritePem(string file, object item, string passphrase = null)
        {
            using (var writer = new StreamWriter(file))
            {
                var pem = new PemWriter(writer);
                if (passphrase == null)
                    pem.WriteObject(item);
                else
                    pem.WriteObject(item, "DES-EDE3-CBC", passphrase.ToCharArray(), Random);
            }
        }

        /// <summary>The key pair in the key file, or null where the passphrase does not open it.</summary>
        private static AsymmetricCipherKeyPair ReadKey(string keyFile, string passphrase)
        {
            try
            {
                return ReadPem(keyFile, passphrase) as AsymmetricCipherKeyPair;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>True where the passphrase opens the key file and the key is a working RSA key.</summary>
        public static bool VerifyRSA(string keyFile, string passphrase)
        {
            AsymmetricCipherKeyPair key = ReadKey(keyFile, passphrase);
            if (!(key?.Private is RsaPrivateCrtKeyParameters rsa))
                return false;
            var check = new RsaKeyParameters(false, rsa.Modulus, rsa.PublicExponent);
            return rsa.P.Multiply(rsa.Q).Equals(rsa.Modulus) && check.Equals(key.Public);
        }

        /// <summary>True where the certificate holds the public half of the key in the key file.</summary>
        public static bool VerifyPublicKey(X509Certificate2 certificate, string keyFile, string passphrase)
        {
            AsymmetricCipherKeyPair key = ReadKey(keyFile, passphrase);
            if (key == null)
                return false;
            return new X509CertificateParser().ReadCertificate(certificate.RawData).GetPublicKey().Equals(key.Public);
        }

        /// <summary>
        /// The account keys, each decrypted with the group's private key, in the order given; null
        /// where the key file does not open with the passphrase.
        /// </summary>
        public static string[] DecryptKeys(IEnumerable<string> encryptedKeys, string keyFile, string passphrase)
        {
            AsymmetricCipherKeyPair key = ReadKey(keyFile, passphrase);
            if (key == null)
                return null;
            var rsa = new Pkcs1Encoding(new RsaEngine());
            rsa.Init(false, key.Private);
            return encryptedKeys.Select(k =>
            {
                byte[] data = Convert.FromBase64String(k);
                return Encoding.UTF8.GetString(rsa.ProcessBlock(data, 0, data.Length));
            }).ToArray();
        }

        /// <summary>Writes the key file again, encrypted with the new passphrase.</summary>
        public static void SaveNewRsaPrivateKey(string keyFile, string oldPassphrase, string newPassphrase)
        {
            AsymmetricCipherKeyPair key = ReadKey(keyFile, oldPassphrase)
                ?? throw new InvalidOperationException("The passphrase does not open " + keyFile);
            WritePem(keyFile, key.Private, newPassphrase);
        }

        private static X509Name Name(string commonName, string organisation, string organisationalUnit, string state,
                                     string locality, string country, string email)
        {
            var parts = new[]
            {
                (X509Name.C, country), (X509Name.ST, state), (X509Name.L, locality), (X509Name.O, organisation),
                (X509Name.OU, organisationalUnit), (X509Name.CN, commonName), (X509Name.EmailAddress, email)
            }.Where(p => !string.IsNullOrEmpty(p.Item2)).ToList();
            return new X509Name(parts.Select(p => p.Item1).ToList(), parts.Select(p => p.Item2).ToList());
        }

        /// <summary>
        /// Makes a new RSA key, saved encrypted with the passphrase, and a certificate request for it
        /// with the subject given. The base folder is where the tools lived; the work is done here.
        /// </summary>
        public static void CertRequest(string baseDir, string keyFile, string csrFile, string commonName, string organisation,
                                       string organisationalUnit, string state, string locality, string country, string email,
                                       string passphrase)
        {
            var generator = new RsaKeyPairGenerator();
            generator.Init(new KeyGenerationParameters(Random, KeyBits));
            AsymmetricCipherKeyPair key = generator.GenerateKeyPair();
            var request = new Pkcs10CertificationRequest(SignatureAlgorithm,
                Name(commonName, organisation, organisationalUnit, state, locality, country, email), key.Public, null, key.Private);
            WritePem(keyFile, key.Private, passphrase);
            WritePem(csrFile, request);
        }

        /// <summary>
        /// Signs the request in the csr file with the group's key, as the group's certificate, for
        /// the subject given, and writes the certificate to the out file.
        /// </summary>
        public static void SignCertRequest(string baseDir, string appDataDir, string keyFile, string certFile, string csrFile,
                                           string passphrase, string outCertFile, Subject subject)
        {
            AsymmetricCipherKeyPair key = ReadKey(keyFile, passphrase)
                ?? throw new InvalidOperationException("The passphrase does not open " + keyFile);
            var issuer = (Org.BouncyCastle.X509.X509Certificate)ReadPem(certFile);
            var request = (Pkcs10CertificationRequest)ReadPem(csrFile);
            if (!request.Verify())
                throw new InvalidOperationException("The certificate request in " + csrFile + " is not signed by its key");
            var generator = new X509V3CertificateGenerator();
            generator.SetSerialNumber(new BigInteger(64, Random).Add(BigInteger.One));
            generator.SetIssuerDN(issuer.SubjectDN);
            generator.SetSubjectDN(Name(subject.CommonName, subject.Organisation, subject.OrganisationalUnit, subject.State,
                subject.Locality, subject.Country, subject.Email));
            generator.SetNotBefore(DateTime.UtcNow.AddMinutes(-5));
            generator.SetNotAfter(issuer.NotAfter);
            generator.SetPublicKey(request.GetPublicKey());
            WritePem(outCertFile, generator.Generate(new Asn1SignatureFactory(SignatureAlgorithm, key.Private, Random)));
        }
    }
}

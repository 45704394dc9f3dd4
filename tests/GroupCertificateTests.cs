/*
 * Exercises OpenSSLCerts on real files in a temp folder. It covers key and request creation,
 * passphrase checks and changes, matching keys to certificates, decrypting RSA-encrypted account
 * keys, and signing a search request as the group. BouncyCastle stands in for the outside parties.
 * It reads the PEM files, self-signs the group's request into groupcertsigned.crt, and encrypts
 * the account keys. Each test creates its group key first. The second test needs the signed group
 * certificate as issuer before it calls SignCertRequest.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using com.garmevan.ssl;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.X509;
using Xunit;

namespace tests
{
    /// <summary>The group certificate and key rules the certificate and keys jobs rest on.</summary>
    public class GroupCertificateTests
    {
        /// <summary>
        /// Read once per instance; xUnit makes an instance for each test, so each test gets its own
        /// folder.
        /// </summary>
        private readonly string dir = Program.TempFolder();
        private string FileIn(string name) => Path.Combine(dir, name);

        /// <summary>
        /// PemReader returns whatever the file holds, and the cast throws if that is not a T.
        /// </summary>
        private static T Read<T>(string file)
        {
            using (var reader = new StreamReader(file))
                return (T)new PemReader(reader).ReadObject();
        }

        /// <summary>The group's request signed by a certificate authority: here the request's own key.</summary>
        private X509Certificate2 SignedGroupCertificate(string passphrase)
        {
            // The request's subject and public key come from the CSR. The key pair is read by
            // decrypting the PEM with the passphrase.
            var request = Read<Pkcs10CertificationRequest>(FileIn("groupcert.csr"));
            Org.BouncyCastle.Crypto.AsymmetricCipherKeyPair key;
            using (var reader = new StreamReader(FileIn("groupcert.key")))
                key = (Org.BouncyCastle.Crypto.AsymmetricCipherKeyPair)new PemReader(reader, new Passphrase(passphrase)).ReadObject();
            var generator = new X509V3CertificateGenerator();
            // Issuer and subject are both the request's subject, so the certificate is
            // self-issued. It is valid from one day ago to one year ahead.
            generator.SetSerialNumber(BigInteger.One);
            generator.SetIssuerDN(request.GetCertificationRequestInfo().Subject);
            generator.SetSubjectDN(request.GetCertificationRequestInfo().Subject);
            generator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            generator.SetNotAfter(DateTime.UtcNow.AddYears(1));
            generator.SetPublicKey(request.GetPublicKey());
            // Signed with the private key that matches the request's public key, so the
            // certificate verifies against its own key.
            Org.BouncyCastle.X509.X509Certificate cert = generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", key.Private));
            using (var writer = new StreamWriter(FileIn("groupcertsigned.crt")))
                new PemWriter(writer).WriteObject(cert);
            // GetEncoded gives the DER bytes, which .NET loads as an X509Certificate2.
            return new X509Certificate2(cert.GetEncoded());
        }

        /// <summary>
        /// Hands the passphrase to PemReader when it reads an encrypted key.
        /// </summary>
        private class Passphrase : IPasswordFinder
        {
            private readonly string value;
            public Passphrase(string value) { this.value = value; }
            public char[] GetPassword() => value.ToCharArray();
        }

        [Fact]
        public void AGroupKeyOpensOnlyWithItsPassphraseAndMatchesOnlyItsCertificate()
        {
            // The last argument is the passphrase. The subject check below shows how the other
            // arguments fill the country, state, locality, organisation, unit, common-name and
            // email fields.
            OpenSSLCerts.CertRequest(dir, FileIn("groupcert.key"), FileIn("groupcert.csr"), "Customers-Acme", "ActivationKey",
                "guid-1", "State", "City", "ZA", "user@vendor.example", "first");
            var request = Read<Pkcs10CertificationRequest>(FileIn("groupcert.csr"));
            Assert.True(request.Verify());
            Assert.Equal("C=ZA,ST=State,L=City,O=ActivationKey,OU=guid-1,CN=Customers-Acme,E=user@vendor.example",
                request.GetCertificationRequestInfo().Subject.ToString());
            // The ENCRYPTED marker in the PEM shows the private key was written encrypted.
            Assert.Contains("ENCRYPTED", File.ReadAllText(FileIn("groupcert.key")));

            Assert.True(OpenSSLCerts.VerifyRSA(FileIn("groupcert.key"), "first"));
            Assert.False(OpenSSLCerts.VerifyRSA(FileIn("groupcert.key"), "wrong"));

            // Re-encrypts the key under a new passphrase; after that only the new one opens it.
            OpenSSLCerts.SaveNewRsaPrivateKey(FileIn("groupcert.key"), "first", "second");
            Assert.False(OpenSSLCerts.VerifyRSA(FileIn("groupcert.key"), "first"));
            Assert.True(OpenSSLCerts.VerifyRSA(FileIn("groupcert.key"), "second"));

            X509Certificate2 groupCert = SignedGroupCertificate("second");
            // True only for the key that matches the certificate's public key. The other key fails
            // even with its own correct passphrase.
            Assert.True(OpenSSLCerts.VerifyPublicKey(groupCert, FileIn("groupcert.key"), "second"));
            OpenSSLCerts.CertRequest(dir, FileIn("other.key"), FileIn("other.csr"), "Other", null, null, null, null, null, null, "other");
            Assert.False(OpenSSLCerts.VerifyPublicKey(groupCert, FileIn("other.key"), "other"));
        }

        [Fact]
        public void AccountKeysAreDecryptedInOrderAndASearchCertificateIsSignedByTheGroup()
        {
            OpenSSLCerts.CertRequest(dir, FileIn("groupcert.key"), FileIn("groupcert.csr"), "Acme", null, null, null, null, null, null, "pass");
            X509Certificate2 groupCert = SignedGroupCertificate("pass");

            // PKCS#1-padded RSA encryption with the group's public key from the request. Each text
            // becomes one block, base64-encoded, so only short texts fit.
            var rsa = new Pkcs1Encoding(new RsaEngine());
            rsa.Init(true, Read<Pkcs10CertificationRequest>(FileIn("groupcert.csr")).GetPublicKey());
            Func<string, string> encrypt = text =>
            {
                byte[] data = System.Text.Encoding.UTF8.GetBytes(text);
                return Convert.ToBase64String(rsa.ProcessBlock(data, 0, data.Length));
            };
            // Keys come back in the order given. A wrong passphrase yields null rather than an
            // exception.
            Assert.Equal(new[] { "key-one", "key-two" },
                OpenSSLCerts.DecryptKeys(new[] { encrypt("key-one"), encrypt("key-two") }, FileIn("groupcert.key"), "pass"));
            Assert.Null(OpenSSLCerts.DecryptKeys(new[] { encrypt("key-one") }, FileIn("groupcert.key"), "wrong"));

            // the platform's search request, signed as the group for the subject the dialog gives
            OpenSSLCerts.CertRequest(dir, FileIn("platform.key"), FileIn("search.csr"), "platform", null, null, null, null, null, null, "p");
            // Signs the request with the group key, naming the signed group certificate as issuer.
            // The subject comes from the Subject object, and its null fields do not appear in the
            // result.
            OpenSSLCerts.SignCertRequest(dir, dir, FileIn("groupcert.key"), FileIn("groupcertsigned.crt"), FileIn("search.csr"), "pass",
                FileIn("search.crt"), new Subject("Acme", null, null, null, "Renvinex", "Search Certificate", "support@vendor.example"));
            var search = Read<Org.BouncyCastle.X509.X509Certificate>(FileIn("search.crt"));
            // Verify throws if the group certificate's key did not sign the search certificate, so
            // no assert is needed.
            search.Verify(Read<Org.BouncyCastle.X509.X509Certificate>(FileIn("groupcertsigned.crt")).GetPublicKey());
            Assert.Equal("O=Renvinex,OU=Search Certificate,CN=Acme,E=support@vendor.example", search.SubjectDN.ToString());
            // Spaces are removed from the .NET form of the group subject so it compares equal to
            // BouncyCastle's issuer string.
            Assert.Equal(groupCert.Subject.Replace(" ", ""), search.IssuerDN.ToString());
            Assert.True(OpenSSLCerts.VerifyRSA(FileIn("platform.key"), "p"));
            // A wrong passphrase makes SignCertRequest throw InvalidOperationException, unlike
            // DecryptKeys, which returns null.
            Assert.Throws<InvalidOperationException>(() => OpenSSLCerts.SignCertRequest(dir, dir, FileIn("groupcert.key"),
                FileIn("groupcertsigned.crt"), FileIn("search.csr"), "wrong", FileIn("search2.crt"), new Subject("Acme", null, null, null, null, null, null)));
        }
    }
}

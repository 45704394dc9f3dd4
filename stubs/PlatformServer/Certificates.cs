// Stand-in for the storage platform's servers (not available): a plain replacement that answers the
// calls the console's jobs make, from state kept in memory.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace PlatformServer;

/// <summary>The server's TLS certificate: loaded from a pfx file, or made self-signed and saved there.</summary>
public static class Certificates
{
    /// <summary>Also writes the public certificate as PEM, for Mono's "cert-sync --user".</summary>
    public static X509Certificate2 LoadOrCreate(string pfxPath, string pemPath)
    {
        if (!File.Exists(pfxPath))
        {
            // servers started at the same time share the first certificate made: each moves its own
            // into place only where none is yet
            using X509Certificate2 created = CreateSelfSigned();
            string made = pfxPath + "." + Environment.ProcessId;
            File.WriteAllBytes(made, created.Export(X509ContentType.Pfx));
            try { File.Move(made, pfxPath); }
            catch (IOException) { File.Delete(made); }
        }
        X509Certificate2 certificate = X509CertificateLoader.LoadPkcs12(File.ReadAllBytes(pfxPath), null);
        string pem = pemPath + "." + Environment.ProcessId;
        File.WriteAllText(pem, certificate.ExportCertificatePem() + "\n");
        File.Move(pem, pemPath, true);
        return certificate;
    }

    private static X509Certificate2 CreateSelfSigned()
    {
        using RSA rsa = RSA.Create(2048);
        var request = new CertificateRequest("CN=127.0.0.1", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        names.AddDnsName("localhost");
        // Mono's TLS does not match a host given as an IP address against the IP entry (it reports a
        // name mismatch), so the address is listed as a DNS name too.
        names.AddDnsName("127.0.0.1");
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            new OidCollection { new Oid("1.3.6.1.5.5.7.3.1", "Server Authentication") }, false));
        // No key-usage extension: without keyCertSign in it, Mono's TLS (BoringSSL) would not take the
        // self-signed certificate as its own issuer, so trusting it with cert-sync would not help.
        DateTimeOffset now = DateTimeOffset.UtcNow;
        return request.CreateSelfSigned(now.AddDays(-1), now.AddYears(2));
    }
}

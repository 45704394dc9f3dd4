// Stand-in for the storage platform's servers (not available): a plain replacement that answers the
// calls the console's jobs make, from state kept in memory.
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using CookComputing.XmlRpc;

namespace PlatformServer;

/// <summary>The seed section "GroupCertificates": the search portal's address and the accounts' encryption keys.</summary>
public class GroupCertificatesSeed
{
    /// <summary>Given to the console at login (searchPortalUrl); none: the platform has no search portal.</summary>
    public string SearchPortalUrl { get; set; }

    /// <summary>Keys the accounts' clients have stored on the platform: account path ("group\account") and key.</summary>
    public List<AccountKeySeed> AccountKeys { get; set; } = new();
}

public class AccountKeySeed
{
    public string Account { get; set; }
    public string Key { get; set; }
}

/// <summary>
/// A group's certificate, as the group's admin had it signed and uploaded, and what rests on it:
/// - group.UploadCertificate takes an X.509 certificate (PEM or DER) whose common name is the group's
///   path with '-' for '\', or whose organisational unit is the group's GUID;
/// - group.GetUsersKeys gives the keys of the group's accounts, each encrypted for the certificate's
///   RSA key (PKCS#1, base64), so that only the holder of the group's private key reads them;
/// - the platform's search service has its own key; GET api/system/search.csr gives its request,
///   and group.UploadSearchCertificate takes the request signed with the group's key (checked
///   against the group's certificate and the search key);
/// - group.DeleteCertificate removes the certificates and the keys stored for the group;
/// - a rolling session given the decrypted keys (PUT api/sessions/keys, checked against the
///   accounts' keys) opens the search portal for the group (POST api/webapps/search).
/// </summary>
public static class GroupCertificatesApi
{
    public const int NoCertificateFault = 20;
    public const int BadCertificateFault = 21;

    public static void Register(XmlRpcMethods methods, RestRoutes routes)
    {
        methods.Add("group.UploadCertificate", UploadCertificate);
        methods.Add("group.UploadSearchCertificate", UploadSearchCertificate);
        methods.Add("group.DeleteCertificate", DeleteCertificate);
        methods.Add("group.GetUsersKeys", GetUsersKeys);
        routes.Add("GET", "/api/system/search.csr", GetSearchCsr);
        routes.Add("PUT", "/api/sessions/keys", PutSessionKeys, anonymous: true);
        routes.Add("POST", "/api/webapps/search", OpenSearchPortal, anonymous: true);
    }

    public static GroupCertificatesState Certificates(PlatformState state) =>
        state.Area(seed => new GroupCertificatesState(seed.Section<GroupCertificatesSeed>("GroupCertificates")));

    private static GroupsState Groups(PlatformState state) =>
        state.Area(seed => new GroupsState(seed, seed.Section<GroupsSeed>("GroupDetails")));

    /// <summary>The platform's search portal address for the login's searchPortalUrl, or null.</summary>
    public static string SearchPortalUrl(PlatformState state) => Certificates(state).SearchPortalUrl;

    /// <summary>
    /// The certificate members of a group in service.GetGroupsInfo: "cert" (the certificate's
    /// subject and validity as name=value pairs) when the group has one, and "hasSearchCert".
    /// </summary>
    public static XmlRpcStruct WithCertificate(PlatformState state, XmlRpcStruct info)
    {
        GroupCertificate cert = Certificates(state).For((int)info["groupId"]);
        if (cert != null)
        {
            info["cert"] = cert.Certificate.Subject + ", from=" + cert.Certificate.NotBefore.ToString("yyyy-MM-dd") + ", to=" + cert.Certificate.NotAfter.ToString("yyyy-MM-dd");
        }
        info["hasSearchCert"] = cert?.SearchCertificate != null;
        return info;
    }

    /// <summary>The group (by path or GUID) for a caller who may manage it: an admin, or a group admin above it.</summary>
    private static BackupGroup Group(XmlRpcCall call)
    {
        GroupsState groups = Groups(call.State);
        BackupGroup group = groups.FindByPathOrGuid(call.Arg<string>(0))
                            ?? throw new XmlRpcFault(GroupsApi.NoSuchGroupFault, "No such group: " + call.Arg<string>(0));
        User user = call.User;
        bool allowed = user.Admin
                       || (user.IsGroupAdmin && (group.GroupPath + "\\").StartsWith(GroupsState.Normalize(user.AdminGroup) + "\\", StringComparison.OrdinalIgnoreCase))
                       || user.Rights.Any(r => string.Equals(r, call.Method, StringComparison.OrdinalIgnoreCase));
        return allowed ? group : throw new XmlRpcFault(GroupsApi.AccessDeniedFault, "Access denied: " + call.Method);
    }

    private static X509Certificate2 ReadCertificate(byte[] data)
    {
        try
        {
            string text = Encoding.ASCII.GetString(data);
            return text.Contains("-----BEGIN CERTIFICATE-----") ? X509Certificate2.CreateFromPem(text) : X509CertificateLoader.LoadCertificate(data);
        }
        catch (CryptographicException e)
        {
            throw new XmlRpcFault(BadCertificateFault, "Not an X.509 certificate: " + e.Message);
        }
    }

    private static object UploadCertificate(XmlRpcCall call)
    {
        BackupGroup group = Group(call);
        X509Certificate2 cert = ReadCertificate(call.Arg<byte[]>(1));
        string guid = Groups(call.State).Record(group).Guid;
        string commonName = cert.GetNameInfo(X509NameType.SimpleName, false);
        string unit = cert.SubjectName.EnumerateRelativeDistinguishedNames()
            .Where(n => n.GetSingleElementType().Value == "2.5.4.11").Select(n => n.GetSingleElementValue()).FirstOrDefault();
        if (!string.Equals(commonName, group.GroupPath.Replace('\\', '-'), StringComparison.OrdinalIgnoreCase)
            && !string.Equals(unit, guid, StringComparison.OrdinalIgnoreCase))
        {
            throw new XmlRpcFault(BadCertificateFault, "The certificate is not for the group " + group.GroupPath);
        }
        if (cert.GetRSAPublicKey() == null || cert.NotAfter < DateTime.Now || cert.NotBefore > DateTime.Now)
        {
            throw new XmlRpcFault(BadCertificateFault, "The certificate has no RSA key or is not valid now");
        }
        Certificates(call.State).Groups[group.Id] = new GroupCertificate(cert);
        return "OK";
    }

    private static GroupCertificate CertificateOf(XmlRpcCall call, BackupGroup group) =>
        Certificates(call.State).For(group.Id) ?? throw new XmlRpcFault(NoCertificateFault, "The group " + group.GroupPath + " has no certificate");

    private static object UploadSearchCertificate(XmlRpcCall call)
    {
        BackupGroup group = Group(call);
        GroupCertificate groupCert = CertificateOf(call, group);
        byte[] data = call.Arg<byte[]>(1);
        X509Certificate2 search = ReadCertificate(data);
        if (!SignedBy(search, groupCert.Certificate))
        {
            throw new XmlRpcFault(BadCertificateFault, "The search certificate is not signed by the group's certificate");
        }
        if (!search.GetRSAPublicKey().ExportSubjectPublicKeyInfo().SequenceEqual(Certificates(call.State).SearchKey.ExportSubjectPublicKeyInfo()))
        {
            throw new XmlRpcFault(BadCertificateFault, "The search certificate is not for the platform's search key");
        }
        groupCert.SearchCertificate = search;
        return "OK";
    }

    /// <summary>True where the certificate's signature (RSA, PKCS#1) verifies with the issuer's key.</summary>
    private static bool SignedBy(X509Certificate2 cert, X509Certificate2 issuer)
    {
        var reader = new AsnReader(cert.RawData, AsnEncodingRules.DER).ReadSequence();
        byte[] tbs = reader.ReadEncodedValue().ToArray();
        string algorithm = reader.ReadSequence().ReadObjectIdentifier();
        byte[] signature = reader.ReadBitString(out _);
        HashAlgorithmName hash = algorithm switch
        {
            "1.2.840.113549.1.1.11" => HashAlgorithmName.SHA256,
            "1.2.840.113549.1.1.12" => HashAlgorithmName.SHA384,
            "1.2.840.113549.1.1.13" => HashAlgorithmName.SHA512,
            "1.2.840.113549.1.1.5" => HashAlgorithmName.SHA1,
            _ => default
        };
        return hash != default && cert.IssuerName.Name == issuer.SubjectName.Name
               && issuer.GetRSAPublicKey().VerifyData(tbs, signature, hash, RSASignaturePadding.Pkcs1);
    }

    private static object DeleteCertificate(XmlRpcCall call)
    {
        BackupGroup group = Group(call);
        CertificateOf(call, group);
        GroupCertificatesState certificates = Certificates(call.State);
        certificates.Groups.Remove(group.Id);
        foreach (Account account in group.Accounts)
        {
            certificates.KeyOf(group, account);
            certificates.Keys.Remove(account.Guid);
        }
        return "OK";
    }

    /// <summary>The stored keys of the group's accounts, each encrypted for the group's certificate.</summary>
    private static object GetUsersKeys(XmlRpcCall call)
    {
        BackupGroup group = Group(call);
        using RSA rsa = CertificateOf(call, group).Certificate.GetRSAPublicKey();
        GroupCertificatesState certificates = Certificates(call.State);
        return group.Accounts.Where(a => certificates.KeyOf(group, a) != null)
            .OrderBy(a => a.AccountName, StringComparer.OrdinalIgnoreCase)
            .Select(a => new XmlRpcStruct
            {
                ["Guid"] = a.Guid,
                ["Name"] = a.AccountName,
                ["Key"] = Convert.ToBase64String(rsa.Encrypt(Encoding.UTF8.GetBytes(certificates.KeyOf(group, a)), RSAEncryptionPadding.Pkcs1))
            }).ToArray();
    }

    private static Reply GetSearchCsr(RestCall call)
    {
        GroupCertificatesState certificates = Certificates(call.State);
        if (certificates.SearchPortalUrl == null)
        {
            return Reply.NotFound();
        }
        var request = new CertificateRequest("CN=Search Service", certificates.SearchKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return new Reply { ContentType = "application/pkcs10", Body = Encoding.ASCII.GetBytes(request.CreateSigningRequestPem()) };
    }

    /// <summary>The rolling session named in the header (the caller's, where the call is signed in), or null.</summary>
    private static HttpSessionRecord RollingSession(RestCall call)
    {
        string id = call.Headers["Session"].FirstOrDefault() ?? "";
        return call.State.HttpSessions.TryGetValue(id, out HttpSessionRecord session) && session.Type == HttpSessionRecord.Rolling
               && (call.User == null || session.UserName == call.User.UserName) && session.Expire > DateTime.UtcNow ? session : null;
    }

    /// <summary>Body {"accountGuid": "key", ...}: every key must be the account's own.</summary>
    private static Reply PutSessionKeys(RestCall call)
    {
        HttpSessionRecord session = RollingSession(call);
        if (session == null)
        {
            return Reply.Json("Unknown session", 401);
        }
        Dictionary<string, string> keys;
        try
        {
            keys = JsonSerializer.Deserialize<Dictionary<string, string>>(call.Body) ?? new();
        }
        catch (JsonException)
        {
            return Reply.Json("The body is not a JSON object of keys", 400);
        }
        GroupCertificatesState certificates = Certificates(call.State);
        if (keys.Count == 0 || keys.Any(k => !certificates.Keys.TryGetValue(k.Key, out string key) || key != k.Value))
        {
            return Reply.Json("A key does not belong to its account", 400);
        }
        certificates.SessionKeys[session.Id] = keys.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase);
        return Reply.Empty(200);
    }

    /// <summary>
    /// ?groupName=&lt;group GUID or path&gt;: the portal's address for the session, which must hold the
    /// keys of the group's accounts (as text).
    /// </summary>
    private static Reply OpenSearchPortal(RestCall call)
    {
        GroupCertificatesState certificates = Certificates(call.State);
        string id = call.Headers["session"].FirstOrDefault() ?? "";
        BackupGroup group = Groups(call.State).FindByPathOrGuid(call.Param("groupName") ?? "");
        if (certificates.SearchPortalUrl == null || group == null)
        {
            return Reply.NotFound();
        }
        if (RollingSession(call) == null || !certificates.SessionKeys.TryGetValue(id, out HashSet<string> given)
            || !group.Accounts.Any(a => given.Contains(a.Guid)) || certificates.For(group.Id)?.SearchCertificate == null)
        {
            return Reply.Text("The session holds no keys of the group, or the group has no search certificate", 403);
        }
        return Reply.Text(certificates.SearchPortalUrl + "/?group=" + Uri.EscapeDataString(Groups(call.State).Record(group).Guid)
                          + "&session=" + Uri.EscapeDataString(id), 200);
    }
}

/// <summary>A group's uploaded certificate and, once signed, its search certificate.</summary>
public class GroupCertificate
{
    public GroupCertificate(X509Certificate2 certificate) => Certificate = certificate;

    public X509Certificate2 Certificate { get; }
    public X509Certificate2 SearchCertificate { get; set; }
}

public class GroupCertificatesState
{
    public GroupCertificatesState(GroupCertificatesSeed seed)
    {
        SearchPortalUrl = seed.SearchPortalUrl;
        foreach (AccountKeySeed key in seed.AccountKeys)
        {
            KeysByPath[key.Account] = key.Key;
        }
    }

    public string SearchPortalUrl { get; }

    /// <summary>The search service's key, made at first use.</summary>
    public RSA SearchKey { get; } = RSA.Create(2048);

    /// <summary>Certificates by group id.</summary>
    public Dictionary<int, GroupCertificate> Groups { get; } = new();

    /// <summary>Account keys by account path, as seeded; Keys by GUID once an account is looked at.</summary>
    private Dictionary<string, string> KeysByPath { get; } = new(StringComparer.OrdinalIgnoreCase);

    public Dictionary<string, string> Keys { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The account GUIDs whose keys a rolling session was given, by session id.</summary>
    public Dictionary<string, HashSet<string>> SessionKeys { get; } = new();

    public GroupCertificate For(int groupId) => Groups.GetValueOrDefault(groupId);

    /// <summary>The account's key, or null where its client stored none (or it was deleted with the certificate).</summary>
    public string KeyOf(BackupGroup group, Account account)
    {
        if (KeysByPath.Remove(group.GroupPath + "\\" + account.AccountName, out string seeded))
        {
            Keys[account.Guid] = seeded;
        }
        return Keys.GetValueOrDefault(account.Guid);
    }
}

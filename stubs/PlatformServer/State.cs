// Stand-in for the storage platform's servers (not available): a plain replacement that answers the
// calls the console's jobs make, from state kept in memory.
namespace PlatformServer;

/// <summary>
/// Everything the server knows, in memory. Requests are answered one at a time under a lock on
/// this object (see Dispatcher), so the collections here need no locking of their own.
/// </summary>
public class PlatformState
{
    public PlatformState(Seed seed, int port)
    {
        Seed = seed;
        Port = port;
        SessionTimeout = TimeSpan.FromSeconds(seed.SessionTimeoutSeconds);
    }

    /// <summary>Settings, users and groups; changed in place by the calls.</summary>
    public Seed Seed { get; }
    public int Port { get; }
    public TimeSpan SessionTimeout { get; }

    /// <summary>Login sessions started by service.SPLogin, by user name.</summary>
    public Dictionary<string, LoginSession> LoginSessions { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Sessions made by POST /api/sessions (once-off, rolling), by id.</summary>
    public Dictionary<string, HttpSessionRecord> HttpSessions { get; } = new();

    /// <summary>Bearer tokens issued by /auth/token: token to user name.</summary>
    public Dictionary<string, string> BearerTokens { get; } = new();

    /// <summary>Remote client sessions (sys/server/session?type=remoteclient), by id.</summary>
    public Dictionary<string, HttpSessionRecord> RemoteSessions { get; } = new();

    /// <summary>Every answered call, oldest first.</summary>
    public List<CallRecord> CallLog { get; } = new();

    public string BaseUrl => "https://127.0.0.1:" + Port + "/";

    /// <summary>The server a call is for: null for the account server itself.</summary>
    public ServerSeed ServerAt(string address) =>
        Seed.Servers.FirstOrDefault(s => string.Equals(s.Address, address, StringComparison.OrdinalIgnoreCase));

    public ServerSeed ServerNamed(string name) =>
        Seed.Servers.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));

    public User FindUser(string name) =>
        Seed.Users.FirstOrDefault(u => string.Equals(u.UserName, name, StringComparison.OrdinalIgnoreCase));

    public BackupGroup FindGroup(string path) =>
        Seed.Groups.FirstOrDefault(g => string.Equals(g.GroupPath, path, StringComparison.OrdinalIgnoreCase));

    public static string NewId() => Guid.NewGuid().ToString("N");

    private readonly Dictionary<Type, object> areas = new();

    /// <summary>
    /// The state of one area (storage, reports, ...), made on first use from its seed section:
    /// areas keep their own state in their own classes.
    /// </summary>
    public T Area<T>(Func<Seed, T> create) where T : class
    {
        if (!areas.TryGetValue(typeof(T), out object area))
        {
            areas[typeof(T)] = area = create(Seed);
        }
        return (T)area;
    }
}

/// <summary>A user's login session, or an agent's session; it has expired when the last call is longer ago than the timeout.</summary>
public class LoginSession
{
    public string Id { get; set; }
    public string UserName { get; set; }
    public DateTime LastCall { get; set; }

    /// <summary>False when the session has expired; else true, and the call counts as its last.</summary>
    public bool Use(TimeSpan timeout)
    {
        DateTime now = DateTime.UtcNow;
        if (now - LastCall > timeout)
        {
            return false;
        }
        LastCall = now;
        return true;
    }
}

/// <summary>A session handed out over REST (HttpSessionType numbers as the console has them).</summary>
public class HttpSessionRecord
{
    public const int OnceOff = 0;
    public const int RemoteClient = 8;
    public const int Rolling = 12;

    public string Id { get; set; }
    public int Type { get; set; }
    public string UserName { get; set; }
    public TimeSpan Ttl { get; set; }
    public DateTime Expire { get; set; }
}

/// <summary>One answered call: the XML-RPC method or "VERB /path", the user, the time and the outcome.</summary>
public record CallRecord(DateTime Time, string User, string Call, string Outcome);

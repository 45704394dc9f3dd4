// Stand-in for the storage platform's servers (not available): a plain replacement that answers the
// calls the console's jobs make, from state kept in memory.
namespace PlatformServer;

public delegate Reply RestHandler(RestCall call);

/// <summary>One REST call as a handler sees it. User is null on anonymous paths.</summary>
public class RestCall
{
    public PlatformState State { get; init; }
    public User User { get; init; }
    public IQueryCollection Query { get; init; }
    public string Body { get; init; }

    /// <summary>The request body as sent (for binary uploads).</summary>
    public byte[] BodyBytes { get; init; }

    /// <summary>The server the call is for; null for the account server.</summary>
    public ServerSeed Server { get; init; }

    /// <summary>The request's headers.</summary>
    public IHeaderDictionary Headers { get; init; }

    /// <summary>A query parameter, or null when it is absent.</summary>
    public string Param(string name) => Query.TryGetValue(name, out var value) ? value.ToString() : null;
}

/// <summary>
/// The REST paths by verb and path (case-insensitive, a trailing '/' ignored). Each area adds its
/// paths with Add; anonymous paths skip authentication and the session check.
/// </summary>
public class RestRoutes
{
    private static readonly string[] Prefixes = { "/api/", "/sys/", "/auth/" };

    private readonly Dictionary<string, (RestHandler Handler, bool Anonymous)> routes = new(StringComparer.OrdinalIgnoreCase);

    public static bool IsRestPath(string path) =>
        Prefixes.Any(prefix => (path + "/").StartsWith(prefix, StringComparison.OrdinalIgnoreCase));

    public void Add(string verb, string path, RestHandler handler, bool anonymous = false) =>
        routes.Add(Key(null, verb, path), (handler, anonymous));

    /// <summary>A path of the servers of one kind ("Storage", "Mirror", "Agent").</summary>
    public void Add(string kind, string verb, string path, RestHandler handler, bool anonymous = false) =>
        routes.Add(Key(kind, verb, path), (handler, anonymous));

    public Reply Handle(PlatformState state, HttpRequest request, Stream body, CallInfo info, ServerSeed server = null)
    {
        if (!routes.TryGetValue(Key(server?.Kind, request.Method, request.Path.Value), out var route))
        {
            return Reply.NotFound();
        }
        User user = null;
        if (!route.Anonymous)
        {
            AuthResult auth = Auth.Authenticate(state, request.Headers.Authorization, false, out user, out string claimedName);
            info.User = user?.UserName ?? claimedName;
            if (auth == AuthResult.BadCredentials)
            {
                return Reply.Json(XmlRpcMethods.BadCredentialsMessage, 401);
            }
            if (auth == AuthResult.SessionExpired)
            {
                return Reply.SessionExpired();
            }
        }
        byte[] bytes = ((MemoryStream)body).ToArray();
        string text = System.Text.Encoding.UTF8.GetString(bytes);
        return route.Handler(new RestCall { State = state, User = user, Query = request.Query, Body = text, BodyBytes = bytes, Server = server, Headers = request.Headers });
    }

    private static string Key(string kind, string verb, string path) => (kind ?? "Account") + " " + verb.ToUpperInvariant() + " " + path.TrimEnd('/');
}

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
        routes.Add(Key(verb, path), (handler, anonymous));

    public Reply Handle(PlatformState state, HttpRequest request, Stream body, CallInfo info)
    {
        if (!routes.TryGetValue(Key(request.Method, request.Path.Value), out var route))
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
        string text = new StreamReader(body).ReadToEnd();
        return route.Handler(new RestCall { State = state, User = user, Query = request.Query, Body = text });
    }

    private static string Key(string verb, string path) => verb.ToUpperInvariant() + " " + path.TrimEnd('/');
}

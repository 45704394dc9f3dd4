// Stand-in for the storage platform's servers (not available): a plain replacement that answers the
// calls the console's jobs make, from state kept in memory.
using System.Text.Json.Serialization;

namespace PlatformServer;

/// <summary>REST: the login routes, once-off sessions and bearer tokens (/auth), and /api/sessions.</summary>
public static class SessionsApi
{
    private static readonly TimeSpan OnceOffTtl = TimeSpan.FromMinutes(5);

    public static void Register(XmlRpcMethods methods, RestRoutes routes)
    {
        routes.Add("GET", "/auth/login", GetLoginRoutes, anonymous: true);
        routes.Add("GET", "/auth/token", GetToken, anonymous: true);
        routes.Add("GET", "/api/sessions", GetSession);
        routes.Add("PATCH", "/api/sessions", call => Reply.Empty(200)); // Auth has refreshed the session already
        routes.Add("POST", "/api/sessions", CreateSession);
    }

    /// <summary>Only the plain username/password route: sign-in through an identity service is not rebuilt.</summary>
    private static Reply GetLoginRoutes(RestCall call) =>
        Reply.Json(new[] { new LoginRoute { PromptLabel = "Password", PasswordRequired = true, AuthMode = "legacy" } });

    /// <summary>Trades a once-off session (used once) for a bearer token of the same user.</summary>
    private static Reply GetToken(RestCall call)
    {
        string id = call.Param("onceoff-session-id") ?? "";
        if (!call.State.HttpSessions.TryGetValue(id, out HttpSessionRecord session)
            || session.Type != HttpSessionRecord.OnceOff || session.Expire < DateTime.UtcNow)
        {
            return Reply.Json("Unknown session", 401);
        }
        call.State.HttpSessions.Remove(id);
        string token = PlatformState.NewId() + PlatformState.NewId();
        call.State.BearerTokens[token] = session.UserName;
        return Reply.Json(new Dictionary<string, string> { ["access_token"] = token });
    }

    /// <summary>The caller's login session (Session is null for a user who never called SPLogin).</summary>
    private static Reply GetSession(RestCall call)
    {
        TimeSpan ttl = call.State.SessionTimeout;
        call.State.LoginSessions.TryGetValue(call.User.UserName, out LoginSession login);
        DateTime expire = (login?.LastCall ?? DateTime.UtcNow) + ttl;
        return Reply.Json(SessionJson(login?.Id, HttpSessionRecord.OnceOff, call.User.UserName, ttl, expire));
    }

    /// <summary>POST /api/sessions?type=onceoff|Rolling: a new session for the caller, remembered by id.</summary>
    private static Reply CreateSession(RestCall call)
    {
        string type = call.Param("type") ?? "";
        var session = new HttpSessionRecord { Id = PlatformState.NewId(), UserName = call.User.UserName };
        if (type.Equals("onceoff", StringComparison.OrdinalIgnoreCase))
        {
            session.Type = HttpSessionRecord.OnceOff;
            session.Ttl = OnceOffTtl;
        }
        else if (type.Equals("rolling", StringComparison.OrdinalIgnoreCase))
        {
            session.Type = HttpSessionRecord.Rolling;
            session.Ttl = call.State.SessionTimeout;
        }
        else
        {
            return Reply.Json("Unsupported session type: " + type, 400);
        }
        session.Expire = DateTime.UtcNow + session.Ttl;
        call.State.HttpSessions[session.Id] = session;
        return Reply.Json(SessionJson(session.Id, session.Type, session.UserName, session.Ttl, session.Expire), 201);
    }

    /// <summary>The console's HttpSession shape.</summary>
    public static object SessionJson(string id, int type, string user, TimeSpan ttl, DateTime expire) => new
    {
        Session = id,
        SessionType = type,
        Location = (string)null,
        TTL = ttl.ToString("c"),
        UserId = user,
        Expire = expire,
        SecondsUntilExpire = (int)Math.Max(0, (expire - DateTime.UtcNow).TotalSeconds),
        Properties = new Dictionary<string, string>()
    };

    private class LoginRoute
    {
        [JsonPropertyName("prompt_label")] public string PromptLabel { get; init; }
        [JsonPropertyName("tenant_base_url")] public string TenantBaseUrl { get; init; }
        [JsonPropertyName("tenant_name")] public string TenantName { get; init; }
        [JsonPropertyName("password_required")] public bool PasswordRequired { get; init; }
        [JsonPropertyName("auth_mode")] public string AuthMode { get; init; }
        [JsonPropertyName("auth0_domain")] public string Auth0Domain { get; init; }
        [JsonPropertyName("auth0_client_id")] public string Auth0ClientId { get; init; }
        [JsonPropertyName("auth0_audience")] public string Auth0Audience { get; init; }
    }
}

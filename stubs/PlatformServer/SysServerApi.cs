// Stand-in for the storage platform's servers (not available): a plain replacement that answers the
// calls the console's jobs make, from state kept in memory.
namespace PlatformServer;

/// <summary>REST: remote client sessions under /sys/server (used to reach backup agents).</summary>
public static class SysServerApi
{
    private static readonly TimeSpan RemoteSessionTtl = TimeSpan.FromMinutes(10);

    public static void Register(XmlRpcMethods methods, RestRoutes routes)
    {
        routes.Add("GET", "/sys/server/session", CreateRemoteSession);
        routes.Add("GET", "/sys/server/touchsession", TouchRemoteSession);
        routes.Add("DELETE", "/sys/server/session", DeleteRemoteSession);
    }

    /// <summary>GET ?type=remoteclient: a new remote session id (a JSON string), valid for 10 minutes.</summary>
    private static Reply CreateRemoteSession(RestCall call)
    {
        if (!string.Equals(call.Param("type"), "remoteclient", StringComparison.OrdinalIgnoreCase))
        {
            return Reply.Json("Unsupported session type: " + call.Param("type"), 400);
        }
        var session = new HttpSessionRecord
        {
            Id = PlatformState.NewId(),
            Type = HttpSessionRecord.RemoteClient,
            UserName = call.User.UserName,
            Ttl = RemoteSessionTtl,
            Expire = DateTime.UtcNow + RemoteSessionTtl
        };
        call.State.RemoteSessions[session.Id] = session;
        return Reply.Json(session.Id);
    }

    /// <summary>Moves the expiry 10 minutes ahead and answers it (ISO 8601 "o"); 404 for an unknown or expired id.</summary>
    private static Reply TouchRemoteSession(RestCall call)
    {
        if (!call.State.RemoteSessions.TryGetValue(call.Param("sessionid") ?? "", out HttpSessionRecord session)
            || session.Expire < DateTime.UtcNow)
        {
            return Reply.Json("Unknown session", 404);
        }
        session.Expire = DateTime.UtcNow + session.Ttl;
        return Reply.Json(session.Expire.ToString("o"));
    }

    /// <summary>true when the session existed (it is removed), else false.</summary>
    private static Reply DeleteRemoteSession(RestCall call) =>
        Reply.Json(call.State.RemoteSessions.Remove(call.Param("sessionid") ?? ""));
}

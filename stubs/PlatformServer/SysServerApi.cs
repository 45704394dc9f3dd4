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
        routes.Add("GET", "/api/agents/weblaunch", RemoteClientLaunch, anonymous: true);
        foreach (string task in new[] { "backups", "scans", "updates" })
        {
            routes.Add("POST", "/api/v1/" + task, call => QueueClientTask(call, task), anonymous: true);
        }
    }

    /// <summary>Tunnel sessions to enterprise server clients: session id to the account's GUID.</summary>
    private class TunnelSessions : Dictionary<string, string>
    {
    }

    private static TunnelSessions Tunnels(PlatformState state) => state.Area(seed => new TunnelSessions());

    /// <summary>
    /// POST ?type=RemoteTunnel&amp;account=&lt;guid&gt;: a session reaching the account's client through this
    /// server (its Location); 404 where the account is no enterprise server client (licence 3).
    /// </summary>
    public static Reply CreateTunnelSession(RestCall call)
    {
        GroupsState groups = call.State.Area(seed => new GroupsState(seed, seed.Section<GroupsSeed>("GroupDetails")));
        string guid = call.Param("account") ?? "";
        bool enterprise = groups.Groups.Any(g => g.Accounts.Any(a => string.Equals(a.Guid, guid, StringComparison.OrdinalIgnoreCase)
                                                                   && groups.Account(g, a).Licences.Contains(3)));
        if (!string.Equals(call.Param("type"), "RemoteTunnel", StringComparison.OrdinalIgnoreCase) || !enterprise)
        {
            return Reply.Json("No enterprise server client for the account " + guid, 404);
        }
        string id = PlatformState.NewId();
        Tunnels(call.State)[id] = guid;
        string location = call.Headers["Host"].FirstOrDefault();
        return Reply.Json(new Dictionary<string, object>
        {
            ["Session"] = id, ["Location"] = location, ["ClientVersion"] = "21.1",
            ["ClientUri"] = "https://" + location + "/updates/client.zip", ["JreUri"] = "https://" + location + "/updates/jre.zip", ["BrandUri"] = "https://" + location + "/updates/brand.zip"
        });
    }

    /// <summary>GET ?agent=RemoteClient&amp;session=: the remote client program for a tunnel session (a Windows program, here a text).</summary>
    private static Reply RemoteClientLaunch(RestCall call)
    {
        if (!string.Equals(call.Param("agent"), "RemoteClient", StringComparison.OrdinalIgnoreCase)
            || !Tunnels(call.State).TryGetValue(call.Param("session") ?? "", out string guid))
        {
            return Reply.NotFound();
        }
        return new Reply { ContentType = "application/octet-stream", Body = System.Text.Encoding.UTF8.GetBytes("RemoteClient for account " + guid + "\n") };
    }

    /// <summary>
    /// POST /api/v1/backups|scans|updates on the client behind a tunnel (header session), signed in as
    /// "guid:password" with the account's password (none set: empty): the task is queued.
    /// </summary>
    private static Reply QueueClientTask(RestCall call, string task)
    {
        if (!Tunnels(call.State).TryGetValue(call.Headers["session"].FirstOrDefault() ?? "", out string guid))
        {
            return Reply.NotFound();
        }
        GroupsState groups = call.State.Area(seed => new GroupsState(seed, seed.Section<GroupsSeed>("GroupDetails")));
        BackupGroup group = groups.Groups.First(g => g.Accounts.Any(a => a.Guid == guid));
        string password = groups.Account(group, group.Accounts.First(a => a.Guid == guid)).Password ?? "";
        string basic = Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(guid + ":" + password));
        return call.Headers["Authorization"].FirstOrDefault() == "Basic " + basic ? Reply.Json(task + " queued") : Reply.Json("Unauthorized", 401);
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

// Stand-in for the storage platform's servers (not available): a plain replacement that answers the
// calls the console's jobs make, from state kept in memory.
using System.Text.Json;
using CookComputing.XmlRpc;

namespace PlatformServer;

/// <summary>
/// The live activity of the platform (service.GetUsersRealtime, answered by the account server and
/// by the servers of other regions), stopping and starting tasks on a server (service.StopTask,
/// service.StopTasks, service.StartTasks), the regions (GET /api/storage/regions), the server lists
/// (service.GetFileServers, service.GetAllServers) and debug-log sessions (POST /api/logs/session).
/// </summary>
public static class ProgressApi
{
    public const int NoSuchTaskFault = 5;

    /// <summary>The activity flags of the GetUsersRealtime filter and the activity (status) each stands for.</summary>
    private static readonly Dictionary<string, int> Flags = new()
    {
        ["Backup"] = 4, ["Restore"] = 5, ["MonthEnd"] = 3, ["Mirror"] = 6, ["AccountMove"] = 7, ["SanityCheck"] = 8, ["DV"] = 26
    };

    /// <summary>The server type numbers (NodeType) the console has for each kind of server.</summary>
    private static readonly Dictionary<string, int> ServerTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Account"] = 1, ["Region"] = 1, ["Storage"] = 2, ["Mirror"] = 5, ["Agent"] = 12
    };

    public static void Register(XmlRpcMethods methods, RestRoutes routes)
    {
        methods.Add("service.GetUsersRealtime", GetUsersRealtime);
        methods.Add("Region", "service.GetUsersRealtime", GetUsersRealtime);
        foreach (string kind in new[] { null, "Storage" })
        {
            methods.Add(kind, "service.StopTask", StopTask);
            methods.Add(kind, "service.StopTasks", StopTasks);
        }
        methods.Add("Storage", "service.StartTasks", StartTasks);
        methods.Add("Mirror", "service.StartTasks", StartTasks);
        methods.Add("service.GetFileServers", GetFileServers);
        methods.Add("service.GetAllServers", GetAllServers);
        routes.Add("GET", "/api/storage/regions", GetRegions);
        routes.Add("POST", "/api/logs/session", CreateLogSession);
    }

    public static ProgressState Progress(PlatformState state) =>
        state.Area(seed => new ProgressState(seed, seed.Section<ProgressSeed>("Progress")));

    /// <summary>
    /// The tasks of the region the server answers for, one entry a server, that pass the request's
    /// activity flags (activities without a flag always pass) and whose group, account, message or
    /// server contains its filter text; then the entry "totals" with the number of tasks of each
    /// activity, whatever the filter.
    /// </summary>
    private static object GetUsersRealtime(XmlRpcCall call)
    {
        JsonElement request;
        try
        {
            request = JsonDocument.Parse(call.Arg<string>(0)).RootElement;
        }
        catch (JsonException)
        {
            throw new XmlRpcFault(XmlRpcMethods.BadParametersFault, "Bad filter for " + call.Method);
        }
        string text = request.TryGetProperty("filter", out JsonElement filter) ? filter.GetString() ?? "" : "";
        bool Shown(int status) => !Flags.ContainsValue(status)
                                  || Flags.Where(f => f.Value == status).All(f => request.TryGetProperty(f.Key, out JsonElement on) && on.GetBoolean());

        var tasks = Progress(call.State).TasksShownBy(call.Server).ToList();
        var entries = new List<XmlRpcStruct>();
        foreach (var onServer in tasks.GroupBy(t => t.Task.Server ?? "", StringComparer.OrdinalIgnoreCase))
        {
            ServerSeed server = call.State.ServerNamed(onServer.Key);
            string address = server?.Address ?? "0.0.0.0:" + call.State.Port;
            var shown = onServer.Where(t => Shown(t.Task.Status)
                                            && new[] { t.Task.Group, t.Task.Account, t.Task.Message, address }.Any(s => (s ?? "").Contains(text, StringComparison.OrdinalIgnoreCase)))
                                .Select(t => new XmlRpcStruct
                                {
                                    ["status"] = t.Task.Status,
                                    ["total"] = t.Task.Total.ToString(),
                                    ["position"] = t.Task.Position.ToString(),
                                    ["mess"] = t.Task.Message ?? "",
                                    ["user"] = t.Task.Group + "_" + t.Task.Account,
                                    ["guid"] = Progress(call.State).GuidOf(t.Task),
                                    ["id"] = t.Task.Id ?? ""
                                }).ToArray();
            entries.Add(new XmlRpcStruct
            {
                ["fs"] = address,
                ["type"] = server != null ? ServerTypes.GetValueOrDefault(server.Kind, 2) : 1,
                ["rollupbusy"] = onServer.Any(t => t.Task.Status == 3 && t.Task.TaskFile == null),
                ["ms"] = shown
            });
        }
        entries.Add(new XmlRpcStruct
        {
            ["fs"] = "totals",
            ["ms"] = tasks.GroupBy(t => t.Task.Status).OrderBy(g => g.Key)
                          .Select(g => new XmlRpcStruct { ["status"] = g.Key, ["total"] = g.Count().ToString() }).ToArray()
        });
        return entries.ToArray();
    }

    /// <summary>Takes the task with that id off the server the call is for.</summary>
    private static object StopTask(XmlRpcCall call)
    {
        string id = call.Arg<string>(0);
        ProgressState progress = Progress(call.State);
        TaskSeed task = progress.TasksOn(call.Server).FirstOrDefault(t => !string.IsNullOrEmpty(id) && t.Id == id)
                        ?? throw new XmlRpcFault(NoSuchTaskFault, "No task " + id + " on this server");
        progress.Tasks.Remove(task);
        return "OK";
    }

    /// <summary>Takes the tasks of that activity and guid (as GetUsersRealtime sends it) off the server the call is for.</summary>
    private static object StopTasks(XmlRpcCall call)
    {
        int status = call.Arg<int>(0);
        string guid = call.Arg<string>(1);
        ProgressState progress = Progress(call.State);
        var tasks = progress.TasksOn(call.Server).Where(t => t.Status == status && progress.GuidOf(t) == guid).ToList();
        if (tasks.Count == 0)
        {
            throw new XmlRpcFault(NoSuchTaskFault, "No task of activity " + status + " for " + guid + " on this server");
        }
        tasks.ForEach(t => progress.Tasks.Remove(t));
        return "OK";
    }

    private static object StartTasks(XmlRpcCall call)
    {
        string taskFile = call.Arg<string>(0);
        if (!Progress(call.State).Start(call.Server, taskFile, call.Args.Length > 1 ? call.Args[1] as string : null))
        {
            throw new XmlRpcFault(NoSuchTaskFault, "Unknown task file " + taskFile);
        }
        return "OK";
    }

    /// <summary>The storage servers, as "ip:port".</summary>
    private static object GetFileServers(XmlRpcCall call) =>
        call.State.Seed.Servers.Where(s => s.Kind == "Storage").Select(s => s.Address).ToArray();

    /// <summary>Every server of the platform, the account server first: its type number, address and port.</summary>
    private static object GetAllServers(XmlRpcCall call) =>
        call.State.Seed.Servers.Select(s => (Type: ServerTypes.GetValueOrDefault(s.Kind, 2), s.Port))
            .Prepend((Type: 1, Port: call.State.Port))
            .Select(s => new XmlRpcStruct { ["ServerType"] = s.Type, ["Ip"] = "127.0.0.1", ["Port"] = s.Port })
            .ToArray();

    /// <summary>The regions and the address of the server answering for each.</summary>
    private static Reply GetRegions(RestCall call) =>
        Reply.Json(Progress(call.State).Regions.Select(r => new
        {
            r.Id,
            r.Name,
            DNS = r.Server == null ? "127.0.0.1:" + call.State.Port : call.State.ServerNamed(r.Server)?.Address
        }));

    /// <summary>POST /api/logs/session?type=log: a session for reading a server's debug log, remembered by id.</summary>
    private static Reply CreateLogSession(RestCall call)
    {
        if (!string.Equals(call.Param("type"), "log", StringComparison.OrdinalIgnoreCase))
        {
            return Reply.Json("Unsupported session type: " + call.Param("type"), 400);
        }
        var session = new HttpSessionRecord
        {
            Id = PlatformState.NewId(), Type = LogSessionType, UserName = call.User.UserName, Ttl = call.State.SessionTimeout
        };
        session.Expire = DateTime.UtcNow + session.Ttl;
        call.State.HttpSessions[session.Id] = session;
        return Reply.Json(SessionsApi.SessionJson(session.Id, session.Type, session.UserName, session.Ttl, session.Expire));
    }

    /// <summary>HttpSessionType.Logs as the console numbers it.</summary>
    private const int LogSessionType = 13;
}

// Stand-in for the storage platform's servers (not available): a plain replacement that answers the
// calls the console's jobs make, from state kept in memory.
using System.Text;

namespace PlatformServer;

/// <summary>
/// REST: importing exported snapshots (see SnapshotsState for the rules). On the account server the
/// upload session (POST /sys/server/session?type=uploadsnapshot); on the storage server, with the
/// session in the "session" header instead of a login: the size already held of a file (HEAD), a
/// part of a file (PUT with a Range "bytes=from-to/length"), the import (POST ?account=, answering
/// the task id), the task in the queue (GET /api/task//queue/&lt;id&gt;) and the session's end
/// (DELETE). Refusals the console reads by their status are plain text.
/// </summary>
public static class SnapshotsApi
{
    private const int UploadSnapshotSessionType = 10;
    private static readonly TimeSpan SessionTtl = TimeSpan.FromMinutes(30);
    private static RestRoutes routes;

    public static void Register(XmlRpcMethods methods, RestRoutes restRoutes)
    {
        routes = restRoutes;
        routes.Add("POST", "/sys/server/session", CreateSession);
        routes.Add("Storage", "HEAD", "/sys/accounts/data/snapshots", SizeHeld, anonymous: true);
        routes.Add("Storage", "PUT", "/sys/accounts/data/snapshots", UploadPart, anonymous: true);
        routes.Add("Storage", "POST", "/sys/accounts/data/snapshots", Import, anonymous: true);
        routes.Add("Storage", "DELETE", "/sys/server/session", DeleteSession, anonymous: true);
    }

    private static SnapshotsState Snapshots(RestCall call) =>
        call.State.Area(seed => new SnapshotsState(seed, seed.Section<SnapshotsSeed>("Snapshots")));

    /// <summary>Adds the account's backups to the rows of an OData answer of accounts that asks for $expand=Backups.</summary>
    public static List<Dictionary<string, object>> ExpandBackups(List<Dictionary<string, object>> rows, RestCall call)
    {
        if (!(call.Param("$expand") ?? "").StartsWith("Backups", StringComparison.OrdinalIgnoreCase))
        {
            return rows;
        }
        foreach (Dictionary<string, object> row in rows)
        {
            string guid = row.FirstOrDefault(kv => kv.Key.Equals("Guid", StringComparison.OrdinalIgnoreCase)).Value as string;
            row["Backups"] = Snapshots(call).BackupsOf(guid).Select(time => new { BackupTime = time }).ToList();
        }
        return rows;
    }

    /// <summary>POST ?type=uploadsnapshot&amp;account=&amp;filesize=&amp;snapshotDate=: a session on the storage server.</summary>
    private static Reply CreateSession(RestCall call)
    {
        if (string.Equals(call.Param("type"), "RemoteTunnel", StringComparison.OrdinalIgnoreCase))
        {
            return SysServerApi.CreateTunnelSession(call);
        }
        if (!string.Equals(call.Param("type"), "uploadsnapshot", StringComparison.OrdinalIgnoreCase))
        {
            return Reply.Json("Unsupported session type: " + call.Param("type"), 400);
        }
        SnapshotsState snapshots = Snapshots(call);
        string account = call.Param("account") ?? "";
        if (!long.TryParse(call.Param("filesize"), out long size) || string.IsNullOrEmpty(call.Param("snapshotDate")))
        {
            return Reply.Json("filesize and snapshotDate are required", 400);
        }
        if (!snapshots.AccountExists(account))
        {
            return Reply.Text("Backup account does not exist", 403, "Forbidden");
        }
        if (snapshots.Sessions.Values.Any(s => string.Equals(s.Account, account, StringComparison.OrdinalIgnoreCase)))
        {
            return Reply.Text("A snapshot of this account is being imported", 409, "Conflict");
        }
        if (size > snapshots.FreeBytes)
        {
            return Reply.Text("Insufficient space", 413, "Request Entity Too Large");
        }
        ServerSeed server = snapshots.StorageServer;
        if (server == null)
        {
            return Reply.Text("No storage server", 503, "Service Unavailable");
        }
        var session = new UploadSession
        {
            Id = PlatformState.NewId(),
            UserName = call.User.UserName,
            Account = account,
            SnapshotDate = call.Param("snapshotDate"),
            FileSize = size
        };
        snapshots.Sessions[session.Id] = session;
        DateTime expire = DateTime.UtcNow + SessionTtl;
        return Reply.Json(new
        {
            Session = session.Id,
            SessionType = UploadSnapshotSessionType,
            Location = "https://" + server.Address + "/",
            TTL = SessionTtl.ToString("c"),
            UserId = session.UserName,
            Expire = expire,
            SecondsUntilExpire = (int)SessionTtl.TotalSeconds,
            Properties = new Dictionary<string, string>()
        }, 201);
    }

    /// <summary>The caller's upload session, by its "session" header, when it is open.</summary>
    private static UploadSession Session(RestCall call) =>
        Snapshots(call).Sessions.TryGetValue(call.Headers["session"].FirstOrDefault() ?? "", out UploadSession session) ? session : null;

    private static Reply NoSession() => Reply.Text("Unknown upload session", 401, "Unauthorized");

    /// <summary>HEAD ?filename=: Content-Length is the number of bytes of the file the session holds (0 for none).</summary>
    private static Reply SizeHeld(RestCall call)
    {
        UploadSession session = Session(call);
        if (session == null)
        {
            return NoSession();
        }
        int held = session.Files.TryGetValue(call.Param("filename") ?? "", out List<byte> bytes) ? bytes.Count : 0;
        return new Reply { Status = 200, Body = new byte[held] };
    }

    /// <summary>PUT ?filename= with Range "bytes=from-to/length": the part must start where the held bytes end.</summary>
    private static Reply UploadPart(RestCall call)
    {
        UploadSession session = Session(call);
        if (session == null)
        {
            return NoSession();
        }
        string file = call.Param("filename") ?? "";
        string range = call.Headers["Range"].FirstOrDefault() ?? "";
        long from = 0;
        if (range.StartsWith("bytes=") && !long.TryParse(range.Substring(6).Split('-')[0], out from))
        {
            return Reply.Text("Bad range " + range, 400, "Bad Request");
        }
        if (!session.Files.TryGetValue(file, out List<byte> held))
        {
            session.Files[file] = held = new List<byte>();
        }
        if (from != held.Count)
        {
            return Reply.Text("The part does not follow the " + held.Count + " bytes held", 416, "Range Not Satisfiable");
        }
        byte[] part = call.BodyBytes;
        if (from == 0 && !Snapshots(call).HasSignature(part))
        {
            session.Files.Remove(file);
            return Reply.Text("Invalid signature", 415, "Invalid signature");
        }
        held.AddRange(part);
        return Reply.Empty(200);
    }

    /// <summary>POST ?account=: queues the import of the session's files; answers the task id (a JSON string).</summary>
    private static Reply Import(RestCall call)
    {
        UploadSession session = Session(call);
        if (session == null || !string.Equals(session.Account, call.Param("account"), StringComparison.OrdinalIgnoreCase))
        {
            return NoSession();
        }
        var task = new ImportTask
        {
            Id = PlatformState.NewId(),
            Account = session.Account,
            SnapshotDate = session.SnapshotDate,
            FileSize = session.FileSize,
            Files = new Dictionary<string, List<byte>>(session.Files),
            TimeQueued = DateTime.UtcNow
        };
        Snapshots(call).Tasks[task.Id] = task;
        // the queue is read by the task's own path
        routes.Add("Storage", "GET", "/api/task//queue/" + task.Id, queued => QueuedTask(queued, task), anonymous: true);
        return Reply.Json(task.Id);
    }

    /// <summary>GET api/task//queue/&lt;id&gt;: the task as it stands, after moving it on one step.</summary>
    private static Reply QueuedTask(RestCall call, ImportTask task)
    {
        if (Session(call) == null)
        {
            return NoSession();
        }
        Snapshots(call).Advance(task);
        return Reply.Json(new
        {
            TaskId = task.Id,
            TaskType = "SnapshotImport",
            task.TimeQueued,
            TimeScheduled = task.TimeQueued,
            task.Status,
            task.TimeStarted,
            Duration = task.Duration?.ToString("c"),
            Parameters = new Dictionary<string, string> { ["Account"] = task.Account, ["Errors"] = task.Errors }
        });
    }

    /// <summary>DELETE ?type=uploadsnapshot&amp;account=: ends the session; true when there was one.</summary>
    private static Reply DeleteSession(RestCall call)
    {
        UploadSession session = Session(call);
        bool ended = session != null && string.Equals(session.Account, call.Param("account"), StringComparison.OrdinalIgnoreCase)
                     && Snapshots(call).Sessions.Remove(session.Id);
        return Reply.Json(ended);
    }
}

// Stand-in for the storage platform's servers (not available): a plain replacement that answers the
// calls the console's jobs make, from state kept in memory.
using CookComputing.XmlRpc;

namespace PlatformServer;

/// <summary>
/// The storage servers' account jobs: integrity checks, the accounts' backup dates, and restore
/// snapshots exported to and backup snapshots imported from a folder of the server. The rules:
/// - a server works on the accounts whose data it holds: those at its address (their own or the one
///   they use for now), and on a mirror server those of the storage servers that mirror to it;
/// - an account's backups are its last backup, the snapshots imported for it and its agent's backups;
/// - a server runs one integrity check at a time: a further one waits in the queue ("QUEUED");
/// - an export writes the snapshot of one backup into a folder of the server; an import takes the
///   snapshot in a folder of the server (by default the account's import folder), else "NODATA";
///   both are queued and listed in the live activity;
/// - where the platform holds an account's encryption key, a key given must be that one.
/// </summary>
public static partial class StorageServerApi
{
    private const int IntegrityCheckActivity = 8, SnapshotImportActivity = 15, SnapshotExportActivity = 16;

    private static void RegisterAccountJobs(XmlRpcMethods methods, string kind)
    {
        methods.Add(kind, "service.InitIntegrityCheck", InitIntegrityCheck);
        if (kind != "Storage")
        {
            return;
        }
        methods.Add(kind, "service.GetBackupDates", call => BackupDates(call, HeldAccount(call, true)).ToArray());
        methods.Add(kind, "service.ContainsKey", call => KeyOf(call, HeldAccount(call, true)) != null);
        methods.Add(kind, "service.GetImportExportPath", GetImportExportPath);
        methods.Add(kind, "service.SnapshotRestore", SnapshotRestore);
        methods.Add(kind, "service.BackupSnapshotImport", BackupSnapshotImport);
    }

    private static ProgressState Progress(XmlRpcCall call) => ProgressApi.Progress(call.State);

    /// <summary>The account (by the GUID in argument 0) when this server holds its data.</summary>
    private static (GroupsState Groups, BackupGroup Group, Account Account) HeldAccount(XmlRpcCall call, bool readOnly)
    {
        var held = GroupsApi.AccountByGuid(call, call.Arg<string>(0), readOnly);
        GroupAccountRecord detail = held.Groups.Account(held.Group, held.Account);
        foreach (ServerSeed server in new[] { detail.FsIP, detail.FsIpOverride }.Where(a => a != null).Select(call.State.ServerAt).Where(s => s != null))
        {
            if (server.Name == call.Server.Name || call.Server.Kind == "Mirror" && Storage(call).MachineOf(server)?.MirrorTarget == call.Server.Name)
            {
                return held;
            }
        }
        throw Refused("The account " + held.Account.AccountName + " is not on this " + (call.Server.Kind == "Mirror" ? "MirrorServer" : "StorageServer"));
    }

    /// <summary>(guid, checkBase, checkPatch, fix): "OK" when the check starts, "QUEUED" when another runs on the server.</summary>
    private static object InitIntegrityCheck(XmlRpcCall call)
    {
        var (_, group, account) = HeldAccount(call, false);
        bool checkBase = call.Arg<bool>(1), checkPatch = call.Arg<bool>(2), fix = call.Arg<bool>(3);
        string depth = checkPatch ? "Full" : checkBase ? "Standard" : "Quick";
        bool busy = Progress(call).TasksOn(call.Server).Any(t => t.Status == IntegrityCheckActivity && t.TaskFile == null);
        string message = depth + " integrity check" + (fix ? " with fixes" : "");
        Progress(call).Add(call.Server, group, account, IntegrityCheckActivity, busy ? message + ", waiting in the queue" : message,
            busy ? account.Guid + ".IntegrityCheck" : null);
        return busy ? "QUEUED" : "OK";
    }

    private static IEnumerable<DateTime> BackupDates(XmlRpcCall call, (GroupsState Groups, BackupGroup Group, Account Account) held) =>
        call.State.Area(seed => new SnapshotsState(seed, seed.Section<SnapshotsSeed>("Snapshots"))).BackupsOf(held.Account.Guid)
            .Concat(AgentsApi.Agents(call.State).Backups(held.Account.Guid).Keys)
            .Append(held.Groups.Account(held.Group, held.Account).LastBackup)
            .Select(d => d.AddTicks(-(d.Ticks % TimeSpan.TicksPerSecond))).Distinct().OrderBy(d => d);

    private static string KeyOf(XmlRpcCall call, (GroupsState Groups, BackupGroup Group, Account Account) held) =>
        GroupCertificatesApi.Certificates(call.State).KeyOf(held.Group, held.Account);

    private static void CheckKey(XmlRpcCall call, (GroupsState, BackupGroup, Account) held, string key)
    {
        string known = KeyOf(call, held);
        if (key.Length > 0 && known != null && key != known)
        {
            throw Refused("That is not the account's encryption key");
        }
    }

    /// <summary>(guid, "SnapshotExport" or "SnapshotImport"): the account's folder for them on this server.</summary>
    private static object GetImportExportPath(XmlRpcCall call)
    {
        var (_, _, account) = HeldAccount(call, true);
        return call.Arg<string>(1) switch
        {
            "SnapshotExport" => SnapshotFolder("Export", account),
            "SnapshotImport" => SnapshotFolder("Import", account),
            string other => throw Refused("Unknown snapshot action " + other)
        };
    }

    private static string SnapshotFolder(string action, Account account) => @"D:\Snapshots\" + action + @"\" + account.Guid;

    /// <summary>Snapshots written to the servers' folders: by server name and folder, the account and backup.</summary>
    private class ExportedSnapshots : Dictionary<(string Server, string Folder), (string Account, DateTime Backup)>
    {
    }

    private static ExportedSnapshots Exported(XmlRpcCall call) => call.State.Area(_ => new ExportedSnapshots());

    private static (string, string) Place(XmlRpcCall call, string folder) => (call.Server.Name, folder.Trim().TrimEnd('\\').ToLowerInvariant());

    /// <summary>(guid, backup date, key, folder): writes the backup's snapshot into the folder ("QUEUED").</summary>
    private static object SnapshotRestore(XmlRpcCall call)
    {
        var held = HeldAccount(call, false);
        DateTime backup = call.Arg<DateTime>(1);
        string folder = call.Arg<string>(3);
        if (!BackupDates(call, held).Contains(backup))
        {
            throw Refused("The account " + held.Account.AccountName + " has no backup of " + backup.ToString("u"));
        }
        if (folder.Trim().Length == 0)
        {
            throw Refused("A folder for the snapshot is needed");
        }
        CheckKey(call, held, call.Arg<string>(2));
        Exported(call)[Place(call, folder)] = (held.Account.Guid, backup);
        Progress(call).Add(call.Server, held.Group, held.Account, SnapshotExportActivity, "Exporting the backup of " + backup.ToString("u") + " to " + folder);
        return "QUEUED";
    }

    /// <summary>(guid, key, folder or "" for the account's import folder): imports the snapshot there ("QUEUED"), or "NODATA".</summary>
    private static object BackupSnapshotImport(XmlRpcCall call)
    {
        var held = HeldAccount(call, false);
        string folder = call.Arg<string>(2);
        if (folder.Trim().Length == 0)
        {
            folder = SnapshotFolder("Import", held.Account);
        }
        if (!Exported(call).TryGetValue(Place(call, folder), out var snapshot))
        {
            return "NODATA";
        }
        CheckKey(call, held, call.Arg<string>(1));
        Progress(call).Add(call.Server, held.Group, held.Account, SnapshotImportActivity,
            "Importing the snapshot of " + snapshot.Backup.ToString("u") + " from " + folder);
        return "QUEUED";
    }
}

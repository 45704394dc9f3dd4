// Stand-in for the storage platform's servers (not available): a plain replacement that answers the
// calls the console's jobs make, from state kept in memory.
using System.Globalization;
using System.Text;

namespace PlatformServer;

/// <summary>
/// Snapshot imports: the accounts' backups, the upload sessions and the import tasks. The rules:
/// - an upload session is for one account and snapshot date, made on the account server for an
///   account of the seed's groups (else refused) and while no other session of that account is
///   open (else a conflict); its size must fit in the storage server's free space (capacity less
///   the imported snapshots); the session lives on the storage server named in the seed;
/// - a file is uploaded in parts that follow on from what the session holds of it; its first part
///   must start with the signature;
/// - importing turns the session's files into an import task, queued; each look at the queue moves
///   it on (queued, running, completed); on completion the snapshot becomes a backup of the
///   account at the snapshot's date, unless the files are incomplete (the session's size not
///   reached, no layout file nor index.dat), the date is unreadable or the account has a backup of
///   that time already: those are the task's errors, joined by ';';
/// - deleting the session ends it (an import task keeps its files).
/// </summary>
public class SnapshotsState
{
    private readonly Seed seed;
    private readonly SnapshotsSeed section;

    public SnapshotsState(Seed seed, SnapshotsSeed section)
    {
        this.seed = seed;
        this.section = section;
        foreach (AccountBackupsSeed account in section.Backups)
        {
            Backups[account.Guid] = account.BackupTimes.Select(t => DateTime.SpecifyKind(t.ToUniversalTime(), DateTimeKind.Utc)).ToList();
        }
    }

    /// <summary>Backup times (UTC) by account GUID.</summary>
    public Dictionary<string, List<DateTime>> Backups { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Open upload sessions by id.</summary>
    public Dictionary<string, UploadSession> Sessions { get; } = new();

    /// <summary>Import tasks by id.</summary>
    public Dictionary<string, ImportTask> Tasks { get; } = new();

    /// <summary>Bytes taken by imported snapshots.</summary>
    public long UsedBytes { get; private set; }

    public ServerSeed StorageServer => seed.Servers.FirstOrDefault(s =>
        s.Kind == "Storage" && string.Equals(s.Name, section.StorageServer, StringComparison.OrdinalIgnoreCase));

    public long FreeBytes => section.CapacityBytes - UsedBytes;

    public bool AccountExists(string guid) =>
        seed.Groups.Any(g => g.Accounts.Any(a => string.Equals(a.Guid, guid, StringComparison.OrdinalIgnoreCase)));

    public List<DateTime> BackupsOf(string guid) => Backups.TryGetValue(guid ?? "", out List<DateTime> times) ? times : new List<DateTime>();

    public bool HasSignature(byte[] firstPart) =>
        firstPart.AsSpan().StartsWith(Encoding.UTF8.GetBytes(section.Signature));

    /// <summary>Moves the task on one step; a task that completes is imported (or fails with its errors).</summary>
    public void Advance(ImportTask task)
    {
        if (task.Status == "Queued")
        {
            task.Status = "Running";
            task.TimeStarted = DateTime.UtcNow;
            return;
        }
        if (task.Status != "Running")
        {
            return;
        }
        var errors = new List<string>();
        long received = task.Files.Values.Sum(f => (long)f.Count);
        if (received != task.FileSize)
        {
            errors.Add(string.Format("Snapshot incomplete: {0} of {1} bytes received", received, task.FileSize));
        }
        if (!task.Files.Keys.Any(f => f.EndsWith("/" + task.SnapshotDate + ".layout") || f.EndsWith("/index.dat")))
        {
            errors.Add("Snapshot has no layout file and no index.dat");
        }
        if (!DateTime.TryParseExact(task.SnapshotDate, section.SnapshotDateFormat, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTime time))
        {
            errors.Add("Unreadable snapshot date " + task.SnapshotDate);
        }
        else if (BackupsOf(task.Account).Contains(time))
        {
            errors.Add("The account has a backup of " + time.ToString("u") + " already");
        }
        if (errors.Count == 0)
        {
            if (!Backups.ContainsKey(task.Account))
            {
                Backups[task.Account] = new List<DateTime>();
            }
            Backups[task.Account].Add(time);
            UsedBytes += received;
        }
        task.Errors = string.Join(";", errors);
        task.Status = errors.Count == 0 ? "Completed" : "Failed";
        task.Duration = DateTime.UtcNow - task.TimeStarted.Value;
    }
}

/// <summary>An open upload session: its account, snapshot date, declared size and the files received (by path).</summary>
public class UploadSession
{
    public string Id { get; set; }
    public string UserName { get; set; }
    public string Account { get; set; }
    public string SnapshotDate { get; set; }
    public long FileSize { get; set; }
    public Dictionary<string, List<byte>> Files { get; } = new();
}

/// <summary>An import task of the storage server's queue (Status: Queued, Running, Completed or Failed).</summary>
public class ImportTask
{
    public string Id { get; set; }
    public string Account { get; set; }
    public string SnapshotDate { get; set; }
    public long FileSize { get; set; }
    public Dictionary<string, List<byte>> Files { get; set; }
    public string Status { get; set; } = "Queued";
    public DateTime TimeQueued { get; set; }
    public DateTime? TimeStarted { get; set; }
    public TimeSpan? Duration { get; set; }
    public string Errors { get; set; } = "";
}

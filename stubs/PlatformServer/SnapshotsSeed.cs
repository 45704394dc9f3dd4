// Stand-in for the storage platform's servers (not available): a plain replacement that answers the
// calls the console's jobs make, from state kept in memory.
namespace PlatformServer;

/// <summary>
/// The seed's "Snapshots" section: where exported snapshots are imported to and what the accounts
/// hold already. StorageServer names a Storage server of the seed's Servers list; CapacityBytes is the
/// space it has for imported snapshots; Signature is the text every uploaded snapshot file starts
/// with; SnapshotDateFormat is the format of a snapshot's date (its folder name, in UTC).
/// </summary>
public class SnapshotsSeed
{
    public string StorageServer { get; set; }
    public long CapacityBytes { get; set; } = 1024 * 1024;
    public string Signature { get; set; } = "";
    public string SnapshotDateFormat { get; set; } = "yyyyMMddHHmmss";

    /// <summary>The backups the accounts already have.</summary>
    public List<AccountBackupsSeed> Backups { get; set; } = new();
}

/// <summary>An account (by GUID) and the times (UTC) of its backups.</summary>
public class AccountBackupsSeed
{
    public string Guid { get; set; }
    public List<DateTime> BackupTimes { get; set; } = new();
}

// Stand-in for the storage platform's servers (not available): a plain replacement that answers the
// calls the console's jobs make, from state kept in memory.
namespace PlatformServer;

/// <summary>The seed's "Progress" section: the platform's regions and the tasks running or queued on its servers.</summary>
public class ProgressSeed
{
    public List<RegionSeed> Regions { get; set; } = new();
    public List<TaskSeed> Tasks { get; set; } = new();
}

/// <summary>
/// A region and the server that answers for it: Server names a server of the seed's Servers list,
/// null is the account server itself.
/// </summary>
public class RegionSeed
{
    public int Id { get; set; }
    public string Name { get; set; }
    public string Server { get; set; }
}

/// <summary>
/// A task on a server (Server names a server of the seed's Servers list, null is the account
/// server) for an account of the seed's groups. Status is the activity as the console numbers it
/// (3 roll-up, 4 backup, 5 restore, 6 mirror, 7 account move, 8 integrity check, 26 data
/// verification, ...). A task with a TaskFile waits in the queue until it is started. Region names
/// the region it runs in; null is the first region.
/// </summary>
public class TaskSeed
{
    public string Id { get; set; }
    public string Server { get; set; }
    public string Region { get; set; }
    public int Status { get; set; }
    public string Group { get; set; }
    public string Account { get; set; }
    public long Total { get; set; }
    public long Position { get; set; }
    public string Message { get; set; }
    public string TaskFile { get; set; }
}

// Stand-in for the storage platform's servers (not available): a plain replacement that answers the
// calls the console's jobs make, from state kept in memory.
namespace PlatformServer;

/// <summary>
/// The platform's regions and the tasks on its servers. The rules:
/// - a task belongs to the account of its group and account name; while that account or the
///   task's server does not exist, the task is not shown;
/// - the server answering for a region shows the tasks of that region (all tasks when no region is
///   seeded);
/// - a task with a task file waits in the queue; starting the task file runs it; stopping a task
///   takes it off its server.
/// </summary>
public class ProgressState
{
    /// <summary>Task names of task files ("&lt;account guid&gt;.&lt;name&gt;") that start a new task, and its activity.</summary>
    public static readonly Dictionary<string, int> TaskKinds = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Rollup"] = 3, ["Backup"] = 4, ["Restore"] = 5, ["IntegrityCheck"] = 8, ["DataVerification"] = 26,
        ["Recompress"] = 11, ["BackupPurgePartial"] = 11
    };

    private readonly Seed seed;
    private int lastId;

    public ProgressState(Seed seed, ProgressSeed section)
    {
        this.seed = seed;
        Regions = section.Regions;
        Tasks = section.Tasks;
    }

    public List<RegionSeed> Regions { get; }
    public List<TaskSeed> Tasks { get; }

    /// <summary>The region the server answers for; null when no region is seeded or the server answers for none.</summary>
    public RegionSeed RegionOf(ServerSeed server) =>
        Regions.FirstOrDefault(r => string.Equals(r.Server, server?.Name, StringComparison.OrdinalIgnoreCase));

    /// <summary>The tasks the server answering for a region shows, each with its account.</summary>
    public IEnumerable<(TaskSeed Task, Account Account)> TasksShownBy(ServerSeed server)
    {
        RegionSeed region = RegionOf(server);
        if (Regions.Count > 0 && region == null)
        {
            yield break;
        }
        foreach (TaskSeed task in Tasks)
        {
            Account account = AccountOf(task);
            bool onKnownServer = task.Server == null || seed.Servers.Any(s => Same(s.Name, task.Server));
            if (account != null && onKnownServer && (region == null || Same(task.Region ?? Regions[0].Name, region.Name)))
            {
                yield return (task, account);
            }
        }
    }

    /// <summary>The tasks on the server (null: the account server).</summary>
    public IEnumerable<TaskSeed> TasksOn(ServerSeed server) => Tasks.Where(t => Same(t.Server, server?.Name) && AccountOf(t) != null);

    public Account AccountOf(TaskSeed task) =>
        seed.Groups.FirstOrDefault(g => Same(g.GroupPath, task.Group))?.Accounts.FirstOrDefault(a => Same(a.AccountName, task.Account));

    /// <summary>"guid" as the live activity sends it: the account guid, then ":" and the task file while queued.</summary>
    public string GuidOf(TaskSeed task) => AccountOf(task).Guid + (task.TaskFile != null ? ":" + task.TaskFile : "");

    /// <summary>
    /// Runs the queued task of that task file on the server, or else starts a new task for the
    /// account the file names ("&lt;account guid&gt;.&lt;name&gt;" with a name of TaskKinds); false when neither.
    /// </summary>
    public bool Start(ServerSeed server, string taskFile)
    {
        TaskSeed queued = TasksOn(server).FirstOrDefault(t => t.TaskFile == taskFile);
        if (queued != null)
        {
            queued.TaskFile = null;
            queued.Message = "Running";
            return true;
        }
        int dot = taskFile.LastIndexOf('.');
        if (dot < 0 || !TaskKinds.TryGetValue(taskFile[(dot + 1)..], out int status))
        {
            return false;
        }
        string guid = taskFile[..dot];
        BackupGroup group = seed.Groups.FirstOrDefault(g => g.Accounts.Any(a => Same(a.Guid, guid)));
        if (group == null)
        {
            return false;
        }
        Add(server, group, group.Accounts.First(a => Same(a.Guid, guid)), status, taskFile[(dot + 1)..] + ": running");
        return true;
    }

    /// <summary>
    /// As Start, for each account the task's parameters name ("AccountGuid=guid,guid" among its
    /// lines), all or none; without that line, for the account the task file names.
    /// </summary>
    public bool Start(ServerSeed server, string taskFile, string taskParams)
    {
        string[] guids = (taskParams ?? "").Split('\r', '\n').Where(l => l.StartsWith("AccountGuid=", StringComparison.OrdinalIgnoreCase))
            .SelectMany(l => l["AccountGuid=".Length..].Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)).ToArray();
        int dot = taskFile.LastIndexOf('.');
        if (guids.Length == 0 || dot < 0)
        {
            return Start(server, taskFile);
        }
        return guids.All(g => seed.Groups.Any(group => group.Accounts.Any(a => Same(a.Guid, g)))) && guids.All(g => Start(server, g + taskFile[dot..]));
    }

    /// <summary>A new task of the account on the server: running, or with a task file waiting in the queue.</summary>
    public TaskSeed Add(ServerSeed server, BackupGroup group, Account account, int status, string message, string taskFile = null)
    {
        var task = new TaskSeed
        {
            Id = "started-" + ++lastId, Server = server?.Name, Region = RegionOf(server)?.Name, Status = status, Group = group.GroupPath,
            Account = account.AccountName, Message = message, TaskFile = taskFile
        };
        Tasks.Add(task);
        return task;
    }

    private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}

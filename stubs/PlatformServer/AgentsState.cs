// Stand-in for a backup agent (a device-side program, not available): a plain replacement that
// answers the agent's XML-RPC calls the console's agent jobs make, from state kept in memory.
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;

namespace PlatformServer;

/// <summary>The agents the stand-in plays, by the name of their server, and the backups on the storage servers by account guid.</summary>
public class AgentsState
{
    public AgentsState(Seed seed)
    {
        foreach (AgentSeed agent in seed.Section<AgentsSeed>("Agents").Agents)
        {
            string guid = seed.Groups.FirstOrDefault(g => AgentState.Same(g.GroupPath, agent.Group))?.Accounts
                              .FirstOrDefault(a => AgentState.Same(a.AccountName, agent.Account))?.Guid ?? "";
            var state = new AgentState(agent, guid, Backups(guid));
            foreach (var backup in agent.Backups)
            {
                state.Backups[backup.Key] = backup.Value;
            }
            Agents[agent.Name] = state;
        }
    }

    public Dictionary<string, AgentState> Agents { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Backups of each account on the storage servers: date to the full paths of the files backed up.</summary>
    public Dictionary<string, SortedDictionary<DateTime, List<string>>> BackupsByAccount { get; } = new(StringComparer.OrdinalIgnoreCase);

    public SortedDictionary<DateTime, List<string>> Backups(string guid)
    {
        if (!BackupsByAccount.TryGetValue(guid, out var backups))
        {
            BackupsByAccount[guid] = backups = new SortedDictionary<DateTime, List<string>>();
        }
        return backups;
    }
}

/// <summary>
/// One agent: its folder tree, backup selection, filters, settings, logs and the task it runs.
/// The rules:
/// - paths use '\' between levels; a drive is "C:\" and its folders "C:\Users"; a network volume
///   is a root of its own ("\\server\share\");
/// - a path's selection is its own mark ("included"/"excluded") or else its nearest marked
///   ancestor's; a file under a folder with a filter applied is selected when its name matches the
///   filter's patterns (';' or ',' between them, '*' and '?' wildcards), unless it is excluded;
/// - a backup records the selected files one step (file) at a time, then stores the backup on the
///   storage server under the date it started and writes a log; stopped before the end it stores
///   nothing, logs a warning and leaves "backup.last.created" for a resume;
/// - a restore runs the same way over the files it is given from one stored backup.
/// </summary>
public class AgentState
{
    public const int Idle = 0, BackingUp = 1, Restoring = 2;

    private readonly Dictionary<int, LoginSession> sessions = new();
    private int lastSession;
    private readonly Dictionary<string, string> marks = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, HashSet<string>> applied = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> networkVolumes = new(StringComparer.OrdinalIgnoreCase);

    public AgentState(AgentSeed seed, string guid, SortedDictionary<DateTime, List<string>> backups)
    {
        Seed = seed;
        Guid = guid;
        Backups = backups;
        Files = new Dictionary<string, int>(seed.Files, StringComparer.OrdinalIgnoreCase);
        Filters = new Dictionary<string, string>(seed.Filters, StringComparer.OrdinalIgnoreCase);
        Settings = new Dictionary<string, string>(seed.Settings);
        SystemSettings = new Dictionary<string, string>(seed.SystemSettings);
        Excluded = new List<string>(seed.Excluded);
        seed.Included.ForEach(p => marks[p] = "included");
    }

    public AgentSeed Seed { get; }
    public string Guid { get; }
    public SortedDictionary<DateTime, List<string>> Backups { get; }
    public Dictionary<string, int> Files { get; }
    public Dictionary<string, string> Filters { get; }
    public Dictionary<string, string> Settings { get; set; }
    public Dictionary<string, string> SystemSettings { get; set; }
    public List<string> Excluded { get; set; }
    public List<AgentLog> Logs { get; } = new();

    // ---- sessions ----

    public int Login()
    {
        sessions[++lastSession] = new LoginSession { Id = lastSession.ToString(), LastCall = DateTime.UtcNow };
        return lastSession;
    }

    /// <summary>True, and the session's time starts again, when the session is known and was used within the timeout.</summary>
    public bool HasSession(int id)
    {
        if (sessions.TryGetValue(id, out LoginSession session) && session.Use(TimeSpan.FromSeconds(Seed.SessionTimeoutSeconds)))
        {
            return true;
        }
        sessions.Remove(id);
        return false;
    }

    // ---- tree ----

    public static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>"C:\Users\" and "C:\Users" are one folder; a root keeps its '\'.</summary>
    public static string Normal(string path)
    {
        string trimmed = path.TrimEnd('\\');
        return trimmed.EndsWith(':') || path.StartsWith(@"\\") && trimmed.Count(c => c == '\\') <= 3 ? trimmed + "\\" : trimmed;
    }

    public static string Parent(string path)
    {
        path = Normal(path);
        if (path.EndsWith('\\'))
        {
            return null;
        }
        int cut = path.LastIndexOf('\\');
        return Normal(path[..(cut + 1)]);
    }

    public IEnumerable<string> Roots => Files.Keys.Select(f => f[..(f.IndexOf('\\') + 1)]).Concat(networkVolumes).Distinct(StringComparer.OrdinalIgnoreCase);

    public IEnumerable<string> Folders => Files.Keys.SelectMany(Ancestors).Concat(networkVolumes).Distinct(StringComparer.OrdinalIgnoreCase);

    private static IEnumerable<string> Ancestors(string path)
    {
        for (string p = Parent(path); p != null; p = Parent(p))
        {
            yield return p;
        }
    }

    public bool IsFolder(string path) => Folders.Contains(Normal(path), StringComparer.OrdinalIgnoreCase);

    public IEnumerable<string> ChildFolders(string folder) => Folders.Where(f => Same(Parent(f), Normal(folder))).OrderBy(f => f);

    public IEnumerable<string> FilesIn(string folder) => Files.Keys.Where(f => Same(Parent(f), Normal(folder))).OrderBy(f => f);

    public bool AddNetworkVolume(string path, bool add)
    {
        path = Normal(path);
        return add ? networkVolumes.Add(path) : networkVolumes.Remove(path);
    }

    public bool IsNetworkVolume(string path) => networkVolumes.Contains(Normal(path));

    // ---- selection ----

    public void Mark(string path, string select)
    {
        path = Normal(path);
        if (select == "included" || select == "excluded")
        {
            marks[path] = select;
        }
        else
        {
            marks.Remove(path);
        }
    }

    public void Clear(string folder)
    {
        folder = Normal(folder);
        foreach (string path in marks.Keys.Where(p => Same(p, folder) || Under(p, folder)).ToList())
        {
            marks.Remove(path);
        }
    }

    private static bool Under(string path, string folder) => Ancestors(path).Contains(Normal(folder), StringComparer.OrdinalIgnoreCase);

    /// <summary>The mark that decides the path: its own or its nearest marked ancestor's, and whether it is inherited.</summary>
    public (string Mark, bool Inherited) Selection(string path)
    {
        path = Normal(path);
        if (marks.TryGetValue(path, out string own))
        {
            return (own, false);
        }
        foreach (string ancestor in Ancestors(path))
        {
            if (marks.TryGetValue(ancestor, out string mark))
            {
                return (mark, true);
            }
        }
        return (null, false);
    }

    public string OwnMark(string path) => marks.GetValueOrDefault(Normal(path));

    /// <summary>The filters applied to the folder itself.</summary>
    public IEnumerable<string> AppliedFilters(string folder) => applied.GetValueOrDefault(Normal(folder)) ?? Enumerable.Empty<string>();

    public bool ApplyFilter(string folder, string name, bool apply)
    {
        if (!Filters.ContainsKey(name))
        {
            return false;
        }
        folder = Normal(folder);
        if (!applied.TryGetValue(folder, out var names))
        {
            applied[folder] = names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }
        return apply ? names.Add(name) : names.Remove(name);
    }

    public bool RemoveFilterSpec(string name)
    {
        foreach (var names in applied.Values)
        {
            names.Remove(name);
        }
        return Filters.Remove(name);
    }

    /// <summary>A file whose name matches a filter applied to its folder or one above.</summary>
    public bool Filtered(string file)
    {
        string name = file[(file.LastIndexOf('\\') + 1)..];
        return Ancestors(file).SelectMany(AppliedFilters).Select(f => Filters[f])
            .SelectMany(spec => spec.Split(';', ','))
            .Any(p => p.Trim().Length > 0 && Regex.IsMatch(name, "^" + Regex.Escape(p.Trim()).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.IgnoreCase));
    }

    public bool Selected(string file)
    {
        var (mark, _) = Selection(file);
        return mark == "included" || mark == null && Filtered(file);
    }

    /// <summary>Some file at or below the folder is selected.</summary>
    public bool SomeSelected(string folder) => Files.Keys.Any(f => Under(f, folder) && Selected(f));

    public List<string> SelectedFiles() => Files.Keys.Where(Selected).OrderBy(f => f).ToList();

    // ---- task ----

    public int TaskId { get; private set; }
    public DateTime TaskStarted { get; private set; }
    public List<string> TaskFiles { get; private set; } = new();
    public int TaskPosition { get; private set; }
    public string SubMessage { get; private set; } = "";
    public List<string> Messages { get; } = new();
    public List<string> LastErrors { get; } = new();
    private List<string> taskWarnings = new();

    /// <summary>Starts a backup, or a restore of the files (to a folder of the agent: "to", else where they were); false while a task runs.</summary>
    public bool Start(int task, List<string> files, DateTime started, string to = null)
    {
        if (TaskId != Idle)
        {
            return false;
        }
        TaskId = task;
        TaskFiles = files;
        TaskStarted = started;
        TaskPosition = 0;
        Messages.Clear();
        LastErrors.Clear();
        taskWarnings = new List<string>();
        Messages.Add("M:" + (task == BackingUp ? "Backup" : "Restore") + " started, " + files.Count + " files" + (to == null ? "" : " to " + to));
        SubMessage = "Starting";
        return true;
    }

    /// <summary>Moves the task on by the steps due since it started, and ends it after the last file.</summary>
    public void Advance(DateTime now)
    {
        if (TaskId == Idle)
        {
            return;
        }
        int due = Math.Min(TaskFiles.Count, (int)((now - TaskStarted).TotalMilliseconds / Math.Max(1, Seed.StepMilliseconds)));
        for (; TaskPosition < due; TaskPosition++)
        {
            Messages.Add("M:" + (TaskId == BackingUp ? "Backed up " : "Restored ") + TaskFiles[TaskPosition]);
            SubMessage = TaskFiles[TaskPosition];
        }
        if (TaskPosition >= TaskFiles.Count)
        {
            Finish(true);
        }
    }

    /// <summary>Ends the running task of that kind; false when none runs.</summary>
    public bool Stop(int task)
    {
        if (TaskId != task)
        {
            return false;
        }
        Finish(false);
        return true;
    }

    private void Finish(bool complete)
    {
        string kind = TaskId == BackingUp ? "Backup" : "Restore";
        if (!complete)
        {
            taskWarnings.Add("Warning: " + kind + " stopped by the user after " + TaskPosition + " of " + TaskFiles.Count + " files");
            Messages.Add("W:" + kind + " stopped");
        }
        if (TaskId == BackingUp)
        {
            if (complete)
            {
                Backups[TaskStarted] = new List<string>(TaskFiles);
                Settings["backup.last.created"] = "0";
            }
            else
            {
                Settings["backup.last.created"] = ((long)(TaskStarted - DateTime.UnixEpoch).TotalMilliseconds).ToString();
            }
        }
        var lines = new List<string> { kind + " started " + TaskStarted.ToString("yyyy-MM-dd HH:mm:ss") };
        lines.AddRange(TaskFiles.Take(TaskPosition).Select(f => (TaskId == BackingUp ? "Backed up " : "Restored ") + f));
        lines.AddRange(taskWarnings);
        lines.Add(kind + (complete ? " completed" : " stopped"));
        Logs.Add(new AgentLog(TaskStarted.ToString("yyyyMMdd-HHmmss") + (TaskId == BackingUp ? ".log" : ".rlog"), TaskStarted, lines));
        Messages.Add("M:" + kind + (complete ? " completed" : " stopped"));
        SubMessage = complete ? "Completed" : "Stopped";
        TaskId = Idle;
    }
}

/// <summary>A log file of the agent: its name (".rlog" for a restore), date and lines.</summary>
public record AgentLog(string Name, DateTime Date, List<string> Lines)
{
    public string Text => string.Join("\n", Lines) + "\n";

    /// <summary>The log as the agent sends it: zlib-compressed UTF-8 text.</summary>
    public byte[] Compressed()
    {
        var output = new MemoryStream();
        using (var zlib = new ZLibStream(output, CompressionLevel.Optimal, true))
        {
            zlib.Write(Encoding.UTF8.GetBytes(Text));
        }
        return output.ToArray();
    }
}

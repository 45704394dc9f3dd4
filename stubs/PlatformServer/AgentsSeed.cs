// Stand-in for a backup agent (a device-side program, not available): a plain replacement that
// answers the agent's XML-RPC calls the console's agent jobs make, from state kept in memory.
namespace PlatformServer;

/// <summary>
/// The seed's "Agents" section: the backup agents the stand-in plays, each on a listener of its
/// own (Port 0: a free port, printed at start), for an account of the seed's groups.
/// </summary>
public class AgentsSeed
{
    public List<AgentSeed> Agents { get; set; } = new();
}

/// <summary>
/// One agent. User/Password is the agent's own login (the connect dialog's "own credentials");
/// the console's platform credentials are taken too. Key is the file-server password of the
/// account. Files is the agent's folder tree: full path ('\' between levels) to size in KB.
/// Settings are its user settings, SystemSettings its system settings, Excluded the excluded
/// list, Backups the backups already on the storage server: date to the paths backed up. A
/// session not used for longer than SessionTimeoutSeconds has expired.
/// </summary>
public class AgentSeed
{
    public string Name { get; set; }
    public int Port { get; set; }
    public string Group { get; set; }
    public string Account { get; set; }
    public string User { get; set; }
    public string Password { get; set; }
    public string Key { get; set; }
    public string Title { get; set; } = "Backup Client";
    public string Version { get; set; } = "v6.2";
    public string Build { get; set; } = "1";
    public string Os { get; set; } = "Linux";
    public int StepMilliseconds { get; set; } = 400;
    public int SessionTimeoutSeconds { get; set; } = 1800;
    public Dictionary<string, int> Files { get; set; } = new();
    public List<string> Included { get; set; } = new();
    public Dictionary<string, string> Filters { get; set; } = new();
    public Dictionary<string, string> Settings { get; set; } = new();
    public Dictionary<string, string> SystemSettings { get; set; } = new();
    public List<string> Excluded { get; set; } = new();
    public Dictionary<DateTime, List<string>> Backups { get; set; } = new();
}

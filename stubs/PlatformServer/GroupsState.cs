// Stand-in for the storage platform's servers (not available): a plain replacement that answers the
// calls the console's jobs make, from state kept in memory.
using System.Text.Json;

namespace PlatformServer;

/// <summary>
/// The backup groups and collections as the accounts view sees them. The groups themselves are the
/// seed's (Seed.Groups, which the search and login also read), so a group added, renamed, moved or
/// removed here is so for every area. The rules:
/// - paths use '\' between levels; "\" (or a path of only backslashes) is the platform's root, and
///   leading backslashes are ignored;
/// - a collection ("AdminGroup", groupType 1) holds groups, a backup group ("Group", 2) accounts;
/// - a group's licences are given out of its parent's (the platform's for a top-level group):
///   assigned = what the group's child groups hold (collections) or how many of its accounts use the
///   licence (backup groups); a group cannot be given more than its parent has free;
/// - a group's storage limit (maxTotalSpace, GB, 0 = automatic) must fit in the parent's free space.
/// </summary>
public class GroupsState
{
    public const int Unlimited = int.MaxValue;

    private readonly Seed seed;
    private readonly Dictionary<int, GroupRecord> records = new();
    private readonly Dictionary<string, GroupAccountRecord> accounts = new(StringComparer.OrdinalIgnoreCase);

    public GroupsState(Seed seed, GroupsSeed section)
    {
        this.seed = seed;
        PlatformSpaceGB = section.PlatformSpaceGB;
        Licences = section.Licences;
        TimeZones = section.TimeZones;
        ProfileableOptions = section.ProfileableOptions;
        foreach (GroupGeneratedAccountsSeed generated in section.GeneratedAccounts)
        {
            BackupGroup group = seed.Groups.First(g => Same(g.GroupPath, generated.GroupPath));
            for (int i = 1; i <= generated.Count; i++)
            {
                group.Accounts.Add(new Account { AccountName = generated.Prefix + i.ToString("D4"), Guid = Guid.NewGuid().ToString() });
            }
        }
        foreach (BackupGroup group in seed.Groups)
        {
            GroupRecord record = Record(group);
            GroupDetailSeed detail = section.Groups.FirstOrDefault(d => Same(d.GroupPath, group.GroupPath));
            if (detail == null)
            {
                continue;
            }
            foreach (var (key, value) in detail.Settings)
            {
                record.Settings[key] = FromJson(value);
            }
            foreach (var (id, count) in detail.Licences)
            {
                record.Licences[id] = count;
            }
            record.Permissions.AddRange(detail.Permissions.Select(p => new GroupPermission(p.Name, p.Role, p.PermType)));
            record.AccountLicences = detail.AccountLicences.ToArray();
            record.AccountLicencesOf = detail.AccountLicencesOf.ToDictionary(a => a.Key, a => a.Value.ToArray(), StringComparer.OrdinalIgnoreCase);
            record.Level = detail.Level;
            record.CompanyName = detail.CompanyName;
            record.Retention = detail.Retention?.GetRawText();
            foreach (Account account in detail.RecentlyDeleted)
            {
                record.RecentlyDeleted.Add(account);
            }
        }
    }

    public int PlatformSpaceGB { get; }
    public List<GroupLicenceSeed> Licences { get; }
    public List<string> TimeZones { get; }
    public string ProfileableOptions { get; }

    public IEnumerable<BackupGroup> Groups => seed.Groups;

    public static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>The path without leading backslashes; "" for the root.</summary>
    public static string Normalize(string path) => (path ?? "").TrimStart('\\');

    public static string NameOf(string path) => path.Substring(path.LastIndexOf('\\') + 1);

    public static string ParentOf(string path) => path.Contains('\\') ? path.Substring(0, path.LastIndexOf('\\')) : "";

    public static bool IsCollection(BackupGroup group) => group.GroupType == "AdminGroup";

    public BackupGroup Find(string path) => seed.Groups.FirstOrDefault(g => Same(g.GroupPath, Normalize(path)));

    public BackupGroup FindById(int id) => seed.Groups.FirstOrDefault(g => g.Id == id);

    public BackupGroup FindByGuid(string guid) => seed.Groups.FirstOrDefault(g => Same(Record(g).Guid, guid));

    /// <summary>A group by path or GUID (group.GetPluginInformation and group.MoveGroup take either).</summary>
    public BackupGroup FindByPathOrGuid(string pathOrGuid) => FindByGuid(pathOrGuid) ?? Find(pathOrGuid);

    public IEnumerable<BackupGroup> Children(string parentPath)
    {
        string parent = Normalize(parentPath);
        return seed.Groups.Where(g => Same(ParentOf(g.GroupPath), parent));
    }

    public IEnumerable<BackupGroup> Descendants(string path)
    {
        string prefix = Normalize(path) + "\\";
        return seed.Groups.Where(g => Normalize(path) == "" || g.GroupPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The deterministic GUID of a group: its id in the first and last blocks.</summary>
    public static string GuidFor(int id) => $"{id:D8}-6a7b-4c8d-9e0f-{id:D12}";

    public GroupRecord Record(BackupGroup group)
    {
        if (!records.TryGetValue(group.Id, out GroupRecord record))
        {
            records[group.Id] = record = new GroupRecord(group, GuidFor(group.Id), DefaultSettings(group));
        }
        return record;
    }

    private static Dictionary<string, object> DefaultSettings(BackupGroup group) => new()
    {
        ["autoUpdate"] = 0,
        ["profiledSettings"] = "",
        ["RollupMonthly"] = true,
        ["monthEndsToKeep"] = 12,
        ["RollupWindowMin"] = 1,
        ["RollupWindowMax"] = 5,
        ["hsmEnabled"] = false,
        ["bakReferEnabled"] = false,
        ["RollupCountOnMirror"] = -1,
        ["retentionEnabled"] = false,
        ["groupMessage"] = "",
        ["demo"] = false,
        ["freeAccounts"] = false,
        ["forceAdvert"] = false,
        ["freeDisable"] = 30,
        ["freeDelete"] = 60,
        ["advertUrl"] = "",
        ["disabled"] = false,
        ["notificationEmails"] = "",
        ["overLimitNotifyType"] = 0,
        ["overLimitField1"] = "",
        ["overLimitField2"] = "",
        ["overLimitField3"] = "",
        ["maxTotalSpace"] = 0,
        ["overspill"] = 0,
        ["defaultAccountSize"] = IsCollection(group) ? 0 : 10240,
        ["createKey"] = "",
        ["mirrorEnabled"] = false,
        ["dataSovereignty"] = false,
        ["groupContact"] = "",
        ["mirrorPriority"] = 0,
        ["prefFS"] = "",
        ["sisBehaviour"] = 0,
        ["restoreFromMirrorEnabled"] = false,
        ["clientMaxVersion"] = "",
        ["pools"] = new int[0]
    };

    private static object FromJson(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        JsonValueKind.Number => value.GetInt32(),
        JsonValueKind.Array => value.EnumerateArray().Select(v => v.GetInt32()).ToArray(),
        _ => value.GetString()
    };

    // ---- storage ----------------------------------------------------------------------

    /// <summary>GB a group holds: its own limit, or (automatic) what its child groups hold.</summary>
    public int HeldSpace(BackupGroup group)
    {
        int limit = (int)Record(group).Settings["maxTotalSpace"];
        return limit > 0 ? limit : Children(group.GroupPath).Sum(HeldSpace);
    }

    /// <summary>GB still free in a collection (or the root) for new or bigger groups.</summary>
    public int FreeSpace(string path)
    {
        BackupGroup group = Find(path);
        int limit = group == null ? PlatformSpaceGB : (int)Record(group).Settings["maxTotalSpace"];
        if (group != null && limit <= 0)
        {
            return FreeSpace(ParentOf(group.GroupPath));
        }
        return limit - Children(path).Sum(HeldSpace);
    }

    // ---- licences ---------------------------------------------------------------------

    /// <summary>How many of a licence the group (null: the platform) has been given.</summary>
    public int Total(BackupGroup group, GroupLicenceSeed licence) =>
        group == null ? licence.Total : Record(group).Licences.GetValueOrDefault(licence.Id);

    /// <summary>How many of a licence the group's child groups hold, or its accounts use.</summary>
    public int Assigned(BackupGroup group, GroupLicenceSeed licence)
    {
        IEnumerable<BackupGroup> children = group == null ? Children("") : Children(group.GroupPath);
        if (group != null && !IsCollection(group))
        {
            return group.Accounts.Count(a => Account(group, a).Licences.Contains(licence.Id));
        }
        return children.Sum(child => Math.Min(Total(child, licence), Unlimited / 2));
    }

    public int Free(BackupGroup group, GroupLicenceSeed licence)
    {
        int total = Total(group, licence);
        return total == Unlimited ? Unlimited : total - Assigned(group, licence);
    }

    // ---- accounts ---------------------------------------------------------------------

    public GroupAccountRecord Account(BackupGroup group, Account account)
    {
        if (!accounts.TryGetValue(account.Guid, out GroupAccountRecord record))
        {
            int[] licences = Record(group).AccountLicencesOf.GetValueOrDefault(account.AccountName) ?? Record(group).AccountLicences;
            accounts[account.Guid] = record = new GroupAccountRecord(account, licences,
                seed.Servers.Where(s => s.Kind == "Storage").Select(s => s.Address).ToList()) { Id = accounts.Count + 1 };
        }
        return record;
    }
}

/// <summary>What the platform keeps of a group besides its path and accounts.</summary>
public class GroupRecord
{
    public GroupRecord(BackupGroup group, string guid, Dictionary<string, object> settings)
    {
        Group = group;
        Guid = guid;
        Settings = settings;
    }

    public BackupGroup Group { get; }
    public string Guid { get; }

    /// <summary>The members of group.GetSettings that group.UpdateSettings changes.</summary>
    public Dictionary<string, object> Settings { get; }

    public Dictionary<int, int> Licences { get; } = new();
    public List<GroupPermission> Permissions { get; } = new();
    public int[] AccountLicences { get; set; } = { 0 };
    public Dictionary<string, int[]> AccountLicencesOf { get; set; } = new();
    public string Level { get; set; }
    public int? ProductId { get; set; }
    public string CompanyName { get; set; }

    /// <summary>The retention settings as the console last sent them (JSON), when retention is on.</summary>
    public string Retention { get; set; }

    /// <summary>Accounts deleted lately, which an undelete brings back.</summary>
    public List<Account> RecentlyDeleted { get; } = new();
}

public record GroupPermission(string Name, string Role, int PermType);

/// <summary>An account's figures as the account list shows them.</summary>
public class GroupAccountRecord
{
    public GroupAccountRecord(Account account, int[] licences, List<string> storageServers)
    {
        // figures that differ from account to account, the same on every start
        int seedNumber = account.AccountName.Sum(c => c) % 1000;
        Limit = 10240;
        Enabled = true;
        Paying = true;
        Licences = licences;
        FsIP = storageServers.Count == 0 ? "" : storageServers[seedNumber % storageServers.Count];
        Created = new DateTime(2023, 1, 1).AddDays(seedNumber % 365);
        LastBackup = new DateTime(2024, 6, 1).AddHours(seedNumber);
        DataSelected = (seedNumber + 1) * 1048576L * 3;
        DataProtected = DataSelected / 2;
    }

    /// <summary>The account's number in the REST paths (api/backup/accounts/{id}).</summary>
    public int Id { get; init; }
    public int Limit { get; set; }
    public bool Enabled { get; set; }
    public bool Paying { get; set; }
    public int[] Licences { get; set; }
    public string FsIP { get; set; }

    /// <summary>The storage server address the account uses for now instead of FsIP ("ip:port"), or null.</summary>
    public string FsIpOverride { get; set; }

    /// <summary>A password an admin has set for the account, or null.</summary>
    public string Password { get; set; }
    public DateTime Created { get; set; }
    public DateTime LastBackup { get; set; }
    public long DataSelected { get; set; }
    public long DataProtected { get; set; }

    /// <summary>The account's priority in its storage server's mirroring (100 at most).</summary>
    public int MirrorPriority { get; set; }

    /// <summary>The account's integrity check settings on its storage server (Debug... names), all off at first.</summary>
    public Dictionary<string, bool> SettingsOnFS { get; } = new(StringComparer.OrdinalIgnoreCase)
    {
        ["DebugManualSanityCheck"] = false, ["DebugDailySanityCheck"] = false, ["DebugOnceOffSanityCheck"] = false,
        ["DebugFix"] = false, ["DebugCheckPatches"] = false, ["DebugCheckBaseFiles"] = false
    };
}

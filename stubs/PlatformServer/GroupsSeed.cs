// Stand-in for the storage platform's servers (not available): a plain replacement that answers the
// calls the console's jobs make, from state kept in memory.
namespace PlatformServer;

/// <summary>
/// The seed's "GroupDetails" section: what the platform knows of its backup groups and collections
/// beyond their paths (Seed.Groups): the platform's licences, each group's settings, licences and
/// permissions, the time zones of the retention settings and the profile options
/// offered to backup clients.
/// </summary>
public class GroupsSeed
{
    /// <summary>The platform's free storage in GB, shared out to the top-level groups.</summary>
    public int PlatformSpaceGB { get; set; } = 10000;

    public List<GroupLicenceSeed> Licences { get; set; } = new();

    /// <summary>Settings of the seed's groups, by path; a group without an entry has the defaults.</summary>
    public List<GroupDetailSeed> Groups { get; set; } = new();

    public List<string> TimeZones { get; set; } = new();

    /// <summary>The file admin\ProfileableOptions.xml that service.RetrieveFiles hands out.</summary>
    public string ProfileableOptions { get; set; } = "";

    /// <summary>Accounts made in bulk at start (name prefix and a number), e.g. for a group of more than a page.</summary>
    public List<GroupGeneratedAccountsSeed> GeneratedAccounts { get; set; } = new();
}

/// <summary>A licence (plugin) of the platform: Total for the whole platform; features are switched on per group.</summary>
public class GroupLicenceSeed
{
    public int Id { get; set; }
    public string Name { get; set; }
    public int Total { get; set; }
    public bool IsFeature { get; set; }
}

public class GroupDetailSeed
{
    public string GroupPath { get; set; }

    /// <summary>group.GetSettings members to start from (numbers, booleans and strings).</summary>
    public Dictionary<string, System.Text.Json.JsonElement> Settings { get; set; } = new();

    /// <summary>Licence id to the number given to the group.</summary>
    public Dictionary<int, int> Licences { get; set; } = new();

    public List<GroupPermissionSeed> Permissions { get; set; } = new();

    /// <summary>Licences each of the group's accounts uses (e.g. 0 desktop, 1 server edition).</summary>
    public List<int> AccountLicences { get; set; } = new();

    /// <summary>Accounts (by name) that use other licences than AccountLicences, e.g. 3 for an enterprise server client.</summary>
    public Dictionary<string, List<int>> AccountLicencesOf { get; set; } = new();

    /// <summary>Root, Marketplace, Reseller, Company or BaseProduct; empty for none.</summary>
    public string Level { get; set; }

    public string CompanyName { get; set; }

    /// <summary>The group's retention settings (as the console's REST call has them), for a group on retention.</summary>
    public System.Text.Json.JsonElement? Retention { get; set; }

    /// <summary>Accounts deleted lately: an undelete of the group brings them back.</summary>
    public List<Account> RecentlyDeleted { get; set; } = new();
}

/// <summary>A console user (PermType 0) or access group (1) and the role it has on a group.</summary>
public class GroupPermissionSeed
{
    public string Name { get; set; }
    public string Role { get; set; }
    public int PermType { get; set; }
}

public class GroupGeneratedAccountsSeed
{
    public string GroupPath { get; set; }
    public string Prefix { get; set; }
    public int Count { get; set; }
}

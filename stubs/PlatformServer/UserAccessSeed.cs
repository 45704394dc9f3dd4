// Stand-in for the storage platform's servers (not available): a plain replacement that answers the
// calls the console's jobs make, from state kept in memory.
namespace PlatformServer;

/// <summary>
/// The seed's "UserAccess" section: the platform's XML-RPC methods offered as role rights, its
/// tenants, more about the console users (e-mail, tenant, ...), the access groups and the roles.
/// </summary>
public class UserAccessSeed
{
    public List<MethodSeed> Methods { get; set; } = new();
    public List<TenantSeed> Tenants { get; set; } = new();

    /// <summary>
    /// Details of users of the seed's Users list; an entry with a Password and a name that list
    /// lacks is a user of its own (a tenant user, say), added to the platform's users.
    /// </summary>
    public List<UserDetailSeed> Users { get; set; } = new();
    public List<AccessGroupSeed> Groups { get; set; } = new();
    public List<RoleSeed> Roles { get; set; } = new();
}

/// <summary>An XML-RPC method of the platform and its help text.</summary>
public class MethodSeed
{
    public string Name { get; set; }
    public string Help { get; set; }
}

/// <summary>A tenant: sign-in of its users goes through its own address.</summary>
public class TenantSeed
{
    public int Id { get; set; }
    public string Name { get; set; }
    public string BaseUrl { get; set; }
    public bool ImsEnabled { get; set; }
    public List<TenantSeed> Children { get; set; }
}

public class UserDetailSeed
{
    public string UserName { get; set; }
    public string Password { get; set; }
    public string FullName { get; set; }
    public string Description { get; set; }
    public string EmailAddress { get; set; }

    /// <summary>0 for a classic user, else the tenant the user belongs to.</summary>
    public int TenantId { get; set; }

    /// <summary>A tenant user who has signed in through the tenant's identity provider.</summary>
    public bool HasProviderId { get; set; }
}

/// <summary>An access group: a named set of console users.</summary>
public class AccessGroupSeed
{
    public string GroupName { get; set; }
    public string Description { get; set; }
    public List<string> Users { get; set; } = new();
}

/// <summary>A role: rights (XML-RPC method names) and views (view plugin class names).</summary>
public class RoleSeed
{
    public string RoleName { get; set; }
    public string Description { get; set; }
    public List<string> Rights { get; set; } = new();
    public List<string> Views { get; set; } = new();
    public string ManagedBy { get; set; }
}

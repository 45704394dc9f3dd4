// Stand-in for the storage platform's servers (not available): a plain replacement that answers the
// calls the console's jobs make, from state kept in memory.
namespace PlatformServer;

/// <summary>
/// Console users, access groups and roles. The users are the platform's own (Seed.Users, which
/// login reads), so a user made here can log in and a removed one cannot. The rules:
/// - a role applies to the members of the access group of the same name: a user's rights and views
///   are those given to the user directly plus those of the roles of the user's groups;
/// - an admin with the top-level collection group is a platform admin, an admin with another
///   collection group is that group's admin;
/// - a user with a tenant id is a tenant user, any other a classic user.
/// </summary>
public class UserAccessState
{
    public const string TopLevel = "Storage Platform (Top Level)";

    private readonly Seed seed;
    private readonly Dictionary<User, UserDetail> details = new();
    private int lastId;

    public UserAccessState(Seed seed, UserAccessSeed section)
    {
        this.seed = seed;
        Methods = section.Methods;
        Tenants = section.Tenants;
        Groups = section.Groups;
        Roles = section.Roles;
        foreach (UserDetailSeed entry in section.Users.Where(u => u.Password != null && FindUser(u.UserName) == null))
        {
            seed.Users.Add(new User { UserName = entry.UserName, Password = entry.Password, FullName = entry.FullName });
        }
        foreach (User user in seed.Users)
        {
            UserDetail detail = Detail(user);
            UserDetailSeed entry = section.Users.FirstOrDefault(u => Same(u.UserName, user.UserName));
            if (entry != null)
            {
                detail.Description = entry.Description ?? "";
                detail.EmailAddress = entry.EmailAddress ?? "";
                detail.TenantId = entry.TenantId;
                detail.HasProviderId = entry.HasProviderId;
            }
        }
        ApplyRoles();
    }

    public List<MethodSeed> Methods { get; }
    public List<TenantSeed> Tenants { get; }
    public List<AccessGroupSeed> Groups { get; }
    public List<RoleSeed> Roles { get; }

    public IEnumerable<User> Users => seed.Users;

    public static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    public User FindUser(string name) => seed.Users.FirstOrDefault(u => Same(u.UserName, name));

    public AccessGroupSeed FindGroup(string name) => Groups.FirstOrDefault(g => Same(g.GroupName, name));

    public RoleSeed FindRole(string name) => Roles.FirstOrDefault(r => Same(r.RoleName, name));

    /// <summary>The tenant with that id, at any depth of the tenant tree; null when there is none.</summary>
    public TenantSeed FindTenant(int id) => AllTenants(Tenants).FirstOrDefault(t => t.Id == id);

    private static IEnumerable<TenantSeed> AllTenants(IEnumerable<TenantSeed> tenants) =>
        tenants.SelectMany(t => AllTenants(t.Children ?? new List<TenantSeed>()).Prepend(t));

    /// <summary>The user's details; a user first seen here keeps the rights and views it has as its own.</summary>
    public UserDetail Detail(User user)
    {
        if (!details.TryGetValue(user, out UserDetail detail))
        {
            details[user] = detail = new UserDetail
            {
                Id = ++lastId,
                OwnRights = new List<string>(user.Rights),
                OwnViews = new List<string>(user.Views)
            };
        }
        return detail;
    }

    public User FindUserById(int id) => seed.Users.FirstOrDefault(u => Detail(u).Id == id);

    public User AddUser(string name, string password)
    {
        var user = new User { UserName = name, Password = password };
        seed.Users.Add(user);
        Detail(user);
        return user;
    }

    public void RemoveUser(User user)
    {
        seed.Users.Remove(user);
        details.Remove(user);
        foreach (AccessGroupSeed group in Groups)
        {
            group.Users.RemoveAll(u => Same(u, user.UserName));
        }
    }

    /// <summary>The names of the access groups the user is a member of.</summary>
    public IEnumerable<string> GroupsOf(User user) =>
        Groups.Where(g => g.Users.Any(u => Same(u, user.UserName))).Select(g => g.GroupName);

    /// <summary>Sets every user's rights and views anew from their own and their roles'.</summary>
    public void ApplyRoles()
    {
        foreach (User user in seed.Users)
        {
            UserDetail detail = Detail(user);
            List<RoleSeed> roles = GroupsOf(user).Select(FindRole).Where(r => r != null).ToList();
            user.Rights = detail.OwnRights.Concat(roles.SelectMany(r => r.Rights)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            user.Views = detail.OwnViews.Concat(roles.SelectMany(r => r.Views)).Distinct().ToList();
        }
    }

    /// <summary>As the console shows it: admins and group admins are both "admin", told apart by the collection group.</summary>
    public static bool IsAdmin(User user) => user.Admin || user.IsGroupAdmin;

    /// <summary>Makes the user an admin of the collection group (the top level: a platform admin), or no admin.</summary>
    public static void SetAdmin(User user, bool admin, string adminGroup)
    {
        bool topLevel = string.IsNullOrEmpty(adminGroup) || adminGroup == TopLevel;
        user.Admin = admin && topLevel;
        user.AdminGroup = admin && !topLevel ? adminGroup : null;
    }
}

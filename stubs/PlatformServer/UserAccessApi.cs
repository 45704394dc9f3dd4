// Stand-in for the storage platform's servers (not available): a plain replacement that answers the
// calls the console's jobs make, from state kept in memory.
using System.Collections;
using System.Text.Json;
using CookComputing.XmlRpc;

namespace PlatformServer;

/// <summary>
/// XML-RPC: console users, access groups, roles and the rights a role may hold (the user access
/// view); REST: the tenants (/api/access/tenants) and a user's tenant (/api/access/users/{id}).
/// Only admins and group admins may use them, and read-only admins may only read. Every call that
/// changes something answers "OK"; a refused one is a fault with the reason.
/// </summary>
public static class UserAccessApi
{
    public const int NotAllowedFault = 4;
    public const int RefusedFault = 5;

    /// <summary>REST paths take the user id as their last segment; the routes are exact, so one is added per id up to this.</summary>
    private const int MaxUserId = 1000;

    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    public static void Register(XmlRpcMethods methods, RestRoutes routes)
    {
        methods.Add("service.GetUserAccess", call => Users(call, u => true));
        methods.Add("service.GetClassicUserAccess", call => Users(call, u => u.TenantId == 0));
        methods.Add("service.GetTenantUserAccess", call => Users(call, u => u.TenantId != 0));
        methods.Add("service.GetUserAccessFiltered", GetUserAccessFiltered);
        methods.Add("service.AddUserAccess3", AddUserAccess3);
        methods.Add("service.EditUserAccess", EditUserAccess);
        methods.Add("service.RemoveUserAccess", RemoveUserAccess);
        methods.Add("service.GetGroupAccess", GetGroupAccess);
        methods.Add("service.AddGroupAccess", AddGroupAccess);
        methods.Add("service.EditGroupAccess", EditGroupAccess);
        methods.Add("service.RemoveGroupAccess", RemoveGroupAccess);
        methods.Add("service.AddUsersToGroupsAccess", AddUsersToGroupsAccess);
        methods.Add("service.RemoveUsersFromGroupsAccess", RemoveUsersFromGroupsAccess);
        methods.Add("service.GetRoleAccess", GetRoleAccess);
        methods.Add("service.AddRoleAccess", AddRoleAccess);
        methods.Add("service.EditRoleAccess", EditRoleAccess);
        methods.Add("service.RemoveRoleAccess", RemoveRoleAccess);
        methods.Add("service.AddRightsToRoleAccess", AddRightsToRoleAccess);
        methods.Add("service.RemoveRightsFromRoleAccess", RemoveRightsFromRoleAccess);
        methods.Add("system.listMethodsAndHelp", ListMethodsAndHelp);
        routes.Add("GET", "/api/access/tenants", GetTenants);
        // Only ids 1 to MaxUserId get a route, so in this stub a PUT for a user with a larger id
        // never reaches EditUser.
        for (int id = 1; id <= MaxUserId; id++)
        {
            int userId = id;
            routes.Add("PUT", "/api/access/users/" + userId, call => EditUser(call, userId));
        }
    }

    private static UserAccessState Access(PlatformState state) =>
        state.Area(seed => new UserAccessState(seed, seed.Section<UserAccessSeed>("UserAccess")));

    /// <summary>The area's state, for a caller allowed to read it (and to change it, when write).</summary>
    private static UserAccessState Access(XmlRpcCall call, bool write)
    {
        User caller = call.User;
        if (!UserAccessState.IsAdmin(caller))
        {
            throw new XmlRpcFault(NotAllowedFault, "Access denied: only administrators manage console users");
        }
        if (write && caller.ReadOnly)
        {
            throw new XmlRpcFault(NotAllowedFault, "Access denied: read-only administrator");
        }
        return Access(call.State);
    }

    private static XmlRpcFault Refused(string message) => new(RefusedFault, message);

    // ---- users ---------------------------------------------------------------------------

    private static object Users(XmlRpcCall call, Func<UserDetail, bool> kind)
    {
        UserAccessState access = Access(call, false);
        return access.Users.Where(u => kind(access.Detail(u))).Select(u => UserStruct(call.State, access, u)).ToArray();
    }

    /// <summary>(userType 0 all, 1 classic, 2 tenant; filter text in name, full name, description or e-mail), at most a page.</summary>
    private static object GetUserAccessFiltered(XmlRpcCall call)
    {
        int userType = call.Arg<int>(0);
        string filter = OptionalString(call, 1);
        UserAccessState access = Access(call, false);
        return access.Users
            .Where(u => userType == 0 || (userType == 2) == (access.Detail(u).TenantId != 0))
            .Where(u => string.IsNullOrEmpty(filter)
                        || new[] { u.UserName, u.FullName, access.Detail(u).Description, access.Detail(u).EmailAddress }
                            .Any(text => text != null && text.Contains(filter, StringComparison.OrdinalIgnoreCase)))
            .Take(call.State.Seed.OdataPageSize)
            .Select(u => UserStruct(call.State, access, u))
            .ToArray();
    }

    private static XmlRpcStruct UserStruct(PlatformState state, UserAccessState access, User user)
    {
        UserDetail detail = access.Detail(user);
        var result = new XmlRpcStruct
        {
            ["id"] = detail.Id,
            ["userName"] = user.UserName,
            ["fullName"] = user.FullName ?? "",
            ["description"] = detail.Description,
            ["emailAddress"] = detail.EmailAddress,
            ["admin"] = UserAccessState.IsAdmin(user),
            ["storageAdmin"] = user.StorageAdmin,
            ["readOnly"] = user.ReadOnly,
            ["disabled"] = detail.Disabled,
            ["locked"] = detail.Locked,
            ["groups"] = access.GroupsOf(user).ToArray(),
            ["Brands"] = detail.Brands
        };
        if (user.IsGroupAdmin)
        {
            result["adminGroup"] = user.AdminGroup;
        }
        else if (user.Admin)
        {
            result["adminGroup"] = UserAccessState.TopLevel;
        }
        TenantSeed tenant = detail.TenantId != 0 ? access.FindTenant(detail.TenantId) : null;
        if (tenant != null)
        {
            result["tenantId"] = tenant.Id;
            result["tenantName"] = tenant.Name;
            result["tenantUrl"] = tenant.BaseUrl;
            result["hasProviderId"] = detail.HasProviderId;
            result["isImsEnabled"] = tenant.ImsEnabled;
        }
        if (state.LoginSessions.TryGetValue(user.UserName, out LoginSession session))
        {
            result["lastLogin"] = session.LastCall;
        }
        return result;
    }

    /// <summary>(userName, {password, fullName, description, emailAddress, admin, adminGroup, readOnly, storageAdmin, disabled, Brands}).</summary>
    private static object AddUserAccess3(XmlRpcCall call)
    {
        string name = call.Arg<string>(0).Trim();
        XmlRpcStruct info = call.Arg<XmlRpcStruct>(1);
        UserAccessState access = Access(call, true);
        if (name.Length == 0)
        {
            throw Refused("A user name is required");
        }
        if (access.FindUser(name) != null)
        {
            throw Refused("The user " + name + " already exists");
        }
        string password = info["password"] as string;
        if (string.IsNullOrEmpty(password))
        {
            throw Refused("A password is required");
        }
        User user = access.AddUser(name, password);
        Apply(access, user, info);
        return "OK";
    }

    /// <summary>(userName, struct of the members that change; locked can only be set false).</summary>
    private static object EditUserAccess(XmlRpcCall call)
    {
        string name = call.Arg<string>(0);
        XmlRpcStruct changes = call.Arg<XmlRpcStruct>(1);
        UserAccessState access = Access(call, true);
        User user = access.FindUser(name) ?? throw Refused("No user " + name);
        if (changes["password"] is string password && password.Length == 0)
        {
            throw Refused("A password is required");
        }
        if (changes["userName"] is string newName && !UserAccessState.Same(newName, user.UserName))
        {
            if (newName.Trim().Length == 0 || access.FindUser(newName) != null)
            {
                throw Refused("The user name " + newName + " is empty or taken");
            }
            foreach (AccessGroupSeed group in access.Groups)
            {
                group.Users = group.Users.Select(u => UserAccessState.Same(u, user.UserName) ? newName : u).ToList();
            }
            user.UserName = newName;
        }
        if (changes["locked"] is bool locked && locked)
        {
            throw Refused("A user cannot be locked by hand");
        }
        Apply(access, user, changes);
        return "OK";
    }

    /// <summary>Sets the members the struct holds; the others keep their values.</summary>
    private static void Apply(UserAccessState access, User user, XmlRpcStruct info)
    {
        UserDetail detail = access.Detail(user);
        if (info["password"] is string password)
        {
            user.Password = password;
        }
        if (info["fullName"] is string fullName)
        {
            user.FullName = fullName;
        }
        if (info["description"] is string description)
        {
            detail.Description = description;
        }
        if (info["emailAddress"] is string email)
        {
            detail.EmailAddress = email;
        }
        if (info.ContainsKey("admin") || info.ContainsKey("adminGroup"))
        {
            bool admin = info["admin"] is bool a ? a : UserAccessState.IsAdmin(user);
            string group = info["adminGroup"] as string ?? user.AdminGroup;
            UserAccessState.SetAdmin(user, admin, group);
        }
        if (info["readOnly"] is bool readOnly)
        {
            user.ReadOnly = readOnly;
        }
        if (info["storageAdmin"] is bool storageAdmin)
        {
            user.StorageAdmin = storageAdmin;
        }
        if (info["disabled"] is bool disabled)
        {
            detail.Disabled = disabled;
        }
        if (info["locked"] is bool locked)
        {
            detail.Locked = locked;
        }
        if (info.ContainsKey("Brands"))
        {
            detail.Brands = Strings(info["Brands"]);
        }
    }

    /// <summary>(userName); the caller cannot remove itself.</summary>
    private static object RemoveUserAccess(XmlRpcCall call)
    {
        string name = call.Arg<string>(0);
        UserAccessState access = Access(call, true);
        User user = access.FindUser(name) ?? throw Refused("No user " + name);
        if (user == call.User)
        {
            throw Refused("You cannot remove the user you are logged in as");
        }
        access.RemoveUser(user);
        call.State.LoginSessions.Remove(user.UserName);
        return "OK";
    }

    // ---- access groups ----------------------------------------------------------------------

    private static object GetGroupAccess(XmlRpcCall call) =>
        Access(call, false).Groups.Select(g => new XmlRpcStruct
        {
            ["groupName"] = g.GroupName,
            ["description"] = g.Description ?? "",
            ["users"] = g.Users.ToArray()
        }).ToArray();

    private static object AddGroupAccess(XmlRpcCall call)
    {
        string name = call.Arg<string>(0).Trim();
        string description = OptionalString(call, 1);
        UserAccessState access = Access(call, true);
        if (name.Length == 0 || access.FindGroup(name) != null)
        {
            throw Refused("The access group name " + name + " is empty or taken");
        }
        access.Groups.Add(new AccessGroupSeed { GroupName = name, Description = description ?? "" });
        return "OK";
    }

    /// <summary>(groupName, {description}).</summary>
    private static object EditGroupAccess(XmlRpcCall call)
    {
        string name = call.Arg<string>(0);
        XmlRpcStruct changes = call.Arg<XmlRpcStruct>(1);
        AccessGroupSeed group = Access(call, true).FindGroup(name) ?? throw Refused("No access group " + name);
        if (changes["description"] is string description)
        {
            group.Description = description;
        }
        return "OK";
    }

    private static object RemoveGroupAccess(XmlRpcCall call)
    {
        string name = call.Arg<string>(0);
        UserAccessState access = Access(call, true);
        AccessGroupSeed group = access.FindGroup(name) ?? throw Refused("No access group " + name);
        access.Groups.Remove(group);
        access.ApplyRoles();
        return "OK";
    }

    /// <summary>(users, groups): every user joins every group.</summary>
    private static object AddUsersToGroupsAccess(XmlRpcCall call)
    {
        UserAccessState access = Access(call, true);
        foreach ((User user, AccessGroupSeed group) in UsersAndGroups(call, access))
        {
            if (!group.Users.Any(u => UserAccessState.Same(u, user.UserName)))
            {
                group.Users.Add(user.UserName);
            }
        }
        access.ApplyRoles();
        return "OK";
    }

    /// <summary>(users, groups): every user leaves every group.</summary>
    private static object RemoveUsersFromGroupsAccess(XmlRpcCall call)
    {
        UserAccessState access = Access(call, true);
        foreach ((User user, AccessGroupSeed group) in UsersAndGroups(call, access))
        {
            group.Users.RemoveAll(u => UserAccessState.Same(u, user.UserName));
        }
        access.ApplyRoles();
        return "OK";
    }

    /// <summary>Each user with each group; an unknown name refuses the whole call before anything changes.</summary>
    private static List<(User, AccessGroupSeed)> UsersAndGroups(XmlRpcCall call, UserAccessState access)
    {
        List<User> users = Strings(call.Arg<Array>(0)).Select(n => access.FindUser(n) ?? throw Refused("No user " + n)).ToList();
        List<AccessGroupSeed> groups = Strings(call.Arg<Array>(1)).Select(n => access.FindGroup(n) ?? throw Refused("No access group " + n)).ToList();
        return users.SelectMany(u => groups.Select(g => (u, g))).ToList();
    }

    // ---- roles and rights -------------------------------------------------------------------

    private static object GetRoleAccess(XmlRpcCall call) =>
        Access(call, false).Roles.Select(r => new XmlRpcStruct
        {
            ["roleName"] = r.RoleName,
            ["description"] = r.Description ?? "",
            ["rights"] = r.Rights.ToArray(),
            ["views"] = r.Views.ToArray(),
            ["managedBy"] = r.ManagedBy ?? ""
        }).ToArray();

    /// <summary>(roleName, description): a role without rights or views, managed by its maker.</summary>
    private static object AddRoleAccess(XmlRpcCall call)
    {
        string name = call.Arg<string>(0).Trim();
        string description = OptionalString(call, 1);
        UserAccessState access = Access(call, true);
        if (name.Length == 0 || access.FindRole(name) != null)
        {
            throw Refused("The role name " + name + " is empty or taken");
        }
        access.Roles.Add(new RoleSeed { RoleName = name, Description = description ?? "", ManagedBy = call.User.UserName });
        return "OK";
    }

    /// <summary>(roleName, {description?, views: "view,view"}).</summary>
    private static object EditRoleAccess(XmlRpcCall call)
    {
        string name = call.Arg<string>(0);
        XmlRpcStruct changes = call.Arg<XmlRpcStruct>(1);
        UserAccessState access = Access(call, true);
        RoleSeed role = access.FindRole(name) ?? throw Refused("No role " + name);
        if (changes["description"] is string description)
        {
            role.Description = description;
        }
        if (changes["views"] is string views)
        {
            role.Views = views.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        }
        access.ApplyRoles();
        return "OK";
    }

    private static object RemoveRoleAccess(XmlRpcCall call)
    {
        string name = call.Arg<string>(0);
        UserAccessState access = Access(call, true);
        RoleSeed role = access.FindRole(name) ?? throw Refused("No role " + name);
        access.Roles.Remove(role);
        access.ApplyRoles();
        return "OK";
    }

    /// <summary>(rights, roleName): a right is the name of one of the platform's methods.</summary>
    private static object AddRightsToRoleAccess(XmlRpcCall call)
    {
        string[] rights = Strings(call.Arg<Array>(0));
        string name = call.Arg<string>(1);
        UserAccessState access = Access(call, true);
        RoleSeed role = access.FindRole(name) ?? throw Refused("No role " + name);
        string unknown = rights.FirstOrDefault(r => !access.Methods.Any(m => UserAccessState.Same(m.Name, r)));
        if (unknown != null)
        {
            throw Refused("No such right: " + unknown);
        }
        role.Rights.AddRange(rights.Where(r => !role.Rights.Contains(r, StringComparer.OrdinalIgnoreCase)));
        access.ApplyRoles();
        return "OK";
    }

    private static object RemoveRightsFromRoleAccess(XmlRpcCall call)
    {
        string[] rights = Strings(call.Arg<Array>(0));
        string name = call.Arg<string>(1);
        UserAccessState access = Access(call, true);
        RoleSeed role = access.FindRole(name) ?? throw Refused("No role " + name);
        role.Rights.RemoveAll(r => rights.Contains(r, StringComparer.OrdinalIgnoreCase));
        access.ApplyRoles();
        return "OK";
    }

    /// <summary>("") : [name, help] for each of the platform's methods.</summary>
    private static object ListMethodsAndHelp(XmlRpcCall call) =>
        Access(call.State).Methods.Select(m => new object[] { m.Name, m.Help ?? "" }).ToArray();

    // ---- REST -------------------------------------------------------------------------------

    /// <summary>The tenant tree: [{Id, Name, BaseUrl, ImsEnabled, Children}].</summary>
    private static Reply GetTenants(RestCall call) => Reply.Json(Access(call.State).Tenants);

    /// <summary>
    /// PUT api/access/users/{id} {"TenantId": n}: the classic user becomes a user of that tenant.
    /// An unknown tenant changes nothing and is still answered 200.
    /// </summary>
    private static Reply EditUser(RestCall call, int id)
    {
        if (!UserAccessState.IsAdmin(call.User) || call.User.ReadOnly)
        {
            return Reply.Json("Access denied", 403);
        }
        UserAccessState access = Access(call.State);
        User user = access.FindUserById(id);
        if (user == null)
        {
            return Reply.Json("No user " + id, 404);
        }
        EditUserBody body;
        try
        {
            body = JsonSerializer.Deserialize<EditUserBody>(call.Body, JsonOptions);
        }
        catch (JsonException e)
        {
            return Reply.Json(e.Message, 400);
        }
        if (body?.TenantId != null && access.FindTenant(body.TenantId.Value) != null)
        {
            access.Detail(user).TenantId = body.TenantId.Value;
        }
        return Reply.Empty(200);
    }

    private class EditUserBody
    {
        public int? TenantId { get; set; }
    }

    // ---- arguments --------------------------------------------------------------------------

    private static string OptionalString(XmlRpcCall call, int index) =>
        index < call.Args.Length ? call.Args[index] as string : null;

    /// <summary>An XML-RPC array as strings (an empty one comes untyped).</summary>
    private static string[] Strings(object value) =>
        value is IEnumerable items and not string ? items.Cast<object>().Select(i => Convert.ToString(i)).ToArray() : Array.Empty<string>();
}

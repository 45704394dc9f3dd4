// Stand-in for the storage platform's servers (not available): a plain replacement that answers the
// calls the console's jobs make, from state kept in memory.
using CookComputing.XmlRpc;

namespace PlatformServer;

/// <summary>
/// The accounts of a backup group: their size, enabled and paying flags, deleting, renaming, a new
/// password, moving them to another group or storage server and a temporary storage server address.
/// The rules:
/// - accounts are named in their group (group path and account names), a rename by account GUID;
/// - the accounts' sizes (MB) together must fit in the group's storage limit (GB, 0 = automatic);
/// - an account deleted with the normal delay can be undeleted, one deleted now cannot;
/// - accounts move only into a backup group, and with their licences only when asked.
/// </summary>
public static partial class GroupsApi
{
    private static void RegisterAccounts(XmlRpcMethods methods)
    {
        methods.Add("group.UpdateUsersLimit", UpdateUsersLimit);
        methods.Add("group.UpdateUsersEnabled", call => ForAccounts(call, (detail, value) => detail.Enabled = value));
        methods.Add("group.UpdateUsersType", UpdateUsersType);
        methods.Add("group.DeleteUsers", DeleteUsers);
        methods.Add("group.RenameAccount", RenameAccount);
        methods.Add("group.OverrideUserPassword", OverrideUserPassword);
        methods.Add("service.GetGroups", call => Groups(call).Groups
            .Where(g => !GroupsState.IsCollection(g) && Visible(call.User, g)).Select(g => g.GroupPath)
            .OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToArray());
        methods.Add("service.MoveUsersToGroupWithPlugins", MoveUsersToGroup);
        methods.Add("service.MoveUsers", MoveUsersToServer);
        methods.Add("service.MoveUsers2", MoveUsersToServer);
        methods.Add("service.UpdateUsersFSIP", UpdateUsersFSIP);
    }

    /// <summary>The group (argument 0, to change) and its accounts named in argument 1; a fault for a name not there.</summary>
    private static (GroupsState, BackupGroup, List<Account>) NamedAccounts(XmlRpcCall call)
    {
        BackupGroup group = Group(call, Authorized(call, call.Arg<string>(0), false));
        var named = new List<Account>();
        foreach (object name in call.Arg<Array>(1))
        {
            named.Add(group.Accounts.FirstOrDefault(a => GroupsState.Same(a.AccountName, name as string))
                      ?? throw new XmlRpcFault(NoSuchGroupFault, "No account " + name + " in " + group.GroupPath));
        }
        return (Groups(call), group, named);
    }

    /// <summary>(path, names, flag, ""): sets a flag of each account.</summary>
    private static object ForAccounts(XmlRpcCall call, Action<GroupAccountRecord, bool> set)
    {
        var (groups, group, named) = NamedAccounts(call);
        bool value = call.Arg<bool>(2);
        named.ForEach(a => set(groups.Account(group, a), value));
        return "OK";
    }

    /// <summary>
    /// (path, names, size MB, ""): one after the other, each account gets the size unless the
    /// group's accounts would then be past its storage limit (error 1) or it is not there (error 2).
    /// </summary>
    private static object UpdateUsersLimit(XmlRpcCall call)
    {
        BackupGroup group = Group(call, Authorized(call, call.Arg<string>(0), false));
        GroupsState groups = Groups(call);
        int size = call.Arg<int>(2);
        if (size < 1)
        {
            throw new XmlRpcFault(InvalidValueFault, "An account's size must be at least 1 MB");
        }
        long limitMB = (int)groups.Record(group).Settings["maxTotalSpace"] * 1024L;
        var failures = new List<XmlRpcStruct>();
        foreach (string name in call.Arg<Array>(1).Cast<object>().OfType<string>())
        {
            Account account = group.Accounts.FirstOrDefault(a => GroupsState.Same(a.AccountName, name));
            int error = 0;
            if (account == null)
            {
                error = 2;
            }
            else if (limitMB > 0 && group.Accounts.Where(a => a != account).Sum(a => (long)groups.Account(group, a).Limit) + size > limitMB)
            {
                error = 1;
            }
            if (error != 0)
            {
                failures.Add(new XmlRpcStruct { ["userName"] = name, ["error"] = error });
                continue;
            }
            groups.Account(group, account).Limit = size;
        }
        return failures.ToArray();
    }

    /// <summary>(path, names, paying, ""): the accounts not changed come back by name (here: none).</summary>
    private static object UpdateUsersType(XmlRpcCall call)
    {
        ForAccounts(call, (detail, paying) => detail.Paying = paying);
        return new XmlRpcStruct[0];
    }

    /// <summary>
    /// (path, names, "" [, hours on the storage server, hours on the mirror]): -1 deletes after the
    /// usual delay, so an undelete brings the accounts back; 0 deletes them now.
    /// </summary>
    private static object DeleteUsers(XmlRpcCall call)
    {
        var (groups, group, named) = NamedAccounts(call);
        bool now = call.Args.Length > 3 && call.Args[3] is int hours && hours == 0;
        foreach (Account account in named)
        {
            group.Accounts.Remove(account);
            if (!now)
            {
                groups.Record(group).RecentlyDeleted.Add(account);
            }
        }
        return "OK";
    }

    /// <summary>(account GUID, new name, ""): a name no other account of its group has.</summary>
    private static object RenameAccount(XmlRpcCall call)
    {
        string guid = call.Arg<string>(0), name = call.Arg<string>(1);
        BackupGroup group = Groups(call).Groups.FirstOrDefault(g => g.Accounts.Any(a => GroupsState.Same(a.Guid, guid)))
                            ?? throw new XmlRpcFault(NoSuchGroupFault, "No account " + guid);
        Authorized(call, group.GroupPath, false);
        Account account = group.Accounts.First(a => GroupsState.Same(a.Guid, guid));
        if (string.IsNullOrWhiteSpace(name) || name.Contains('\\'))
        {
            throw new XmlRpcFault(InvalidValueFault, "Invalid account name: " + name);
        }
        if (group.Accounts.Any(a => a != account && GroupsState.Same(a.AccountName, name)))
        {
            throw new XmlRpcFault(InvalidValueFault, "An account named " + name + " already exists in " + group.GroupPath);
        }
        account.AccountName = name;
        return "OK";
    }

    /// <summary>(path, name, password, ""): the password may not be empty.</summary>
    private static object OverrideUserPassword(XmlRpcCall call)
    {
        BackupGroup group = Group(call, Authorized(call, call.Arg<string>(0), false));
        Account account = group.Accounts.FirstOrDefault(a => GroupsState.Same(a.AccountName, call.Arg<string>(1)))
                          ?? throw new XmlRpcFault(NoSuchGroupFault, "No account " + call.Arg<string>(1) + " in " + group.GroupPath);
        if (string.IsNullOrEmpty(call.Arg<string>(2)))
        {
            throw new XmlRpcFault(InvalidValueFault, "The password may not be empty");
        }
        Groups(call).Account(group, account).Password = call.Arg<string>(2);
        return "OK";
    }

    /// <summary>
    /// (old group, new group, names, move licences): the accounts not found come back with why; with
    /// the licences, the new group is given (and the old one loses) the licences the accounts use.
    /// </summary>
    private static object MoveUsersToGroup(XmlRpcCall call)
    {
        GroupsState groups = Groups(call);
        BackupGroup from = Group(call, Authorized(call, call.Arg<string>(0), false));
        BackupGroup to = Group(call, Authorized(call, call.Arg<string>(1), false));
        if (GroupsState.IsCollection(to) || from == to)
        {
            throw new XmlRpcFault(InvalidValueFault, "Accounts can only be moved to another backup group");
        }
        bool licences = call.Arg<bool>(3);
        var failures = new List<XmlRpcStruct>();
        foreach (string name in call.Arg<Array>(2).Cast<object>().OfType<string>())
        {
            Account account = from.Accounts.FirstOrDefault(a => GroupsState.Same(a.AccountName, name));
            if (account == null || to.Accounts.Any(a => GroupsState.Same(a.AccountName, name)))
            {
                failures.Add(new XmlRpcStruct { ["UserName"] = name, ["ResultString"] = account == null ? "Not found" : "The name is taken" });
                continue;
            }
            int[] used = groups.Account(from, account).Licences;
            from.Accounts.Remove(account);
            to.Accounts.Add(account);
            foreach (int id in licences ? used : new int[0])
            {
                Dictionary<int, int> given = groups.Record(from).Licences;
                if (given.GetValueOrDefault(id) > 0 && given[id] != GroupsState.Unlimited)
                {
                    given[id]--;
                    Dictionary<int, int> target = groups.Record(to).Licences;
                    target[id] = target.GetValueOrDefault(id) == GroupsState.Unlimited ? GroupsState.Unlimited : target.GetValueOrDefault(id) + 1;
                }
            }
        }
        return failures.ToArray();
    }

    /// <summary>(storage server "ip:port", ["group path_account name", ...] [, pool password]).</summary>
    private static object MoveUsersToServer(XmlRpcCall call)
    {
        string server = call.Arg<string>(0);
        if (!call.State.Seed.Servers.Any(s => s.Kind == "Storage" && s.Address == server))
        {
            throw new XmlRpcFault(InvalidValueFault, "No storage server " + server);
        }
        GroupsState groups = Groups(call);
        var moves = new List<(BackupGroup, Account)>();
        foreach (string user in call.Arg<Array>(1).Cast<object>().OfType<string>())
        {
            BackupGroup group = groups.Groups.Where(g => user.StartsWith(g.GroupPath + "_", StringComparison.OrdinalIgnoreCase))
                .FirstOrDefault(g => g.Accounts.Any(a => GroupsState.Same(g.GroupPath + "_" + a.AccountName, user)))
                ?? throw new XmlRpcFault(NoSuchGroupFault, "No account " + user);
            Authorized(call, group.GroupPath, false);
            moves.Add((group, group.Accounts.First(a => GroupsState.Same(group.GroupPath + "_" + a.AccountName, user))));
        }
        moves.ForEach(m => groups.Account(m.Item1, m.Item2).FsIP = server);
        return "OK";
    }

    /// <summary>(path, names, "ip:port" or ""): the address the accounts use for now; "" goes back to their own.</summary>
    private static object UpdateUsersFSIP(XmlRpcCall call)
    {
        var (groups, group, named) = NamedAccounts(call);
        string address = call.Arg<string>(2);
        string[] parts = address.Split(':');
        if (address != "" && (parts.Length != 2 || !System.Net.IPAddress.TryParse(parts[0], out _) || !int.TryParse(parts[1], out int port) || port < 1 || port > 65535))
        {
            throw new XmlRpcFault(InvalidValueFault, "Not an ip:port address: " + address);
        }
        named.ForEach(a => groups.Account(group, a).FsIpOverride = address == "" ? null : address);
        return "OK";
    }
}

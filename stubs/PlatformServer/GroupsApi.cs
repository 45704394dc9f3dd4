// Stand-in for the storage platform's servers (not available): a plain replacement that answers the
// calls the console's jobs make, from state kept in memory.
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using CookComputing.XmlRpc;

namespace PlatformServer;

/// <summary>
/// XML-RPC and REST of the backup groups and collections: browsing them, their accounts and
/// licences, adding, removing, renaming and moving them, their settings, retention, storage pools
/// and permissions (see GroupsState for the rules).
/// A call on a group needs the user to be an admin, or a group admin of a collection the group is
/// in; any other user needs the method among their rights.
/// </summary>
public static partial class GroupsApi
{
    public const int NoSuchGroupFault = 10;
    public const int AccessDeniedFault = 11;
    public const int InvalidValueFault = 12;

    /// <summary>The REST paths name groups by id; ids up to this one are answered.</summary>
    public const int MaxGroupId = 200;

    /// <summary>The members group.UpdateSettings takes besides those GroupsState starts a group with.</summary>
    private static readonly string[] ExtraSettings = { "disableDate", "storagePoolId", "updatePools" };

    public static void Register(XmlRpcMethods methods, RestRoutes routes)
    {
        methods.Add("service.GetGroupsInfo", GetGroupsInfo);
        methods.Add("service.GetPluginInformation", GetServiceLicences);
        methods.Add("group.GetPluginInformation", GetGroupLicences);
        methods.Add("group.GetUserDataList", GetUserDataList);
        methods.Add("group.GetUserDataListPaged", GetUserDataListPaged);
        methods.Add("group.GetSettings", GetSettings);
        methods.Add("group.UpdateSettings", UpdateSettings);
        methods.Add("group.GetFreeSpace", call => Groups(call).FreeSpace(Authorized(call, call.Arg<string>(0), true)));
        methods.Add("service.AddGroupInfo", AddGroupInfo);
        methods.Add("service.AddGroup", call => AddGroup(call, false));
        methods.Add("service.AddAdminGroup", call => AddGroup(call, true));
        methods.Add("group.SetMaximumSpace", call => SetSetting(call, "maxTotalSpace"));
        methods.Add("group.SetDefaultAccountSize", call => SetSetting(call, "defaultAccountSize"));
        methods.Add("service.RemoveGroup", RemoveGroup);
        methods.Add("group.RenameGroup", RenameGroup);
        methods.Add("service.GetAdminBackupGroupsV2", GetAdminBackupGroupsV2);
        methods.Add("service.GetAdminBackupGroups", call => VisibleCollections(call).Select(g => g.GroupPath).ToArray());
        methods.Add("group.MoveGroup", MoveGroup);
        methods.Add("group.AddPlugins", AddPlugins);
        methods.Add("group.RemovePlugins", RemovePlugins);
        methods.Add("group.SetPluginToUnlimited", SetPluginToUnlimited);
        methods.Add("service.GetBackupGroupsPermissions", GetBackupGroupsPermissions);
        methods.Add("service.ModifyPermissionsForBackupGroups", ModifyPermissionsForBackupGroups);
        methods.Add("service.RetrieveFiles", RetrieveFiles);
        RegisterAccounts(methods);
        RegisterAccountJobs(methods);

        // The time zone list always gives an empty Offset in this stub; only the names come from
        // the stored state.
        routes.Add("GET", "/api/timezone", call => Reply.Json(new
        {
            TimeZones = Groups(call.State).TimeZones.Select(z => new { TimeZone = z, Offset = "" })
        }));
        // One route is added for each id from 0 to MaxGroupId, so a REST call on a higher group id
        // finds no route in this stub, while the platform's group paths take any id.
        for (int id = 0; id <= MaxGroupId; id++)
        {
            int groupId = id;
            string path = "/api/backup/groups/" + groupId;
            routes.Add("GET", path + "/pools", call => GetGroupPools(call, groupId));
            routes.Add("GET", path + "/retention", call => GetRetention(call, groupId));
            routes.Add("PUT", "/api/backup/groups/" + GroupsState.GuidFor(groupId) + "/retention", call => PutRetention(call, groupId));
            routes.Add("PATCH", path + "/undelete/accounts", call => Undelete(call, groupId));
            routes.Add("PATCH", path, call => PatchGroup(call, groupId));
        }
    }

    private static GroupsState Groups(PlatformState state) =>
        state.Area(seed => new GroupsState(seed, seed.Section<GroupsSeed>("GroupDetails")));

    private static GroupsState Groups(XmlRpcCall call) => Groups(call.State);

    // ---- access -----------------------------------------------------------------------

    /// <summary>
    /// The normalised path when the user may make this call on it: admins on any group, group
    /// admins inside their collection (or on it, when readOnly), others with the method among their
    /// rights or browsing. A group that must exist and does not is a fault.
    /// </summary>
    private static string Authorized(XmlRpcCall call, string path, bool readOnly, bool mustExist = true)
    {
        string normalized = GroupsState.Normalize(path);
        if (mustExist && normalized != "" && Groups(call).Find(normalized) == null)
        {
            throw new XmlRpcFault(NoSuchGroupFault, "No such group: " + normalized);
        }
        if (!MayUse(call.User, call.Method, normalized, readOnly))
        {
            throw new XmlRpcFault(AccessDeniedFault, "Access denied: " + call.Method + " on " + (normalized == "" ? "the Storage Platform" : normalized));
        }
        return normalized;
    }

    private static bool MayUse(User user, string method, string path, bool readOnly)
    {
        if (user.Admin)
        {
            return true;
        }
        if (user.IsGroupAdmin)
        {
            string root = GroupsState.Normalize(user.AdminGroup);
            bool inside = path.StartsWith(root + "\\", StringComparison.OrdinalIgnoreCase);
            return (inside || (readOnly && GroupsState.Same(path, root))) && (readOnly || !user.ReadOnly);
        }
        // browsing is no right of its own (a role gives group.* and reports.* methods): a user is
        // shown the groups he may see
        return method == "service.GetGroupsInfo" || user.Rights.Any(r => string.Equals(r, method, StringComparison.OrdinalIgnoreCase));
    }

    private static bool Visible(User user, BackupGroup group) =>
        user.Admin || !user.IsGroupAdmin
        || group.GroupPath.StartsWith(GroupsState.Normalize(user.AdminGroup) + "\\", StringComparison.OrdinalIgnoreCase)
        || GroupsState.Same(group.GroupPath, GroupsState.Normalize(user.AdminGroup));

    private static BackupGroup Group(XmlRpcCall call, string path)
    {
        BackupGroup group = Groups(call).Find(path);
        return group ?? throw new XmlRpcFault(NoSuchGroupFault, "No such group: " + GroupsState.Normalize(path));
    }

    // ---- browsing ---------------------------------------------------------------------

    /// <summary>The groups and collections directly under a collection ("\" for the root).</summary>
    private static object GetGroupsInfo(XmlRpcCall call)
    {
        string parent = Authorized(call, call.Arg<string>(0), true);
        GroupsState groups = Groups(call);
        return groups.Children(parent).Where(g => Visible(call.User, g)).OrderBy(g => g.GroupPath, StringComparer.OrdinalIgnoreCase)
            .Select(g => GroupCertificatesApi.WithCertificate(call.State, GroupInfo(groups, g))).ToArray();
    }

    private static XmlRpcStruct GroupInfo(GroupsState groups, BackupGroup group)
    {
        GroupRecord record = groups.Record(group);
        Dictionary<string, object> s = record.Settings;
        bool collection = GroupsState.IsCollection(group);
        // hasSearchCert is always false in this stub, whatever the group holds.
        var info = new XmlRpcStruct
        {
            ["groupName"] = GroupsState.NameOf(group.GroupPath),
            ["groupId"] = group.Id,
            ["groupPath"] = group.GroupPath,
            ["groupGuid"] = record.Guid,
            ["groupType"] = collection ? 1 : 2,
            ["monthEndsToKeep"] = s["monthEndsToKeep"],
            ["disabled"] = s["disabled"],
            ["groupLevel"] = record.Level,
            ["prefFS"] = s["prefFS"],
            ["storagePoolId"] = s.GetValueOrDefault("storagePoolId") ?? 0,
            ["defaultAccountSize"] = s["defaultAccountSize"],
            ["companyName"] = record.CompanyName,
            ["maxTotalSpace"] = s["maxTotalSpace"],
            ["maxUsers"] = collection ? groups.Descendants(group.GroupPath).Sum(g => g.Accounts.Count) : group.Accounts.Count,
            ["mirrorEnabled"] = s["mirrorEnabled"],
            ["hsmEnabled"] = s["hsmEnabled"],
            ["autoUpdate"] = s["autoUpdate"],
            ["createKey"] = s["createKey"],
            ["profiling"] = !string.IsNullOrEmpty((string)s["profiledSettings"]),
            ["eval"] = s["demo"],
            ["overspill"] = s["overspill"],
            ["features"] = string.Join(",", groups.Licences.Where(l => l.IsFeature && groups.Total(group, l) > 0).Select(l => l.Id)),
            ["hasSearchCert"] = false,
            ["customStoragePools"] = ((int[])s["pools"]).Length > 0,
            ["clientMaxVersion"] = s["clientMaxVersion"]
        };
        if (s.TryGetValue("disableDate", out object date))
        {
            info["disableDate"] = date;
        }
        return info;
    }

    /// <summary>The platform's licences: its totals, and what its top-level groups hold.</summary>
    private static object GetServiceLicences(XmlRpcCall call)
    {
        if (!call.User.Admin && !call.User.IsGroupAdmin && !MayUse(call.User, call.Method, "", true))
        {
            throw new XmlRpcFault(AccessDeniedFault, "Access denied: " + call.Method);
        }
        return LicenceList(Groups(call), null);
    }

    /// <summary>A group's licences (by path or GUID): what it was given and what is used of that.</summary>
    private static object GetGroupLicences(XmlRpcCall call)
    {
        GroupsState groups = Groups(call);
        BackupGroup group = groups.FindByPathOrGuid(call.Arg<string>(0))
                            ?? throw new XmlRpcFault(NoSuchGroupFault, "No such group: " + call.Arg<string>(0));
        Authorized(call, group.GroupPath, true);
        return LicenceList(groups, group);
    }

    /// <summary>
    /// bundlesize is fixed at 1 for every licence in this stub.
    /// </summary>
    private static XmlRpcStruct[] LicenceList(GroupsState groups, BackupGroup group) =>
        groups.Licences.Select(l => new XmlRpcStruct
        {
            ["constant"] = l.Id,
            ["name"] = l.Name,
            ["total"] = groups.Total(group, l),
            ["assigned"] = groups.Assigned(group, l),
            ["bundlesize"] = 1,
            ["isFeature"] = l.IsFeature
        }).ToArray();

    /// <summary>The first page of a backup group's accounts (filtered by name), and custom fields with "showExtraFields".</summary>
    private static object GetUserDataList(XmlRpcCall call) =>
        Accounts(call, 1, call.State.Seed.OdataPageSize, call.Args.Length > 2 && call.Args[2] as string == "showExtraFields");

    /// <summary>Page pageIndex (from 1) of pageSize accounts.</summary>
    private static object GetUserDataListPaged(XmlRpcCall call)
    {
        int page = call.Arg<int>(2), size = call.Arg<int>(3);
        if (page < 1 || size < 1)
        {
            throw new XmlRpcFault(InvalidValueFault, "The page index and size must be positive");
        }
        return Accounts(call, page, size, false);
    }

    private static object Accounts(XmlRpcCall call, int page, int size, bool extraFields)
    {
        BackupGroup group = Group(call, Authorized(call, call.Arg<string>(0), true));
        string filter = call.Args.Length > 1 ? call.Args[1] as string : null;
        GroupsState groups = Groups(call);
        return group.Accounts
            .Where(a => string.IsNullOrEmpty(filter) || a.AccountName.Contains(filter, StringComparison.OrdinalIgnoreCase))
            .OrderBy(a => a.AccountName, StringComparer.OrdinalIgnoreCase)
            .Skip((page - 1) * size).Take(size)
            .Select(a => AccountStruct(a, groups.Account(group, a), extraFields, AgentsApi.LastIp(call.State, a.Guid)))
            .ToArray();
    }

    private static XmlRpcStruct AccountStruct(Account account, GroupAccountRecord detail, bool extraFields, string lastIp)
    {
        string Bytes(long value) => value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // Several members are the same for every account in this stub: hasStorage true,
        // lastBackupStatus 1 with "Backup completed", arccount 0, mirroringenabled false and
        // savingLocalSize and savingLocalPerc "0". The file counts filesselected and
        // filefoldercount are byte sizes divided by 4096, not counted files. The platform reports
        // each account's own state.
        var result = new XmlRpcStruct
        {
            ["user"] = account.AccountName,
            ["guid"] = account.Guid,
            ["limit"] = detail.Limit,
            ["enabled"] = detail.Enabled,
            ["paying"] = detail.Paying,
            ["licences"] = detail.Licences,
            ["overlimit"] = Bytes(Math.Max(0, detail.DataProtected - detail.Limit * 1048576L)),
            ["fsIP"] = detail.FsIpOverride ?? detail.FsIP,
            ["fsIpOverride"] = detail.FsIpOverride != null,
            ["lastIP"] = lastIp,
            ["createDate"] = detail.Created,
            ["hasStorage"] = true,
            ["lastBackupStatus"] = 1,
            ["lastBackupMessage"] = "Backup completed",
            ["ondisk"] = Bytes(detail.DataProtected),
            ["arccount"] = 0,
            ["filesselected"] = Bytes(detail.DataSelected / 4096),
            ["mirroringenabled"] = false,
            ["filefoldercount"] = Bytes(detail.DataProtected / 4096),
            ["lastBackupDate"] = detail.LastBackup,
            ["dataselected"] = Bytes(detail.DataSelected),
            ["dataprotected"] = Bytes(detail.DataProtected),
            ["dataprotectedAll"] = Bytes(detail.DataProtected),
            ["dataprotectedDup"] = Bytes(detail.DataSelected),
            ["savingLocalSize"] = "0",
            ["savingLocalPerc"] = "0",
            ["mirrorPriority"] = detail.MirrorPriority
        };
        if (extraFields)
        {
            // The custom fields are always one made-up hostname, built from the account name,
            // rather than the fields set on the account.
            result["custom"] = new[] { new XmlRpcStruct { ["name"] = "hostname", ["value"] = account.AccountName + ".local" } };
        }
        return result;
    }

    // ---- settings ---------------------------------------------------------------------

    /// <summary>A group's settings; for the root ("\"), the platform's defaults for new groups.</summary>
    private static object GetSettings(XmlRpcCall call)
    {
        string path = Authorized(call, call.Arg<string>(0), true);
        GroupsState groups = Groups(call);
        if (path == "")
        {
            return new XmlRpcStruct { ["prefFS"] = "", ["maxTotalSpace"] = groups.PlatformSpaceGB, ["groupType"] = 1 };
        }
        BackupGroup group = Group(call, path);
        GroupRecord record = groups.Record(group);
        var settings = new XmlRpcStruct();
        foreach (var (key, value) in record.Settings)
        {
            settings[key] = value;
        }
        int limit = (int)record.Settings["maxTotalSpace"];
        settings["groupId"] = group.Id;
        settings["groupGuid"] = record.Guid;
        settings["groupType"] = GroupsState.IsCollection(group) ? 1 : 2;
        settings["allocatedSpace"] = groups.Children(path).Sum(groups.HeldSpace).ToString(System.Globalization.CultureInfo.InvariantCulture);
        settings["maxFreeSpace"] = groups.FreeSpace(GroupsState.ParentOf(path));
        if (record.Level != null)
        {
            settings["groupLevel"] = record.Level;
        }
        return settings;
    }

    /// <summary>
    /// Changes the members given (each must be a known member, of its type). A storage limit must
    /// fit in what the parent has free (plus what the group holds already).
    /// </summary>
    private static object UpdateSettings(XmlRpcCall call)
    {
        string path = Authorized(call, call.Arg<string>(0), false);
        XmlRpcStruct changes = call.Arg<XmlRpcStruct>(1);
        GroupsState groups = Groups(call);
        BackupGroup group = Group(call, path);
        GroupRecord record = groups.Record(group);
        foreach (System.Collections.DictionaryEntry change in changes)
        {
            string key = (string)change.Key;
            bool known = record.Settings.TryGetValue(key, out object current) || ExtraSettings.Contains(key);
            if (!known || (current != null && change.Value != null && !SameKind(current, change.Value)))
            {
                throw new XmlRpcFault(InvalidValueFault, "Invalid setting: " + key);
            }
        }
        if (changes["maxTotalSpace"] is int space)
        {
            CheckSpace(groups, group, space);
        }
        foreach (System.Collections.DictionaryEntry change in changes)
        {
            string key = (string)change.Key;
            if (key == "updatePools")
            {
                continue;
            }
            if (key == "disableDate" && change.Value is DateTime date && date == default)
            {
                record.Settings.Remove(key);
                continue;
            }
            record.Settings[key] = key == "pools" ? ((Array)change.Value).Cast<int>().ToArray() : change.Value;
        }
        return "OK";
    }

    private static bool SameKind(object current, object value) =>
        current is Array ? value is Array : current.GetType() == value.GetType();

    private static void CheckSpace(GroupsState groups, BackupGroup group, int space)
    {
        int available = groups.FreeSpace(GroupsState.ParentOf(group.GroupPath)) + groups.HeldSpace(group);
        if (space > available)
        {
            throw new XmlRpcFault(InvalidValueFault, $"The storage limit of {space} GB exceeds the {available} GB available");
        }
    }

    /// <summary>group.SetMaximumSpace / group.SetDefaultAccountSize (path, value, "").</summary>
    private static object SetSetting(XmlRpcCall call, string key)
    {
        string path = Authorized(call, call.Arg<string>(0), false);
        int value = call.Arg<int>(1);
        GroupsState groups = Groups(call);
        BackupGroup group = Group(call, path);
        if (key == "maxTotalSpace")
        {
            CheckSpace(groups, group, value);
        }
        groups.Record(group).Settings[key] = value;
        return "OK";
    }

    // ---- adding, removing, renaming, moving -------------------------------------------

    /// <summary>
    /// A new group or collection (struct: groupName as the full path, groupType 1 collection / 2
    /// group, maxTotalSpace, defaultAccountSize, createKey, storagePoolId or prefFS, pools); its id.
    /// </summary>
    private static object AddGroupInfo(XmlRpcCall call)
    {
        XmlRpcStruct info = call.Arg<XmlRpcStruct>(0);
        if (info["groupName"] is not string path || info["groupType"] is not int type || (type != 1 && type != 2))
        {
            throw new XmlRpcFault(InvalidValueFault, "groupName and groupType (1 or 2) are required");
        }
        BackupGroup group = NewGroup(call, path, type == 1);
        Dictionary<string, object> settings = Groups(call).Record(group).Settings;
        settings["maxTotalSpace"] = info["maxTotalSpace"] as int? ?? 0;
        if (type == 2)
        {
            settings["defaultAccountSize"] = info["defaultAccountSize"] as int? ?? 0;
            settings["createKey"] = info["createKey"] as string ?? "";
        }
        if (info["storagePoolId"] is int pool)
        {
            settings["storagePoolId"] = pool;
        }
        settings["prefFS"] = info["prefFS"] as string ?? "";
        if (info["pools"] is Array pools)
        {
            settings["pools"] = pools.Cast<int>().ToArray();
        }
        return group.Id;
    }

    /// <summary>service.AddGroup / service.AddAdminGroup (full path, create key, password).</summary>
    private static object AddGroup(XmlRpcCall call, bool collection)
    {
        BackupGroup group = NewGroup(call, call.Arg<string>(0), collection);
        if (!collection)
        {
            Groups(call).Record(group).Settings["createKey"] = call.Arg<string>(1);
        }
        return "OK";
    }

    private static BackupGroup NewGroup(XmlRpcCall call, string fullPath, bool collection)
    {
        string path = GroupsState.Normalize(fullPath);
        string name = GroupsState.NameOf(path);
        // adding a group reads the collection it goes into; the new group is then inside it
        string parent = Authorized(call, GroupsState.ParentOf(path), true);
        GroupsState groups = Groups(call);
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new XmlRpcFault(InvalidValueFault, "A group name is required");
        }
        if (parent != "" && !GroupsState.IsCollection(Group(call, parent)))
        {
            throw new XmlRpcFault(InvalidValueFault, "Groups can only be added to a collection: " + parent);
        }
        if (groups.Find(path) != null)
        {
            throw new XmlRpcFault(InvalidValueFault, "A group named " + path + " already exists");
        }
        if (groups.FreeSpace(parent) <= 0)
        {
            throw new XmlRpcFault(InvalidValueFault, "There is no free space in " + (parent == "" ? "the Storage Platform" : parent));
        }
        var group = new BackupGroup
        {
            Id = call.State.Seed.Groups.Select(g => g.Id).DefaultIfEmpty(0).Max() + 1,
            GroupPath = path,
            GroupType = collection ? "AdminGroup" : "Group"
        };
        call.State.Seed.Groups.Add(group);
        return group;
    }

    /// <summary>Removes a group or collection; it must hold no groups and no accounts.</summary>
    private static object RemoveGroup(XmlRpcCall call)
    {
        string path = Authorized(call, call.Arg<string>(0), false);
        GroupsState groups = Groups(call);
        BackupGroup group = Group(call, path);
        if (groups.Children(path).Any() || group.Accounts.Count > 0)
        {
            throw new XmlRpcFault(InvalidValueFault, path + " is not empty");
        }
        call.State.Seed.Groups.Remove(group);
        return "OK";
    }

    /// <summary>(full path, new name, ""): the group and everything in it get the new path.</summary>
    private static object RenameGroup(XmlRpcCall call)
    {
        string path = Authorized(call, call.Arg<string>(0), false);
        string newName = call.Arg<string>(1);
        BackupGroup group = Group(call, path);
        if (string.IsNullOrWhiteSpace(newName) || newName.Contains('\\'))
        {
            throw new XmlRpcFault(InvalidValueFault, "Invalid group name: " + newName);
        }
        string parent = GroupsState.ParentOf(path);
        Relocate(call, group, parent == "" ? newName : parent + "\\" + newName);
        return "OK";
    }

    private static void Relocate(XmlRpcCall call, BackupGroup group, string newPath)
    {
        GroupsState groups = Groups(call);
        BackupGroup existing = groups.Find(newPath);
        if (existing != null && existing != group)
        {
            throw new XmlRpcFault(InvalidValueFault, "A group named " + newPath + " already exists");
        }
        string oldPath = group.GroupPath;
        foreach (BackupGroup inside in groups.Descendants(oldPath).ToList())
        {
            inside.GroupPath = newPath + inside.GroupPath.Substring(oldPath.Length);
        }
        group.GroupPath = newPath;
    }

    /// <summary>The collections the user may move groups to, with the ids of their paths.</summary>
    private static object GetAdminBackupGroupsV2(XmlRpcCall call)
    {
        GroupsState groups = Groups(call);
        return VisibleCollections(call).Select(g => new XmlRpcStruct
        {
            ["groupId"] = g.Id,
            ["groupIdPath"] = string.Join("\\", Ancestry(groups, g).Select(a => a.Id)),
            ["groupGuid"] = groups.Record(g).Guid,
            ["groupName"] = GroupsState.NameOf(g.GroupPath),
            ["groupPath"] = g.GroupPath,
            ["companyName"] = groups.Record(g).CompanyName
        }).ToArray();
    }

    private static IEnumerable<BackupGroup> VisibleCollections(XmlRpcCall call) =>
        Groups(call).Groups.Where(g => GroupsState.IsCollection(g) && Visible(call.User, g)).OrderBy(g => g.GroupPath, StringComparer.OrdinalIgnoreCase).ToList();

    private static IEnumerable<BackupGroup> Ancestry(GroupsState groups, BackupGroup group)
    {
        var chain = new List<BackupGroup>();
        for (string path = group.GroupPath; path != ""; path = GroupsState.ParentOf(path))
        {
            BackupGroup step = groups.Find(path);
            if (step != null)
            {
                chain.Insert(0, step);
            }
        }
        return chain;
    }

    /// <summary>(group GUID, target collection GUID or path): not into itself or a group inside it.</summary>
    private static object MoveGroup(XmlRpcCall call)
    {
        GroupsState groups = Groups(call);
        BackupGroup group = groups.FindByPathOrGuid(call.Arg<string>(0))
                            ?? throw new XmlRpcFault(NoSuchGroupFault, "No such group: " + call.Arg<string>(0));
        string target = call.Arg<string>(1);
        BackupGroup collection = groups.FindByPathOrGuid(target);
        string targetPath = collection?.GroupPath ?? GroupsState.Normalize(target);
        Authorized(call, group.GroupPath, false);
        Authorized(call, targetPath, true);
        if (collection != null && !GroupsState.IsCollection(collection))
        {
            throw new XmlRpcFault(InvalidValueFault, "Groups can only be moved to a collection: " + targetPath);
        }
        if (collection == group || targetPath.StartsWith(group.GroupPath + "\\", StringComparison.OrdinalIgnoreCase))
        {
            throw new XmlRpcFault(InvalidValueFault, "A group cannot be moved into itself");
        }
        string name = GroupsState.NameOf(group.GroupPath);
        Relocate(call, group, targetPath == "" ? name : targetPath + "\\" + name);
        return "OK";
    }

    // ---- licences ---------------------------------------------------------------------

    private static (GroupsState, BackupGroup, GroupLicenceSeed) LicenceCall(XmlRpcCall call)
    {
        GroupsState groups = Groups(call);
        BackupGroup group = Group(call, Authorized(call, call.Arg<string>(0), false));
        int id = call.Arg<int>(1);
        GroupLicenceSeed licence = groups.Licences.FirstOrDefault(l => l.Id == id)
                              ?? throw new XmlRpcFault(InvalidValueFault, "No such licence: " + id);
        return (groups, group, licence);
    }

    /// <summary>(path, licence, count, ""): gives the group more, out of what its parent has free.</summary>
    private static object AddPlugins(XmlRpcCall call)
    {
        var (groups, group, licence) = LicenceCall(call);
        int count = call.Arg<int>(2);
        BackupGroup parent = groups.Find(GroupsState.ParentOf(group.GroupPath));
        if (count < 1 || count > groups.Free(parent, licence))
        {
            throw new XmlRpcFault(InvalidValueFault, $"Only {groups.Free(parent, licence)} {licence.Name} licences are free");
        }
        int total = groups.Total(group, licence);
        groups.Record(group).Licences[licence.Id] = total == GroupsState.Unlimited ? total : total + count;
        return "OK";
    }

    /// <summary>(path, licence, count, ""): int.MaxValue takes back all; what is in use stays.</summary>
    private static object RemovePlugins(XmlRpcCall call)
    {
        var (groups, group, licence) = LicenceCall(call);
        int count = call.Arg<int>(2);
        int total = groups.Total(group, licence);
        int remaining = count == int.MaxValue || total == GroupsState.Unlimited ? 0 : total - count;
        if (count < 1 || remaining < groups.Assigned(group, licence))
        {
            throw new XmlRpcFault(InvalidValueFault, $"{groups.Assigned(group, licence)} {licence.Name} licences of {group.GroupPath} are in use");
        }
        groups.Record(group).Licences[licence.Id] = remaining;
        return "OK";
    }

    private static object SetPluginToUnlimited(XmlRpcCall call)
    {
        var (groups, group, licence) = LicenceCall(call);
        groups.Record(group).Licences[licence.Id] = GroupsState.Unlimited;
        return "OK";
    }

    // ---- permissions ------------------------------------------------------------------

    /// <summary>
    /// Per group: its own permissions (permType 0 user, 1 access group) and those of the collections
    /// it is in (permType 2, inherited).
    /// </summary>
    private static object GetBackupGroupsPermissions(XmlRpcCall call)
    {
        GroupsState groups = Groups(call);
        return call.Arg<Array>(0).Cast<object>().Select(p =>
        {
            BackupGroup group = Group(call, Authorized(call, (string)p, true));
            IEnumerable<XmlRpcStruct> own = groups.Record(group).Permissions.Select(x => PermissionStruct(x, x.PermType));
            IEnumerable<XmlRpcStruct> inherited = Ancestry(groups, group).Where(a => a != group)
                .SelectMany(a => groups.Record(a).Permissions).Select(x => PermissionStruct(x, 2));
            return new XmlRpcStruct { ["groupname"] = (string)p, ["permissions"] = own.Concat(inherited).ToArray() };
        }).ToArray();
    }

    private static XmlRpcStruct PermissionStruct(GroupPermission p, int type) =>
        new() { ["name"] = p.Name, ["role"] = p.Role, ["permType"] = type };

    /// <summary>(paths, changes {name, role, permtype, delete}): adds or deletes each change on every group.</summary>
    private static object ModifyPermissionsForBackupGroups(XmlRpcCall call)
    {
        GroupsState groups = Groups(call);
        List<BackupGroup> targets = call.Arg<Array>(0).Cast<object>().Select(p => Group(call, Authorized(call, (string)p, false))).ToList();
        var changes = call.Arg<Array>(1).Cast<XmlRpcStruct>().ToList();
        foreach (XmlRpcStruct change in changes)
        {
            // a delete of an inherited permission (2) finds nothing on the group itself
            if (change["name"] is not string name || name == "" || change["role"] is not string role || role == ""
                || change["delete"] is not bool delete || change["permtype"] is not int type || type < 0 || type > (delete ? 2 : 1))
            {
                throw new XmlRpcFault(InvalidValueFault, "A permission needs a name, a role, a permtype (0 or 1, 2 to delete) and delete");
            }
        }
        foreach (BackupGroup group in targets)
        {
            List<GroupPermission> permissions = groups.Record(group).Permissions;
            foreach (XmlRpcStruct change in changes)
            {
                var permission = new GroupPermission((string)change["name"], (string)change["role"], (int)change["permtype"]);
                permissions.RemoveAll(p => GroupsState.Same(p.Name, permission.Name) && p.PermType == permission.PermType
                                           && ((bool)change["delete"] ? GroupsState.Same(p.Role, permission.Role) : true));
                if (!(bool)change["delete"])
                {
                    permissions.Add(permission);
                }
            }
        }
        return "OK";
    }

    // ---- files ------------------------------------------------------------

    /// <summary>The files asked for by name, as bytes; only admin\ProfileableOptions.xml is kept.</summary>
    private static object RetrieveFiles(XmlRpcCall call)
    {
        var files = new XmlRpcStruct();
        foreach (string name in call.Arg<Array>(0).Cast<object>())
        {
            if (!string.Equals(name, "admin\\ProfileableOptions.xml", StringComparison.OrdinalIgnoreCase))
            {
                throw new XmlRpcFault(InvalidValueFault, "No such file: " + name);
            }
            files[name] = Encoding.UTF8.GetBytes(Groups(call).ProfileableOptions);
        }
        return files;
    }

    // ---- REST ---------------------------------------------------------------------------

    /// <summary>The REST calls on a group: the user must be allowed to read (or change) it, as for XML-RPC.</summary>
    private static Reply WithGroup(RestCall call, int groupId, bool readOnly, string method, Func<BackupGroup, Reply> answer)
    {
        GroupsState groups = Groups(call.State);
        BackupGroup group = groups.FindById(groupId);
        if (group == null && groupId != 0)
        {
            return Reply.Json("No such group: " + groupId, 404);
        }
        if (!MayUse(call.User, method, group?.GroupPath ?? "", readOnly))
        {
            return Reply.Json("Access denied", 403);
        }
        return answer(group);
    }

    /// <summary>The platform's storage pools; Selected for those the group's new accounts may use (all for the root).</summary>
    private static Reply GetGroupPools(RestCall call, int groupId) =>
        WithGroup(call, groupId, true, "group.GetSettings", group =>
        {
            GroupsState groups = Groups(call.State);
            int[] chosen = group == null ? null : (int[])groups.Record(group).Settings["pools"];
            return Reply.Json(StorageApi.Storage(call.State).Pools.OrderBy(p => p.Name).Select(p => new
            {
                p.Id,
                p.Name,
                Selected = chosen == null || chosen.Length == 0 || chosen.Contains(p.Id)
            }));
        });

    private static Reply GetRetention(RestCall call, int groupId) =>
        WithGroup(call, groupId, true, "group.GetSettings", group =>
        {
            string retention = group == null ? null : Groups(call.State).Record(group).Retention;
            return retention == null ? Reply.Json("Retention is not enabled for this group", 404) : Reply.Json(JsonNode.Parse(retention));
        });

    /// <summary>Stores the retention settings and puts the group on retention (it leaves roll-ups).</summary>
    private static Reply PutRetention(RestCall call, int groupId) =>
        WithGroup(call, groupId, false, "group.UpdateSettings", group =>
        {
            JsonNode body;
            try
            {
                body = JsonNode.Parse(call.Body);
            }
            catch (JsonException)
            {
                return Reply.Json("The body is not JSON", 400);
            }
            if (group == null || body is not JsonObject settings || settings["TimeZone"] == null)
            {
                return Reply.Json("Retention settings with a TimeZone are required", 400);
            }
            GroupRecord record = Groups(call.State).Record(group);
            record.Retention = settings.ToJsonString();
            record.Settings["retentionEnabled"] = true;
            return Reply.Json(settings);
        });

    /// <summary>Brings back the accounts deleted lately: 200 when there were any, 204 when not.</summary>
    private static Reply Undelete(RestCall call, int groupId) =>
        WithGroup(call, groupId, false, "group.UpdateSettings", group =>
        {
            GroupRecord record = group == null ? null : Groups(call.State).Record(group);
            if (record == null || record.RecentlyDeleted.Count == 0)
            {
                return Reply.Empty(204);
            }
            group.Accounts.AddRange(record.RecentlyDeleted);
            record.RecentlyDeleted.Clear();
            return Reply.Empty(200);
        });

    /// <summary>{LevelId, ProductId}: the collection's level (null: none; 5 base product with a product id).</summary>
    private static Reply PatchGroup(RestCall call, int groupId) =>
        WithGroup(call, groupId, false, "group.UpdateSettings", group =>
        {
            JsonObject body;
            try
            {
                body = JsonNode.Parse(call.Body) as JsonObject;
            }
            catch (JsonException)
            {
                body = null;
            }
            string[] levels = { null, "Root", "Marketplace", "Reseller", "Company", "BaseProduct" };
            int? level = body?["LevelId"]?.GetValue<int>();
            int? product = body?["ProductId"]?.GetValue<int>();
            if (group == null || body == null || (level != null && (level < 1 || level >= levels.Length)) || (level == 5) != (product != null))
            {
                return Reply.Json("LevelId (1-5, or null) is required; ProductId goes with LevelId 5 only", 400);
            }
            if (!GroupsState.IsCollection(group))
            {
                return Reply.Json("Only collections have a level", 400);
            }
            GroupRecord record = Groups(call.State).Record(group);
            record.Level = level == null ? null : levels[level.Value];
            record.ProductId = product;
            return Reply.Empty(200);
        });
}

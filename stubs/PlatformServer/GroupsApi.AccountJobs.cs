// Stand-in for the storage platform's servers (not available): a plain replacement that answers the
// calls the console's jobs make, from state kept in memory.
using System.Collections;
using CookComputing.XmlRpc;

namespace PlatformServer;

/// <summary>
/// The account server's part of the account jobs that run on the storage servers: the accounts'
/// integrity check settings there, and converting Server Edition accounts to the ESE format. The
/// rules:
/// - the integrity check settings are the six Debug... flags of GroupAccountRecord.SettingsOnFS;
/// - an account can be converted when it uses the Server Edition licence, is not in ESE format yet
///   and its group has an ESE licence free; converting gives it the ESE licence in place of the
///   Server Edition one and lists a data conversion on its storage server;
/// - the conversion is queued as the task "&lt;guid&gt;.QueueTask" with the lines Task=ConvertData,
///   Server=&lt;storage server ip:port&gt;, ConversionCheck (IsAllowedOverride converts whatever the
///   check says) and AccountGuid=&lt;guid,guid&gt;, all accounts or none.
/// </summary>
public static partial class GroupsApi
{
    private const int ServerEditionLicence = 1, EseLicence = 3, DataConversionActivity = 22;

    private static readonly string[] SettingsOnFSNames =
    {
        "DebugManualSanityCheck", "DebugDailySanityCheck", "DebugOnceOffSanityCheck", "DebugFix", "DebugCheckPatches", "DebugCheckBaseFiles"
    };

    private static void RegisterAccountJobs(XmlRpcMethods methods)
    {
        methods.Add("group.GetUsersSettingsOnFS", GetUsersSettingsOnFS);
        methods.Add("group.UpdateUsersSettingsOnFS", UpdateUsersSettingsOnFS);
        methods.Add("group.CanConvertAccount", CanConvertAccount);
        methods.Add("service.StartTasks", QueueTask);
        methods.Add("service.Status", call => new XmlRpcStruct { ["Version"] = call.State.Seed.PlatformVersion });
    }

    /// <summary>The account with that GUID and its group, when the user may work on the group (or read it).</summary>
    public static (GroupsState Groups, BackupGroup Group, Account Account) AccountByGuid(XmlRpcCall call, string guid, bool readOnly)
    {
        BackupGroup group = Groups(call).Groups.FirstOrDefault(g => g.Accounts.Any(a => GroupsState.Same(a.Guid, guid)))
                            ?? throw new XmlRpcFault(NoSuchGroupFault, "No account " + guid);
        Authorized(call, group.GroupPath, readOnly);
        return (Groups(call), group, group.Accounts.First(a => GroupsState.Same(a.Guid, guid)));
    }

    /// <summary>(path, names, fields, ""): for each account, the asked-for flags.</summary>
    private static object GetUsersSettingsOnFS(XmlRpcCall call)
    {
        BackupGroup group = Group(call, Authorized(call, call.Arg<string>(0), true));
        string[] fields = call.Arg<Array>(2).Cast<object>().Select(f => f as string).ToArray();
        if (fields.Any(f => !SettingsOnFSNames.Contains(f)))
        {
            throw new XmlRpcFault(InvalidValueFault, "Unknown setting among " + string.Join(", ", fields));
        }
        return AccountsNamed(call, group).Select(a =>
        {
            var settings = new XmlRpcStruct();
            foreach (string field in fields)
            {
                settings[field] = Groups(call).Account(group, a).SettingsOnFS[field];
            }
            return settings;
        }).ToArray();
    }

    /// <summary>(path, names, {flag: bool}, ""): sets the given flags of each account.</summary>
    private static object UpdateUsersSettingsOnFS(XmlRpcCall call)
    {
        BackupGroup group = Group(call, Authorized(call, call.Arg<string>(0), false));
        XmlRpcStruct values = call.Arg<XmlRpcStruct>(2);
        if (values.Cast<DictionaryEntry>().Any(e => !SettingsOnFSNames.Contains(e.Key as string) || e.Value is not bool))
        {
            throw new XmlRpcFault(InvalidValueFault, "The settings are the flags " + string.Join(", ", SettingsOnFSNames));
        }
        foreach (Account account in AccountsNamed(call, group))
        {
            foreach (DictionaryEntry entry in values)
            {
                Groups(call).Account(group, account).SettingsOnFS[(string)entry.Key] = (bool)entry.Value;
            }
        }
        return "OK";
    }

    /// <summary>The group's accounts named in argument 1; a fault for a name not there.</summary>
    private static List<Account> AccountsNamed(XmlRpcCall call, BackupGroup group) =>
        call.Arg<Array>(1).Cast<object>().Select(name => group.Accounts.FirstOrDefault(a => GroupsState.Same(a.AccountName, name as string))
                                                         ?? throw new XmlRpcFault(NoSuchGroupFault, "No account " + name + " in " + group.GroupPath)).ToList();

    /// <summary>(path, guid): {IsAllowed, NotAllowedReasons}.</summary>
    private static object CanConvertAccount(XmlRpcCall call)
    {
        BackupGroup group = Group(call, Authorized(call, call.Arg<string>(0), true));
        Account account = group.Accounts.FirstOrDefault(a => GroupsState.Same(a.Guid, call.Arg<string>(1)))
                          ?? throw new XmlRpcFault(NoSuchGroupFault, "No account " + call.Arg<string>(1) + " in " + group.GroupPath);
        string[] reasons = ConversionReasons(Groups(call), group, account).ToArray();
        return new XmlRpcStruct { ["IsAllowed"] = reasons.Length == 0, ["NotAllowedReasons"] = reasons };
    }

    private static IEnumerable<string> ConversionReasons(GroupsState groups, BackupGroup group, Account account)
    {
        int[] licences = groups.Account(group, account).Licences;
        GroupLicenceSeed ese = groups.Licences.First(l => l.Id == EseLicence);
        if (licences.Contains(EseLicence))
        {
            yield return "The account is in ESE format already";
        }
        else if (!licences.Contains(ServerEditionLicence))
        {
            yield return "Only Server Edition accounts can be converted";
        }
        if (groups.Free(group, ese) < 1)
        {
            yield return "The group " + group.GroupPath + " has no " + ese.Name + " licence free";
        }
    }

    /// <summary>("&lt;guid&gt;.QueueTask", lines): queues the data conversion the lines describe.</summary>
    private static object QueueTask(XmlRpcCall call)
    {
        string taskFile = call.Arg<string>(0);
        Dictionary<string, string> lines = call.Arg<string>(1).Split('\r', '\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(l => l.Split('=', 2)).Where(p => p.Length == 2).ToDictionary(p => p[0].Trim(), p => p[1].Trim(), StringComparer.OrdinalIgnoreCase);
        if (!taskFile.EndsWith(".QueueTask", StringComparison.OrdinalIgnoreCase) || lines.GetValueOrDefault("Task") != "ConvertData")
        {
            throw new XmlRpcFault(ProgressApi.NoSuchTaskFault, "Unknown task file " + taskFile);
        }
        ServerSeed server = call.State.ServerAt(lines.GetValueOrDefault("Server") ?? "");
        if (server?.Kind != "Storage")
        {
            throw new XmlRpcFault(InvalidValueFault, "No StorageServer at " + lines.GetValueOrDefault("Server"));
        }
        var converted = new List<(BackupGroup Group, Account Account)>();
        foreach (string guid in (lines.GetValueOrDefault("AccountGuid") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var (groups, group, account) = AccountByGuid(call, guid, false);
            GroupAccountRecord detail = groups.Account(group, account);
            if (call.State.ServerAt(detail.FsIpOverride ?? detail.FsIP)?.Name != server.Name)
            {
                throw new XmlRpcFault(InvalidValueFault, "The account " + account.AccountName + " is not on the StorageServer at " + server.Address);
            }
            string[] reasons = ConversionReasons(groups, group, account).ToArray();
            if (reasons.Length > 0 && lines.GetValueOrDefault("ConversionCheck") != "IsAllowedOverride")
            {
                throw new XmlRpcFault(InvalidValueFault, "The account " + account.AccountName + " cannot be converted: " + string.Join("; ", reasons));
            }
            converted.Add((group, account));
        }
        if (converted.Count == 0)
        {
            throw new XmlRpcFault(InvalidValueFault, "No account to convert");
        }
        foreach (var (group, account) in converted)
        {
            GroupAccountRecord detail = Groups(call).Account(group, account);
            detail.Licences = detail.Licences.Where(l => l != ServerEditionLicence).Append(EseLicence).Distinct().ToArray();
            ProgressApi.Progress(call.State).Add(server, group, account, DataConversionActivity, "Converting to ESE format");
        }
        return "OK";
    }
}

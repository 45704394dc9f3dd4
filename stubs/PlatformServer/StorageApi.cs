// Stand-in for the storage platform's servers (not available): a plain replacement that answers the
// calls the console's jobs make, from state kept in memory.
using System.Collections;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using CookComputing.XmlRpc;

namespace PlatformServer;

/// <summary>
/// The account server's side of the storage platform. XML-RPC: the storage, mirror and slave
/// account servers it knows, the database backup (of its variables, VariablesApi's), the master
/// password and the licence (refused: no licence key is ever made). REST: storage pools
/// (/api/storage/pools...), the backup groups that create new accounts in a pool (their
/// storagePoolId, GroupsApi's) or are tied to a storage server (prefFS), and the platform's
/// capabilities (/api/system/info). The slave account servers answer their own variables (kept by
/// VariablesApi under the server's name), restart and licence. Anyone logged in may read; changes
/// are for administrators (storage administrators too, except adding and deleting pools) who are
/// not read-only. A call that changes something answers "OK"; a refused one is a fault (REST: 4xx)
/// with the reason.
/// </summary>
public static class StorageApi
{
    public const int NotAllowedFault = 4;
    public const int RefusedFault = 5;

    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>The subject of the certificate the stand-in's servers present ("cert").</summary>
    internal static readonly Lazy<string> CertificateSubject = new(() =>
    {
        string pem = Path.Combine(AppContext.BaseDirectory, "platform-cert.pem");
        return File.Exists(pem) ? X509Certificate2.CreateFromPem(File.ReadAllText(pem)).Subject : null;
    });

    /// <summary>
    /// The REST routes are exact paths, so the paths of a pool (by id) and of a storage server (by
    /// guid) are added when the area's state is made and when a pool is added.
    /// </summary>
    private static RestRoutes restRoutes;
    private static readonly HashSet<string> IdRoutes = new();

    public static void Register(XmlRpcMethods methods, RestRoutes routes)
    {
        restRoutes = routes;
        ResponseHeaders.Listen();
        methods.Add("service.GetStorageServers", GetStorageServers);
        methods.Add("service.GetMirrorServers", GetMirrorServers);
        methods.Add("service.GetSlaveServers", GetSlaveServers);
        methods.Add("service.AddFileServer", AddFileServer);
        methods.Add("service.RemoveFileServer", RemoveFileServer);
        methods.Add("service.UpdateStorageServer", UpdateStorageServer);
        methods.Add("service.OverrideServerIp", OverrideServerIp);
        methods.Add("service.AddSlaveAccountServer", AddSlaveAccountServer);
        methods.Add("service.RemoveSlaveServer", RemoveSlaveServer);
        methods.Add("service.CheckServers", CheckServers);
        methods.Add("service.BackupDatabase", BackupDatabase);
        methods.Add("service.RestoreDatabase", RestoreDatabase);
        methods.Add("service.ChangeAdminPassword", ChangeAdminPassword);
        methods.Add("service.DownloadCRL", DownloadCrl);
        methods.Add("service.Restart", call => Restart(call, null));
        methods.Add("service.UpdateLicenseInfo", UpdateLicenseInfo);
        methods.Add("service.GetActivationURL", GetActivationUrl);

        methods.Add("Slave", "service.GetVariableValues", SlaveVariables);
        methods.Add("Slave", "service.SetVariableValues", SetSlaveVariables);
        methods.Add("Slave", "service.Restart", call => Restart(call, Storage(call.State).Slaves[call.Server.Name]));
        methods.Add("Slave", "service.UpdateLicenseInfo", UpdateLicenseInfo);

        routes.Add("GET", "/api/storage/pools", GetPools);
        routes.Add("POST", "/api/storage/pools", AddPool);
        routes.Add("GET", "/api/system/info", call => Reply.Json(new { Capabilities = call.State.Seed.Capabilities }));
    }

    /// <summary>The area's state, made on first use.</summary>
    public static StorageState Storage(PlatformState state) => state.Area(seed =>
    {
        var storage = new StorageState(state, seed.Section<StorageSeed>("Storage"));
        storage.Pools.ForEach(pool => AddPoolRoutes(pool.Id));
        foreach (StorageState.Machine machine in storage.Machines.Values)
        {
            AddRoute("GET", "/api/storage/servers/" + machine.Guid + "/groups", call => ServerGroups(call, machine.Name));
        }
        return storage;
    });

    private static void AddPoolRoutes(int id)
    {
        string path = "/api/storage/pools/" + id;
        AddRoute("GET", path, call => GetPool(call, id));
        AddRoute("PUT", path, call => UpdatePool(call, id));
        AddRoute("DELETE", path, call => DeletePool(call, id));
        AddRoute("GET", path + "/groups", call => PoolGroups(call, id));
        AddRoute("PUT", path + "/password/challenge", call => CheckPoolPassword(call, id));
        AddRoute("PUT", path + "/password", call => ChangePoolPassword(call, id));
    }

    private static void AddRoute(string verb, string path, RestHandler handler)
    {
        if (IdRoutes.Add(verb + " " + path))
        {
            restRoutes.Add(verb, path, handler);
        }
    }

    // ---- who may do what -----------------------------------------------------------------

    private static bool MayChange(User user) => user != null && (user.Admin || user.StorageAdmin) && !user.ReadOnly;

    private static void CheckChange(XmlRpcCall call)
    {
        if (!MayChange(call.User))
        {
            throw new XmlRpcFault(NotAllowedFault, "Only administrators may change the Storage Platform");
        }
    }

    private static XmlRpcFault Refused(string reason) => new(RefusedFault, reason);

    // ---- arguments -----------------------------------------------------------------------

    /// <summary>Argument index as text, from an array of strings (an empty array arrives untyped).</summary>
    internal static string[] Strings(XmlRpcCall call, int index)
    {
        if (index < call.Args.Length && call.Args[index] is Array items && items.Cast<object>().All(item => item is string))
        {
            return items.Cast<string>().ToArray();
        }
        throw new XmlRpcFault(XmlRpcMethods.BadParametersFault, "Bad parameters for " + call.Method);
    }

    /// <summary>A member of a struct argument, of type T.</summary>
    internal static T Member<T>(XmlRpcCall call, XmlRpcStruct values, string name)
    {
        if (values[name] is T value)
        {
            return value;
        }
        throw new XmlRpcFault(XmlRpcMethods.BadParametersFault, "Bad parameters for " + call.Method + ": " + name);
    }

    internal static string Address(XmlRpcCall call, XmlRpcStruct values) =>
        Member<string>(call, values, "host") + ":" + Member<int>(call, values, "port");

    internal static (string Ip, int Port) Split(string address)
    {
        int colon = address.LastIndexOf(':');
        return (address[..colon], int.Parse(address[(colon + 1)..]));
    }

    // ---- account server variables and groups ------------------------------------------------

    /// <summary>The account server's variables (VariablesApi's).</summary>
    private static Dictionary<string, object> AccountVariables(PlatformState state) =>
        VariablesApi.Variables(state).Of(VariablesApi.AccountServer);

    private static string AccountVariable(PlatformState state, string name) =>
        AccountVariables(state).GetValueOrDefault(name)?.ToString() ?? "";

    /// <summary>A slave's variables: those VariablesApi keeps under its server name; others are left out.</summary>
    private static object SlaveVariables(XmlRpcCall call)
    {
        Dictionary<string, object> variables = VariablesApi.Variables(call.State).Of(call.Server.Name);
        var result = new XmlRpcStruct();
        foreach (string key in Strings(call, 0).Where(variables.ContainsKey))
        {
            result[key] = variables[key];
        }
        return result;
    }

    private static object SetSlaveVariables(XmlRpcCall call)
    {
        CheckChange(call);
        Dictionary<string, object> variables = VariablesApi.Variables(call.State).Of(call.Server.Name);
        foreach (DictionaryEntry entry in call.Arg<XmlRpcStruct>(0))
        {
            variables[(string)entry.Key] = entry.Value;
        }
        return "OK";
    }

    /// <summary>The backup groups with their settings (GroupsApi's).</summary>
    private static IEnumerable<(BackupGroup Group, Dictionary<string, object> Settings)> Groups(PlatformState state)
    {
        GroupsState groups = state.Area(seed => new GroupsState(seed, seed.Section<GroupsSeed>("GroupDetails")));
        return groups.Groups.ToList().Select(group => (group, groups.Record(group).Settings));
    }

    /// <summary>The backup groups that create new accounts in a pool.</summary>
    private static IEnumerable<(BackupGroup Group, Dictionary<string, object> Settings)> GroupsOfPool(PlatformState state, int poolId) =>
        Groups(state).Where(g => g.Settings.GetValueOrDefault("storagePoolId") is int id && id == poolId);

    // ---- storage and mirror servers --------------------------------------------------------

    private static object GetStorageServers(XmlRpcCall call)
    {
        StorageState storage = Storage(call.State);
        return storage.StorageServers.OrderBy(m => m.Name, StringComparer.OrdinalIgnoreCase).Select(machine =>
        {
            (string ip, int port) = Split(machine.RegisteredAddress);
            XmlRpcStruct server = Usage(machine);
            server["Guid"] = machine.Guid;
            server["ServerType"] = 2;
            server["Ip"] = ip;
            server["Port"] = port;
            server["OnLine"] = true;
            server["Locked"] = machine.Locked;
            server["StoragePoolId"] = machine.PoolId;
            server["StoragePool"] = storage.PoolById(machine.PoolId)?.Name ?? "";
            server["OnDiskCount"] = Text(machine.OnDiskCount);
            server["ProtectedSize"] = Text(machine.ProtectedSize);
            server["SavingTotalSize"] = Text(machine.SavingTotalSize);
            server["SavingTotalPerc"] = machine.SavingTotalPerc.ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (machine.MirrorTarget != null && storage.Machines.TryGetValue(machine.MirrorTarget, out StorageState.Machine target))
            {
                server["MirrorServer"] = target.Guid + "@" + machine.MirrorAddress;
            }
            return server;
        }).ToArray();
    }

    private static object GetMirrorServers(XmlRpcCall call)
    {
        StorageState storage = Storage(call.State);
        return storage.MonitoredMirrors.Where(storage.Machines.ContainsKey).OrderBy(name => name, StringComparer.OrdinalIgnoreCase).Select(name =>
        {
            StorageState.Machine machine = storage.Machines[name];
            // the address the storage servers mirror to it at, else its first one
            string address = storage.StorageServers.FirstOrDefault(m => string.Equals(m.MirrorTarget, name, StringComparison.OrdinalIgnoreCase))?.MirrorAddress
                             ?? storage.AddressOf(name);
            (string ip, int port) = Split(address);
            XmlRpcStruct server = Usage(machine);
            server["Guid"] = machine.Guid;
            server["ServerType"] = 5;
            server["Ip"] = ip;
            server["Port"] = port;
            server["OnLine"] = true;
            return server;
        }).ToArray();
    }

    /// <summary>Disk figures as the console reads them: sizes as text, the used share as an int.</summary>
    private static XmlRpcStruct Usage(StorageState.Machine machine) => new()
    {
        ["DiskSize"] = Text(machine.DiskSize),
        ["DiskFree"] = Text(machine.DiskFree),
        ["DiskUsedPrecentage"] = machine.DiskSize > 0 ? (int)((machine.DiskSize - machine.DiskFree) * 100 / machine.DiskSize) : 0,
        ["OnDiskSize"] = Text(machine.OnDiskSize),
        ["Version"] = machine.Version
    };

    private static string Text(long value) => value.ToString(System.Globalization.CultureInfo.InvariantCulture);

    private static object GetSlaveServers(XmlRpcCall call)
    {
        StorageState storage = Storage(call.State);
        return storage.Slaves.Values.Where(s => s.Registered).Select(s => storage.AddressOf(s.Name)).ToArray();
    }

    /// <summary>
    /// {host, port, createKey, storagePoolId}: a storage server that runs at that address and is
    /// not yet part of the platform joins the pool, when the key is the one-time password it shows.
    /// </summary>
    private static object AddFileServer(XmlRpcCall call)
    {
        CheckChange(call);
        StorageState storage = Storage(call.State);
        XmlRpcStruct values = call.Arg<XmlRpcStruct>(0);
        string address = Address(call, values);
        StorageState.Machine machine = storage.MachineAt(address);
        if (machine == null || machine.Kind != "Storage")
        {
            throw Refused("No StorageServer answers at " + address);
        }
        if (machine.Registered)
        {
            throw Refused("The StorageServer at " + address + " is already part of this Storage Platform");
        }
        if (Member<string>(call, values, "createKey") != machine.OneTimePassword)
        {
            throw Refused("The one-time password is not the one the StorageServer at " + address + " shows");
        }
        int poolId = Member<int>(call, values, "storagePoolId");
        if (storage.PoolById(poolId) == null)
        {
            throw Refused("Storage Pool " + poolId + " does not exist");
        }
        machine.Registered = true;
        machine.RegisteredAddress = address;
        machine.PoolId = poolId;
        machine.Locked = false;
        return "OK";
    }

    /// <summary>
    /// {host, port}: the storage server leaves the platform. Refused while it is the last server of
    /// a pool that backup groups still create accounts in.
    /// </summary>
    private static object RemoveFileServer(XmlRpcCall call)
    {
        CheckChange(call);
        StorageState storage = Storage(call.State);
        string address = Address(call, call.Arg<XmlRpcStruct>(0));
        StorageState.Machine machine = storage.StorageServerAt(address) ?? throw Refused("No StorageServer at " + address + " in this Storage Platform");
        CheckPoolKeepsAServer(call.State, storage, machine);
        if (AccountVariable(call.State, "DbBackupServer") == machine.Guid)
        {
            AccountVariables(call.State)["DbBackupServer"] = "";
        }
        machine.Registered = false;
        machine.RegisteredAddress = null;
        return "OK";
    }

    /// <summary>A server may leave its pool unless it is the pool's last and groups still create accounts there.</summary>
    private static void CheckPoolKeepsAServer(PlatformState state, StorageState storage, StorageState.Machine machine)
    {
        bool last = !storage.StorageServers.Any(m => m != machine && m.PoolId == machine.PoolId);
        StorageState.Pool pool = storage.PoolById(machine.PoolId);
        if (last && pool != null && GroupsOfPool(state, pool.Id).Any())
        {
            throw Refused("Backup groups still create new accounts in Storage Pool '" + pool.Name + "', its last StorageServer cannot leave it");
        }
    }

    /// <summary>{Guid, StoragePoolId} moves a storage server to another pool; {Guid, Locked} locks or unlocks it.</summary>
    private static object UpdateStorageServer(XmlRpcCall call)
    {
        CheckChange(call);
        StorageState storage = Storage(call.State);
        XmlRpcStruct values = call.Arg<XmlRpcStruct>(0);
        string guid = Member<string>(call, values, "Guid");
        StorageState.Machine machine = storage.StorageServerByGuid(guid) ?? throw Refused("No StorageServer " + guid + " in this Storage Platform");
        if (values.ContainsKey("StoragePoolId"))
        {
            int poolId = Member<int>(call, values, "StoragePoolId");
            if (storage.PoolById(poolId) == null)
            {
                throw Refused("Storage Pool " + poolId + " does not exist");
            }
            if (poolId != machine.PoolId)
            {
                CheckPoolKeepsAServer(call.State, storage, machine);
                machine.PoolId = poolId;
            }
        }
        if (values.ContainsKey("Locked"))
        {
            machine.Locked = Member<bool>(call, values, "Locked");
        }
        return "OK";
    }

    /// <summary>(ip, port, newIp, newPort): the platform reaches a storage server at another of its addresses.</summary>
    private static object OverrideServerIp(XmlRpcCall call)
    {
        CheckChange(call);
        StorageState storage = Storage(call.State);
        string address = call.Arg<string>(0) + ":" + call.Arg<int>(1);
        string newAddress = call.Arg<string>(2) + ":" + call.Arg<int>(3);
        StorageState.Machine machine = storage.StorageServerAt(address) ?? throw Refused("No StorageServer at " + address + " in this Storage Platform");
        if (storage.MachineAt(newAddress) != machine)
        {
            throw Refused("The StorageServer " + address + " does not answer at " + newAddress);
        }
        machine.RegisteredAddress = newAddress;
        return "OK";
    }

    /// <summary>Lists the mirror servers the platform's storage servers mirror to (and no others).</summary>
    private static object CheckServers(XmlRpcCall call)
    {
        StorageState storage = Storage(call.State);
        storage.MonitoredMirrors.Clear();
        foreach (StorageState.Machine machine in storage.StorageServers.Where(m => m.MirrorTarget != null))
        {
            if (storage.Machines.TryGetValue(machine.MirrorTarget, out StorageState.Machine mirror) && mirror.Kind == "Mirror")
            {
                storage.MonitoredMirrors.Add(mirror.Name);
            }
        }
        return "OK";
    }

    // ---- slave account servers -------------------------------------------------------------

    /// <summary>{host, port, createKey}: an account server at that address joins as a slave, with its one-time password.</summary>
    private static object AddSlaveAccountServer(XmlRpcCall call)
    {
        CheckChange(call);
        StorageState storage = Storage(call.State);
        XmlRpcStruct values = call.Arg<XmlRpcStruct>(0);
        string address = Address(call, values);
        StorageState.Slave slave = storage.SlaveAt(address) ?? throw Refused("No AccountServer answers at " + address);
        if (slave.Registered)
        {
            throw Refused("The AccountServer at " + address + " is already a slave of this Storage Platform");
        }
        if (Member<string>(call, values, "createKey") != slave.OneTimePassword)
        {
            throw Refused("The one-time password is not the one the AccountServer at " + address + " shows");
        }
        slave.Registered = true;
        return "OK";
    }

    private static object RemoveSlaveServer(XmlRpcCall call)
    {
        CheckChange(call);
        StorageState storage = Storage(call.State);
        string address = Address(call, call.Arg<XmlRpcStruct>(0));
        StorageState.Slave slave = storage.SlaveAt(address);
        if (slave == null || !slave.Registered)
        {
            throw Refused("No slave AccountServer at " + address + " in this Storage Platform");
        }
        slave.Registered = false;
        return "OK";
    }

    // ---- database, passwords, licence ------------------------------------------------------

    /// <summary>
    /// Backs the account server's settings up to its backup storage server (DbBackupServer, or any
    /// when automatic); refused when there is none.
    /// </summary>
    private static object BackupDatabase(XmlRpcCall call)
    {
        CheckChange(call);
        StorageState storage = Storage(call.State);
        string target = AccountVariable(call.State, "DbBackupServer");
        bool available = target.Length > 0 ? storage.StorageServerByGuid(target) != null : storage.StorageServers.Any();
        if (!available)
        {
            throw Refused("No StorageServer is available for the AccountServer database backup");
        }
        storage.DatabaseBackup = new Dictionary<string, object>(AccountVariables(call.State));
        return "OK";
    }

    /// <summary>Puts the settings of the last backup back; refused when there has been none.</summary>
    private static object RestoreDatabase(XmlRpcCall call)
    {
        CheckChange(call);
        StorageState storage = Storage(call.State);
        if (storage.DatabaseBackup == null)
        {
            throw Refused("There is no AccountServer database backup to restore");
        }
        Dictionary<string, object> variables = AccountVariables(call.State);
        variables.Clear();
        foreach (KeyValuePair<string, object> variable in storage.DatabaseBackup)
        {
            variables[variable.Key] = variable.Value;
        }
        return "OK";
    }

    /// <summary>The master password: the password of the master administrator (MasterAdminName).</summary>
    private static object ChangeAdminPassword(XmlRpcCall call)
    {
        if (!call.User.Admin || call.User.ReadOnly)
        {
            throw new XmlRpcFault(NotAllowedFault, "Only the Storage Platform's administrators may change the master password");
        }
        string password = call.Arg<string>(0);
        if (password.Trim().Length < 4)
        {
            throw Refused("The master password must have at least 4 characters");
        }
        string master = AccountVariable(call.State, "MasterAdminName");
        User admin = call.State.FindUser(master) ?? throw Refused("Unknown master administrator " + master);
        admin.Password = password;
        return true;
    }

    /// <summary>Asks the CRL to be fetched from the licence server; only when it is served and fetched from there.</summary>
    private static object DownloadCrl(XmlRpcCall call)
    {
        CheckChange(call);
        if (!string.Equals(AccountVariable(call.State, "UseCRL"), "True", StringComparison.OrdinalIgnoreCase))
        {
            throw Refused("The AccountServer does not serve a Certificate Revocation List");
        }
        if (!string.Equals(AccountVariable(call.State, "UpdateCRLFromLS"), "True", StringComparison.OrdinalIgnoreCase))
        {
            throw Refused("The Certificate Revocation List is taken from the settings folder, not from the Licence Server");
        }
        return "OK";
    }

    /// <summary>Restarts the account server (slave: null) or a slave.</summary>
    private static object Restart(XmlRpcCall call, StorageState.Slave slave)
    {
        CheckChange(call);
        if (slave == null)
        {
            Storage(call.State).AccountServerRestarts++;
        }
        else
        {
            slave.Restarts++;
        }
        return "OK";
    }

    /// <summary>The stand-in never has a licence key, so licence information cannot be updated.</summary>
    private static object UpdateLicenseInfo(XmlRpcCall call) =>
        throw Refused("No licence key has been entered for this Storage Platform");

    /// <summary>Without activation there is no page with the platform's licence information.</summary>
    private static object GetActivationUrl(XmlRpcCall call) =>
        throw Refused("This Storage Platform has not been activated");

    // ---- REST: storage pools ----------------------------------------------------------------

    private static object PoolJson(StorageState.Pool pool) => new
    {
        pool.Id,
        pool.Name,
        pool.SpaceManagementType,
        pool.Threshold,
        pool.RegionId,
        pool.Owner,
        pool.UpgradeStartTime
    };

    private static Reply GetPools(RestCall call) =>
        Reply.Json(Storage(call.State).Pools.Select(PoolJson));

    private static Reply GetPool(RestCall call, int id)
    {
        StorageState.Pool pool = Storage(call.State).PoolById(id);
        return pool == null ? NoPool(id) : Reply.Json(PoolJson(pool));
    }

    private static Reply NoPool(int id) => Reply.Json("Storage Pool " + id + " does not exist", 404);

    private static Reply Forbidden() => Reply.Json("Access denied", 403);

    /// <summary>The pool as the console sends it (Newtonsoft's default names).</summary>
    private sealed class PoolBody
    {
        public string Name { get; set; }
        public int SpaceManagementType { get; set; }
        public int? Threshold { get; set; }
        public int? RegionId { get; set; }
        public string Password { get; set; }
        public string Owner { get; set; }
        public string UpgradeStartTime { get; set; }
    }

    private static T Body<T>(RestCall call) where T : class
    {
        try
        {
            return JsonSerializer.Deserialize<T>(call.Body, JsonOptions);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Why a pool cannot be saved as given, or null.</summary>
    private static string CheckPool(StorageState storage, IEnumerable<RegionSeed> regions, PoolBody body, int id)
    {
        string name = body.Name?.Trim() ?? "";
        if (name.Length == 0 || name.Length > 50)
        {
            return "A Storage Pool needs a name of 1 to 50 characters";
        }
        if (storage.Pools.Any(p => p.Id != id && string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)))
        {
            return "A Storage Pool named '" + name + "' already exists";
        }
        if (body.SpaceManagementType is < 0 or > 2)
        {
            return "Unknown space management type " + body.SpaceManagementType;
        }
        if (body.SpaceManagementType == 1 && body.Threshold is not (>= 10 and <= 99))
        {
            return "A threshold must be between 10 and 99 percent";
        }
        if (body.RegionId != null && regions.All(r => r.Id != body.RegionId))
        {
            return "Region " + body.RegionId + " does not exist";
        }
        return null;
    }

    /// <summary>A new pool (administrators only); answers 201 with the pool's address in Location.</summary>
    private static Reply AddPool(RestCall call)
    {
        if (!call.User.Admin || call.User.ReadOnly)
        {
            return Forbidden();
        }
        StorageState storage = Storage(call.State);
        PoolBody body = Body<PoolBody>(call);
        if (body == null)
        {
            return Reply.Json("The Storage Pool could not be read", 400);
        }
        string problem = CheckPool(storage, ProgressApi.Progress(call.State).Regions, body, 0);
        if (problem != null)
        {
            return Reply.Json(problem, 400);
        }
        var pool = new StorageState.Pool
        {
            Id = storage.NextPoolId,
            Name = body.Name.Trim(),
            SpaceManagementType = body.SpaceManagementType,
            Threshold = body.SpaceManagementType == 1 ? body.Threshold : null,
            RegionId = body.RegionId,
            Password = string.IsNullOrEmpty(body.Password) ? null : body.Password,
            Owner = body.Owner ?? "",
            UpgradeStartTime = body.UpgradeStartTime ?? ""
        };
        storage.Pools.Add(pool);
        AddPoolRoutes(pool.Id);
        ResponseHeaders.Set(call, "Location", call.State.BaseUrl + "api/storage/pools/" + pool.Id);
        return Reply.Json(PoolJson(pool), 201);
    }

    /// <summary>
    /// Changes a pool's name, space management, owner and upgrade time; a region is only changed when
    /// one is given, and the password only through its own path.
    /// </summary>
    private static Reply UpdatePool(RestCall call, int id)
    {
        if (!MayChange(call.User))
        {
            return Forbidden();
        }
        StorageState storage = Storage(call.State);
        StorageState.Pool pool = storage.PoolById(id);
        if (pool == null)
        {
            return NoPool(id);
        }
        PoolBody body = Body<PoolBody>(call);
        if (body == null)
        {
            return Reply.Json("The Storage Pool could not be read", 400);
        }
        string problem = CheckPool(storage, ProgressApi.Progress(call.State).Regions, body, id);
        if (problem != null)
        {
            return Reply.Json(problem, 400);
        }
        pool.Name = body.Name.Trim();
        pool.SpaceManagementType = body.SpaceManagementType;
        pool.Threshold = body.SpaceManagementType == 1 ? body.Threshold : null;
        pool.RegionId = body.RegionId ?? pool.RegionId;
        pool.Owner = body.Owner ?? "";
        pool.UpgradeStartTime = body.UpgradeStartTime ?? "";
        return Reply.Json(PoolJson(pool));
    }

    /// <summary>Deletes an empty pool (administrators only): not the last one, without servers, with no group creating accounts in it.</summary>
    private static Reply DeletePool(RestCall call, int id)
    {
        if (!call.User.Admin || call.User.ReadOnly)
        {
            return Forbidden();
        }
        StorageState storage = Storage(call.State);
        StorageState.Pool pool = storage.PoolById(id);
        if (pool == null)
        {
            return NoPool(id);
        }
        string problem =
            storage.Pools.Count == 1 ? "The last Storage Pool cannot be deleted"
            : storage.StorageServers.Any(m => m.PoolId == id) ? "Storage Pool '" + pool.Name + "' still has StorageServers"
            : GroupsOfPool(call.State, id).Any() ? "Backup groups still create new accounts in Storage Pool '" + pool.Name + "'"
            : null;
        if (problem != null)
        {
            return Reply.Json(problem, 400);
        }
        storage.Pools.Remove(pool);
        return Reply.Empty(204);
    }

    private static object GroupJson(StorageState storage, BackupGroup group, Dictionary<string, object> settings) => new
    {
        group.Id,
        Name = group.GroupPath.Split('\\').Last(),
        group.GroupPath,
        StoragePoolId = settings.GetValueOrDefault("storagePoolId") as int?,
        StoragePool = settings.GetValueOrDefault("storagePoolId") is int poolId ? storage.PoolById(poolId)?.Name : null
    };

    /// <summary>The backup groups that create new accounts in a pool.</summary>
    private static Reply PoolGroups(RestCall call, int id)
    {
        StorageState storage = Storage(call.State);
        return storage.PoolById(id) == null
            ? NoPool(id)
            : Reply.Json(GroupsOfPool(call.State, id).Select(g => GroupJson(storage, g.Group, g.Settings)));
    }

    /// <summary>The backup groups tied to a storage server (their preferred server, prefFS, is its address).</summary>
    private static Reply ServerGroups(RestCall call, string name)
    {
        StorageState storage = Storage(call.State);
        string address = storage.Machines[name].RegisteredAddress;
        return Reply.Json(Groups(call.State)
            .Where(g => address != null && string.Equals(g.Settings.GetValueOrDefault("prefFS") as string, address, StringComparison.OrdinalIgnoreCase))
            .Select(g => GroupJson(storage, g.Group, g.Settings)));
    }

    private sealed class PasswordBody
    {
        public string currentPassword { get; set; }
        public string oldPassword { get; set; }
        public string newPassword { get; set; }
    }

    /// <summary>A pool without a password takes any; otherwise it must be the pool's.</summary>
    private static bool IsPoolPassword(StorageState.Pool pool, string password) =>
        string.IsNullOrEmpty(pool.Password) || pool.Password == password;

    /// <summary>{currentPassword}: 200 when it is the pool's password, else 403.</summary>
    private static Reply CheckPoolPassword(RestCall call, int id)
    {
        if (!MayChange(call.User))
        {
            return Forbidden();
        }
        StorageState.Pool pool = Storage(call.State).PoolById(id);
        if (pool == null)
        {
            return NoPool(id);
        }
        PasswordBody body = Body<PasswordBody>(call);
        return body != null && IsPoolPassword(pool, body.currentPassword)
            ? Reply.Empty(200)
            : Reply.Json("The password of Storage Pool '" + pool.Name + "' is not correct", 403);
    }

    /// <summary>{oldPassword, newPassword}: sets a new password of at least 4 characters when the old one is right.</summary>
    private static Reply ChangePoolPassword(RestCall call, int id)
    {
        if (!MayChange(call.User))
        {
            return Forbidden();
        }
        StorageState.Pool pool = Storage(call.State).PoolById(id);
        if (pool == null)
        {
            return NoPool(id);
        }
        PasswordBody body = Body<PasswordBody>(call);
        if (body == null || !IsPoolPassword(pool, body.oldPassword))
        {
            return Reply.Json("The password of Storage Pool '" + pool.Name + "' is not correct", 403);
        }
        if (string.IsNullOrWhiteSpace(body.newPassword) || body.newPassword.Trim().Length < 4)
        {
            return Reply.Json("A Storage Pool password must have at least 4 characters", 400);
        }
        pool.Password = body.newPassword;
        return Reply.Empty(200);
    }
}

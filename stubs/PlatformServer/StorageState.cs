// Stand-in for the storage platform's servers (not available): a plain replacement that answers the
// calls the console's jobs make, from state kept in memory.
namespace PlatformServer;

/// <summary>
/// The storage area's state, made from the seed's "Storage" section on first use: the slave account
/// servers, the storage pools and the storage and mirror server machines (by their name in
/// "Servers"). The account server's own variables are VariablesApi's.
/// </summary>
public class StorageState
{
    private readonly PlatformState platform;

    public StorageState(PlatformState platform, StorageSeed seed)
    {
        this.platform = platform;
        RollupTime = TimeSpan.FromSeconds(seed.RollupSeconds);
        foreach (StorageSeed.SlaveServerSeed slave in seed.SlaveServers)
        {
            Slaves[slave.Server] = new Slave { Name = slave.Server, Registered = slave.Registered, OneTimePassword = slave.OneTimePassword, ServerType = slave.ServerType };
        }
        Pools.AddRange(seed.Pools.Select(p => new Pool
        {
            Id = p.Id, Name = p.Name, SpaceManagementType = p.SpaceManagementType, Threshold = p.Threshold,
            RegionId = p.RegionId, Password = p.Password, Owner = p.Owner ?? "", UpgradeStartTime = p.UpgradeStartTime ?? ""
        }));
        foreach (StorageSeed.StorageServerSeed server in seed.StorageServers)
        {
            Machines[server.Server] = new Machine(server, "Storage");
        }
        foreach (StorageSeed.StorageServerSeed server in seed.MirrorServers)
        {
            Machines[server.Server] = new Machine(server, "Mirror");
            if (server.Monitored)
            {
                MonitoredMirrors.Add(server.Server);
            }
        }
        foreach (Machine machine in Machines.Values)
        {
            machine.RegisteredAddress = machine.Kind == "Storage" && machine.Registered ? AddressOf(machine.Name) : null;
            machine.MirrorAddress = machine.MirrorTarget != null ? AddressOf(machine.MirrorTarget) : null;
        }
    }

    public TimeSpan RollupTime { get; }

    /// <summary>Slave account servers by server name, whether they belong to the platform or not.</summary>
    public Dictionary<string, Slave> Slaves { get; } = new(StringComparer.OrdinalIgnoreCase);
    public List<Pool> Pools { get; } = new();

    /// <summary>Storage and mirror server machines by server name.</summary>
    public Dictionary<string, Machine> Machines { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Names of the mirror servers the account server lists.</summary>
    public HashSet<string> MonitoredMirrors { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The account server database backup, when one was made: its variables then.</summary>
    public Dictionary<string, object> DatabaseBackup { get; set; }
    public int AccountServerRestarts { get; set; }

    public int NextPoolId => Pools.Count == 0 ? 1 : Pools.Max(p => p.Id) + 1;

    /// <summary>The address ("127.0.0.1:port") of a server of the seed's "Servers", or null.</summary>
    public string AddressOf(string name) => platform.ServerNamed(name)?.Address;

    /// <summary>The machine behind a server (any of its addresses), or null.</summary>
    public Machine MachineOf(ServerSeed server) => server != null && Machines.TryGetValue(server.Name, out Machine m) ? m : null;

    /// <summary>The machine answering at an address, or null when none does.</summary>
    public Machine MachineAt(string address) => MachineOf(platform.ServerAt(address));

    public IEnumerable<Machine> StorageServers => Machines.Values.Where(m => m.Kind == "Storage" && m.Registered);

    public Machine StorageServerAt(string address) =>
        StorageServers.FirstOrDefault(m => string.Equals(m.RegisteredAddress, address, StringComparison.OrdinalIgnoreCase));

    public Machine StorageServerByGuid(string guid) =>
        StorageServers.FirstOrDefault(m => string.Equals(m.Guid, guid, StringComparison.OrdinalIgnoreCase));

    public Pool PoolById(int id) => Pools.FirstOrDefault(p => p.Id == id);

    /// <summary>The slave account server answering at an address, or null.</summary>
    public Slave SlaveAt(string address)
    {
        ServerSeed server = platform.ServerAt(address);
        return server != null && Slaves.TryGetValue(server.Name, out Slave slave) ? slave : null;
    }

    /// <summary>A slave account server: whether it belongs to the platform, and how it joins.</summary>
    public class Slave
    {
        public string Name { get; init; }
        public bool Registered { get; set; }
        public string OneTimePassword { get; init; }
        public int ServerType { get; init; }
        public int Restarts { get; set; }
    }

    public class Pool
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int SpaceManagementType { get; set; }
        public int? Threshold { get; set; }
        public int? RegionId { get; set; }
        public string Password { get; set; }
        public string Owner { get; set; }
        public string UpgradeStartTime { get; set; }
    }

    /// <summary>
    /// A storage or mirror server machine: what the account server records of it (pool, lock,
    /// address), its variables, and what runs on it (mirror, roll-up, cleanup).
    /// </summary>
    public class Machine
    {
        public Machine(StorageSeed.StorageServerSeed seed, string kind)
        {
            Name = seed.Server;
            Kind = kind;
            Guid = seed.Guid ?? System.Guid.NewGuid().ToString();
            Registered = seed.Registered;
            OneTimePassword = seed.OneTimePassword;
            PoolId = seed.PoolId;
            Locked = seed.Locked;
            Version = seed.Version;
            DiskSize = seed.DiskSize;
            DiskFree = seed.DiskFree;
            OnDiskCount = seed.OnDiskCount;
            OnDiskSize = seed.OnDiskSize;
            ProtectedSize = seed.ProtectedSize;
            SavingTotalSize = seed.SavingTotalSize;
            SavingTotalPerc = seed.SavingTotalPerc;
            MirrorTarget = seed.Mirror;
            MirrorAccounts = seed.MirrorAccounts.Select(a => new StorageSeed.MirrorAccountSeed { Name = a.Name, Password = a.Password }).ToList();
            Settings = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["IPList"] = seed.IPList,
                ["Bindings"] = seed.Bindings,
                ["Platform"] = seed.Platform,
                ["Processor"] = seed.Processor,
                ["MirrorName"] = seed.MirrorName ?? "",
                ["MirrorPassword"] = seed.MirrorPassword ?? "",
                ["MirroringEnabled"] = seed.MirroringEnabled.ToString(),
                ["MirrorSchedule"] = "0:0:0",
                ["MirrorAllowAdminAccount"] = "False",
                ["MirrorAllowMirrorAccounts"] = "False",
                ["HsmEnabled"] = "False",
                ["HsmExportFormat"] = "Directory",
                ["HsmExportFolder"] = "",
                ["HsmImportFolder"] = "",
                ["HsmTapeServer"] = ""
            };
            foreach (KeyValuePair<string, string> setting in seed.Settings)
            {
                Settings[setting.Key] = setting.Value;
            }
        }

        public string Name { get; }

        /// <summary>"Storage" or "Mirror".</summary>
        public string Kind { get; }
        public string Guid { get; }

        /// <summary>Storage servers: whether the server belongs to the platform.</summary>
        public bool Registered { get; set; }
        public string OneTimePassword { get; }

        /// <summary>Storage servers: the address the account server has for it.</summary>
        public string RegisteredAddress { get; set; }
        public int PoolId { get; set; }
        public bool Locked { get; set; }
        public string Version { get; }
        public long DiskSize { get; }
        public long DiskFree { get; }
        public long OnDiskCount { get; }
        public long OnDiskSize { get; }
        public long ProtectedSize { get; }
        public long SavingTotalSize { get; }
        public decimal SavingTotalPerc { get; }

        /// <summary>Text variables (MirrorName, MirrorSchedule, HsmEnabled, Bindings, ...).</summary>
        public Dictionary<string, string> Settings { get; }

        /// <summary>The name of the mirror server this server mirrors to, or null, and the address it uses for it.</summary>
        public string MirrorTarget { get; set; }
        public string MirrorAddress { get; set; }
        public List<StorageSeed.MirrorAccountSeed> MirrorAccounts { get; set; }

        /// <summary>Six limits in bytes a second (0 = none), and per day the limit index of each interval.</summary>
        public int[] MirrorSpeedLimits { get; set; } = new int[6];
        public int[][] MirrorSpeedLimitSchedule { get; set; } = Array.Empty<int[]>();
        public string AdminPassword { get; set; }
        public bool MirrorActive { get; set; }
        public DateTime RollupUntil { get; set; }
        public DateTime CleanupUntil { get; set; }
        public DateTime StartedAt { get; set; } = DateTime.UtcNow;
        public List<string> CatchUps { get; } = new();

        public bool Setting(string key) => string.Equals(Settings.GetValueOrDefault(key), "True", StringComparison.OrdinalIgnoreCase);
    }
}

// Stand-in for the storage platform's servers (not available): a plain replacement that answers the
// calls the console's jobs make, from state kept in memory.
namespace PlatformServer;

/// <summary>
/// The seed's "Storage" section: the storage pools, and what the platform knows of the storage,
/// mirror and slave account servers listed in the seed's "Servers" (by Name). A server that is not
/// Registered runs but does not belong to the platform yet; it joins with its OneTimePassword. Two
/// "Servers" entries with the same Name are one machine with two addresses. The account servers'
/// variables are in the seed's "Variables" (VariablesApi), the regions in "Progress" and where a
/// backup group creates new accounts (storagePoolId) in "GroupDetails".
/// </summary>
public class StorageSeed
{
    /// <summary>How long a roll-up or a cleanup runs once started.</summary>
    public int RollupSeconds { get; set; } = 120;

    public List<SlaveServerSeed> SlaveServers { get; set; } = new();
    public List<PoolSeed> Pools { get; set; } = new();
    public List<StorageServerSeed> StorageServers { get; set; } = new();
    public List<StorageServerSeed> MirrorServers { get; set; } = new();

    /// <summary>A slave account server, by the name of its entry in the seed's "Servers".</summary>
    public class SlaveServerSeed
    {
        public string Server { get; set; }
        public bool Registered { get; set; } = true;
        public string OneTimePassword { get; set; }

        /// <summary>3 (disaster-recovery slave) or 4; the platform's own account server is 1.</summary>
        public int ServerType { get; set; } = 3;
    }

    /// <summary>A storage pool. A name "Group\Pool" puts the pool under a pool group in the console.</summary>
    public class PoolSeed
    {
        public int Id { get; set; }
        public string Name { get; set; }

        /// <summary>0 manual, 1 threshold, 2 custom.</summary>
        public int SpaceManagementType { get; set; }
        public int? Threshold { get; set; }
        public int? RegionId { get; set; }
        public string Password { get; set; }
        public string Owner { get; set; }
        public string UpgradeStartTime { get; set; }
    }

    /// <summary>A storage or mirror server machine, by the name of its entry in the seed's "Servers".</summary>
    public class StorageServerSeed
    {
        public string Server { get; set; }
        public string Guid { get; set; }
        public bool Registered { get; set; } = true;
        public string OneTimePassword { get; set; }

        /// <summary>Storage servers: the pool the server belongs to.</summary>
        public int PoolId { get; set; }
        public bool Locked { get; set; }

        /// <summary>Mirror servers: whether the account server lists it (CheckServers finds the others).</summary>
        public bool Monitored { get; set; }

        public string Version { get; set; } = "19.3.0";
        public long DiskSize { get; set; }
        public long DiskFree { get; set; }
        public long OnDiskCount { get; set; }
        public long OnDiskSize { get; set; }
        public long ProtectedSize { get; set; }
        public long SavingTotalSize { get; set; }
        public decimal SavingTotalPerc { get; set; }
        public string IPList { get; set; } = "127.0.0.1";
        public string Bindings { get; set; } = "127.0.0.1";
        public string Platform { get; set; } = "Linux";
        public string Processor { get; set; } = "x86_64";

        /// <summary>The mirror server (a name in "Servers") this server mirrors to, with the account it uses.</summary>
        public string Mirror { get; set; }
        public string MirrorName { get; set; }
        public string MirrorPassword { get; set; }
        public bool MirroringEnabled { get; set; }

        /// <summary>Accounts other servers may mirror to this one with.</summary>
        public List<MirrorAccountSeed> MirrorAccounts { get; set; } = new();

        /// <summary>The other variables, as text.</summary>
        public Dictionary<string, string> Settings { get; set; } = new();
    }

    public class MirrorAccountSeed
    {
        public string Name { get; set; }
        public string Password { get; set; }
    }

}

namespace com.garmevan.console.common
{
    /// <summary>
    /// Kind of a server or tree node. The numbers of the first members are the server types the
    /// platform sends (ServerType in its server lists, type in the live activity). Names that stand
    /// for the same kind of node share one value, so a node created under one name reaches the
    /// handlers written for the others.
    /// </summary>
    public enum NodeType
    {
        // The platform's account server.
        AccountServer = 1,
        NameServer = AccountServer,
        NAMESERVER = AccountServer,

        StorageServer = 2,
        FileServer = StorageServer,
        StorageMaster = StorageServer,
        FILESERVER = StorageServer,
        StorageFileServer = StorageServer,

        AccountServerSlaveDR = 3,
        AccountServerSlave = AccountServerSlaveDR,
        SlaveMaster = AccountServerSlaveDR,
        SlaveAccountServer = AccountServerSlaveDR,
        STANDALONE_NAMESERVER = AccountServerSlaveDR,

        AccountServerSlaveSS = 4,
        SlaveFollower = AccountServerSlaveSS,
        StandbyAccountServer = AccountServerSlaveSS,
        HYBRID_NAMESERVER = AccountServerSlaveSS,

        MirrorServer = 5,
        MirrorFollower = MirrorServer,
        Mirror = MirrorServer,
        MIRROR_SERVER = MirrorServer,

        TapeServer = 6,
        TAPESERVER = TapeServer,

        StoragePool = 7,
        AccountServerManagedStoragePool = StoragePool,
        STORAGE_POOL = StoragePool,

        Region = 8,
        AccountServerManagedStorageRegion = Region,
        RPSiScsiServer = Region,
        FC = Region,

        StoragePools = 9,
        AccountServerManagedStorage = StoragePools,
        RPSVTLServer = StoragePools,
        S3GATEWAY = StoragePools,

        StoragePlatform = 10,
        StorageServerPlatform = StoragePlatform,
        Platform = StoragePlatform,
        STORAGE_SERVER = StoragePlatform,

        AccountServers = 11,
        NameNode = AccountServers,
        ACCOUNTSERVER = AccountServers,

        FileClient = 12,
        DestinationServer = 13,
        AccountServerConnector = 14,
        Atom = 15,
        Enterprise = 16,
        StorageCentral = 17,
        PlatformManager = 18,
        DorlelioServer = 19,
        DorlelioProductServer = 20,
        DorlelioXop = 21,
        DorlelioXopClientHub = 22,
        ObSPSOP = 23,
        ObSPAdmin = 24,
        StandAlone = 25,
        StoragePoolRoot = 26,
        BackupHistory = 27,
        StorageHistory = 28,
        Persistent = 29,
        Other = 30,
        // The dialog type used to add or edit a Storage Platform connection.
        File = 31
    }
}

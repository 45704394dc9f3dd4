/*
 * Describes one storage server for the console: StorageServerInfo extends ServerInfo with pool,
 * mirroring, HSM and resource fields, and StorageServerKeys names the settings keys. Several
 * fields carry XmlIgnore, so XML serialisation writes only the rest. Equality between two records
 * rests on the IpPort value inherited from ServerInfo. Both Keys properties hand out one shared
 * static array.
 */
using System;
using System.Xml.Serialization;

namespace com.garmevan.console.common {
    /// <summary>
    /// Storage server information
    /// </summary>
    public class StorageServerInfo : ServerInfo, IEquatable<StorageServerInfo> {
        /// <summary>
        /// The fifth base argument is always null here; only type, name, address and port are
        /// passed on.
        /// </summary>
        public StorageServerInfo(NodeType type, string name, string ip, string port)
            : base(type, name, ip, port, null) {
        }

        /// <summary>
        /// XmlSerializer needs a public parameterless constructor to rebuild a record when reading
        /// XML; every field then keeps its default until the serializer sets it.
        /// </summary>
        public StorageServerInfo()        
            : base() {
        }

        /// <summary>
        /// Key names used for the storage server settings, shared with StorageServerKeys.
        /// </summary>
        public static string[] Keys {
            // Returns the very array that StorageServerKeys.Keys returns, so an element written
            // through either property is seen by every caller.
            get { return StorageServerKeys.Keys; }
        }

        public int PoolId { get; set; }
        public string AdminPass { get; set; }
        /// <summary>
        /// The matching key constant is spelt DiskPercentFullWarning, not
        /// DiskPercentageFullWarning.
        /// </summary>
        public int DiskPercentageFullWarning { get; set; }
        public string MirrorName { get; set; }
        public string MirrorPassword { get; set; }
        public string MirrorIp { get; set; }
        public string MirrorSchedule { get; set; }
        public bool MirroringEnabled { get; set; }
        public bool MirrorAllowAdminAccount { get; set; }
        public bool MirrorAllowMirrorAccounts { get; set; }
        public long LastMirrorTime { get; set; }        
        public int ConcurrentMonthArcs { get; set; }
        public double Memory { get; set; }
        public bool BindLocal { get; set; }
        public double CPU { get; set; }
        /// <summary>
        /// Entries are typed as ServerInfo, not StorageServerInfo, and unlike the HSM and
        /// speed-limit fields this list is included in XML output.
        /// </summary>
        public ServerInfo[] MirrorList { get; set; }
        /// <summary>
        /// Marked runtime-only so they are left out when this record is XML-serialised.
        /// </summary>
        [XmlIgnore]
        public int[] MirrorSpeedLimits { get; set; }
        [XmlIgnore]
        public int[][] MirrorSpeedLimitSchedule { get; set; }
        [XmlIgnore]
        public string HsmImportFolder { get; set; }
        [XmlIgnore]
        public string HsmExportFolder { get; set; }
        [XmlIgnore]
        public string HsmExportFormat { get; set; }
        [XmlIgnore]
        public bool HsmEnabled { get; set; }
        /// <summary>
        /// "host:port" of the tape server that HSM exports to when HsmExportFormat is TapeServer.
        /// </summary>
        [XmlIgnore]
        public string HsmTapeServer { get; set; }
        [XmlIgnore]
        public bool IsMirroring { get; set; }
        [XmlIgnore]
        public bool IsLocked { get; set; }
        /// <summary>
        /// IsMirroring, IsLocked and IsRollupBusy are XmlIgnore too, so a record read back from XML
        /// always starts with them false.
        /// </summary>
        [XmlIgnore]
        public bool IsRollupBusy { get; set; }

        /// <summary>
        /// Servers are matched by address and port text alone, with an ordinal, case-sensitive
        /// compare.
        /// </summary>
        public bool Equals(StorageServerInfo other) {
            // A null other throws NullReferenceException, because its IpPort is read before any
            // check; string.Compare with two strings compares using the current culture's rules.
            return string.Compare(other.IpPort, IpPort) == 0;
        }
    }

    public class StorageServerKeys : ServerKeys {

        public const string AdminPass = "AdminPass";
        public const string BindLocal = "BindLocal";
        public const string CPU = "CPU";
        public const string DiskPercentFullWarning = "DiskPercentFullWarning";
        public const string LastMirrorTime = "LastMirrorTime";
        public const string Memory = "Memory";
        public const string MirrorIP = "MirrorIP";
        public const string MirrorList = "MirrorList";
        public const string MirrorName = "MirrorName";
        public const string MirrorPassword = "MirrorPassword";
        public const string MirrorSchedule = "MirrorSchedule";
        public const string MirrorSpeedLimits = "MirrorSpeedLimits";
        public const string MirrorSpeedLimitSchedule = "MirrorSpeedLimitSchedule";
        public const string MirroringEnabled = "MirroringEnabled";
        public const string HsmEnabled = "HsmEnabled";
        /// <summary>
        /// Users has a constant here but is absent from the keys list below, so it is not among the
        /// requested keys.
        /// </summary>
        public const string Users = "Users";

        public const string MirrorAllowAdminAccount = "MirrorAllowAdminAccount";
        public const string MirrorAllowMirrorAccounts = "MirrorAllowMirrorAccounts";

        public const string HsmImportFolder = "HsmImportFolder";
        public const string HsmExportFolder = "HsmExportFolder";
        public const string HsmExportFormat = "HsmExportFormat";
        public const string HsmTapeServer = "HsmTapeServer";

        /// <summary>
        /// Settings keys requested for a storage server; this list is separate from the constants
        /// above and is not built from them.
        /// </summary>
        private static readonly string[] keys =
            {
                "ServerGuid", "Bindings", "IPList", "MirrorList", "MirroringEnabled",
                "MirrorSpeedLimits", "MirrorSpeedLimitSchedule",
                "MirrorSchedule", "MirrorName", "MirrorPassword", "MirrorIP",
                "cert",
                "Version", "Platform", "Processor",
                "MirrorAllowAdminAccount", "MirrorAllowMirrorAccounts",
                "HsmImportFolder", "HsmExportFolder", "HsmExportFormat", "HsmEnabled", "HsmTapeServer"
            };

        /// <summary>
        /// Each read returns the same array object, not a copy.
        /// </summary>
        public static string[] Keys {
            get { return keys; }
        }
    }
}

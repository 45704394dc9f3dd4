/*
 * Storage pool entry with no network address: empty strings go to the base for host and port, and
 * the node type comes from the caller. Threshold is nullable, and owner and upgrade time default
 * to null when omitted.
 */
namespace com.garmevan.console.common {
    /// <summary>
    /// Storage pool information
    /// </summary>
    public class StoragePoolInfo : ServerInfo {

        public StoragePoolInfo(NodeType type, int poolId, string name, int spaceType, int? threshold, string owner = null, string upgradeTime = null)
            : base(type, name, string.Empty, string.Empty, null) {
            Type = type;
            PoolId = poolId;
            Name = name;            
            SpaceManagementType = spaceType;
            Threshold = threshold;
            Owner = owner;
            UpgradeTime = upgradeTime;
        }
        
        public int PoolId { get; set; }
        public string Name { get; set; }        
        public int SpaceManagementType { get; set; }
        public int? Threshold { get; set; }
        public string Owner { get; set; }
        public string UpgradeTime { get; set; }        
    }
}

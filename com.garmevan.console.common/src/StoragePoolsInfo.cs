/*
 * Storage-pools node with no network address, always of type StoragePools, holding its own pool id
 * and an initially empty list of pool ids.
 */
using System.Collections.Generic;

namespace com.garmevan.console.common {
    /// <summary>
    /// Storage pool info
    /// </summary>
    public class StoragePoolsInfo : ServerInfo {

        public StoragePoolsInfo(int poolId, string name)
            : base(NodeType.StoragePools, name, string.Empty, string.Empty, null) {
            PoolId = poolId;
            Name = name;
            PoolIds = new List<int>();
        }

        public int PoolId { get; set; }
        public string Name { get; set; }
        public List<int> PoolIds { get; set; }
    }
}

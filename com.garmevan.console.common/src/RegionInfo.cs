/*
 * Region node built from a DNS URI: its host and invariant-formatted port become the base address,
 * e.g. an https URI with no explicit port gives "443"; PoolIds starts empty.
 */
using System;
using System.Collections.Generic;

namespace com.garmevan.console.common {
    
    /// <summary>
    /// Region information
    /// </summary>
    public class RegionInfo : ServerInfo {
        public RegionInfo(int regionId, string name, Uri dns)
            : base(NodeType.Region, name, dns.Host, Conversion.ToInvariantString(dns.Port), null) {
            RegionId = regionId;
            Name = name;
            Dns = dns;
            PoolIds = new List<int>();
        }

        public string Name { get; set; }
        public Uri Dns { get; set; }
        public List<int> PoolIds { get; set; }
    }
}

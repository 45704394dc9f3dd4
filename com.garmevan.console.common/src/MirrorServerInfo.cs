/*
 * Mirror-server entry: the full constructor replaces whatever node type is passed with
 * MirrorServer, and equality compares only IpPort, ignoring name and type.
 */
using System;

namespace com.garmevan.console.common {

    /// <summary>
    /// Mirror server information
    /// </summary>
    public class MirrorServerInfo : StorageServerInfo, IEquatable<MirrorServerInfo> {

        public MirrorServerInfo(NodeType type, string name, string ip, string port) : base(type, name, ip, port) {
            Type = NodeType.MirrorServer;
        }

        public MirrorServerInfo() : base() {
        }

        public bool Equals(MirrorServerInfo other) {
            return string.Compare(other.IpPort, IpPort) == 0;
        }
    }
}

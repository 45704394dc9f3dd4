namespace com.garmevan.console.common {
    /// <summary>
    /// Tape server information: the tape server a storage server exports to through HSM. It is a
    /// plain ServerInfo, not a StorageServerInfo, so it is never treated as a storage server.
    /// </summary>
    public class TapeServerInfo : ServerInfo {
        public TapeServerInfo(NodeType type, string name, string ip, string port)
            : base(type, name, ip, port, null) {
        }
    }
}

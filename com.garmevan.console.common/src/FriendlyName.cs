namespace com.garmevan.console.common
{
    /// <summary>
    /// A name the user gave to a server, kept for the login "user@host:port".
    /// </summary>
    public class FriendlyName
    {
        public string User;
        public string Host;
        public string Port;
        public string DisplayName;

        public FriendlyName()
        {
        }

        public FriendlyName(string user, string host, string port, string displayName)
        {
            User = user;
            Host = host;
            Port = port;
            DisplayName = displayName;
        }

        /// <summary>The same key as ServerInfo.UniqueName.</summary>
        public string UniqueName => string.Format("{0}@{1}:{2}", string.IsNullOrEmpty(User) ? "admin" : User, Host, Port);
    }
}

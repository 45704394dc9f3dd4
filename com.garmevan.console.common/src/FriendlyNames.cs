using System.Collections.Generic;
using System.Linq;

namespace com.garmevan.console.common
{
    /// <summary>
    /// The friendly names of servers, saved with the application settings.
    /// </summary>
    public class FriendlyNames : List<FriendlyName>
    {
        private static FriendlyNames Names => AppSettings.Instance.friendlyNames;

        /// <summary>
        /// The entry for user, host and port; with create, a new empty entry is added when none
        /// exists.
        /// </summary>
        public FriendlyName GetByUserHostPort(string user, string host, string port, bool create)
        {
            string key = new FriendlyName(user, host, port, null).UniqueName;
            FriendlyName name = this.FirstOrDefault(n => n.UniqueName == key);
            if (name == null && create)
            {
                name = new FriendlyName(user, host, port, null);
                Add(name);
            }
            return name;
        }

        /// <summary>The saved name for the server key, or null.</summary>
        public static string FindExistingFriendlyName(string uniqueName)
        {
            return Names.FirstOrDefault(n => n.UniqueName == uniqueName)?.DisplayName;
        }

        /// <summary>The saved name for the server key, or the key itself.</summary>
        public static string FindFriendlyName(string uniqueName)
        {
            return FindExistingFriendlyName(uniqueName) ?? uniqueName;
        }

        /// <summary>Stores the server's name under its key; a server without a name loses its entry.</summary>
        public static void UpdateFriendlyNames(ServerInfo info)
        {
            RemoveFriendlyNames(info);
            if (!string.IsNullOrWhiteSpace(info.ServerName))
                Names.Add(new FriendlyName(info.UserName, info.Ip, info.Port, info.ServerName.Trim()));
        }

        public static void RemoveFriendlyNames(ServerInfo info)
        {
            Names.RemoveAll(n => n.UniqueName == info.UniqueName);
        }
    }
}

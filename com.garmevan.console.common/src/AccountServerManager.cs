/*
 * Keeps the console's list of account servers and tracks which one is active, exposing both
 * through a shared instance. Servers are held in the CollectionBase list and found by linear
 * search on name, unique name or IP. The static permission checks read the active server's flags
 * and answer false when no server is active. SortedList and GetFolders read Instance rather than
 * the object they are called on.
 */
using System.Collections;
using System.Collections.Generic;

namespace com.garmevan.console.common
{
    public class AccountServerManager : CollectionBase
    {
        private static volatile AccountServerManager _instance;
        private string masterPassword;

        /// <summary>
        /// The first instance constructed becomes the shared one. Later instances replace it only
        /// if assigned through the Instance setter.
        /// </summary>
        public AccountServerManager()
        {
            if (_instance == null)
            {
                _instance = this;
            }
        }

        /// <summary>
        /// Creates an instance on first use if none has been constructed or assigned yet.
        /// </summary>
        public static AccountServerManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new AccountServerManager();
                }
                return _instance;
            }
            set { _instance = value; }
        }

        public AccountServerInfo ActiveServer { get; set; }

        /// <summary>
        /// ActiveServer must be set; unlike the static checks below, this property does not test
        /// for null.
        /// </summary>
        public bool ActiveServerIsTenantConnection => ActiveServer.IsTenant;

        public static bool ActiveUserIsAdmin
        {
            get
            {
                AccountServerInfo server = Instance.ActiveServer;
                return server != null && server.IsAdmin;
            }
        }

        public static bool ActiveUserIsGroupAdmin
        {
            get
            {
                AccountServerInfo server = Instance.ActiveServer;
                return server != null && server.IsGroupAdmin;
            }
        }

        public static bool ActiveUserIsReadonlyGroupAdmin => Instance.ActiveServer != null
                                                                  && Instance.ActiveServer.IsReadonlyGroupAdmin;

        /// <summary>
        /// Full admins also count as storage admins.
        /// </summary>
        public static bool ActiveUserIsStorageAdmin => Instance.ActiveServer != null
                                                       && (Instance.ActiveServer.IsStorageAdmin || Instance.ActiveServer.IsAdmin);



        public AccountServerInfo this[int index]
        {
            get { return (AccountServerInfo) List[index]; }
            set { List[index] = value; }
        }

        public static bool ActiveUserHasRight(string right)
        {
            return Instance.ActiveServer != null && Instance.ActiveServer.UserHasRight(right);
        }

        public static bool ActiveUserIsAllowedView(string viewID)
        {
            AccountServerInfo server = Instance.ActiveServer;
            return server != null && server.UserIsAllowedView(viewID);
        }

        public int Add(ServerInfo value)
        {
            return List.Add(value);
        }

        public int IndexOf(AccountServerInfo value)
        {
            return List.IndexOf(value);
        }

        public void Insert(int index, AccountServerInfo value)
        {
            List.Insert(index, value);
        }

        public void Remove(AccountServerInfo value)
        {
            List.Remove(value);
        }


        /// <summary>
        /// Returns the first server whose ServerName equals name under a case-sensitive ordinal
        /// comparison. A null or empty name, or no match, returns null. The unique-name and IP
        /// lookups below work the same way.
        /// </summary>
        public AccountServerInfo GetByName(string name)
        {
            if (string.IsNullOrEmpty(name))
                return null;

            foreach (AccountServerInfo server in List)
            {
                if (server.ServerName.Equals(name))
                {
                    return server;
                }
            }
            return null;
        }

        public AccountServerInfo GetByUniqueName(string name)
        {
            if (string.IsNullOrEmpty(name))
                return null;

            foreach (AccountServerInfo server in List)
            {
                if (server.UniqueName.Equals(name))
                {
                    return server;
                }
            }
            return null;
        }

        public AccountServerInfo GetByIP(string ip)
        {
            if (string.IsNullOrEmpty(ip))
                return null;

            foreach (AccountServerInfo server in List)
            {
                if (server.Ip.Equals(ip))
                {
                    return server;
                }
            }
            return null;
        }

        public static string GetServerDisplayName(ServerInfo info)
        {
            return info.DisplayName;
        }

        /// <summary>
        /// Copies the shared instance's servers and orders the copy by DisplayName with
        /// string.CompareTo, which is culture-sensitive. Reordering the copy does not touch the
        /// stored list.
        /// </summary>
        public List<ServerInfo> SortedList()
        {
            List<ServerInfo> list = new List<ServerInfo>(Instance.Count);
            foreach (ServerInfo server in Instance)
            {
                list.Add(server);
            }
            list.Sort((e1, e2) => GetServerDisplayName(e1).CompareTo(GetServerDisplayName(e2)));
            return list;
        }

        /// <summary>
        /// Collects distinct, non-empty folder names in the order first met. For example, folders
        /// A, null, B, A give [A, B].
        /// </summary>
        public List<string> GetFolders()
        {
            List<string> list = new List<string>();
            foreach (ServerInfo server in Instance)
            {
                if (!string.IsNullOrEmpty(server.Folder) && !list.Contains(server.Folder))
                {
                    list.Add(server.Folder);
                }
            }
            return list;
        }
    }
}

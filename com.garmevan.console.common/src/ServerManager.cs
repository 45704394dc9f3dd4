/*
 * Keeps the configured servers in a typed CollectionBase and serves one process-wide list through
 * Instance. The first ServerManager constructed becomes the instance when none exists, and the
 * setter lets a freshly deserialized list replace it. XmlInclude lets the serializer store
 * MirrorServerInfo and StorageServerInfo entries in the same list. Lookups scan in insertion order
 * and return the first match or null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NLog;

namespace com.garmevan.console.common
{
  /// <summary>
  /// this is a singleton
  /// </summary>
  [System.Xml.Serialization.XmlInclude(typeof(MirrorServerInfo))]
  [System.Xml.Serialization.XmlInclude(typeof(StorageServerInfo))]
  public class ServerManager : System.Collections.CollectionBase
  {
    public ServerManager ()
    {
      if (_instance == null)
      {
        _instance = this;
      }
    }

    private static volatile ServerManager _instance;

    public static ServerManager Instance
    {
      get
      {
        if (_instance == null) 
        {
          _instance = new ServerManager();
        }
        return _instance;
      }
      set
      {
        _instance = value;
      }
    }

    public ServerInfo this[int index]
    {
      get { return (ServerInfo)List[index]; }
      set { List[index] = value; }
    }

    public int Add(ServerInfo value)
    {
      return (List.Add(value));
    }
    public int IndexOf(ServerInfo value)
    {
      return (List.IndexOf(value));
    }
    public void Insert(int index, ServerInfo value)
    {
      List.Insert(index, value);
    }

    public void Remove(ServerInfo value)
    {
      List.Remove(value);
    }

    public ServerInfo GetByName(string name)
    {
      if (string.IsNullOrEmpty (name))
        return null;

      foreach (ServerInfo server in List) {
        // Exact, case-sensitive match on ServerName.
        if (server.ServerName.Equals(name)) {
          return server;
        }
      }
      return null;
    }

    public ServerInfo GetByUniqueName(string name)
    {
      if (string.IsNullOrEmpty (name))
        return null;

      foreach (ServerInfo server in List) {
        // UniqueName has the form user@ip:port, with "admin" when no user name is set.
        if (server.UniqueName.Equals(name)) {
          return server;
        }
      }
      return null;
    }

    public void UpdateUserPassword (string userName, string password)
    {
			// Stored user names are lower-cased by ServerInfo, so userName matches only when given
			// in lower case; every matching server gets the new password.
			SortedList().Where (serverInfo => serverInfo.UserName == userName)
				          .ForEach (serverInfo =>
					        {
						        serverInfo.Password = password; 
					        });
    }

    public ServerInfo GetByIP(string ip)
    {
      // Only the empty string is rejected early; a null ip matches nothing and returns null.
      if (ip == string.Empty) return null;
      foreach (ServerInfo server in List) {
        if (server.Ip.Equals(ip)) {
          return server;
        }
      }
      return null;
    }

    public static string GetServerDisplayName (ServerInfo info)
    {
      return info.DisplayName;
    }

    public List<ServerInfo> SortedList()
    {
      List <ServerInfo> list = new List<ServerInfo>(Count);
      foreach (ServerInfo server in this)
        list.Add(server);

      // Sorts a copy by display name with culture-aware string comparison; the underlying list
      // order is unchanged.
      list.Sort((e1, e2) => GetServerDisplayName(e1).CompareTo(GetServerDisplayName(e2)));
      return list;
    }

    public List<string> GetFolders ()
    {
      List<string> folders = new List<string>();
      foreach (ServerInfo server in this)
      {
        // A folder shared by several servers appears once per server.
        if (! string.IsNullOrEmpty (server.Folder))
          folders.Add (server.Folder);
      }
      return folders;
    }
  }
}

/*
 * Holds one server connection's address, credentials and the details later fetched from that
 * server, and is read and written as XML, which needs the parameterless constructor. Only members
 * without XmlIgnore are stored; password, bearer token, rights, version and other fetched values
 * stay in memory, and PassEnc and SavePassword always read as null and false. Some values are
 * derived and cached: DisplayName until RefreshDisplayName clears it, and the version-based
 * feature flags on their first read, so those flags do not follow later changes to Version. Url,
 * IpPort and UniqueName are rebuilt from Ip, Port and the user name on every read.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace com.garmevan.console.common
{
  public class ServerInfo
  {
    private string ip;
    private string passEnc;
    private string port;
    protected string username;
    private string displayName;
    /// <summary>
    /// null means the flag has not been computed yet; each is filled on first read of its property.
    /// </summary>
    private bool? _isCollectionPoolsSupported = null;
    private bool? _backwardsCompatibleAddUserMethod = null;
    private bool? _isPoolsSupported = null;
    
    public ServerInfo (NodeType type, string serverName, string ip, string port, string folder = null)
    {
      Type       = type;
      ServerName = serverName;
      this.ip    = ip;
      this.port  = port;
      Folder     = folder;
    }

    /// <summary>
    /// Copies address, credentials and a few flags; members not listed, such as Version,
    /// Capabilities, AllowedViews and the rights flags, start at their defaults.
    /// </summary>
    public ServerInfo (ServerInfo other) : this (
                           other.Type,
                           other.ServerName,
                           other.Ip,
                           other.Port)
    {
      UserName   = other.UserName;
      Password   = other.Password;
      BearerToken = other.BearerToken;
      ProxySsViaAs = other.ProxySsViaAs;
      Folder     = other.Folder;
      Cert       = other.Cert;
      IsMirrorUser = other.IsMirrorUser;
      InfoFetched = other.InfoFetched;
      HideLogs = other.HideLogs;
    }
    //Default Constructor needed for Serialization
    public ServerInfo()
    {

    }
    
    [System.Xml.Serialization.XmlIgnore]
    public string Url
    {
      get
      {
        // Always uses the https scheme; a null Ip or Port leaves that part empty in the string.
        return string.Format("https://{0}:{1}", Ip, Port);
      }
    }

    public bool ProxySsViaAs { get; set; }

    public NodeType Type { get; set; }

    public string ServerName { get; set; }

    [System.Xml.Serialization.XmlIgnore]
    public bool? IsMirrorUser { get; set; }

    [System.Xml.Serialization.XmlIgnore]
    public bool HideLogs { get; set; }

    [System.Xml.Serialization.XmlIgnore]
    public string DisplayName
    {
      get
      {
        // Computed once and cached; RefreshDisplayName clears the cache so the next read
        // recomputes it.
        if (string.IsNullOrEmpty(displayName))
        {
          displayName = GetServerDisplayName();
        }
        return displayName;
      }
    }

    public string Folder { get; set; }

    public string UserName
    {
      get { return username; }
      // Stored lower-cased with the invariant culture, so UniqueName and
      // ServerManager.UpdateUserPassword see lower-case names; null stays null.
      set { username = value?.ToLowerInvariant(); }
    }

    [System.Xml.Serialization.XmlIgnore]
    public bool SavePassword
    {
      // Always reads false and discards writes.
      get { return false; }
      set { }
    }

    [System.Xml.Serialization.XmlIgnore]
    public string Password { get; set; }

    /// <summary>
    /// serialization only
    /// </summary>
    public string PassEnc
    {
      // Always null and ignores assigned values, so no password text passes through this property.
      get { return null; }
      set { }
    }

    [System.Xml.Serialization.XmlIgnore]
    public List<string> AllowedViews = new List<string>();

    [System.Xml.Serialization.XmlIgnore]
    public List<string> Capabilities = new List<string>();

    [System.Xml.Serialization.XmlIgnore]
    public string BearerToken { get; set; }

    public bool HasBearerToken
    {
      // True for any non-null token, including an empty one.
      get { return BearerToken != null; }
    }

    public string Ip
    {
      get { return ip; }
      set { ip = value; }
    }

    public string Port
    {
      get { return port; }
      set { port = value; }
    }

    [System.Xml.Serialization.XmlIgnore]
    public string IpPort
    {
      get
      {
        // Returns null unless both parts are non-empty.
        if (!string.IsNullOrEmpty(ip) && !string.IsNullOrEmpty(port))
        {
          return ip + ":" + port;
        }
        return null;
      }
    }

    [System.Xml.Serialization.XmlIgnore]
    public virtual string UniqueName
    {
      get
      {
        // User "ops" on ip "h" and port "1" gives "ops@h:1"; a null or empty user name is shown as
        // "admin".
        return string.Format("{0}@{1}:{2}",
                             string .IsNullOrEmpty(username)? "admin" : username,
                             ip,
                             port);
      }
    }

    /// <summary>
    /// BaseServer.temp
    /// </summary>
    [System.Xml.Serialization.XmlIgnore]
    public string ServerGuid { get; set; }

    /// <summary>
    /// version from qg.getserverinfo
    /// </summary>
    [System.Xml.Serialization.XmlIgnore]
    public string Version { get; set; }

    /// <summary>
    /// Version attache from getserverinfo
    /// </summary>
    [System.Xml.Serialization.XmlIgnore]
    public bool IsCollectionPoolsSupported
    {
      // System.Version compares numerically part by part, so "18.10.0" counts as newer than
      // "18.9.1"; a null or non-numeric Version makes the constructor throw. The result is cached
      // after the first read.
      get { if (_isCollectionPoolsSupported == null)
                _isCollectionPoolsSupported = new Version(Version) >= new Version("18.9.1");
            return _isCollectionPoolsSupported.Value;
      }
    }
    
    /// <summary>
    /// Version attache from getserverinfo
    /// </summary>
    [System.Xml.Serialization.XmlIgnore]
    public bool BackwardsCompatibleAddUserMethod
    {
      get { if (_backwardsCompatibleAddUserMethod == null)
                _backwardsCompatibleAddUserMethod = new Version(Version) <= new Version("18.8.1");
            return _backwardsCompatibleAddUserMethod.Value;
      }
    }

    /// <summary>
    /// Version attache from getserverinfo
    /// </summary>
    [System.Xml.Serialization.XmlIgnore]
    public bool IsPoolsSupported
    {
      // True from 8.15.513 on, cached like the other version flags.
      get { if (_isPoolsSupported == null)
                _isPoolsSupported = new Version(Version) >= new Version("8.15.513");
            return _isPoolsSupported.Value;
      }
    }

    public bool HasCapability(Capability capability)
    {
      // Passes a copy of the capability list to the Capability value, which decides the match.
      return capability.HasCapability(this.Capabilities.ToArray());
    }

    /// <summary>
    /// TransportPort.platform
    /// </summary>
    [System.Xml.Serialization.XmlIgnore]
    public string Platform { get; set; }

    /// <summary>
    /// TransportPort.processor
    /// </summary>
    [System.Xml.Serialization.XmlIgnore]
    public string Processor { get; set; }

    /// <summary>
    /// TransportPort.cert
    /// </summary>
    [System.Xml.Serialization.XmlIgnore]
    public CertificateInformation Cert { get; set; }

    /// <summary>
    /// TransportPort.title
    /// </summary>
    [System.Xml.Serialization.XmlIgnore]
    public string Title { get; set; }

    /// <summary>
    /// TransportPor.InfoFetched
    /// </summary>
    [System.Xml.Serialization.XmlIgnore]
    public bool InfoFetched { get; set; }

    /// <summary>
    /// TransportPort.IpList
    /// </summary>
    [System.Xml.Serialization.XmlIgnore]
    public string[] IpList { get; set; }

    /// <summary>
    /// BaseServer.Threads
    /// </summary>
    [System.Xml.Serialization.XmlIgnore]
    public int Threads { get; set; }

    /// <summary>
    /// TransportPort.Bindings
    /// </summary>
    [System.Xml.Serialization.XmlIgnore]
    public string[] Bindings { get; set; }

    /// <summary>
    /// Tree.Server.Modified
    /// </summary>
    [System.Xml.Serialization.XmlIgnore]
    public bool Modified { get; set; }

    /// <summary>
    /// TransportPort.IsAdmin
    /// </summary>
    [System.Xml.Serialization.XmlIgnore]
    public bool IsAdmin { get; set; }

    /// <summary>
    /// TransportPort.IsGroupAdmin
    /// </summary>
    [System.Xml.Serialization.XmlIgnore]
    public bool IsGroupAdmin { get; set; }

    [System.Xml.Serialization.XmlIgnore]
    public bool IsReadonlyGroupAdmin { get; set; }

    /// <summary>
    /// TrasnportPort.CheckRights
    /// </summary>
    [System.Xml.Serialization.XmlIgnore]
    public bool CheckRights { get; set; }

    /// <summary>
    /// TransportPort.IsStorageAdmin
    /// </summary>
    [System.Xml.Serialization.XmlIgnore]
    public bool IsStorageAdmin { get; set; }

    /// <summary>
    /// TransportPort.RootGroup
    /// </summary>
    [System.Xml.Serialization.XmlIgnore]
    public string RootGroup { get; set; }

    /// <summary>
    /// TransportPort.RootGroupId
    /// </summary>
    [System.Xml.Serialization.XmlIgnore]
    public int? RootGroupId { get; set; }

    [System.Xml.Serialization.XmlIgnore]
    public string[] RootGroupPath { get; set; }

    /// <summary>
    /// TransportPort.RegionId
    /// </summary>
    [System.Xml.Serialization.XmlIgnore]
    public int? RegionId { get; set; }

    /// <summary>
    /// TransportPort.IsSlave
    /// </summary>
    [System.Xml.Serialization.XmlIgnore]
    public bool IsSlave { get; set; }

    /// <summary>
    /// TransportPort.Settings
    /// </summary>
    [System.Xml.Serialization.XmlIgnore]
    public Dictionary<string, string> Settings { get; set; }

    public bool UserIsAllowedView(string viewID)
    {
      // Admins see every view; everyone else needs the view id in AllowedViews.
      return IsAdmin || AllowedViews.Contains(viewID);
    }

    private string GetServerDisplayName ()
    {
      // Order of choice: the trimmed ServerName, then the trimmed friendly name stored for
      // UniqueName, then GetHost, then "Unknown".
      string text = string.IsNullOrEmpty (ServerName) ? FriendlyNames.FindExistingFriendlyName (UniqueName)?.Trim () : ServerName.Trim();
      if (string.IsNullOrEmpty (text))
      {
          text = this.GetHost() ?? "Unknown";
      }
      // Underscores are doubled, "db_1" becomes "db__1", because GTK label text treats a single
      // underscore as a mnemonic marker.
      return text.Replace ("_", "__");
    }

    public void RefreshDisplayName ()
    {
      displayName = null;
    }

    /// <summary>
    /// Virtual so subclasses can supply a different host; the base returns Ip.
    /// </summary>
    public virtual string GetHost()
    {
        return Ip;
    }

    [System.Xml.Serialization.XmlIgnore]
    public bool IsReadOnly
    {
        get
        {
            // A server is read-only exactly when it is a slave.
            return IsSlave;
        }
    }
  }
}

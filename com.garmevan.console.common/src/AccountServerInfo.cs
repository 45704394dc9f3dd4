using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Serialization;

namespace com.garmevan.console.common {
	/// <summary>
	/// Stores information about a server. This class serialized to the servers.xml file.
	/// </summary>
	public class AccountServerInfo : ServerInfo {
		/// <summary>
		/// Null means not yet computed. It is worked out from Version once and then cached, so a
		/// later change to Version is not reflected.
		/// </summary>
		private bool? _proxyDisabled;
		private bool? _isTenantsSupported;

		/// <summary>
		/// The XmlIgnore members are filled at run time and are not written to servers.xml.
		/// </summary>
		[XmlIgnore]
		public int ASProtocolVersion;

		[XmlIgnore]
		public int EseProtocolVersion;

		[XmlIgnore]
		public bool ClientUpdatesInstalled;

		[XmlIgnore]
		public bool defaultBrand;

		[XmlIgnore]
		public List<StorageServerInfo> FileServers = new List<StorageServerInfo>();

		[XmlIgnore]
		public List<AccountServerInfo> SlaveServers = new List<AccountServerInfo>();

		[XmlIgnore]
		public List<ServerInfo> OtherServers = new List<ServerInfo>();

		[XmlIgnore]
		public List<string> Rights = new List<string>();

		[XmlIgnore]
		public Dictionary<string, string> Brands = new Dictionary<string, string>();

		[XmlIgnore]
		public Dictionary<string, string> GroupReports = new Dictionary<string, string>();

		[XmlIgnore]
		public Dictionary<string, string> AccountReports = new Dictionary<string, string>();

		[XmlIgnore]
		public Dictionary<string, string> ServerReports = new Dictionary<string, string>();

		/// <summary>
		/// Creates a new instance of the AccountServerInfo class.
		/// </summary>
		public AccountServerInfo(NodeType type, string name, string ip, string port) : base(type, name, ip, port, null) {
		}

		public AccountServerInfo() { }

		/// <summary>
		/// The base copy runs first, then the tenant and IMS settings are copied.
		/// </summary>
		public AccountServerInfo(AccountServerInfo other)
			: base(other) {
			IsTenant = other.IsTenant;
			TenantUrl = other.TenantUrl;
			BearerToken = other.BearerToken;
			IsImsEnabled = other.IsImsEnabled;
		}

		/// <summary>
		/// Url of the server used for MTS.
		/// </summary>
		public string ProxyUrl {
			get {
				// Null when the proxy is disabled, otherwise the server's IpPort.
				if (!ProxyDisabled) {
					return IpPort;
				}
				return null;
			}
		}

		public bool ProxyDisabled {
			get {
				if (!_proxyDisabled.HasValue) {
					// A Version that cannot be parsed leaves the proxy enabled.
					_proxyDisabled = false;
					System.Version serverVersion;
					if (System.Version.TryParse(Version, out serverVersion)) {
						// Servers below 7.14 disable the proxy. For example, 7.13 gives true and
						// 7.14 gives false.
						if (serverVersion < new System.Version(7, 14)) {
							_proxyDisabled = true;
						}
					}
				}

				return (bool)_proxyDisabled;
			}
		}

		/// <summary>
		/// Storage admins get their own key set.
		/// </summary>
		public string[] Keys {
			get {
				return IsStorageAdmin ? AccountServerKeys.StorageAdminKeys : AccountServerKeys.Keys;
			}
		}

		public ActivationInformation ActivationInfo { get; set; }

		public string DbBackupServer { get; set; }

		public List<BaseServerProperties> Servers { get; set; }
        /// <summary>
        /// A list of the (known) regions associated with this account
        /// </summary>
        [XmlIgnore]
        public List<RegionProperties> Regions { get; set; }
        /// <summary>
        /// The default selected region for these credentials.
        /// </summary>
        public string DefaultRegion { get; set; }
        /// <summary>
        /// Given a known regionName string, returns the Url associated with this region name.
        /// </summary>
        /// <param name="region">The region to query.</param>
        /// <returns>The DNS of the region queried, or the server's public url.</returns>
        public string GetRegionUrl(string region) {
          if ((Regions != null) && (Regions.Count > 0)) {
            // Matches the region name exactly and case-sensitively, taking the first match. If no
            // region matches, or there are no regions, the result falls back to Url.
            string address = Regions.Where(r => r.Name == region)
                                    .Select(r => r.DNS).FirstOrDefault();
            if(address != null) return address;
          }
          return Url;
        }

		public bool UniqueNames { get; set; }

		public string UpdateSearchPath { get; set; }

		public bool Slave { get; set; }

		public bool IsTenant { get; set; }

		public bool HideImsDialog { get; set; }

		public string TenantName { get; set; }

		[XmlIgnore]
		public string UserNameWithTenant {
			get {
				if (IsTenant) {
					// Tenant logins show as "user; tenant".
					return username + "; " + TenantName;
				}
				return username;
			}
		}

		[XmlIgnore]
		public bool IsImsEnabled { get; set; }

		public string TenantUrl {
			get { return _tenantUrl; }
			set { _tenantUrl = value; }
		}

		public bool UseCrl { get; set; }

		public string[] Tables { get; set; }

		public string GroupMessage { get; set; }

		public string AdvertUrl { get; set; }

		public bool AutoUpdateBackupClient { get; set; }

		public bool GetLatestClientUpdatesFromLS { get; set; }

		public string CurClientVersion { get; set; }

		public bool UpdateCRLFromLS { get; set; }

		public SmtpSettings SmtpSettings { get; set; }

		public string MasterAdminName { get; set; }

		public string DefaultFsSslPort { get; set; }

		public string UpdateUrl { get; set; }

		/// <summary>
		/// Search Portal URL
		/// </summary>
		public string SearchPortalUrl { get; set; }


		/// <summary>
		/// Page size used while requesting list. Can be overwritten on API request.
		/// </summary>
		public int DefaultPageSize { get; set; }

		/// <summary>
		/// Page size for OData API calls.
		/// </summary>
		public int OdataPageSize { get; set; }

		public string ReportServerIP { get; set; }

		public string ReportBaseUrl { get; set; }

		public bool ReportServerLicenced { get; set; }

		public DateTime ReportServerExpiry { get; set; }

		public string NotifyFromAddress { get; set; }

		public string NotifyToAddress { get; set; }

		public bool PlatformUpdateEnabled { get; set; }

		public bool DownloadConsoleInstaller { get; set; }

		public string PlatformUpdateEmailAddress { get; set; }

		public UpdateAction PlatformUpdateAction { get; set; }

		public UpdateReleaseType PlatformUpdateType { get; set; }

		private string _tenantUrl;

		public bool UserHasRight(string right) {

			// Admins hold every right without any lookup.
			if (IsAdmin) {
				return true;
			}

			if (CheckRights) {
				// Rights are compared in lower case using the invariant culture. With CheckRights
				// set, group admins get no prefix shortcut.
				return Rights.Contains(right.ToLower(CultureInfo.InvariantCulture));
			}

			// The prefix test runs on the right exactly as passed and is case-sensitive, so
			// "Group..." does not match. Note that && binds tighter than ||.
			if (IsGroupAdmin && right.StartsWith("group") || IsGroupAdmin && right.StartsWith("report")) {
				return true;
			}

			return Rights.Contains(right.ToLower(CultureInfo.InvariantCulture));
		}

		public bool IsTenantsSupported {
			get {
				if (!_isTenantsSupported.HasValue) {
					// Unlike ProxyDisabled, this throws if Version is null or cannot be parsed.
					// Tenants are supported from 19.3.0.
					_isTenantsSupported = (new System.Version(Version) >= new System.Version("19.3.0"));
				}

				return (bool)_isTenantsSupported;
			}
		}

		public override string UniqueName {
			get {
				// A tenant with no user name is keyed as "admin:host".
				return IsTenant ? (string.IsNullOrEmpty(username) ? "admin" : username) + ":" + GetHost() : base.UniqueName;
			}
		}

		/// <summary>
		/// Returns the host name used for this account
		/// </summary>
		public override string GetHost() {
			return Ip;
		}

		public void SetIpPortFromUri(Uri uri) {
			Ip = uri.Host;
			Port = uri.Port.ToString(CultureInfo.InvariantCulture);
		}
	}
}

/*
 * Turns comma-separated key=value activation text into typed fields, and models one agent
 * connection whose data lives in a hashtable and whose saved password is kept encrypted through
 * EncDec with a fixed password. The first call to getAgentRpc raises OnAgentModelAuthenticate,
 * seeded from any saved copy in AppSettings, to confirm credentials and address. It then updates
 * the saved list and builds a BackupSelectionRpc, either directly to the agent or through the
 * active account server. When the server version allows it, a remote session replaces the username
 * and password and is kept alive by a five-minute timer. Session requests, touches and deletes all
 * go through WebRequestToAS, which authenticates with a bearer token or basic credentials.
 */
using System;
using System.Collections;
using System.Xml.Serialization;
using System.Text;
using System.Text.RegularExpressions;
using com.garmevan.rpc;
using System.Net;
using CookComputing.XmlRpc;
using System.Threading;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Globalization;

namespace com.garmevan.console.common
{
	/// <summary>
	/// Activation details read from an activation string.
	/// </summary>
	public struct ActivationInformation
	{
		//Required
		public int MaxUsers { get; set; }
		/// <summary>
		/// the public key associated with these account credentials.
		/// This is set when the account server returns login information
		/// </summary>
		public string Key { get; set; }

		//Optional

		private string activationURL;
		/// <summary>
		/// XmlIgnore keeps the serializer from reading this property, since each read contacts the
		/// active server.
		/// </summary>
		[XmlIgnore]
		public string ActivationURL {
			// The getter never returns the stored activationURL field. Every read asks the active
			// server through NSServiceXmlRPC, and any failure, including having no active server,
			// yields null.
			get {
			       try {

			       		AccountServerInfo AS = AccountServerManager.Instance.ActiveServer;
				    		NSServiceXmlRPC ns = new NSServiceXmlRPC(AS.IpPort,AS.UserName,AS.Password, false);
			 				
		 				return ns.getActivationURL();
		 				}
		 			catch{
		 				return null;
		 				}
			}
			set { activationURL = value; }
		}
		
		//Match props to handle when only few options are passed
		public string RegisteredTo { get; set; }
		public string Expires { get; set; }
		public string Brands { get; set; }
		public int MaxAllocation { get; set; }
		
		private string reportServer;
		public string ReportServer {
			get { return reportServer; }
			set { reportServer = value; }
		}
		
		/// <summary>
		/// Tries to parse the activation line into the structure fields
		/// </summary>
		/// <param name="activationText">the current activation string</param>
		public bool Parse (string activationText)
		{
			// Because this is a struct, Parse changes only the variable it is called on. Calling
			// it on a copy, such as the value returned by a property, discards the results.
			try{
				string[] options = Utils.CSVtoArray<string> (activationText);
				
				foreach (string o in options) {
					// Only the first '=' splits key from value, so a value may itself contain '='.
					// An option with no '=' gives idx -1, which makes Remove throw; Parse then
					// returns false, and any fields set before that option stay set.
					int idx = o.IndexOf ('=');
					string prop = o.Remove (idx);
					string opt = o.Remove (0, idx + 1);
					
					// An empty value leaves the field unchanged. For example, "expire=" is
					// skipped, while "users=5" sets MaxUsers to 5.
					if (!string.IsNullOrEmpty (opt)) {
						// Keys are matched after trimming and lower-casing, and unknown keys are
						// ignored. A non-numeric "users" or "maxallocation" value makes
						// Convert.ToInt32 throw, which Parse reports as false.
						switch(prop.Trim().ToLower()) {
						case "users":
							MaxUsers = Convert.ToInt32 (opt);
							break;
						case "registered":
							RegisteredTo = opt.Trim ();
							break;
						case "expire":
							Expires = opt.Trim ();
							break;
						case "maxallocation":
							MaxAllocation = Convert.ToInt32 (opt);
							break;
						case "reportserver":
							reportServer = opt.Trim ();
							break;
						case "activationurl":
							activationURL = opt.Trim ();
							break;
						}
					}
				}
			}
			catch { return false; }
			
			return true;
		}
	}

	public class AgentException : System.ApplicationException
	{
		public AgentException () : base() {}
		public AgentException (string message) : base(message) {}
		public AgentException (string message, Exception inner) : base(message, inner) {}
	}

	/// <summary>
	/// getRpc throws this when the authentication handler returns false, so callers can tell a user
	/// cancel apart from other AgentException failures.
	/// </summary>
	public class InitCancelledException : AgentException
	{
		public InitCancelledException () : base() {}
		public InitCancelledException (string message) : base(message) {}
		public InitCancelledException (string message, Exception inner) : base(message, inner) {}
	}

	public class AgentModel : IEquatable<AgentModel>
	{
		/// <summary>
		/// Every saved password is encrypted and decrypted with this one fixed password. PassEnc
		/// written by any instance can therefore be read by any other.
		/// </summary>
		private const string randomstr = "PASSWORD_ENCRYPTION_KEY_PLACEHOLDER";
		/// <summary>
		/// Keys read and written here are "client", "fromip", "rpcport", "guid" and "fsIP".
		/// </summary>
		private Hashtable _agent;
		private bool _datesRetrieved = false;
		private string _key; // public key & version from AS or RServer
		/// <summary>
		/// The cached connection; getAgentRpc builds it on first use, and resetRpc clears it.
		/// </summary>
		private BackupSelectionRpc _rpc = null; // rpc to access agent
		private string _username; // When AS is not accessed/bypassed
		private string passEnc;
		private Gtk.Window _window;
		private string RemoteSessionPrefix => "remotesid_";

		public class AgentModelEventArgs : EventArgs
		{
			public int Port { get; set; }
			public string Username { get; set; }
			public string Password { get; set; }
			public bool UseSPCredentials { get; set; } // indicate connection should be made by using SP credentials
			public bool SavePassword { get; set; }
			public string Ip { get; set; }
			public bool UseSPasProxy { get; set; } // indicate whether the sp is user as proxy for the connection
		}

		public delegate bool AgentModelAuthenticateEventHandler (object sender, AgentModelEventArgs e);
		public event AgentModelAuthenticateEventHandler OnAgentModelAuthenticate;

		public AgentModel (Gtk.Window window, Hashtable agent)
		{
			_window = window;
			_agent = agent;
		}

		public AgentModel () {
			_agent = new Hashtable ();
		}

		public int AgentHash { get; set; }

		[XmlIgnore]
		public bool SE {
			// True only when the "client" entry is the string "SE" or "ESE". A missing or
			// non-string value gives false.
			get { return ((_agent ["client"] as string) == "SE" || (_agent ["client"] as string) == "ESE"); }
		}

		[XmlIgnore]
		public bool DatesRetrieved {
			get { return _datesRetrieved; }
			set { _datesRetrieved = value; }
		}

		[XmlIgnore]
		public Hashtable Agent {
			get { return _agent; }
			set { _agent = value; }
		}

		[XmlIgnore]
		public string Password {  //plaintext password, used by UI
			// Decrypts on every read, and gives null when nothing is stored. Assigning to Password
			// encrypts through PasswordEnc, which stores "" for a null or empty value.
			get { return string.IsNullOrEmpty (PasswordEnc) ? null : DecPassword (PasswordEnc); }
			set { PasswordEnc = value; }
		}

		[XmlIgnore]
		string PasswordEnc{  //encrypted version, used for serialization
			get { return passEnc; }
			set { passEnc = string.IsNullOrEmpty (value) ? "" : EncPassword(value); }
		}

		/// <summary>
		/// This is the serialized form, and setting it bypasses encryption. A value that is not
		/// Base64 ciphertext from EncDec with randomstr makes the Password getter throw.
		/// </summary>
		public string PassEnc{
			get {return passEnc;}
			set {passEnc = value;}
		}

		public string Username {
			get { return _username; }
			set { _username = value; }
		}

		public string AgentIP {
			get { return (string)_agent ["fromip"]; }
			set { _agent["fromip"] = value; }
		}

		public int AgentPort {
			// Convert.ToInt32 accepts either an int or the string form that getRpc stores, and a
			// missing entry gives 0.
			get { return Convert.ToInt32(_agent ["rpcport"]); }
			set { _agent["rpcport"] = value; }
		}

		public bool UseSPCredentials { get; set; }

		public string RemoteSessionId { get; set; }

		public bool UseSPasProxy { get; set; }

		[XmlIgnore]
		public string Key {
			get { return _key; }
			set { _key = value; }
		}

		[XmlIgnore]
		public int BackupCount { get; set; }

		[XmlIgnore]
		public DateTime? LastBackupDate { get; set; }

		public bool Equals (AgentModel other)
		{
			// Identity rests on AgentHash alone. Generic collections use this Equals, so
			// AppSettings.Instance.AgentModels.IndexOf and Remove find a saved entry by its hash.
			return (other.AgentHash == AgentHash);
		}

		static string EncPassword(string pass)
		{
			return EncDec.Encrypt (pass, randomstr);
		}

		static string DecPassword(string pass)
		{
			return EncDec.Decrypt (pass, randomstr);
		}

		public bool HasRight (string right) {
			// Without server credentials, every right is granted. With them, the answer comes from
			// the active user's rights.
			return UseSPCredentials ? AccountServerManager.ActiveUserHasRight(right) : true;
		}

		public void resetRpc ()
		{
			// Clearing the cache makes the next getAgentRpc prompt for credentials again.
			// DeleteRemoteSession also stops the keep-alive timer.
			_rpc = null;
			DeleteRemoteSession();
		}

		public void Reset() {
			_datesRetrieved = false;
		}

		public BackupSelectionRpc getAgentRpc ()
		{
			// Built only once per model, until resetRpc is called.
			if (_rpc == null) {
				_rpc = getRpc (AgentIP, AgentPort);
			}

			return _rpc;
		}
		// when the sp is used as proxy, the ip of the agent will be the sp ip.
		// the agent ip will be the ip
		private BackupSelectionRpc getRpc (string ip, int port)
		{
			string authIp = string.Empty;
			string authPort = string.Empty;
			bool savePassword = false;

			// _rpc is always null when getAgentRpc calls this, so the authentication prompt always
			// runs.
			if (_rpc == null) {
				// prompt for the user credentials first
				AgentModelEventArgs e = new AgentModelEventArgs ();
				// A saved model with the same AgentHash overrides the ip and port passed in, and
				// supplies the prefilled credentials.
				int idx = AppSettings.Instance.AgentModels.IndexOf (this);

				if (idx > -1)
				{
					// retrieve the saved settings and populate
					var savedModel = AppSettings.Instance.AgentModels[idx];

					ip = savedModel.AgentIP;
					port = savedModel.AgentPort;

					e.Username = savedModel.Username;
					e.Password = savedModel.Password;
					e.UseSPCredentials = savedModel.UseSPCredentials;
					e.UseSPasProxy = savedModel.UseSPasProxy;
					e.SavePassword = true; // indicate it was previously saved
				}
				else
				{
					// defaults to true for AS GUI backup session/selection
					e.UseSPCredentials = true;
					// defaults to false for AS GUI backup session/selection
					e.UseSPasProxy = false;
					e.SavePassword = false;
				}

				e.Ip = ip;
				e.Port = port;

				// A handler must be subscribed before the first connection, since the event is
				// invoked without a null check. Whatever the handler left in e is copied back
				// before checking for a cancel, so even a cancelled prompt updates the
				// credentials.
				bool ret = OnAgentModelAuthenticate (this, e);
				_username = e.Username;
				// The Password setter re-encrypts the value, so passEnc always holds ciphertext.
				Password = e.Password;
				authIp = e.Ip;
				authPort = e.Port.ToString();
				savePassword = e.SavePassword;
				UseSPCredentials = e.UseSPCredentials;
				UseSPasProxy = e.UseSPasProxy;

				if (!ret) {
					throw new InitCancelledException ("Cancelled");
				}
			}

			// The confirmed address is written back, and the port is stored as a string, which
			// AgentPort converts on read.
			_agent ["fromip"] = authIp;
			_agent ["rpcport"] = authPort;
			// The old entry is always removed and added back only when saving was chosen.
			// Unticking save therefore forgets previously remembered credentials.
			AppSettings.Instance.AgentModels.Remove (this);

			if (savePassword) {
				// Save cached credentials so we can remember them for user on this computer.
				// this will also save the hashtable for use again.
				AppSettings.Instance.AgentModels.Add (this);
			}

			// actual ip/port to use based on usage
			// when using SP as proxy, the sp ip must be used for the proxy connection.
			string proxyip = UseSPasProxy ? AccountServerManager.Instance.ActiveServer.Ip : authIp;
			// When proxying, the connection goes to the active server's ip and port, while authIp
			// and authPort stay in the hashtable.
			string proxyport = UseSPasProxy ? AccountServerManager.Instance.ActiveServer.Port : authPort;

			var url = "https://" + proxyip + ":" + proxyport + "/RPC2";

			string user, pass;

			if (UseSPCredentials)
			{
				var SP = AccountServerManager.Instance.ActiveServer;

				// Version compares each component as a number. For example, "16.10" counts as
				// newer than "16.8.23", and "16.8" as older. A malformed SP.Version string makes
				// the constructor throw.
				bool touchEnabled = SP != null && new Version (SP.Version) >= new Version ("16.8.23");
				if (touchEnabled)
				{
					// use sessionid in place of usename and password
					RemoteSessionId = RequestRemoteSession();
					// The session id stands in for both the username and the password.
					user = RemoteSessionId;
					pass = RemoteSessionId;

					if (touchSession == null)
					{
						// keep the remote session alive every 5 minutes
						touchSession = new System.Timers.Timer(300000);
						touchSession.Elapsed += (sender, args) => TouchRemoteSession();
					}
					else
					{
						touchSession.Stop();
					}
					touchSession.Start();
				}
				else
				{
					user = AccountServerManager.Instance.ActiveServer.UserName;
					pass = AccountServerManager.Instance.ActiveServer.Password;
				}
			}
			else
			{
				// Clearing the id turns TouchRemoteSession and DeleteRemoteSession into no-ops.
				RemoteSessionId = null;
				user = _username;
				pass = Password; // Password property will have decrypted password already
			}

			// The proxied target is "guid@ip:port", built from the ip and port parameters, which
			// may be the saved values rather than the ones the handler returned.
			if (UseSPasProxy)
				return new BackupSelectionRpc (url, user, pass, string.Format("{0}@{1}:{2}", _agent["guid"], ip, port));
			else
				return new BackupSelectionRpc (url, user, pass);


		}
		/// <summary>
		/// Returns null when the hashtable has no "fsIP" entry or holds a non-string value there.
		/// </summary>
		private string getFSIP ()
		{
			// When the agent has multiple FS, configured and we're using an SE agent
			// we still pass along the client <fsip>
			return _agent ["fsIP"] as string;
		}
		public FSServiceXmlRPC getFSRpc ()
		{
			string ip = getFSIP ();
			// getAgentRpc may prompt the user or throw InitCancelledException. On success, _key is
			// refreshed from the agent's account settings.
			IDictionary accSettings = getAgentRpc ().getAccountSettings ();
			_key = accSettings ["key"] as string;
			FSServiceXmlRPC fsRPC = new FSServiceXmlRPC (
				ip,
				_agent ["guid"].ToString (),
				_key,
				AccountServerManager.Instance.ActiveServer?.ProxyUrl,
				true);

			return fsRPC;
		}

		private string RequestRemoteSession()
		{
			// The server answers with a JSON string, so the surrounding quotes are trimmed. For
			// example, the response "\"abc\"" becomes "remotesid_abc".
			var reqData = WebRequestToAS("GET", "sys/server/session?type=remoteclient");

			if (reqData == null)
			{
				throw new ApplicationException("Failed to create a session");
			}

			return RemoteSessionPrefix + reqData.Trim('"');
		}

		System.Timers.Timer touchSession;

		/// <summary>
		/// Returns the new expiry time, or null when there is no session or on any failure. The
		/// timer discards the return value.
		/// </summary>
		private DateTime? TouchRemoteSession()
		{
			if (UseSPCredentials == false || RemoteSessionId == null)
				return null;

			// The prefix is stripped because the server knows the session only by its bare id.
			var remoteId = RemoteSessionId.Substring(RemoteSessionPrefix.Length);

			var touch = WebRequestToAS("GET", "sys/server/touchsession?sessionid=" + remoteId);

			if (touch == null)
				return null;

			// parse the ISO 8601 "o"
			if (DateTime.TryParseExact(touch?.Trim('"'), "o", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime expTime))
				return expTime;
			else return null;
		}

		public bool DeleteRemoteSession()
		{
			// The timer is stopped even when no session exists, so resetRpc always ends the
			// keep-alive.
			touchSession?.Stop();

			if (UseSPCredentials == false || RemoteSessionId == null)
				return false;

			// strip remotesid_ prefix
			var remoteId = RemoteSessionId.Substring(RemoteSessionPrefix.Length);

			var touch = WebRequestToAS("DELETE", "sys/server/session?sessionid=" + remoteId);

			if (touch == null)
				return false;

			// True only when the server answers "true", quoted or not.
			if (bool.TryParse(touch.Trim('"'), out var rel))
			{
				return rel;
			}
			else return false;

		}

		/// <summary>
		/// Returns null for a missing method or path, or when the request fails with a
		/// WebException. Other exceptions, such as having no active server, propagate to the
		/// caller.
		/// </summary>
		private string WebRequestToAS(string method, string apiPath, string data = null)
		{
			if (string.IsNullOrEmpty(method) || string.IsNullOrEmpty(apiPath))
				return null;

			// Leading slashes are trimmed so the path joins the base URL, which already ends in
			// '/', without a double slash.
			apiPath = apiPath.TrimStart('/');

			using (var c = new System.Net.WebClient()) {
				// A bearer token, when one is present, takes priority over basic credentials.
				if (string.IsNullOrEmpty(AccountServerManager.Instance.ActiveServer.BearerToken))
				{
					// Basic Authentication
					string credentials = AccountServerManager.Instance.ActiveServer.UserName + ":" + AccountServerManager.Instance.ActiveServer.Password;
					byte[] toBytes = System.Text.Encoding.UTF8.GetBytes(credentials);
					c.Headers.Add(HttpRequestHeader.Authorization, "Basic " + Convert.ToBase64String(toBytes));
				}
				else
				{
					c.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + AccountServerManager.Instance.ActiveServer.BearerToken);
				}

				// we accept JSON
				c.Headers.Add(HttpRequestHeader.Accept, "application/json");
				c.Headers.Add(HttpRequestHeader.UserAgent, com.garmevan.rpc.UserAgentInfo.Instance.ToString());

				var url = "https://" + AccountServerManager.Instance.ActiveServer.Ip + ":" + AccountServerManager.Instance.ActiveServer.Port + "/";

				try
				{
					// GET uses DownloadString. Any other verb, such as DELETE, sends data, or an
					// empty body when data is null, through UploadString.
					if (method.ToUpper() == "GET")
						return c.DownloadString(url + apiPath);
					else
						return c.UploadString(url + apiPath, method, data ?? string.Empty);
				}
				catch (WebException)
				{
					// timed out or other
					return null;
				}
			}
		}
	}
}

/*
 * Polls a server over XML-RPC on a background thread for live per-user activity progress and
 * passes each result to the GTK main thread through the OnProgressMessage event. Start creates the
 * polling thread only when none is held, and Stop interrupts it, waits up to five seconds and
 * clears it so Start can run again. Each poll builds a JSON filter from Filter and the
 * visible-activity flags, calls getUsersRealtime, and turns the returned structs into a
 * ProgressEventsCollection keyed by host. After a successful poll the loop waits two seconds
 * before the next one. Choosing another region in a combo box changes RegionUrl and restarts the
 * thread so later polls go to the new address.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using com.garmevan.rpc;
using CookComputing.XmlRpc;
using Gtk;
using NLog;
using xmlrpc;

namespace com.garmevan.console.common
{
	public class ProgressInfoConnection
	{
		private static readonly Logger logger = LogManager.GetCurrentClassLogger();	
		
		private readonly ServerInfo _serverInfo;
		/// <summary>
		/// Indexed by ProgressStatus value; each poll reads the Backup, Restore, Monthend, Mirror,
		/// AccountMove, SanityCheck and DV slots, so the array must reach the largest of those
		/// indexes.
		/// </summary>
		private readonly bool[]     _visibleActivities;
		private          Thread     _thread;
		private string _dns;
		/// <summary>
		/// Read on every poll and escaped with JavaScriptStringEncode before going into the JSON,
		/// so a change takes effect on the next request.
		/// </summary>
		public string Filter;

		/// <summary>
		/// Doubled braces are literal braces in string.Format; placeholders 1 to 8 receive
		/// lower-cased "true" or "false", giving JSON booleans such as
		/// {"filter":"x","firstCall":true,"Backup":false,...}.
		/// </summary>
		private const string dtoFilter = "{{\"filter\":\"{0}\",\"firstCall\":{1},\"Backup\":{2},\"Restore\":{3},\"MonthEnd\":{4},\"Mirror\":{5},\"AccountMove\":{6},\"SanityCheck\":{7},\"DV\":{8}}}";

		
		public event ProgressMessageEventHandler OnProgressMessage;


		public ProgressInfoConnection (ServerInfo serverInfo, bool[] visibleActivities)
		{
			_serverInfo = serverInfo;
			_visibleActivities = visibleActivities;
		}

		public ServerInfo ServerInfo { get { return _serverInfo; } }
		
		/// <summary>
		/// Until a region is chosen this falls back to the server's own Url.
		/// </summary>
		public string RegionUrl 
		{ 
			get
			{
				if (_dns == null)
					return _serverInfo.Url;
				else
					return _dns;
			}
			set
			{
				_dns = value;
				if (!_dns.StartsWith("http", StringComparison.OrdinalIgnoreCase))
				{
					_dns = "https://" + _dns;
				}
			}
		}

		/// <summary>
		/// Runs on the GTK main loop through Application.Invoke, and does nothing when no handler
		/// is attached.
		/// </summary>
		private void NotifyInMainThread(ProgressEventsCollection events)
        {
			if (OnProgressMessage != null)
				OnProgressMessage (this, new ProgressEventArgs(events));
		}

		public void OnRegionChanged(object sender, EventArgs e)
		{
			ComboBox cbo = sender as ComboBox;
			if (cbo != null)
			{
				List<RegionProperties> regions = AccountServerManager.Instance.ActiveServer.Regions;
				if (cbo.Active >= 0 && regions != null)
				{
					// Matches the selected combo text against region names and takes the first
					// matching region's DNS.
					string url = regions.Where(r => r.Name == cbo.ActiveText).Select(r => r.DNS).FirstOrDefault();
					if (url != null && url != RegionUrl)
					{
						RegionUrl = url;
						// Stop must come first because Start does nothing while a thread is still
						// held.
						Stop();
						Start();
					}
				}
			}
		}

		private void ThreadProc ()
		{
			int sleep = 0;
			NSFSCommonXmlRpc nsfsCommonInterface = null;
			string lastErrorMesage = null;
			bool firstCall = true;
			
			while (true) {
				try {
					AccountServerManager instance = AccountServerManager.Instance;
					if (instance != null)
					{
						AccountServerInfo accountServer = instance.ActiveServer;
						// Ends the thread once the active account server is no longer the server
						// this connection polls.
						if (accountServer != null && ServerInfo.Url != accountServer.Url)
						{
							return;
						}
					}
					// sleep is 0 on the first pass, 2000 ms after a successful poll and 5000 ms
					// after an error.
					if (sleep > 0)
						Thread.Sleep(sleep);

					// The client is built on demand and built again after an error has disposed
					// it.
					if (nsfsCommonInterface == null)
					{
						nsfsCommonInterface = new NSFSCommonXmlRpc(RegionUrl, ServerInfo.UserName, ServerInfo.Password, false);
						// Account-server connections always have keep-alive switched on.
						if (!nsfsCommonInterface.KeepAlive && ServerInfo.Type == NodeType.AccountServer)
							nsfsCommonInterface.KeepAlive = true;
					}

					string json = string.Format (dtoFilter, System.Web.HttpUtility.JavaScriptStringEncode(Filter), firstCall.ToString().ToLower(), _visibleActivities[(int)ProgressStatus.Backup].ToString().ToLower(), _visibleActivities[(int)ProgressStatus.Restore].ToString().ToLower(), _visibleActivities[(int)ProgressStatus.Monthend].ToString().ToLower(), _visibleActivities[(int)ProgressStatus.Mirror].ToString().ToLower(), _visibleActivities[(int)ProgressStatus.AccountMove].ToString().ToLower(), _visibleActivities[(int)ProgressStatus.SanityCheck].ToString().ToLower(), _visibleActivities[(int)ProgressStatus.DV].ToString().ToLower());
					Array list = nsfsCommonInterface.getUsersRealtime(json);
					// firstCall is true only for the first request after the thread starts or
					// after an error.
					firstCall = false;
					ProgressEventsCollection progressCollection = new ProgressEventsCollection();

					foreach (XmlRpcStruct map in list) {
						string host = (string)map["fs"];
						if (host.StartsWith("0.0.0.0"))
						{
							host = AccountServerManager.Instance.ActiveServer.IpPort;
						}
						
						bool isMirroring = map.ContainsKey("mirroring") && (bool)map["mirroring"];
						bool isRollupBusy = map.ContainsKey("rollupbusy") && (bool)map["rollupbusy"];
						// Entries without a "type" key use type 2.
						int type = 2;
						if (map.ContainsKey ("type"))
							type = (int)map["type"];
						ProgressEvents msgs = new ProgressEvents(type, host, null, isMirroring, isRollupBusy);
						Array ms = (Array)map["ms"];
						foreach (XmlRpcStruct m in ms) {
							int pv = (int)m["status"];
							ProgressStatus p;
							// Status values greater than the enum entry count become Unknown; any
							// other value is cast directly.
							if (pv > Utils.EnumEntryCount(typeof(ProgressStatus)))
							{
								p = ProgressStatus.Unknown;
							}
							else
							{
								p = (ProgressStatus) pv;
							}

							string total = (string)m["total"];

							// The "totals" entry carries only a status and a total, with no user,
							// message or position.
							if (host.Equals ("totals")) {
								ProgressEvent e = new ProgressEvent (p, null, null, null, Convert.ToInt64 (total), 0);
								msgs.Add (e);
							} else {
								
								string mess = (string)m["mess"];
								string user = (string)m["user"];

								string position = (string)m["position"];
								string guid = (string)m["guid"];
								string id = (string)m["id"];
								// The user string is split on underscores: "srv_jo_doe" gives
								// prefix "srv" and name "jo_doe"; "MIRROR_a_b_jo_doe" skips to
								// prefix "b" and name "jo_doe"; a trailing "MIRROR" part is
								// dropped; a user string with no underscore adds no event.
								string[] v = user.Split ('_');

								if (v.Length >= 2) {
									int pos = 0;
									if (v.Length >= 4 && v [0] == "MIRROR") {
										pos = 2;
									}
									int last = v.Length - 1;
									if (v [last] == "MIRROR")
										last--;
									System.Text.StringBuilder nm = new System.Text.StringBuilder (user.Length);
									for (int i = pos + 1; i <= last; i++) {
										if (nm.Length > 0) {
											nm.Append ("_");
										}
										nm.Append (v [i]);
									}
									
									ProgressEvent e = new ProgressEvent (p, mess, v[pos], nm.ToString (), Convert.ToInt64 (total), Convert.ToInt64 (position), guid, id);
									msgs.Add (e);
								}
							}
						}
						// Each host key keeps the last entry seen for that host in the reply.
						progressCollection[host] = msgs;
					}

					// UI handlers must run on the GTK thread, so the collection is handed to the
					// main loop and not raised from here.
					Application.Invoke( (a, b) => NotifyInMainThread(progressCollection) );

					sleep = 2000;

				} catch (System.Threading.ThreadInterruptedException) {
					return;
				} catch (Exception ex) {
					// The full exception is logged only when the message differs from the previous
					// one; repeats are logged as a short warning.
					if (lastErrorMesage == null || !lastErrorMesage.Equals (ex.Message)) {
						lastErrorMesage = ex.Message;
						logger.WarnException("Exception while getting progress info: " + ex.Message, ex);
					} else 
					{
						logger.Warn("Exception while getting progress info: " + ex.Message);
					}
					
					// Dropping the client makes the next pass open a fresh connection.
					nsfsCommonInterface?.Dispose();
					nsfsCommonInterface = null;

					//Send an empty collection to clear the grid in case the server is down
					ProgressEventsCollection progressCollection = new ProgressEventsCollection();
					Application.Invoke( (a, b) => NotifyInMainThread(progressCollection) );

					// An expired session or bad credentials stop polling for good; any other error
					// retries after 5 s with firstCall reset to true.
					if ((ex is XmlRpcUnauthorizedException && ExceptionMessages.IsSessionExpired(ex.Message)) || ex.Message.Equals("Unknown Username or Incorrect Password")) {
						return;
					} else {
						sleep = 5000;
						firstCall = true;
					}
				}
			}
		}

		public void Start ()
		{
			if (_thread == null) {
				_thread = new Thread (ThreadProc);
				// A background thread does not keep the process alive on exit.
				_thread.IsBackground = true;
				_thread.Start ();
			}
		}

		public void Stop ()
		{
			if (_thread != null) {
				_thread.Interrupt ();
				_thread.Join(5000);
				// _thread is cleared whether or not the join finished within the five seconds.
				_thread = null;
			}
		}
	}
}

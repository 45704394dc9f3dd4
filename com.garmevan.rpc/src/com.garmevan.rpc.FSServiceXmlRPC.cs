/*
 * Typed client calls for file-server service operations: login, mirror, rollup and cleanup
 * control, mirror speed limits, backup snapshots, integrity checks, task stopping and backup
 * browsing and restore. Each wrapper packs its arguments into an object array in parameter order,
 * hands it to Invoke with the name of the C# method, and casts the reply to the declared return
 * type. The constructor sets request headers and connection behaviour before any call is made,
 * depending on whether a proxy and a session string are supplied. A few calls also have Begin/End
 * pairs, where the End call must receive the IAsyncResult that its Begin call returned.
 */
using System;
using System.Net;
using CookComputing.XmlRpc;
using xmlrpc;
using System.Collections;
using com.garmevan.rpc.Structs;

namespace com.garmevan.rpc{
	/// <summary>
	/// Builds on NSFSCommonXmlRpc, so the system and common service calls declared there are also
	/// available on this client.
	/// </summary>
	public class FSServiceXmlRPC : NSFSCommonXmlRpc{
		/// <summary>
		/// The base is given proxyUrl when one is supplied and url otherwise, so requests go to the
		/// proxy and the real server is named only in the Host-SS header. With a proxy and no
		/// session, KeepAlive is left as the base set it; in every other case it is set to true.
		/// </summary>
		public FSServiceXmlRPC(string url, string username, string password, string proxyUrl, bool forceBasicAuth = false, string session = null) : base(proxyUrl??url, username, password, forceBasicAuth) {
			if (proxyUrl !=null) {
				this.Headers.Add("Host-SS",url.Replace("https://","").TrimEnd('/')); 
				
				if (string.IsNullOrEmpty(session)) {
					// Without a session, the group name combines the user, the server URL and the
					// proxy URL, so different users or servers behind one proxy get separate
					// connection groups.
					this.ConnectionGroupName = username + "@" + url + "=>" + proxyUrl;
				} else {
					// With a session, the session string itself becomes the connection group name,
					// so clients that share a session also share a group.
					AddSessionHeader(session);
					this.ConnectionGroupName = session;
					this.KeepAlive = true;
				}
				
			} else {
				// An empty session string counts as no session here, just as it does in the proxy
				// branch.
				if (!string.IsNullOrEmpty(session)) {
					AddSessionHeader(session);
				}
				// Without a proxy, KeepAlive is set to true whether or not a session was given.
				this.KeepAlive = true;
			}
		}

		/// <summary>
		/// Sends the session in a "session" header and drops any Authorization header already in
		/// Headers at this point.
		/// </summary>
		private void AddSessionHeader(string session) {
			this.Headers.Add("session",session);
			this.Headers.Remove(HttpRequestHeader.Authorization);
		}


		[XmlRpcMethod("service.MSLogin")]
		public XmlRpcStruct MSLogin() {
			// Invoke receives the C# method name ("MSLogin"), and the remote name
			// "service.MSLogin" appears only in the attribute. An empty array is sent because the
			// call takes no arguments.
			return (XmlRpcStruct) Invoke("MSLogin", new object[]{});
		}

		/// <summary>
		/// Passes the synchronous method's name, so this asynchronous pair uses the same attribute
		/// as MSLogin. The reply is read through EndMSLogin.
		/// </summary>
		public IAsyncResult BeginMSLogin(AsyncCallback callback, object asyncState) {
			return BeginInvoke("MSLogin", new object[]{}, this, callback, asyncState);
		}

		public XmlRpcStruct EndMSLogin(IAsyncResult asr) {
			return (XmlRpcStruct) EndInvoke(asr);
		}

		[XmlRpcMethod("service.UpdateGroupsSettings")]
		public XmlRpcStruct UpdateGroupsSettings(string[] GroupNames, XmlRpcStruct GroupSettings) {
			return (XmlRpcStruct) Invoke("UpdateGroupsSettings", new object[]{GroupNames, GroupSettings});
		}

		[XmlRpcMethod("service.StartMirrorCatchup")]
		public string startMirrorCatchup(string destDir) {
			// The string keeps the C# casing "startMirrorCatchup" while the attribute uses
			// "StartMirrorCatchup", so the string matches the method name and not the remote name.
			return (string) Invoke("startMirrorCatchup", new object[]{destDir});
		}

		[XmlRpcMethod("service.ReceiveMirrorCatchup")]
		public string receiveMirrorCatchup(string sourceDir) {
			return (string) Invoke("receiveMirrorCatchup", new object[]{sourceDir});
		}

		[XmlRpcMethod("service.StartMirror")]
		public string StartMirror() {
			return (string) Invoke("StartMirror", new object[]{});
		}

		[XmlRpcMethod("service.StartRollup")]
		public string StartRollup() {
			return (string) Invoke("StartRollup", new object[]{});
		}

		[XmlRpcMethod("service.StartCleanup")]
		public string StartCleanup() {
			return (string) Invoke("StartCleanup", new object[]{});
		}

		[XmlRpcMethod("service.ReceiveMirror")]
		public string ReceiveMirror() {
			return (string) Invoke("ReceiveMirror", new object[]{});
		}

		[XmlRpcMethod("service.AbortMirror")]
		public string AbortMirror() {
			return (string) Invoke("AbortMirror", new object[]{});
		}

		[XmlRpcMethod("service.AbortRollup")]
		public string AbortRollup() {
			return (string) Invoke("AbortRollup", new object[]{});
		}

		[XmlRpcMethod("service.IsMirrorActive")]
		public bool IsMirrorActive() {
			return (bool) Invoke("IsMirrorActive", new object[]{});
		}

		public IAsyncResult BeginIsMirrorActive(AsyncCallback callback, object asyncState) {
			return BeginInvoke("IsMirrorActive", new object[]{}, this, callback, asyncState);
		}

		public bool EndIsMirrorActive(IAsyncResult asr) {
			// Casting to bool unboxes the reply, so a reply of another type throws here and not in
			// BeginIsMirrorActive.
			return (bool) EndInvoke(asr);
		}

		[XmlRpcMethod("service.SetMirrorSpeedLimits")]
		public string SetMirrorSpeedLimits(int singleLimit) {
			// Wraps the value in a one-element array and passes no schedule. For example, 500 is
			// sent as the list {500} with no schedule argument.
			return SetMirrorSpeedLimits(new []{singleLimit}, null);
		}

		[XmlRpcMethod("service.SetMirrorSpeedLimits")]
		public string SetMirrorSpeedLimits(int[] limits, int[][] schedule) {
			// The schedule is sent only when it has exactly seven entries. Null, or any other
			// length such as six, silently drops it, and only the limits are sent.
			if(schedule != null && schedule.Length == 7){ 
				return (string) Invoke("SetMirrorSpeedLimits", new object[]{limits, schedule});
			}
			else {
				return (string) Invoke("SetMirrorSpeedLimits", new object[]{limits});
			}
		}

		[XmlRpcMethod("service.GetBackupDates")]
		public DateTime[] GetBackupDates(string accountGuid) {
			return (DateTime[]) Invoke("GetBackupDates", new object[]{accountGuid});
		}

		[XmlRpcMethod("service.SnapshotRestore")]
		public string SnapshotRestore(string accountGuid, DateTime backupDate, string key, string path) {
			return (string) Invoke("SnapshotRestore", new object[]{accountGuid, backupDate, key, path});
		}

		[XmlRpcMethod("service.BackupSnapshotImport")]
		public string BackupSnapshotImport(string accountGuid, string key, string path) {
			return (string) Invoke("BackupSnapshotImport", new object[]{accountGuid, key, path});
		}

		[XmlRpcMethod("service.ContainsKey")]
		public bool ContainsKey(string accountGuid) {
			return (bool) Invoke("ContainsKey", new object[]{accountGuid});
		}

		[XmlRpcMethod("service.GetImportExportPath")]
		public string GetImportExportPath(string accountGuid, string action) {
			return (string) Invoke("GetImportExportPath", new object[]{accountGuid, action});
		}

		[XmlRpcMethod("service.InitIntegrityCheck")]
		public string InitIntegrityCheck(string accountGuid, bool checkBase, bool checkPatch, bool fix) {
			return (string) Invoke("InitIntegrityCheck", new object[]{accountGuid, checkBase, checkPatch, fix});
		}

		[XmlRpcMethod("service.SetMirrorSpeedLimits")]
		public string SetMirrorSpeedLimits(int[] limits, int[] mondayLimitIndexes, int[] tuesdayLimitIndexes, int[] wednesdayLimitIndexes, int[] thursdayLimitIndexes, int[] fridayLimitIndexes, int[] saturdayLimitIndexes, int[] sundayLimitIndexes) {
			// Builds the seven-entry schedule from Monday to Sunday, so it always passes the
			// length check in the two-argument overload, even when some of the day arrays are
			// null.
			return SetMirrorSpeedLimits(limits, new int[][]{mondayLimitIndexes, tuesdayLimitIndexes, wednesdayLimitIndexes, thursdayLimitIndexes, fridayLimitIndexes, saturdayLimitIndexes, sundayLimitIndexes});
		} 
		

		[XmlRpcMethod("backupclient.getDates")]
		public DateTime[] getBackupDates() {
			// The C# name getBackupDates differs from the remote name backupclient.getDates. This
			// parameterless overload coexists with GetBackupDates(string), which calls
			// service.GetBackupDates instead.
			return (DateTime[]) Invoke("getBackupDates", new object[]{});
		}
		[XmlRpcMethod("backupclient.getDirs")]
		public string[] getDirs(DateTime date) {
			return (string[]) Invoke("getDirs", new object[]{date});
		}
		[XmlRpcMethod("backupclient.getFiles")]
		public FileProperties[] getFiles(DateTime date, string path) {
			return (FileProperties[]) Invoke("getFiles", new object[]{date, path});
		}

		[XmlRpcMethod("backupclient.StartRestore")]
		public string StartRestore(IDictionary restoreRequest) {
			return (string) Invoke("StartRestore", new object[]{restoreRequest});
		}

		[XmlRpcMethod("service.StopTasks")]
		public string StopTasks(int activityType, string guid, bool removeFromQueue) {
			// The arguments are sent in the order activityType, guid, removeFromQueue, so changing
			// the parameter order changes what the server receives.
			return (string) Invoke("StopTasks", new object[]{activityType, guid, removeFromQueue});
		}

		[XmlRpcMethod("service.StopTask")]
		public string StopTask(string id, bool removeFromQueue) {
			return (string) Invoke("StopTask", new object[]{id, removeFromQueue});
		}

		[XmlRpcMethod("service.SetMirrorServer")] 
		public string SetMirrorServer(XmlRpcStruct settings) { 
			return (string) Invoke("SetMirrorServer", new object[] { settings }); 
		}

		[XmlRpcMethod("service.OverrideMirrorIp")] 
		public string OverrideMirrorIp(string newIp, int newPort) { 
			return (string) Invoke("OverrideMirrorIp", new object[] { newIp, newPort }); 
		}
	}
}

/*
 * Declares the system introspection calls and the common service calls (status, variable values,
 * admin password, realtime users, restart, task start and debug) that FSServiceXmlRPC extends.
 * Each wrapper sends its arguments as an object array under its own C# method name and casts the
 * reply, and the Begin/End pairs split a call into start and finish.
 */
using System;
using CookComputing.XmlRpc;
using xmlrpc;



namespace com.garmevan.rpc{
	public class NSFSCommonXmlRpc : A5ClientXmlRpc{ 
		/// <summary>
		/// The parameterless constructor passes nothing to the base, so any URL or credentials must
		/// be set up elsewhere.
		/// </summary>
		public NSFSCommonXmlRpc() {
			
		}
        public NSFSCommonXmlRpc(string url, string username, string password, bool forceBasicAuth = false) : base(url, username, password, forceBasicAuth){ 
		}

		#region system
		[XmlRpcMethod("system.listMethods")]
		public string[] listMethods(string groupPass) {
			// listMethods and listMethodsAndHelp take a groupPass argument, while methodHelp and
			// methodSignature take only the method name.
			return (string[]) Invoke("listMethods", new object[]{groupPass});
		}

		[XmlRpcMethod("system.listMethodsAndHelp")]
		public object[][] listMethodsAndHelp(string groupPass) {
			return (object[][]) Invoke("listMethodsAndHelp", new object[]{groupPass});
		}

		[XmlRpcMethod("system.methodHelp")]
		public string methodHelp(string methodName) {
			return (string) Invoke("methodHelp", new object[]{methodName});
		}

		[XmlRpcMethod("system.methodSignature")]
		public object[][] methodSignature(string methodName) {
			return (object[][]) Invoke("methodSignature", new object[]{methodName});
		}
		#endregion

		#region service
		[XmlRpcMethod("service.Status")]
		public XmlRpcStruct Status() {
			return (XmlRpcStruct) Invoke("Status", new object[]{});
		}

		[XmlRpcMethod("service.GetVariableValues")]
		public XmlRpcStruct getVariableValues(string[] keyNames) {
			return (XmlRpcStruct) Invoke("getVariableValues", new object[]{keyNames});
		}

		/// <summary>
		/// Accepts object[] keys, not string[], and lists them after the callback and state. It
		/// passes the name "getVariableValues", so it shares that method's attribute, and the reply
		/// is read through EndRefreshVariableValues.
		/// </summary>
		public IAsyncResult BeginRefreshVariableValues(AsyncCallback callback, object asyncState, object[] keys) {
			return BeginInvoke("getVariableValues", new object[]{keys}, this, callback, asyncState);
		}

		public XmlRpcStruct EndRefreshVariableValues(IAsyncResult asr) {
			return (XmlRpcStruct) EndInvoke(asr);
		}

		[XmlRpcMethod("service.SetVariableValues")]
		public string setVariableValues(XmlRpcStruct nameValues) {
			return (string) Invoke("setVariableValues", new object[]{nameValues});
		}

		[XmlRpcMethod("service.ChangeAdminPassword")]
		public bool ChangeAdminPassword(string newPassword) {
			return (bool) Invoke("ChangeAdminPassword", new object[]{newPassword});
		}

		/// <summary>
		/// The new password comes after the callback and state, the reverse of where BeginInvoke
		/// expects its own callback arguments.
		/// </summary>
		public IAsyncResult BeginChangeAdminPassword(AsyncCallback callback, object asyncState, string newPassword) {
			return BeginInvoke("ChangeAdminPassword", new object[]{newPassword}, this, callback, asyncState);
		}

		public bool EndChangeAdminPassword(IAsyncResult asr) {
			return (bool) EndInvoke(asr);
		}

		[XmlRpcMethod("service.GetUsersRealtime")]
		[XmlRpcHideTelemetry]
		public Array getUsersRealtime(string firstCall) {
			return (Array) Invoke("getUsersRealtime", new object[]{firstCall});
		}
		
		[XmlRpcMethod("service.Restart")]
		public string Restart() {
			return (string) Invoke("Restart", new object[]{});
		}
		[XmlRpcMethod("service.StartTasks")]
		public string StartTasks(string taskFile, string taskParams)
		{
			// Both strings are sent as given, in the order taskFile, taskParams.
			return (string)Invoke("StartTasks", new object[] { taskFile, taskParams });
		}
		[XmlRpcMethod("service.GetDebug")]
		[XmlRpcHideTelemetry]
		public XmlRpcStruct getDebug(int counter) {
			return (XmlRpcStruct) Invoke("getDebug", new object[]{counter});
		}
		#endregion

		
	}
}

/*
 * Typed client calls for group administration: enabling groups, reading and updating group and
 * user settings, creating, deleting, renaming and checking users, plugin quotas, storage and
 * limits, certificates, space settings and user data listings. Each wrapper passes its arguments
 * in parameter order to Invoke under the C# method name and casts the reply. Most calls end with a
 * groupPass argument, but some send none. The Begin methods pass only the arguments and this
 * client, with no callback or state, so a caller waits on the returned IAsyncResult and then gives
 * it to the matching End method.
 */
using CookComputing.XmlRpc;
using System;
using xmlrpc;

namespace com.garmevan.rpc{
	public class NSGroupXmlRpc : A5ClientXmlRpc{
		/// <summary>
		/// The parameterless constructor gives the base nothing, so the URL and credentials come
		/// from elsewhere.
		/// </summary>
		public NSGroupXmlRpc() {
			
		}
		/// <summary>
		/// This overload gives no URL, so the endpoint comes from whatever the base uses by
		/// default.
		/// </summary>
		public NSGroupXmlRpc(string username, string password) : base(username, password){		
		}
		public NSGroupXmlRpc(string url, string username, string password) : base(url, username, password){		
		}

		[XmlRpcMethod("group.SetEnableDisable")]
		public string setEnableDisable(string groupName, bool enable, string groupPass) {
			// groupPass is sent last, after the group name and the enable flag.
			return (string) Invoke("setEnableDisable", new object[]{groupName, enable, groupPass});
		}


		[XmlRpcMethod("group.GetSettings")]
		public XmlRpcStruct getSettings(string groupName, string groupPass) {
			return (XmlRpcStruct) Invoke("getSettings", new object[]{groupName, groupPass});
		}

		public IAsyncResult BeginGetGroupSettings(string groupName, string groupPass){
			// No callback or state object is supplied, so completion is seen only through the
			// returned IAsyncResult, which must then go to EndGetGroupSettings.
			return BeginInvoke("getSettings", new object[]{groupName, groupPass}, this);
		}

		public XmlRpcStruct EndGetGroupSettings(IAsyncResult asr) {
			// The cast to XmlRpcStruct throws if the reply has another shape.
			var res = (XmlRpcStruct) EndInvoke(asr);
			return res;
		}


		[XmlRpcMethod("group.UpdateSettings")]
		public string updateSettings(string groupName, XmlRpcStruct settings, string groupPass) {
			return (string) Invoke("updateSettings", new object[]{groupName, settings, groupPass});
		}
		public IAsyncResult BeginUpdateGroupSettings(string groupName, XmlRpcStruct settings, string groupPass){
			// Like BeginGetGroupSettings, this supplies no callback, and the result must be passed
			// to EndUpdateGroupSettings, which casts it to string.
			return BeginInvoke("updateSettings", new object[]{groupName, settings, groupPass}, this);
		}		

		public string EndUpdateGroupSettings(IAsyncResult asr) {
			var res = (string) EndInvoke(asr);
			return res;
		}


		[XmlRpcMethod("group.GetUsersSettingsOnFS")]
		public XmlRpcStruct[] getSettingsOnFS(string groupName, string[] userNames, string[] fields, string groupPass) {
			// The fields array lists which settings to return for each user named in userNames.
			return (XmlRpcStruct[]) Invoke("getSettingsOnFS", new object[]{groupName, userNames, fields, groupPass});
		}

		[XmlRpcMethod("group.UpdateUsersSettingsOnFS")]
		public string updateSettingsOnFS(string groupName, string[] userNames, XmlRpcStruct settings, string groupPass) {
			return (string) Invoke("updateSettingsOnFS", new object[]{groupName, userNames, settings, groupPass});
		}



		[XmlRpcMethod("group.GetUsers")]
		public string[] getUsers(string groupName, string groupPass) {
			return (string[]) Invoke("getUsers", new object[]{groupName, groupPass});
		}

		[XmlRpcMethod("group.GetUserSettings")]
		public XmlRpcStruct getUserSettings(string groupName, string userName, string groupPass) {
			return (XmlRpcStruct) Invoke("getUserSettings", new object[]{groupName, userName, groupPass});
		}

		[XmlRpcMethod("group.GetUsersSettings")]
		public XmlRpcStruct[] getUsersSettings(string groupName, string[] userNames, string groupPass) {
			return (XmlRpcStruct[]) Invoke("getUsersSettings", new object[]{groupName, userNames, groupPass});
		}
		public IAsyncResult BeginGetUsersSettings(string groupName, string[] userNames, string groupPass) {
			// The reply is an array with one struct per entry, cast in EndGetUsersSettings.
			return BeginInvoke("getUsersSettings", new object[]{groupName, userNames, groupPass}, this);
		}

		public XmlRpcStruct[] EndGetUsersSettings(IAsyncResult asr) {
			var res = (XmlRpcStruct[]) EndInvoke(asr);
			return res;
		}

		[XmlRpcMethod("group.OverrideUserPassword")]
		public string overrideUserPassword(string groupName, string userName, string newPW, string groupPass) {
			return (string) Invoke("overrideUserPassword", new object[]{groupName, userName, newPW, groupPass});
		}

		[XmlRpcMethod("group.RenameAccount")]
		public string renameAccount(string accountGuid, string newName, string groupPass) {
			// This call identifies the account by accountGuid, not by group and user name.
			return (string) Invoke("renameAccount", new object[]{accountGuid, newName, groupPass});
		}

		[XmlRpcMethod("group.UpdateAccountNote")]
		public string UpdateAccountNote(string groupName, string accountGuid, string note) {
			// No groupPass is sent with this call; the order is group name, account guid, note.
			return (string)Invoke("UpdateAccountNote", new object[] { groupName, accountGuid, note });
		}

		[XmlRpcMethod("group.RenameGroup")]
		public string renameGroup(string fullPath, string newName, string groupPass) {
			// The group is addressed by its full path, not by a plain group name.
			return (string) Invoke("renameGroup", new object[]{fullPath, newName, groupPass});
		}

		[XmlRpcMethod("group.CreateUser")]
		public string createUser(string groupName, string userName, string userPassword, string userKey, int limit, string groupPass) {
			// The six arguments go out in parameter order, with limit as an int and groupPass
			// last.
			return (string) Invoke("createUser", new object[]{groupName, userName, userPassword, userKey, limit, groupPass});
		}

		[XmlRpcMethod("group.DeleteUsers")]
		public string deleteUsers(string groupName, string[] userNames, string groupPass, int? hoursOnSS, int? hoursOnMS) {
			// The two nullable hour counts are boxed into the array after groupPass. The
			// three-argument overload below sends no hour values at all.
			return (string) Invoke("deleteUsers", new object[]{groupName, userNames, groupPass, hoursOnSS, hoursOnMS});
		}
		[XmlRpcMethod("group.DeleteUsers")]
		public string deleteUsers(string groupName, string[] userNames, string groupPass) {
			return (string) Invoke("deleteUsers", new object[]{groupName, userNames, groupPass});
		}

		[XmlRpcMethod("group.CheckUsers")]
		public string[] checkUsers(string groupName, string[] userNames, string groupPass) {
			return (string[]) Invoke("checkUsers", new object[]{groupName, userNames, groupPass});
		}

		[XmlRpcMethod("group.AddPlugins")]
		public string addPlugins(string groupName, int pluginID, int quantity, string groupPass) {
			return (string) Invoke("addPlugins", new object[]{groupName, pluginID, quantity, groupPass});
		}

		[XmlRpcMethod("group.SetPluginToUnlimited")]
		public string setPluginToUnlimited(string groupName, int pluginID) {
			// No groupPass is sent, only the group name and the plugin ID.
			return (string) Invoke("setPluginToUnlimited", new object[]{groupName, pluginID});
		}

		[XmlRpcMethod("group.RemovePlugins")]
		public string removePlugins(string groupName, int pluginID, int quantity, string groupPass) {
			return (string) Invoke("removePlugins", new object[]{groupName, pluginID, quantity, groupPass});
		}

		[XmlRpcMethod("group.GetUsersStorageDetails")]
		public XmlRpcStruct[] getUsersStorageDetails(string groupName, string[] userNames, string groupPass) {
			return (XmlRpcStruct[]) Invoke("getUsersStorageDetails", new object[]{groupName, userNames, groupPass});
		}

		[XmlRpcMethod("group.UpdateUsersLimit")]
		public XmlRpcStruct[] updateUsersLimit(string groupName, string[] userNames, int newLimit, string groupPass) {
			// newLimit is sent once and applies to every name in userNames. The reply is cast to a
			// struct array.
			return (XmlRpcStruct[]) Invoke("updateUsersLimit", new object[]{groupName, userNames, newLimit, groupPass});
		}

		[XmlRpcMethod("group.UpdateUsersEnabled")]
		public string updateUsersEnabled(string groupName, string[] userNames, bool Enabled, string groupPass) {
			return (string) Invoke("updateUsersEnabled", new object[]{groupName, userNames, Enabled, groupPass});
		}

		[XmlRpcMethod("group.UpdateUsersType")]
		public XmlRpcStruct[] updateUsersType(string groupName, string[] userNames, bool paying, string groupPass) {
			// The boolean paying is sent as is, for all users in userNames.
			return (XmlRpcStruct[]) Invoke("updateUsersType", new object[]{groupName, userNames, paying, groupPass});
		}

		[XmlRpcMethod("group.GetPluginInformation")]
		public XmlRpcStruct[] getPluginInformation(string groupName, string groupPass) {
			return (XmlRpcStruct[]) Invoke("getPluginInformation", new object[]{groupName, groupPass});
		}

		[XmlRpcMethod("group.UploadCertificate")]
		public string uploadCertificate(string groupName, byte[] cert, string groupPass) {
			// The certificate bytes go as a single array argument between the group name and
			// groupPass.
			return (string) Invoke("uploadCertificate", new object[]{groupName, cert, groupPass});
		}

		[XmlRpcMethod("group.UploadSearchCertificate")]
		public string uploadSearchCertificate(string groupName, byte[] cert, string groupPass) {
			return (string) Invoke("uploadSearchCertificate", new object[]{groupName, cert, groupPass});
		}

		[XmlRpcMethod("group.GetUsersKeys")]
		public XmlRpcStruct[] getUsersKeys(string groupName, string groupPass) {
			return (XmlRpcStruct[]) Invoke("getUsersKeys", new object[]{groupName, groupPass});
		}

		[XmlRpcMethod("group.DeleteCertificate")]
		public string deleteCertificate(string groupName, string groupPass) {
			return (string) Invoke("deleteCertificate", new object[]{groupName, groupPass});
		}

		[XmlRpcMethod("group.AddRemovePluginsForUsers")]
		public XmlRpcStruct[] addRemovePluginsForUsers(string groupName, XmlRpcStruct[] pluginAddRemoveStruct, string groupPass) {
			// Each struct in pluginAddRemoveStruct travels as one element of a single array
			// argument.
			return (XmlRpcStruct[]) Invoke("addRemovePluginsForUsers", new object[]{groupName, pluginAddRemoveStruct, groupPass});
		}

		[XmlRpcMethod("group.SetMaximumSpace")]
		public string setMaximumSpace(string groupName, int size, string groupPass) {
			// size is an int, so the value sent is limited to the int range.
			return (string) Invoke("setMaximumSpace", new object[]{groupName, size, groupPass});
		}

		[XmlRpcMethod("group.GetFreeSpace")]
		public int getFreeSpace(string groupName, string groupPass) {
			// The reply is unboxed to int, so a reply of another type throws.
			return (int) Invoke("getFreeSpace", new object[]{groupName, groupPass});
		}

		[XmlRpcMethod("group.SetDefaultAccountSize")]
		public string setDefaultAccountSize(string groupName, int size, string groupPass) {
			return (string) Invoke("setDefaultAccountSize", new object[]{groupName, size, groupPass});
		}

		[XmlRpcMethod("group.GetUserDataList")]
		public XmlRpcStruct[] getUserDataList(string groupName, string userName, string groupPass) {
			return (XmlRpcStruct[]) Invoke("getUserDataList", new object[]{groupName, userName, groupPass});
		}
		public IAsyncResult BeginGetUserDataList(string groupName, string userName, string groupPass) {
			// There is no EndGetUserDataList overload just for this call. Its result is read
			// through EndGetUserDataList below, which casts it to XmlRpcStruct[].
			return BeginInvoke("getUserDataList", new object[]{groupName, userName, groupPass}, this);
		}

		[XmlRpcMethod("group.GetUserDataListPaged")]
		public XmlRpcStruct[] getUserDataListPaged(string groupName, string userName, int pageIndex, int pageSize) {
			// No groupPass is sent. pageIndex and pageSize are passed through unchanged, so their
			// base and range are whatever the remote call expects.
			return (XmlRpcStruct[]) Invoke("getUserDataListPaged", new object[] { groupName, userName, pageIndex, pageSize });
		}
		public IAsyncResult BeginGetUserDataListPaged(string groupName, string userName, int pageIndex, int pageSize) {
			// This paged variant also ends through EndGetUserDataList, because its synchronous
			// form returns the same XmlRpcStruct[] type.
			return BeginInvoke("getUserDataListPaged", new object[] { groupName, userName, pageIndex, pageSize }, this);
		}
		[XmlRpcMethod("group.CanConvertAccount")]
		public XmlRpcStruct CanConvertAccount(string groupName, string accountGuid) {
			// Takes no groupPass and returns a single struct, not an array.
			return (XmlRpcStruct)Invoke("CanConvertAccount", new object[] { groupName, accountGuid });
		}
		/// <summary>
		/// Serves both BeginGetUserDataList and BeginGetUserDataListPaged, since both replies are
		/// cast to XmlRpcStruct[]; passing a result from any other Begin call makes the cast throw.
		/// </summary>
		public XmlRpcStruct[] EndGetUserDataList(IAsyncResult asr) {
			var res = (XmlRpcStruct[]) EndInvoke(asr);
			return res;
		}
	}
}

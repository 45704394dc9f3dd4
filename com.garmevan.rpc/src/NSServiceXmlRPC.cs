/*
 * Exposes server administration calls over XML-RPC: groups, file, slave, storage and mirror
 * servers, user, group and role access, user moves, database and license actions, and reports.
 * Every method marked XmlRpcMethod passes its own C# name and its arguments to Invoke. That
 * method's attribute gives the wire name, which is under the service. prefix except for moveGroup.
 * The result is then cast to the method's declared return type. Each Begin method hands
 * BeginInvoke the name of one of those attributed methods, and its End partner casts EndInvoke's
 * result to that method's return type. A Begin call must therefore be finished by an End whose
 * cast matches the method it named. The URL and credentials are handed to the base class.
 */
using CookComputing.XmlRpc;
using System;
using System.Collections;
using System.Collections.Generic;

namespace com.garmevan.rpc
{
    public class NSServiceXmlRPC : NSFSCommonXmlRpc
    {
        /// <summary>
        /// All four arguments go straight to the base constructor, and forceBasicAuth is false
        /// unless the caller asks for it.
        /// </summary>
        public NSServiceXmlRPC(string url, string username, string password, bool forceBasicAuth = false)
            :base(url, username, password, forceBasicAuth)
        {
            // Asks for a persistent HTTP connection, so the many calls made through one instance
            // can share it rather than opening a new connection each time.
            this.KeepAlive = true;
        }

        /// <summary>
        /// Only the password is sent as a call argument; the username given at construction is not
        /// part of this call's parameters.
        /// </summary>
        [XmlRpcMethod("service.Login")]
        public string Login(string password)
        {
            return (string)Invoke("Login", new object[] { password });
        }

        [XmlRpcMethod("service.GetGroups")]
        public string[] getGroups(string groupPass)
        {
            return (string[])Invoke("getGroups", new object[] { groupPass });
        }

        /// <summary>
        /// The Refresh and Get Begin methods further down reach the server through methods like
        /// this one, which BeginRefreshGroups names as its target.
        /// </summary>
        [XmlRpcMethod("service.GetSubGroups")]
        public string[] getSubGroups(string parentGroup, string groupPass)
        {
            return (string[])Invoke("getSubGroups", new object[] { parentGroup, groupPass });
        }

        [XmlRpcMethod("service.GetGroupsForUser")]
        public string[] getGroupsForUser(string username)
        {
            return (string[])Invoke("getGroupsForUser", new object[] { username });
        }

        /// <summary>
        /// Runs getSubGroups asynchronously, sending an empty string as groupPass rather than
        /// taking one from the caller. Finish it with EndRefreshGroups, whose string[] cast matches
        /// getSubGroups' return type.
        /// </summary>
        public IAsyncResult BeginRefreshGroups(AsyncCallback callback, object asyncState, string parentGroup)
        {
            return BeginInvoke("getSubGroups", new object[] { parentGroup, "" }, this, callback, asyncState, null);
        }

        public string[] EndRefreshGroups(IAsyncResult asr)
        {
            return (string[])EndInvoke(asr);
        }

        /// <summary>
        /// The whole name array travels as one XML-RPC array parameter, not as one parameter per
        /// group.
        /// </summary>
        [XmlRpcMethod("service.GetGroupsSettings")]
        public XmlRpcStruct[] getGroupsSettings(string[] GroupNames)
        {
            return (XmlRpcStruct[])Invoke("getGroupsSettings", new object[] { GroupNames });
        }

        [XmlRpcMethod("service.GetGroupsInfo")]
        public XmlRpcStruct[] getGroupsInfo(string parentGroupPath)
        {
            return (XmlRpcStruct[])Invoke("getGroupsInfo", new object[] { parentGroupPath });
        }

        /// <summary>
        /// Pairs with EndGetGroupsSettings, which applies the same XmlRpcStruct[] cast as
        /// getGroupsSettings.
        /// </summary>
        public IAsyncResult BeginGetGroupsSettings(AsyncCallback callback, object asyncState, string[] GroupNames)
        {
            return BeginInvoke("getGroupsSettings", new object[] { GroupNames }, this, callback, asyncState, null);
        }

        public XmlRpcStruct[] EndGetGroupsSettings(IAsyncResult asr)
        {
            return (XmlRpcStruct[])EndInvoke(asr);
        }

        [XmlRpcMethod("service.AddGroup")]
        public string addGroup(string groupName, string createKey, string password)
        {
            return (string)Invoke("addGroup", new object[] { groupName, createKey, password });
        }

        [XmlRpcMethod("service.AddAdminGroup")]
        public string addAdminGroup(string groupName, string createKey, string password)
        {
            return (string)Invoke("addAdminGroup", new object[] { groupName, createKey, password });
        }

        /// <summary>
        /// Unlike most calls here, this one returns an int, so the result is unboxed rather than
        /// cast to string.
        /// </summary>
        [XmlRpcMethod("service.AddGroupInfo")]
        public int addGroupInfo(XmlRpcStruct groupInfo, string groupPass)
        {
            return (int)Invoke("addGroupInfo", new object[] { groupInfo, groupPass });
        }

        /// <summary>
        /// No callback or state is passed, so the caller must wait on or poll the returned
        /// IAsyncResult and then call EndAddGroupInfo.
        /// </summary>
        public IAsyncResult BeginAddGroupInfo(XmlRpcStruct groupInfo, string groupPass)
        {
            return BeginInvoke("addGroupInfo", new object[] { groupInfo, groupPass }, this, null, null, null);
        }

        public string EndAddGroupInfo(IAsyncResult asr)
        {
            // The int from addGroupInfo is formatted with the invariant culture, so the result
            // does not depend on the current culture; for example, -5 always becomes "-5".
            string res = ((int)EndInvoke(asr)).ToString(System.Globalization.CultureInfo.InvariantCulture);
            return res;
        }

        [XmlRpcMethod("service.RemoveGroup")]
        public string removeGroup(string GroupName)
        {
            return (string)Invoke("removeGroup", new object[] { GroupName });
        }

        /// <summary>
        /// This is the only call in the class whose wire name is under the group. prefix instead of
        /// service.
        /// </summary>
        [XmlRpcMethod("group.MoveGroup")]
        public string moveGroup(string GroupName, string adminGroup)
        {
            return (string)Invoke("moveGroup", new object[] { GroupName, adminGroup });
        }

        [XmlRpcMethod("service.GetFileServers")]
        public string[] getFileServers(string groupPass)
        {
            return (string[])Invoke("getFileServers", new object[] { groupPass });
        }

        [XmlRpcMethod("service.GetSlaveServers")]
        public string[] getSlaveServers(string groupPass)
        {
            return (string[])Invoke("getSlaveServers", new object[] { groupPass });
        }

        /// <summary>
        /// Both ports are C# ints, so they go out as XML-RPC integers next to the two address
        /// strings.
        /// </summary>
        [XmlRpcMethod("service.OverrideServerIp")]
        public string OverrideServerIp(string ip, int port, string newIp, int newPort)
        {
            return (string)Invoke("OverrideServerIp", new object[] { ip, port, newIp, newPort });
        }

        /// <summary>
        /// This overload sends an empty string as the filter; the other overload passes the
        /// caller's filter. Either one is finished with EndRefreshServers.
        /// </summary>
        public IAsyncResult BeginRefreshFileServers(AsyncCallback callback, object asyncState)
        {
            return BeginInvoke("getFileServers", new object[] { "" }, this, callback, asyncState, null);
        }

        public IAsyncResult BeginRefreshFileServers(string filter, AsyncCallback callback, object asyncState)
        {
            return BeginInvoke("getFileServers", new object[] { filter }, this, callback, asyncState, null);
        }

        /// <summary>
        /// Sends an empty string as groupPass to getSlaveServers and is also finished with
        /// EndRefreshServers.
        /// </summary>
        public IAsyncResult BeginRefreshSlaveServers(AsyncCallback callback, object asyncState)
        {
            return BeginInvoke("getSlaveServers", new object[] { "" }, this, callback, asyncState, null);
        }

        /// <summary>
        /// One End method serves both file and slave server refreshes, because getFileServers and
        /// getSlaveServers both return string[].
        /// </summary>
        public string[] EndRefreshServers(IAsyncResult asr)
        {
            return (string[])EndInvoke(asr);
        }

        [XmlRpcMethod("service.GetStorageServers")]
        public XmlRpcStruct[] getStorageServers()
        {
            return (XmlRpcStruct[])Invoke("getStorageServers", new object[] { });
        }

        public IAsyncResult BeginGetStorageServers(AsyncCallback callback, object asyncState)
        {
            return BeginInvoke("getStorageServers", new object[] { }, this, callback, asyncState, null);
        }

        public XmlRpcStruct[] EndGetStorageServers(IAsyncResult asr)
        {
            return (XmlRpcStruct[])EndInvoke(asr);
        }

        /// <summary>
        /// Sends the fixed string "x" as groupPass, whereas the synchronous getAllServers takes
        /// groupPass from its caller. Finish it with EndGetAllServers.
        /// </summary>
        public IAsyncResult BeginGetAllServers(AsyncCallback callback, object asyncState)
        {
            return BeginInvoke("getAllServers", new object[] { "x" }, this, callback, asyncState, null);
        }

        [XmlRpcMethod("service.GetAllServers")]
        public XmlRpcStruct[] getAllServers(string groupPass)
        {
            return (XmlRpcStruct[])Invoke("getAllServers", new object[] { groupPass });
        }

        public XmlRpcStruct[] EndGetAllServers(IAsyncResult asr)
        {
            return (XmlRpcStruct[])EndInvoke(asr);
        }

        /// <summary>
        /// Takes no arguments, like getMirrorServers, and is finished with EndGetMirrorServers.
        /// </summary>
        public IAsyncResult BeginGetMirrorServers(AsyncCallback callback, object asyncState)
        {
            return BeginInvoke("getMirrorServers", new object[] { }, this, callback, asyncState, null);
        }

        [XmlRpcMethod("service.GetMirrorServers")]
        public XmlRpcStruct[] getMirrorServers()
        {
            return (XmlRpcStruct[])Invoke("getMirrorServers", new object[] { });
        }

        public XmlRpcStruct[] EndGetMirrorServers(IAsyncResult asr)
        {
            return (XmlRpcStruct[])EndInvoke(asr);
        }

        [XmlRpcMethod("service.UpdateStorageServer")]
        public string updateStorageServer(XmlRpcStruct serverInfo)
        {
            return (string)Invoke("updateStorageServer", new object[] { serverInfo });
        }

        [XmlRpcMethod("service.GetPluginInformation")]
        public XmlRpcStruct[] getPluginInformation(string groupPass)
        {
            return (XmlRpcStruct[])Invoke("getPluginInformation", new object[] { groupPass });
        }

        [XmlRpcMethod("service.TestSmtp")]
        public string testSmtp()
        {
            return (string)Invoke("testSmtp", new object[] { });
        }

        [XmlRpcMethod("service.MailReport")]
        public string mailReport(string key)
        {
            return (string)Invoke("mailReport", new object[] { key });
        }
        [XmlRpcMethod("service.AddFileServer")]
        public string addFileServer(XmlRpcStruct serverSettings)
        {
            return (string)Invoke("addFileServer", new object[] { serverSettings });
        }
        [XmlRpcMethod("service.CheckServers")]
        public string checkServers()
        {
            return (string)Invoke("checkServers", new object[] { });
        }

        [XmlRpcMethod("service.MonitorServer")]
        public string monitorServer(XmlRpcStruct serverSettings)
        {
            return (string)Invoke("monitorServer", new object[] { serverSettings });
        }

        public XmlRpcStruct[] EndmonitorServer(IAsyncResult asr)
        {
            return (XmlRpcStruct[])EndInvoke(asr);
        }

        [XmlRpcMethod("service.AddSlaveAccountServer")]
        public string addSlaveAccountServer(XmlRpcStruct serverSettings)
        {
            return (string)Invoke("addSlaveAccountServer", new object[] { serverSettings });
        }

        [XmlRpcMethod("service.RemoveFileServer")]
        public string removeFileServer(XmlRpcStruct fileServerSettings)
        {
            return (string)Invoke("removeFileServer", new object[] { fileServerSettings });
        }
        [XmlRpcMethod("service.RemoveSlaveServer")]
        public string removeSlaveServer(XmlRpcStruct slaveServerSettings)
        {
            return (string)Invoke("removeSlaveServer", new object[] { slaveServerSettings });
        }

        [XmlRpcMethod("service.RemoveServer")]
        public string removeServer(XmlRpcStruct serverSettings)
        {
            return (string)Invoke("removeServer", new object[] { serverSettings });
        }

        [XmlRpcMethod("service.BackupDatabase")]
        public string backupDatabase()
        {
            return (string)Invoke("backupDatabase", new object[] { });
        }
        [XmlRpcMethod("service.RestoreDatabase")]
        public string restoreDatabase()
        {
            return (string)Invoke("restoreDatabase", new object[] { });
        }

        [XmlRpcMethod("service.UpdateLicenseInfo")]
        public string updateLicenseInfo()
        {
            return (string)Invoke("updateLicenseInfo", new object[] { });
        }

        [XmlRpcMethod("service.GetActivationURL")]
        public string getActivationURL()
        {
            return (string)Invoke("getActivationURL", new object[] { });
        }

        /// <summary>
        /// The byte array goes out as an XML-RPC base64 value, so the whole file is held in memory
        /// and sent in a single request.
        /// </summary>
        [XmlRpcMethod("service.UploadFile")]
        public string UploadFile(string filename, byte[] fileData)
        {
            return (string)Invoke("UploadFile", new object[] { filename, fileData });
        }

        [XmlRpcMethod("service.DownloadCRL")]
        public string DownloadCRL()
        {
            return (string)Invoke("DownloadCRL", new object[] { });
        }

        /// <summary>
        /// The six values are sent positionally, so their order here must match what the server
        /// expects.
        /// </summary>
        [XmlRpcMethod("service.AddUserAccess2")]
        public string AddUserAccess2(string userName, string fullName, string description, string password, bool admin, string adminGroup)
        {
            return (string)Invoke("AddUserAccess2", new object[] { userName, fullName, description, password,  admin,  adminGroup });
        }

        [XmlRpcMethod("service.AddUserAccess3")]
        public string AddUserAccess3(string userName, CreateUserAccessInfo createuserinfo)
        {
            // The CreateUserAccessInfo value is passed to Invoke as the second argument, right
            // after the user name.
            return (string)Invoke("AddUserAccess3", new object[] { userName, createuserinfo });
        }

        [XmlRpcMethod("service.GetUserAccess")]
        public XmlRpcStruct[] GetUserAccess()
        {
            return (XmlRpcStruct[])Invoke("GetUserAccess", new object[] { });
        }
        [XmlRpcMethod("service.GetClassicUserAccess")]
        public XmlRpcStruct[] GetClassicUserAccess()
        {
            return (XmlRpcStruct[])Invoke("GetClassicUserAccess", new object[] { });
        }

        /// <summary>
        /// userType is sent as an XML-RPC integer together with the filter string.
        /// </summary>
        [XmlRpcMethod("service.GetUserAccessFiltered")]
        public XmlRpcStruct[] GetUserAccessFiltered(int userType, string filter)
        {
            return (XmlRpcStruct[])Invoke("GetUserAccessFiltered", new object[] { userType, filter });
        }

        [XmlRpcMethod("service.GetTenantUserAccess")]
        public XmlRpcStruct[] GetTenantUserAccess()
        {
            return (XmlRpcStruct[])Invoke("GetTenantUserAccess", new object[] { });
        }

        [XmlRpcMethod("service.RemoveUserAccess")]
        public string RemoveUserAccess(string userName)
        {
            return (string)Invoke("RemoveUserAccess", new object[] { userName });
        }

        [XmlRpcMethod("service.EditUserAccess")]
        public string EditUserAccess(string userName, XmlRpcStruct nameValues)
        {
            return (string)Invoke("EditUserAccess", new object[] { userName, nameValues });
        }

        [XmlRpcMethod("service.AddGroupAccess")]
        public string AddGroupAccess(string groupName, string description)
        {
            return (string)Invoke("AddGroupAccess", new object[] { groupName, description });
        }

        [XmlRpcMethod("service.GetGroupAccess")]
        public XmlRpcStruct[] GetGroupAccess()
        {
            return (XmlRpcStruct[])Invoke("GetGroupAccess", new object[] { });
        }
        [XmlRpcMethod("service.GetAdminBackupGroups")]
        public string[] GetAdminBackupGroups()
        {
            return (string[])Invoke("GetAdminBackupGroups", new object[] { });
        }

        [XmlRpcMethod("service.GetAdminBackupGroupsV2")]
        public XmlRpcStruct[] GetAdminBackupGroupsV2()
        {
            return (XmlRpcStruct[])Invoke("GetAdminBackupGroupsV2", new object[] { });
        }

        [XmlRpcMethod("service.RemoveGroupAccess")]
        public string RemoveGroupAccess(string groupName)
        {
            return (string)Invoke("RemoveGroupAccess", new object[] { groupName });
        }

        [XmlRpcMethod("service.EditGroupAccess")]
        public string EditGroupAccess(string userName, XmlRpcStruct nameValues)
        {
            return (string)Invoke("EditGroupAccess", new object[] { userName, nameValues });
        }

        [XmlRpcMethod("service.AddUsersToGroupsAccess")]
        public string AddUsersToGroupsAccess(string[] accessUserNames, string[] accessGroupNames)
        {
            return (string)Invoke("AddUsersToGroupsAccess", new object[] { accessUserNames, accessGroupNames });
        }

        [XmlRpcMethod("service.RemoveUsersFromGroupsAccess")]
        public string RemoveUsersFromGroupsAccess(string[] accessUserNames, string[] accessGroupNames)
        {
            return (string)Invoke("RemoveUsersFromGroupsAccess", new object[] { accessUserNames, accessGroupNames });
        }

        [XmlRpcMethod("service.AddRoleAccess")]
        public string AddRoleAccess(string roleName, string description)
        {
            return (string)Invoke("AddRoleAccess", new object[] { roleName, description });
        }

        [XmlRpcMethod("service.AddRightsToRoleAccess")]
        public string AddRightsToRoleAccess(string[] rights, string roleName)
        {
            return (string)Invoke("AddRightsToRoleAccess", new object[] { rights, roleName });
        }

        [XmlRpcMethod("service.GetRoleAccess")]
        public XmlRpcStruct[] GetRoleAccess()
        {
            return (XmlRpcStruct[])Invoke("GetRoleAccess", new object[] { });
        }

        [XmlRpcMethod("service.RemoveRightsFromRoleAccess")]
        public string RemoveRightsFromRoleAccess(string[] accessRightNames, string accessRole)
        {
            return (string)Invoke("RemoveRightsFromRoleAccess", new object[] { accessRightNames, accessRole });
        }

        [XmlRpcMethod("service.EditRoleAccess")]
        public string EditRoleAccess(string roleName, XmlRpcStruct nameValues)
        {
            return (string)Invoke("EditRoleAccess", new object[] { roleName, nameValues });
        }

        [XmlRpcMethod("service.RemoveRoleAccess")]
        public string RemoveRoleAccess(string roleName)
        {
            return (string)Invoke("RemoveRoleAccess", new object[] { roleName });
        }

        /// <summary>
        /// Both arrays are sent positionally: group names first, then the permission structs.
        /// </summary>
        [XmlRpcMethod("service.ModifyPermissionsForBackupGroups")]
        public string ModifyPermissionsForBackupGroups(string[] groupNames, XmlRpcStruct[] permissions)
        {
            return (string)Invoke("ModifyPermissionsForBackupGroups", new object[] { groupNames, permissions });
        }

        /// <summary>
        /// No callback or state is passed, so the caller must wait on or poll the IAsyncResult and
        /// then call EndGetBackupGroupsPermissions. That method casts to XmlRpcStruct[], matching
        /// GetBackupGroupsPermissions.
        /// </summary>
        public IAsyncResult BeginGetBackupGroupsPermissions(string[] groupNames)
        {
            return BeginInvoke("GetBackupGroupsPermissions", new object[] { groupNames }, this, null, null, null);
        }

        public XmlRpcStruct[] EndGetBackupGroupsPermissions(IAsyncResult asr)
        {
            return (XmlRpcStruct[])EndInvoke(asr);
        }

        [XmlRpcMethod("service.GetBackupGroupsPermissions")]
        public XmlRpcStruct[] GetBackupGroupsPermissions(string[] groupNames)
        {
            return (XmlRpcStruct[])Invoke("GetBackupGroupsPermissions", new object[] { groupNames });
        }

        /// <summary>
        /// The synchronous form uses default invoke options, unlike BeginSPLogin.
        /// </summary>
        [XmlRpcMethod("service.SPLogin")]
        public XmlRpcStruct SPLogin()
        {
            return (XmlRpcStruct)Invoke("SPLogin", new object[] {});
        }

        [XmlRpcMethod("service.UpdateUserAccessBrands")]
        public string UpdateUserAccessBrands(string userName, string[] brandIds)
        {
            return (string)Invoke("UpdateUserAccessBrands", new object[] { userName, brandIds });
        }

        [XmlRpcMethod("service.ChangePassword")]
        public string ChangePassword(string newPassword)
        {
            // The username stored by the base class is checked before any request is sent. The
            // check ignores case, so "Admin" or "ADMIN" also throw and nothing reaches the server.
            if (username.Equals("admin", StringComparison.OrdinalIgnoreCase))
            {
                throw new Exception("The 'admin' user may not change his password like this.");
            }
            return (string)Invoke("ChangePassword", new object[] { newPassword });
        }

        public IAsyncResult BeginSPLogin(AsyncCallback callback, object asyncState)
        {
            // The other Begin methods in this class pass null options; this is the only one that
            // supplies an InvokeOptions value, with DisableHttpAutoRedirect set.
            InvokeOptions opts = new InvokeOptions();
            opts.DisableHttpAutoRedirect = true;
            return BeginInvoke("SPLogin", new object[] { }, this, callback, asyncState, opts);
        }

        public XmlRpcStruct EndSPLogin(IAsyncResult asr)
        {
            return (XmlRpcStruct)EndInvoke(asr);
        }

        /// <summary>
        /// The result comes back as an untyped Array, so callers must cast each element themselves.
        /// The DateTime argument goes out as an XML-RPC dateTime.iso8601 value.
        /// </summary>
        [XmlRpcMethod("service.GetReportRecords")]
        public Array getReportRecords(DateTime after, string pref)
        {
            return (Array)Invoke("getReportRecords", new object[] { after, pref });
        }

        [XmlRpcMethod("service.UpdateUsersFSIP")]
        public string updateUsersFSIP(string groupName, string[] userNames, string fileServerIPandPort)
        {
            return (string)Invoke("updateUsersFSIP", new object[] { groupName, userNames, fileServerIPandPort });
        }

        [XmlRpcMethod("service.MoveUsers")]
        public string MoveUsers(string newFS, string[] users)
        {
            return (string)Invoke("MoveUsers", new object[] { newFS, users });
        }

        /// <summary>
        /// Same call as MoveUsers, plus a poolPassword sent as the third argument.
        /// </summary>
        [XmlRpcMethod("service.MoveUsers2")]
        public string MoveUsers2(string newFS, string[] users, string poolPassword)
        {
            return (string)Invoke("MoveUsers2", new object[] { newFS, users, poolPassword});
        }

        
        [XmlRpcMethod("service.MoveUsersToGroup")]
        public XmlRpcStruct[] MoveUsersToGroup(string oldGroup, string newGroup, string[] users)
        {
                return (XmlRpcStruct[])Invoke("MoveUsersToGroup", new object[] { oldGroup, newGroup, users });
        }

        
        /// <summary>
        /// Same as MoveUsersToGroup, plus a flag sent as the fourth argument.
        /// </summary>
        [XmlRpcMethod("service.MoveUsersToGroupWithPlugins")]
        public XmlRpcStruct[] MoveUsersToGroupWithPlugins(string oldGroup, string newGroup, string[] users, bool moveLicences)
        {
                return (XmlRpcStruct[])Invoke("MoveUsersToGroupWithPlugins", new object[] { oldGroup, newGroup, users, moveLicences });
        }

        #region Reporting methods
        // Reports
        [XmlRpcMethod("service.GetAuditTrail")]
        public XmlRpcStruct[] getAuditTrail(DateTime afterDate, string auditType)
        {
            return (XmlRpcStruct[])Invoke("getAuditTrail", new object[] { afterDate, auditType });
        }

        [XmlRpcMethod("service.GetSEBackupAnalysis")]
        public XmlRpcStruct[] getSEBackupAnalysis()
        {
            return (XmlRpcStruct[])Invoke("getSEBackupAnalysis", new object[] { });
        }

        [XmlRpcMethod("service.GetUserDataList")]
        public XmlRpcStruct[] getUserDataList()
        {
            return (XmlRpcStruct[])Invoke("getUserDataList", new object[] { });
        }

        /// <summary>
        /// The name given to Invoke is this C# method's name, doRetrieveFiles. Its attribute sends
        /// the call over the wire as service.RetrieveFiles.
        /// </summary>
        [XmlRpcMethod("service.RetrieveFiles")]
        public XmlRpcStruct doRetrieveFiles(string[] fileNames)
        {
            return (XmlRpcStruct)Invoke("doRetrieveFiles", new object[1] { fileNames });
        }
        /// <summary>
        /// Turns the struct returned by doRetrieveFiles into a list sorted by key. An empty struct
        /// gives an empty list.
        /// </summary>
        public SortedList<string, byte[]> retrieveFiles(string[] fileNames)
        {
            var xmlrpcStructResult = doRetrieveFiles(fileNames);
            var sortedList = new SortedList<string, byte[]>();
            // The cast works because XmlRpcStruct derives from Hashtable. A key that is not a
            // string, or a value that is not a byte array, throws InvalidCastException partway
            // through.
            foreach (DictionaryEntry entry in (Hashtable)xmlrpcStructResult)
            {
                // SortedList orders keys with the default string comparer, so keys "b.txt" and
                // "a.txt" come out as "a.txt" first.
                sortedList.Add((string)entry.Key, (byte[])entry.Value);
            }
            return sortedList;
        }
        #endregion
    }


}

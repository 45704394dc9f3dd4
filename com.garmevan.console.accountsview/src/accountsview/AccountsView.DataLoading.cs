/*
 * Wraps the XML-RPC calls that read and change collections, admin groups, users, licences,
 * certificates and access lists, and turns their replies into Gtk tree stores for the accounts
 * view. Some calls start asynchronously, wait behind a WaitVisually object and then collect the
 * reply with the matching End call; others call the proxy directly. loadGroups fetches the child
 * groups of a left-tree row, caches one summary TreeStore per group path in _groupStores and
 * appends child rows to _leftTreeStore; rebuildGroupTree recreates nested admin-group rows from
 * those cached stores without another fetch. Licence stores are cached too, in _spLicencesStore
 * and _groupLicenceStores, and orderLicences sorts them. OnLeftTreeSelectionChanged reads the
 * selected row's level and calls these loaders to switch panels.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Gdk;
using CookComputing.XmlRpc;
using com.garmevan.console.common;
using com.garmevan.console.guiutil;
using com.garmevan.console.framework;
using com.garmevan.console.backupagentsview;
using com.garmevan.rpc;
using Gtk;

namespace com.garmevan.console.accountsview
{
    public partial class AccountsView : ViewPlugin
    
    {
        #region Private methods
        /// <summary>
        /// Fetches all user details using the supplied criteria from BelbeNo.
        /// </summary>
        /// <param name="groupName">Collection name</param>
        /// <param name="userName">Account name pattern</param>
        /// <returns></returns>
        private XmlRpcStruct[] fetchAllUsersDetails(string groupName, string userName)
        {
            NSGroupXmlRpc groupRPC = GetNSGroupXmlRpc();
            // The third argument is the literal "showExtraFields" only when the showExtraFields
            // flag is set, and an empty string otherwise.
            IAsyncResult iar = groupRPC.BeginGetUserDataList(groupName, userName, showExtraFields ? "showExtraFields" : String.Empty);
            // The WaitVisually instance is created only for its constructor's effect on iar and
            // the main window, then discarded; the End call after it collects the reply.
            new WaitVisually(iar, MainWindow);
			return groupRPC.EndGetUserDataList(iar);
        }
        
        
        /// <summary>
        /// Unlike the unpaged fetch, this can return null when the user cancels the wait, so
        /// callers must tell null apart from an empty array.
        /// </summary>
        private XmlRpcStruct[] fetchAllUsersDetailsPaged(string groupName, string userName, int pageIndex, int pageSize)
        {
            NSGroupXmlRpc groupRPC = GetNSGroupXmlRpc();
            // NOTE: Extra fields are disabled for paged fetching currently.
            IAsyncResult iar = groupRPC.BeginGetUserDataListPaged(groupName, userName, pageIndex, pageSize);
            try
            {
                // For page 2 of 50 rows the message reads "Loading page 2 (50 rows)...";
                // allowCancel lets the constructor end with OperationCanceledException, which is
                // caught below.
                new WaitVisually(iar, MainWindow, String.Format("Loading page {0} ({1} rows)...", pageIndex, pageSize), allowCancel: true);
            }
            catch (OperationCanceledException)
            {
                // On cancel the End call is skipped entirely and no reply is collected for this
                // request.
                return null;
            }
            XmlRpcStruct[] result = groupRPC.EndGetUserDataList(iar);
            return result;
        }


        private void updateGroupDetails(string groupName, XmlRpcStruct settings)
        {
            NSGroupXmlRpc groupRPC = GetNSGroupXmlRpc();
            // Blocks behind the visual wait and then completes the update with
            // EndUpdateGroupSettings; nothing is returned, so success is only the absence of an
            // exception.
            IAsyncResult iar = groupRPC.BeginUpdateGroupSettings(groupName, settings, String.Empty);
            new WaitVisually(iar, MainWindow);
            groupRPC.EndUpdateGroupSettings(iar);
        }
        /// <summary>
        /// This overload and the next one call the proxy synchronously; the second also forwards
        /// the two optional hour counts exactly as given, null included.
        /// </summary>
        private static void deleteUsers(string groupName, string[] userNames)
        {
            NSGroupXmlRpc groupRPC = GetNSGroupXmlRpc();
            groupRPC.deleteUsers(groupName, userNames, String.Empty);
        }

        /// <remarks>Documented at the server side.</remarks>
        private static void deleteUsers(string groupName, string[] userNames, int? hoursOnSS, int? hoursOnMS)
        {
            NSGroupXmlRpc groupRPC = GetNSGroupXmlRpc();
            groupRPC.deleteUsers(groupName, userNames, String.Empty, hoursOnSS, hoursOnMS);
        }


        /// <summary>
        /// The per-user structs returned by the server are passed back unchanged to the caller.
        /// </summary>
        private static XmlRpcStruct[] updateUsersLimit(string groupName, string[] userNames, int newLimit)
        {
            NSGroupXmlRpc groupRPC = GetNSGroupXmlRpc();
            return groupRPC.updateUsersLimit(groupName, userNames, newLimit, String.Empty);
        }

        /// <summary>
        /// paying is forwarded as a plain flag; the server's per-user structs are returned
        /// unchanged.
        /// </summary>
        private static XmlRpcStruct[] updateUsersType(string groupName, string[] userNames, bool paying)
        {
            NSGroupXmlRpc groupRPC = GetNSGroupXmlRpc();
            return groupRPC.updateUsersType(groupName, userNames, paying, String.Empty);
        }

        private static void updateUsersEnabled(string groupName, string[] userNames, bool enabled)
        {
            NSGroupXmlRpc groupRPC = GetNSGroupXmlRpc();
            groupRPC.updateUsersEnabled(groupName, userNames, enabled, String.Empty);
        }

        /// <remarks>Documented at the server side.</remarks>
        private static bool updateUsersFSIP(string groupName, string[] userNames, string fileServerIPandPort)
        {
            // Goes through the service endpoint rather than the group endpoint. The result is true
            // only when the reply equals "OK" exactly (ordinal, case-sensitive); any other reply,
            // null included, gives false.
            NSServiceXmlRPC groupRPC = GetNSServiceXmlRPC();
            return groupRPC.updateUsersFSIP(groupName, userNames, fileServerIPandPort) == "OK";
        }

        /// <summary>
        /// Fetches licence details for a group.
        /// </summary>
        /// <param name="groupName">Group/collection name</param>
        public static XmlRpcStruct[] fetchGroupLicenceDetails(string groupName)
        {
            // Used both by getLicences for users who are not admins and by newLicencesGroupStore
            // for a group and its parent.
            NSGroupXmlRpc groupRPC = GetNSGroupXmlRpc();
            XmlRpcStruct[] details = groupRPC.getPluginInformation(groupName, String.Empty);
            return details;
        }

        /// <summary>
        /// Adds plugins to groups.
        /// </summary>
        /// <param name="groupName">Collection name</param>
        /// <param name="pluginID">ID of plugin</param>
        private static void addPlugins(string groupName, int pluginID, int quantity)
        {
            NSGroupXmlRpc groupRPC = GetNSGroupXmlRpc();
            groupRPC.addPlugins(groupName, pluginID, quantity, String.Empty);
        }
        
        /// <summary>
        /// Sets a plugin to unlimited for a group.
        /// </summary>
        /// <param name="groupName">Collection name</param>
        /// <param name="pluginID">ID of plugin</param>
        private static void setPluginToUnlimited(string groupName, int pluginID)
        {
            // Unlike the neighbouring plugin calls, this one passes no trailing empty-string
            // argument.
            NSGroupXmlRpc groupRPC = GetNSGroupXmlRpc();
            groupRPC.setPluginToUnlimited(groupName, pluginID);
        }


        /// <summary>
        /// Removes plugins from groups.
        /// </summary>
        /// <param name="groupName">Collection name</param>
        /// <param name="pluginID">ID of plugin</param>
        /// <param name="quantity">Quantity to remove</param>
        private static void removePlugins(string groupName, int pluginID, int quantity)
        {
            NSGroupXmlRpc groupRPC = GetNSGroupXmlRpc();
            groupRPC.removePlugins(groupName, pluginID, quantity, String.Empty);
        }

        private static XmlRpcStruct[] fetchKeys(string groupName)
        {
            NSGroupXmlRpc groupRPC = GetNSGroupXmlRpc();
            return groupRPC.getUsersKeys(groupName, String.Empty);
        }

        private static void deleteCertificate(string groupName)
        {
            NSGroupXmlRpc groupRPC = GetNSGroupXmlRpc();
            groupRPC.deleteCertificate(groupName, String.Empty);
        }
        
        ///<summary> Gets the licences of this plugin server.</summary>
        private static XmlRpcStruct[] fetchLicenceDetails()
        {
            // Server-wide licence list; getLicences uses it only when the active user is an admin
            // or a group admin.
            NSServiceXmlRPC groupRPC = GetNSServiceXmlRPC();
            return groupRPC.getPluginInformation(String.Empty);
        }


        private static void removeGroup(string groupName)
        {
            NSServiceXmlRPC groupRPC = GetNSServiceXmlRPC();
            groupRPC.removeGroup(groupName);
        }


        internal static string moveGroup(string groupName, string adminGroup)
        {
            NSServiceXmlRPC groupRPC = GetNSServiceXmlRPC();
            // The server's string reply is returned as is, without interpretation.
            return groupRPC.moveGroup(groupName, adminGroup);
        }

        /// <summary>
        /// Adds a group or an admin group and sets its space limits.
        /// </summary>
        /// <param name="createKey"><em>Is now also used if the group is an admin group.</em></param>
        private static void addGroup(string groupName, string createKey, string password, int maxTotal, int defAccSize, bool adminGroup)
        {
            // Two steps on two endpoints: the group is created first, then its space limits are
            // set. If a later call throws, the group already exists on the server. createKey is
            // passed for both group kinds.
            NSServiceXmlRPC service = GetNSServiceXmlRPC();
            if (adminGroup) service.addAdminGroup(groupName, createKey, password);
            else service.addGroup(groupName, createKey, password);
            NSGroupXmlRpc server = GetNSGroupXmlRpc();
            server.setMaximumSpace(groupName, maxTotal, String.Empty);
            // Admin groups get no default account size, so defAccSize is ignored for them.
            if (!adminGroup)
                server.setDefaultAccountSize(groupName, defAccSize, String.Empty);
        }

        /// <param name="pools">Storage pool ids</param>
        /// <param name="defaultBackupServer">Default backup server, can be "Any" or "Resident"</param>
        /// <param name="defaultStoragePoolId">Storage pool id. Overrides 'defaultBackupServer'.</param>
        private static int addGroupInfo(
            string groupName,
            string password,
            string createKey,
            int maxTotalSpace,
            int defaultAccountSize,
            bool isAdminGroup,
            string defaultBackupServer,
            int? defaultStoragePoolId,
            int[] pools)
        {
            // A single call carries all settings in one struct; the password is sent as a separate
            // argument and is never placed in the struct. The server's integer reply is returned
            // unchanged.
            var addGroupInfoParameters = GetAddGroupInfoRpc(
                groupName,
                createKey,
                maxTotalSpace,
                defaultAccountSize,
                isAdminGroup,
                defaultBackupServer,
                defaultStoragePoolId,
                pools);

            NSServiceXmlRPC service = GetNSServiceXmlRPC();
            int result = service.addGroupInfo(addGroupInfoParameters, password);
            return result;
        }

        /// <param name="pools">Storage pool ids</param>
        /// <param name="defaultBackupServer">Default backup server, can be "Any" or "Resident"</param>
        /// <param name="defaultStoragePoolId">Storage pool id. Overrides 'defaultBackupServer'.</param>
        private static XmlRpcStruct GetAddGroupInfoRpc(
            string groupName,
            string createKey,
            int maxTotalSpace,
            int defaultAccountSize,
            bool isAdminGroup,
            string defaultBackupServer,
            int? defaultStoragePoolId,
            int[] pools)
        {
            // Builds the struct field by field; which keys are present depends on the group kind
            // and the pool arguments, as traced below.
            var addGroupInfoStruct = new XmlRpcStruct();
            addGroupInfoStruct.Add("maxTotalSpace", maxTotalSpace);
            addGroupInfoStruct.Add("groupName", groupName);
            if (isAdminGroup)
            {
                addGroupInfoStruct.Add("groupType", 1); // Type 1 = AdminGroup, but also see the enum "GroupType"
            }
            else
            {
                addGroupInfoStruct.Add("groupType", 2); // Type 2 = Collection
                // defaultAccountSize and createKey are sent only for collections; an admin group
                // struct omits them even when they are supplied.
                addGroupInfoStruct.Add("defaultAccountSize", defaultAccountSize);
                addGroupInfoStruct.Add("createKey", createKey);
            }
            // A positive pool id wins, and prefFS is then left out. Example: pool 3 gives
            // storagePoolId=3; null, zero or negative with "Resident" gives prefFS="Resident";
            // null with an empty server name gives prefFS="Automatic".
            if (defaultStoragePoolId != null && defaultStoragePoolId.Value > 0)
            {
                addGroupInfoStruct.Add("storagePoolId", defaultStoragePoolId.Value);
            }
            else
            {
                String prefFS = "Automatic";
                if (!String.IsNullOrEmpty(defaultBackupServer))
                {
                    prefFS = defaultBackupServer;
                }
                addGroupInfoStruct.Add("prefFS", prefFS);
            }
            // A null or empty pools array leaves the "pools" key out altogether.
            if (pools != null && pools.Length > 0) // pools = storage pools
            {
                addGroupInfoStruct.Add("pools", pools);
            }

            return addGroupInfoStruct;
        }

        /// <remarks>Documented at the server side.</remarks>
        private static int getFreeSpace(string groupName)
        {
            NSGroupXmlRpc groupRPC = GetNSGroupXmlRpc();
            return groupRPC.getFreeSpace(groupName, String.Empty);
        }

        private XmlRpcStruct[] getAccessUsers()
        {
            // Each of the three access getters sets its fetched flag only after the RPC returns
            // without throwing; a failed call leaves the flag as it was.
            NSServiceXmlRPC server = GetNSServiceXmlRPC();
            XmlRpcStruct[] users = server.GetUserAccess();
            this._accessUsersFetched = true;
            return users;
        }
        private XmlRpcStruct[] getAccessGroups()
        {
            NSServiceXmlRPC server = GetNSServiceXmlRPC();
            XmlRpcStruct[] groups = server.GetGroupAccess();
            this._accessGroupsFetched = true;
            return groups;
        }
        private XmlRpcStruct[] getAccessRoles()
        {
            NSServiceXmlRPC server = GetNSServiceXmlRPC();
            XmlRpcStruct[] roles = server.GetRoleAccess();
            this._accessRolesFetched = true;
            return roles;
        }

        private void showAccessUsers()
        {
            try
            {
                // The store is cleared before the fetch, so a failing call leaves it empty rather
                // than stale. Only XmlRpcFaultException is shown in a dialog; other exceptions
                // propagate.
                _usersAccessStore.Clear();
                XmlRpcStruct[] users = getAccessUsers();
                List<String> listNames = new List<string>();
                foreach (XmlRpcStruct user in users)
                {
                    // Users whose "admin" value is true are left out; the remaining names are
                    // sorted with the default string comparer before being appended.
                    if ((Boolean)user["admin"] != true) listNames.Add((string)user["userName"]);
                }
                listNames.Sort();
                foreach (String userName in listNames)
                {
                    _usersAccessStore.AppendValues(userName);
                }
            }
            catch (XmlRpcFaultException rpcException)
            {
                DialogUtils.ShowException(MainWindow, rpcException);
            }
        }
        private void showAccessGroups()
        {
            try 
            {
                // Same pattern as the user list: clear, fetch, collect "groupName" values, sort,
                // append; a fault leaves the store empty.
                _groupsAccessStore.Clear();
                XmlRpcStruct[] groups = getAccessGroups();
                List<String> listNames = new List<string>();
                foreach (XmlRpcStruct group in groups)
                {
                    listNames.Add((string)group["groupName"]);
                }
                listNames.Sort();
                foreach (String groupName in listNames)
                {
                    _groupsAccessStore.AppendValues(groupName);
                }

            } catch (XmlRpcFaultException rpcException)
            {
                DialogUtils.ShowException(MainWindow, rpcException);
            }
        }
        private void showAccessRoles()
        {
            try
            {
                // Same pattern for roles, keyed by "roleName".
                _rolesAccessStore.Clear();
                XmlRpcStruct[] roles = getAccessRoles();
                List<String> listNames = new List<string>();
                foreach (XmlRpcStruct role in roles)
                {
                    listNames.Add((string)role["roleName"]);
                }
                listNames.Sort();
                foreach (String roleName in listNames)
                {
                    _rolesAccessStore.AppendValues(roleName);
                }

            }
            catch (XmlRpcFaultException rpcException)
            {
                DialogUtils.ShowException(MainWindow, rpcException);
            }
        }

        private void loadGroups(Gtk.TreeIter parentNode)
        {
            // TreeIter.Zero means there is no row to load groups under, so the method only logs
            // and returns.
            if (parentNode.Equals(TreeIter.Zero))
            {
                Logger.Debug("parentNode is zero");
                return;
            }
            // Column 5 of the left tree holds the group path and column 10 the certificate info,
            // matching the AppendValues order further down.
            string groupPath = (string)_leftTreeStore.GetValue(parentNode, 5);
            CertificateInformation certInfo = (CertificateInformation)_leftTreeStore.GetValue(parentNode, 10);

            //Use stored values if this store already exists!
            TreeStore store;
            // A cached store is reused as is: there is no RPC and the left-tree children are not
            // touched. Fresh data needs the path's entry removed from _groupStores first.
            if (_groupStores.TryGetValue(groupPath, out store))
            {
                _currentGroupsStore = store;
                _groupSummaryTree.Model = _currentGroupsStore;
            }
            else
            {
                var groups = fetchGroupsInfo(groupPath);
                _currentGroupsStore = createGroupSummaryStore();

                // The expanded state is read before the children are removed, so it can be
                // restored afterwards.
                TreeIter node;
                //Check if the node is expanded
                bool isExpanded = _leftTree.GetRowExpanded(_leftTreeStore.GetPath(parentNode));
                //delete the old child nodes first
                while (_leftTreeStore.IterChildren(out node, parentNode))
                    _leftTreeStore.Remove(ref node);
                //add new child nodes.
                for (int i = 0; i < groups.Length; i++)
                {
                    string groupName = (groups[i]["groupName"]) as string;
                    // A missing groupId becomes an empty string and parses to 0, as does a
                    // non-numeric value; for example "42" gives 42.
                    int.TryParse((groups[i]["groupId"] ?? string.Empty).ToString(), out int groupId);
                    string lGroupPath = (groups[i]["groupPath"]) as string;
                    string groupGuid = (groups[i]["groupGuid"]) as string;
                    // This is an unboxing cast, so the server must send groupType as an int or the
                    // cast throws.
                    int groupType = (int)groups[i]["groupType"];

                    //Certificate information
                    string certText = (groups[i]["cert"]) as string;
                    // A child keeps its parent's certificate info unless it has its own "cert"
                    // text; in that case a new object is parsed and given this group's path and
                    // guid.
                    CertificateInformation groupCertInfo = certInfo;
                    if (certText != null)
                    {
                        groupCertInfo = new CertificateInformation();
                        groupCertInfo.Parse(certText);
                        groupCertInfo.CollectionName = lGroupPath;
                        groupCertInfo.CollectionGuid = groupGuid;
                    }

                    int monthEndsToKeep = (int)groups[i]["monthEndsToKeep"];
                    // Zero or a negative count shows as "All"; for example 12 shows as "12".
                    string monthEndsToKeepText = monthEndsToKeep <= 0 ? "All" : monthEndsToKeep.ToString();
                    // The row stores the inverse of the server's "disabled" flag.
                    bool enabled = !(bool)groups[i]["disabled"];
                    string groupLevel = (string)groups[i]["groupLevel"];
                    string icon = GetCollectionIcon(groupType, groupLevel, enabled);
                    string prefFS = groups[i]["prefFS"] as string;
                    // Convert.ToInt32 turns a missing (null) storagePoolId into 0 instead of
                    // throwing.
                    int storagePoolId = Convert.ToInt32(groups[i]["storagePoolId"]);
                    object defaultAccountSize = groups[i]["defaultAccountSize"];
                    object companyName = groups[i]["companyName"];

                    // Column order matters to other code: 0 is the name, 5 enabled, 16 the
                    // admin-group flag, 17 the path and 24 the level, which rebuildGroupTree and
                    // the selection helpers read by index. A null disableDate becomes DateTime's
                    // default value, and a null hasSearchCert becomes false.
                    _currentGroupsStore.AppendValues(
                        groupName,
                        groups[i]["maxTotalSpace"],
                        groups[i]["maxUsers"],
                        defaultAccountSize,
                        monthEndsToKeepText,
                        enabled,
                        groups[i]["mirrorEnabled"],
                        groups[i]["hsmEnabled"],
                        groups[i]["autoUpdate"],
                        groups[i]["disableDate"] ?? new DateTime(),
                        groups[i]["createKey"],
                        groupCertInfo,
                        groups[i]["profiling"],
                        groups[i]["eval"],
                        icon,
                        groups[i]["overspill"],
                        //Is the group an AdminGroup or a Collection
                        groupType != (int)GroupType.Collection,
                        lGroupPath,
                        groups[i]["features"],
                        groups[i]["hasSearchCert"] ?? false,
                        groups[i]["customStoragePools"],
                        groupGuid,
                        groupId,
                        groups[i]["clientMaxVersion"],
                        groupLevel,
                        companyName);

                    // Column 2 gets groupType + 1, which OnLeftTreeSelectionChanged later casts to
                    // Level; for example type 1 stores 2 and type 2 stores 3.
                    TreeIter myNode = _leftTreeStore.AppendValues(parentNode, icon, groupName, groupType + 1, enabled, groupType, lGroupPath, groupId, prefFS, storagePoolId, defaultAccountSize, groupCertInfo, companyName);
                    // Grandchildren of an admin group appear only if a summary store for its path
                    // is already cached; otherwise rebuildGroupTree adds nothing.
                    if (groupType == (int)GroupType.AdminGroup) rebuildGroupTree(myNode);
                }
                // Runs once every group row is in the store.
                CalcGroupSummaryRow(_currentGroupsStore);
                //Check if node is expanded!!!!
                if (isExpanded)
                {
                    _leftTree.ExpandRow(_leftTreeStore.GetPath(parentNode), true);
                }

                _groupSummaryTree.Model = _currentGroupsStore;

                // The store is cached only after it is fully built, so the next call for the same
                // path takes the reuse branch.
                _groupStores.Add(groupPath, _currentGroupsStore);

                // The new-account prompt is flagged only for the root row when it ended up with no
                // children, has not been asked before, and the user is an admin or a group admin.
                if(parentNode.Equals(_groupRootIter) && !_leftTreeStore.IterHasChild(parentNode) && !AskedBefore && (AccountServerManager.ActiveUserIsAdmin || AccountServerManager.ActiveUserIsGroupAdmin))
                {
                    _promptForNewAccount = true;
                }
            }
        }

        private string GetCollectionIcon(int groupType, string groupLevel, bool enabled)
        {

            // Collections always get the plain group icon. Other group types are chosen by level,
            // and unknown levels get the blank icon.
            string icon = ImageStock.Group.Name;
            if (groupType != (int)GroupType.Collection)
            {
                switch (groupLevel)
                {
                    case "Root":
                        icon = ImageStock.GroupTypeRoot.Name;
                        break;
                    case "Marketplace":
                        icon = ImageStock.GroupTypeMarketplace.Name;
                        break;

                    case "Reseller":
                        icon = ImageStock.GroupTypeReseller.Name;
                        break;

                    case "Company":
                        icon = ImageStock.GroupTypeCompany.Name;
                        break;
                    case "BaseProduct":
                        icon = ImageStock.GroupTypeBaseProduct.Name;
                        break;
                    default:
                        icon = ImageStock.GroupTypeBlank.Name;
                        break;
                }
            }
            if (!enabled)
            {
                // The suffix is appended to the stock name; for example a disabled company group
                // yields the company icon's name plus "disabled".
                icon += "disabled";
            }

            return icon;
        }

        private void rebuildGroupTree(Gtk.TreeIter currentIter)
        {
            TreeStore store;
            // Works purely from the cached summary stores with no RPC. Rebuilt rows fill only the
            // first six left-tree columns, so group id, preferred server, pool, size, certificate
            // and company columns stay unset.
            string parentName = (string)_leftTreeStore.GetValue(currentIter, 5);
            if (_groupStores.TryGetValue(parentName, out store))
            {
                TreeIter iter;
                if (store.GetIterFirst(out iter))
                {
                    do
                    {
                        // continue inside do-while jumps to the IterNext condition, so totals rows
                        // are skipped without ending the loop.
                        if (IsTotalsRow(store, iter)) continue;
                        bool enabled = (bool)store.GetValue(iter, 5);
                        // Column 16 is the admin-group flag, mapped back to the type numbers used
                        // when adding groups: true gives 1, false gives 2.
                        int groupType = ((bool)store.GetValue(iter, 16)) ? 1 : 2;
                        string groupLevel = (string)store.GetValue(iter, 24);

                        string icon = GetCollectionIcon(groupType, groupLevel, enabled);
                        
                        TreeIter myIter = _leftTreeStore.AppendValues(currentIter, 
                            icon, 
                            (string)store.GetValue(iter, 0), 
                            groupType + 1, 
                            enabled, 
                            groupType, 
                            (string)store.GetValue(iter, 17));
                        if(groupType == (int)GroupType.AdminGroup) 
                            rebuildGroupTree(myIter);
                    } while (store.IterNext(ref iter));
                }
            }
        }

        private TreeStore getLicences(Boolean forceRefresh, List<XmlRpcStruct> features = null)
        {
            // A single server-wide store is cached and rebuilt only when it is missing or
            // forceRefresh is set.
            if (_spLicencesStore == null || forceRefresh)
            {
                // -2 is Gtk's unsorted column id, so a first build stays unsorted; later rebuilds
                // copy the old store's sort setting.
                int sortColId = -2;
                SortType sortType = SortType.Ascending;
                if (_spLicencesStore != null)
                {
                    _spLicencesStore.GetSortColumnId(out sortColId, out sortType);
                }

                // Columns are constant, name, total, assigned, remaining and bundle size.
                _spLicencesStore = new TreeStore(typeof(Int32), typeof(String), typeof(Int32), typeof(Int32), typeof(Int32), typeof(Int32));
                try
                {
                    // Rebuilt as a comma-terminated list of feature constants; for example
                    // features 15 and 16 give "15,16,".
                    _spLicenceFeatures = String.Empty;
                    XmlRpcStruct[] plugins;
                    if (AccountServerManager.ActiveUserIsAdmin || AccountServerManager.ActiveUserIsGroupAdmin)
                    {
                        plugins = fetchLicenceDetails();
                    }
                    else
                    {
                        TreeIter iter;
                        // The new empty store is already assigned to _spLicencesStore here, so
                        // later non-forced calls keep returning it until a refresh.
                        if (!getSelectedGroupIter(out iter)) return _spLicencesStore;

                        string grpPath = (string)_currentGroupsStore.GetValue(iter, 17);
                        plugins = fetchGroupLicenceDetails(grpPath);
                    }

                    foreach (XmlRpcStruct p in orderLicences(plugins))
                    {
                        if ((int)(p["constant"]) == 69 || (int)(p["constant"]) == 70) continue; // Skip the LICENCE_... 

                        // A feature is both recorded in the list and still appended to the store
                        // as a normal row.
                        if (p.ContainsKey("isFeature") && (bool)p["isFeature"])
                        {
                            _spLicenceFeatures = _spLicenceFeatures + p["constant"] + ",";
                            if (features != null) features.Add(p);
                        }

                        _spLicencesStore.AppendValues(
                            (Int32)(p["constant"]),
                            p["name"],
                            p["total"],
                            p["assigned"],
                            (Int32)(p["total"]) - (Int32)(p["assigned"]),
                            p["bundlesize"]);
                    }
                    

                    // Restore the previous sort order, otherwise it defaults to the first column
                    _spLicencesStore.SetSortColumnId(sortColId, sortType);

                }
                catch (Exception e)
                {
                    // Any exception is shown in a dialog, and the partly filled store stays cached
                    // and is returned.
                    DialogUtils.ShowException(MainWindow, e);
                }
            }
            return _spLicencesStore;
        }

        /// <summary>
        /// Example: an SE plugin 30, a non-SE feature 15 and a non-SE non-feature 7 come out as 7,
        /// 15, 30. The sort is lazy and runs when the caller enumerates it.
        /// </summary>
        static IEnumerable<XmlRpcStruct> orderLicences(IEnumerable<XmlRpcStruct> licences)
        {
            // 1. Order by non-SE plugins first
            // 2. Order by non-Feature plugins next
            // 3. Order remaining (in other words, features in both SE and non-SE agents) by plugin ID

            return licences
                .OrderBy(
                    lic => PluginDefinitions.IsSEPlugin((int)lic["constant"]) ? 1 : 0)
                .ThenBy(lic => lic.ContainsKey("isFeature") && (bool)lic["isFeature"] ? 1 : 0)
                .ThenBy(lic => (int)lic["constant"]);
        }

        /// <summary>
        /// Returns five columns, with no bundle size. When features is non-null it also collects
        /// feature structs into that list, and the parent lookup is skipped.
        /// </summary>
        static private TreeStore newLicencesGroupStore(string groupName, List<XmlRpcStruct> features = null)
        {
            // A fresh TreeStore must be created here because the requested feature joins were not working with GtkSharp (ex. 15->16). The
            // previous method using "filter" did not work because it also filtered the features for non-licenced groups in the lower group hierarchy.
            TreeStore store = new TreeStore(typeof(Int32), typeof(String), typeof(Int32), typeof(Int32), typeof(Int32));

            XmlRpcStruct[] plugins = fetchGroupLicenceDetails(groupName);

            // Features parameter has a value when a fresh store is required for fetching features
            bool isFeatureStore = features != null;

            // Feature which aren't licenced in the parent folder but available as regular features 
            // to the panel (i.e. not singular client-side features), such as the CRM Report Profile which goes to freetrial, must be filtered.
            string parentLicencedFeatures = string.Empty;
            // A parent exists only when the path has a backslash after position 0: "A\B\C" gives
            // parent "A\B", while "\A" (p = 0) has none.
            bool hasParent = false;
            if (!isFeatureStore)
            {
                if (groupName.Contains(@"\"))
                {
                    int p = groupName.LastIndexOf(@"\");
                    if (p > 0)
                    {
                        hasParent = true;
                        string parentGroupName = groupName.Substring(0, p);
                        try
                        {
                            XmlRpcStruct[] parentPlugins = fetchGroupLicenceDetails(parentGroupName);
                            foreach (XmlRpcStruct p2 in parentPlugins)
                            {
                                if ((int)(p2["constant"]) == 69 || (int)(p2["constant"]) == 70) continue; // Skip the LICENCE_...

                                // Only parent features with a positive total count as licenced in
                                // the parent.
                                if (p2.ContainsKey("isFeature") && (bool)p2["isFeature"] && (int)p2["total"] > 0)
                                {
                                    parentLicencedFeatures = parentLicencedFeatures + p2["constant"] + ","; // Save parent features which are licenced, so the others can be ignored in the child licence view
                                }
                            }
                        } catch (XmlRpcFaultException ex)
                        {
                            // After a logged fault hasParent stays true and the list stays empty,
                            // so every feature row of the child is then excluded below.
                            Logger.Info($"Could not fetch parent features for {groupName}: {ex.Message}");
                        }
                    }
                }
            }

            foreach (XmlRpcStruct _p in orderLicences(plugins))
            {
                var p = _p;
                int pluginId = (int)p["constant"];
                // Global licence numbers are skipped before the features list is touched, so they
                // appear in neither output.
                if (globalLicenceNrs.Contains(pluginId)) continue;

                // With no features list the left operand is true for every row, so the only
                // filtering comes from the next test. With a list, rows whose isFeature is true
                // are kept out of the store.
                if (!(isFeatureStore && p.ContainsKey("isFeature")) || !(bool)p["isFeature"]) // Exclude feature licences from regular store, include in feature store
                {
                    // The leading comma makes the match exact: the list "15,16," becomes
                    // ",15,16,", so id 1 looks for ",1," and does not match 15.
                    if (!hasParent || !p.ContainsKey("isFeature") || !(bool)p["isFeature"] || ("," + parentLicencedFeatures).Contains("," + pluginId + ",")) // Exclude features which aren't licenced/used in parent
                    {
                        store.AppendValues(
                            (Int32)(p["constant"]),
                            p["name"],
                            p["total"],
                            p["assigned"],
                            (Int32)(p["total"]) - (Int32)(p["assigned"]));
                    }
                }

                // Every non-global feature reaches the list, whether or not it was added to the
                // store.
                if (features != null && p.ContainsKey("isFeature") && (bool)p["isFeature"]) features.Add(p);
            }
            return store;
        }


        private TreeStore getGroupLicences(string groupPath, bool forceRefresh)
        {
            TreeStore store;
            // The indexer overwrites any cached entry, so a forced refresh replaces the old store
            // for that path.
            if (forceRefresh || !_groupLicenceStores.TryGetValue(groupPath, out store)) {
                store = newLicencesGroupStore(groupPath);
                _groupLicenceStores[groupPath] = store;
            }
            return store;
        }

        private Boolean getSelectedGroupPath(out String groupPath)
        {
            groupPath = string.Empty;

            TreeIter iter;
            ArrayList selectedGroups = new ArrayList();
            // Walks every row of the summary model and collects column 17, the path, of each
            // selected row; the result is true only when exactly one row is selected.
            _groupSummaryTree.Model.GetIterFirst(out iter);
            do
            {
                if (_groupSummaryTree.Selection.IterIsSelected(iter))
                {
                    selectedGroups.Add(_groupSummaryTree.Model.GetValue(iter, 17));
                }
            } while (_groupSummaryTree.Model.IterNext(ref iter));
            
            if (selectedGroups.Count == 1)
            {
                groupPath = (string)selectedGroups[0];
                return true;
            }
            return false;
        }

        private Boolean getSelectedGroupIter(out TreeIter myIter)
        {
            myIter = TreeIter.Zero;
            
            TreeIter iter;
            // With focus on the left tree or the group-specific tree, the iter is looked up in the
            // parent's summary store. With focus on the summary tree, its own single selection is
            // used. Any other focus returns false.
            if (_leftTree.IsFocus || _groupSpecificTree.IsFocus)
            {
                if (!_leftTree.Selection.GetSelected(out iter)) return false;

                string groupPath = (string)_leftTreeStore.GetValue(iter, 5);

                // Root rows have no parent group whose summary store could hold them.
                if ((Level)_leftTreeStore.GetValue(iter, 2) == Level.Root) return false;
                // Load correct data.
                _leftTree.Model.IterParent(out TreeIter parent, iter);

                // loadGroups replaces the summary tree's model, so the current one is saved and
                // put back when a match is found.
                TreeModel tempStore = _groupSummaryTree.Model;

                loadGroups(parent);

                // Match the selected group
                _currentGroupsStore.GetIterFirst(out iter);

                do
                {
                    if ((string)_currentGroupsStore.GetValue(iter, 17) == groupPath)
                    {
                        _groupSummaryTree.Model = tempStore;
                        // The returned iter points into _currentGroupsStore, which may not be the
                        // model shown in _groupSummaryTree.
                        myIter = iter;
                        return true;
                    }

                } while (_currentGroupsStore.IterNext(ref iter));
            }
            else if (_groupSummaryTree.IsFocus)
            {
                ArrayList selectedGroups = new ArrayList();
                _groupSummaryTree.Model.GetIterFirst(out iter);
                do
                {
                    if (_groupSummaryTree.Selection.IterIsSelected(iter))
                    {
                        TreeIter gIter = iter;
                        selectedGroups.Add(gIter);
                    }
                } while (_groupSummaryTree.Model.IterNext(ref iter));

                // Multiple selections or no selection give false.
                if (selectedGroups.Count == 1)
                {
                    myIter = (TreeIter)selectedGroups[0];
                    return true;
                }
            }

            return false;
        }
        #endregion

        public override void update()
        {
            // Button sensitivities are refreshed only while the view is showing.
            if(Showing)
                UpdateButtonSensitivities();
        }

		/// <summary>Shows and hides panels and options depending on the state of the AccountsView.</summary>
		private void OnLeftTreeSelectionChanged(object sender, System.EventArgs e)
		{
			// StopBusySection sits after the catch, so the busy section is closed even when a step
			// throws.
			StartBusySection();
			try
			{
				TreeIter iter;
				if (((TreeSelection)sender).GetSelected(out var v, out iter))
				{
					// Column 2 holds the group type + 1 stored by loadGroups and is read here as
					// the level.
					var level = (Level)v.GetValue(iter, 2);
					string groupPath = (string)_leftTreeStore.GetValue(iter, 5);
					switch (level)
					{
						/* | TOP | MIDDLE | BOTTOM | */
						case Level.Root:
						// Root and admin-group rows both show the group summary. The licence tab
						// is refreshed only when it is the visible page: root uses the server-wide
						// store, an admin group uses its per-path store.
						case Level.AdminGroups:
							loadGroups(iter);

							if (_noteBookGroupSummary.Page == /*"Licences"*/ 1)
							{
								if (level == Level.Root) 
									_licencesTree.Model = getLicences(false);
								else
								{
									_licencesTree.Model = getGroupLicences(groupPath, false);
								}
							}

							_noteBookGroupSpecific.Hide();
							_backupAgentsViewPanel.Hide();
							_noteBookGroupSummary.Show();
							break;

						// A collection row shows the group-specific notebook and loads only the
						// page currently selected.
						case Level.Groups:
							_noteBookGroupSummary.Hide();
							_backupAgentsViewPanel.Hide();
							_noteBookGroupSpecific.ShowAll();

							if (_noteBookGroupSpecific.Page == /*"Licences"*/ 1)
							{
								_licencesGroupTree.Model = getGroupLicences(groupPath, false);
							}
							else if (_noteBookGroupSpecific.Page == /*"Certificate"*/ 2)
							{
								ShowGroupCert();
							}
							else // "Collection"
							{
								showAccounts();
							}
							break;

						// Agent rows switch to the backup-agent panel and hide both notebooks.
						case Level.Agent:
							_backupAgentsViewPanel.ShowAll();
							_BackupAgentsView.UpdateButtonVisibilities();
							_noteBookGroupSpecific.Hide();
							_noteBookGroupSummary.Hide();
							break;
					}
				}

				// Pending Gtk events are processed before button visibilities are updated for the
				// new panel.
				Utils.ProccesPendingsEvents();
				UpdateButtonVisibilities();
			}
			catch (Exception ex)
			{
				DialogUtils.ShowException(MainWindow, ex);
			}
			StopBusySection();
		}
    }
}

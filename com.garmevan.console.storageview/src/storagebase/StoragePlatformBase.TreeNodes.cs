/*
 * Builds and drives the storage platform's navigation tree, and handles password changes for the
 * platform, for storage pools and for mirror servers. Each tree row holds its ServerInfo object in
 * column 2 and its label in column 1. Selecting a row goes through ExpandTreeRow, which switches
 * on the node type and fetches data over XML-RPC, mostly only once per node as guarded by
 * InfoFetched. After a successful load it records lastValidNode and calls SelectedServerChanged,
 * and when a selection fails it returns to that node through SelectLastValidNode. A password
 * change rewrites the cached ServerInfo credentials and fires ServerChanged framework events so
 * that listeners pick up the new values.
 */
using System;
using Gtk;
using com.garmevan.console.common;
using CookComputing.XmlRpc;
using System.Collections.Generic;
using com.garmevan.console.guiutil;
using NLog;
using com.garmevan.rpc;
using Logger = NLog.Logger;
using System.Linq;
using com.garmevan.REST;
using com.garmevan.console.framework;
using System.Net;

namespace com.garmevan.console.storagebase
{
    /// <summary>
    /// This class defines the Storage Platform content.  It
    /// contains a handle to the Storage Server view panes which make
    /// up a Storage Server.
    /// </summary>
    public partial class StoragePlatformBase : ViewPlugin
    {
        /// <summary>
        /// Asks for a new master password and sends it to the account server. Only after the server
        /// returns true are local copies updated, and only when the selected node's user name is
        /// admin, compared case-insensitively. In that case the active server, _accountServerInfo
        /// and every storage server row under a storage pool child of the root get the new
        /// password. With any other user, the server-side change still happens but no cached
        /// credentials change.
        /// </summary>
        private void OnChangeNSPassword(object sender, EventArgs args)
        {
            string newPassword;
            // Nothing is sent unless ConfirmPasswordChange returns true and fills newPassword.
            bool obOk = ConfirmPasswordChange(_accountServerInfo, out newPassword, null, "Change Master Password");
            if (obOk)
            {

                try
                {
                    // The connection authenticates with the old password held in
                    // _accountServerInfo, which is why the local copies may only be replaced after
                    // the server accepts the change.
                    NSServiceXmlRPC p = GetNSXmlRpc(_accountServerInfo.IpPort, _accountServerInfo.Password);
                    IAsyncResult result = p.BeginChangeAdminPassword(null, null, newPassword);
                    // WaitVisually blocks until the asynchronous call completes.
                    // EndChangeAdminPassword then yields the result, or raises the remote error
                    // into the catch below.
                    new WaitVisually(result, MainWindow);

                    bool v = p.EndChangeAdminPassword(result);


                    if (v)
                    {
                        // currentInfo is the selected tree node, so the admin test looks at the
                        // user of that node rather than at the account server object.
                        bool editingAdmin = String.Equals(currentInfo.UserName, "admin", StringComparison.InvariantCultureIgnoreCase);
                        if (editingAdmin)
                        {
                            AccountServerManager.Instance.ActiveServer.Password = newPassword;
                            _accountServerInfo.Password = newPassword;
                            m_context.FireFrameworkEvent(new FrameworkEventArgs(_accountServerInfo, FrameworkEventId.ServerChanged));

                            // The walk covers two levels only: the root's direct children and, for
                            // storage pool rows, their direct children. Mirror or tape rows
                            // further down are not visited.
                            TreeIter iter;
                            if (store.IterChildren(out iter, rootIter))
                            {
                                do
                                {
                                    ServerInfo serverInfo = store.GetValue(iter, 2) as ServerInfo;
                                    if (serverInfo != null && serverInfo.Type == NodeType.StoragePool)
                                    {
                                        TreeIter sIter;
                                        if (store.IterChildren(out sIter, iter))
                                        {
                                            do
                                            {
                                                // The hard cast assumes that every child row of a
                                                // storage pool holds a StorageServerInfo.
                                                var ssi = (StorageServerInfo)store.GetValue(sIter, 2);
                                                // Password and AdminPass are both set so that the
                                                // connection credentials and the admin field agree.
                                                // The event lets other views refresh each server.
                                                ssi.Password = newPassword;
                                                ssi.AdminPass = newPassword;
                                                m_context.FireFrameworkEvent(new FrameworkEventArgs(ssi, FrameworkEventId.ServerChanged));
                                            } while (store.IterNext(ref sIter));
                                        }
                                    }
                                } while (store.IterNext(ref iter));
                            }

                        }

                        DialogUtils.ShowInfoDialog(MainWindow, "The Storage Platform password was changed successfully.");
                    }
                    else
                    {
                        DialogUtils.ShowErrorDialog(MainWindow, "Could not change Storage Platform password.");
                    }

                }
                catch (Exception ex)
                {
                    DialogUtils.ShowException(MainWindow, ex, "Error changing Storage Platform password");
                }
            }
        }

        /// <summary>
        /// Changes the password of the pool stored at fsRootIter. The loop asks for the current
        /// password, verifies it through the active account server, then asks for the new one and
        /// submits it. A cancelled first dialog returns at once. A rejected password, a cancelled
        /// new-password dialog or a successful change breaks out. When ChangeStoragePoolPassword
        /// returns false or anything throws, the loop runs again from authentication.
        /// </summary>
        private void OnChangeStoragePoolPassword(object sender, EventArgs args)
        {
            var spi = store.GetValue(fsRootIter, 2) as StoragePoolInfo;

            if (spi == null)
            {
                throw new ArgumentException("fsRootIter");
            }

            int storagePoolId = spi.PoolId;
            string title = "Change Storage Pool Password";
            string auth_Title = "Storage Pool Authentication";
            string auth_Message = "Please provide the password for Storage Pool \n'" + spi.Name + "'";

            // userName and currentPassword are passed by ref, so whatever was entered in one pass
            // is pre-filled in the next pass of the loop.
            string userName = null;
            string currentPassword = null;
            bool ignore = false;

            while (true)
            {
                // A false return means the dialog was dismissed; the method ends without any
                // message.
                if (!AuthDialog.Execute(
                    auth_Title,
                    auth_Message,
                    ref userName,
                    ref currentPassword,
                    false,
                    ref ignore,
                    MainWindow,
                    "Current _Password",
                    false))
                {
                    return; // cancel
                }

                // check password
                AsStorageApi asapi = new AsStorageApi(AccountServerManager.Instance.ActiveServer);

                try
                {
                    string obUserMessage;
                    bool obOk = asapi.CheckStoragePoolPassword(storagePoolId, currentPassword, out obUserMessage);

                    // A rejected password ends the loop instead of prompting again. The server's
                    // message is appended as the cause.
                    if (!obOk)
                    { 
                        DialogUtils.ShowErrorDialog(MainWindow, "Authorization failed.\n\nCause : " + obUserMessage);
                        break;
                    }
                }
                catch (Exception ex)
                {
                    DialogUtils.ShowException(MainWindow, ex, "Authorization failed.\n\nCause");
                    break;
                }

                // get new password
                string pw;
                try
                {
                    // The dialog is destroyed in finally and disposed by using, so it is released
                    // on the break paths and on exceptions too.
                    using (ChangePasswordDialog cpd = new ChangePasswordDialog(MainWindow, title, "password"))
                    {
                        try
                        {
                            // Any response other than Ok, such as cancel or closing the window,
                            // ends the loop with nothing changed.
                            if (cpd.Run() != (int)Gtk.ResponseType.Ok)
                            {
                                break;
                            }

                            pw = cpd.Password;
                        }
                        finally
                        {
                            cpd.Destroy();
                        }
                    }

                    // Update password
                    if (asapi.ChangeStoragePoolPassword(storagePoolId, currentPassword, pw))
                    {
                        // Only a true result breaks here. A false result falls through to the next
                        // loop pass, which starts again with the current-password prompt.
                        DialogUtils.ShowInfoDialog(MainWindow, "The Storage Pool password was changed successfully.");
                        break;
                    }
                }
                catch (Exception ex)
                {
                    // Errors from either dialog or from the change call are shown, and the loop
                    // then repeats, prompting again for the current password.
                    DialogUtils.ShowException(MainWindow, ex, "Error changing Storage Pool password");
                }
            }
        }

        /// <summary>
        /// Sets the AdminPass variable on a storage server through setVariableValues, connecting
        /// with the node's current credentials. Only the exact reply "OK" counts as success. On
        /// success the cached Password and AdminPass are updated and ServerChanged is fired. Any
        /// other reply is shown as the error text and exceptions are shown as well; both return
        /// false, so callers only need to report success.
        /// </summary>
        private bool ChangeFSPassword(StorageServerInfo fsInfo, string newPassword) { 
            try
            {
                var p = GetFSXmlRpc(fsInfo.IpPort, fsInfo.UserName, fsInfo.Password);
                XmlRpcStruct args = new XmlRpcStruct();
                args.Add("AdminPass", newPassword);

                string x = p.setVariableValues(args);
                if (x.Equals("OK"))
                {
                    // The cached credentials change only after the server confirms, so a failed
                    // call leaves fsInfo able to reconnect with the old password.
                    fsInfo.Password = newPassword;
                    fsInfo.AdminPass = newPassword;
                    m_context.FireFrameworkEvent(new FrameworkEventArgs(fsInfo, FrameworkEventId.ServerChanged));
                    return true;
                }
                else
                {
                    DialogUtils.ShowErrorDialog(MainWindow, String.Format("Error updating the password on {0}: {1}", Utils.GetServerDisplayName(fsInfo), x));
                    return false;
                }
            }
            catch (Exception ex)
            {
                DialogUtils.ShowException(MainWindow, ex, String.Format("Error updating the password on {0}", Utils.GetServerDisplayName(fsInfo)));
                return false;
            }
        }

        /// <summary>
        /// Acts only when the selected row holds a mirror server; for other node types it returns
        /// silently. Failure dialogs come from ChangeFSPassword, so this method shows only the
        /// success message.
        /// </summary>
        private void OnChangeMSPassword(object sender, EventArgs e)
        {
            TreeIter iter;
            sideTree.Selection.GetSelected(out iter);
            StorageServerInfo fsInfo = (StorageServerInfo)store.GetValue(iter, 2);
            if (fsInfo == null || fsInfo.Type != NodeType.MirrorServer)
            {
                return;
            }

            string newPassword;
            bool ok = ConfirmPasswordChange(fsInfo, out newPassword, null, "MirrorServer Master Password");
            if (ok)
            {
                bool success = ChangeFSPassword(fsInfo, newPassword);
                if (success)
                {
                    DialogUtils.ShowInfoDialog(MainWindow, String.Format("The master password for {0} was changed successfully.", Utils.GetServerDisplayName(fsInfo)));
                }
            }
        }

        /// <summary>
        /// Picks the popup menu from the node type using UI manager paths. Node types with no case
        /// here leave menu null; the menu is then skipped and the selection is restored to the last
        /// valid node.
        /// </summary>
        private void PopupTreeMenu(ButtonReleaseEventArgs a, TreePath path)
        {
            Gtk.Menu menu = null;
            TreeIter iter;
            store.GetIter(out iter, path);

            ServerInfo info = (ServerInfo)store.GetValue(iter, 2);

            switch (info.Type)
            {
                case NodeType.StorageServerPlatform:
                    menu = (Gtk.Menu)uim.GetWidget("/StoragePlatformPopup");
                    break;
                case NodeType.AccountServers:
                    menu = (Gtk.Menu)uim.GetWidget("/AccountServersPopup");
                    break;
                case NodeType.AccountServer:
                case NodeType.AccountServerSlaveSS:
                    menu = (Gtk.Menu)uim.GetWidget("/AccountServerPopup");
                    break;
                case NodeType.AccountServerSlaveDR:
                    menu = (Gtk.Menu)uim.GetWidget("/SlaveServerPopup");
                    break;
                case NodeType.StoragePool:
                    menu = (Gtk.Menu)uim.GetWidget("/StoragePoolPopup");
                    break;
                case NodeType.StorageServer:
                    menu = (Gtk.Menu)uim.GetWidget("/StorageServerPopup");
                    break;
                case NodeType.MirrorServer:
                    menu = (Gtk.Menu)uim.GetWidget("/MirrorServerPopup");
                    break;
                case NodeType.TapeServer:
                    menu = (Gtk.Menu)uim.GetWidget("/TapeServerPopup");
                    break;
            }

            if (menu != null)
            {
                // A node that is not an account server or storage pool, has no fetched info and is
                // not flagged as a mirror user gets the remove-server menu instead of its normal
                // menu.
                if (info.Type != NodeType.AccountServer && info.Type != NodeType.StoragePool && !info.InfoFetched && info.IsMirrorUser != true)
                    menu = (Gtk.Menu)uim.GetWidget("/RemoveServerPopup");

                try
                {
                    AccountServerInfo asInfo = AccountServerManager.Instance.ActiveServer;

                    bool activeAccountServerIsUpgradeProxy = false; // if active Account Server is proxied, then don't allow instant data

                    if (asInfo != null)
                    {
                        activeAccountServerIsUpgradeProxy = asInfo.ProxySsViaAs && !asInfo.ProxyDisabled;
                    }

                    // InstantData is shown when the node's info is not yet fetched or its version
                    // is at least 16.2, and it is hidden whenever the active account server
                    // proxies storage servers with the proxy enabled. Examples: "16.1.3" is below
                    // 16.2 and hides the action; "16.2.0" is above Version(16, 2) because a build
                    // of 0 beats an unset build, so it shows. A null or malformed version string
                    // throws, and the action then keeps its previous visibility.
                    actionGroup.GetAction("InstantData").Visible = (!info.InfoFetched || (new Version(info.Version) >= new Version(16, 2))) && !activeAccountServerIsUpgradeProxy;
                }
                catch (Exception e)
                {
                }

                // One delegate instance is created and cached in selectionDoneHandler.
                if (selectionDoneHandler == null)
                    selectionDoneHandler = new EventHandler(TreeMenuSelectionDone);

                menu.SelectionDone += selectionDoneHandler;
                // The event time from the button release is passed so GTK can tie the menu to that
                // click.
                menu.Popup(null, null, null, 0, a.Event.Time);
            }
            else
            {
                SelectLastValidNode();
            }
        }

        /// <summary>
        /// When the menu closes, the selection returns to lastValidNode, the last row that
        /// ExpandTreeRow loaded without error.
        /// </summary>
        private void TreeMenuSelectionDone(object sender, EventArgs e)
        {
            SelectLastValidNode();
        }

        /// <summary>
        /// Reloads the currently selected row by passing its path to ExpandTreeRow.
        /// </summary>
        private void MakeSelectedNodeCurrent()
        {
            TreeModel model;
            TreeIter iter;
            sideTree.Selection.GetSelected(out model, out iter);
            ExpandTreeRow(model.GetPath(iter));
        }

        /// <summary>
        /// Handles a row being selected. It sets currentInfo from column 2 and loads data according
        /// to the node type. On success it backdates the mirror check time, records this path as
        /// lastValidNode, notifies derived classes and focuses the tree. Any exception shows a
        /// dialog and reverts to the previous node, leaving lastValidNode unchanged. An
        /// unresolvable path or a null row value returns before any of this.
        /// </summary>
        protected void ExpandTreeRow(TreePath path)
        {
            TreeIter iter;
            if (!store.GetIter(out iter, path))
                return;

            currentInfo = (ServerInfo)store.GetValue(iter, 2);
            if (currentInfo == null)
                return;

            // A zero rootIter means the tree has not been built yet, so BuildTree creates it
            // before loading.
            if (rootIter.Equals(TreeIter.Zero))
                BuildTree(); // shouldn't happen!

            try
            {
                switch (currentInfo.Type)
                {
                    case NodeType.StorageServerPlatform:
                        // The first selection of the platform root triggers the full load; later
                        // selections only refresh the storage and mirror lists.
                        // LoadStoragePlatformInfo writes a new AccountServerInfo of type
                        // AccountServers into the row and into currentInfo. Putting the saved
                        // object back restores the platform type on the root row, so later
                        // selections take the else branch.
                        if (!currentInfo.InfoFetched)
                        {
                            ServerInfo info = currentInfo;
                            LoadStoragePlatformInfo(iter);
                            info.InfoFetched = true;
                            store.SetValue(iter, 2, info);
                            currentInfo = info;
                        }
                        else
                        {
                            LoadStorageServers(false);
                            LoadMirrorServers();
                        }
                        break;

                    case NodeType.AccountServer:
                    case NodeType.AccountServerSlaveDR:
                    case NodeType.AccountServerSlaveSS:
                        // A tenant connection cannot open a disaster-recovery slave server.
                        // Returning here leaves lastValidNode unchanged.
                        if (currentInfo.Type == NodeType.AccountServerSlaveDR && AccountServerManager.Instance.ActiveServerIsTenantConnection)
                        {
                            DialogUtils.ShowErrorDialog(MainWindow, "You cannot connect to a Slave AccountServer as a Tenant User. Please disconnect and reconnect as a Classic User.");
                            SelectLastValidNode();
                            return;
                        }
                        if (!currentInfo.InfoFetched)
                        {
                            // Fetched once per node. The keys come from the node's
                            // AccountServerInfo, and the mapper writes the result into the same
                            // object the row holds. The hard cast requires these three node types
                            // to carry an AccountServerInfo.
                            NSServiceXmlRPC p = GetNSXmlRpc(currentInfo.IpPort, currentInfo.UserName, currentInfo.Password, currentInfo.Type);
                            XmlRpcStruct result = p.getVariableValues(((AccountServerInfo)currentInfo).Keys);
                            AccountServerInfoMapper.MapToInfo(result, (AccountServerInfo)currentInfo);
                            currentInfo.InfoFetched = true;
                        }
                        break;

                    case NodeType.RPSiScsiServer:
                    case NodeType.RPSVTLServer:
                        LoadStorageServers(false);
                        LoadMirrorServers();
                        break;

                    // Storage pools reload their server lists on every selection; InfoFetched is
                    // set afterwards regardless of its earlier value.
                    case NodeType.StoragePool:
                        LoadStorageServers(false);
                        LoadMirrorServers();
                        currentInfo.InfoFetched = true;
                        break;

                    // Storage servers refresh on every selection, because CheckForMirrorNode also
                    // rebuilds their mirror and tape children.
                    case NodeType.StorageServer:
                        CheckForMirrorNode(iter);
                        break;

                    // SelectMirrorNode runs only until the node is fetched. It picks the
                    // credentials before CheckForMirrorNode connects.
                    case NodeType.MirrorServer:
                        if (!currentInfo.InfoFetched)
                        {
                            SelectMirrorNode(iter);
                        }
                        break;
                }

                ResetMirrorCheck();
                lastValidNode = path;
                SelectedServerChanged();
                sideTree.GrabFocus();
            }
            catch (Exception ex)
            {
                DialogUtils.ShowException(MainWindow, ex);
                SelectLastValidNode();
            }
        }

        /// <summary>
        /// Fills the platform root. It copies the active account server, refreshes that copy's
        /// variables and fetches the storage server list in parallel, and then restores the
        /// user-set fields from the active server. It then rebuilds the storage, mirror and account
        /// server branches and selects and expands the root.
        /// </summary>
        private void LoadStoragePlatformInfo(TreeIter iter)
        {
            // copy the user set values that are overwritten by getVariableValues
            _accountServerInfo = AccountServerManager.Instance.ActiveServer;
            // Working on a copy means the mapping does not write into the active server object
            // directly; only Regions is copied back to it below.
            currentInfo = new AccountServerInfo(_accountServerInfo);
            currentInfo.Type = NodeType.AccountServers;
            store.SetValue(iter, 2, currentInfo);

            NSServiceXmlRPC p = GetNSXmlRpc(currentInfo.IpPort, AccountServerManager.Instance.ActiveServer.Password);
            // Both requests run at the same time on one proxy. WaitVisually waits for both before
            // either End call collects its result.
            IAsyncResult ar1 = p.BeginRefreshVariableValues(null, null, _accountServerInfo.Keys);
            IAsyncResult ar2 = p.BeginGetStorageServers(null, null);
            new WaitVisually(new IAsyncResult[] { ar1, ar2 }, MainWindow);

            XmlRpcStruct result = p.EndRefreshVariableValues(ar1);
            // fileServerInfo keeps the raw server list; RenameServerNode later patches addresses
            // inside it.
            fileServerInfo = p.EndGetStorageServers(ar2);

            // SavePassword is taken from the active server, which _accountServerInfo still refers
            // to at this point.
            currentInfo.SavePassword = _accountServerInfo.SavePassword;
            _accountServerInfo = (AccountServerInfo)currentInfo;
            AccountServerInfoMapper.MapToInfo(result, _accountServerInfo);
            _accountServerInfo.UserName = AccountServerManager.Instance.ActiveServer.UserName;
            _accountServerInfo.Password = AccountServerManager.Instance.ActiveServer.Password;
            _accountServerInfo.IsSlave = AccountServerManager.Instance.ActiveServer.IsSlave;

            // carry over regions
            AccountServerManager.Instance.ActiveServer.Regions = _accountServerInfo.Regions;

            // Cleared before the branches are rebuilt so that entries from an earlier load are
            // dropped.
            _accountServerInfo.OtherServers.Clear();
            LoadStorageServers(true);
            LoadMirrorServers();
            LoadAccountServers();
            currentInfo.InfoFetched = true;
            sideTree.Selection.SelectIter(rootIter);
            sideTree.ExpandToPath(store.GetPath(rootIter));
        }

        /// <summary>
        /// Builds the account server branches, but only for a master server with an admin user. It
        /// clears SlaveServers and the rows under existing group nodes. If the server list holds
        /// any entry of ServerType 1, rows are built from that list and grouped by region.
        /// Otherwise one group holds this server followed by the slaves reported by
        /// RefreshSlaveServers. Every added server is also recorded in the active server's
        /// SlaveServers, with the current user's credentials.
        /// </summary>
        private void LoadAccountServers()
        {
            if (AccountServerManager.Instance.ActiveServer.IsSlave || !AccountServerManager.ActiveUserIsAdmin)
            {
                return;
            }

            AccountServerManager.Instance.ActiveServer.SlaveServers.Clear();

            TreeIter iter;
            if (this.asNodes.Count > 0)
            {
                // clear out previous tree items
                foreach (TreeIter regionTreeiter in this.asNodes.Values)
                {
                    // Only the children are removed; the group nodes stay in asNodes and are
                    // reused below.
                    while (this.store.IterChildren(out iter, regionTreeiter))
                    {
                        this.store.Remove(ref iter);
                    }
                }
            }

            // The presence of a ServerType 1 entry selects list mode. Types 1, 3 and 4 are added,
            // each cast directly to a NodeType.
            if (_accountServerInfo.Servers != null && _accountServerInfo.Servers.Any(s => s.ServerType == 1))
            {
                foreach (BaseServerProperties install in _accountServerInfo.Servers)
                {
                    if (install.ServerType == 1 || install.ServerType == 3 || install.ServerType == 4)
                    {
                        AccountServerInfo info = new AccountServerInfo((NodeType)install.ServerType, null, install.Host, install.Port.ToInvariantString())
                        {
                            UserName = _accountServerInfo.UserName,
                            Password = _accountServerInfo.Password
                        };

                        string text = Utils.GetServerDisplayName(info);

                        TreeIter tNode;
                        // Group nodes are created on demand, one per region id, and cached in
                        // asNodes. Example: a null RegionId becomes 0 and gets a group directly
                        // under rootIter, while RegionId 5 gets a group under the row stored in
                        // regionNodes[5].
                        int regionIdInt = install.RegionId ?? 0;

                        if (!this.asNodes.TryGetValue(regionIdInt, out tNode))
                        {
                            if (regionIdInt == 0)
                            {
                                tNode = this.store.AppendValues(this.rootIter, new object[] { ImageStock.AccountServers.Name, "AccountServers", this.currentInfo });
                                this.asNodes[regionIdInt] = tNode;
                            }
                            else if (this.regionNodes.TryGetValue(regionIdInt, out tNode))
                            {
                                tNode = this.store.AppendValues(tNode, new object[] { ImageStock.AccountServers.Name, "AccountServers", this.currentInfo });
                                this.asNodes[regionIdInt] = tNode;
                            }
                        }

                        this.store.AppendValues(tNode, new object[] { ImageStock.SlaveServer.Name, text, info });
                        AccountServerManager.Instance.ActiveServer.SlaveServers.Add(info);
                    }
                }

                // List mode returns here, so slave discovery below does not run.
                return;
            }

            // always show discovered account servers to ourselves

            var accountServersNode = store.AppendValues(rootIter, new object[] { ImageStock.AccountServers.Name, "AccountServers", currentInfo });
            // In discovery mode, the connected account server is added first as type AccountServer
            // under a group registered as region 0.
            this.asNodes[0] = accountServersNode;
            AccountServerInfo acctInfo = new AccountServerInfo(NodeType.AccountServer, null, currentInfo.Ip, currentInfo.Port)
            {
                UserName = _accountServerInfo.UserName,
                Password = _accountServerInfo.Password
            };

            var sAccountServer = Utils.GetServerDisplayName(acctInfo);
            store.AppendValues(accountServersNode, new object[] { ImageStock.SlaveServer.Name, sAccountServer, acctInfo });
            AccountServerManager.Instance.ActiveServer.SlaveServers.Add(acctInfo);


            // The slave list comes from the account server. The entry equal to this server's
            // IpPort is skipped because it was added above, entries ParseIpPort rejects are
            // dropped, and the rest become AccountServerSlaveDR rows.
            NSServiceXmlRPC p = GetNSXmlRpc(currentInfo.IpPort, AccountServerManager.Instance.ActiveServer.Password);
            IAsyncResult ar1 = p.BeginRefreshSlaveServers(null, null);
            string[] results = p.EndRefreshServers(ar1);

            foreach (string s in results)
            {
                if (s == currentInfo.IpPort)
                {
                    continue;
                }

                string ip;
                int port;
                if (ParseIpPort(s, out ip, out port))
                {

                    acctInfo = new AccountServerInfo(NodeType.AccountServerSlaveDR, null, ip, port.ToInvariantString())
                    {
                        UserName = _accountServerInfo.UserName,
                        Password = _accountServerInfo.Password
                    };

                    var text = Utils.GetServerDisplayName(acctInfo);

                    store.AppendValues(accountServersNode, new object[] { ImageStock.SlaveServer.Name, text, acctInfo });
                    AccountServerManager.Instance.ActiveServer.SlaveServers.Add(acctInfo);
                }
            }
        }

        /// <summary>
        /// Refreshes the current node's variables with the storage server key set and maps them
        /// into a TapeServerInfo, so currentInfo must hold one. On an error it shows it, returns to
        /// the last valid node and returns false.
        /// </summary>
        private bool SelectTapeNode()
        {
            try
            {
                FSServiceXmlRPC p = GetFSXmlRpc(currentInfo.IpPort, currentInfo.UserName, currentInfo.Password);
                IAsyncResult result = p.BeginRefreshVariableValues(null, null, StorageServerInfo.Keys);
                XmlRpcStruct keyValues = p.EndRefreshVariableValues(result);
                TapeServerInfo info1 = (TapeServerInfo)currentInfo;
                TapeServerInfoMapper.MapToInfo(keyValues, info1);
                currentInfo.InfoFetched = true;
            }
            catch (Exception ex)
            {
                DialogUtils.ShowException(MainWindow, ex);
                SelectLastValidNode();
                return false;
            }

            return true;
        }


        /// <summary>
        /// Decides whether a mirror is accessed as a mirror user or as the admin. A non-admin user
        /// name whose IsMirrorUser is not false is only flagged, with no connection. Otherwise the
        /// node takes the active user name and a password: the saved one from ServerManager by
        /// UniqueName if it is non-empty, else the active server's. It then connects through
        /// CheckForMirrorNode. After a first success the node is registered in ServerManager.
        /// </summary>
        private void SelectMirrorNode(TreeIter iter)
        {
            // connect to the mirror with the default username/password
            // allows us to distinguish between selecting a mirror with
            // activeUser == admin and selecting a mirror with activeUser != admin

            if (currentInfo.UserName != "admin" && currentInfo.IsMirrorUser != false)
            {
                // mark this as a mirror user
                currentInfo.IsMirrorUser = true;
                currentInfo.HideLogs = true;
                return;
            }

            // admin user
            currentInfo.IsMirrorUser = false;
            // This replaces the MirrorName user name that CheckForMirrorNode set when it created
            // the mirror row.
            currentInfo.UserName = AccountServerManager.Instance.ActiveServer.UserName;

            try
            {
                ServerInfo serverInfo = ServerManager.Instance.GetByUniqueName(currentInfo.UniqueName);
                bool savePassword = currentInfo.SavePassword;
                string pw = String.Empty;
                if (serverInfo != null)
                {
                    pw = serverInfo.Password;
                    // With a registry entry, saving follows whether its password is non-empty;
                    // without one, the node's own flag is kept. Example: an entry with an empty
                    // password gives savePassword false, and the active server's password is used.
                    savePassword = !String.IsNullOrEmpty(pw);
                }

                if (String.IsNullOrEmpty(pw))
                {
                    // no known password for this server, so try to connect
                    // using the active server's password
                    pw = AccountServerManager.Instance.ActiveServer.Password;
                }

                try
                {
                    currentInfo.Password = pw;
                    currentInfo.SavePassword = savePassword;
                    // CheckForMirrorNode connects with these credentials; XML-RPC failures fall
                    // into the catches below.
                    CheckForMirrorNode(iter);

                    // The registry entry is created only after a successful connection, holding
                    // the credentials that worked.
                    if (serverInfo == null)
                    {
                        serverInfo = new ServerInfo(NodeType.MirrorServer, null, currentInfo.Ip, currentInfo.Port, null)
                        {
                            UserName = currentInfo.UserName,
                            Password = currentInfo.Password
                        };
                        ServerManager.Instance.Add(serverInfo);
                    }
                }
                catch (XmlRpcServerException)
                {
                    // source talking to target nodes with username mirror/pw encrypted storage key
                    currentInfo.HideLogs = true;

                    // A server-level failure shows no dialog. It clears the stored password and
                    // copies the mirror-user flag to the registry entry.
                    if (serverInfo != null)
                    {
                        serverInfo.Password = null;
                        serverInfo.IsMirrorUser = currentInfo.IsMirrorUser;
                    }
                }
                catch (XmlRpcFaultException ex)
                {
                    // source talking to target nodes with username mirror/pw encrypted storage key
                    currentInfo.HideLogs = true;

                    // Any fault code other than 101 is shown and the selection is reverted. For
                    // 101 the saved password is cleared and marked as not saved.
                    if (ex.FaultCode != 101)
                    {
                        // 101 == wrong password
                        DialogUtils.ShowException(MainWindow, ex, "RPC Error.\n\nCause");
                        SelectLastValidNode();
                        return;
                    }

                    if (serverInfo != null)
                    {
                        serverInfo.Password = null;
                        serverInfo.SavePassword = false;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any other failure also hides the logs, shows the error and reverts the
                // selection.
                currentInfo.HideLogs = true;
                DialogUtils.ShowException(MainWindow, ex);
                SelectLastValidNode();
            }
        }

        private void ResetMirrorCheck()
        {
            // Backdates the timestamp by four seconds: a call at time T stores T minus 4 s.
            lastMirrorActiveCheck = DateTime.Now.AddSeconds(-4);
        }

        /// <summary>
        /// Refreshes the current storage server's variables, maps them into its StorageServerInfo
        /// and rebuilds the row's children. These are at most one mirror row taken from MirrorIp
        /// and one tape row taken from the HSM settings. InfoFetched is set only at the end, so if
        /// the refresh throws, the next call clears the children again.
        /// </summary>
        private void CheckForMirrorNode(TreeIter iter, bool turnOffProxy = false)
        {
            FSServiceXmlRPC p = GetFSXmlRpc(currentInfo.IpPort, currentInfo.UserName, currentInfo.Password);
            IAsyncResult ar = p.BeginRefreshVariableValues(null, null, StorageServerInfo.Keys);
            XmlRpcStruct keyValues = p.EndRefreshVariableValues(ar);
            StorageServerInfo info = (StorageServerInfo)currentInfo;
            StorageServerInfoMapper.MapToInfo(keyValues, info);

            TreeIter tempIter;
            // Children are cleared only on the first fetch; after that, the child-count test below
            // stops a second mirror row from being added.
            if (!currentInfo.InfoFetched)
            {
                while (store.IterChildren(out tempIter, iter))
                {
                    store.Remove(ref tempIter);
                }
            }

            // show mirror nodes
            if (!String.IsNullOrEmpty(info.MirrorIp))
            {
                string ip;
                int port;
                if (store.IterNChildren(iter) == 0 && ParseIpPort(info.MirrorIp, out ip, out port))
                {
                    // see if this is an accidental circular reference (in x1 test harness, for example)
                    bool circularReference = false;

                    // Walks up from the parent to the root, comparing each ancestor's IpPort with
                    // this node's, ignoring case; a match suppresses the mirror row. Example: A
                    // mirrors to B and B mirrors to A. A then appears under B, and when that inner
                    // A is refreshed its ancestor A matches, so no further B is nested. Exceptions
                    // during the walk are ignored and keep the result reached so far.
                    try
                    {
                        if (store.IterParent(out tempIter, iter))
                        {
                            ServerInfo si = (ServerInfo)store.GetValue(tempIter, 2);
                            circularReference = info.IpPort.Equals(si.IpPort, StringComparison.OrdinalIgnoreCase);

                            while (!circularReference && store.IterParent(out tempIter, tempIter))
                            {
                                si = (ServerInfo)store.GetValue(tempIter, 2);
                                circularReference = info.IpPort.Equals(si.IpPort, StringComparison.OrdinalIgnoreCase);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                    }

                    if (!circularReference)
                    {
                        // The mirror row's credentials are the MirrorName and MirrorPassword
                        // reported by the storage server, not the console user's.
                        StorageServerInfo msi = new StorageServerInfo(NodeType.MirrorServer, null, ip, port.ToString())
                        {
                            UserName = info.MirrorName,
                            Password = info.MirrorPassword
                        };

                        string text = Utils.GetServerDisplayName(msi);
                        store.AppendValues(iter, new object[] { ImageStock.MirrorServer.Name, text, msi });
                    }
                }
            }

            // shadow mirror tape server
            string tsIp;
            int tsPort;
            // A tape row needs HSM enabled, the export format "TapeServer", and a non-empty
            // HsmTapeServer that has no slash or backslash and that ParseIpPort accepts. The row
            // uses the active account server's credentials.
            if (info.HsmEnabled && info.HsmExportFormat == "TapeServer" && !String.IsNullOrEmpty(info.HsmTapeServer) && !(info.HsmTapeServer.Contains("\\") || info.HsmTapeServer.Contains("/")) && ParseIpPort(info.HsmTapeServer, out tsIp, out tsPort))
            {
                var tapeServerInfo = new TapeServerInfo(NodeType.TapeServer, null, tsIp, tsPort.ToString())
                {
                    UserName = AccountServerManager.Instance.ActiveServer.UserName,
                    Password = AccountServerManager.Instance.ActiveServer.Password

                };
                string text = Utils.GetServerDisplayName(tapeServerInfo);
                store.AppendValues(iter, new object[] { ImageStock.TapeServer.Name, text, tapeServerInfo });
            }

            currentInfo.InfoFetched = true;
        }

        /// <summary>
        /// This method gets called when the selected TreeNode changes
        /// 
        /// it's a hook for derived classes to respond to these changes
        /// and also a way for us to refresh the server panels when
        /// the active server changes
        /// </summary>
        protected virtual void SelectedServerChanged()
        {
        }

        /// <summary>
        /// Moves the cursor to the first row whose UniqueName or ServerName equals the given name;
        /// returning true stops the Foreach walk. If no row matches, or the store is null, nothing
        /// changes.
        /// </summary>
        protected void SelectServerNode(string uniqueName)
        {
            if (store != null)
            {
                store.Foreach(delegate(TreeModel model, TreePath path, TreeIter iter)
                {
                    var info = (ServerInfo)model.GetValue(iter, 2);
                    // either using registry->uniquename (ssDr/Omnibus) or ServerName (old version) is fine
                    if (info != null)
                    {
                        if (info.UniqueName == uniqueName || info.ServerName == uniqueName)
                        {
                            sideTree.SetCursor(path, sideTree.Columns[0], false);
                            return true;
                        }
                    }

                    return false;
                });
            }
        }

        /// <summary>
        /// Updates the label of the first row with the same UniqueName and Type, recomputing the
        /// display name after blanking ServerName. It then copies the server's Ip and Port into the
        /// matching fileServerInfo entry by Guid. int.Parse throws on a non-numeric Port.
        /// </summary>
        protected void RenameServerNode(ServerInfo serverInfo)
        {
            if (store != null && serverInfo != null)
            {
                string uniqueName = serverInfo.UniqueName;
                store.Foreach(delegate(TreeModel model, TreePath path, TreeIter iter)
                {
                    var info = (ServerInfo)model.GetValue(iter, 2);
                    // the root holds a copy of the account server: same address, another kind
                    if (info != null && info.UniqueName == uniqueName && info.Type == serverInfo.Type)
                    {
                        // force name to be re-evaluated
                        serverInfo.ServerName = string.Empty;
                        serverInfo.ServerName = Utils.GetServerDisplayName(serverInfo);
                        // Only the label column is written; column 2 keeps the row's own object,
                        // which need not be the same instance as serverInfo.
                        model.SetValue(iter, 1, serverInfo.ServerName); // Label
                        return true;
                    }
                    return false;
                });
            }

            if (fileServerInfo != null && serverInfo != null)
            {
                foreach (XmlRpcStruct info in fileServerInfo)
                {
                    // Guid + Name 
                    if (serverInfo.ServerGuid != null && serverInfo.ServerGuid.Equals((string)info["Guid"]))
                    {
                        info["Ip"] = serverInfo.Ip;
                        info["Port"] = int.Parse(serverInfo.Port);
                        return;
                    }
                }
            }
        }
    }
}

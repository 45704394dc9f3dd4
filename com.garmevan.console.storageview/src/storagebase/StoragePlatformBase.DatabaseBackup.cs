/*
 * Handles the storage view's node actions: removing a tape or mirror server through XML-RPC calls
 * to the parent storage server, opening property dialogs and pushing changed keys back, backing up
 * and restoring the AccountServer database, and refreshing which actions are visible and enabled.
 * Backup and restore run through delegate BeginInvoke on a pool thread; their completion callbacks
 * only store an error message and raise a pending flag, and update() later turns those flags into
 * dialogs while the view is showing. UpdateButtons reads the tree selection into currentInfo,
 * which the handlers here rely on, and it also polls mirror activity asynchronously, starting a
 * new check no sooner than five seconds after the last one began.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using CookComputing.XmlRpc;
using Gtk;
using NLog;
using com.garmevan.rpc;
using com.garmevan.console.common;
using com.garmevan.console.framework;
using com.garmevan.console.guiutil;
using com.garmevan.console.storageview;

namespace com.garmevan.console.storagebase
{
    public partial class StoragePlatformBase : ViewPlugin
    {
        /// <summary>
        /// Column 2 of each tree row holds the node's ServerInfo. The tape node's parent row is
        /// taken as the storage server that owns it, and the removal is made by switching HSM off
        /// on that server rather than by calling the tape server itself.
        /// </summary>
        private void OnRemoveTapeServer(object sender, EventArgs args)
        {
            if ((sideTree.Selection.GetSelected(out _, out var tapeIter)))
            {
                if (store.GetValue(tapeIter, 2) is TapeServerInfo tapeServer)
                {
                    sideTree.Model.IterParent(out var parent, tapeIter);
                    var fsInfo = store.GetValue(parent, 2) as StorageServerInfo;
                    if (DialogUtils.ShowDialog(MainWindow, MessageType.Question, ButtonsType.YesNo,
                            "Are you sure you wish to remove TapeServer " + Utils.GetServerDisplayName(tapeServer) +
                            "?", false) == ResponseType.Yes)
                    {
                        try
                        {
                            NSFSCommonXmlRpc api = GetFSXmlRpc(fsInfo.IpPort, fsInfo.UserName, fsInfo.Password);
                            // The flag travels as a string, and false.ToString() yields "False".
                            var xmlStruct = new XmlRpcStruct {{"HsmEnabled", false.ToString()}};
                            string reply = api.setVariableValues(xmlStruct);
                            // Any reply other than exactly "OK" is shown as it is and ends the
                            // handler, leaving the local model and the tree untouched.
                            if (!reply.Equals("OK"))
                            {
                                DialogUtils.ShowErrorDialog(MainWindow, "Error removing TapeServer: " + reply);
                                return;
                            }
                            // The local flag changes only after the server has accepted the
                            // change, and OnCheckServers then refreshes the tree from the servers.
                            fsInfo.HsmEnabled = false;
                            OnCheckServers(null, null);
                        }
                        catch (Exception e)
                        {
                            DialogUtils.ShowException(MainWindow, e, "Error removing TapeServer", false);
                            return;
                        }

                        // Selection and currentInfo move back to the account server so that later
                        // handlers and UpdateButtons do not act on the removed tape node. This
                        // step is reached only when the server call succeeded, because both
                        // failure paths return.
                        SelectServerNode(AccountServerManager.Instance.ActiveServer.UniqueName);
                        currentInfo = _accountServerInfo;
                        m_context.FireFrameworkEvent(new FrameworkEventArgs(tapeServer,
                            FrameworkEventId.NameServerConfigurationChanged));

                        // The loop removes the first FileServers entry whose UniqueName matches
                        // the tape server, along with its friendly names. The break leaves the
                        // loop right after Remove, so the enumerator is never advanced over the
                        // changed collection.
                        foreach (StorageServerInfo s in AccountServerManager.Instance.ActiveServer.FileServers)
                        {
                            if (s.UniqueName != tapeServer.UniqueName) continue;
                            AccountServerManager.Instance.ActiveServer.FileServers.Remove(s);
                            FriendlyNames.RemoveFriendlyNames(tapeServer);
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The selected row is the mirror, and its parent row is the storage server whose mirror
        /// settings are cleared. The clearing is requested by sending SetMirrorServer an empty
        /// struct.
        /// </summary>
        private void OnRemoveMirrorServer(object sender, EventArgs args)
        {
            if ((sideTree.Selection.GetSelected(out _, out var iter)))
            {
                if (store.GetValue(iter, 2) is StorageServerInfo mirror)
                {
                    sideTree.Model.IterParent(out var parent, iter);
                    var s = store.GetValue(parent, 2) as StorageServerInfo;
                    // Any answer other than Yes returns before any server is contacted.
                    if ((DialogUtils.ShowDialog(MainWindow, MessageType.Question, ButtonsType.YesNo,
                             "Are you sure you wish to remove this MirrorServer?", false) != ResponseType.Yes)) return;

                    try
                    {
                        FSServiceXmlRPC api = GetFSXmlRpc(s.IpPort, s.UserName, s.Password);
                        var xmlStruct = new XmlRpcStruct();
                        string reply = api.SetMirrorServer(xmlStruct);
                        if (!reply.Equals("OK"))
                        {
                            DialogUtils.ShowErrorDialog(MainWindow, "Error removing MirrorServer: " + reply);
                            return;
                        }
                        // MirrorIp is split on ':' into a host at index 0 and a port at index 1. A
                        // value with no colon throws on ipPort[1], which ends up in the exception
                        // dialog below.
                        var ipPort = s.MirrorIp.Split(':');
                        FriendlyName friendlyName =
                            AppSettings.Instance.friendlyNames.GetByUserHostPort(s.MirrorName, ipPort[0], ipPort[1], false);
                        if (friendlyName != null)
                            AppSettings.Instance.friendlyNames.Remove(friendlyName);

                        // Emptying these fields is what UpdateButtons later reads: an empty
                        // MirrorIp turns off the mirror check and makes NewMirrorServer enabled
                        // again for this server.
                        s.MirrorIp = string.Empty;
                        s.MirroringEnabled = false;
                        s.MirrorName = string.Empty;
                        s.MirrorPassword = string.Empty;
                        // fetched again below, without the mirror's row
                        s.InfoFetched = false;
                        OnCheckServers(null, null);
                    }
                    catch (Exception e)
                    {
                        DialogUtils.ShowException(MainWindow, e, "Error removing MirrorServer", false);
                        return;
                    }

                    // Selection falls back to the parent storage server, which is fetched and
                    // shown again; the mirror row goes away with that refresh.
                    var path = store.GetPath(parent);
                    lastValidNode = path;
                    SelectLastValidNode();
                    ExpandTreeRow(path);
                    m_context.FireFrameworkEvent(new FrameworkEventArgs(mirror,
                        FrameworkEventId.NameServerConfigurationChanged));
                }
            }
        }

        /// <summary>
        /// An iter equal to TreeIter.Zero is treated as no selection. The selected node is made
        /// current first, and DoShowProperties then reads the same row again.
        /// </summary>
        private void OnShowProperties(object sender, EventArgs e)
        {
            sideTree.Selection.GetSelected(out var model, out var iter);
            if (iter.Equals(TreeIter.Zero)) return;
            MakeSelectedNodeCurrent();
            DoShowProperties(model, iter);
        }

        /// <summary>
        /// The filtered model given to NameServerPropertiesDialog hides every row whose column 0 is
        /// null.
        /// </summary>
        private bool TreeFilterFunc(TreeModel model, TreeIter iter)
        {
            return model.GetValue(iter, 0) != null;
        }

        /// <summary>
        /// Opens one of two dialogs, depending on the node type. The name-server types send their
        /// changes while the dialog is still open, so an error is parented to that dialog. Storage
        /// and mirror nodes keep the changed keys, close the dialog, and only then call
        /// UpdateFSInfoOnServer, so an error is parented to MainWindow.
        /// </summary>
        private void DoShowProperties(TreeModel model, TreeIter iter)
        {
            currentInfo = (ServerInfo)model.GetValue(iter, 2);
            // Nodes with no info, or whose details have not been fetched yet, get no dialog, and
            // nothing is reported.
            if (currentInfo == null || !currentInfo.InfoFetched) return;

            if (currentInfo.Type == NodeType.NameServer || currentInfo.Type == NodeType.SlaveFollower || currentInfo.Type == NodeType.SlaveMaster)
            {
                // A null root path filters the whole storageServerStore, with TreeFilterFunc
                // deciding which rows stay visible.
                var s = new TreeModelFilter((TreeModel)storageServerStore, (TreePath)null);
                s.VisibleFunc = TreeFilterFunc;

                using (var dialog =
                       new NameServerPropertiesDialog("Configure AccountServer", MainWindow, (AccountServerInfo)currentInfo, s))
                {
                    dialog.SaveInfoEvent += OnSaveNsInfoEvent;
                    dialog.DownloadCrlEvent += OnDownloadCrlEvent;
                    // Run blocks until the user answers. Only Ok together with InfoChanged leads
                    // to a server update.
                    var result = (ResponseType)dialog.Run();
                    if (result == ResponseType.Ok)
                    {
                        if (dialog.InfoChanged)
                        {
                            var changedKeys = dialog.ChangedKeys;

                            string reply = UpdateNSInfoOnServer((AccountServerInfo)currentInfo, changedKeys);
                            if (!reply.Equals("OK"))
                            {
                                DialogUtils.ShowErrorDialog(dialog,
                                    "AccountServer configuration update was not successful.\n\nCause: " + reply);
                            }
                        }
                    }
                    // The dialog is destroyed explicitly after Run; leaving the using block then
                    // disposes it as well.
                    dialog.Destroy();
                }
            }
            else if (currentInfo.Type == NodeType.StorageMaster || currentInfo.Type == NodeType.MirrorFollower)
            {
                // The role word is used in both the dialog title and the error text. For example,
                // a MirrorFollower gives "Configure MirrorServer".
                var role = currentInfo.Type == NodeType.MirrorFollower ? "MirrorServer" : "StorageServer";
                // Stays null unless the user pressed Ok and something changed, which lets the
                // server update below run after the dialog is gone.
                string[] changedKeys = null;
                using (var dialog =
                       new FileServerPropertiesDialog("Configure " + role, MainWindow, (StorageServerInfo)currentInfo))
                {
                    dialog.SaveInfoEvent += OnSaveFsInfoEvent;
                    dialog.MirrorFromCatchupStart += OnMirrorFromCatchupStart;
                    dialog.MirrorToCatchupStart += OnMirrorToCatchupStart;
                    dialog.MirrorNowStart += OnMirrorNowStart;
                    dialog.AddMirrorServerEvent += OnNewMirrorServer;
                    // The throttle page is shown only for a server that has a mirror address set.
                    dialog.mirrorThrottlePage.Visible =
                        !string.IsNullOrEmpty(((StorageServerInfo)currentInfo).MirrorIp);
                    if (dialog.Run() == (int)ResponseType.Ok)
                    {
                        if (dialog.InfoChanged)
                            changedKeys = dialog.ChangedKeys;
                    }

                    dialog.Destroy();
                }

                // Both null (cancelled or unchanged) and an empty array skip the server call.
                if (changedKeys != null && changedKeys.Length != 0)
                {
                    string reply = UpdateFSInfoOnServer((StorageServerInfo)currentInfo, changedKeys);
                    if (!reply.Equals("OK"))
                    {
                        DialogUtils.ShowErrorDialog(MainWindow,
                            string.Format("{0} configuration update was not successful.\n\nCause: {1}", role, reply));
                    }
                    else
                    {
                        // The tree is adjusted only after a successful update that included the
                        // "MirrorIP" key. An existing first child row is taken as the mirror row
                        // and removed if mirroring is now off. If there is no child and mirroring
                        // is now on, marking the node unfetched and expanding it makes the mirror
                        // row appear when the node is fetched again.
                        if (Array.IndexOf(changedKeys, "MirrorIP") >= 0)
                        {
                            var isMirroring = !string.IsNullOrEmpty(((StorageServerInfo)currentInfo).MirrorIp);
                            TreeIter it;
                            if (model.IterChildren(out it, iter))
                            {
                                if(!isMirroring)
                                    store.Remove(ref it);
                            }
                            else
                            {
                                if (isMirroring)
                                {
                                    currentInfo.InfoFetched = false;
                                    ExpandTreeRow(model.GetPath(iter));
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// After a Yes answer, OnAsyncBackup runs on a thread-pool thread with the account server's
        /// address and password. The out error is discarded here because OnBackupCompletion reads
        /// it through EndInvoke.
        /// </summary>
        private void OnBackupDatabase(object sender, EventArgs e)
        {
            var res = DialogUtils.ShowDialog(MainWindow, MessageType.Question, ButtonsType.YesNo,
                "Are you sure you wish to backup the AccountServer database?", false);
            if (res == ResponseType.Yes)
            {
                BackupDatabaseAsyncDelegate ard = OnAsyncBackup;
                var backupCompleted = new AsyncCallback(OnBackupCompletion);
                var o = new object();
                ard.BeginInvoke(_accountServerInfo.IpPort, _accountServerInfo.Password, out _, backupCompleted, o);
            }
        }

        /// <summary>
        /// Static, so it reads no view state while it runs off the GTK thread. It returns true only
        /// for an "OK" reply. Otherwise error holds either the server's reply or the message of the
        /// exception that was thrown.
        /// </summary>
        private static bool OnAsyncBackup(string url, string password, out string error)
        {
            error = null;
            try
            {
                NSServiceXmlRPC api = GetNSXmlRpc(url, password);
                
                 string reply = api.backupDatabase();

                if (!reply.Equals("OK"))
                {
                    error = reply;
                    return false;
                }
            }
            catch (Exception e)
            {
                error = Utils.GetExceptionMessage(e);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Runs on the pool thread that finished the call. The delegate is recovered from the
        /// AsyncResult so that EndInvoke can return the result and the error. No GTK call is made
        /// here: the message is stored before the flag is raised, so update() finds it when it acts
        /// on the flag.
        /// </summary>
        private void OnBackupCompletion(IAsyncResult ar)
        {
            var ard = (BackupDatabaseAsyncDelegate)((System.Runtime.Remoting.Messaging.AsyncResult)ar).AsyncDelegate;

            var r = ard.EndInvoke(out string error, ar);
            backupAsyncErrorMsg = r ? null : error;

            backupNotificationPending = true;
        }

        /// <summary>
        /// Nothing happens while the view is hidden, so a completed backup or restore stays pending
        /// and is reported on the first update after the view is shown. Each flag is cleared before
        /// its dialog opens, so each completion is reported only once.
        /// </summary>
        public override void update()
        {
            if (!Showing) return;

            if (backupNotificationPending)
            {
                backupNotificationPending = false;
                NotifyBackupCompletion();
            }
            if (restoreNotificationPending)
            {
                restoreNotificationPending = false;
                NotifyRestoreCompletion();
            }

            UpdateButtons();
        }


        /// <summary>
        /// Same as the three-argument overload, with the action always left visible.
        /// </summary>
        private void UpdateAction(string actionName, bool enabled)
        {
            UpdateAction(actionName, enabled, true);
        }

        /// <summary>
        /// An action name that is not in actionGroup is skipped without error.
        /// </summary>
        private void UpdateAction(string actionName, bool enabled, bool visible)
        {
            var action = actionGroup.GetAction(actionName);
            if (action != null)
            {
                action.Sensitive = enabled;
                action.Visible = visible;
            }
        }

        /// <summary>
        /// With no active server, the whole action group is made insensitive and nothing else
        /// changes. Otherwise currentInfo is refreshed from the selection when there is one and
        /// kept as it was when there is none, and every action's state below is derived from it.
        /// </summary>
        private void UpdateButtons()
        {
            var activeServer = AccountServerManager.Instance.ActiveServer;
            actionGroup.Sensitive = activeServer != null;
            if (activeServer == null || sideTree == null) return;


            // iter stays TreeIter.Zero when nothing is selected, and the rootIter comparisons
            // below then test against Zero. The ?. and ?? false treat a missing Selection as no
            // selection.
            var iter = TreeIter.Zero;
            if (sideTree.Selection?.GetSelected(out _, out iter) ?? false)
                currentInfo = GetSelectedServerInfo();

            // Only a Platform node counts here, and this flag alone drives LicenceInformation.
            bool isNs = currentInfo != null && currentInfo.Type == NodeType.Platform;
            // Both advanced menus are hidden first, and only the matching switch cases show them
            // again. Types with no case keep both menus hidden and leave the StorageDummyAction
            // label as it was.
            actionGroup.GetAction("AdvancedAS").Visible = false;
            actionGroup.GetAction("AdvancedSS").Visible = false;

            if (currentInfo != null)
            {
                actionGroup.GetAction("StorageDummyAction").Visible = true;
                switch (currentInfo.Type)
                {
                    case NodeType.NameServer:
                        actionGroup.GetAction("StorageDummyAction").Label = "_AccountServer";
                        actionGroup.GetAction("AdvancedAS").Visible = !activeServer.IsReadOnly;
                        break;
                    case NodeType.StoragePool:
                        actionGroup.GetAction("StorageDummyAction").Label = "_Storage Pool";
                        break;
                    case NodeType.StorageMaster:
                        actionGroup.GetAction("StorageDummyAction").Label = "_StorageServer";
                        actionGroup.GetAction("AdvancedSS").Visible = !activeServer.IsReadOnly;
                        break;
                    case NodeType.MirrorFollower:
                        actionGroup.GetAction("StorageDummyAction").Label = "_MirrorServer";
                        // A MirrorFollower shows AdvancedSS only when IsMirrorUser is anything
                        // other than true.
                        actionGroup.GetAction("AdvancedSS").Visible =
                            !activeServer.IsReadOnly && currentInfo.IsMirrorUser != true;
                        actionGroup.GetAction("AdvancedAS").Visible = !activeServer.IsReadOnly;
                        // Advanced4 is set only in this case, so for other node types it keeps
                        // whatever visibility it last had.
                        actionGroup.GetAction("Advanced4").Visible = currentInfo.IsMirrorUser != true;
                        break;
                    case NodeType.SlaveMaster:
                        actionGroup.GetAction("StorageDummyAction").Label = "S_lave AccountServer";
                        actionGroup.GetAction("AdvancedAS").Visible = !activeServer.IsReadOnly;
                        break;
                    case NodeType.Platform:
                        actionGroup.GetAction("StorageDummyAction").Label = "_Storage Platform";
                        actionGroup.GetAction("AdvancedAS").Visible = !activeServer.IsReadOnly;
                        break;
                }

                // showAdvanced is true for anyone who is not a storage admin, and for a storage
                // admin only with the StoragePoolChangePassword capability.
                var supportStoragePool = DoesAccountServerSupportStoragePools();
                var showAdvanced = !activeServer.IsStorageAdmin || activeServer.HasCapability(Capabilities.StoragePoolChangePassword);
                var storageServer = currentInfo as StorageServerInfo;

                UpdateAction("RenameServer", true, currentInfo != null && currentInfo.Type != NodeType.StoragePool && currentInfo.Type != NodeType.Platform);
                // Moving a server to another pool needs at least two pools to exist.
                UpdateAction("ChangeStoragePool", !activeServer.IsReadOnly && storagePoolCounts.Count > 1, currentInfo != null && currentInfo.Type == NodeType.StorageMaster && supportStoragePool);
                UpdateAction("ChangeStoragePoolPassword", !activeServer.IsReadOnly, currentInfo != null && currentInfo.Type == NodeType.StoragePool && supportStoragePool && activeServer.HasCapability(Capabilities.StoragePoolChangePassword));
                UpdateAction("RemoveServer", !activeServer.IsReadOnly, showAdvanced && currentInfo != null && currentInfo.Type == NodeType.StorageMaster);
                UpdateAction("RemoveMirrorServer", !activeServer.IsReadOnly, currentInfo != null && showAdvanced && activeServer != currentInfo && currentInfo.Type == NodeType.MirrorFollower);
                UpdateAction("RemoveTapeServer", !activeServer.IsReadOnly, currentInfo != null && !activeServer.IsStorageAdmin && activeServer != currentInfo && currentInfo.Type == NodeType.TapeServer);
                UpdateAction("RemoveSlaveServer", !activeServer.IsReadOnly, !activeServer.IsStorageAdmin && (currentInfo != null && currentInfo.Type == NodeType.SlaveMaster));
                UpdateAction("ChangeNSPassword", !activeServer.IsReadOnly, !activeServer.IsStorageAdmin);
                UpdateAction("AddStoragePool", !activeServer.IsReadOnly, (currentInfo != null && (currentInfo.Type == NodeType.Platform || currentInfo.Type == NodeType.StoragePoolRoot)) && supportStoragePool && !activeServer.IsStorageAdmin);
                UpdateAction("ConfigureStoragePool", !activeServer.IsReadOnly, currentInfo != null && currentInfo.Type == NodeType.StoragePool && supportStoragePool);
                // DeleteStoragePool is enabled only when PoolCanDelete agrees, which requires more
                // than one pool and a current pool with no members.
                UpdateAction("DeleteStoragePool", !activeServer.IsReadOnly && PoolCanDelete(), supportStoragePool && !activeServer.IsStorageAdmin && currentInfo != null && currentInfo.Type == NodeType.StoragePool);
                // && binds tighter than ||, so the enabling condition reads: not read-only and (a
                // pool node is selected, or the root is selected while pools are unsupported).
                UpdateAction("NewFileServer", !activeServer.IsReadOnly && (currentInfo != null && currentInfo.Type == NodeType.StoragePool || iter.Equals(rootIter) && !supportStoragePool), currentInfo.Type == NodeType.StoragePool || iter.Equals(rootIter) && !supportStoragePool);
                UpdateAction("NewSlaveServer", !activeServer.IsReadOnly, !activeServer.IsStorageAdmin && currentInfo.Type == NodeType.NameNode);
                UpdateAction("UpdateLicense", true, !activeServer.IsStorageAdmin);
                UpdateAction("OverrideServerIp", currentInfo != null && currentInfo.Type == NodeType.StorageMaster, currentInfo != null && currentInfo.Type == NodeType.StorageMaster);
                UpdateAction("OverrideMirrorIp", activeServer != currentInfo && currentInfo != null && currentInfo.Type == NodeType.MirrorFollower, currentInfo != null && currentInfo.Type == NodeType.MirrorFollower);
                UpdateAction("LicenceInformation", isNs, isNs);
                // Backup and restore are offered only on a NameServer node of a writable server.
                // In every other case both are hidden.
                var enable = (currentInfo.Type == NodeType.NameServer && !activeServer.IsReadOnly);
                UpdateAction("BackupDatabase", enable, enable);
                UpdateAction("RestoreDatabase", enable, enable);
                // The visibility condition lists the same five node types that DoShowProperties
                // opens a dialog for.
                UpdateAction("ShowProperties", currentInfo != null && currentInfo.Type != NodeType.StoragePool && currentInfo.Type != NodeType.Platform, currentInfo != null && showAdvanced && (currentInfo.Type == NodeType.NameServer || currentInfo.Type == NodeType.SlaveFollower || currentInfo.Type == NodeType.SlaveMaster || currentInfo.Type == NodeType.StorageMaster || currentInfo.Type == NodeType.MirrorFollower));
                UpdateAction("ChangeMSPassword", true, storageServer != null && storageServer.Type == NodeType.MirrorFollower);

                // Enabled only for a storage server with no mirror address, so a server never gets
                // a second mirror from this action.
                UpdateAction("NewMirrorServer", !activeServer.IsReadOnly && storageServer != null && string.IsNullOrEmpty(storageServer.MirrorIp), currentInfo != null && showAdvanced && ((currentInfo.Type == NodeType.StorageMaster) || (currentInfo.Type == NodeType.MirrorFollower && currentInfo.IsMirrorUser != true)));
                // Uses the two-argument overload, so CheckServers is always visible. It is enabled
                // on a NameNode or on the root row, but never when the active server is a
                // SlaveMaster.
                UpdateAction("CheckServers", (currentInfo.Type == NodeType.NameNode || iter.Equals(rootIter)) && !(activeServer.Type == NodeType.SlaveMaster));

                // The label toggles with IsLocked, so a single action both locks and unlocks a
                // StorageServer.
                if (storageServer != null && currentInfo != null && currentInfo.Type == NodeType.StorageMaster)
                {
                    var action = actionGroup.GetAction("LockStorageServer");
                    if (action != null)
                    {
                        action.Visible = true;
                        action.Sensitive = true;
                        action.Label = storageServer.IsLocked ? "Unlock StorageServer" : "Lock StorageServer";
                    }

                }
                else
                {
                    UpdateAction("LockStorageServer", false, false);
                }

                // Polling works across successive calls. A finished call is collected and its
                // handle cleared; with no call pending, a new one starts once 5 seconds have
                // passed since the last start. For example, a call begun at t=0 and read at t=2
                // leaves nothing to do at t=4, and the next call starts at t=5.
                var enableMirrorCheck = performMirrorCheck && storageServer != null &&
                                        !string.IsNullOrEmpty(storageServer.MirrorIp) && storageServer.MirroringEnabled;
                if (enableMirrorCheck)
                {
                    if (asyncIsMirrorActive != null)
                    {
                        if (asyncIsMirrorActive.IsCompleted)
                        {
                            try
                            {
                                storageServer.IsMirroring = GetFSXmlRpcForCurrentNode().EndIsMirrorActive(asyncIsMirrorActive);
                            }
                            catch (xmlrpc.XmlRpcUnauthorizedException e)
                            {
                                // An unauthorized reply sets performMirrorCheck to false, so
                                // polling stops for the rest of the view's life, and both mirror
                                // buttons are hidden.
                                _logger.Error(e);
                                performMirrorCheck = false;
                                enableMirrorCheck = false;
                                storageServer.IsMirroring = false;
                            }
                            catch (Exception e)
                            {
                                // Any other failure only marks the server as not mirroring;
                                // polling goes on at the next interval.
                                _logger.Error(e);
                                storageServer.IsMirroring = false;
                            }

                            asyncIsMirrorActive = null;
                        }
                    }
                    else
                    {
                        if (DateTime.Now >= lastMirrorActiveCheck.AddSeconds(5))
                        {
                            lastMirrorActiveCheck = DateTime.Now;
                            asyncIsMirrorActive = GetFSXmlRpcForCurrentNode().BeginIsMirrorActive(null, null);
                        }
                    }
                }

                // isMirroring is false whenever the check is off. StartMirror is enabled only
                // while mirroring is idle, and AbortMirror only while it is active.
                var isMirroring = enableMirrorCheck && storageServer.IsMirroring;
                UpdateAction("StartMirror", enableMirrorCheck && !isMirroring, enableMirrorCheck);
                UpdateAction("AbortMirror", isMirroring, enableMirrorCheck);
            }
        }

        /// <summary>
        /// A pool can be deleted only when more than one pool exists and its count is at most zero.
        /// For example, with counts {1:3, 2:0}, pool 2 gives true and pool 1 gives false. A pool
        /// whose id is absent from the counts also gives true.
        /// </summary>
        private bool PoolCanDelete()
        {
            if (this.storagePoolCounts.Count == 1) return false;
            if (currentInfo.Type != NodeType.StoragePool) return false;
            foreach (var pool in storagePoolCounts)
            {
                int poolId = pool.Key;
                if (!(currentInfo is StoragePoolInfo info) || poolId != info.PoolId) continue;
                return pool.Value <= 0;
            }
            return true;
        }

        /// <summary>
        /// Compares the active server's version string with 8.15.513. For example, "8.15.600" gives
        /// true and "8.14.900" gives false. A version string that Version cannot parse throws here.
        /// </summary>
        protected bool DoesAccountServerSupportStoragePools()
        {
            var asi = AccountServerManager.Instance.ActiveServer;
            return new Version(asi.Version) >= new Version(8, 15, 513);
        }

        /// <summary>
        /// Returns null for any node that is not a StorageServerInfo. In UpdateButtons it is
        /// reached only when currentInfo is a storage server.
        /// </summary>
        private FSServiceXmlRPC GetFSXmlRpcForCurrentNode()
        {
            if(currentInfo is StorageServerInfo info)
                return GetFSXmlRpc(info.IpPort, info.UserName, info.Password);
            return null;
        }

        /// <summary>
        /// Each call that finds an info copies the active account server's BearerToken onto it. It
        /// also records fsRootIter when a pool is selected and pools are supported. It returns null
        /// when there is no tree or no selection.
        /// </summary>
        private ServerInfo GetSelectedServerInfo()
        {
            if (sideTree != null && (sideTree.Selection.GetSelected(out var m, out var i)))
            {
                ServerInfo info = (ServerInfo)m.GetValue(i, 2);
                if (info != null)
                {
                    if (info.Type == NodeType.StoragePool && DoesAccountServerSupportStoragePools())
                        fsRootIter = i;
                    info.BearerToken = ((ServerInfo)AccountServerManager.Instance.ActiveServer).BearerToken;
                }

                return info;
            }

            return null;
        }

        /// <summary>
        /// Success only means the server answered "OK", which the text reports as queued. The error
        /// message is cleared after it is shown, so the next completion starts from null.
        /// </summary>
        private void NotifyBackupCompletion()
        {
            if (backupAsyncErrorMsg == null)
            {
                DialogUtils.ShowInfoDialog(MainWindow, "AccountServer Database backup has been queued.");
            }
            else
            {
                DialogUtils.ShowErrorDialog(MainWindow, "Backup failed: " + backupAsyncErrorMsg);
                backupAsyncErrorMsg = null;
            }
        }

        /// <summary>
        /// Follows the same flow as OnBackupDatabase: confirm, run OnAsyncRestore on a pool thread,
        /// and let OnRestoreCompletion raise the flag that update() reports.
        /// </summary>
        private void OnRestoreDatabase(object sender, EventArgs e)
        {
            ResponseType res = DialogUtils.ShowDialog(MainWindow, MessageType.Question, ButtonsType.YesNo, "Are you sure you want to restore your AccountServer database?.\n\nProceed?", false);
            if (res == ResponseType.Yes)
            {
                RestoreDatabaseAsyncDelegate ard = OnAsyncRestore;
                var restoreCompleted = new AsyncCallback(OnRestoreCompletion);
                var o = new object();
                ard.BeginInvoke(_accountServerInfo.IpPort, _accountServerInfo.Password, out _, restoreCompleted, o);
            }
        }

        private static bool OnAsyncRestore(string url, string password, out string error)
        {
            error = null;
            try
            {
                NSServiceXmlRPC api = GetNSXmlRpc(url, password);
                
                string reply = api.restoreDatabase();
                if (!reply.Equals("OK"))
                {
                    error = reply;
                    return false;
                }
            }
            catch (Exception e)
            {
                error = Utils.GetExceptionMessage(e);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Same as OnBackupCompletion, but it fills the restore message and flag for
        /// NotifyRestoreCompletion.
        /// </summary>
        private void OnRestoreCompletion(IAsyncResult ar)
        {
            var ard = (RestoreDatabaseAsyncDelegate)((System.Runtime.Remoting.Messaging.AsyncResult)ar).AsyncDelegate;

            var r = ard.EndInvoke(out string error, ar);
            restoreAsyncErrorMsg = r ? null : error;

            restoreNotificationPending = true;
        }

        private void NotifyRestoreCompletion()
        {
            if (restoreAsyncErrorMsg == null)
            {
                DialogUtils.ShowInfoDialog(MainWindow, "Restore completed successfully.");
            }
            else
            {
                DialogUtils.ShowInfoDialog(MainWindow, "Restore failed: " + restoreAsyncErrorMsg);
                restoreAsyncErrorMsg = null;
            }
        }

        /// <summary>
        /// Returns true only when the user authenticates, accepts the restart prompt if one is
        /// required, and confirms the new password with Ok. newPassword is null on every false
        /// return.
        /// </summary>
        private bool ConfirmPasswordChange(ServerInfo serverInfo, out string newPassword, string confirmation, string newPasswordDlgTitle)
        {
            newPassword = null;
            if(!AuthenticateUser(serverInfo))
                return false;

            // The restart prompt is shown only when a non-empty confirmation text is given.
            if (!string.IsNullOrEmpty(confirmation) && !ConfirmRestartOk(confirmation)) return false;

            using (var dialog = new ChangePasswordDialog(MainWindow, newPasswordDlgTitle, "password"))
            {
                try
                {
                    if (dialog.Run() == (int)ResponseType.Ok)
                    {
                        newPassword = dialog.Password;
                        return true;
                    }
                }
                finally
                {
                    // Destroy sits in finally, so the dialog is destroyed even when Run throws or
                    // the true branch returns early.
                    dialog.Destroy();
                }
            }

            return false;
        }
    }
}

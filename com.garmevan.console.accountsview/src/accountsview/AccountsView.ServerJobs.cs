/*
 * Handlers for the account view's context actions, which send jobs and settings to the storage and
 * account servers for the accounts or group selected in the Gtk trees. Most handlers read the
 * selected account rows from _groupSpecificTree and the selected group row from
 * _currentGroupsStore by fixed column index. They then open a modal dialog and, on OK, call an
 * XML-RPC proxy built from the row's primary storage address and the active account server's
 * credentials. When the dialog asks for the mirror, the three task handlers find the primary's
 * StorageServerInfo in the active server's FileServers, fetch its variables once and send the call
 * to the mirror address instead. Group level and base product changes are patched through the REST
 * groups API first, and only then shown in the group store's icon and level columns and in the
 * left tree.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using CookComputing.XmlRpc;
using com.garmevan.console.backupagentsview;
using com.garmevan.console.common;
using com.garmevan.console.common.Enums;
using com.garmevan.console.framework;
using com.garmevan.console.guiutil;
using com.garmevan.console.reportsview;
using com.garmevan.REST;
using com.garmevan.rpc;
using Gtk;

namespace com.garmevan.console.accountsview
{
    public partial class AccountsView : ViewPlugin
    {
        /// <summary>
        /// Queues an integrity check for each selected account, on its primary storage server or on
        /// that server's mirror, after first deciding whether the mirror option can be offered at
        /// all.
        /// </summary>
        private void OnInitSanityCheck(object sender, EventArgs e)
        {
            Logger.Info("OnInitSanityCheck");
            TreeModel model;
            var iterSelected = common.Utils.GetSelectedItersAndModel(_groupSpecificTree, out model);
            if (iterSelected == null) return;

            var result = string.Empty;
            try
            {
                var dlg = new InitSanityCheckDialog("Initiate Integrity Check now",MainWindow) 
                {
                };
                try
                {
                    // s is reused below for the FileServers lookups, both before the dialog and
                    // inside the per-account loop.
                    var s = AccountServerManager.Instance.ActiveServer;
                    TreeIter selIter;
                    if (getSelectedGroupIter(out selIter))
                    {
                        // The mirror checkbox is enabled or disabled from the boolean in column 6
                        // of the selected group row; with no group selected it keeps the dialog's
                        // default.
                        dlg.cbRunOnMirror.Sensitive = (bool)_currentGroupsStore.GetValue(selIter, 6);
                    }
                    //only integrity check on primary storage server if its a mirror account
                    if (dlg.cbRunOnMirror.Sensitive && iterSelected.Length == 1)
                    {
                        // With a single account the mirror option is narrowed further: the
                        // account's primary address from column 11 is matched against the known
                        // storage servers, and the box stays enabled only if that server reports a
                        // mirror. With several accounts this step is skipped and mirror
                        // availability is checked per account after the dialog.
                        var primaryServer = (string)model.GetValue(iterSelected[0], 11);
                        var asManager = AccountServerManager.Instance;
                        var accountServer = asManager.ActiveServer;
                        var accountServerProxy = new FSServiceXmlRPC(primaryServer,
                            accountServer.UserName, accountServer.Password, accountServer.ProxyUrl);
                        StorageServerInfo fsInfo = null;
                        // The search needs the server list, so a missing or empty FileServers is
                        // loaded through RefreshFileServers first.
                        if (s.FileServers == null || s.FileServers.Count == 0)
                        {
                            RefreshFileServers(s);
                        }

                        foreach (var fs in s.FileServers)
                        {
                            // Matching is exact, case-sensitive string equality between IpPort and
                            // the row's address, and the first match wins.
                            if (fs.IpPort.Equals(primaryServer))
                            {
                                fsInfo = fs;
                                break;
                            }
                        }
                        // If no storage server matches, the handler returns before showing the
                        // dialog, and the finally block still destroys it.
                        if (fsInfo == null) return;//not populated must refesh
                                                   //File server information has not been fetched.
                                                   //Only do this once per time the file server has been loaded.
                        if (!fsInfo.InfoFetched)
                        {
                            var sokProxy = accountServerProxy;
                            // The variables listed in StorageServerInfo.Keys are fetched once and
                            // mapped into the shared fsInfo. Setting InfoFetched lets later
                            // handlers reuse the cached MirrorIp and credentials without asking
                            // the server again. End follows Begin at once, so the call waits for
                            // the reply before continuing.
                            var asyncResultG = sokProxy.BeginRefreshVariableValues(null, null, StorageServerInfo.Keys);
                            var results = accountServerProxy.EndRefreshVariableValues(asyncResultG);
                            StorageServerInfoMapper.MapToInfo(results, fsInfo);
                            fsInfo.InfoFetched = true;
                        }
                        // A null or empty MirrorIp disables the checkbox, so a mirror run cannot
                        // be requested for a server without a mirror.
                        dlg.cbRunOnMirror.Sensitive = !string.IsNullOrEmpty(fsInfo.MirrorIp);
                    }
                    // Only OK proceeds; any other response queues nothing, and the finally block
                    // destroys the dialog.
                    if (dlg.Run() == (int)ResponseType.Ok)
                    {
                        foreach (var iter in iterSelected)
                        {
                            // msg is a localized format string, filled below with the target kind,
                            // its address and the account name.
                            string msg = _("IntegrityCheckQueued");
                            var accountId = (string)model.GetValue(iter, 27);
                            var accountName = (string)model.GetValue(iter, 0);
                            var ipPortPrimary = (string)model.GetValue(iter, 11);
                            var s1 = AccountServerManager.Instance.ActiveServer;
                            // The default target is the account's primary storage server, reached
                            // with the active account server's user, password and proxy URL.
                            var accountServerProxy = new FSServiceXmlRPC(ipPortPrimary, s1.UserName,
                                s1.Password, s1.ProxyUrl);

                            // For a mirror run the FileServers lookup and the one-time variable
                            // fetch are repeated per account, because with several accounts the
                            // pre-dialog check was skipped.
                            if (dlg.RunOnMirror)
                            {
                                if (s.FileServers == null || s.FileServers.Count == 0)
                                {
                                    RefreshFileServers(s);
                                }
                                StorageServerInfo fsInfo = null;
                                foreach (var fs in s.FileServers)
                                {
                                    if (fs.IpPort.Equals(ipPortPrimary))
                                    {
                                        fsInfo = fs;
                                        break;
                                    }
                                }
                                // A row whose primary is not in FileServers ends the handler, so
                                // accounts later in the selection are not queued.
                                if (fsInfo == null) return;//not populated must refesh
                                                           //File server information has not been fetched.
                                                           //Only do this once per time the file server has been loaded.
                                if (!fsInfo.InfoFetched)
                                {
                                    var sokProxy = accountServerProxy;
                                    var asyncResultG = sokProxy.BeginRefreshVariableValues(null, null, StorageServerInfo.Keys);
                                    var results = accountServerProxy.EndRefreshVariableValues(asyncResultG);
                                    StorageServerInfoMapper.MapToInfo(results, fsInfo);
                                    fsInfo.InfoFetched = true;
                                }
                                // An account whose server has no mirror gets a notice and is
                                // skipped, and the loop goes on with the next account.
                                if (String.IsNullOrEmpty(fsInfo.MirrorIp))
                                {
                                    DialogUtils.ShowInfoDialog(MainWindow, "Mirroring is not enabled for this account's StorageServer.");
                                    continue;
                                }
                                // The mirror is reached with the credentials stored in fsInfo
                                // rather than the active server's. The proxy URL still comes from
                                // the active account server, or is null if there is none.
                                accountServerProxy = new FSServiceXmlRPC(fsInfo.MirrorIp, fsInfo.UserName,
                                                                        fsInfo.Password, AccountServerManager.Instance.ActiveServer?.ProxyUrl);
                                msg = String.Format(msg, "MirrorServer", fsInfo.MirrorIp, accountName);
                            }
                            else {
                                msg = String.Format(msg, "StorageServer", ipPortPrimary, accountName);
                            }
                            // The checkBase, checkPatch and fix flags come straight from the
                            // dialog, and the returned string is compared with OK below.
                            result = accountServerProxy.InitIntegrityCheck(accountId, dlg.checkBase, dlg.checkPatch, dlg.fix);

                            dlg.Destroy();
                            // A single account that returns OK gets no message; a non-OK result,
                            // or any run over several accounts, shows msg for each account. For
                            // example, two accounts both returning OK produce two dialogs, while
                            // one account returning OK produces none.
                            if (result != "OK" || iterSelected.Length > 1)
                            {
                                DialogUtils.ShowInfoDialog(MainWindow, msg);
                            }
                        }
                    }
                }
                finally
                {
                    dlg.Destroy();
                }
            }
            catch (Exception ex)
            {
                // Any exception, from the XML-RPC calls or from the casts of tree values, is shown
                // in an exception dialog and ends processing of the rest of the selection.
                DialogUtils.ShowException(MainWindow, ex);
            }
        }

        /// <summary>
        /// Starts a DataVerification task for each selected account through StartTasks. It routes
        /// to the primary or the mirror like the integrity check, but does not narrow the mirror
        /// checkbox before the dialog.
        /// </summary>
        private void OnDataVerification(object sender, EventArgs e)
        {
            Logger.Info("OnDataVerification");
            TreeModel model;
            var iterSelected = common.Utils.GetSelectedItersAndModel(_groupSpecificTree, out model);
            if (iterSelected == null) return;

            var result = string.Empty;
            try
            {
                var dlg = new DataVerificationDialog("Initiate Data Verification", MainWindow);
                try
                {
                    var s = AccountServerManager.Instance.ActiveServer;
                    TreeIter selIter;
                    if (getSelectedGroupIter(out selIter))
                    {
                        // Only column 6 of the selected group decides whether the mirror checkbox
                        // is enabled; a server without a mirror is reported inside the loop rather
                        // than before the dialog.
                        dlg.cbRunOnMirror.Sensitive = (bool)_currentGroupsStore.GetValue(selIter, 6);
                    }
                    if (dlg.Run() == (int)ResponseType.Ok)
                    {
                        foreach (var iter in iterSelected)
                        {
                            string msg = _("IntegrityCheckQueued");
                            var accountId = (string)model.GetValue(iter, 27);
                            var accountName = (string)model.GetValue(iter, 0);
                            var ipPortPrimary = (string)model.GetValue(iter, 11);
                            var s1 = AccountServerManager.Instance.ActiveServer;
                            var accountServerProxy = new FSServiceXmlRPC(ipPortPrimary, s1.UserName,
                                s1.Password, s1.ProxyUrl);

                            if (dlg.RunOnMirror)
                            {
                                if (s.FileServers == null || s.FileServers.Count == 0)
                                {
                                    RefreshFileServers(s);
                                }
                                StorageServerInfo fsInfo = null;
                                foreach (var fs in s.FileServers)
                                {
                                    if (fs.IpPort.Equals(ipPortPrimary))
                                    {
                                        fsInfo = fs;
                                        break;
                                    }
                                }
                                if (fsInfo == null) return;//not populated must refesh
                                if (!fsInfo.InfoFetched)
                                {
                                    var sokProxy = accountServerProxy;
                                    var asyncResultG = sokProxy.BeginRefreshVariableValues(null, null, StorageServerInfo.Keys);
                                    var results = accountServerProxy.EndRefreshVariableValues(asyncResultG);
                                    StorageServerInfoMapper.MapToInfo(results, fsInfo);
                                    fsInfo.InfoFetched = true;
                                }
                                if (String.IsNullOrEmpty(fsInfo.MirrorIp))
                                {
                                    DialogUtils.ShowInfoDialog(MainWindow, "Mirroring is not enabled for this account's StorageServer.");
                                    continue;
                                }
                                accountServerProxy = new FSServiceXmlRPC(fsInfo.MirrorIp, fsInfo.UserName,
                                                                        fsInfo.Password, AccountServerManager.Instance.ActiveServer?.ProxyUrl);
                                msg = String.Format(msg, "MirrorServer", fsInfo.MirrorIp, accountName);
                            }
                            else
                            {
                                msg = String.Format(msg, "StorageServer", ipPortPrimary, accountName);
                            }
                            // The options always carry AccountGuid and the dialog's failure
                            // action, under a key that contains a space. The four flags below are
                            // added only when true and are never sent as false; for example,
                            // RunToCompletion on and the rest off gives three entries.
                            var options = new System.Collections.Generic.Dictionary<string, string> {
                                { "AccountGuid" , accountId },
                                { "Failure Action" , dlg.FailureAction },
                            };
                            if(dlg.RunToCompletion) options["RunToCompletion"] =  "true";
                            if(dlg.CheckPatches) options["CheckPatches"] = "true";
                            if(dlg.CheckCloudFilesExist) options["CheckCloudFilesExist"] = "true";
                            if(dlg.CheckCloudFiles) options["CheckCloudFiles"] = "true";

                            // The task name is the account id with a .DataVerification suffix, and
                            // the options are flattened into one string argument by
                            // ToNameValueLines and then ToSingleLine.
                            result = accountServerProxy.StartTasks(accountId + ".DataVerification" , options.ToNameValueLines().ToSingleLine());
                            dlg.Destroy();
                            // Same reporting rule as the integrity check: no message only when a
                            // single account returns OK.
                            if (result != "OK" || iterSelected.Length > 1)
                            {
                                DialogUtils.ShowInfoDialog(MainWindow, msg);
                            }
                        }
                    }
                }
                finally
                {
                    dlg.Destroy();
                }
            }
            catch (Exception ex)
            {
                DialogUtils.ShowException(MainWindow, ex);
            }
        }

        /// <summary>
        /// Queues a Recompress task for each selected account, with the same primary-or-mirror
        /// routing and the same reporting rule as OnDataVerification.
        /// </summary>
        private void OnRecompressData(object sender, EventArgs e)
        {
            Logger.Info("OnRecompressData");
            TreeModel model;
            var iterSelected = common.Utils.GetSelectedItersAndModel(_groupSpecificTree, out model);
            if (iterSelected == null) return;

            var result = string.Empty;
            try
            {
                var dlg = new InitRecompressDialog("Recompress Data", MainWindow);
                try
                {
                    var s = AccountServerManager.Instance.ActiveServer;
                    TreeIter selIter;
                    if (getSelectedGroupIter(out selIter))
                    {
                        dlg.cbRunOnMirror.Sensitive = (bool)_currentGroupsStore.GetValue(selIter, 6);
                    }
                    if (dlg.Run() == (int)ResponseType.Ok)
                    {
                        foreach (var iter in iterSelected)
                        {
                            // A plain, non-localized template: {0} receives MirrorServer or
                            // StorageServer, {1} the target address and {2} the account name.
                            string msg = "Recompress task has been queued on {0} {1} for account {2}";
                            var accountId = (string)model.GetValue(iter, 27);
                            var accountName = (string)model.GetValue(iter, 0);
                            var ipPortPrimary = (string)model.GetValue(iter, 11);
                            var s1 = AccountServerManager.Instance.ActiveServer;
                            var accountServerProxy = new FSServiceXmlRPC(ipPortPrimary, s1.UserName,
                                s1.Password, s1.ProxyUrl);

                            if (dlg.RunOnMirror)
                            {
                                if (s.FileServers == null || s.FileServers.Count == 0)
                                {
                                    RefreshFileServers(s);
                                }
                                StorageServerInfo fsInfo = null;
                                foreach (var fs in s.FileServers)
                                {
                                    if (fs.IpPort.Equals(ipPortPrimary))
                                    {
                                        fsInfo = fs;
                                        break;
                                    }
                                }
                                if (fsInfo == null) return;//not populated must refesh
                                if (!fsInfo.InfoFetched)
                                {
                                    var sokProxy = accountServerProxy;
                                    var asyncResultG = sokProxy.BeginRefreshVariableValues(null, null, StorageServerInfo.Keys);
                                    var results = accountServerProxy.EndRefreshVariableValues(asyncResultG);
                                    StorageServerInfoMapper.MapToInfo(results, fsInfo);
                                    fsInfo.InfoFetched = true;
                                }
                                if (String.IsNullOrEmpty(fsInfo.MirrorIp))
                                {
                                    DialogUtils.ShowInfoDialog(MainWindow, "Mirroring is not enabled for this account's StorageServer.");
                                    continue;
                                }
                                accountServerProxy = new FSServiceXmlRPC(fsInfo.MirrorIp, fsInfo.UserName,
                                                                        fsInfo.Password, AccountServerManager.Instance.ActiveServer?.ProxyUrl);
                                msg = String.Format(msg, "MirrorServer", fsInfo.MirrorIp, accountName);
                            }
                            else
                            {
                                msg = String.Format(msg, "StorageServer", ipPortPrimary, accountName);
                            }
                            // The boolean options are always sent, interpolated as True or False
                            // by bool.ToString. AsyncStreamsEnabled is always sent as False.
                            var options = new System.Collections.Generic.Dictionary<string, string> {
                                { "AccountGuid" , accountId },
                                { "UseZstd" , $"{dlg.UseZstd}" },
                                { "TestOnly" , $"{dlg.TestOnly}" },
                                { "IncludeSmallFiles", $"{dlg.IncludeSmallFiles}" },
                                { "IncludeLargeFiles", $"{dlg.IncludeLargeFiles}" },
                                { "AsyncStreamsEnabled", $"{false}" },
                            };
                            // The numeric options are sent only when positive, so 0 or a negative
                            // value leaves the key out. For example, CompressionLevel 0,
                            // ChunkSizeKB 512 and ThreadCount 4 send ChunkSizeKB=512 and
                            // ThreadCount=4 and omit CompressionLevel.
                            if (dlg.CompressionLevel > 0) options["CompressionLevel"] = dlg.CompressionLevel.ToString();
                            if (dlg.ChunkSizeKB > 0) options["ChunkSizeKB"] = dlg.ChunkSizeKB.ToString();
                            if (dlg.ThreadCount > 0) options["ThreadCount"] = dlg.ThreadCount.ToString();

                            // The task name is the account id with a .Recompress suffix, with the
                            // options flattened the same way as for data verification.
                            result = accountServerProxy.StartTasks(accountId + ".Recompress", options.ToNameValueLines().ToSingleLine());
                            dlg.Destroy();
                            if (result != "OK" || iterSelected.Length > 1)
                            {
                                DialogUtils.ShowInfoDialog(MainWindow, msg);
                            }
                        }
                    }
                }
                finally
                {
                    dlg.Destroy();
                }
            }
            catch (Exception ex)
            {
                DialogUtils.ShowException(MainWindow, ex);
            }
        }

        /// <summary>
        /// Reads the integrity check schedule and options for the selected accounts from the
        /// storage servers, lets the user edit them, and writes the same values back to every
        /// selected account.
        /// </summary>
        private void OnSetSanityCheck(object sender, EventArgs e)
        {
            Logger.Info("OnSetSanityCheck");

            var selIter = new TreeIter();
            string groupGuid;

            // The group identifier sent to both settings calls is column 17 of the selected group
            // row; with no group selected nothing happens.
            if (getSelectedGroupIter(out selIter))
                groupGuid = (string)_currentGroupsStore.GetValue(selIter, 17);
            else
                return;

            var backupUserGuids = new List<string>();
            // Every row of the account tree is walked, and the column 0 value of each selected row
            // is collected. This handler sends column 0 as the account identifier, where the task
            // handlers use column 27.
            _groupSpecificTree.Model.GetIterFirst(out selIter);
            do
            {
                if (_groupSpecificTree.Selection.IterIsSelected(selIter))
                {
                    String value = _groupSpecificTree.Model.GetValue(selIter, 0) as String;
                    backupUserGuids.Add(value);
                }
            } while (_groupSpecificTree.Model.IterNext(ref selIter));
            // No selected account means no server call is made.
            if (backupUserGuids.Count == 0)
                return;

            var aAccountIds = backupUserGuids.ToArray();
            backupUserGuids.Clear();

            try
            {
                var dlg = new SanityCheckDialog("Set Account Integrity Check Options", MainWindow);

                try
                {
                    // Order matters: the code below indexes this array by position 0 to 5, so
                    // reordering it changes which setting each dialog field reads and writes.
                    string[] settingNames =
                    {
                            "DebugManualSanityCheck",
                            "DebugDailySanityCheck",
                            "DebugOnceOffSanityCheck",
                            "DebugFix",
                            "DebugCheckPatches",
                            "DebugCheckBaseFiles"
                                               };

                    var groupProxy = GetNSGroupXmlRpc();
                    // An empty result means no settings exist yet, and the user is told that the
                    // options need an account with backups.
                    XmlRpcStruct[] settings = groupProxy.getSettingsOnFS(groupGuid, aAccountIds, settingNames, String.Empty);

                    if (settings.Length == 0)
                    {
                        DialogUtils.ShowInfoDialog(MainWindow, "This appears to be a new account with no backups, Integrity Check Options can only be configured on accounts with backups.");
                        return;
                    }

                    // Only the first returned struct prefills the dialog, even when several
                    // accounts are selected. Daily wins over once-off when both are set; if
                    // neither is set, both options keep their defaults.
                    if ((bool)((Hashtable)settings[0])[settingNames[1]]) //DebugDailySanityCheck
                        dlg.optionDaily = true;
                    else if ((bool)((Hashtable)settings[0])[settingNames[2]]) //DebugOnceOffSanityCheck
                        dlg.optionOnceOff = true;

                    // The hashtable values are cast directly to bool, so a missing key or a
                    // non-boolean value throws and is shown through the catch below.
                    dlg.settingStandard = (bool)((Hashtable)settings[0])[settingNames[5]]; //DebugCheckBaseFiles
                    dlg.settingFull = (bool)((Hashtable)settings[0])[settingNames[4]];     //DebugCheckPatches
                    dlg.settingFix = (bool)((Hashtable)settings[0])[settingNames[3]];     //DebugFix

                    // SetComponentState is called only after all six dialog fields have been set
                    // from the server values.
                    dlg.SetComponentState();

                    if (dlg.Run() == (int)ResponseType.Ok)
                    {
                        // The three check flags are kept only when a once-off or daily run is
                        // chosen. For example, daily off, once-off off and fix on writes DebugFix
                        // as false.
                        bool anyOptionSet = dlg.optionOnceOff || dlg.optionDaily;

                        // DebugManualSanityCheck is always written as false, whatever the server
                        // returned.
                        var newValues = new XmlRpcStruct
                        {
                            { settingNames[2], dlg.optionOnceOff },  //DebugOnceOffSanityCheck
                            { settingNames[1], dlg.optionDaily },    //DebugDailySanityCheck
                            { settingNames[0], false },              //DebugManualSanityCheck
                            { settingNames[3], dlg.settingFix & anyOptionSet },  //DebugFix
                            { settingNames[4], dlg.settingFull & anyOptionSet }, //DebugCheckPatches
                            { settingNames[5], dlg.settingStandard & anyOptionSet } //DebugCheckBaseFiles
                        };
                        // The same values go to every account in aAccountIds in one call,
                        // replacing any per-account differences that the dialog did not show.
                        groupProxy.updateSettingsOnFS(groupGuid, aAccountIds, newValues, String.Empty);
                    }
                }
                finally
                {
                    dlg.Destroy();
                }
            }
            catch (Exception ex)
            {
                DialogUtils.ShowException(MainWindow, ex);
            }
        }

        /// <summary>
        /// Exports a chosen backup snapshot of the single selected account to a location on its
        /// primary storage server.
        /// </summary>
        private void OnSnapshotRestore(object sender, EventArgs e)
        {
            TreeModel model;
            var iterSelected = common.Utils.GetSelectedItersAndModel(_groupSpecificTree, out model);
            // Works on exactly one account; when none or several rows are selected, nothing
            // happens.
            if (iterSelected == null || iterSelected.Length > 1) return;
            var accountId = (string)model.GetValue(iterSelected[0], 27);
            var accountName = (string)model.GetValue(iterSelected[0], 0);
            var ipPortPrimary = (string)model.GetValue(iterSelected[0], 11);
            var s = AccountServerManager.Instance.ActiveServer;
            var accountServerProxy = new FSServiceXmlRPC(ipPortPrimary, s.UserName,
                s.Password, s.ProxyUrl);

            try
            {
                // An empty date list ends the handler with a notice and no dialog.
                var backups = accountServerProxy.GetBackupDates(accountId);
                if (backups.Length == 0)
                {
                    DialogUtils.ShowInfoDialog(MainWindow, "This account does not have any backups to restore.");
                    return;
                }
                // Dates are sorted newest first only when the last is later than the first, and a
                // list already in descending order is left as it is. For example, days 1 and 5
                // become 5, 1.
                if (backups[backups.Length - 1] > backups[0]) Array.Sort(backups, (d1, d2) => -d1.CompareTo(d2));//reverse the array so the newest backups come first
                // dateStrings is built in the same order as backups, so the combo box index chosen
                // later picks the matching entry in backups.
                var dateStrings = new string[backups.Length];
                for (var i = 0; i < backups.Length; i++)
                {
                    dateStrings[i] = backups[i].ToLocalTime().ToString();
                }
                var restoreDialog = new SnapshotRestoreDialog("Export Restore Snapshot",!accountServerProxy.ContainsKey(accountId), ipPortPrimary, MainWindow, dateStrings);

                // The location field is prefilled with the server's SnapshotExport path for this
                // account, and the user may edit it.
                restoreDialog.edtLocation.Text = accountServerProxy.GetImportExportPath(accountId, "SnapshotExport");
                var response = (ResponseType)restoreDialog.Run();
                if (response == ResponseType.Ok)
                {
                    // The dialog is hidden before the restore call and destroyed after it,
                    // whatever the response.
                    restoreDialog.Visible = false;
                    // QUEUED and OK each get their own message; any other result string is not
                    // reported.
                    var result = accountServerProxy.SnapshotRestore(accountId, backups[restoreDialog.cmbBackups.Active], restoreDialog.edtEncryption.Text, restoreDialog.edtLocation.Text);
                    if (result == "QUEUED")
                        DialogUtils.ShowInfoDialog(MainWindow, _("SnapshotRestoreQueued"));
                    else if (result == "OK")
                        DialogUtils.ShowInfoDialog(MainWindow, _("SnapshotRestoreStarted"));
                }
                restoreDialog.Destroy();
            }
            catch (Exception ex)
            {
                // Errors are shown as a plain message from GetExceptionMessage rather than as an
                // exception dialog.
                DialogUtils.ShowErrorDialog(MainWindow, common.Utils.GetExceptionMessage(ex));
            }
        }

        /// <summary>
        /// Imports a backup snapshot for the single selected account. It tries first with an empty
        /// encryption value and location, and asks the user only when that call returns neither OK
        /// nor QUEUED.
        /// </summary>
        private void OnBackupSnapshotImport(object sender, EventArgs e)
        {
            TreeModel model;
            var iterSelected = common.Utils.GetSelectedItersAndModel(_groupSpecificTree, out model);
            if (iterSelected == null || iterSelected.Length > 1) return;
            var accountId = (string)model.GetValue(iterSelected[0], 27);
            var accountName = (string)model.GetValue(iterSelected[0], 0);
            var ipPortPrimary = (string)model.GetValue(iterSelected[0], 11);
            var s = AccountServerManager.Instance.ActiveServer;
            var accountServerProxy = new FSServiceXmlRPC(ipPortPrimary, s.UserName,
                s.Password, s.ProxyUrl);
            try
            {
                // The first attempt passes empty encryption and location strings; an OK or QUEUED
                // result ends the handler here.
                var result = accountServerProxy.BackupSnapshotImport(accountId, "", "");
                if (result == "OK")
                {
                    DialogUtils.ShowInfoDialog(MainWindow, _("BackupSnapshotStarted"));
                    return;
                }
                if (result == "QUEUED")
                {
                    DialogUtils.ShowInfoDialog(MainWindow, _("BackupSnapshotQueued"));
                    // On QUEUED the account's snapshot detail is marked true, keyed by the row's
                    // column 0 value.
                    updateUserDetails((String)_groupSpecificTree.Model.GetValue(iterSelected[0], 0), UserDetail.snapshot, true);
                    return;
                }

                // Any other result opens the import dialog, with the location prefilled from the
                // server's SnapshotImport path.
                var restoreDialog = new BackupSnapshotImportDialog("Import Backup Snapshot from disk",false, ipPortPrimary, MainWindow);

                var importPath = accountServerProxy.GetImportExportPath(accountId, "SnapshotImport");
                restoreDialog.edtLocation.Text = importPath;

                var response = (ResponseType)restoreDialog.Run();
                if (response == ResponseType.Ok)
                {
                    restoreDialog.Visible = false;
                    // The retry uses the typed encryption text and location. QUEUED and OK get
                    // info messages, NODATA gets a warning and any other result gets nothing.
                    // Unlike the first call, a QUEUED result here does not update the account's
                    // snapshot detail.
                    result = accountServerProxy.BackupSnapshotImport(accountId, restoreDialog.edtEncryption.Text, restoreDialog.edtLocation.Text);
                    if (result == "QUEUED") DialogUtils.ShowInfoDialog(MainWindow, _("BackupSnapshotQueued"));
                    if (result == "NODATA") DialogUtils.ShowWarningDialog(MainWindow,_("BackupSnapshotNoData")); 
                    if (result == "OK") DialogUtils.ShowInfoDialog(MainWindow, _("BackupSnapshotStarted"));
                }
                restoreDialog.Destroy();
            }
            catch (Exception ex)
            {
                DialogUtils.ShowErrorDialog(MainWindow, common.Utils.GetExceptionMessage(ex));
            }
        }

        private void OnCopyGuid(object sender, EventArgs e)
        {
            TreeModel model;
            var iterSelected = common.Utils.GetSelectedItersAndModel(_groupSpecificTree, out model);
            if (iterSelected == null || iterSelected.Length > 1) return;
            // Copies the column 27 value of the single selected account, the same column the task
            // handlers send as the account id.
            common.Utils.CopyStringToClipboard((String)_groupSpecificTree.Model.GetValue(iterSelected[0], 27));
        }

        private void OnCopyGroupGuid(object sender, EventArgs e)
        {
            TreeIter selectedGroupIter;
            if (!getSelectedGroupIter(out selectedGroupIter))
                return;
            // Column 21 of the selected group row is copied.
            var guid = (string)_currentGroupsStore.GetValue(selectedGroupIter, 21);
            common.Utils.CopyStringToClipboard(guid);
        }

        private void OnCopyGroupPath(object sender, EventArgs e)
        {
            TreeIter selectedGroupIter;
            if (!getSelectedGroupIter(out selectedGroupIter))
                return;
            // Column 17 is copied; the same column is the path passed to UpdateLeftTreeStore and
            // the group identifier used by OnSetSanityCheck.
            var guid = (string)_currentGroupsStore.GetValue(selectedGroupIter, 17);
            common.Utils.CopyStringToClipboard(guid);
        }

        /// <summary>
        /// Changes the selected group's level on the server, then updates its icon and level text
        /// in both trees.
        /// </summary>
        private void OnGroupLevelSet(object sender, EventArgs e, GroupLevelEnum level)
        {
            //set the group level NS group
            TreeIter selectedGroupIter;
            if (!getSelectedGroupIter(out selectedGroupIter))
                return;
            var groupId = (int)_currentGroupsStore.GetValue(selectedGroupIter, 22);
            var name = (string)_currentGroupsStore.GetValue(selectedGroupIter, 0);
            // Non-admins are silently blocked from making a group whose upper-cased name is in
            // invalidNames a Company, Reseller or BaseProduct; other levels are still allowed for
            // those names.
            if (!AccountServerManager.ActiveUserIsAdmin && invalidNames.Contains(name.ToString().ToUpper()) && (level == GroupLevelEnum.Company || level == GroupLevelEnum.Reseller || level == GroupLevelEnum.BaseProduct))
            {
                return;
            }
            // The REST call runs first; on failure the error is shown and the local stores are
            // left unchanged.
            var groupProxy = new AsGroupsApi(AccountServerManager.Instance.ActiveServer);
            try
            {
                groupProxy.PatchGroupLevel(groupId, (int)level);
            }
            catch (Exception ex)
            {
                DialogUtils.ShowErrorDialog(MainWindow, "Could not set Group Type: " + common.Utils.GetExceptionMessage(ex));
                return;
            }

            // GroupLevelEnum.Unknown maps to null, while any value outside the listed members maps
            // to the string Unknown. The result is passed to GetCollectionIcon and stored in
            // column 24.
            var strLevel = level switch
            {
                GroupLevelEnum.Root => "Root",
                GroupLevelEnum.Marketplace => "Marketplace",
                GroupLevelEnum.Reseller => "Reseller",
                GroupLevelEnum.Company => "Company",
                GroupLevelEnum.BaseProduct => "BaseProduct",
                GroupLevelEnum.Product => "Product",
                GroupLevelEnum.Unknown => null,
                _ => "Unknown",
            };
            // Column 16 selects icon type 1 when true and 2 when false, and column 5 is passed as
            // collectionIsNsGroup.
            var iconType = (bool)_currentGroupsStore.GetValue(selectedGroupIter, 16) ? 1 : 2;
            var collectionIsNsGroup = (bool)_currentGroupsStore.GetValue(selectedGroupIter, 5);
            var newIconName = GetCollectionIcon(iconType, strLevel, collectionIsNsGroup);
            // The new icon goes into column 14 of this store and into the left tree row found by
            // the group path, so both trees show the same icon. The level text is stored last, in
            // column 24.
            _currentGroupsStore.SetValue(selectedGroupIter, 14, newIconName);
            var groupPath = (string)_currentGroupsStore.GetValue(selectedGroupIter, 17);
            UpdateLeftTreeStore(groupPath, 0, newIconName);
            _currentGroupsStore.SetValue(selectedGroupIter, 24, strLevel);
        }

        /// <summary>
        /// Sets the base product of the selected group on the server and marks the group locally as
        /// a BaseProduct level.
        /// </summary>
        private void OnBaseProductSet(object sender, EventArgs e, int productId)
        {
            //set the group base product
            TreeIter selectedGroupIter;
            if (!getSelectedGroupIter(out selectedGroupIter))
                return;
            var groupId = (int)_currentGroupsStore.GetValue(selectedGroupIter, 22);
            var name = (string)_currentGroupsStore.GetValue(selectedGroupIter, 0);
            // Here the invalidNames check applies to every call by a non-admin, whatever product
            // is chosen.
            if (!AccountServerManager.ActiveUserIsAdmin && invalidNames.Contains(name.ToString().ToUpper()))
            {
                return;
            }
            var groupProxy = new AsGroupsApi(AccountServerManager.Instance.ActiveServer);
            try
            {
                groupProxy.PatchBaseProduct(groupId, productId);
            }
            catch (Exception ex)
            {
                DialogUtils.ShowErrorDialog(MainWindow, "Could not set base product: " + common.Utils.GetExceptionMessage(ex));
                return;
            }

            var iconType = (bool)_currentGroupsStore.GetValue(selectedGroupIter, 16) ? 1 : 2;
            var collectionIsNsGroup = (bool)_currentGroupsStore.GetValue(selectedGroupIter, 5);
            // After a successful patch the icon and column 24 are set as for a BaseProduct level;
            // productId itself is not stored locally.
            var newIconName = GetCollectionIcon(iconType, "BaseProduct", collectionIsNsGroup);
            _currentGroupsStore.SetValue(selectedGroupIter, 14, newIconName);
            var groupPath = (string)_currentGroupsStore.GetValue(selectedGroupIter, 17);
            UpdateLeftTreeStore(groupPath, 0, newIconName);
            _currentGroupsStore.SetValue(selectedGroupIter, 24, "BaseProduct");
        }
    }
}

/*
 * Handles the account view's menu and mouse commands: reports for the selected group and accounts,
 * account size limit, mirror priority, delete, enable, downgrade and moving accounts between
 * groups, plus left-tree clicks and a cached file-server lookup. Each command reads the group from
 * the left tree (name in column 5, path in column 17 of the groups store) and the accounts from
 * the selected rows of _groupSpecificTree, whose column 0 holds the account name. It then asks the
 * user through a dialog and calls the server through the XML-RPC helpers or the REST APIs. Only
 * after the call returns does it change the tree stores, skipping accounts the server reported as
 * failed. Each handler catches its own exceptions and shows them in a dialog.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Glade;
using com.garmevan.console.framework;
using com.garmevan.console.common;
using Gtk;
using com.garmevan.console.guiutil;
using com.garmevan.console.reportsview;
using com.garmevan.rpc;
using System.IO;
using com.garmevan.console.backupagentsview;
using com.garmevan.REST;
using com.garmevan.console.common.Telemetry;
using NLog;
using CookComputing.XmlRpc;

namespace com.garmevan.console.accountsview
{
    public partial class AccountsView : ViewPlugin
    {
        #region Report callbacks

        /// <summary>
        /// Opens the report named by the menu item once per selected account, passing a query-style
        /// argument string. For example, group "Sales EU" and account "bob" give
        /// "GroupName=Sales%20EU&amp;AccountName=bob".
        /// </summary>
        private void OnReport(object sender, System.EventArgs e)
        {
            try
            {
                ImageMenuItem item = sender as ImageMenuItem;
                if (item != null)
                {
                    try
                    {
                        string other = null;
                        TreeModel treeModel;
                        TreeIter treeIter;
                        // The group prefix keeps its trailing "&" so an account part can be
                        // appended directly. With no group selected, the prefix stays null and
                        // concatenation yields just "AccountName=...".
                        if (this._leftTree.Selection.GetSelected(out treeModel, out treeIter))
                            other = "GroupName=" + Uri.EscapeDataString(treeModel.GetValue(treeIter, 5).ToString()) + "&";
                        // Returns null when no account row is selected, which selects the
                        // group-only branch below.
                        TreeIter[] selectedItersAndModel = Utils.GetSelectedItersAndModel(this._groupSpecificTree, out treeModel);
                        if (selectedItersAndModel != null)
                        {
                            foreach (TreeIter iter in selectedItersAndModel)
                            {
                                string arguments = other + "AccountName=" + Uri.EscapeDataString(treeModel.GetValue(iter, 0).ToString());
                                ReportHelper.ShowReport(AccountServerManager.Instance.ActiveServer, item.Name, arguments);
                            }
                        }
                        else
                        {
                            // With no account selected, the arguments are only the group prefix,
                            // or null when no group is selected either.
                            ReportHelper.ShowReport(AccountServerManager.Instance.ActiveServer, item.Name, other);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Failures while opening the report get a browser-specific message, while
                        // the outer catch handles anything else with the generic exception dialog.
                        DialogUtils.ShowErrorDialog(MainWindow, "Could not start default browser to view report.\n" + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                DialogUtils.ShowException(MainWindow, ex, false);
            }
        }

        /// <summary>
        /// Builds a scheduled report request by fetching the template named by the menu item,
        /// pre-filling group and account parameters, and running AddReportWizard from page 1. The
        /// request is sent only if the wizard produced one.
        /// </summary>
        private void OnReportSchedule(object sender, System.EventArgs e)
        {
            try
            {
                AddReportWizard arw = new AddReportWizard(null, MainWindow, ResMan.GetString("CreateRequestTitle"), false);
                _reportApi = new AsReportApi(AccountServerManager.Instance.ActiveServer as ServerInfo);
                ImageMenuItem menuItem = sender as ImageMenuItem;
                if (menuItem != null)
                {
                    // Get the request.
                    // We can do this synchronously as it is a short operation (we hope)
                    ReportServerInterop.ReportTemplate template = _reportApi.GetReportTemplate(menuItem.Name);

                    // Now we know the parameters for the selected report we can update
                    // the default values accordingly.
                    // First get the group name
                    string groupName = null;
                    // Stays null when no account is selected, so ACCOUNTNAME is then cleared to
                    // null rather than left at its template default.
                    string accountName = null;
                    TreeModel model;
                    TreeIter iter;
                    if (_leftTree.Selection.GetSelected(out model, out iter))
                    {
                        groupName = model.GetValue(iter, 5).ToString();
                    }
                    TreeIter[] selectedItersAndModel = Utils.GetSelectedItersAndModel(_groupSpecificTree, out model);
                    if (selectedItersAndModel != null)
                    {
                        // Each selected row overwrites accountName, so with several accounts
                        // selected only the last one reaches the template.
                        foreach (TreeIter accIter in selectedItersAndModel)
                        {
                            accountName = model.GetValue(accIter, 0).ToString();
                        }
                    }

                    // Now fill in the values where we can.
                    foreach (ReportServerInterop.ReportParam param in template.Params)
                    {
                        // GROUPPATH is filled with the same value as GROUPNAME, which is the name
                        // from left-tree column 5, not the path in column 17.
                        if (param.Alias == "GROUPNAME" || param.Alias == "GROUPPATH")
                        {
                            param.Value = groupName;
                        }
                        if (param.Alias == "ACCOUNTNAME")
                        {
                            param.Value = accountName;
                        }
                    }

                    try
                    {
                        // The wizard reads TEMPLATE and DESCRIPTION from its settings, so they are
                        // added before StartAtPage skips the first page.
                        arw.WizardSettings.Add("TEMPLATE", template);
                        arw.WizardSettings.Add("DESCRIPTION",
                                               template.Desc);
                        arw.StartAtPage(1);
                        arw.RunDialog();
                    }
                    finally
                    {
                        arw.Destroy();
                    }

                    // Get the result of the request and try to send it to the server
                    ReportServerInterop.ReportRequest request = arw.Request;
                    // The request is null when the wizard was cancelled, and then nothing is sent
                    // and no message is shown.
                    if (request != null)
                    {
                        entReportList = new EnterpriseReportList();
                        entReportList.AddReportRequest(request);
                        DialogUtils.ShowInfoDialog(MainWindow, string.Format("Report '{0}' scheduled successfully", request.Name));
                    }
                    
                }
            }
            catch (Exception ex)
            {
                DialogUtils.ShowErrorDialog(MainWindow, "Unable to shedule report.\n" + ex.Message);
            }
        }

        #endregion Report callbacks

        #region Account context menu callbacks

        /// <summary>
        /// Changes the size limit of every selected account in the selected group. Rows are updated
        /// only for accounts the server did not report as failed, and an exception listing the
        /// failures is then thrown to reach the error dialog.
        /// </summary>
        void OnChangeLimit(object sender, System.EventArgs e)
        {
            try
            {

                TreeIter iter;
                if (!getSelectedGroupIter(out iter))
                {
                    return;
                }

                // Column 17 of the groups store is the group path passed to updateUsersLimit.
                string groupPath = (string)_currentGroupsStore.GetValue(iter, 17);

                TreeModel model;
                TreeIter[] selIters;
                selIters = Utils.GetSelectedItersAndModel(_groupSpecificTree, out model);
                if (selIters == null)
                {
                    return;
                }

                List<string> selUsers = new List<string>();
                // The dialog starts at the largest current size among the selected rows, with 1 as
                // the floor. For example, sizes 5 and 20 open it at 20, and sizes 0 and 0 open it
                // at 1.
                int userSize = 1;

                foreach (TreeIter treeIter in selIters)
                {
                    selUsers.Add((string)model.GetValue(treeIter, 0));

                    int currSize = (int)model.GetValue(treeIter, 1);
                    if (currSize > userSize)
                    {
                        userSize = currSize;
                    }
                }

                AccountLimitDialog dlg = new AccountLimitDialog("Change Account Size", MainWindow);
                try
                {
                    dlg.Limit = userSize;
                    ResponseType result = (ResponseType)dlg.Run();

                    if (result != ResponseType.Ok) return;
                    // Each returned struct with a non-empty userName names an account whose change
                    // failed. Accounts absent from the result succeeded.
                    XmlRpcStruct[] changeResult = updateUsersLimit(groupPath, selUsers.ToArray(), dlg.Limit);

                    // Copy changes to tree
                    selUsers.Clear();
                    // selUsers is reused from here on to hold the failed accounts instead of the
                    // selected ones.
                    foreach (XmlRpcStruct userChange in changeResult)
                    {
                        string user = (string)((Hashtable)userChange)["userName"];
                        if (!string.IsNullOrEmpty(user))
                        {
                            selUsers.Add(user);
                        }
                    }

                    // Only accounts not in the failure list get column 1 set to the new limit. For
                    // example, with a, b and c selected and b failing, only a and c change.
                    foreach (TreeIter treeIter in selIters)
                    {
                        string user = (string)model.GetValue(treeIter, 0);
                        if (!selUsers.Contains(user))
                        {
                            updateUserDetails(user, 1, dlg.Limit);
                        }
                    }

                    // The totals row is recomputed before any failure is reported, so it reflects
                    // the rows that did change.
                    CalcGroupSpecificSummaryRow((CustomFieldTreeStore)_currentAccountsModel);

                    // With no failures the handler ends quietly. Otherwise the built message is
                    // raised as an exception so the outer catch shows it.
                    if (selUsers.Count == 0) return;
                    StringBuilder sb = new StringBuilder("The size of the following account" + (selUsers.Count > 1 ? "s" : "") + " could not be changed:\n");
                    foreach (XmlRpcStruct res in changeResult)
                    {
                        string user = (string)((Hashtable)res)["userName"];
                        if (string.IsNullOrEmpty(user)) continue;

                        string reason;
                        // Codes 1 and 2 get readable reasons. Any other code is shown with its
                        // number as an unknown error.
                        int error = (int)((Hashtable)res)["error"];
                        switch (error)
                        {
                            case 1: // User over limit
                                reason = "Over Server/Group Limit";
                                break;
                            case 2: // User Not Found
                                reason = "Account not found";
                                break;
                            default:
                                reason = string.Format("Unknown error ({0})", error);
                                break;
                        }

                        sb.AppendLine(string.Format("\n{0}\n[{1}]", user, reason));
                    }

                    throw new Exception(sb.ToString());

                }
                finally
                {
                    // The dialog is destroyed in every path: cancel, success, and the thrown
                    // failure report.
                    dlg.Destroy();
                }
            }
            catch (Exception ex)
            {
                DialogUtils.ShowException(MainWindow, ex, true);
            }
        }

        /// <summary>
        /// Sets the mirror priority of exactly one selected account through the REST accounts API,
        /// then writes the new value into column 43 of the tree.
        /// </summary>
        void OnChangePriority(object sender, System.EventArgs e)
        {
            try
            {
                TreeModel model;
                TreeIter[] selIters = Utils.GetSelectedItersAndModel(this._groupSpecificTree, out model);
                // Multiple selection is silently ignored because the dialog edits a single
                // account's value.
                if (selIters == null || selIters.Length > 1)
                {
                    return;
                }

                AccountServerInfo server = AccountServerManager.Instance.ActiveServer;
                if (server == null)
                {
                    DialogUtils.ShowInfoDialog(MainWindow, "Could not determine AccountServer information");
                    return;
                }

                int prevValue = (int)this._groupSpecificTree.Model.GetValue(selIters[0], 43);
                MirrorPriorityDialog mpDlg = new MirrorPriorityDialog("Change Account's Mirror Priority...", MainWindow);
                try
                {
                    mpDlg.Priority = prevValue;
                    ResponseType result = (ResponseType)mpDlg.Run();

                    // Cancelling, or confirming an unchanged value, makes no server call.
                    if (result != ResponseType.Ok || prevValue == mpDlg.Priority) return;

                    prevValue = mpDlg.Priority;
                    AsAccountsApi api = new AsAccountsApi((ServerInfo)AccountServerManager.Instance.ActiveServer);
                    string username = (string)this._groupSpecificTree.Model.GetValue(selIters[0], 27);
                    // The REST patch needs the numeric id, so the account name from column 27 is
                    // resolved first. The tree is changed only if both calls return without
                    // throwing.
                    int userid = api.GetAccountId(username);
                    api.PatchBackupAccount(userid, new dtoBackupAccountUpdate() { MirrorPriority = prevValue });

                    //now set the new value onto the tree
                    this._groupSpecificTree.Model.SetValue(selIters[0], 43, prevValue);
                }
                finally
                {
                    mpDlg.Destroy();
                }
            }
            catch (Exception ex)
            {
                DialogUtils.ShowException(MainWindow, ex, true);
            }
        }

        /// <summary>
        /// Sets one column on the first top-level row of _currentAccountsModel whose column 0
        /// matches the name exactly. Nested rows are not searched, and a name with no match changes
        /// nothing.
        /// </summary>
        private void updateUserDetails(string user, int col, object val)
        {
            TreeIter iter;
            if (_currentAccountsModel.GetIterFirst(out iter))
            {
                do
                {
                    if (string.Compare((string)_currentAccountsModel.GetValue(iter, 0), user) == 0)
                    {
                        _currentAccountsModel.SetValue(iter, col, val);
                        break;
                    }
                } while (_currentAccountsModel.IterNext(ref iter));
            }
        }

        /// <summary>
        /// Returns the names of the selected accounts with the selected group's path. Both are null
        /// when no group is selected or no account row is selected.
        /// </summary>
        private string[] usersSelected(out string selectedGroupPath)
        {
            TreeIter iter;
            if (getSelectedGroupIter(out iter))
            {
                selectedGroupPath = (string)_currentGroupsStore.GetValue(iter, 17);
                List<string> users = new List<string>();
                _groupSpecificTree.Model.GetIterFirst(out iter);
                do
                {
                    if (_groupSpecificTree.Selection.IterIsSelected(iter))
                        users.Add((string)_groupSpecificTree.Model.GetValue(iter, 0));
                } while (_groupSpecificTree.Model.IterNext(ref iter));
                if (users.Count > 0)
                    return users.ToArray();
            }
            selectedGroupPath = null;
            return null;
        }

        /// <summary>
        /// Collects the group paths (column 17) of the selected rows in the group summary tree. The
        /// ArrayList is converted to string[] for callers.
        /// </summary>
        private string[] groupsSelected()
        {
            TreeIter iter;
            ArrayList selected = new ArrayList();
            this._groupSummaryTree.Model.GetIterFirst(out iter);
            do
            {
                if (this._groupSummaryTree.Selection.IterIsSelected(iter))
                    selected.Add(this._groupSummaryTree.Model.GetValue(iter, 17));
            } while (this._groupSummaryTree.Model.IterNext(ref iter));
            return (string[])selected.ToArray(typeof(string));
        }

        /// <summary>
        /// Deletes the selected accounts after confirmation and removes their rows. On newer
        /// servers the "immediate" action also purges data, according to the hour values passed.
        /// </summary>
        void OnUserDelete(object sender, System.EventArgs e)//ok with selection & one selected only
        {
            Gtk.Action actionItem = (Gtk.Action)sender;
            string selectedGroupPath;
            string[] users = usersSelected(out selectedGroupPath); if (users == null) return;
            int hoursOnSS = -1;
            int hoursOnMS = -1;
            bool deleteImmAllowed = false;
            ResponseType result;
            TreeIter storeIter;
            // The confirmation text comes from resource strings, using the account name for one
            // account or the count for several.
            string msg = users.Length == 1 ? string.Format(@_("Command_delete_backup_set_of_user"), users[0]) : string.Format(@_("Command_delete_selected_users"), users.Length);
            var serverVersion = new Version(AccountServerManager.Instance.ActiveServer.Version);
            bool serverHalts1CharacterAccountBug = serverVersion <= new Version("7.0.4.0");

            // The plain delete, or any delete on an older server, leaves both hour values at -1
            // and keeps the immediate-delete option off in the dialog.
            if (serverHalts1CharacterAccountBug || actionItem.Name == "DeleteUser")
            {
                if (actionItem.Name == "DeleteUserNow")
                {
                    DialogUtils.ShowInfoDialog(MainWindow, "Shift-Delete is not available on this version of the Storage Platform");
                    return;
                }
                var deleteDialog = new DeleteAccountDialog("Delete Backup Account(s)", MainWindow, msg, deleteImmAllowed, "Delete");
                result = (ResponseType)deleteDialog.Run();
                deleteDialog.Destroy();
            }
            else
            { 
                // The immediate option is enabled when the group's column 6 is true or when more
                // than one account is being deleted.
                if (getSelectedGroupIter(out storeIter))
                    deleteImmAllowed = (bool)_currentGroupsStore.GetValue(storeIter, 6) || users.Length > 1;


                msg = users.Length == 1 ? "Do you want to delete the account " + users[0] + " and its backup data IMMEDIATELY?" : "Do you want to delete " + users.Length.ToString() + " accounts and their backup data IMMEDIATELY?";
                DeleteAccountDialog dad = new DeleteAccountDialog("Delete Backup Account(s)", MainWindow, msg, deleteImmAllowed, actionItem.Label);
                result = (ResponseType)dad.Run();
                // Zero hours requests removal from storage now. Data on the mirror server is
                // purged only if the dialog's DeleteDataOnMS box was ticked, otherwise that value
                // stays -1.
                hoursOnSS = 0;
                if (dad.DeleteDataOnMS) hoursOnMS = 0;
                dad.Destroy();
            }
        


            if (result != ResponseType.Ok) return;

            try
            {
                // A failed server call returns before any row is removed, so the tree keeps every
                // account.
                if (serverHalts1CharacterAccountBug)
                    deleteUsers(selectedGroupPath, users);
                else
                    deleteUsers(selectedGroupPath, users, hoursOnSS, hoursOnMS);
            }
            catch (Exception ex)
            {
                DialogUtils.ShowException(MainWindow, ex, false);
                return;
            }

            // Remove users from UI
            List<TreeIter> selectedIters = new List<TreeIter>();
            // Selected rows are gathered before any removal so the walk over the model is not
            // changed while it runs.
            _groupSpecificTree.Model.GetIterFirst(out storeIter);
            do
            {
                if (_groupSpecificTree.Selection.IterIsSelected(storeIter))
                    selectedIters.Add(storeIter);
            } while (_groupSpecificTree.Model.IterNext(ref storeIter));

            // Remove takes the iter by ref, so each collected iter is copied into storeIter first.
            foreach (TreeIter iter in selectedIters)
            {
                storeIter = iter;
                ((TreeStore)_groupSpecificTree.Model).Remove(ref storeIter);
            }
            CalcGroupSpecificSummaryRow((CustomFieldTreeStore)_currentAccountsModel);
        }

        /// <summary>
        /// On right-click, shows the accounts popup unless the first selected row is the totals
        /// row. ConnectToSE is offered only for a single selection and enabled only with the
        /// group.SE_Login right.
        /// </summary>
        private void OnGroupSpecificTreeButtonRelease(object o, ButtonReleaseEventArgs args)
        {

            _groupSpecificTree.GrabFocus();
            // Focus is taken on any button so later selection-based rights checks see this tree,
            // but only button 3 opens the menu.
            if (args.Event.Button == 3)
            {
                TreeIter iter;
                if (!_groupSpecificTree.Model.GetIterFirst(out iter))
                    return;

                // Only the first selected row is checked, so a totals row later in a
                // multi-selection does not block the menu.
                do
                {
                    if (_groupSpecificTree.Selection.IterIsSelected(iter))
                    {
                        if (IsTotalsRow(_groupSpecificTree.Model, iter)) return;
                        break;
                    }
                } while (_groupSpecificTree.Model.IterNext(ref iter));

                if (_groupSpecificTree.Model.GetIterFirst(out iter))
                {
                    Gtk.Action connectToSEAction = accountsLevelSingleSelectionActionGroup.GetAction("ConnectToSE");
                    if (connectToSEAction != null)
                    {
                        // Visibility is recomputed on every popup because the same action is
                        // shared across selections of different sizes.
                        connectToSEAction.Visible = _groupSpecificTree.Selection.CountSelectedRows() == 1;

			// An invisible action is always left sensitive. Only a visible action can be greyed
			// out by the missing right.
			if (connectToSEAction.Visible && !AccountServerManager.ActiveUserHasRight("group.SE_Login"))
			{
			    connectToSEAction.Sensitive = false;
			}
			else
			{
			    connectToSEAction.Sensitive = true;
			}
                    }

                    Menu menu = (Menu)_uim.GetWidget("/UsersPopup");
                    menu.Popup(null, null, null, 0, args.Event.Time);
                    TelemetryHelper.RecordOpenContextMenu("Account");
                    args.RetVal = true; // To prevent a double popup...
                }
            }
        }
        #endregion Account context menu callbacks

        #region Server Selection methods
        /// <summary>
        /// Returns the file servers for a group through a small cache. The last group is answered
        /// directly, and on a miss all entries except the previous group are dropped. For groups 1,
        /// 2, 3 in turn the cache holds {1}, {1,2}, then {2,3}.
        /// </summary>
        private string[] GetServersForGroup(int groupId)
        {
            //handle first call
            if (groupId == lastGroupId && serversForLastGroup != null)
            {
                // This relies on lastGroupId and serversForLastGroup being set together on every
                // path that returns data.
                return serversForLastGroup;
            }
            string[] servers = null;


            bool cacheCreated = false;
            // When the dictionary is created here, there is nothing to prune, so cacheCreated
            // skips the cleanup below.
            if (serversForGroups == null)
            {
                serversForGroups = new Dictionary<int, string[]>();
                cacheCreated = true;
            }
            // if not there
            //      fetch server[] data for group
            else if (serversForGroups.TryGetValue(groupId, out servers))
            {
                //      set return value
                //remember state
                //      return

                lastGroupId = groupId;
                serversForLastGroup = servers;
                return servers;
            }

            // Pruning keeps lastGroupId, which at this point is still the previous group, before
            // it is replaced with the new one.
            servers = fetchFileServersForGroup(groupId);

            //The server defaults should be fetched on different 
            //occasions that we want to remove, e.g. open and edit
            //account, so lets remove irrelevant entries
            if (!cacheCreated && serversForGroups.Count > 1)
            {
                //lets remove items
                int[] keys = serversForGroups.Keys.ToArray();
                foreach (int key in keys)
                {
                    if (key == lastGroupId)
                    {
                        continue;
                    }
                    serversForGroups.Remove(key);
                }
            }

            lastGroupId = groupId;
            serversForLastGroup = servers;

            // Indexer assignment is used because the key may already exist when the dictionary
            // held a single entry.
            serversForGroups[groupId] = servers;            
            return servers;
        }

        /// <summary>
        /// Replaces the account server's file-server list with the servers reported by the server.
        /// The refresh requires the service.GetFileServers right, and any failure is silently
        /// ignored.
        /// </summary>
        private void RefreshFileServers(AccountServerInfo accountServer)
        {
            if (!accountServer.UserHasRight("service.GetFileServers"))
            {
                //Not allowed to refresh
                return;
            }

            try
            {
                //try to see if there is anybody to fetch data from
                NSServiceXmlRPC robj = new NSServiceXmlRPC(accountServer.Url, accountServer.UserName, accountServer.Password, false);
                // The call is started asynchronously so WaitVisually can show progress on the main
                // window while it runs.
                IAsyncResult iar = robj.BeginRefreshFileServers(null, null);

                new WaitVisually(new IAsyncResult[] { iar }, MainWindow, null, false);
                string[] servers = robj.EndRefreshServers(iar);

                accountServer.FileServers.Clear(); //remove SEs from tree and cache
                foreach (string s in servers)
                {
                    // Each entry is expected as "address:port". An entry without a colon makes the
                    // index throw, the empty catch absorbs it, and the servers already added are
                    // kept.
                    string[] addrAndPort = s.Split(new char[] { ':' });
                    StorageServerInfo dynamicServer = new StorageServerInfo(NodeType.StandAlone, null, addrAndPort[0], addrAndPort[1])
                    {
                        UserName = accountServer.UserName,
                        Password = accountServer.Password
                    };
                    dynamicServer.ServerName = Utils.GetServerDisplayName(dynamicServer, ServerPrependStyle.IpAndPortCaption);
                    accountServer.FileServers.Add(dynamicServer);
                }
            }
            catch (Exception)
            {

            }
        }

        #endregion

        #region Left tree: collapsed, button pressed, activated
        /// <summary>
        /// ConnectBefore lets this run ahead of the default handler, while the selection still
        /// shows the previously selected row.
        /// </summary>
        [GLib.ConnectBefore]
        void OnLeftTreeButtonPress(object o, ButtonPressEventArgs args)
        {            
            if (!_leftTree.HasFocus)
            {
                TreeIter iter;
                TreeModel model;
                TreePath selectionPath;
                // Focus is grabbed when nothing is selected, or when the click lands on a
                // different row than the selected one. By precedence the position test and the row
                // comparison are joined by and, then or-ed with the no-selection case.
                if (!_leftTree.Selection.GetSelected(out model, out iter) || (_leftTree.GetPathAtPos((int)args.Event.X, (int)args.Event.Y, out selectionPath)) && !model.GetPath(iter).Equals(selectionPath))
                {
                    // That's necessary to keep the rights states updated: when the subview gets the focus it asks the subtool
                    // about the selection. Otherwise, focus switches in the account tree will not be caught and the rights
                    // won't be updated.
                    _leftTree.GrabFocus();
                }
            }            
        }

        /// <summary>
        /// Shows the popup menu matching the level of the left-tree row under a right-click. The
        /// Agent level has no menu.
        /// </summary>
        void OnLeftTreeButtonRelease(object sender, ButtonReleaseEventArgs e)
        {
            if (e.Event.Button != 3)
            {
                return; // Right button only
            }
            _leftTree.GrabFocus();
            // A quick click's release can be handled inside the press handler, before the row is selected.
            if (_leftTree.GetPathAtPos((int)e.Event.X, (int)e.Event.Y, out TreePath clickedPath) && !_leftTree.Selection.PathIsSelected(clickedPath))
                _leftTree.SetCursor(clickedPath, _leftTree.GetColumn(0), false);
            // The cursor move above makes SelectedLevel describe the clicked row rather than the
            // previous selection.
            string popupName = null;
            string telemetryType = string.Empty;
            switch (SelectedLevel)
            {
                case Level.Root:
                    popupName = "/GroupRoot";
                    telemetryType = "RootGroup";
                    break;

                case Level.AdminGroups:
                    popupName = "/GroupAdmin";
                    telemetryType = "Collection";
                    break;

                case Level.Groups:
                    popupName = "/GroupPopup";
                    telemetryType = "Group";
                    break;

                case Level.Agent:
                    break;
            }

            if (popupName != null)
            {
                Menu menu = (Menu)_uim.GetWidget(popupName);
                if(menu != null)
                {
                    // Button visibility is refreshed just before the popup so the menu reflects
                    // the newly selected row.
                    UpdateButtonVisibilities();
                    TelemetryHelper.RecordOpenContextMenu(telemetryType);
                    menu.Popup(null, null, null, 0, e.Event.Time);
                }
            }
        }
        

        /// <summary>
        /// Collapsing a group row drops its account child rows from the left tree and moves the
        /// cursor onto the group itself, so no hidden child stays selected.
        /// </summary>
        void OnLeftTreeRowCollapsed(object sender, RowCollapsedArgs e)
        {
            if ((Level)_leftTreeStore.GetValue(e.Iter, 2) == Level.Groups)
            {
                RemoveUsersAccountsFromLeftTree();
                _leftTree.SetCursor(e.Path, _leftTree.GetColumn(0), false);
            }            
        }

        /// <summary>
        /// On activation, root and collection rows expand or toggle, while group and agent rows
        /// open their properties.
        /// </summary>
        void OnLeftTreeRowActivated(object sender, RowActivatedArgs e)
        {
            TreeIter iter;
            TreeModel model;
            if (_leftTree.Selection.GetSelected(out model, out iter))
            {
                Level level = (Level)model.GetValue(iter, 2); //Level column

                switch (level)
                {
                    case Level.Root:
                        // Root activation always expands path "0", the first top-level row,
                        // without expanding its descendants.
                        _leftTree.ExpandRow(new TreePath("0"), false);
                        break;
                    case Level.Groups:
                        OnProperties(this, new EventArgs());
                        break;
                    case Level.AdminGroups:
                        if (_leftTree.GetRowExpanded(model.GetPath(iter)))
                            _leftTree.CollapseRow(model.GetPath(iter));
                        else _leftTree.ExpandRow(model.GetPath(iter), false);
                        break;
                    case Level.Agent:
                        OnProperties(this, new EventArgs());
                        break;
                }
            }
        }        

        #endregion Left tree: collapsed, button pressed, activated

        #region User enable, downgrade, move

        /// <summary>
        /// Enables the selected accounts on the server and then marks column 2 true on each
        /// selected row.
        /// </summary>
        void OnUserEnable(object sender, System.EventArgs e)//ok with selection & one selected only
        {
            try
            {
                string selectedGroupPath;
                string[] users = usersSelected(out selectedGroupPath);
                if (users != null)
                    updateUsersEnabled(selectedGroupPath, users, true);

                TreeIter iter;
                _groupSpecificTree.Model.GetIterFirst(out iter);
                do
                {
                    // Rows are updated from the current selection even when usersSelected returned
                    // null and no server call was made.
                    if (_groupSpecificTree.Selection.IterIsSelected(iter))
                        updateUserDetails((string)_groupSpecificTree.Model.GetValue(iter, 0), 2, true);
                } while (_groupSpecificTree.Model.IterNext(ref iter));
            }
            catch (Exception ex)
            {
                DialogUtils.ShowException(MainWindow, ex, false);
            }
        }

        /// <summary>
        /// Downgrades the selected accounts through updateUsersType and sets column 3 to false for
        /// each one the server did not report.
        /// </summary>
        void OnUserDowngrade(object sender, EventArgs e)
        {
            try
            {
                Logger.Debug("OnUserDowngrade");
                string selectedGroupPath;
                string[] users = usersSelected(out selectedGroupPath);
                // Stays null when nothing is selected, in which case every selected row counts as
                // succeeded.
                XmlRpcStruct[] updateResults = null;

                if (users != null)
                {
                    updateResults = updateUsersType(selectedGroupPath, users, false);
                }

                TreeIter iter;
                _groupSpecificTree.Model.GetIterFirst(out iter);
                do
                {
                    bool updateSucceeded = true;
                    if (_groupSpecificTree.Selection.IterIsSelected(iter))
                    {
                        string u = (string)_groupSpecificTree.Model.GetValue(iter, 0);
                        // Make sure any user-specific errors didn't occur
                        if (updateResults != null)
                        {
                            foreach (XmlRpcStruct res in updateResults)
                            {
                                string username = ((Hashtable)res)["userName"] as string;

                                // Any result entry naming this account, compared without case,
                                // marks it failed, and its row keeps its current value.
                                if (username != null && username.Equals(u, StringComparison.InvariantCultureIgnoreCase))
                                {
                                    updateSucceeded = false;
                                }
                            }
                        }
                        if (updateSucceeded)
                        {
                            updateUserDetails(u, 3, false);
                        }
                    }
                } while (_groupSpecificTree.Model.IterNext(ref iter));
            }
            catch (Exception ex)
            {
                DialogUtils.ShowException(MainWindow, ex, false);
            }
        }

        /// <summary>
        /// Moves the selected accounts to a group the user picks. It compares retention and other
        /// settings between the two groups, asks for confirmation where needed, calls the server,
        /// then copies the moved rows into the destination group's store.
        /// </summary>
        void OnMoveUsersToGroup(object sender, EventArgs e)
        {
            try
            {
                Logger.Debug("OnUserMove");

                List<string> movingAccounts;
                string currentGroup = GetAccountsToMove(out movingAccounts);
                if (currentGroup == null)
                {
                    return;
                }
                List<string> destinationGroups;
                GetAllBackupGroups(currentGroup, out destinationGroups);
                // With no other group on the server there is nowhere to move to, so the handler
                // returns without a dialog.
                if (!destinationGroups.Any())
                {
                    return;
                }
                string destinationGroup;
                // destinationGroup is null when the group dialog was cancelled, and the returned
                // licence flag is then ignored.
                bool moveLicences = GetDestinationGroup(destinationGroups, out destinationGroup);
                if (destinationGroup == null)
                {
                    return ;
                }
                
                #region inherited settings dialog

		//this logic deals of comparing the settings between the two groups and raising a dialog if the user should be
		//informed about how his settings change.

                XmlRpcStruct selectedGroupDetails = fetchGroupDetails(currentGroup);
                XmlRpcStruct targetGroupDetails = fetchGroupDetails(destinationGroup);
                dtoRetentionSettings selectedGroupDatabase = new dtoRetentionSettings();
                dtoRetentionSettings targetGroupDatabase = new dtoRetentionSettings();

                // A missing retentionEnabled entry counts as disabled. A group without retention
                // keeps an empty default dtoRetentionSettings for the comparison.
                var selectedGroupDatabaseRetentionEnabled = selectedGroupDetails["retentionEnabled"] != null && (bool)selectedGroupDetails["retentionEnabled"];
                var targetGroupDatabaseRetentionEnabled = targetGroupDetails["retentionEnabled"] != null && (bool)targetGroupDetails["retentionEnabled"];


                if (selectedGroupDatabaseRetentionEnabled)
                {
                    var sourceGroupsApi = new AsGroupsApi((ServerInfo)AccountServerManager.Instance.ActiveServer);
                    selectedGroupDatabase = sourceGroupsApi.GetRetentionSettingsForGroup((int)selectedGroupDetails["groupId"]);
                }
                if (targetGroupDatabaseRetentionEnabled)
                {
                    var targetGroupsApi = new AsGroupsApi((ServerInfo)AccountServerManager.Instance.ActiveServer);
                    targetGroupDatabase = targetGroupsApi.GetRetentionSettingsForGroup((int)targetGroupDetails["groupId"]);


                }
                
                // A "No" answer in the warning dialog ends the move here, before the difference
                // dialog and the server call.
                if(BritevikPreventsMove(currentGroup, destinationGroup))
                {
                    return;
                }


                //here if difference, inform and ask to continue
                if ((!selectedGroupDatabaseRetentionEnabled && targetGroupDatabaseRetentionEnabled) || (selectedGroupDatabaseRetentionEnabled && targetGroupDatabaseRetentionEnabled) || (!selectedGroupDatabaseRetentionEnabled && !targetGroupDatabaseRetentionEnabled))
                {
                    // This block runs for every combination except a source with retention and a
                    // target without, so that case moves without showing differences.
                    Dictionary<string,string> diffSettings = DetermineGroupDifferences(selectedGroupDetails, targetGroupDetails, selectedGroupDatabase, targetGroupDatabase);
                    if (diffSettings.Any() && (int)global::accountsview.UiUtilities.ShowGroupDifferences(diffSettings, MainWindow, "The following group settings are different between the current and destination group:\n", "\nIf you continue the account(s) will inherit the settings of the destination group. \nDo you want to move the accounts?", "Group Setting", "Current Group", "Destination Group", "Move", "Cancel") != (int)ResponseType.Ok)
                    {
                        return;
                    }
                }



                #endregion inherited dialog
                

                    // moveLicences is passed both to the server call and to the local row move.
                    var movedusers = moveUsersToGroup(currentGroup, destinationGroup, movingAccounts.ToArray(), moveLicences);

                    //now check the operation succeeded on the selected accounts before updating tree

                    RemoveUnmovableAccounts(movedusers, movingAccounts);
                    MoveAccounts(movingAccounts, destinationGroup, moveLicences);

            }
            catch (Exception ex)
            {
                DialogUtils.ShowException(MainWindow, ex, false);
            }
        }

        /// <summary>
        /// Lists every group from getGroups("") except the current one, compared without case.
        /// </summary>
        private void GetAllBackupGroups(string excludeGroup, out List<string> groupList)
        {
            NSServiceXmlRPC service = GetNSServiceXmlRPC();
            string[] groups2 = service.getGroups("");
            groupList = new List<string>();
            foreach (var group in groups2)
            {
                if (!group.Equals(excludeGroup, StringComparison.OrdinalIgnoreCase)) groupList.Add(group);
            }            
        }

        /// <summary>
        /// Returns the left-tree group name (column 5) and fills the list with the selected account
        /// names.
        /// </summary>
        private string GetAccountsToMove(out List<string> accountList)
        {
            accountList = new List<string>();
            TreeIter iter;
            // The selection is read without checking success, so the caller depends on a group row
            // being selected.
            _leftTree.Selection.GetSelected(out iter);
            string currentGroup = (string)_leftTree.Model.GetValue(iter, 5);

            _groupSpecificTree.Model.GetIterFirst(out iter);
            do
            {
                if (_groupSpecificTree.Selection.IterIsSelected(iter))
                {
                    string username = (string)_groupSpecificTree.Model.GetValue(iter, 0);
                    accountList.Add(username);
                }
            } while (_groupSpecificTree.Model.IterNext(ref iter));

            return currentGroup;
        }

        /// <summary>
        /// Shows the group picker. It returns the state of the move-licences box, with newGroup set
        /// only when the dialog is confirmed.
        /// </summary>
        private bool GetDestinationGroup(List<string> groupList, out string newGroup)
        {
            newGroup = null;
            var dlg = new GroupSelectDialog("Change Group", MainWindow, groupList.ToArray());
            try
            {
                if (dlg.Run() != (int)ResponseType.Ok)
                {
                    return false;
                }
                newGroup = dlg.cmbGroup.ActiveText;
                
                // The box is read only after OK, so a cancel always returns false.
                return dlg.cbMoveLicences.Active;
            }
            finally
            {
                dlg.Destroy();
            }
        }

        /// <summary>
        /// Returns true only when CheckMovingToGroupWithoutCapita applies and the user answers No
        /// to the warning. In every other case the move may continue.
        /// </summary>
        private bool BritevikPreventsMove(string oldGroup, string newGroup)
        {
            if (CheckMovingToGroupWithoutCapita(oldGroup, newGroup))
            {
                TreeModel model;
                TreeIter[] iters = Utils.GetSelectedItersAndModel(_groupSpecificTree, out model);
                var hasAccountsWithPlugins = false;
                foreach (TreeIter iter in iters)
                {
                    // Column 9 holds each account's plugin ids. The stronger warning is chosen if
                    // any selected account has one that IsCapita accepts.
                    var plugins = (int[])model.GetValue(iter, 9);
                    if (plugins.Any(p => PluginDefinitions.IsCapita(p)))
                    {
                        hasAccountsWithPlugins = true;
                        break;
                    }
                }
                var cdpmessage = hasAccountsWithPlugins ?
                    "You are moving Backup Account(s) from a Group which has the Britevik feature enabled to a Group without which will prevent backups.\r\n\r\nDo you want to proceed?"
                    :
                    "You are moving Backup Account(s) from a Group which has the Britevik feature enabled to a Group without.\r\n\r\nDo you want to proceed?";

                return (int)DialogUtils.ShowDialog(MainWindow, MessageType.Warning, ButtonsType.YesNo, cdpmessage, false, false) == (int)ResponseType.No;
            }
            return false;
        }  

        /// <summary>
        /// Copies each moved account's row into the destination group's store, removes it from the
        /// current store, and recalculates totals.
        /// </summary>
        private void MoveAccounts(List<string> accountList,string newGroup, bool moveLicences)
        {
            var store = _groupSpecificTree.Model as TreeStore;
            var newStore = (CustomFieldTreeStore)_accountStores[newGroup];

            // Nothing is copied when the destination group has no loaded store or no account
            // remains to move.
            if (newStore == null || !accountList.Any()) return;
          
            foreach (var account in accountList)
            {
                // Rows are found by account name in column 0, since iters from one store cannot be
                // used in another.
                TreeIter iter = store.Find((i) => object.Equals(store.GetValue(i, 0), account));
                // The new group's list may have fewer custom-field columns than this one.
                object[] backingStore = new object[newStore.NColumns];
                // Only the columns both stores share are copied. With 50 columns here and 48
                // there, 48 are copied, and if the destination has more, the extra columns stay
                // null.
                for (int i = 0; i < Math.Min(newStore.NColumns, _groupSpecificTree.Model.NColumns); i++)
                {
                    backingStore[i] = store.GetValue(iter, i);
                }
                newStore.AppendValues(backingStore);

                //and then delete it from the backup account store
                store.Remove(ref iter);

            }
            

            CalcGroupSpecificSummaryRow(_groupSpecificTree.Model as CustomFieldTreeStore);


            // With licences moved as well, the licence entries in the store are cleared after the
            // rows move.
            if(moveLicences)RemoveAllLicencesFromStore();

        }
        
        #endregion User enable, downgrade, move
    }
}

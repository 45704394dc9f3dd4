/*
 * Handles the edits made to accounts and groups in an account-server console. It compares two
 * groups' settings into a map from label to "left;right" text, and drops accounts that a move
 * rejected. It also checks a licence entry before a group move, upgrades, disables, renames or
 * moves the selected users, customizes the tree columns and exports the trees to CSV. Most
 * handlers read the current selection from GTK trees: _leftTree gives the level and group, and
 * _groupSpecificTree gives the user rows. They then call server helpers of this class and patch
 * the tree models in place. Errors are mostly caught and shown in a dialog over MainWindow rather
 * than rethrown.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using CookComputing.XmlRpc;
using com.garmevan.console.common;
using com.garmevan.console.framework;
using com.garmevan.console.guiutil;
using Gdk;
using Gtk;
using view = com.garmevan.console.framework;

namespace com.garmevan.console.accountsview
{
    public partial class AccountsView : ViewPlugin
    {
        /// <summary>
        /// Builds a map from a display label to "leftValue;rightValue" for each setting that
        /// differs between two groups, so that overspill 10 against 20 yields "Overspill" -&gt;
        /// "10;20". The casts are direct, so every key read must be present with the expected type
        /// or the cast throws. Dictionary.Add throws if two entries produce the same label, for
        /// example a retention property whose description matches a legacy roll-up label.
        /// </summary>
        private Dictionary<string, string> DetermineGroupDifferences(XmlRpcStruct left, XmlRpcStruct right,
            dtoRetentionSettings leftRetentionSettings, dtoRetentionSettings rightRetentionSettings)
        {
            Dictionary<string, string> settings = new Dictionary<string, string>();
            if ((int)left["overspill"] != (int)right["overspill"]) settings.Add("Overspill", left["overspill"] + ";" + right["overspill"]);
            if ((bool)left["mirrorEnabled"] != (bool)right["mirrorEnabled"]) settings.Add("Mirror Enabled", left["mirrorEnabled"] + ";" + right["mirrorEnabled"]);
            if ((bool)left["hsmEnabled"] != (bool)right["hsmEnabled"]) settings.Add("HSM Enabled", left["hsmEnabled"] + ";" + right["hsmEnabled"]);
            if ((bool)left["bakReferEnabled"] != (bool)right["bakReferEnabled"]) settings.Add("Backup References Enabled", left["bakReferEnabled"] + ";" + right["bakReferEnabled"]);
            if ((bool)left["restoreFromMirrorEnabled"] != (bool)right["restoreFromMirrorEnabled"]) settings.Add("Allow restores from MirrorServer", left["restoreFromMirrorEnabled"] + ";" + right["restoreFromMirrorEnabled"]);
            // Only the left struct is checked for sisBehaviour, so the right struct is expected to
            // carry the same key.
            if (left.ContainsKey("sisBehaviour"))
            {
                string[] sisChoices = { "Disabled", "Minimum Space", "Max Speed" };
                // Values index sisChoices and must be 0 to 2. Left 1 and right 2 give "Minimum
                // Space;Max Speed".
                if ((int)left["sisBehaviour"] != (int)right["sisBehaviour"]) settings.Add("SIS Behaviour", sisChoices[(int)left["sisBehaviour"]] + ";" + sisChoices[(int)right["sisBehaviour"]]);
            }
            // A null retentionEnabled entry counts as not configured, so an absent key reads the
            // same as false.
            bool leftRetentionConfigured = (left["retentionEnabled"] != null && (bool)left["retentionEnabled"]);
            bool rightRetentionConfigured = (right["retentionEnabled"] != null && (bool)right["retentionEnabled"]);
            // The legacy roll-up fields are compared only when neither side uses retention
            // settings.
            if (!leftRetentionConfigured && !rightRetentionConfigured)
            {
                if ((int)left["monthEndsToKeep"] != (int)right["monthEndsToKeep"]) settings.Add("Roll-up to keep", left["monthEndsToKeep"] + ";" + right["monthEndsToKeep"]);
                if ((bool)left["RollupMonthly"] != (bool)right["RollupMonthly"]) settings.Add("Roll-up monthly", left["RollupMonthly"] + ";" + right["RollupMonthly"]);
                if ((int)left["RollupCountOnMirror"] != (int)right["RollupCountOnMirror"]) settings.Add("Roll-up to keep on mirror", left["RollupCountOnMirror"] + ";" + right["RollupCountOnMirror"]);
            }
            // With retention on the left, every public property of the left settings object is
            // read by reflection and compared with the same property on the right object. Each
            // difference is labelled by the property's description.
            if (leftRetentionConfigured)
            {
                leftRetentionSettings.GetType().GetProperties().ToList().ForEach(p =>
                {
                    object leftValue = p.GetValue(leftRetentionSettings, null);
                    object rightValue = p.GetValue(rightRetentionSettings, null);
                    // The static object.Equals compares boxed values by value and treats two nulls
                    // as equal, so unset properties on both sides add nothing.
                    if (!Equals(leftValue, rightValue))
                    {
                        settings.Add(p.GetDescription(), leftValue + ";" + rightValue);
                    }
                });
            }
            else if (rightRetentionConfigured)
            {
                settings.Add("Roll-up to keep", left["monthEndsToKeep"].ToString() + ";");
                settings.Add("Roll-up monthly", left["RollupMonthly"].ToString() + ";");
                settings.Add("Roll-up to keep on mirror", left["RollupCountOnMirror"].ToString() + ";");
                rightRetentionSettings.GetType().GetProperties().ToList().ForEach(p =>
                {
                    settings.Add(p.GetDescription(), ";" + p.GetValue(rightRetentionSettings, null));
                });
            }

            // The strings are compared by value, and a null side prints as empty, giving for
            // example ";7.0".
            if ((string)left["clientMaxVersion"] != (string)right["clientMaxVersion"]) settings.Add("Client maximum version", left["clientMaxVersion"]?.ToString() + ";" + right["clientMaxVersion"]?.ToString());
            if ((string)left["groupLevel"] != (string)right["groupLevel"])
                settings.Add("Group Level", left["groupLevel"]?.ToString() + ";" + right["groupLevel"]?.ToString());
            return settings;
        }

        /// <summary>
        /// Reports the accounts that a move rejected in one dialog and removes them from the
        /// caller's accountList, so later steps see only the accounts that moved. The dialog
        /// appears whenever errors is non-empty, even if no entry has a user name.
        /// </summary>
        private void RemoveUnmovableAccounts(XmlRpcStruct[] errors, List<string> accountList)
        {
            if (errors.Length > 0)
            {
                StringBuilder sb = new StringBuilder("The following accounts could not be moved to the new group:\n\n");
                foreach (XmlRpcStruct result in errors)
                {
                    string userName = (string)result["UserName"];
                    if (!string.IsNullOrEmpty(userName))
                    {
                        string message = (string)result["ResultString"];
                        sb.AppendLine($"\t{userName} \t[{message}]");
                        // List.Remove is case-sensitive and removes only the first matching entry.
                        accountList.Remove(userName);
                    }
                }
                DialogUtils.ShowErrorDialog(MainWindow, sb.ToString());
            }
        }

        /// <summary>
        /// Returns true only when the active server grants the plugin-information right, the old
        /// group has a licence entry with constant 77 and a positive total, and the new group has
        /// no such entry. With no active server or without that right, it returns false without
        /// fetching anything.
        /// </summary>
        private bool CheckMovingToGroupWithoutCapita(string oldGroupName, string newGroupName)
        {
            var server = AccountServerManager.Instance.ActiveServer;
            if (server?.UserHasRight("group.GetPluginInformation") == true)
            {
                // The Contains checks guard the casts, so entries that lack either key are skipped
                // rather than throwing.
                bool oldHasLicense =
                    fetchGroupLicenceDetails(oldGroupName).Any(x => x.Contains("constant") && x.Contains("total") &&
                        (int)x["constant"] == 77 && (int)x["total"] > 0);
                if (oldHasLicense)
                {
                    // The new group's licences are fetched only after the old group is found to
                    // hold such an entry.
                    bool newHasLicense =
                        fetchGroupLicenceDetails(newGroupName).Any(x => x.Contains("constant") && x.Contains("total") &&
                            (int)x["constant"] == 77 && (int)x["total"] > 0);
                    if (!newHasLicense)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Upgrades the selected users on the server first, then walks every row of the group tree.
        /// Each selected row gets its local details updated unless the server listed that user as
        /// failed. With no failure list, every selected row is updated.
        /// </summary>
        private void OnUserUpgrade(object sender, EventArgs e)
        {
            try
            {
                Logger.Debug("OnUserUpgrade");
                string groupName;
                string[] selectedUsers = usersSelected(out groupName);
                XmlRpcStruct[] failedUpgrades = null;
                if (selectedUsers != null)
                {
                    failedUpgrades = updateUsersType(groupName, selectedUsers, true);
                }

                TreeIter iter;
                _groupSpecificTree.Model.GetIterFirst(out iter);
                do
                {
                    bool processItem = true;
                    if (_groupSpecificTree.Selection.IterIsSelected(iter))
                    {
                        string userName = (string)_groupSpecificTree.Model.GetValue(iter, (int)GroupSpecificTreeCol.UserName);
                        if (failedUpgrades != null)
                        {
                            foreach (XmlRpcStruct member in failedUpgrades)
                            {
                                // Failure entries are matched on their userName member, ignoring
                                // case and culture. Entries without a string value never match.
                                if ((member["userName"] as string)?.Equals(userName, StringComparison.InvariantCultureIgnoreCase) == true)
                                {
                                    processItem = false;
                                }
                            }
                        }
                        if (processItem)
                        {
                            updateUserDetails(userName, 3, true);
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
        /// Follows the same pattern as OnUserUpgrade, except that no failure list is returned.
        /// Every selected row is therefore updated locally after the server call.
        /// </summary>
        private void OnUserDisable(object sender, EventArgs e)
        {
            try
            {
                string groupName;
                string[] selectedUsers = usersSelected(out groupName);
                if (selectedUsers != null)
                {
                    updateUsersEnabled(groupName, selectedUsers, false);
                }

                TreeIter iter;
                _groupSpecificTree.Model.GetIterFirst(out iter);
                do
                {
                    if (_groupSpecificTree.Selection.IterIsSelected(iter))
                    {
                        updateUserDetails((string)_groupSpecificTree.Model.GetValue(iter, (int)GroupSpecificTreeCol.UserName), 2, false);
                    }
                } while (_groupSpecificTree.Model.IterNext(ref iter));
            }
            catch (Exception ex)
            {
                DialogUtils.ShowException(MainWindow, ex, false);
            }
        }

        private static void OnUserAllocateLicences(object sender, EventArgs e)
        {
        }

        private void OnCustomizeColumns(object sender, EventArgs e)
        {
            // v keeps false as the OnDisk visibility when no OnDisk setting is found.
            bool v = false;
            string title1 = null;
            string title2 = null;
            TreeView activeTreeView;
            // The summary tree is customized while the summary notebook is visible, and the
            // group-specific tree otherwise.
            if (_noteBookGroupSummary.Visible)
            {
                activeTreeView = _groupSummaryTree;
            }
            else
            {
                activeTreeView = _groupSpecificTree;
            }
            // When on-disk columns must stay hidden, the saved OnDisk visibility is kept first
            // and the two on-disk titles are blanked. This keeps those columns out of the
            // dialog's choices, which the code implies the dialog lists only by title.
            if (_groupSpecificTreeOnDiskCol != null && !AccountServerManager.ActiveUserIsStorageAdmin && !FeatureFlags.Instance.ShowOnDisk) // Hide odd columns
            {
                foreach (TreeSetting settings in AppSettings.Instance.groupSpecificTree)
                {
                    try
                    {
                        // Enum.IsDefined with a string is case-sensitive. Names that are not in
                        // GroupSpecificDefaultCols are skipped before Enum.Parse could throw.
                        if (!Enum.IsDefined(typeof(GroupSpecificDefaultCols), settings.ColName))
                        {
                            continue;
                        }

                        GroupSpecificDefaultCols x = (GroupSpecificDefaultCols)Enum.Parse(typeof(GroupSpecificDefaultCols), settings.ColName);
                        if (x == GroupSpecificDefaultCols.OnDisk)
                        {
                            v = settings.Visible;
                            break;
                        }

                    }
                    catch (Exception ex)
                    {
                        // A bad setting is logged, and the loop moves on to the next one.
                        Logger.ErrorException("Error AppSettings groupSpecificTree: " + ex.Message, ex);
                    }
                }
                title1 = _groupSpecificTreeOnDiskCol.Title;
                title2 = _groupSpecificTreeOnDiskFootprintCol.Title;
                _groupSpecificTreeOnDiskCol.Title = string.Empty;
                _groupSpecificTreeOnDiskFootprintCol.Title = string.Empty;
            }
            using (TreeViewColumnDialog dialog = new TreeViewColumnDialog(_("Customize_Columns"), MainWindow, activeTreeView))
            {
                // The dialog's restore-defaults action is routed to OnRestoreDefaultColumns.
                dialog.OnRestoreDefaults += new RestoreDefaults(OnRestoreDefaultColumns);
                if (activeTreeView == _groupSpecificTree)
                {
                    // The extra check row is offered only for the group-specific tree. Its value
                    // is read back after Run returns.
                    dialog.AddRow("Show Extra Fields", showExtraFields);
                }
                dialog.Show();
                // Run blocks until the user responds. The dialog is destroyed inside the using
                // block, before it is disposed.
                dialog.Run();
                if (activeTreeView == _groupSpecificTree)
                {
                    showExtraFields = dialog.GetValue("Show Extra Fields");
                }
                dialog.Destroy();
            }
            // Settings are saved before the hidden columns and OnDisk visibility are restored
            // below, so the saved settings are then patched back in memory.
            saveTreeColumns();

            if (_groupSpecificTreeOnDiskCol != null && !AccountServerManager.ActiveUserIsStorageAdmin && !FeatureFlags.Instance.ShowOnDisk)
            {
                _groupSpecificTreeOnDiskCol.Visible = false;
                _groupSpecificTreeOnDiskFootprintCol.Visible = false;
                // Titles are only put back if they were captured earlier.
                if (!string.IsNullOrEmpty(title1))
                {
                    _groupSpecificTreeOnDiskCol.Title = title1;
                    _groupSpecificTreeOnDiskFootprintCol.Title = title2;
                }
                foreach (TreeSetting settings in AppSettings.Instance.groupSpecificTree)
                {
                    try
                    {
                        if (!Enum.IsDefined(typeof(GroupSpecificDefaultCols), settings.ColName))
                        {
                            continue;
                        }

                        GroupSpecificDefaultCols x = (GroupSpecificDefaultCols)Enum.Parse(typeof(GroupSpecificDefaultCols), settings.ColName);
                        if (x == GroupSpecificDefaultCols.OnDisk)
                        {
                            // Restores the OnDisk visibility captured before the dialog,
                            // overriding any change made to it in the dialog.
                            settings.Visible = v;
                            break;
                        }

                    }
                    catch (Exception ex)
                    {
                        Logger.ErrorException("Error AppSettings groupSpecificTree: " + ex.Message, ex);
                    }
                }
            }
        }

        /// <summary>
        /// Writes a header row of the visible, titled columns and then one CSV line for each row
        /// that is not a totals row. Columns are addressed in the model by their SortColumnId, so a
        /// column whose id is -1 has no model column and exports "N/A".
        /// </summary>
        private static void exportTreeViewToCSV(TreeView tv, TextWriter csvWriter)
        {
            ArrayList header = new ArrayList();
            ArrayList colIds = new ArrayList();
            foreach (TreeViewColumn col in tv.Columns)
            {
                if (col.Visible && !string.IsNullOrEmpty(col.Title))
                {
                    // Line breaks in titles become spaces so the header stays on a single CSV
                    // line.
                    header.Add(col.Title.Replace("\r\n", " ").Replace("\n", " "));
                    colIds.Add(col.SortColumnId);
                }
            }
            csvWriter.WriteLine(Utils.CSVfromList(header.ToArray()));
            TreeIter iter;
            // Rows are walked in model order, so the CSV follows the model's order.
            tv.Model.GetIterFirst(out iter);
            do
            {
                if (!IsTotalsRow(tv.Model, iter))
                {
                    ArrayList objs = new ArrayList(colIds.Count);
                    foreach (int i in colIds)
                    {
                        if (i == -1)
                        {
                            objs.Add("N/A");
                            continue;
                        }
                        object val = tv.Model.GetValue(iter, i);
                        if (val != null)
                        {
                            // DateTime values are converted to local time, and null cells become
                            // "N/A". Quoting is left to Utils.CSVfromList.
                            if (val is DateTime)
                                objs.Add(((DateTime)val).ToLocalTime());
                            else
                                objs.Add(val);
                        }
                        else
                        {
                            objs.Add("N/A");
                        }
                    }
                    csvWriter.WriteLine(Utils.CSVfromList(objs.ToArray()));
                }
            } while (tv.Model.IterNext(ref iter));
        }

        /// <summary>
        /// Asks for a save location with a *.csv filter and the suggested name, then writes the
        /// tree there through the static overload. File.CreateText overwrites an existing file. The
        /// dialog is destroyed in the finally block, both on cancel and when writing throws.
        /// </summary>
        public void exportTreeViewToCSV(TreeView tv, string initialFilename)
        {
            FileChooserDialog fcd = new FileChooserDialog("Choose export location", MainWindow, FileChooserAction.Save);
            try
            {
                fcd.AddButton(Stock.Save, ResponseType.Ok);
                fcd.AddButton(Stock.Cancel, ResponseType.Cancel);

                FileFilter filter = new FileFilter();
                filter.Name = "CSV files (*.csv)";
                filter.AddPattern("*.csv");
                fcd.AddFilter(filter);

                fcd.CurrentName = initialFilename;
                if (fcd.Run() == (int)ResponseType.Ok)
                {
                    // The writer is disposed before the prompt is shown, so the file is fully
                    // written before the folder can be opened.
                    using (StreamWriter sw = File.CreateText(fcd.Filename))
                    {
                        exportTreeViewToCSV(tv, sw);
                    }
                    string msg = $"The data has been exported to {fcd.Filename}. Do you want to open the folder now?";
                    ResponseType response = DialogUtils.ShowDialog(MainWindow, MessageType.Info, ButtonsType.YesNo, msg, false, false);
                    if (response == ResponseType.Yes)
                    {
                        // The folder of the exported file is opened with the desktop's file
                        // manager.
                        ProcessStartInfo startInfo = new ProcessStartInfo("xdg-open") { UseShellExecute = false };
                        // The directory is quoted so that a path with spaces reaches xdg-open as
                        // one argument.
                        startInfo.Arguments = $"\"{Path.GetDirectoryName(fcd.Filename)}\"";
                        Process.Start(startInfo);
                    }
                }
            }
            finally
            {
                fcd.Destroy();
            }
        }
        /// <summary>
        /// Picks the tree to export from the level of the selected left-tree row and the active
        /// notebook page. Page 1 is the licences tab. Levels other than these, or no selection,
        /// export nothing.
        /// </summary>
        private void OnExport(object sender, EventArgs e)
        {
            try
            {
                TreeIter iter;
                TreeModel itarModel;
                if(_leftTree.Selection.GetSelected(out itarModel, out iter))  
                { 
                    Level l = (Level)itarModel.GetValue(iter, (int)LeftTreeColumns.Level);
                    switch (l)
                    {
                        case Level.Root:
                        case Level.AdminGroups:
                            if (_noteBookGroupSummary.Page == 1) this.exportTreeViewToCSV(_licencesTree, "licence.csv");
                            else this.exportTreeViewToCSV(_groupSummaryTree, "groups.csv");
                            break;
                        case Level.Groups:
                            if (_noteBookGroupSpecific.Page == 1) this.exportTreeViewToCSV(_licencesGroupTree, "licence.csv");
                            else
                            {
                                string fullpath;
                                // Backslashes in the group path become underscores, so
                                // "Sales\East" suggests "Sales_East.csv". Without a selected group
                                // path the name falls back to "group.csv".
                                string temp = getSelectedGroupPath(out fullpath) ? fullpath.Replace("\\", "_") + ".csv" : "group.csv";
                                this.exportTreeViewToCSV(_groupSpecificTree, temp);
                            }
                            break;
                    }
                 }
            }
            catch (Exception ex)
            {
                DialogUtils.ShowException(MainWindow, ex, false);
            }
        }

        /// <summary>
        /// Acts only on a single selected user and returns when there is no selection or more than
        /// one row. The dialog is hidden before the server call, so only the result message is
        /// visible. It is destroyed on every path after Run.
        /// </summary>
        private void OnChangeUserPassword(object sender, EventArgs e)
        {
            TreeModel treeModel;
            TreeIter[] selectedRows = Utils.GetSelectedItersAndModel(_groupSpecificTree, out treeModel);
            if (selectedRows == null || selectedRows.Length > 1) return;
            string uName = (string)treeModel.GetValue(selectedRows[0], (int)GroupSpecificTreeCol.UserName);
            ChangePasswordDialog cpd = new ChangePasswordDialog(MainWindow, $"Change password for user {uName}", "password");
            ResponseType response = (ResponseType)cpd.Run();
            if (response == ResponseType.Ok)
            {
                cpd.Visible = false;
                string newPass = cpd.Password;
                try
                {
                    string selectedGroup;
                    getSelectedGroupPath(out selectedGroup);
                    overrideUserPassword(selectedGroup, uName, newPass);
                    DialogUtils.ShowInfoDialog(MainWindow, "The users password was changed successfully", false);
                }
                catch (Exception ex)
                {
                    DialogUtils.ShowErrorDialog(MainWindow, Utils.GetExceptionMessage(ex));
                }
            }
            cpd.Destroy();
        }

        /// <summary>
        /// Renames a single selected account by its UserId. The name comparison ignores case, so a
        /// change of letter case alone is never sent.
        /// </summary>
        private void OnRenameAccount(object sender, EventArgs e)
        {
            TreeModel treeModel;
            TreeIter[] selectedRows = Utils.GetSelectedItersAndModel(_groupSpecificTree, out treeModel);
            if (selectedRows == null || selectedRows.Length > 1) return;
            string uName = (string)treeModel.GetValue(selectedRows[0], (int)GroupSpecificTreeCol.UserName);
            RenameAccountDialog rad = new RenameAccountDialog("Rename Backup Account", MainWindow);
            rad.AccountName = uName;
            ResponseType response = (ResponseType)rad.Run();
            if (response == ResponseType.Ok)
            {
                rad.Visible = false;
                if (!string.Equals(rad.AccountName, uName, StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        string selectedGroup;
                        getSelectedGroupPath(out selectedGroup);
                        renameAccount((string)treeModel.GetValue(selectedRows[0], (int)GroupSpecificTreeCol.UserId), rad.AccountName);
                        // The row is updated only after renameAccount returns. A failed rename
                        // leaves the old name shown.
                        treeModel.SetValue(selectedRows[0], (int)GroupSpecificTreeCol.UserName, rad.AccountName);
                    }
                    catch (Exception ex)
                    {
                        DialogUtils.ShowErrorDialog(MainWindow, Utils.GetExceptionMessage(ex));
                    }
                }
            }
            rad.Destroy();
        }

        private void OnRenameGroup(object sender, EventArgs e)
        {
            TreeIter currentGroupsStoretIter;
            if (!getSelectedGroupIter(out currentGroupsStoretIter)) return;
            
            TreeModel leftTreeModel;
            TreeIter leftTreeIter;
            _leftTree.Selection.GetSelected(out leftTreeModel, out leftTreeIter);
            string path = (string)leftTreeModel.GetValue(leftTreeIter, (int)LeftTreeColumns.Path);
            string groupName = (string)leftTreeModel.GetValue(leftTreeIter, (int)LeftTreeColumns.Name);
            // An empty group name would break the path arithmetic below, so such selections are
            // ignored.
            if (string.IsNullOrEmpty(groupName)) return;
            
            string serverVersion = AccountServerManager.Instance.ActiveServer.Version;
            Version parsedServerVersion = new Version("1.0");
            if (string.IsNullOrEmpty(serverVersion))
            {
                serverVersion = string.Empty;
            }
            else
            {
                parsedServerVersion = new Version(serverVersion);
            }
            if (serverVersion.Equals(string.Empty) || parsedServerVersion < new Version("7.0.2.0"))
            {
                DialogUtils.ShowErrorDialog(MainWindow, "This version of the AccountServer does not support this feature. Please update your platform.");
                return;
            }

            RenameGroupDialog rgd = new RenameGroupDialog("Rename Backup Group", MainWindow);
            rgd.GroupName = groupName;
            int response = rgd.Run();
            if (response == (int)ResponseType.Ok)
            {
                rgd.Visible = false;
                if (!string.Equals(rgd.GroupName, groupName, StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {                        
                        renameGroupOrCollection(path, rgd.GroupName);
                        // The trailing old name is replaced in the path, so "Root\Sales" renamed
                        // from "Sales" to "Retail" becomes "Root\Retail". This relies on the path
                        // ending with the group name.
                        path = path.Substring(0, path.Length - groupName.Length) + rgd.GroupName;
                        _currentGroupsStore.SetValue(currentGroupsStoretIter, (int)GroupSpecificTreeCol.UserName, rgd.GroupName);
                        _currentGroupsStore.SetValue(currentGroupsStoretIter, (int)GroupSpecificCols.Path, path);
                        leftTreeModel.SetValue(leftTreeIter, (int)LeftTreeColumns.Name, rgd.GroupName);
                        leftTreeModel.SetValue(leftTreeIter, (int)LeftTreeColumns.Path, path);
                        // The view is refreshed after the local models have been patched, so it
                        // reloads from the server with the new name.
                        OnRefresh(sender, e);
                    }
                    catch (Exception ex)
                    {
                        DialogUtils.ShowErrorDialog(MainWindow, Utils.GetExceptionMessage(ex));
                    }
                }
            }
            rgd.Destroy();
        }

        /// <summary>
        /// Moves the selected accounts to another file server chosen in a dialog. Selected names
        /// feed a SortedList, where a duplicate name throws on Add. tempServer records the server
        /// the selection shares: it starts null, holds the server while all rows agree, and becomes
        /// empty once they differ.
        /// </summary>
        private void OnChangeAccountFS(object sender, EventArgs e)
        {
            TreeModel treeModel;
            TreeIter[] selectedRows = Utils.GetSelectedItersAndModel(_groupSpecificTree, out treeModel);
            if (selectedRows == null || selectedRows.Length == 0) return;

            List<string> servers = new List<string>();
            string tempServer = null;
            SortedList<string, string> usersList = new SortedList<string, string>();
            foreach (TreeIter iter in selectedRows)
            {
                string uName = (string)treeModel.GetValue(iter, (int)GroupSpecificTreeCol.UserName);
                string uServer = (string)treeModel.GetValue(iter, (int)GroupSpecificTreeCol.Server);
                usersList.Add(uName, uServer);
                if (tempServer != string.Empty)
                {
                    // For example, A and B on fs1 leave "fs1", and adding C on fs2 sets "". After
                    // that the empty value stops further updates.
                    tempServer = tempServer == null || tempServer == uServer ? uServer : string.Empty;
                }
            }
            if (getSelectedGroupIter(out TreeIter groupsIter))
            {
                int objectId = (int)_currentGroupsStore.GetValue(groupsIter, (int)Objects.groupId);
                // The offered servers are the group's servers, without duplicates and without the
                // server every selected user already shares. With a mixed selection, nothing is
                // excluded except an empty name.
                string[] allServers = this.GetServersForGroup(objectId);
                foreach (string s in allServers)
                {
                    if (string.Compare(s, tempServer) != 0 && !servers.Contains(s))
                    {
                        servers.Add(s);
                    }
                }
            }
            
            // Item1 is the chosen target server. Item2 is passed unchanged to moveUsersAccount.
            Tuple<string,string> data = FileServerChangeDialog.Execute(usersList.Keys, servers, MainWindow);
            if (data != null && !string.IsNullOrEmpty(data.Item1))
            {
                try
                {
                    string selectedGroup;
                    getSelectedGroupPath(out selectedGroup);
                    List<string> users = new List<string>(usersList.Count);
                    foreach (var kvp in usersList)
                    {
                        // Users already on the target are skipped. The others are sent as the
                        // group path, "_" and the name, so group "Sales" and user "bob" give
                        // "Sales_bob".
                        if (kvp.Value != data.Item1)
                        {
                            users.Add(selectedGroup + "_" + kvp.Key);
                        }
                    }
                    // No server call is made when every selected user is already on the target.
                    if (users.Count > 0)
                    {
                        moveUsersAccount(data.Item1, users.ToArray(),data.Item2);
                    }
                }
                catch (Exception ex)
                {
                    DialogUtils.ShowException(MainWindow, ex, false);
                }
            }
        }
    }
}

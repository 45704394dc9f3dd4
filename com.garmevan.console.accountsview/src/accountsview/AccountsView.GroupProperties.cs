/*
 * Edits a backup group's settings through a modal properties dialog and records user, group and
 * role access entries for it. DoGroupProperties reads the selected row of _currentGroupsStore,
 * fetches the group's details, licences and permissions, and builds a GroupPropertiesDialog. It
 * then runs the dialog modally and destroys it afterwards. While the dialog is open, its Add and
 * Edit permission buttons both route to OnPermissionsUserGroupAccessVBoxAddClicked, which finds
 * the dialog through _groupPropertiesDialog and _userGroupAccessVBox. When the dialog raises
 * SaveGroupProperties, OnSaveGroupProperties compares every control with the originally fetched
 * details and sends only the values that differ. After the dialog closes, the _access*Fetched
 * flags are reset and _groupPropertiesDialog is cleared.
 */
using System;
using System.IO;
using System.Collections.Generic;
using CookComputing.XmlRpc;
using Gtk;
using Gdk;
using com.garmevan.console.framework;
using com.garmevan.console.common;
using com.garmevan.console.guiutil;
using com.garmevan.console.reportsview;
using com.garmevan.console.accountsview.Enums;
using com.garmevan.console.accountsview.Model;
using System.Linq;

namespace com.garmevan.console.accountsview
{
    public partial class AccountsView : ViewPlugin
    {
        #region event handlers
        /// <summary>
        /// Serves both the Add and the Edit button; a sender whose widget Name is "Edit" switches
        /// to edit mode. The parent dialog is the group properties dialog while one is open,
        /// otherwise the groups permissions dialog.
        /// </summary>
        void OnPermissionsUserGroupAccessVBoxAddClicked(object sender, EventArgs e)
        {
            // The users, groups and roles access stores are loaded at most once while their flags
            // are set; DoGroupProperties clears the flags when its dialog closes, so the next
            // session loads them again.
            if (!_accessUsersFetched)
            {
                showAccessUsers();
            }
            if (!_accessGroupsFetched)
            {
                showAccessGroups();
            }
            if (!_accessRolesFetched)
            {
                showAccessRoles();
            }
            // Columns are display name, object type (group or user) and stock icon id; column 2 is
            // bound below to the pixbuf renderer's "stock_id" attribute.
            Gtk.ListStore listStore = new Gtk.ListStore(typeof(string), typeof(UserGroupAccessVBox.ObjectType), typeof(string));
            Gtk.TreeIter iter, selectedIter;
            var targetObject = string.Empty;
            var targetRole = string.Empty;
            // itemsSelected counts selected rows, and targetObject and targetRole keep the name
            // and role columns of the last selected row visited.
            int itemsSelected = 0;


            // Get current selection
            if (_userGroupAccessVBox.treeView.Model.GetIterFirst(out selectedIter))
            {
                // Every row is visited because the selection may hold several rows; only the count
                // and the last match are kept.
                do
                {
                    if (_userGroupAccessVBox.treeView.Selection.IterIsSelected(selectedIter))
                    {
                        targetObject = (string)_userGroupAccessVBox.treeView.Model.GetValue(selectedIter, 0);
                        targetRole = (string)_userGroupAccessVBox.treeView.Model.GetValue(selectedIter, 1);
                        itemsSelected++;
                    }
                }
                while (_userGroupAccessVBox.treeView.Model.IterNext(ref selectedIter));
            }

            // Editing needs exactly one row, so with two or more selected an Edit click closes
            // nothing and opens no dialog.
            if (itemsSelected > 1 && string.Compare(((Gtk.Widget)sender).Name, "Edit") == 0)
            {
                return;
            }

            // Groups are appended before users. When a name matches targetObject
            // case-insensitively, selectedIter is moved to the new row of listStore so it can be
            // used with the combo's model; if a group and a user share a name, the user row is
            // checked later and wins.
            if (_groupsAccessStore.GetIterFirst(out iter))
            {
                do
                {
                    var newIter = listStore.AppendValues(_groupsAccessStore.GetValue(iter, 0), UserGroupAccessVBox.ObjectType.group, ImageStock.UserAccessWorld.Name);
                    string currentItem = (string)_groupsAccessStore.GetValue(iter, 0);
                    if (currentItem.Equals(targetObject, StringComparison.InvariantCultureIgnoreCase))
                    {
                        selectedIter = newIter;
                    }
                }
                while (_groupsAccessStore.IterNext(ref iter));


            }

            if (_usersAccessStore.GetIterFirst(out iter))
            {
                do
                {
                    var newIter = listStore.AppendValues(_usersAccessStore.GetValue(iter, 0), UserGroupAccessVBox.ObjectType.user, ImageStock.UserAccessUser.Name);
                    string currentItem = (string)_usersAccessStore.GetValue(iter, 0);
                    if (currentItem.Equals(targetObject, StringComparison.InvariantCultureIgnoreCase))
                    {
                        selectedIter = newIter;
                    }
                }
                while (_usersAccessStore.IterNext(ref iter));
            }

            // TreeIter.Zero marks that no role matched. The role match uses string.Compare, which
            // is case-sensitive, while the name match above ignores case.
            var rolesIter = Gtk.TreeIter.Zero;

            if (_rolesAccessStore.GetIterFirst(out iter))
            {
                do
                {
                    if (string.Compare((string)_rolesAccessStore.GetValue(iter, 0), targetRole) == 0)
                    {
                        rolesIter = iter;
                    }
                }
                while (_rolesAccessStore.IterNext(ref iter));


            }

            // The dialog is parented to whichever of the two dialogs is open, preferring the group
            // properties dialog.
            var window = _groupPropertiesDialog != null ? (Gtk.Window)_groupPropertiesDialog.Toplevel : (Gtk.Window)_groupsPermissionsDialog.Toplevel;
            bool edit = string.Compare(((Gtk.Widget)sender).Name, "Edit") == 0;
            AssignPermissionsDialog dialog = new AssignPermissionsDialog("Group Permissions", window, listStore, _rolesAccessStore, edit);
            // The icon renderer is packed and then moved to position 0, so the stock icon shows to
            // the left of the name text in the combo.
            var pixbufRenderer = new CellRendererPixbuf() { Xalign = 0 };
            dialog.cmbName.PackStart(pixbufRenderer, false);
            dialog.cmbName.AddAttribute(pixbufRenderer, "stock_id", 2);
            dialog.cmbName.Reorder(pixbufRenderer, 0);

            // The single & evaluates both bool operands and gives the same result as &&. Rows are
            // preselected only for an Edit with exactly one row; an Add always starts from the
            // placeholder texts. The role is left unset when no role row matched.
            if (((itemsSelected == 1) & edit))
            {
                dialog.cmbName.SetActiveIter(selectedIter);
                if (!rolesIter.Equals(Gtk.TreeIter.Zero))
                {
                    dialog.cmbRole.SetActiveIter(rolesIter);
                }
            }
            else
            {
                dialog.cmbName.Entry.Text = "Select Group/User";
                dialog.cmbRole.Entry.Text = "Select Role";
            }

            // Each Apply adds or edits one entry. In Add mode the dialog stays open so several
            // entries can be added in a row, and any other response ends the loop.
            while (dialog.Run() == (int)Gtk.ResponseType.Apply)
            {
                if (dialog.cmbName.GetActiveIter(out iter))
                {
                    string name = (string)dialog.cmbName.Model.GetValue(iter, 0);
                    UserGroupAccessVBox.ObjectType objectType = (UserGroupAccessVBox.ObjectType)dialog.cmbName.Model.GetValue(iter, 1);

                    var groupsPermPage = _groupPropertiesDialog != null ? _groupPropertiesDialog.permissionsPage : _groupsPermissionsDialog.permissionsPage;
                    // A return of -1 is reported as a duplicate, and the combo keeps its choice so
                    // the user can pick another. On success the name combo is cleared back to the
                    // placeholder, ready for the next entry.
                    int idx = groupsPermPage.userGroupAccessVBox.AddOrEditObjectWithRole(name, dialog.cmbRole.ActiveText, objectType, edit);
                    if (idx == -1)
                    {
                        DialogUtils.ShowDialog((Gtk.Window)dialog.Toplevel, MessageType.Warning, ButtonsType.Ok, "The user has already been added", false, false);
                    }
                    else
                    {
                        dialog.cmbName.Active = -1;
                        dialog.cmbName.Entry.Text = "Select Group/User";
                    }
                }

                // In edit mode only one Apply is processed, then the dialog closes.
                if (edit == true)
                {
                    break;
                }
            }

            // Destroy runs however the loop ended, whether through Apply in edit mode or through
            // any other response.
            dialog.Destroy();
        }

        /// <summary>
        /// Opens the properties dialog for the group selected in the groups tree, starting on the
        /// gotoTab page. It returns without a dialog when the user lacks group.GetSettings or no
        /// group is selected.
        /// </summary>
        void DoGroupProperties(GroupDialoguePages gotoTab)
        {
            var activeServer = AccountServerManager.Instance.ActiveServer;
            if (!activeServer.UserHasRight("group.GetSettings")) return;

            TreeIter iter;
            const string has_write_right = "group.UpdateSettings";
            if (!getSelectedGroupIter(out iter) || activeServer == null)
            {
                return;
            }

            // The busy section covers only the server fetches. It is stopped just before the modal
            // run so the UI is not held busy while the user edits, and stopped again in the outer
            // finally to cover exceptions raised while fetching.
            StartBusySection();
            try
            {
                // The row's column 17 is read as the path, column 0 as the name and column 16 as
                // the collection flag.
                var groupPath = (string)_currentGroupsStore.GetValue(iter, 17);
                var groupName = (string)_currentGroupsStore.GetValue(iter, 0);
                var isCollection = (bool)_currentGroupsStore.GetValue(iter, 16);

                // Get Group details
                var groupDetails = fetchGroupDetails(groupPath);

                // Get Group licences
                Gtk.TreeStore licencesStore = null;
                // Both lists are passed to the licence store builders and on to GroupData; they
                // stay empty when the rights checks below skip the builders.
                var pluginInfo = new List<XmlRpcStruct>();
                var serviceLicence = new List<XmlRpcStruct>();

                // Group licences are loaded only with group.GetPluginInformation; otherwise
                // licencesStore stays null in GroupData.
                if (activeServer.UserHasRight("group.GetPluginInformation"))
                {
                    licencesStore = newLicencesGroupStore(groupPath, pluginInfo);
                }

                // Get Service licences
                Gtk.TreeStore serviceLicencesStore = null;

                // A nested group (its path contains a backslash) takes its service licences from
                // its parent group. The parent path is found by cutting the name off the end and
                // trimming backslashes, e.g. path "A\B" with name "B" gives "A\" and then "A".
                // Top-level groups use the service-wide licences instead, if the user has the
                // right.
                if (groupPath.Contains(@"\"))
                {
                    serviceLicencesStore = newLicencesGroupStore(groupPath.Substring(0, groupPath.Length - groupName.Length).TrimEnd('\\'), serviceLicence);
                }
                else if (activeServer.UserHasRight("service.GetPluginInformation"))
                {
                    serviceLicencesStore = getLicences(true, serviceLicence);
                }

                // The dialog is read-only when the user lacks group.UpdateSettings or the server
                // itself is read-only.
                var readOnly = !activeServer.UserHasRight(has_write_right) || activeServer.IsReadOnly;
                bool supportsStoragePools = activeServer.UserHasRight("service.getstorageservers") && activeServer.IsCollectionPoolsSupported;

                // The permissions provider shows a WaitVisually indicator over MainWindow for its
                // server calls.
                var accessProvider = new BackupGroupsPermissions(groupPath, activeServer, res => new WaitVisually(res, MainWindow));
                var groupData = new GroupData(groupDetails, groupPath, licencesStore, serviceLicencesStore, accessProvider, pluginInfo, serviceLicence, activeServer, iter);

                string windowTitle = string.Format(_(isCollection ? "Editing_Collection" : "Editing_Group"), groupName);
                // The fifth argument is true only for top-level groups, whose path has no
                // backslash.
                _groupPropertiesDialog = new GroupPropertiesDialog(windowTitle, MainWindow, groupData, readOnly, groupPath.Contains(@"\") == false, supportsStoragePools);
                var propDialog = _groupPropertiesDialog;
                StopBusySection();

                try
                {

                    // Add and Edit both go to the same handler, which tells them apart by the
                    // sender's Name. The VBox is kept in _userGroupAccessVBox so the handler can
                    // read its selection.
                    if (activeServer.UserHasRight("service.GetBackupGroupsPermissions"))
                    {
                        _userGroupAccessVBox = propDialog.permissionsPage.userGroupAccessVBox;
                        _userGroupAccessVBox.onAddClicked += OnPermissionsUserGroupAccessVBoxAddClicked;
                        _userGroupAccessVBox.onEditClicked += OnPermissionsUserGroupAccessVBoxAddClicked;
                    }

                    // initialise
                    var prefFS = (string)groupDetails["prefFS"];
                    // A storage pool id of -1 stands for a group whose details carry no
                    // storagePoolId key.
                    var storagePoolId = groupDetails.ContainsKey("storagePoolId") ? (int)groupDetails["storagePoolId"] : -1;

                    try
                    {
                        // If the admin page cannot be set up, the error is shown and the method
                        // returns; the finally below still destroys the dialog and resets the
                        // flags.
                        SetupGroupAdminPage(propDialog, groupDetails, activeServer, prefFS, storagePoolId, iter);
                    }
                    catch (Exception ex)
                    {
                        DialogUtils.ShowException(MainWindow, ex, false);
                        return;
                    }

                    // Saving happens through this event while Run is blocking, not after Run
                    // returns.
                    propDialog.SaveGroupProperties += OnSaveGroupProperties;

                    propDialog.SwitchTab((int)gotoTab);
                    propDialog.Show();
                    // Run blocks until the dialog is closed by any response.
                    var dr = (Gtk.ResponseType)propDialog.Run();
                }
                finally
                {
                    // Resetting the flags makes the next dialog session refetch the access users,
                    // groups and roles. Nulling _groupPropertiesDialog makes the permissions
                    // handler fall back to _groupsPermissionsDialog.
                    _accessUsersFetched = false;
                    _accessGroupsFetched = false;
                    _accessRolesFetched = false;
                    propDialog.Destroy();
                    _groupPropertiesDialog = null;
                }
            }
            finally
            {
                StopBusySection();
            }
        }

        /// <summary>
        /// Saves the dialog by diffing each control against the original groupDetails. Only changed
        /// keys go into updatedSettings, which is sent in a single update; plugin, feature, licence
        /// and permission changes are saved afterwards in any case.
        /// </summary>
        private void OnSaveGroupProperties(object sender, SaveGroupPropertiesEventArgs args)
        {
            // The pattern match both checks the sender and binds senderDialog, which every later
            // step reads.
            if (!(sender is GroupPropertiesDialog senderDialog))
            {
                throw new InvalidOperationException("This event handler should only be called by the GroupPropertiesDialog");
            }

            var groupPath = args.GroupData.GroupPath;
            if (string.IsNullOrEmpty(groupPath))
            {
                throw new ApplicationException("The Group Path is needed to save the updated Group details");
            }

            XmlRpcStruct groupDetails = args.GroupData.Data;

            bool updateAccounts = false;

            // START PreChecks and initialisations
            var updatedSettings = new XmlRpcStruct();
            // With manual storage the entered maximum is used; otherwise the AutomaticGroupSize
            // value is compared and sent.
            var groupMaxSpace = senderDialog.adminPage.groupStorageManual.Active ? senderDialog.adminPage.entMaxTotal.ValueAsInt : AutomaticGroupSize;
            if (groupMaxSpace != (int)groupDetails["maxTotalSpace"])
            {
                updatedSettings.Add("maxTotalSpace", groupMaxSpace);
            }
            // A missing overspill key counts as 0. Convert.ToInt32 throws on text that is not an
            // integer, which aborts the whole save.
            int groupOverSpill = groupDetails.ContainsKey("overspill") ? (int)groupDetails["overspill"] : 0;
            if (groupOverSpill != Convert.ToInt32(senderDialog.adminPage.entOverspill.Text))
            {
                updatedSettings.Add("overspill", Convert.ToInt32(senderDialog.adminPage.entOverspill.Text));
            }

            bool autoSizeChanged = false;

            var defaultAccountSize = (int)groupDetails["defaultAccountSize"];
            // The account size is typed as a decimal number, parsed with the invariant culture and
            // multiplied by 1024, e.g. "1.5" gives 1536. A parse failure throws and aborts the
            // save.
            var newAccSize = Convert.ToInt32(double.Parse(senderDialog.adminPage.entAccSize.Text, System.Globalization.CultureInfo.InvariantCulture) * 1024);

            // autoSizeChanged later writes the new size into column 9 of the groups tree.
            if (defaultAccountSize != newAccSize)
            {
                autoSizeChanged = true;
                updatedSettings.Add("defaultAccountSize", newAccSize);
            }

            // END PreChecks and initialisations


            // COLLECTION PAGE
            if (senderDialog.adminPage.IsBackupGroup)
            {
                // The create key is compared only for backup groups.
                var pairingstatus = (string)(groupDetails["createKey"]);
                if (pairingstatus != senderDialog.adminPage.entCreateKey.Text)
                {
                    updatedSettings.Add("createKey", senderDialog.adminPage.entCreateKey.Text);
                }
            }

            // A mirror change also sets updateAccounts, which is passed to UpdateGroupDetails after
            // the save.
            bool mirrorEnable = (bool)(groupDetails["mirrorEnabled"]);
            // A mirror change also sets updateAccounts, which is passed on to UpdateGroupDetails
            // after the save.
            if (mirrorEnable != senderDialog.adminPage.chkMirror.Active)
            {
                updatedSettings.Add("mirrorEnabled", senderDialog.adminPage.chkMirror.Active);
                updateAccounts = true;
            }

            // dataSovereignty is optional in the details and is compared only when the key exists.
            if (groupDetails.ContainsKey("dataSovereignty"))
            {
                if ((bool)(groupDetails["dataSovereignty"]) != senderDialog.adminPage.chkDataSovereignty.Active)
                    updatedSettings.Add("dataSovereignty", senderDialog.adminPage.chkDataSovereignty.Active);
            }


            // START get storage settings
            var mirrorPriority = groupDetails.ContainsKey("mirrorPriority") ? (int)(groupDetails["mirrorPriority"]) : 0;

            // Text that does not parse as an integer leaves mirror priority unchanged, without any
            // warning.
            if (int.TryParse(senderDialog.adminPage.mirrorPriority.Text, out var priorityNumber))
            {
                if (mirrorPriority != priorityNumber)
                {
                    updatedSettings.Add("mirrorPriority", priorityNumber);
                    updateAccounts = true;
                }
            }
            // END storage settings


            // START get archiving
            var hsmEnabled = (bool)(groupDetails["hsmEnabled"]);
            // hsmEnabled is compared on whichever of the archive and retention pages is visible.
            if (senderDialog.groupArchivePage.Visible && hsmEnabled != senderDialog.groupArchivePage.chkHSM.Active)
            {
                updatedSettings.Add("hsmEnabled", senderDialog.groupArchivePage.chkHSM.Active);
            }
            if (senderDialog.groupRetentionPage.Visible && hsmEnabled != senderDialog.groupRetentionPage.HsmEnabled)
            {
                updatedSettings.Add("hsmEnabled", senderDialog.groupRetentionPage.HsmEnabled);
            }

            var bakReferEnabled = (bool)(groupDetails["bakReferEnabled"]);
            if (bakReferEnabled != senderDialog.groupArchivePage.chkBackRef.Active)
            {
                updatedSettings.Add("bakReferEnabled", senderDialog.groupArchivePage.chkBackRef.Active);
            }

            // On mirror, -1 means keep the same count as the primary setting, 0 means keep all,
            // and any other value is the spin count.
            var rollupCountOnMirror = senderDialog.groupArchivePage.spinMirrorMonthEnds.ValueAsInt;
            if (senderDialog.groupArchivePage.rbMirrorKeepSameAsSS.Active)
                rollupCountOnMirror = -1;
            else if (senderDialog.groupArchivePage.rbMirrorKeepAll.Active)
                rollupCountOnMirror = 0;

            if ((int)groupDetails["RollupCountOnMirror"] != rollupCountOnMirror)
            {
                updatedSettings.Add("RollupCountOnMirror", rollupCountOnMirror);
            }

            // END get archiving


            // START get notification settings
            var groupNotes = (string)(groupDetails["groupContact"]);
            if (groupNotes != senderDialog.adminPage.notesText.Buffer.Text)
            {
                updatedSettings.Add("groupContact", senderDialog.adminPage.notesText.Buffer.Text);
            }
            var notificationEmails = (string)(groupDetails["notificationEmails"]);
            if (notificationEmails != senderDialog.notificationsPage.entNotificationEmails.Text)
            {
                updatedSettings.Add("notificationEmails", senderDialog.notificationsPage.entNotificationEmails.Text);
            }

            // The stored int is cast to NotificationType for the comparison and is sent back as an
            // int.
            var overLimitNotifyType = (NotificationType)(int)(groupDetails["overLimitNotifyType"]);
            var type = senderDialog.notificationsPage.OverlimitNotificationType;
            if (overLimitNotifyType != type)
            {
                updatedSettings.Add("overLimitNotifyType", (int)type);
            }
            var overLimitField1 = (string)(groupDetails["overLimitField1"]);
            if (overLimitField1 != senderDialog.notificationsPage.entOne.Text)
            {
                updatedSettings.Add("overLimitField1", senderDialog.notificationsPage.entOne.Text);
            }
            var overLimitField2 = (string)(groupDetails["overLimitField2"]);
            if (overLimitField2 != senderDialog.notificationsPage.entTwo.Text)
            {
                updatedSettings.Add("overLimitField2", senderDialog.notificationsPage.entTwo.Text);
            }
            var overLimitField3 = (string)(groupDetails["overLimitField3"]);
            if (overLimitField3 != senderDialog.notificationsPage.entThree.Text)
            {
                updatedSettings.Add("overLimitField3", senderDialog.notificationsPage.entThree.Text);
            }

            // END get notification settings

            // START get filesystem settings
            var prefFS = (string)groupDetails["prefFS"];
            // -1 again stands for a missing storagePoolId, so selecting any real pool counts as a
            // change.
            var storagePoolId = groupDetails.ContainsKey("storagePoolId") ? (int)groupDetails["storagePoolId"] : -1;
            var fileSystemUpdated = false;
            var storagePoolIdUpdated = false;
            var newStoragePoolId = 0;
            string newFS = null;
            // Pool and filesystem are taken from the same combo only when it is enabled. A pool
            // selection updates storagePoolId, and any other selection updates prefFS.
            if (senderDialog.adminPage.FSComboEnabled())
            {
                if (senderDialog.adminPage.FSComboSelectionIsPool())
                {
                    newStoragePoolId = senderDialog.adminPage.GetSelectedPoolId();
                    if (newStoragePoolId != storagePoolId)
                    {
                        storagePoolIdUpdated = true;
                        updatedSettings.Add("storagePoolId", newStoragePoolId);
                    }
                }
                else
                {
                    // An empty prefFS is treated as "Automatic" so it matches the combo label. For
                    // example, server "" with combo "Automatic" is not sent as a change.
                    if (prefFS == string.Empty)
                        prefFS = "Automatic";
                    newFS = senderDialog.adminPage.GetFSComboSelection();
                    if (prefFS != newFS)
                    {
                        fileSystemUpdated = true;
                        updatedSettings.Add("prefFS", newFS);
                    }
                }
            }

            if (groupDetails.ContainsKey("sisBehaviour"))
            {
                // The stored SIS behaviour is compared directly with the combo's active index.
                int oldSis = (int)(groupDetails["sisBehaviour"]);
                if (oldSis != senderDialog.adminPage.cmbSIS.Active)
                    updatedSettings.Add("sisBehaviour", senderDialog.adminPage.cmbSIS.Active);
            }
            // END get filesystem settings

            // START get expiry settings
            var demo = (bool)(groupDetails["demo"]);
            // demo is the inverse of the Registered radio, so it is true exactly when Registered
            // is not active.
            if (demo != !senderDialog.groupExpiryPage.rbRegistered.Active)
            {
                updatedSettings.Add("demo", !senderDialog.groupExpiryPage.rbRegistered.Active);
            }

            // A null disableDate becomes default(DateTime). The date is compared as a short-date
            // string ("d") with both the registered and the evaluation date entries, and only when
            // the stored date is set or the entry is non-empty. Text that fails TryParse is sent
            // as default(DateTime).
            var disableDateObj = groupDetails["disableDate"] ?? default(DateTime);
            var disableDate = (DateTime)disableDateObj;
            if ((disableDate != default(DateTime) || senderDialog.groupExpiryPage.entRegGrpDisabledOnDate.Text != string.Empty) &&
                string.Compare(disableDate.ToString("d"), senderDialog.groupExpiryPage.entRegGrpDisabledOnDate.Text) != 0)
            {
                DateTime.TryParse(senderDialog.groupExpiryPage.entRegGrpDisabledOnDate.Text, out var tempDisableDate);
                updatedSettings.Add("disableDate", tempDisableDate);
            }
            if ((disableDate != default(DateTime) || senderDialog.groupExpiryPage.entEvalGrpDisabledOnDate.Text != string.Empty) &&
                string.Compare(disableDate.ToString("d"), senderDialog.groupExpiryPage.entEvalGrpDisabledOnDate.Text) != 0)
            {
                DateTime.TryParse(senderDialog.groupExpiryPage.entEvalGrpDisabledOnDate.Text, out var tempDisableDate);
                updatedSettings.Add("disableDate", tempDisableDate);
            }

            // Whether the client banner is forced is only considered in Registered mode.
            if (senderDialog.groupExpiryPage.rbRegistered.Active)
            {
                var forceAdvert = (bool)(groupDetails["forceAdvert"]);
                if (forceAdvert != senderDialog.groupExpiryPage.chkClientBanner.Active)
                {
                    updatedSettings.Add("forceAdvert", senderDialog.groupExpiryPage.chkClientBanner.Active);
                }
            }

            // In Evaluation mode, freeAccounts is sent as false for the "disabled on" choice and
            // as true for the "disable after" choice, each only when it differs from the stored
            // value. The day counts freeDisable and freeDelete are compared only for "disable
            // after".
            if (senderDialog.groupExpiryPage.rbEvaluation.Active)
            {
                var freeAccounts = (bool)(groupDetails["freeAccounts"]);
                if (freeAccounts != senderDialog.groupExpiryPage.rbevalGrpDisabledOn.Active)
                {
                    if (senderDialog.groupExpiryPage.rbevalGrpDisabledOn.Active)
                    {
                        updatedSettings.Add("freeAccounts", false);
                    }
                }

                freeAccounts = (bool)(groupDetails["freeAccounts"]);
                if (freeAccounts != senderDialog.groupExpiryPage.rbEvalDisabAfter.Active)
                {
                    if (senderDialog.groupExpiryPage.rbEvalDisabAfter.Active)
                    {
                        updatedSettings.Add("freeAccounts", true);
                    }
                }

                if (senderDialog.groupExpiryPage.rbEvalDisabAfter.Active)
                {
                    var freeDisable = (int)(groupDetails["freeDisable"]);
                    if (freeDisable != senderDialog.groupExpiryPage.spinEvalDays.ValueAsInt)
                        updatedSettings.Add("freeDisable", senderDialog.groupExpiryPage.spinEvalDays.ValueAsInt);
                    var freeDelete = (int)(groupDetails["freeDelete"]);
                    if (freeDelete != senderDialog.groupExpiryPage.spinDeletedDays.ValueAsInt)
                        updatedSettings.Add("freeDelete", senderDialog.groupExpiryPage.spinDeletedDays.ValueAsInt);
                }
            }

            // disabled is overwritten with the dialog's value, so UpdateGroupDetails always
            // receives the final state, changed or not.
            var disabled = (bool)(groupDetails["disabled"]);
            if (disabled != senderDialog.groupExpiryPage.chkGroupDisabled.Active)
            {
                disabled = senderDialog.groupExpiryPage.chkGroupDisabled.Active;
                updatedSettings.Add("disabled", disabled);
            }

            // The advert URL is compared ignoring case. Registered mode reads entURL and
            // Evaluation mode reads entURL2.
            var advertUrl = (string)(groupDetails["advertUrl"]);
            if (senderDialog.groupExpiryPage.rbRegistered.Active && string.Compare(advertUrl, senderDialog.groupExpiryPage.entURL.Text, true) != 0)
            {
                updatedSettings.Add("advertUrl", senderDialog.groupExpiryPage.entURL.Text);
            }

            if (senderDialog.groupExpiryPage.rbEvaluation.Active && string.Compare(advertUrl, senderDialog.groupExpiryPage.entURL2.Text, true) != 0)
            {
                updatedSettings.Add("advertUrl", senderDialog.groupExpiryPage.entURL2.Text);
            }

            // END get expiry settings


            // START get group archive settings
            var monthEndsToKeep = (int)(groupDetails["monthEndsToKeep"]);
            // "Keep all" is stored as 0 month ends; otherwise the spin value is compared.
            if (senderDialog.groupArchivePage.rbRollupKeepAll.Active)
            {
                if (monthEndsToKeep != 0)
                    updatedSettings.Add("monthEndsToKeep", 0);
            }
            else if (monthEndsToKeep != senderDialog.groupArchivePage.spinMonthEnds.ValueAsInt)
            {
                updatedSettings.Add("monthEndsToKeep", senderDialog.groupArchivePage.spinMonthEnds.ValueAsInt);
            }

            var rollupMonthly = (bool)(groupDetails["RollupMonthly"]);
            if (rollupMonthly != senderDialog.groupArchivePage.rbRollupMonthly.Active)
                updatedSettings.Add("RollupMonthly", senderDialog.groupArchivePage.rbRollupMonthly.Active);

            // The rollup window bounds are considered only in window mode. When a key is missing
            // from the details, the spin value is always sent.
            if (senderDialog.groupArchivePage.rbRollupWindow.Active)
            {
                if (groupDetails.ContainsKey("RollupWindowMin"))
                {
                    var RollupWindowMin = (int)groupDetails["RollupWindowMin"];
                    if (RollupWindowMin != senderDialog.groupArchivePage.spinWindowMin.ValueAsInt)
                        updatedSettings.Add("RollupWindowMin", senderDialog.groupArchivePage.spinWindowMin.ValueAsInt);
                }
                else updatedSettings.Add("RollupWindowMin", senderDialog.groupArchivePage.spinWindowMin.ValueAsInt);
                if (groupDetails.ContainsKey("RollupWindowMax"))
                {
                    var RollupWindowMax = (int)groupDetails["RollupWindowMax"];
                    if (RollupWindowMax != senderDialog.groupArchivePage.spinRollupWhen.ValueAsInt)
                        updatedSettings.Add("RollupWindowMax", senderDialog.groupArchivePage.spinRollupWhen.ValueAsInt);
                }
                else updatedSettings.Add("RollupWindowMax", senderDialog.groupArchivePage.spinRollupWhen.ValueAsInt);
            }
            // END get group archive settings

            // START get group message setting
            var messageText = (string)(groupDetails["groupMessage"]);
            if (messageText != senderDialog.groupMessagesPage.messageText.Buffer.Text)
            {
                updatedSettings.Add("groupMessage", senderDialog.groupMessagesPage.messageText.Buffer.Text);
            }
            // END get group message setting

            // START get auto update settings
            var autoUpdate = (int)groupDetails["autoUpdate"];
            var autoUpdateUpdated = false;
            var value = 0;
            // autoUpdate codes are 0 for default, 1 for yes and 2 for no. A stored value outside 0
            // to 2 leaves autoUpdateUpdated false, so nothing is sent.
            switch (autoUpdate)
            {
                case 0:
                    autoUpdateUpdated = !senderDialog.groupUpdatesPage.radioDefault.Active;
                    break;
                case 1:
                    autoUpdateUpdated = !senderDialog.groupUpdatesPage.radioYes.Active;
                    break;
                case 2:
                    autoUpdateUpdated = !senderDialog.groupUpdatesPage.radioNo.Active;
                    break;
            }

            if (autoUpdateUpdated)
            {
                if (senderDialog.groupUpdatesPage.radioDefault.Active)
                {
                    value = 0;
                }

                if (senderDialog.groupUpdatesPage.radioYes.Active)
                {
                    value = 1;
                }

                if (senderDialog.groupUpdatesPage.radioNo.Active)
                {
                    value = 2;
                }

                updatedSettings.Add("autoUpdate", value);
            }
            // END get auto update

            // Start get pool selection
            if (senderDialog.adminPage.ContainsStoragePanel)
            {
                // A custom pool selection sends updatePools with the selected pool ids. Otherwise
                // updatePools alone is sent when column 20 of the group's row is true.
                if (senderDialog.adminPage.StoragePoolsControl.CustomSelection)
                {
                    updatedSettings.Add("updatePools", true);
                    updatedSettings.Add("pools", senderDialog.adminPage.StoragePoolsControl.SelectedPools.Select(p => p.Id).ToArray());
                }
                else
                {
                    var poolSelectionForced = (bool)_currentGroupsStore.GetValue(args.GroupData.CurrentGroupIter, 20);
                    if (poolSelectionForced)
                    {
                        updatedSettings.Add("updatePools", true);
                    }
                }
            }

            // End get pool selection

            var currentProfiledSettings = (string)groupDetails["profiledSettings"] ?? string.Empty;
            // The profiling page is serialised to XML and compared as a string, with a null
            // current value treated as empty.
            var selectedProfiledSettings = senderDialog.groupProfilingPage.ToXML();
            if (currentProfiledSettings != selectedProfiledSettings)
            {
                updatedSettings.Add("profiledSettings", selectedProfiledSettings);
            }
            AccountsView.Logger.Debug(selectedProfiledSettings);

            // The server is called only when at least one setting changed. A filesystem or pool
            // change writes both tree columns 7 and 8, using "" and 0 for whichever one did not
            // change.
            if (updatedSettings.Count > 0)
            {
                if (fileSystemUpdated | storagePoolIdUpdated)
                {
                    UpdateLeftTreeStore(groupPath, 7, newFS ?? "");
                    UpdateLeftTreeStore(groupPath, 8, newStoragePoolId);
                }

                if (autoSizeChanged)
                {
                    UpdateLeftTreeStore(groupPath, 9, newAccSize);
                }

                // updateGroupDetails receives the collected changes. UpdateGroupDetails then
                // receives the dialog, the group's row, updateAccounts and the final disabled
                // state.
                updateGroupDetails(groupPath, updatedSettings);
                UpdateGroupDetails(senderDialog, args.GroupData.CurrentGroupIter, groupPath, updateAccounts, disabled);
            }

            // Plugin and feature changes are saved whether or not any group setting changed.
            SavePluginChanges(senderDialog, args.GroupData.GroupLicences, groupPath);
            SaveFeatureChanges(senderDialog, args.GroupData.GroupFeatures, groupPath, args.GroupData.CurrentGroupIter);

            // The licences tree gets a freshly built model for this group, replacing the old one.
            _licencesGroupTree.Model = getGroupLicences(groupPath, true);

            var permissionsData = args.GroupData.PermissionsProvider.Data;
            // Permissions are saved only when the dialog has a permissions page and the provider
            // returned data.
            if (senderDialog.permissionsPage != null && permissionsData != null)
            {
                SavePermissionChanges(permissionsData, senderDialog.permissionsPage.userGroupAccessVBox);
            }
        }
        #endregion

    }
}

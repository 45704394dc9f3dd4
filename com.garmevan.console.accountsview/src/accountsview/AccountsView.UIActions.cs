/*
 * Builds the accounts view's action groups and UI manager, and handles several of its actions:
 * account and group search, undeleting accounts, opening the search portal, snapshot upload, and
 * clearing cached stores. CreateUIWidgets sorts actions into groups by scope: always on, one
 * selected group, several groups, or selected accounts. It then registers the groups with a single
 * UIManager in a fixed order and merges the UI definition in uiXml. Several groups start hidden,
 * so their items do not show until their Visible flag is set true. The handlers read the current
 * selection from _currentGroupsStore, call account server APIs on
 * AccountServerManager.Instance.ActiveServer, and report failures in dialogs. The Remove* helpers
 * clear and drop entries from the per-group store dictionaries.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime;
using System.Text;
using com.garmevan.console.accountsview;
using com.garmevan.console.backupagentsview;
using com.garmevan.console.common;
using com.garmevan.console.framework;
using com.garmevan.console.guiutil;
using com.garmevan.REST;
using com.garmevan.REST.Structs;
using CookComputing.XmlRpc;
using global::framework;
using Gtk;
using NLog;

namespace com.garmevan.console.accountsview
{
    public partial class AccountsView : ViewPlugin
    {
        /// <summary>
        /// Creates every action group field and _uim, so it must run before any code that reads
        /// them. It also needs _BackupAgentsView to exist, because that view's action groups are
        /// fetched and merged here. Calling it again would replace all the groups and the manager
        /// with new objects.
        /// </summary>
        private void CreateUIWidgets()
        {
            // Runs before any entry is built, because the entries below name stock images from
            // ImageStock.
            CreateIconSets();

            // Each GTK ActionEntry takes a name, stock id, label, accelerator, tooltip and
            // activation handler, in that order. An underscore in a label marks the mnemonic
            // letter, as in "_Accounts" for Alt+A.
            ActionEntry[] topLevelActionEntries = new ActionEntry[]
                {
                    new ActionEntry("AccountsDummyAction", "", "_Accounts", "", "", OnMainMenuDummy),
                    new ActionEntry("BackupAgentsDummyAction", "", "Agent", "", "", OnMainMenuDummy),
                    new ActionEntry("AccountsRefresh"
, ImageStock.Refresh.Name, "Refresh", "F5", "Refresh", OnRefresh),
                    new ActionEntry("Colors", global::com.garmevan.console.common.ImageStock.UserColor.Name, "Colour Options...", "", "", OnColorOptions),
                    new ActionEntry("UploadSnapshots", global::com.garmevan.console.common.ImageStock.UploadSnapshotsAction.Name, "Snapshots", "", "Upload previously exported snapshots", OnImportSnapshots)
                };

            // Visible is never set on this group here, so its items keep GTK's default of being
            // shown.
            alwaysOnActionGroup = new ActionGroup("alwaysOnActions");
            alwaysOnActionGroup.Add(topLevelActionEntries);

            // NewGroup is bound to Ctrl+Insert and is kept apart from the selection-dependent
            // groups.
            ActionEntry[] groupsLevelAlwaysOnActionEntries = new ActionEntry[]
                {
                    new ActionEntry("NewGroup", global::com.garmevan.console.common.ImageStock.GroupNew.Name, "Add _Group or Collection...|Add", "<control>Insert", "Add a New Group or Collection", OnNewGroup)
                };

            groupsLevelAlwaysOnActionGroup =
                new ActionGroup("groupsLevelAlwaysOnActions");
            groupsLevelAlwaysOnActionGroup.Add(
                groupsLevelAlwaysOnActionEntries);

            // The array joins three sequences, so the entries from otherLicenceActionEntries() sit
            // between Keys and the Reports and Configure entries. Configure is bound to
            // Alt+Return.
            ActionEntry[] groupsLevelSingleSelectionActionEntries = new ActionEntry[]
                {
                    new ActionEntry("RenameGroup", global::com.garmevan.console.common.ImageStock.Rename.Name,
                        "Rename...", "", "", OnRenameGroup),
                    new ActionEntry("RemoveGroup", global::com.garmevan.console.common.ImageStock.GroupDelete.Name,
                        "Delete Group|Delete", "<control>Delete", "Delete Group", OnGroupRemove),
                    new ActionEntry("UndeleteAccounts", global::com.garmevan.console.common.ImageStock.GroupDelete.Name, "Undelete Accounts|Un-delete", "",
                        "Undelete Accounts", OnUndeleted),
                    new ActionEntry("DeployGroup", global::com.garmevan.console.common.ImageStock.Deploy.Name, "Deploy...", "",
                        "Create Deployment File", OnGroupDeploy),
                    new ActionEntry("MoveGroup", global::com.garmevan.console.common.ImageStock.GroupMove.Name, "Move...", "",
                        "Move to another Collection", OnGroupMove),
                    new ActionEntry("Certificate", global::com.garmevan.console.common.ImageStock.ServerCert.Name, "Certificate", "",
                        "Certificate", OnGroupCertificate),
                    new ActionEntry("CopyGroupGuid", "", "Copy Group GUID to Clipboard", "", "", OnCopyGroupGuid),
                    new ActionEntry("CopyGroupPath", "", "Copy Group Path to Clipboard", "", "", OnCopyGroupPath),
                    new ActionEntry("SearchGroup", global::com.garmevan.console.common.ImageStock.Search.Name, "Search", "", "Search accounts", OnSearchGroup),
                    new ActionEntry("Keys", global::com.garmevan.console.common.ImageStock.Keys.Name, "Keys", "", "Download Keys", OnGroupKeys)
                }.Concat(otherLicenceActionEntries()).Concat(new ActionEntry[]
                {
                    new ActionEntry("GroupReports", global::com.garmevan.console.common.ImageStock.Reports.Name, "Reports", "", "", Utils.FixSubMenuItemHandler),
                    new ActionEntry("Properties", global::com.garmevan.console.common.ImageStock.Configure.Name,
                        "Configure", "<alt>Return", "Configure", OnProperties),
                }).ToArray();

            groupsLevelSingleSelectionActionGroup =
                new ActionGroup("groupsLevelSingleSelectionActions");
            groupsLevelSingleSelectionActionGroup.Add(groupsLevelSingleSelectionActionEntries);
            // The group-type entries go into this same group, so they are shown and hidden
            // together with the single-selection group actions.
            groupsLevelSingleSelectionActionGroup.Add(CreateGroupTypeActionEntries());
            // The group starts hidden. None of its actions appear in menus or toolbars until
            // something sets Visible to true.
            groupsLevelSingleSelectionActionGroup.Visible = false;

            ActionEntry[] groupsLevelMultipleSelectionActionEntries = new ActionEntry[]
                {
                    new ActionEntry("Permissions", global::com.garmevan.console.common.ImageStock.UserAccessRight.Name,
                        "Group Permissions...", "", "Permissions", OnGroupPermissions)
                };

            groupsLevelMultipleSelectionActionGroup =
                new ActionGroup("groupsLevelMultipleSelectionActions");
            
            groupsLevelMultipleSelectionActionGroup.Add(groupsLevelMultipleSelectionActionEntries);
            // The group starts hidden, like the single-selection group above.
            groupsLevelMultipleSelectionActionGroup.Visible = false;

            ActionEntry[] groupsAndAccountsLevelAlwaysOnActionEntries = new ActionEntry[]
                {
                    new ActionEntry("Columns", global::com.garmevan.console.common.ImageStock.UserColumns.Name,
                        "Customise Columns...|Columns", "", "Customise Columns", OnCustomizeColumns),
                    new ActionEntry("Export", global::com.garmevan.console.common.ImageStock.GroupExport.Name,
                        "Export to CSV", "", "Export group details", OnExport),
                    new ActionEntry("Search", global::com.garmevan.console.common.ImageStock.Search.Name,
                        "Search...", "", "", OnSearch)
                };

            groupsAndAccountsLevelAlwaysOnActionGroup =
                new ActionGroup("groupsAndAccountsLevelAlwaysOnActions");
            groupsAndAccountsLevelAlwaysOnActionGroup.Add(
                groupsAndAccountsLevelAlwaysOnActionEntries);

            // The array is empty, yet the group is still created, hidden and inserted at position
            // 5 below.
            ToggleActionEntry[] accountsLevelAlwaysOnActionEntries = new ToggleActionEntry[]
                {
                };

            accountsLevelAlwaysOnActionGroup =
                new ActionGroup("accountsLevelAlwaysOnActions");
            accountsLevelAlwaysOnActionGroup.Add(
                accountsLevelAlwaysOnActionEntries);
            accountsLevelAlwaysOnActionGroup.Visible = false;

            // SubMenu6 takes Utils.FixSubMenuItemHandler instead of a real action. The InstantData
            // Open and Share entries under it carry the actual handlers.
            ActionEntry[] accountsLevelSingleSelectionActionEntries = new ActionEntry[]
                {
                    new ActionEntry("SubMenu6", global::com.garmevan.console.common.ImageStock.InstantData.Name, "InstantData", "", "",
                        Utils.FixSubMenuItemHandler),
                    new ActionEntry("InstantDataOpen", global::com.garmevan.console.common.ImageStock.InstantData.Name, "Open...|InstantData", "",
                        "Launch the InstantData restore agent", OnInstantDataOpen),
                    new ActionEntry("InstantDataShare", global::com.garmevan.console.common.ImageStock.InstantDataShare.Name, "Share...|Share InstantData", "",
                        "Share InstantData...", OnInstantDataShare),
                    new ActionEntry("ConnectToSE", global::com.garmevan.console.common.ImageStock.RemoteClient.Name, "Connect to Backup Client...|Remote", "",
                        "Connect to Backup Client...", OnSEConnect),
                    new ActionEntry("MirrorPriority", "",
                        "Change Account's Mirror Priority...", "", "", OnChangePriority)
                };

            // Unlike the other account-level groups, this one never has Visible set here, so it
            // stays visible by default.
            accountsLevelSingleSelectionActionGroup =
                new ActionGroup("accountsLevelSingleSelectionActions");
            accountsLevelSingleSelectionActionGroup.Add(
                accountsLevelSingleSelectionActionEntries);

            // DeleteUser and DeleteUserNow share the OnUserDelete handler, so any difference
            // between the two has to come from the sender passed in. SubMenu1, SubMenu3 and
            // SubMenu5 have no handler, while SubMenu2 and SubMenu4 repeat the labels "Advanced"
            // and "Integrity Checks" with Utils.FixSubMenuItemHandler.
            ActionEntry[] accountsLevelMultipleSelectionActionEntries = new ActionEntry[]
                {
                    new ActionEntry("ChangeLimit", global::com.garmevan.console.common.ImageStock.UserLimit.Name,
                        "Change Account Size...|Size", "", "Change Account Size", OnChangeLimit),
                    new ActionEntry("DeleteUser", global::com.garmevan.console.common.ImageStock.UserDelete.Name,
                        "Delete", "Delete", "Delete Account", OnUserDelete),
                    new ActionEntry("DeleteUserNow", global::com.garmevan.console.common.ImageStock.ServerWaring.Name,
                        "Delete Now", "<Shift>Delete", "Delete Account", OnUserDelete),
                    new ActionEntry("EnableUser", global::com.garmevan.console.common.ImageStock.UserEnable.Name, "Enable",
                        "", "Enable Account", OnUserEnable),
                    new ActionEntry("UpgradeUser", global::com.garmevan.console.common.ImageStock.UserUpgrade.Name, "Upgrade",
                        "", "Upgrade Account to Paying", OnUserUpgrade),
                    new ActionEntry("DowngradeUser", global::com.garmevan.console.common.ImageStock.UserDowngrade.Name, "Downgrade",
                        "", "Downgrade Account to Evaluation", OnUserDowngrade),
                    new ActionEntry("DisableUser", global::com.garmevan.console.common.ImageStock.UserDisable.Name, "Disable",
                        "", "Disable Account", OnUserDisable),
                    new ActionEntry("AllocateLicences", global::com.garmevan.console.common.ImageStock.UserAllocateLic.Name,
                        "Allocate...", "", "Allocate Licences", OnUserAllocateLicences),
                    new ActionEntry("ChangeFS", "",
                        "Change StorageServer...", "", "", OnChangeAccountFS),
                    new ActionEntry("MoveToGroup", "",
                        "Change Group...", "", "", OnMoveUsersToGroup),
                    new ActionEntry("RenameAccount", global::com.garmevan.console.common.ImageStock.Rename.Name, "Rename...", "",
                        "", OnRenameAccount),
                    new ActionEntry("OverrideUserPass", "",
                        "Change user password...", "", "", OnChangeUserPassword),
                    new ActionEntry("SubMenu5", "", "Archives", "", "", null),
                    new ActionEntry("AccountReportsSubMenu", global::com.garmevan.console.common.ImageStock.Reports.Name, "Reports", "", "", Utils.FixSubMenuItemHandler),
                    new ActionEntry("SubMenu1", "", "Advanced", "", "", null),
                    new ActionEntry("SubMenu2", "", "Advanced", "", "",
                        Utils.FixSubMenuItemHandler),
                    new ActionEntry("SubMenu3", "", "Integrity Checks", "", "", null),
                    new ActionEntry("SubMenu4", "", "Integrity Checks", "", "",
                        Utils.FixSubMenuItemHandler),
                    new ActionEntry("SetFileServerIP", "",
                        "Override StorageServer IP...", "", "", OnSetFileServerIP),
                    new ActionEntry("CopyGuid", "", "Copy Account GUID to Clipboard", "", "", OnCopyGuid),
                    new ActionEntry("StartBackup", global::com.garmevan.console.common.ImageStock.Backup.Name, "Start Backup",
                        "", "", OnStartBackup),
                    new ActionEntry("StartScan", global::com.garmevan.console.common.ImageStock.LogSummary.Name,
                        "Start Scan", "", "", OnStartScan),
                    new ActionEntry("StartUpdate", global::com.garmevan.console.common.ImageStock.Update.Name,
                        "Start Update", "", "", OnStartUpdate),
                    new ActionEntry("DataVerification", "", "Initiate Data Verification...", "", "",
                        OnDataVerification),
                    new ActionEntry("InitSanityCheck", "", "Initiate Integrity Check...",
                        "", "", OnInitSanityCheck),
                    new ActionEntry("SetSanityCheck", "", "Schedule an Integrity Check...",
                        "", "", OnSetSanityCheck),
                    new ActionEntry("SnapshotRestore", "", "Export Restore Snapshot...", "",
                        "",
                        OnSnapshotRestore),
                    new ActionEntry("BackupSnapshotImport", "", "Import Backup Snapshot...", "",
                        "",
                        OnBackupSnapshotImport),
                    new ActionEntry("PurgePartialBackup", "", "Purge Partial Backups", "", "",
                        OnPurgePartialBackup),
                    new ActionEntry("ConvertData", "",
                        "Convert Data to ESE Format", "", "", OnConvertData),
                    new ActionEntry("RecompressData", "",
                        "Recompress Data...", "", "", OnRecompressData)
                };

            accountsLevelMultipleSelectionActionGroup =
                new ActionGroup("accountsLevelMultipleSelectionActions");
            accountsLevelMultipleSelectionActionGroup.Add(
                accountsLevelMultipleSelectionActionEntries);
            accountsLevelMultipleSelectionActionGroup.Visible = false;

            // The backup agents view's groups are fetched before the manager exists and are
            // inserted after this view's own eight groups.
            ActionGroup[] backupAgentsActionGroups =
                _BackupAgentsView.getActionGroups();

            // The insert positions fix the lookup order. When two groups hold an action with the
            // same name, the group at the lower position hides the one at the higher position.
            _uim = new UIManager();
            _uim.InsertActionGroup(alwaysOnActionGroup, 0);
            _uim.InsertActionGroup(groupsLevelAlwaysOnActionGroup, 1);
            _uim.InsertActionGroup(groupsLevelSingleSelectionActionGroup, 2);
            _uim.InsertActionGroup(groupsLevelMultipleSelectionActionGroup, 3);
            _uim.InsertActionGroup(groupsAndAccountsLevelAlwaysOnActionGroup,
                4);
            _uim.InsertActionGroup(accountsLevelAlwaysOnActionGroup, 5);
            _uim.InsertActionGroup(accountsLevelSingleSelectionActionGroup,
                6);
            _uim.InsertActionGroup(accountsLevelMultipleSelectionActionGroup,
                7);

            // PreActivate is a manager-level signal, so the telemetry hook also covers actions
            // from the backup agent groups inserted after it.
            _uim.PreActivate += UimOnPreActivate;

            // Each backup group is inserted at position 8, which pushes the one inserted before it
            // to 9. So groups A then B end up in the order B, A, both behind this view's groups.
            foreach ( ActionGroup backupActionGroup in backupAgentsActionGroups ) {
                _uim.InsertActionGroup(backupActionGroup, 8);
            }
            // All groups are inserted before the UI definition is merged, so that the action names
            // in uiXml can be resolved against them.
            try
            {
                Utils.ValidateUIManager(_uim);
                _uim.AddUiFromString(uiXml);
            }
            catch (GLib.GException e)
            {
                // A GException is logged and not rethrown, so the view keeps going with a manager
                // that may have no UI merged from uiXml.
                Logger.ErrorException(@"Error: " + e.Message, e);
            }
        }

        /// <summary>
        /// Asks the account server to undelete the recently deleted accounts in the selected group,
        /// identified by the integer id column. A true result means the task was queued. False is
        /// reported as nothing found to undelete. Any exception's message is shown in an info
        /// dialog rather than propagating.
        /// </summary>
        private void OnUndeleted(object sender, EventArgs e)
        {
            try
            {
                TreeIter iter;
                // With no group selected the handler returns quietly, with no message.
                if (!getSelectedGroupIter(out iter))
                {
                    return;
                }

                var id = (int)_currentGroupsStore.GetValue(iter, (int)GroupTreeColumn.id);
                var s = new AsGroupsApi(AccountServerManager.Instance.ActiveServer);
                var success = s.UnDeleteAccounts(id);
                if (success)
                {
                    DialogUtils.ShowInfoDialog(MainWindow, "Undelete task was queued successfully", false);
                }
                else
                {
                    DialogUtils.ShowInfoDialog(MainWindow, "There were no accounts found that was deleted recently", false);
                }
            }
            catch (Exception exception)
            {
                DialogUtils.ShowInfoDialog(MainWindow, exception.Message, false);
            }
        }

        /// <summary>
        /// Runs a modal search dialog whose search callback fills a one-column list store with
        /// group paths. Pressing OK turns the selected row into a SelectGroup framework event. The
        /// event is fired only after the dialog is destroyed, so listeners do not run while it is
        /// still open.
        /// </summary>
        private void OnSearch(object sender, EventArgs e)
        {
            var groupPickerStore = new ListStore(typeof(string));
            // The server is captured once, so the page size used in searches and in the truncation
            // notice comes from the server active when the dialog opened. The API objects inside
            // the callback read ActiveServer again on each search.
            var nsi = AccountServerManager.Instance.ActiveServer;

            // Declared as null first so the callback lambda can refer to the dialog it is being
            // passed to. The lambda only runs later, when the dialog invokes it.
            SearchObjectDialog collectionPicker = null;
            collectionPicker = new SearchObjectDialog("Search", MainWindow, groupPickerStore, (o, args) =>
            {
                // Blank or whitespace-only text leaves the current results and the OK button's
                // state unchanged.
                if (string.IsNullOrWhiteSpace(collectionPicker.SearchText))
                {
                    return;
                }

                try
                {
                    // The inner try/finally always ends the busy section, even when the API
                    // throws. The outer catch then shows the error message.
                    this.StartBusySection(collectionPicker);
                    try
                    {
                        dtoGroupPath[] result = null;
                        if(collectionPicker.GroupSearch)
                        {
                            var groupsApi = new AsGroupsApi(AccountServerManager.Instance.ActiveServer);
                            result = groupsApi.GroupSearch(collectionPicker.SearchText, nsi.OdataPageSize);
                        }
                        else
                        {
                            var accounApi = new AsAccountsApi(AccountServerManager.Instance.ActiveServer);
                            var accountSearchResult = accounApi.AccountSearch(collectionPicker.SearchText,
                                nsi.OdataPageSize);
                            if (accountSearchResult != null)
                            {
                                // Account hits are mapped into dtoGroupPath so both kinds of
                                // search fill the list the same way. For example, group "Sales"
                                // and account "bob" become "Sales\bob".
                                result = accountSearchResult.Select(account => new dtoGroupPath
                                {
                                    GroupPath = account.BackupGroup + "\\" + account.AccountName
                                }).ToArray();
                            }
                        }

                        // A null result keeps whatever the previous search put in the list.
                        if (result != null)
                        {
                            // OK is enabled only when at least one row came back. An empty result
                            // also clears the list below.
                            collectionPicker.m_okBtn.Sensitive = result.Length != 0;
                            groupPickerStore.Clear();
                            foreach (var t in result)
                            {
                                groupPickerStore.AppendValues(t.GroupPath);
                            }

                            // A result count equal to the page size is taken as a sign of
                            // truncation. With a page size of 100, exactly 100 rows shows the
                            // notice and 99 rows does not, even if there were exactly 100 matches.
                            if (result.Length == nsi.OdataPageSize)
                            {
                                DialogUtils.ShowInfoDialog(MainWindow,
                                    $"Only the first {nsi.OdataPageSize} rows were returned", false);
                            }
                        }
                    }
                    finally
                    {
                        this.StopBusySection(collectionPicker);
                    }
                }
                catch (Exception ex)
                {
                    DialogUtils.ShowInfoDialog(MainWindow, ex.Message, false);
                }
            }, true);
            var response = (ResponseType)collectionPicker.Run();
            FrameworkEventArgs pickedArgs = null;
            if ((int)response == (int)ResponseType.Ok)
            {
                TreeIter listIter;
                collectionPicker.ListView.Selection.GetSelected(out listIter);
                // An empty selection is detected by comparing with TreeIter.Zero; the bool
                // returned by GetSelected is not used.
                if (!listIter.Equals(TreeIter.Zero))
                {
                    // The chosen path travels as the Title of a ServerInfo packed into the
                    // SelectGroup event.
                    var groupPath = new ServerInfo
                    {
                        Title = (string) groupPickerStore.GetValue(listIter, 0)
                    };

                    pickedArgs = new FrameworkEventArgs(groupPath, FrameworkEventId.SelectGroup);
                }
            }

            collectionPicker.Destroy();

            if (pickedArgs != null)
            {
                _pluginContext.FireFrameworkEvent(pickedArgs);
            }
        }

        /// <summary>
        /// Records telemetry for each action about to run, except actions whose name contains
        /// "menu" in any case, such as SubMenu1 or AccountReportsSubMenu. A null label or a missing
        /// action group is replaced by a placeholder string.
        /// </summary>
        private void UimOnPreActivate(object o, PreActivateArgs args)
        {
            if (!args.Action.Name.ToLowerInvariant().Contains("menu"))
            {
                common.Telemetry.TelemetryHelper.RecordAction(args.Action.Label ?? "EmptyAction", args.Action.Name, args.Action.ActionGroup?.Name ?? "No ActionGroup");
            }
        }

        /// <summary>
        /// Opens the search portal for the selected group in a browser. It checks the group
        /// certificate, fetches the group's keys and decrypts them with that certificate, and
        /// uploads them into a new search session. It then asks the web apps service for a portal
        /// URL tied to that session. The first failing check shows a warning and stops.
        /// </summary>
        private void OnSearchGroup(object sender, EventArgs e)
        {
            TreeIter accountIterInModel;
            if (!getSelectedGroupIter(out accountIterInModel))
            {
                return;
            }

            var accountServer = AccountServerManager.Instance.ActiveServer;
            // Both the active server and its SearchPortalUrl must be present before any key work
            // starts.
            if (accountServer == null)
            {
                DialogUtils.ShowWarningDialog(MainWindow, "Could not determine AccountServer information");
                return;
            }

            if (string.IsNullOrEmpty(accountServer.SearchPortalUrl))
            {
                DialogUtils.ShowWarningDialog(MainWindow,
                    "The 'SearchPortalUrl' setting has not been specified on the AccountServer");
                return;
            }

            // The group's guid column is used both as the lookup for fetchKeys and as the id in
            // the portal URL; the oemId column goes into the URL too.
            var accountGuid = (string) _currentGroupsStore.GetValue(accountIterInModel, (int) GroupTreeColumn.guid);
            var oemId = (string) _currentGroupsStore.GetValue(accountIterInModel, (int) GroupTreeColumn.oemId);
            string certFolder, passPhrase;
            // The certificate's folder is named by the group's path (column 17), as where the certificate dialog made it.
            if (!ValidateGroupCert((string) _currentGroupsStore.GetValue(accountIterInModel, 17), accountGuid, accountIterInModel, out certFolder, out passPhrase))
            {
                DialogUtils.ShowWarningDialog(MainWindow, "The Group Certificate is not valid");
                return;
            }

            // The certFolder and passPhrase returned by ValidateGroupCert locate and unlock the
            // private key used for decryption.
            var decryptedKeys = GetAndDecryptGroupKeys(accountGuid, certFolder, passPhrase);
            if (decryptedKeys == null)
            {
                DialogUtils.ShowWarningDialog(MainWindow, "No keys are available for this group");
                return;
            }

            var api = new AsSystemServiceApi(AccountServerManager.Instance.ActiveServer, null);

            // This call sits outside the try, so a failed session creation or key upload is not
            // handled by the catch below.
            var httpSession = SendKeysToAS(api, decryptedKeys);
            try
            {
                var uri = new WebAppsServiceApi(accountServer.Url)
                    .GetSearchPortalUrl("search", httpSession.Session, accountGuid, oemId);

                Utils.OpenInBrowser(uri);
            }
            catch (Exception exception)
            {
                // Only an exception wrapping a WebException with an HTTP response produces a
                // dialog, for example "NotFound: Not Found". Any other exception ends the handler
                // with no message.
                if (exception.InnerException is WebException webException)
                {
                    if (webException.Response is HttpWebResponse res)
                    {
                        DialogUtils.ShowWarningDialog(MainWindow,
                        $"{res.StatusCode}: {res.StatusDescription}");
                    }
                }
            }
        }

        /// <summary>
        /// Builds a map from each key's Guid to its encrypted Key value. It decrypts all the values
        /// in one call using groupcert.key from the certificate folder, then writes each decrypted
        /// value over its encrypted one. A duplicate Guid makes Add throw ArgumentException.
        /// </summary>
        private IDictionary<string, string> GetAndDecryptGroupKeys(string groupName, string certificateFolder,
            string passPhrase)
        {
            var keys = fetchKeys(groupName);
            var keyValuePairs = new Dictionary<string, string>();
            foreach (XmlRpcStruct k in keys)
            {
                keyValuePairs.Add(k["Guid"].ToString(), k["Key"].ToString());
            }

            // The folder is joined to the file name directly, so it must already end with a
            // separator. For example, "/certs/grp/" gives "/certs/grp/groupcert.key".
            var decrypted =
                ssl.OpenSSLCerts.DecryptKeys(keyValuePairs.Select(ak => ak.Value),
                    certificateFolder + "groupcert.key", passPhrase).ToArray();

            // Pairs the i-th dictionary entry with decrypted[i], which relies on DecryptKeys
            // returning exactly one result per key in input order. ElementAt re-enumerates the
            // dictionary on every pass.
            for (var index = 0; index < keyValuePairs.Count; index++)
            {
                keyValuePairs[keyValuePairs.ElementAt(index).Key] = decrypted[index].ToString();
            }
            return keyValuePairs;
        }

        /// <summary>
        /// Creates a search session and saves the decrypted keys under it. The returned session is
        /// what the portal URL is built from, so the keys are stored before the URL is requested.
        /// Throws InvalidOperationException when no session comes back.
        /// </summary>
        private HttpSession SendKeysToAS(AsSystemServiceApi api, IDictionary<string, string> keys)
        {
            var httpSession = api.GetSearchSession();
            if (httpSession == null)
            {
                throw new InvalidOperationException("Could not create a Search Session");
            }

            api.SaveKeys(httpSession.Session, keys);
            return httpSession;
        }

        /// <summary>
        /// Looks up the snapshots plugin by name, starts it with this view's plugin context, then
        /// opens its window.
        /// </summary>
        private void OnImportSnapshots(object sender, EventArgs e)
        {
            try
            {
                // If no plugin matches, or it is not an ISnapshotsPlugin, the as-cast gives null.
                // The next call then throws, and the catch shows that message in an error dialog.
                var snapshotsPlugin =
                    _pluginContext.getPlugin("SnapshotsPlugin") as ISnapshotsPlugin;
                snapshotsPlugin.start(_pluginContext);
                snapshotsPlugin.CreateWindow();
            }
            catch(Exception exc)
            {
                DialogUtils.ShowErrorDialog(MainWindow, exc.Message);
            }
        }

        /// <summary>
        /// Activating a row in the group summary expands the node currently selected in the left
        /// tree. It then selects the first direct child whose column 1 equals column 0 of the
        /// activated row. Deeper descendants are not searched.
        /// </summary>
        private void onGroupSummaryTreeActivated(object o, RowActivatedArgs args)
        {
            TreeIter childIter;
            if (_groupSummaryTree.Model.GetIter(out childIter, args.Path))
            {
                var groupName = (string)_groupSummaryTree.Model.GetValue(childIter, 0);
                // childIter is reused: first the summary row, then the left tree's selected node,
                // then each of its children. The group name is read out before the first reuse.
                if (_leftTree.Selection.GetSelected(out childIter))
                {
                    _leftTree.ExpandRow(_leftTree.Model.GetPath(childIter), false);
                    if (_leftTree.Model.IterChildren(out childIter, childIter))
                    {
                        do
                        {
                            if ((string)_leftTree.Model.GetValue(childIter, 1) == groupName)
                            {
                                // The selection-changed handler is detached while the cursor
                                // moves, so SetCursor does not trigger it.
                                // OnLeftTreeSelectionChanged is then called once directly, and the
                                // finally block reattaches the handler even if either call throws.
                                _leftTree.Selection.Changed -= leftTreeSelectionChangedHandler;
                                try
                                {
                                    _leftTree.SetCursor(_leftTree.Model.GetPath(childIter),
                                        _leftTree.GetColumn(0), false);
                                    OnLeftTreeSelectionChanged(_leftTree.Selection,
                                        new EventArgs());
                                }
                                finally
                                {
                                    _leftTree.Selection.Changed += leftTreeSelectionChangedHandler;
                                }
                                break;
                            }
                        } while (_leftTree.Model.IterNext(ref childIter));
                    }
                }
            }
        }

        /// <summary>
        /// Shorthand that looks up a localized string by key through ResMan.
        /// </summary>
        private static string _(string key)
        {
            return ResMan.GetString(key);
        }

        /// <summary>
        /// Drops the cached account store for a group path. It clears the store's rows, removes
        /// each of its columns from _groupSpecificTree, then deletes the dictionary entry. Nothing
        /// happens when the stored entry is null.
        /// </summary>
        private void RemoveAccountsFromStore(string groupPath)
        {
            var currentStore = (CustomFieldTreeStore) _accountStores[groupPath];
            if (currentStore != null)
            {
                currentStore.Clear();
                foreach (var col in currentStore.Columns)
                {
                    _groupSpecificTree.RemoveColumn(col);
                }
                
                _accountStores.Remove(groupPath);
            }
        }

        /// <summary>
        /// Matches by prefix, so removing "Sales" also removes "Sales\East" and "SalesArchive". A
        /// null store is skipped for clearing but its key is still removed.
        /// </summary>
        private void RemoveGroupFromStore(string groupName)
        {
            var storesToRemove = new List<string>();

            foreach (var item in _groupStores)
            {
                if (item.Key.StartsWith(groupName))
                {
                    storesToRemove.Add(item.Key);
                    if (item.Value != null)
                    {
                        item.Value.Clear();
                    }
                    
                }
            }

            // Keys are removed in a second pass because changing a dictionary while enumerating it
            // throws InvalidOperationException.
            foreach (var name in storesToRemove)
            {
                _groupStores.Remove(name);
            }
        }

        /// <summary>
        /// Clears every group store's rows, then empties the dictionary. It expects every value to
        /// be non-null, since no check is made before Clear.
        /// </summary>
        private void RemoveAllGroupsFromStore()
        {
            foreach (var store in _groupStores.Values)
            {
                store.Clear();
            }
            _groupStores.Clear();
        }

        private void RemoveAllLicencesFromStore()
        {
            // A null dictionary means there is nothing to clear, and the method returns at once.
            if (_groupLicenceStores == null) return;

            foreach (var store in _groupLicenceStores.Values)
            {
                store.Clear();
            }
            _groupLicenceStores.Clear();
        }
    }
}

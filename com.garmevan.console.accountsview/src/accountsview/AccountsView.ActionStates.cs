/*
 * Drives the accounts view's menu and toolbar state and restores its column layouts.
 * UpdateButtonVisibilities is the entry point: it calls UpdateButtonSensitivities and then shows
 * or hides action groups. Both methods read the current tree level, which tree has focus, the
 * notebook page, the selected rows and the active user's roles from AccountServerManager. Column
 * layouts are kept in AppSettings lists of TreeSetting. saveTreeColumns writes those lists from
 * the trees, the store* methods reset them to defaults, and loadGroupSpecificTreeColumns reads
 * them back to reorder columns and set their visibility.
 */
using com.garmevan.console;
using System;
using System.Linq;
using System.Reflection;
using com.garmevan.console.framework;
using com.garmevan.console.guiutil;
using CookComputing.XmlRpc;
using Gtk;
using com.garmevan.console.common;
using NLog;
using CheckButton = Gtk.CheckButton;
using Entry = Gtk.Entry;
using Label = Gtk.Label;
using Window = Gtk.Window;

namespace com.garmevan.console.accountsview {
	public partial class AccountsView : ViewPlugin {

		/// <summary>
		/// Returns the action groups held by the shared UI manager, so the host shell merges the
		/// same groups whose visibility and sensitivity the methods below change.
		/// </summary>
		public override ActionGroup[] getActionGroups() {
			return _uim.ActionGroups;
		}

		public override AccelGroup getAccelGroup() {
			return _uim.AccelGroup;
		}

		/// <summary>
		/// Sets which action groups and single actions are shown for the current level and focus.
		/// Sensitivities are refreshed first, inside the same guarded block, so a caller only needs
		/// this one method after a selection or focus change.
		/// </summary>
		protected void UpdateButtonVisibilities() {
			// _isBusy stops re-entry: the event pump below can dispatch focus or selection
			// handlers that call back into this method while it is still running.
			if (_isBusy) return;
			_isBusy = true;

			try {
				// Flush pending GTK events so the focus and the selection reflect the click that
				// triggered this update.
				Utils.ProccesPendingsEvents();
				// Sensitivities are set before visibilities. UpdateButtonSensitivities also
				// relabels actions and refreshes the backup-agents view, which this method then
				// hides or keeps.
				UpdateButtonSensitivities();

				Level currentLevel = SelectedLevel;

				// The left tree must have focus, so these group-level actions disappear when the
				// user moves into a right-hand list, unless a later condition brings them back.
				groupsLevelAlwaysOnActionGroup.Visible =
					_leftTree.IsFocus && (currentLevel == Level.Root || currentLevel == Level.AdminGroups);

				// The single-selection and multiple-selection group actions use the same rule.
				// They show when the left tree is focused on a collection or a group, or when the
				// group summary list has focus.
				groupsLevelSingleSelectionActionGroup.Visible =
					_leftTree.IsFocus && (currentLevel == Level.AdminGroups || currentLevel == Level.Groups) ||
					_groupSummaryTree.IsFocus;

				groupsLevelMultipleSelectionActionGroup.Visible =
					_leftTree.IsFocus && (currentLevel == Level.AdminGroups || currentLevel == Level.Groups) ||
					_groupSummaryTree.IsFocus;

				// Page 1 of the group-specific notebook does not count as focus on the account
				// list, so account-level actions stay hidden while that page is shown.
				bool isGroupSpecificFocused = _groupSpecificTree.IsFocus && _noteBookGroupSpecific.Page != 1;
				groupsAndAccountsLevelAlwaysOnActionGroup.Visible =
					currentLevel == Level.Root || currentLevel == Level.AdminGroups ||
					currentLevel == Level.Groups || isGroupSpecificFocused;

				accountsLevelAlwaysOnActionGroup.Visible = currentLevel == Level.Groups;
				accountsLevelSingleSelectionActionGroup.Visible = isGroupSpecificFocused;
				accountsLevelMultipleSelectionActionGroup.Visible = isGroupSpecificFocused;

				bool showStartScan = false;
				
				// Show Set Type for single selection on the Groups list
				var canSetGroupType = AccountServerManager.ActiveUserIsAdmin && !AccountServerManager.ActiveUserIsGroupAdmin;
				// Set Group Type is offered to full admins only. A user who is also a group admin
				// does not get it, even if the admin flag is set.
				groupsLevelSingleSelectionActionGroup.GetAction("SetGroupType").Visible = canSetGroupType;

				// SubMenu6 is hidden first and shown again only if a type string is found. A
				// missing selection or a failed read leaves it hidden.
				if (isGroupSpecificFocused) {
					accountsLevelSingleSelectionActionGroup.GetAction("SubMenu6").Visible = false;
					TreeIter[] selectedGroupSummaryIters = Utils.GetSelectedIters(_groupSummaryTree);
					if (selectedGroupSummaryIters != null) {
						try {
							// Reads column 18 of the first selected row in the group summary model
							// as a string. A bad cast or an out-of-range index goes to the empty
							// catch below and leaves the defaults in place.
							string type = (string)_groupSummaryTree.Model.GetValue(selectedGroupSummaryIters[0], 18);

							if (type != null) {
								accountsLevelSingleSelectionActionGroup.GetAction("SubMenu6").Visible = true;
								var serverInfo = AccountServerManager.Instance.ActiveServer;
								bool proxySsViaAs = false;
								if (serverInfo != null) {
									// With no active server, proxySsViaAs stays false, so
									// InstantDataOpen depends only on the type string.
									proxySsViaAs = serverInfo.ProxySsViaAs && !serverInfo.ProxyDisabled;
								}
								// InstantDataOpen shows when the type contains "75", unless the
								// active server proxies through ProxySsViaAs and that proxy is not
								// disabled.
								accountsLevelSingleSelectionActionGroup.GetAction("InstantDataOpen").Visible = type.Contains("75") && !proxySsViaAs;

								if (type.Contains("93"))
									showStartScan = true;

							}
						}
						catch (Exception) {

						}
					}
				}

				// StartScan defaults to hidden and shows only when the type string read above
				// contains "93". Any other focus or level hides it.
				accountsLevelMultipleSelectionActionGroup.GetAction("StartScan").Visible = showStartScan;

				// The embedded backup-agents view owns its own action groups. They are hidden on
				// every level except Agent so its menus do not mix with the accounts menus.
				if (currentLevel != Level.Agent) {
					foreach (ActionGroup actionGroup in _BackupAgentsView.getActionGroups()) {
						actionGroup.Visible = false;
					}
				}

				// Pending events are flushed again, then the toolbar is hidden and shown so it is
				// laid out again with the action visibility just set.
				Utils.ProccesPendingsEvents();
				if (m_toolbar != null) {
					m_toolbar.Visible = false;
					m_toolbar.Visible = true;
				}

			}
			finally {
				// Reset in finally so an exception cannot leave the guard set, which would block
				// every later update.
				_isBusy = false;
			}
		}

		/// <summary>
		/// Sets which actions are enabled and relabels the level-dependent menu entries. Nothing is
		/// done until the group summary tree exists. Any exception is caught at the end, which
		/// leaves the actions as far as they were updated.
		/// </summary>
		protected void UpdateButtonSensitivities() {
			if (_groupSummaryTree == null) {
				return;
			}

			try {

				TreeModel model;
				TreePath[] selRows;
				Level selLevel = SelectedLevel;
				selRows = null;
				TreeModel selModel = null;
				bool canImportAgent = false;
				bool canMigrateAgent = false;
				// selCount starts as the summary tree's selection count. The level switch below
				// can replace it with a count from another tree, or force it to 1.
				int selCount = _groupSummaryTree.Selection.CountSelectedRows();
				TreeIter itr;

				// Certificate and migration state are read only when exactly one summary row is
				// selected; otherwise both flags stay false. A group is importable when the
				// CertificateInformation in column 11 is loaded, and migratable when column 16 of
				// _currentGroupsStore is false.
				if (selCount == 1) {
					CertificateInformation grpCert = _groupSummaryTree.Model.GetValue(Utils.GetSelectedIters(_groupSummaryTree)[0], 11) as CertificateInformation;
					canImportAgent = (grpCert != null && grpCert.Loaded);
					canMigrateAgent = !(bool)_currentGroupsStore.GetValue(Utils.GetSelectedIters(_groupSummaryTree)[0], 16);
				}

				Gtk.Action removeGroupAction = groupsLevelSingleSelectionActionGroup.GetAction("RemoveGroup");
				switch (selLevel) {
					case Level.Root:
						selModel = _groupSummaryTree.Model;
						selRows = _groupSummaryTree.Selection.GetSelectedRows();
						// Export is enabled only when the summary model has at least one row.
						// GetIterFirst returns false for an empty model.
						groupsAndAccountsLevelAlwaysOnActionGroup.GetAction("Export").Sensitive = _groupSummaryTree.Model.GetIterFirst(out itr);
						removeGroupAction.Sensitive = false;
						alwaysOnActionGroup.GetAction("AccountsDummyAction").Label = "_Storage Platform";
						break;
					case Level.AdminGroups:
						selModel = _groupSummaryTree.Model;
						groupsAndAccountsLevelAlwaysOnActionGroup.GetAction("Export").Sensitive = _groupSummaryTree.Model.GetIterFirst(out itr);
						removeGroupAction.Sensitive = _leftTree.IsFocus;
						removeGroupAction.Label = "Delete Collection";
						alwaysOnActionGroup.GetAction("AccountsDummyAction").Label = "C_ollection"; 
						canMigrateAgent = false;
						// With the left tree focused on a collection, the collection itself is the
						// target. The level is treated as Root with one item, so single-selection
						// group actions enable without any list selection.
						if (_leftTree.IsFocus) {
							selLevel = Level.Root;
							selCount = 1;
						}
						else {
							selRows = _groupSummaryTree.Selection.GetSelectedRows();
							selCount = selRows.Length;
						}
						break;
					case Level.Groups:
						selModel = _groupSpecificTree.Model;
						// The group-specific model may not exist yet. The null-conditional falls
						// back to false, which disables Export instead of throwing.
						groupsAndAccountsLevelAlwaysOnActionGroup.GetAction("Export").Sensitive = _groupSpecificTree.Model?.GetIterFirst(out itr) ?? false;
						removeGroupAction.Sensitive = true;
						removeGroupAction.Label = "Delete Group";
						groupsLevelSingleSelectionActionGroup.GetAction("Properties").Sensitive = true;
						if (_leftTree.IsFocus) {
							selLevel = Level.Root;
							selCount = 1;
							alwaysOnActionGroup.GetAction("AccountsDummyAction").Label = "_Group";
						}
						else {
							selRows = _groupSpecificTree.Selection.GetSelectedRows();
							selCount = selRows.Length;
							alwaysOnActionGroup.GetAction("AccountsDummyAction").Label = "_Account";
						}
						break;
					case Level.Agent:
						alwaysOnActionGroup.GetAction("AccountsDummyAction").Label = "_Account";
						// After a reconnect, the agent settings are gathered again from
						// currAgentIter before the agent view refreshes, so it does not show data
						// from before the connection dropped.
						if (_BackupAgentsView.JustReconnected) {
							GatherCurrentAgentInfo(currAgentIter);
							_BackupAgentsView.Refresh(currAgentSettings);
						}
						_BackupAgentsView.update();
						break;
				}
				// The tooltip copies the label, which the Admin Groups and Groups cases have just
				// set to Collection or Group wording.
				removeGroupAction.Tooltip = removeGroupAction.Label;

				// Determine if the totals row was selected which we can't do anything with
				bool totalsRowSelected = false;
				// Only list levels are checked for the totals row. The scan stops at the first
				// path that no longer resolves to an iter, and at the first totals row found.
				if (selRows != null && (
					selLevel == Level.Groups ||
					selLevel == Level.AdminGroups ||
					selLevel == Level.Root)) {
					foreach (TreePath path in selRows) {
						if (!selModel.GetIter(out itr, path)) {
							break;
						}
						if (IsTotalsRow(selModel, itr)) {
							totalsRowSelected = true;
							break;
						}
					}
				}

				// Actions that work on one group need exactly one non-totals row. On Groups with
				// the left tree focused, selCount was forced to 1, so they are enabled.
				groupsLevelSingleSelectionActionGroup.GetAction("MoveGroup").Sensitive = !totalsRowSelected && selCount == 1;
				groupsLevelSingleSelectionActionGroup.GetAction("DeployGroup").Sensitive = !totalsRowSelected && (selLevel == Level.Groups || canMigrateAgent);
				groupsLevelSingleSelectionActionGroup.GetAction("Certificate").Sensitive = !totalsRowSelected && selCount == 1;
				groupsLevelSingleSelectionActionGroup.GetAction("Properties").Sensitive = !totalsRowSelected && selCount == 1;
				// Keys needs a loaded certificate and a group that can be migrated. Both flags
				// come from a single selected summary row, and Admin Groups clears the migration
				// flag, so Keys is never enabled there.
				groupsLevelSingleSelectionActionGroup.GetAction("Keys").Sensitive = !totalsRowSelected && canImportAgent && canMigrateAgent;
				groupsLevelSingleSelectionActionGroup.GetAction("RenameGroup").Sensitive = !totalsRowSelected && selCount == 1;
				// && binds tighter than ||. Example: on Groups with two account rows selected,
				// selLevel stays Groups and selCount is 2, so the group is enabled through
				// selCount > 0 even when a totals row is selected.
				groupsLevelMultipleSelectionActionGroup.Sensitive = !totalsRowSelected && (selLevel == Level.Root || selLevel == Level.AdminGroups) || selCount > 0;
				// Account actions need a group level whose level was not remapped to Root, a
				// notebook page other than 1, and no totals row. Focusing the left tree on a group
				// therefore disables them.
				bool grpSelected = (selLevel == Level.Groups && _noteBookGroupSpecific.Page != 1 && !totalsRowSelected);
				groupsAndAccountsLevelAlwaysOnActionGroup.Sensitive = (selLevel == Level.Root || selLevel == Level.AdminGroups) || grpSelected;
				accountsLevelSingleSelectionActionGroup.Sensitive = grpSelected && selCount == 1;
				accountsLevelMultipleSelectionActionGroup.Sensitive = grpSelected && selCount > 0;

				// With no account selection, startBackupEnabled stays true. That disables
				// StartBackup, StartScan and StartUpdate and enables ConvertData in the switch
				// below.
				bool startBackupEnabled = true;
				bool canConvertData = true;
				// Column 9 of each selected account row holds an int array. Null arrays count as
				// empty, and all arrays are joined into one list before GetUserAccountStockName
				// picks a stock icon name.
				var selectedIters = Utils.GetSelectedItersAndModel(_groupSpecificTree, out model);
				if (selectedIters != null && selectedIters.Length > 0) {
					var accountTypes = selectedIters.SelectMany((TreeIter treeItr) => {
						return (int[])model.GetValue(treeItr, 9) ?? new int[] { };
						
					}).ToArray();

					string type = GetUserAccountStockName(accountTypes);

					// The flag is true only when the selection maps to the DlClient or SeClient
					// stock name. The switch below uses it inverted for the start actions.
					startBackupEnabled = (type == ImageStock.DlClient.Name) || (type == ImageStock.SeClient.Name);
				}

				bool singleAccountSelected = grpSelected && selCount == 1;
				accountsLevelSingleSelectionActionGroup.GetAction("SubMenu6").Sensitive = singleAccountSelected;
				accountsLevelSingleSelectionActionGroup.GetAction("InstantDataOpen").Sensitive = singleAccountSelected;

				// Per-account rules apply only when the level is still Groups, meaning the account
				// list rather than the left tree is the selection source.
				if (selLevel == Level.Groups) {
					bool enableUserAllowed = false;
					bool enableAllowed = false;
					bool upgradeAllowed = false;
					bool disableAllowed = false;
					bool downgradeAllowed = false;

					// Determine current configs for each selected user
					if (selRows != null) {
						// Row flags build up across the selection. Example: one selected row with
						// column 2 true and one with it false enables both Disable and Enable. A
						// row with column 20 false clears enableUserAllowed and stops the scan,
						// but flags set by earlier rows are kept.
						foreach (TreePath path in selRows) {
							if (!selModel.GetIter(out itr, path)) {
								break;
							}

							// A totals row ends the scan with Disable enabled and the per-user
							// actions disabled.
							if (IsTotalsRow(selModel, itr)) {
								totalsRowSelected = true;
								enableUserAllowed = false;
								disableAllowed = true;
								break;
							}
							// Column 20 is read as a bool that must be true for the per-user
							// actions. Column 2 chooses Disable or Enable and column 3 chooses
							// Downgrade or Upgrade.
							if (!(bool)_groupSpecificTree.Model.GetValue(itr, 20)) {
								enableUserAllowed = false;
								break;
							}

							enableUserAllowed = true;
							if ((bool)_groupSpecificTree.Model.GetValue(itr, 2)) {
								disableAllowed = true;
							}
							else {
								enableAllowed = true;
							}
							if ((bool)_groupSpecificTree.Model.GetValue(itr, 3)) {
								downgradeAllowed = true;
							}
							else {
								upgradeAllowed = true;
							}
						}
					}

					foreach (Gtk.Action action in accountsLevelMultipleSelectionActionGroup.ListActions()) {
						switch (action.Name) {
							case "ChangeFS":
								// With no active server the null-conditional gives null, and null
								// == false is false, so ChangeFS is hidden. It also needs an admin
								// or storage-admin user and more than one server in the group.
								action.Visible = AccountServerManager.Instance.ActiveServer?.IsReadOnly == false && (AccountServerManager.ActiveUserIsAdmin || AccountServerManager.ActiveUserIsStorageAdmin) && DoesGroupHaveServersForMove();
								action.Sensitive = enableUserAllowed;
								break;
							case "MoveToGroup":
								// ActiveServer is dereferenced here without a null check. An
								// exception from this line goes to the outer catch, which stops
								// the loop before the remaining actions are updated.
								action.Visible = (AccountServerManager.ActiveUserIsAdmin ||
								                 AccountServerManager.ActiveUserIsGroupAdmin) &&
								                 AccountServerManager.Instance.ActiveServer.IsReadOnly == false;
								action.Sensitive = !totalsRowSelected;
								break;
							case "SetFileServerIP":
								// When SetFileServerIP is hidden, its sensitivity is left as it
								// was.
								action.Visible = showOverrideSSIP;
								if (action.Visible) {
									action.Sensitive = (selCount > 0 && !totalsRowSelected);
								}
								break;
							case "SubMenu6":
								action.Sensitive = (selCount > 0 && !totalsRowSelected);
								break;
							case "DeleteUser":
								action.Sensitive = selCount > 0 && !totalsRowSelected;
								break;
							case "EnableUser":
								action.Sensitive = enableAllowed;
								break;
							case "DisableUser":
								action.Sensitive = disableAllowed;
								break;
							case "OverrideUserPass":
								action.Sensitive = (selCount == 1);
								break;
							case "RenameAccount":
								action.Sensitive = (selCount == 1);
								break;
							case "UpgradeUser":
								action.Sensitive = upgradeAllowed;
								break;
							case "DowngradeUser":
								action.Sensitive = downgradeAllowed;
								break;
							case "SetSanityCheck":
								action.Sensitive = enableUserAllowed;
								break;
							case "InitSanityCheck":
								action.Sensitive = enableUserAllowed;
								break;
							case "DataVerification":
								action.Sensitive = enableUserAllowed;
								break;
							case "SnapshotRestore":
								action.Sensitive = enableUserAllowed && selCount == 1;
								break;
							case "BackupSnapshotImport":
								action.Sensitive = enableUserAllowed && (selCount == 1);
								break;
							case "StartBackup":
								// The start actions are enabled only when the selection is not a
								// DlClient or SeClient account. See startBackupEnabled above.
								action.Sensitive = !startBackupEnabled;
								break;
							case "StartScan":
								action.Sensitive = !startBackupEnabled;
								break;

							case "StartUpdate":
								action.Sensitive = !startBackupEnabled;
								break;
							case "ConvertData":
								// ConvertData is shown when at least one row is selected and
								// enabled only for DlClient or SeClient accounts, which is the
								// reverse of the start actions.
								action.Visible = selCount >= 1 & canConvertData;
								action.Sensitive = startBackupEnabled;
								break;
							case "RecompressData":
								action.Sensitive = enableUserAllowed;
								break;
							case "SubMenu5":
								action.Visible = AccountServerManager.ActiveUserIsAdmin && selCount == 1;
								break;
							case "SubMenu1":
							case "SubMenu2":
								action.Visible = AccountServerManager.ActiveUserIsAdmin || AccountServerManager.ActiveUserIsGroupAdmin;
								break;
							// Any action not named above is enabled unless a totals row is
							// selected.
							default:
								if ((action.Name != "SubMenu1") || (action.Name != "SubMenu2")) {
									action.Sensitive = !totalsRowSelected;
								}
								break;
						}
					}
				}
			}
			catch (Exception) {
			}

		}

		/// <summary>
		/// A move target exists only if the selected group has more than one server. Without a
		/// selected group the result is false.
		/// </summary>
		private bool DoesGroupHaveServersForMove() {
			TreeIter groupIter;
			if (getSelectedGroupIter(out groupIter)) {
				// Column 22 of the current groups store holds the group id used to look up the
				// group's servers.
				var gid = (int)_currentGroupsStore.GetValue(groupIter, 22);
				return GetServersForGroup(gid).Length > 1;
			}

			return false;
		}
		/// <summary>
		/// The side panel is built on first request and then cached in m_sidePanel. Later calls
		/// return the same widget.
		/// </summary>
		public override Container getSidePanel() {
			if (m_sidePanel == null) {
				m_sidePanel = createSidePanel();
			}

			return m_sidePanel;
		}

		/// <summary>
		/// The toolbar widget is fetched once from the UI manager at path "/Toolbar".
		/// UpdateButtonVisibilities skips its toolbar redraw while m_toolbar is still null.
		/// </summary>
		public override Toolbar getToolbar() {
			if (m_toolbar == null) {
				m_toolbar = (Toolbar)_uim.GetWidget("/Toolbar");

			}

			return m_toolbar;
		}

		/// <summary>
		/// On the first view, the root group row is selected, expanded and focused, and the buttons
		/// are updated. A pending empty-platform prompt is then handled.
		/// </summary>
		public override void onViewed() {
			base.onViewed();
			
			// _autoloaded makes the first-view setup run once, so later visits keep the user's
			// current selection.
			if (!_autoloaded) {
				_autoloaded = true;


				TreePath path = _leftTreeStore.GetPath(_groupRootIter);
				_leftTree.SetCursor(path, _leftTree.GetColumn(0), false);
				_leftTree.ExpandRow(path, false);
				_leftTree.GrabFocus();
				UpdateButtonVisibilities();
			}

			// The flag is cleared and AskedBefore is set before the dialog opens, so the question
			// is asked once whatever the answer. Only Yes starts the new-group flow.
			if (_promptForNewAccount) {
				AskedBefore = true;
				_promptForNewAccount = false;
				if (DialogUtils.ConfirmDialog(MainWindow,
					"Your Storage Platform does not have any backup groups where backup accounts can be stored, do you want to create one now?") ==
					ResponseType.Yes) {
					OnNewGroup(null, null);
				}
			}
		}

		/// <summary>
		/// The saved lists are cleared and rebuilt in the trees' current column order, so a later
		/// load restores both order and visibility. Only default columns are stored here by enum
		/// name.
		/// </summary>
		private void saveTreeColumns() {
			AppSettings.Instance.groupSpecificTree.Clear();
			foreach (GroupSpecificDefaultColumn treeCol in
				_groupSpecificTree.Columns.Where(c => c is GroupSpecificDefaultColumn).Cast<GroupSpecificDefaultColumn>()) {
				AppSettings.Instance.groupSpecificTree.Add(new TreeSetting(Enum.GetName(typeof(GroupSpecificDefaultCols), treeCol.DefaultCol),
					treeCol.Visible));
			}
			// Custom field columns are stored separately by _customFieldColumns, from the same
			// column list.
			_customFieldColumns.Save(_groupSpecificTree.Columns);

			AppSettings.Instance.groupSummaryTree.Clear();
			foreach (TreeViewColumn treeCol in _groupSummaryTree.Columns) {
				if (treeCol is GroupSummaryDefaultColumn) {
					AppSettings.Instance.groupSummaryTree.Add(new TreeSetting(
						Enum.GetName(typeof(GroupSummaryDefaultCols), ((GroupSummaryDefaultColumn)treeCol).DefaultCol),
						treeCol.Visible));
				}
			}
		}

		/// <summary>
		/// Replaces the saved group-specific layout with every enum value in enum order.
		/// </summary>
		private static void storeGroupSpecificDefaultColumns() {
			AppSettings.Instance.groupSpecificTree.Clear();
			var values = (GroupSpecificDefaultCols[])Enum.GetValues(typeof(GroupSpecificDefaultCols));
			foreach (GroupSpecificDefaultCols col in values) {
				// A column starts visible only if its enum value is below 18. Example: value 17 is
				// shown and value 18 is hidden until the user turns it on.
				AppSettings.Instance.groupSpecificTree.Add(new TreeSetting(Enum.GetName(col.GetType(), col), (int)col < 18));
			}
		}

		/// <summary>
		/// The summary layout is reset the same way, with values below 9 visible.
		/// </summary>
		private static void storeGroupSummaryDefaultColumns() {
			AppSettings.Instance.groupSummaryTree.Clear();
			var values = (GroupSummaryDefaultCols[])Enum.GetValues(typeof(GroupSummaryDefaultCols));
			foreach (GroupSummaryDefaultCols col in values) {
				AppSettings.Instance.groupSummaryTree.Add(new TreeSetting(Enum.GetName(col.GetType(), col), (int)col < 9));
			}
		}

		/// <summary>
		/// The summary notebook's visibility decides which list is reset, so only the list on
		/// screen is reset.
		/// </summary>
		private void OnRestoreDefaultColumns() {
			if (_noteBookGroupSummary.Visible) {
				OnRestoreGroupSummaryDefaultColumns();
			}
			else {
				OnRestoreGroupSpecificDefaultColumns();
			}
		}

		private void OnRestoreGroupSpecificDefaultColumns() {
			storeGroupSpecificDefaultColumns();
			loadGroupSpecificTreeColumns();

			_customFieldColumns.SaveDefaultColumns();
			_customFieldColumns.ShowColumns(_groupSpecificTree);
		}

		private void OnRestoreGroupSummaryDefaultColumns() {
			storeGroupSummaryDefaultColumns();
			loadGroupSummaryTreeColumns();
		}

		/// <summary>
		/// Applies the saved settings in list order. Each known column is moved after the column
		/// placed before it, so the placed columns end up at the front in the saved order.
		/// </summary>
		private void loadGroupSpecificTreeColumns() {
			// position holds the index of the last placed column, with -1 meaning none. Example:
			// the first known setting moves its column to the front (sibling null) and position
			// becomes 0. The second goes after Columns[0].
			int position = -1;
			foreach (TreeSetting tree in AppSettings.Instance.groupSpecificTree) {
				try {
					// Names that are no longer in the enum are skipped without advancing position,
					// so an unknown saved name leaves no gap in the order.
					if (!Enum.IsDefined(typeof(GroupSpecificDefaultCols), tree.ColName)) {
						continue;
					}

					var colEnum = (int) Enum.Parse(typeof(GroupSpecificDefaultCols), tree.ColName);
					// The sibling is looked up by index each time. This works because the first
					// position+1 columns are exactly the ones already placed.
					var sibling = position == -1 ? null : _groupSpecificTree.Columns[position];
					switch (colEnum) {
						case 0:
							_groupSpecificTree.MoveColumnAfter(_groupSpecificTreeMachineImageCol, sibling);
							_groupSpecificTreeMachineImageCol.Visible = tree.Visible;
							break;
						case 1:
							_groupSpecificTree.MoveColumnAfter(_groupSpecificTreeAccNameCol, sibling);
							_groupSpecificTreeAccNameCol.Visible = tree.Visible;
							break;
						case 2:
							_groupSpecificTree.MoveColumnAfter(_groupSpecificTreeLimitCol, sibling);
							_groupSpecificTreeLimitCol.Visible = tree.Visible;
							break;
						case 3:
							_groupSpecificTree.MoveColumnAfter(_groupSpecificTreeDataProtectedCol, sibling);
							_groupSpecificTreeDataProtectedCol.Visible = tree.Visible;
							break;
						case 4:
							_groupSpecificTree.MoveColumnAfter(_groupSpecificTreeDataProtectedAllCol, sibling);
							_groupSpecificTreeDataProtectedAllCol.Visible = tree.Visible;
							break;
						case 5:
							_groupSpecificTree.MoveColumnAfter(_groupSpecificTreeDataProtectedDupCol, sibling);
							_groupSpecificTreeDataProtectedDupCol.Visible = tree.Visible;
							break;
						case 23:
							_groupSpecificTree.MoveColumnAfter(_groupSpecificTreeSavingLocalSizeCol, sibling);
							_groupSpecificTreeSavingLocalSizeCol.Visible = tree.Visible;
							break;
						case 6:
							_groupSpecificTree.MoveColumnAfter(_groupSpecificTreeSavingLocalPercCol, sibling);
							_groupSpecificTreeSavingLocalPercCol.Visible = tree.Visible;
							break;
						case 7:
							_groupSpecificTree.MoveColumnAfter(_groupSpecificTreeOnDiskCol, sibling);
							// The on-disk columns are shown only to storage admins or when the
							// ShowOnDisk feature flag is on, whatever the saved setting says.
							_groupSpecificTreeOnDiskCol.Visible = tree.Visible &&
							                                      (AccountServerManager.ActiveUserIsStorageAdmin ||
							                                       FeatureFlags.Instance.ShowOnDisk);
							break;
						case 8:
							_groupSpecificTree.MoveColumnAfter(_groupSpecificTreeAccUsageCol, sibling);
							_groupSpecificTreeAccUsageCol.Visible = tree.Visible;
							break;
						case 9:
							_groupSpecificTree.MoveColumnAfter(_groupSpecificTreeArcCountCol, sibling);
							_groupSpecificTreeArcCountCol.Visible = tree.Visible;
							break;
						case 10:
							_groupSpecificTree.MoveColumnAfter(_groupSpecificTreeLastBackupDateCol, sibling);
							_groupSpecificTreeLastBackupDateCol.Visible = tree.Visible;
							break;
						case 11:
							_groupSpecificTree.MoveColumnAfter(_groupSpecificTreeCreateDateCol, sibling);
							_groupSpecificTreeCreateDateCol.Visible = tree.Visible;
							break;
						case 12:
							_groupSpecificTree.MoveColumnAfter(_groupSpecificTreeActiveCol, sibling);
							_groupSpecificTreeActiveCol.Visible = tree.Visible;
							break;
						case 13:
							_groupSpecificTree.MoveColumnAfter(_groupSpecificTreeOverlimitCol, sibling);
							_groupSpecificTreeOverlimitCol.Visible = tree.Visible;
							break;
						case 14:
							_groupSpecificTree.MoveColumnAfter(_groupSpecificTreeFileServerCol, sibling);
							_groupSpecificTreeFileServerCol.Visible = tree.Visible;
							break;
						case 16:
							_groupSpecificTree.MoveColumnAfter(_groupSpecificTreePluginsCol, sibling);
							_groupSpecificTreePluginsCol.Visible = tree.Visible;
							break;
						case 18:
							_groupSpecificTree.MoveColumnAfter(_groupSpecificTreeTypeCol, sibling);
							_groupSpecificTreeTypeCol.Visible = tree.Visible;
							break;
						case 19:
							_groupSpecificTree.MoveColumnAfter(_groupSpecificTreeLastIPCol, sibling);
							_groupSpecificTreeLastIPCol.Visible = tree.Visible;
							break;
						case 20:
							_groupSpecificTree.MoveColumnAfter(_groupSpecificTreeFilesProtectedCol, sibling);
							_groupSpecificTreeFilesProtectedCol.Visible = tree.Visible;
							break;
						case 21:
							_groupSpecificTree.MoveColumnAfter(_groupSpecificTreeDataSelectedCol, sibling);
							_groupSpecificTreeDataSelectedCol.Visible = tree.Visible;
							break;
						case 22:
							_groupSpecificTree.MoveColumnAfter(_groupSpecificTreeFilesSelectedCol, sibling);
							_groupSpecificTreeFilesSelectedCol.Visible = tree.Visible;
							break;
						case 24:
							_groupSpecificTree.MoveColumnAfter(_groupSpecificTreeMirrorEnabledCol, sibling);
							_groupSpecificTreeMirrorEnabledCol.Visible = tree.Visible;
							break;
						case 15:
							_groupSpecificTree.MoveColumnAfter(_groupSpecificTreeVersionCol, sibling);
							_groupSpecificTreeVersionCol.Visible = tree.Visible;
							break;
						case 25:
							_groupSpecificTree.MoveColumnAfter(_groupSpecificTreeOSCol, sibling);
							_groupSpecificTreeOSCol.Visible = tree.Visible;
							break;
						case 26:
							_groupSpecificTree.MoveColumnAfter(_groupSpecificTreeJavaCol, sibling);
							_groupSpecificTreeJavaCol.Visible = tree.Visible;
							break;
						case 27:
							_groupSpecificTree.MoveColumnAfter(_groupSpecificTreeBrandCol, sibling);
							_groupSpecificTreeBrandCol.Visible = tree.Visible;
							break;
						case 28:
							_groupSpecificTree.MoveColumnAfter(_groupSpecificTreeAccGuidCol, sibling);
							_groupSpecificTreeAccGuidCol.Visible = tree.Visible;
							break;
						case 29:
							_groupSpecificTree.MoveColumnAfter(_groupSpecificTreefsIpOverrideCol, sibling);
							_groupSpecificTreefsIpOverrideCol.Visible = tree.Visible;
							break;
						case 17:
							_groupSpecificTree.MoveColumnAfter(_groupSpecificTreeStatusMessageCol, sibling);
							_groupSpecificTreeStatusMessageCol.Visible = tree.Visible;
							break;
						case 36:
							_groupSpecificTree.MoveColumnAfter(_groupSpecificTreeMaxVersionCol, sibling);
							_groupSpecificTreeMaxVersionCol.Visible = tree.Visible;
							break;
						case 30:
							_groupSpecificTree.MoveColumnAfter(_groupSpecificTreeOnDiskFootprintCol, sibling);
							_groupSpecificTreeOnDiskFootprintCol.Visible = tree.Visible &&
							                                               (AccountServerManager.ActiveUserIsStorageAdmin ||
							                                                FeatureFlags.Instance.ShowOnDisk);
							break;
						case 31:
							_groupSpecificTree.MoveColumnAfter(_groupSpecificTreeArchiveSizeCol, sibling);
							_groupSpecificTreeArchiveSizeCol.Visible = tree.Visible;
							break;
						case 32:
							_groupSpecificTree.MoveColumnAfter(_groupSpecificTreeArchiveCountCol, sibling);
							_groupSpecificTreeArchiveCountCol.Visible = tree.Visible;
							break;
						case 33:
							_groupSpecificTree.MoveColumnAfter(_groupSpecificTreeLastArchiveDateCol, sibling);
							_groupSpecificTreeLastArchiveDateCol.Visible = tree.Visible;
							break;
						case 34:
							_groupSpecificTree.MoveColumnAfter(_groupSpecificTreeLastSearchDate, sibling);
							_groupSpecificTreeLastSearchDate.Visible = tree.Visible;
							break;
						case 35:
							_groupSpecificTree.MoveColumnAfter(_groupSpecificTreeSearchIndexedPerc, sibling);
							_groupSpecificTreeSearchIndexedPerc.Visible = tree.Visible;
							break;
						case 37:
							_groupSpecificTree.MoveColumnAfter(_groupSpecificTreeDecomissionedCol, sibling);
							_groupSpecificTreeDecomissionedCol.Visible = tree.Visible;
							break;
						case 38:
							_groupSpecificTree.MoveColumnAfter(_groupSpecificTreeLocaleCol, sibling);
							_groupSpecificTreeLocaleCol.Visible = tree.Visible;
							break;
					}

					// position advances only after a successful parse and move. A setting that
					// throws is logged and does not count as placed.
					position++;
				}
				catch (Exception e) {
					// Errors are logged per setting and the loop continues, so one bad entry does
					// not stop the rest of the columns from loading.
					ViewPlugin.Logger.ErrorException("Error AppSettings groupSpecificTree: " + e.Message, e);
				}
			}
		}
	}
}

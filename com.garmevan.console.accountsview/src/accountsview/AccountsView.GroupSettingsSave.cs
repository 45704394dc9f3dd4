namespace com.garmevan.console.accountsview {
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Linq;

	using com.garmevan.console.backupagentsview;
	using com.garmevan.console.common;
	using com.garmevan.console.guiutil;
	using com.garmevan.rpc;

	using CookComputing.XmlRpc;

	using Gdk;

	using Glade;

	using Gtk;

	using NLog;

	using Pango;

	using DataColumn = com.garmevan.console.guiutil.DataColumn;
	using MenuItem = Gtk.MenuItem;
	using Widget = Gtk.Widget;

	/// <summary>
	/// AccountsView, view plugin for groups, licences and accounts
	/// </summary>
	public partial class AccountsView : com.garmevan.console.framework.ViewPlugin {
		#region Callback handlers

		/// <summary>
		/// Update specific group details after OK has been clicked in GroupPropertiesDialog
		/// </summary>
		/// <param name="gpd">Source GroupPropertiesDialog</param>
		/// <param name="iter">the TreeIter of the tree item</param>
		/// <param name="groupPath"> with the structure of: [root1]/[subgroup1]/[subgroup2] etc</param>
		/// <param name="updateAccounts">Store if the accounts must be updated for storage activities (Mirror).</param>
		/// <param name="groupDisabled">Store if this group is disabled</param>
		private void UpdateGroupDetails(GroupPropertiesDialog gpd, TreeIter iter, string groupPath, bool updateAccounts, bool groupDisabled) {
			this._currentGroupsStore.SetValue(iter, (int)LeftTreeGroupCols.TotalLics, gpd.adminPage.entMaxTotal.ValueAsInt);
			// The account size is typed in one unit and stored as that value times 1024, rounded
			// to an int. For example, an entry of "1.5" is stored as 1536. The default-size column
			// later multiplies the stored value by 1048576 to get bytes.
			this._currentGroupsStore.SetValue(iter, (int)LeftTreeGroupCols.AccSize, System.Convert.ToInt32(double.Parse(gpd.adminPage.entAccSize.Text, System.Globalization.CultureInfo.InvariantCulture) * 1024));
			this._currentGroupsStore.SetValue(iter, (int)LeftTreeGroupCols.ArchiveMonthEnds, gpd.groupArchivePage.spinMonthEnds.ValueAsInt.ToString());
			this._currentGroupsStore.SetValue(iter, (int)LeftTreeGroupCols.GroupEnabled,!groupDisabled);
			this._currentGroupsStore.SetValue(iter, (int)LeftTreeGroupCols.Mirror,gpd.adminPage.chkMirror.Active);
			this._currentGroupsStore.SetValue(iter, (int)LeftTreeGroupCols.HSM,gpd.groupArchivePage.chkHSM.Active);
			this._currentGroupsStore.SetValue(iter, (int)LeftTreeGroupCols.AutoUpdate, gpd.groupUpdatesPage.UpdateType());
			this._currentGroupsStore.SetValue(iter, (int)LeftTreeGroupCols.GroupKey, gpd.adminPage.entCreateKey.Text);			
			this._currentGroupsStore.SetValue(iter, (int)LeftTreeGroupCols.Profiling, gpd.groupProfilingPage.chkEnable.Active);
			// Convert.ToInt32 throws on non-numeric text, so the overspill entry must already hold
			// a valid integer when this runs.
			this._currentGroupsStore.SetValue(iter, (int)LeftTreeGroupCols.OverSpill, System.Convert.ToInt32(gpd.adminPage.entOverspill.Text));
            // The use-collections flag is only written when the dialog shows the storage panel, so
            // the row keeps its old value otherwise.
            if(gpd.adminPage.ContainsStoragePanel)
            {
				this._currentGroupsStore.SetValue(iter, (int)LeftTreeGroupCols.UseCollections, gpd.adminPage.StoragePoolsControl.CustomSelection);
			}

			try {
				if (gpd.groupExpiryPage.rbRegistered.Active) {
					this._currentGroupsStore.SetValue(iter, (int)LeftTreeGroupCols.DisabledOn, DateTime.Parse(gpd.groupExpiryPage.entRegGrpDisabledOnDate.Text));
				} else {
					this._currentGroupsStore.SetValue(iter, (int)LeftTreeGroupCols.DisabledOn, DateTime.Parse(gpd.groupExpiryPage.entEvalGrpDisabledOnDate.Text));
				}
			} catch {
				// A date that cannot be parsed, including an empty entry, is stored as
				// default(DateTime), which the disabled-date column then draws as blank.
				this._currentGroupsStore.SetValue(iter, (int)LeftTreeGroupCols.DisabledOn, default(DateTime));
			}

			// The archive flag passed on is 1 when the row's Enabled column is true and 2
			// otherwise.
			var isArchiveForDisabledGroup = (bool)this._currentGroupsStore.GetValue(iter, (int)LeftTreeGroupCols.Enabled) ? 1 : 2;
			var strGroupDisabled = (String)this._currentGroupsStore.GetValue(iter, (int)LeftTreeGroupCols.Type);
			string collectionIcon = GetCollectionIcon(isArchiveForDisabledGroup, strGroupDisabled, !groupDisabled);
			// The left tree is only touched when the icon actually changes, which avoids a
			// needless row update.
			if ((String)this._currentGroupsStore.GetValue(iter, (int)LeftTreeGroupCols.GroupCollectionImage) != collectionIcon) {
				this._currentGroupsStore.SetValue(iter, (int)LeftTreeGroupCols.GroupCollectionImage, collectionIcon);
				UpdateLeftTreeStore(groupPath, (int)LeftTreeCols.PixBuf, collectionIcon);
			}

			// The left tree entry is greyed out or restored to match the enabled state that was
			// just saved.
			UpdateLeftTreeStore(groupPath, (int)LeftTreeCols.Sensitive, !groupDisabled);

			if (updateAccounts) {
				// The Hashtable indexer returns null for a group with no loaded accounts, so the
				// null check skips the loop instead of throwing.
				var accModel = (CustomFieldTreeStore)this._accountStores[groupPath];
				if (accModel != null) {
					if (accModel.GetIterFirst(out TreeIter accIter)) {
						do {
							// The totals row is not an account and must keep its own values, so
							// only real account rows get the mirror (trash can) flag.
							if (!IsTotalsRow(accModel, accIter))
								accModel.SetValue(accIter, (int)DataColumn.TrashCanEnabled, gpd.adminPage.chkMirror.Active);
						} while (accModel.IterNext(ref accIter));
					}
				}
			}
			// The totals row depends on every group row, so it is recalculated after the edit.
			CalcGroupSummaryRow(this._currentGroupsStore);
		}

		/// <summary>
		/// Setup Groupsettings - Admin page (Create new group and update existing group).
		/// </summary>
		/// <param name="gpd">GroupPropertiesDialog.</param>
		/// <param name="groupDetails">XmlRpcStruct with information.</param>
		/// <param name="nsi">AccountServerInfo.</param>
		/// <param name="preferredFS">Preferred file servers (semicolon separated) sort.</param>
		/// <param name="preferredPool">Current use collection pool id or -1.</param>
		/// <param name="currentGroupIter">Current selected groups iter.</param>
		private void SetupGroupAdminPage(GroupPropertiesDialog gpd, XmlRpcStruct groupDetails, AccountServerInfo nsi, string preferredFS, int preferredPool, TreeIter currentGroupIter) {
			// Servers from 8.15.513 on use storage pools. Older servers list plain file servers
			// and offer an "Automatic" entry first.
			var usesStoragePools = new Version(nsi.Version) >= new Version("8.15.513");

			if (!usesStoragePools) gpd.adminPage.AddItemToFSComboBox(_("Automatic"), false);

			if (usesStoragePools) {
				var hidePanel = false;
				var isCollectionPoolsSupported = nsi.IsCollectionPoolsSupported;
				// When collection pools are supported and the panel exists, the pools for this
				// group fill the pool control. Otherwise the location combo is filled from the
				// storage servers.
				if (isCollectionPoolsSupported && gpd.adminPage.ContainsStoragePanel)
				{
					var groupsApi = new REST.AsGroupsApi(nsi);
					var pools = groupsApi.GetStoragePoolsForGroup((int)groupDetails["groupId"]);
					gpd.adminPage.StoragePoolsControl.Pools = pools.Select(p => new StoragePool(p));
					bool useCollections = (bool)this._currentGroupsStore.GetValue(currentGroupIter, (int)LeftTreeGroupCols.UseCollections);
					gpd.adminPage.StoragePoolsControl.CustomSelection = useCollections;
				}
				else if (nsi.UserHasRight("service.GetStorageServers")) {
					var nss = GetNSServiceXmlRPC();
					var serversCall = nss.BeginGetStorageServers(null, null);
					// This waits on the asynchronous call with a visual indicator before the
					// result is read.
					new WaitVisually(serversCall, this.MainWindow);
					var storageServers = nss.EndGetStorageServers(serversCall);
					if (isCollectionPoolsSupported) {
						var groupsApi = new REST.AsGroupsApi(nsi);
						var pools = groupsApi.GetStoragePoolsForGroup((int)groupDetails["groupId"]);
						gpd.adminPage.AddPoolsToFSComboBox(pools.Select(p => new StoragePool(p)), storageServers);
					}
					else {
						var storageApi = new REST.AsStorageApi(nsi);
						var pools = storageApi.GetStoragePools();

						gpd.adminPage.AddPoolsToFSComboBox(pools.Select(p => new StoragePool(p)), storageServers);
					}
				}
				else {
					hidePanel = true;
				}

				// Pool selection takes priority over the file server name. An empty preferred
				// server selects the first combo entry.
				if (hidePanel) {
					gpd.adminPage.HideLocationForNewAccounts();
				}
				else if (preferredPool > -1) {
					gpd.adminPage.SetFSCombo(preferredPool, true);
				}
				else if (preferredFS == string.Empty) {
					gpd.adminPage.SetFSCombo(0, false);
				}
				else {
					gpd.adminPage.SetFSCombo(preferredFS);
				}
			}
			else {
				if (nsi.UserHasRight("service.GetFileServers")) {
					var fss = fetchFileServers();

					foreach (string ip in fss) {
						gpd.adminPage.AddItemToFSComboBox(ip, false);
					}

					if (preferredFS == string.Empty) {
						gpd.adminPage.SetFSCombo(0, false);
					}
					else {
						gpd.adminPage.SetFSCombo(preferredFS);
					}
				}
				else {
					gpd.adminPage.HideLocationForNewAccounts();
				}
			}

			// A server that sends no "sisBehaviour" value gets a disabled SIS combo rather than a
			// guessed default.
			if (((Hashtable)groupDetails).ContainsKey("sisBehaviour")) {
				gpd.adminPage.cmbSIS.Active = (int)((Hashtable)groupDetails)["sisBehaviour"];
			}
			else gpd.adminPage.cmbSIS.Sensitive = false;
		}

		/// <summary>
		/// Save access rights changes if there were any
		/// </summary>
		/// <param name="origPermissions">ArrayList with XmlRpcStruct's for existing permissions</param>
		/// <param name="userGroupsAccessVBox">VBOX that contains the tree to edit permissions</param>
		private static void SavePermissionChanges(IEnumerable<XmlRpcStruct> origPermissions, UserGroupAccessVBox userGroupsAccessVBox) {
			// Check if any changes were made and, if so, save them

			var origGroups = new ArrayList();
			var origStates = new ArrayList();
			var changedGroups = new ArrayList();
			var changedStates = new ArrayList();

			foreach (XmlRpcStruct groupStruct in origPermissions) {
				origGroups.Add(groupStruct["groupname"]);
				var permissions = (object[])groupStruct["permissions"];
				if (permissions != null) {
					foreach (XmlRpcStruct permissionStruct in permissions) {
						// Only permission types below 2 are compared. Higher types are never added
						// or deleted here.
						if ((int)permissionStruct["permType"] < 2)
							origStates.Add((string)permissionStruct["name"] + (string)permissionStruct["role"] + ((int)permissionStruct["permType"]).ToString());
					}
				}
			}

			// Build the structs
			changedGroups = new ArrayList();
			changedStates = new ArrayList();
			if (userGroupsAccessVBox.treeView.Model.GetIterFirst(out TreeIter loopIter)) {
				do {
					var objName = (string)userGroupsAccessVBox.treeView.Model.GetValue(loopIter, 0);
					var rolename = (string)userGroupsAccessVBox.treeView.Model.GetValue(loopIter, 1);
					var permtype = (int)(UserGroupAccessVBox.ObjectType)userGroupsAccessVBox.treeView.Model.GetValue(loopIter, 2);

					changedStates.Add(objName + rolename + ((int)permtype).ToString());

					// A row in the edited tree with no matching original key is sent as an
					// addition.
					if (origStates.IndexOf(objName + rolename + ((int)permtype).ToString()) == -1) {
						// new item added
						var objState = new XmlRpcStruct
						{
							{ "name", objName },
							{ "role", rolename },
							{ "permtype", permtype },
							{ "delete", false}
						};
						changedGroups.Add(objState);
					}
				} while (userGroupsAccessVBox.treeView.Model.IterNext(ref loopIter));
			}

			foreach (XmlRpcStruct origPermission in origPermissions) {
				var permissions = (object[])origPermission["permissions"];
				if (permissions != null) {
					foreach (XmlRpcStruct permissionStruct in permissions) {
						var permtype = (int)permissionStruct["permType"];
						// An original permission with no matching key in the edited tree is sent
						// as a deletion.
						if (permtype < 2 && changedStates.IndexOf((string)permissionStruct["name"] +
							(string)permissionStruct["role"] + permtype.ToString()) == -1) {
							var objState = new XmlRpcStruct
							{
								{ "name", permissionStruct["name"] },
								{ "role", permissionStruct["role"] },
								{ "permtype", (int)permissionStruct["permType"] },
								{ "delete", true}
							};

							changedGroups.Add(objState);
						}
					}
				}
			}

			// save the changes
			if (changedGroups.Count > 0) {
				modifyPermissionsForBackupGroups((string[])origGroups.ToArray(typeof(string)), (XmlRpcStruct[])changedGroups.ToArray(typeof(XmlRpcStruct)));
			}
		}

		/// <summary>
		/// Actually updates the tree
		/// </summary>
		/// <param name="group">Group path</param>
		/// <param name="col">Column</param>
		/// <param name="val">Value</param>
		void UpdateLeftTreeStore(string group, int col, object val) {
			// Only the selected row and its direct children are searched. A group deeper in the
			// tree, or any group when nothing is selected, is left unchanged.
			if (_leftTree.Selection.GetSelected(out TreeIter iter)) {
				var currGroup = (string)_leftTreeStore.GetValue(iter, (int)LeftTreeCols.GroupName);
				if (currGroup != group) {
					if (this._leftTreeStore.IterChildren(out TreeIter groupIter, iter)) {
						do {
							var cg = (string)this._leftTreeStore.GetValue(groupIter, (int)LeftTreeCols.GroupName);
							if (cg == group) {
								_leftTreeStore.SetValue(groupIter, col, val);
								break;
							}
						} while (this._leftTreeStore.IterNext(ref groupIter));
					}
				} else {
					_leftTreeStore.SetValue(iter, col, val);
				}
			}
		}

		/// <summary>
		/// save pluginchanges - add them to the server
		/// </summary>
		/// <param name="gpd">GroupPropertiesDialog</param>
		/// <param name="currentPluginStore">store with plugin info for current group</param>
		/// <param name="groupPath">the path for the group</param>
		private void SavePluginChanges(GroupPropertiesDialog gpd, TreeModel currentPluginStore, string groupPath) {
			var error = false;
			// Compare the current licences of the group with the edited ones
			if (currentPluginStore.GetIterFirst(out TreeIter iter)) {
				do {
					if (gpd.GroupLicencesStore.GetIterFirst(out TreeIter licIter)) {
						do {
							// Licences are matched by licence number. A licence present in only
							// one of the two stores causes no call.
							if ((int)currentPluginStore.GetValue(iter,(int)LicencesGroupColumns.LicNr) ==
								(int)gpd.GroupLicencesStore.GetValue(licIter,(int)LicencesGroupColumns.LicNr)) {
								try {
									// A lower used count removes the difference. For example,
									// going from 5 to 3 removes 2.
									if ((int)currentPluginStore.GetValue(iter,(int)LicencesGroupColumns.Used) >
										(int)gpd.GroupLicencesStore.GetValue(licIter,
											(int)LicencesGroupColumns.Used)) {
										removePlugins(groupPath, (int)gpd.GroupLicencesStore.GetValue(licIter,(int)LicencesGroupColumns.LicNr),(int)currentPluginStore.GetValue(iter, (int)LicencesGroupColumns.Used) - (int)gpd.GroupLicencesStore.GetValue(licIter, (int)LicencesGroupColumns.Used));
									} else {
										if ((int)currentPluginStore.GetValue(iter, (int)LicencesGroupColumns.Used) < (int)gpd.GroupLicencesStore.GetValue(licIter, (int)LicencesGroupColumns.Used)) {
											var licenceId = (int)gpd.GroupLicencesStore.GetValue(licIter, (int)LicencesGroupColumns.LicNr);
											var nrLics = (int)gpd.GroupLicencesStore.GetValue(licIter, (int)LicencesGroupColumns.Used);
											// int.MaxValue stands for unlimited, so it is set as
											// unlimited instead of adding a huge count.
											if (nrLics == int.MaxValue) 
											{
												setPluginToUnlimited(groupPath, licenceId);
											}
											else
											{
												var plugInCount = (int) currentPluginStore.GetValue(iter, (int) LicencesGroupColumns.Used);
												var addPlugins = nrLics - plugInCount;
												AccountsView.addPlugins(groupPath, licenceId, addPlugins);
											}
										}
									}
								} catch (XmlRpcFaultException e) {
									error = true;
									DialogUtils.ShowException(this.MainWindow, e, false);
								}
							}
						} while (gpd.GroupLicencesStore.IterNext(ref licIter));
					}
				} while (currentPluginStore.IterNext(ref iter));
			}

			// Remove the store, so all changes will be readed again
			this._spLicencesStore = null;

			if (this._accountStores[groupPath] != null) {
				CustomFieldTreeStore AccountsStore = (CustomFieldTreeStore)this._accountStores[groupPath];

				// After an error the edited store may not match the server, so the cached store is
				// dropped and the views are cleared.
				if (!error) {
					_groupLicenceStores[groupPath] = gpd.GroupLicencesStore;
					if (this._noteBookGroupSummary.Visible)
						this._licencesTree.Model = gpd.GroupLicencesStore;
					else
						this._licencesGroupTree.Model = gpd.GroupLicencesStore;
				} else {
					_groupLicenceStores.Remove(groupPath);
					if (this._noteBookGroupSummary.Visible)
						this._licencesTree.Model = null;
					else
						this._licencesGroupTree.Model = null;
				}
			}
		}

		/// <summary>
		/// Handle changes made to features.
		/// </summary>
		/// <param name="gpd">GroupPropertiesDialog setting.</param>
		/// <param name="currentGroupFeatures">Current in group enabled features.</param>
		/// <param name="groupPath">Path of the current group.</param>
		/// <param name="iter">Tree iter.</param>
		private void SaveFeatureChanges(GroupPropertiesDialog gpd, List<XmlRpcStruct> currentGroupFeatures, string groupPath, TreeIter iter) {
			// The result is a comma-separated list of enabled feature ids with a trailing comma,
			// for example "3,7,".
			string enabledFeaturesString = "";

			foreach (XmlRpcStruct item in currentGroupFeatures) {
				foreach(GroupFeaturesPage.FeatureLicence licence in gpd.groupFeaturesPage.FeatureLicences) {
					if (licence.Id == (int)item["constant"]) {
						var checkbox = licence.Button;
						if (checkbox == null) {
							continue;
						}
						enabledFeaturesString = (checkbox.Active) ? enabledFeaturesString + licence.Id.ToString() + "," : enabledFeaturesString;
						// A feature is switched on by adding one licence and switched off by
						// removing all of its licences (int.MaxValue). Nothing is sent when the
						// state is unchanged.
						if (checkbox.Active && !((int)item["total"] > 0)) {
                            AccountsView.addPlugins(groupPath, licence.Id, 1);
						}
						else if (!checkbox.Active && (int)item["total"] > 0) {
							AccountsView.removePlugins(groupPath, licence.Id, int.MaxValue);
						}
					}
				}
			}
			_currentGroupsStore.SetValue(iter, (int)LeftTreeGroupCols.Features, enabledFeaturesString);
		}

		/// <summary>
		/// Handler for the refresh button
		/// </summary>
		/// <param name="sender">The object sending this event</param>
		/// <param name="e">The event</param>
		void OnRefresh(object sender, EventArgs e) {
			try {
				if (this._leftTree.Selection.GetSelected(out TreeModel model, out TreeIter iter)) {
					var level = (Level)model.GetValue(iter, (int)LeftTreeCols.Level);
					var group = (string)model.GetValue(iter, (int)LeftTreeCols.GroupName);
					// Each level reloads only the data for the visible tab. The root and admin
					// levels also dispose the backup agents view so it is rebuilt.
					switch (level) {
						case Level.Root:
							if (this._noteBookGroupSummary.Page == (int)TabSelections.Summary) {
								RemoveAllGroupsFromStore();
								loadGroups(this._groupRootIter);
							}
							else {
								this._licencesTree.Model = getLicences(true, null);
							}
							if (_BackupAgentsView != null)
								this._BackupAgentsView.Dispose();
							break;

						case Level.AdminGroups:
							if (this._noteBookGroupSummary.Page == (int)TabSelections.Summary) {
								RemoveGroupFromStore(group);
								loadGroups(iter);
								// The cached server lists are cleared so they are fetched again
								// after the reload.
								this.serversForLastGroup = null;
								this.serversForGroups?.Clear();
							}
							else {
								this._licencesTree.Model = getGroupLicences(group, true);
							}
							if (_BackupAgentsView != null)
								this._BackupAgentsView.Dispose();
							break;

						case Level.Groups:
							if (this._noteBookGroupSpecific.Page == (int)TabSelections.Summary) {
								RemoveAccountsFromStore(group);
								showAccounts();
								this.serversForLastGroup = null;
								this.serversForGroups?.Clear();
							}
							else {
								this._licencesGroupTree.Model = getGroupLicences(group, true);
							}
							break;

						case Level.Agent:
							var name = (string)model.GetValue(iter, (int)DataColumn.Name);
							currAgentIter = FindAgentIterFor(this._groupSpecificTree.Model, name);
							try {
								GatherCurrentAgentInfo(currAgentIter);
								_BackupAgentsView.Refresh(currAgentSettings);
							} catch (InitCancelledException) {
								return;
							} catch (Exception ex) {
								DialogUtils.ShowException(this.MainWindow, ex, false);
								return;
							}
							break;
					}
				}
			} catch (Exception ex) {
				DialogUtils.ShowException(this.MainWindow, ex, false);
			}
		}

		/// <summary>
		/// Total data figure column in the licences treeview.
		/// </summary>
		/// <param name="treecolumn">the column we're editing.</param>
		/// <param name="cell">the cell we're editing</param>
		/// <param name="model">The resident treemodel</param>
		/// <param name="iter">the treeiter to the resident treemodel</param>
		static void OnTotalLicsDraw(TreeViewColumn treecolumn, CellRenderer cell, TreeModel model, TreeIter iter) {
			// Model columns used here: 0 is the licence number, 2 is the total, 3 is the assigned
			// count and 4 is the remaining count.
			var nrLics = (int)model.GetValue(iter, 2);
			var nrLicValue = (int)model.GetValue(iter, 0);
			var isFeatureLicence = featuresLicenceNrs.Contains(nrLicValue);

			// Feature licences are on/off switches, so they show Enabled or Disabled instead of a
			// count.
			if (isFeatureLicence) {
				((CellRendererText)cell).Text = nrLics > 0 ? "Enabled" :"Disabled";
			}
			else ((CellRendererText)cell).Text = nrLics == int.MaxValue ? _("UnlimitedLics") : nrLics.ToString();
		}
		
		/// <summary>
		/// Assigned data column in the licences treeview
		/// </summary>
		/// <param name="treecolumn">the column we're editing.</param>
		/// <param name="cell">the cell we're editing</param>
		/// <param name="model">The resident treemodel</param>
		/// <param name="iter">the treeiter to the resident treemodel</param>
		static void OnAssignedLicsDraw(TreeViewColumn treecolumn, CellRenderer cell, TreeModel model, TreeIter iter) {
			var nrLicValue = (int)model.GetValue(iter, 0);
			var isFeatureLicence = featuresLicenceNrs.Contains(nrLicValue);

			((CellRendererText)cell).Text = isFeatureLicence? "-" : ((int)model.GetValue(iter, 3)).ToString();
		}
		
		/// <summary>
		/// Data remaining column in the licences treeview
		/// </summary>
		/// <param name="treecolumn">the column we're editing.</param>
		/// <param name="cell">the cell we're editing</param>
		/// <param name="model">The resident treemodel</param>
		/// <param name="iter">the treeiter to the resident treemodel</param>
		static void OnRemainingLicsDraw(TreeViewColumn treecolumn, CellRenderer cell, TreeModel model, TreeIter iter) {
			var nrLics = (int)model.GetValue(iter, 2);
			var nrLicValue = (int)model.GetValue(iter, 0);
			var isFeatureLicence = featuresLicenceNrs.Contains(nrLicValue);

			if (isFeatureLicence) {
				((CellRendererText)cell).Text = "-";
			}
			else ((CellRendererText)cell).Text = nrLics == int.MaxValue ? _("UnlimitedLics") : ((int)model.GetValue(iter, 4)).ToString();
		}

		/// <summary>
		/// draw a pixbuf into the group summary tree widget, mirrored with a totals row version.
		/// </summary>
		/// <param name="sender">The sender</param>
		/// <param name="cell">The cell</param>
		/// <param name="model">The treemodel</param>
		/// <param name="iter">The treeiter of the model</param>
		static void OnGroupSummaryTreePixbufDraw(TreeViewColumn sender, CellRenderer cell, TreeModel model, TreeIter iter) {
			if (cell != null) {
				// Paint total row with different color
				cell.CellBackground = (IsTotalsRow(model, iter)) ? "#7F7F7F" : "#FFFFFF";
			}
		}

		/// <summary>
		/// draw text into a group summary tree widget, mirrored with a totals row version.
		/// </summary>
		/// <param name="sender">The sender</param>
		/// <param name="cell">The cell</param>
		/// <param name="model">The treemodel</param>
		/// <param name="iter">The treeiter of the model</param>
		void OnGroupSummaryTreeCellDraw(TreeViewColumn sender, CellRenderer cell, TreeModel model, TreeIter iter) {
			var lastField = this._groupSummaryTree.GetCellArea(model.GetPath(iter), sender);
			// Rows below the visible area are skipped to save drawing work.
			if (lastField.Y > this._groupSummaryTree.VisibleRect.Height) return;

			var crt = cell as CellRendererText;
			if (IsTotalsRow(model, iter)) {
				cell.CellBackground = "#7F7F7F";
				if (crt != null) {
					crt.ForegroundGdk = white;
					if (sender == this._groupSummaryTreeGroupNameCol) {
						// The count of top-level rows minus one excludes the totals row itself.
						crt.Text = string.Format("Total: {0}", model.IterNChildren() - 1);
					}
					else if (sender == this._groupSummaryTreeMaxLimitCol) {
						// The totals row is drawn without colour coding, so its white text stays
						// readable on the grey background.
						OnSummaryTreeCellMaxLimitDraw(crt, model, iter, false);
					}
					else if (sender == this._groupSummaryTreeDefAccSizeCol) {
						OnSummaryTreeCellDefAccSizeDraw(crt, model, iter, false);
					}
					else if (sender == this._groupSummaryTreeMirrorEnabledCol
										|| sender == this._groupSummaryTreeGroupEnabled
										|| sender == this._groupSummaryTreeTypeCol
										|| sender == this._groupSummaryTreeHSMEnabled
										|| sender == this._groupSummaryTreeUpdateCol
										|| sender == this._groupSummaryTreeOverSpillCol
										|| sender == this._groupSummaryTreeDisabledDateCol
										|| sender == this._groupSummaryTreeProfiling) {
						// Columns that cannot be summed are left blank in the totals row.
						crt.Text = null;
					}
				}
			}
			else {
				if (crt == null) {
				   return;
				}

				if (sender == this._groupSummaryTreeUpdateCol) {
					if (this.autoUpdateStrings == null) {
						this.autoUpdateStrings = new string[] { _("Default"), _("cYES"), _("cNO") };
					}

					var idx = (int) model.GetValue(iter, (int) LeftTreeGroupCols.AutoUpdate);
					// An auto-update index outside the known range leaves the cell text as it is.
					if (0 <= idx && idx < this.autoUpdateStrings.Length) {
						crt.Text = this.autoUpdateStrings[idx];
					}
				}
				else if (sender == this._groupSummaryTreeDisabledDateCol) {
					OnSummaryTreeCellDisabledDateDraw(crt, model, iter);
				}
				else if (sender == this._groupSummaryTreeTypeCol) {
					OnSummaryTreeCellTypeDraw(crt, model, iter);
				}
				else if (sender == this._groupSummaryTreeMaxLimitCol) {
					OnSummaryTreeCellMaxLimitDraw(crt, model, iter);
				}
				else if (sender == this._groupSummaryTreeDefAccSizeCol) {
					OnSummaryTreeCellDefAccSizeDraw(crt, model, iter);
				}
				else if (sender == this._groupSummaryTreeGroupNameCol) {
					var type = (string)model.GetValue(iter, (int)LeftTreeGroupCols.Type);
					if (type != null && ((type == "Reseller") || (type == "Company"))) {
						var text = (string)model.GetValue(iter, (int)LeftTreeGroupCols.GroupPath);
						if (text != null) {
							crt.Text = text;
						}
					}
				}

				var groupEnabled = (bool)model.GetValue(iter, (int)LeftTreeGroupCols.GroupEnabled);
				crt.ForegroundGdk = groupEnabled ? this._NormalTextColor : this._InsensitiveGroupTextColor;

				TreeModelHelpers.PaintAlternatingRows(cell, model, iter);
			}
		}

		/// <summary>
		/// draw text into a group summary tree widget, mirrored with a totals row version [def acc].
		/// </summary>
		/// <param name="c">The sender</param>
		/// <param name="m">The treemodel</param>
		/// <param name="i">The treeiter of the model</param>
		static void OnSummaryTreeCellDefAccSizeDraw(CellRendererText c, TreeModel m, TreeIter i) {
			OnSummaryTreeCellDefAccSizeDraw(c, m, i, true);
		}

		/// <summary>
		/// draw text into a group summary tree widget, mirrored with a totals row version [def acc].
		/// </summary>
		/// <param name="c">The sender</param>
		/// <param name="m">The treemodel</param>
		/// <param name="i">The treeiter of the model</param>
		/// <param name="color">Flag to draw as color text.</param>
		static void OnSummaryTreeCellDefAccSizeDraw(CellRendererText c, TreeModel m, TreeIter i, bool color) {
			// The stored size is multiplied by 1048576 in long arithmetic so large sizes do not
			// overflow an int. For example, 2048 becomes 2147483648 bytes.
			var value = (int)m.GetValue(i, (int)LeftTreeGroupCols.AccSize) * 1048576L;

			// A size of zero or less is shown as blank.
			if (value > 0) {
				c.Text = ByteFormatter.BytesToString(value);
				if (color) {
					c.Foreground = ByteFormatter.BytesToColor(value);
				}
			}
			else {
				c.Text = string.Empty;
			}
		}

		/// <summary>
		/// draw text into a group summary tree widget, mirrored with a totals row version [data limit].
		/// </summary>
		/// <param name="c">The sender</param>
		/// <param name="m">The treemodel</param>
		/// <param name="i">The treeiter of the model</param>
		static void OnSummaryTreeCellMaxLimitDraw(CellRendererText c, TreeModel m, TreeIter i) {
			OnSummaryTreeCellMaxLimitDraw(c, m, i, true);
		}

		/// <summary>
		/// draw text into a group summary tree widget, mirrored with a totals row version [data limit].
		/// </summary>
		/// <param name="c">The sender</param>
		/// <param name="m">The treemodel</param>
		/// <param name="i">The treeiter of the model</param>
		/// <param name="color">Flag to draw as color text.</param>
		static void OnSummaryTreeCellMaxLimitDraw(CellRendererText c, TreeModel m, TreeIter i, bool color) {
			var maxLimitGB = (int)m.GetValue(i, (int)LeftTreeGroupCols.TotalLics);
			if (maxLimitGB > 0) {
				// The limit is multiplied by 1073741824 in long arithmetic. For example, 3 becomes
				// 3221225472 bytes.
				var bytes = maxLimitGB * 1073741824L;
				c.Text = ByteFormatter.BytesToString(bytes);
				if (color) {
					c.Foreground = ByteFormatter.BytesToColor(bytes);
				}
			}
			else c.Text = "automatic";
		}

		/// <summary>
		/// draw text into the Group summary Type Column, mirrored with a totals row version [eval/reg].
		/// </summary>
		/// <param name="c">The sender</param>
		/// <param name="m">The treemodel</param>
		/// <param name="i">The treeiter of the model</param>
		static void OnSummaryTreeCellTypeDraw(CellRendererText c, TreeModel m, TreeIter i) {
			var type = (bool)m.GetValue(i, (int)LeftTreeGroupCols.Eval) ? "Eval" : "Reg";
			c.Text = type;
		}

		/// <summary>
		/// draw text into the Group summary Disabled Date Column, mirrored with a totals row version [disabled date].
		/// </summary>
		/// <param name="c">The sender</param>
		/// <param name="m">The treemodel</param>
		/// <param name="i">The treeiter of the model</param>
		static void OnSummaryTreeCellDisabledDateDraw(CellRendererText c, TreeModel m, TreeIter i) {
			var disabledOn = (DateTime)m.GetValue(i, (int)LeftTreeGroupCols.DisabledOn);
			// An unset date, stored as default(DateTime), is shown as blank.
			c.Text = disabledOn == default(DateTime) ? null : disabledOn.ToString("d");
		}
		#endregion
	}
}

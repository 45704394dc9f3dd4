/*
 * Implements the group and collection commands of the accounts view: deploying a Backup Client
 * installer, managing group certificates and keys, setting permissions across several groups, and
 * removing, moving and creating groups. Each handler reads the selected row from
 * _currentGroupsStore by fixed column index, calls the Storage Platform through the partial
 * class's RPC helpers, then updates the local stores and trees. Certificate handlers share a
 * per-group folder under AppData/Certificates, named from the group name or path plus the active
 * server's IP. The certificate dialog wires its upload and delete events back to handlers here, so
 * those run while the dialog is open.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Gtk;
using CookComputing.XmlRpc;
using System.Runtime.InteropServices;
using System.Text;
using com.garmevan.console.common;
using com.garmevan.console.framework;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Reflection;
using System.Globalization;
using com.garmevan.console.reportsview;
using com.garmevan.console.accountsview.Enums;
using com.garmevan.console.guiutil;
using com.garmevan.console.accountsview.Moves;
using System.Data;
using com.garmevan.ssl;
using System.Linq;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Windows;

namespace com.garmevan.console.accountsview
{
	public partial class AccountsView : ViewPlugin
	{
		/// <summary>
		/// Gathers the group GUID, server IP, group secret from column 10, brand list and licensed
		/// backup kinds, then starts an external deployment executable with them as command-line
		/// arguments. Any missing precondition stops with a warning before a process is started.
		/// </summary>
		private void OnGroupDeploy(object sender, EventArgs e)
		{
			if (getSelectedGroupIter(out var iter))
			{
				// Column 21, the group's GUID, identifies the group here; the certificate and key
				// handlers read the group's name from column 17.
				var groupGuid = (string)_currentGroupsStore.GetValue(iter, 21);
				var asi = AccountServerManager.Instance.ActiveServer;

				// A protocol version of 0 on the active server means deployment is not offered at
				// all.
				if (asi.ASProtocolVersion == 0)
				{
					DialogUtils.ShowWarningDialog(MainWindow,
						"To deploy a Backup Client installer, please upgrade your Storage Platform to V7 or higher, or use a V6 SP Console.");
					return;
				}

				if (!asi.ClientUpdatesInstalled)
				{
					DialogUtils.ShowWarningDialog(MainWindow, "Please ensure that the Backup Client updates are installed on the Storage Platform before making a deployment.");
					return;
				}

				var ip = asi.Ip;
				var secret = (string) _currentGroupsStore.GetValue(iter, 10);

				string brandlist;
				// The default brand gives a single "id;name" pair; otherwise every brand becomes
				// "key;value," and the trailing comma is trimmed, e.g. {1:"A", 2:"B"} gives
				// "1;A,2;B".
				if (asi.defaultBrand)
				{
					brandlist = ResMan.GetString("BrandId") + ";" + ResMan.GetString("BrandName");
				}
				else
				{
					brandlist = asi.Brands.Aggregate(String.Empty,
							(current, bnd) => current + (bnd.Key + ";" + bnd.Value + ",")).
						Trim(new char[] { ',' });
				}

				var backup = "";

				try
				{
					var licences = fetchGroupLicenceDetails(groupGuid);
					// Only licences with a non-zero total add a kind, so a group whose licences
					// all have total 0 ends with an empty list. Several licences of the same kind
					// each append it again.
					foreach (XmlRpcStruct licence in licences)
					{
						var cons = (int)licence["constant"];
						if ((int)licence["total"] != 0)
						{
							if (PluginDefinitions.IsDL(cons)) backup += "DL,";
							else if (PluginDefinitions.IsSE(cons)) backup += "SE,";
							else if (PluginDefinitions.IsESE(cons)) backup += "ESE,";
						}
					}

					backup = backup.Trim(new char[] { ',' });
				}
				catch (Exception ex)
				{
					DialogUtils.ShowException(MainWindow, ex, false);
					// If the licence lookup fails, the error is shown and deployment continues as
					// if all three kinds were licensed.
					backup = "DL,SE,ESE";
				}

				if (backup == string.Empty)
				{
					DialogUtils.ShowWarningDialog(MainWindow, "Please add Backup Client licences to the group before deploying a Backup Client");
					return;
				}

				Process exProc = new Process();
				try
				{
					var location = Assembly.GetEntryAssembly().Location;
					var myDir = Path.GetDirectoryName(location);
					var depDir = Path.Combine(myDir, "deploy");
					var exPath = Path.Combine(depDir, "DeploymentWizard.exe");
					// The deploy folder sits next to the entry assembly; DeploymentWizard.exe is
					// preferred and B5Deploy.exe is the fallback, which is started even if it does
					// not exist either, so Start throws and is reported below.
					if (!File.Exists(exPath))
					{
						exPath = Path.Combine(depDir, "B5Deploy.exe");
					}

					exProc.StartInfo.FileName = exPath;
					var args = $"-g=\"{groupGuid}\" -ns=\"{ip}\" -k=\"{secret}\" -b=\"{brandlist}\"  -pv={asi.ASProtocolVersion.ToString(CultureInfo.InvariantCulture)} -e={backup} -epv={asi.EseProtocolVersion}";

					if (AppSettings.Instance.backupOperator || FrameworkContext.ArgsContains("bo"))
					{
						args += " bo";
					}

					// Proxy settings are forwarded; any proxy type other than these three adds no
					// -proxy argument.
					switch (AppSettings.Instance.proxyType)
					{
						case ProxyType.None:
						{
							args += $" -proxy=Type:{ProxyType.None}";
							break;
						}
						case ProxyType.IE:
						{
							args += $" -proxy=Type:{ProxyType.IE}";
							break;
						}
						case ProxyType.Manual:
						{
							// The manual value opens a quote that is only closed by the append
							// after the optional credentials, so the whole
							// Type/Host/Port/Local/User/Pass list is one quoted argument.
							args +=
								$" -proxy=\"Type:{ProxyType.Manual};Host:{AppSettings.Instance.proxyHost};Port:{AppSettings.Instance.proxyPort};Local:{AppSettings.Instance.proxyByPassLocal}";
							if (!string.IsNullOrEmpty(AppSettings.Instance.proxyUsername))
							{
								args +=
									$";User:{AppSettings.Instance.proxyUsername};Pass:{AppSettings.Instance.proxyPassword}";
							}

							args += "\"";
							break;
						}
					}

					exProc.StartInfo.Arguments = args;

					exProc.Start();
					// Close only releases this component's handle to the process; the launched
					// wizard keeps running and is not waited for.
					exProc.Close();
				}
				catch (Exception ex)
				{
					DialogUtils.ShowException(MainWindow, ex, false);
				}
			}
		}

		/// <summary>
		/// Opens the certificate dialog for a group, taken either from custom event arguments or
		/// from the selected row. On return the group's certificate settings are redrawn.
		/// </summary>
		private void OnGroupCertificate(object sender, EventArgs e)
		{
			string groupName = null;
			string groupGuid = null;
			if (e is GetGroupCertEventArgs eventArgs)
			{
				//When Create User is pushed, we don't have a tree iterator, so the event will be custom args.
				groupName = eventArgs.GroupName;
				groupGuid = eventArgs.GroupGuid;
			}
			else
			{
				//Otherwise, when the 'Get/Manage Certificate' button is clicked
				//get the name of the selected group.
				if (getSelectedGroupIter(out var groupIter))
				{
					//Get the group name
					groupName = (string) _currentGroupsStore.GetValue(groupIter, 17);
					//Get the Group Guid
					groupGuid = (string) _currentGroupsStore.GetValue(groupIter, 21);
				}
			}

			// Reached when the event carried no custom arguments and no group is selected.
			if (groupName == null)
			{
				throw new InvalidOperationException("Could not get Group Name");
			}

			//Find out if search Licences are present.
			var backupPresent = false;
			var storeWithLics = getGroupLicences(groupName, false);

			// Scans the group's licence store column 0 and stops at the first search licence,
			// whose presence is passed to the dialog as backupPresent.
			storeWithLics.GetIterFirst(out var iter);
			do
			{
				var constant = (int)storeWithLics.GetValue(iter, 0);
				if (PluginDefinitions.IsSearch(constant))
				{
					backupPresent = true;
					break;
				}
			} while (storeWithLics.IterNext(ref iter));

			//Create and launch signing dialog.
			var certDialog = new CertManagementDialog("Group Certificate", MainWindow, groupName, groupGuid, backupPresent);
			try
			{
				// These handlers run while Run blocks, so an upload or delete updates column 11
				// before ShowGroupCert refreshes the page.
				certDialog.CertUploaded += certDialog_CertUploaded;
				certDialog.CertDelete += OnDeleteGroupCertificate;
				certDialog.Run();
			}
			finally
			{
				certDialog.Destroy();
			}

			//Refresh the settings page to show new cert information.
			ShowGroupCert();
		}

		/// <summary>
		/// After a signed certificate is uploaded, finds the group row whose name (column 17)
		/// equals the dialog's group and stores the parsed subject as that row's
		/// CertificateInformation in column 11.
		/// </summary>
		private void certDialog_CertUploaded(object sender, EventArgs e)
		{
			var dialog = sender as CertManagementDialog;
			if (dialog == null)
				return;

			//Find the iter in the groupstore that matches.
			TreeIter groupiter = TreeIter.Zero;
			_currentGroupsStore.GetIterFirst(out groupiter);
			do
			{
				if ((string)_currentGroupsStore.GetValue(groupiter, 17) == dialog.GroupName)
				{
					break;
				}
			} while (_currentGroupsStore.IterNext(ref groupiter));

			// The row is only updated when the search produced an iterator other than
			// TreeIter.Zero.
			if (!groupiter.Equals(TreeIter.Zero))
			{
				try
				{
					// Any failure loading or parsing the signed certificate leaves column 11
					// unchanged and shows nothing.
					var cert = new X509Certificate2(((CertManagementDialog)sender).SignedCertPath);
					var info = new CertificateInformation { CollectionName = dialog.GroupName };
					info.Parse(cert.SubjectName.Name);

					//Update cert information.
					_currentGroupsStore.SetValue(groupiter, 11, info);
				}
				catch (Exception)
				{
				}
			}
		}

		/// <summary>
		/// Deletes the group certificate on the server after confirmation, then resets column 11 of
		/// the matching row to an empty CertificateInformation.
		/// </summary>
		private void OnDeleteGroupCertificate(object sender, EventArgs e)
		{
			var dialog = sender as CertManagementDialog;
			if (dialog == null)
				return;

			if (DialogUtils.ConfirmDialog(MainWindow, $"This will delete the group certificate and all users keys. Continue?") == ResponseType.Yes)
			{
				//Find the iter in the groupstore that matches.
				TreeIter groupiter = TreeIter.Zero;
				_currentGroupsStore.GetIterFirst(out groupiter);
				do
				{
					if ((string)_currentGroupsStore.GetValue(groupiter, 17) == dialog.GroupName)
					{
						break;
					}
				} while (_currentGroupsStore.IterNext(ref groupiter));

				if (!groupiter.Equals(TreeIter.Zero))
				{
					try
					{
						//Delete certificate on SP and refresh store.
						deleteCertificate(dialog.GroupName);
						// The local row is reset only after deleteCertificate returns; if it
						// throws, the row keeps its old certificate information.
						_currentGroupsStore.SetValue(groupiter, 11, new CertificateInformation());
					}
					catch (Exception error)
					{
						DialogUtils.ShowException(MainWindow, error, false);
					}
				}
			}
		}

		/// <summary>
		/// With one group selected, or the groups list focused, this defers to the single-group
		/// properties dialog. Otherwise it merges the selected groups' permissions into one dialog
		/// and on OK sends only the differences for all groups in one call.
		/// </summary>
		private void OnGroupPermissions(object sender, EventArgs e)
		{
			var ids = groupsSelected();

			// When the Groups List is focused, always ignore multiple selection.
			if (_leftTree.IsFocus || ids.Length == 1)
			{
				DoGroupProperties(GroupDialoguePages.Permissions);
			}
			else
			{
				XmlRpcStruct[] dbPermissions; // this list holds permissions from database
				try
				{
					dbPermissions = getBackupGroupsPermissions(ids);
				}
				catch (Exception ex)
				{
					DialogUtils.ShowException(MainWindow, ex, false);
					return;
				}

				GroupsPermissionsDialog dialog = new GroupsPermissionsDialog("Permissions for multiple groups", MainWindow);
				_groupsPermissionsDialog = dialog;
				_userGroupAccessVBox = dialog.permissionsPage.userGroupAccessVBox;

				dialog.permissionsPage.userGroupAccessVBox.onAddClicked += OnPermissionsUserGroupAccessVBoxAddClicked;
				dialog.permissionsPage.userGroupAccessVBox.onEditClicked += OnPermissionsUserGroupAccessVBoxAddClicked;

				// ht counts, per key of name + role + permType, how many occurrences are found
				// across the selected groups; names keeps every key seen, duplicates included.
				Hashtable ht = new Hashtable();
				ArrayList names = new ArrayList();
				foreach (var par in dbPermissions)
				{
					if (par != null)
					{
						object[] perms = par["permissions"] as object[];
						if (perms != null)
						{
							foreach (XmlRpcStruct u in perms)
							{
								var n = (string)u["name"] + (string)u["role"] + ((int) u["permType"]).ToString();
								names.Add(n);

								if (ht.ContainsKey(n) == false)
								{
									ht.Add(n, 1);
								}
								else
								{
									ht[n] = (int) ht[n] + 1;
								}
							}
						}
					}
				}

				foreach (var xmlRpcStruct in dbPermissions)
				{
					if (xmlRpcStruct != null)
					{
						var permissions = xmlRpcStruct["permissions"] as object[];
						if (permissions != null)
						{
							foreach (XmlRpcStruct u in permissions)
							{
								var n = (string)u["name"] + (string)u["role"] + ((int) u["permType"]).ToString();
								// A role is shown only when its key occurs as many times as there
								// are selected groups; e.g. with three groups and
								// "alice"+"Backup"+"1" found in two, the row is added with an
								// empty role.
								var common_role = (int)ht[n] == ids.Length ? (string)u["role"] : string.Empty;

								var objectType = (int)u["permType"];
								// Inherited entries go to the inherited list, all others to the
								// editable user/group list; a name is passed once for each group
								// that holds it.
								if (objectType == (int) UserGroupAccessVBox.ObjectType.inherited)
									dialog.permissionsPage.inheritAccessVBox.AddOrEditObjectWithRole((string)u["name"], common_role, (UserGroupAccessVBox.ObjectType) objectType, true);
								else
									dialog.permissionsPage.userGroupAccessVBox.AddOrEditObjectWithRole((string)u["name"], common_role, (UserGroupAccessVBox.ObjectType) objectType, true);
							}
						}
					}
				}

				ResponseType result = (ResponseType) dialog.Run();
				if (result == ResponseType.Ok)
				{
					//get the settings from the dialog
					//We need to update any settings that have different permissions for different groups.
					//We only want to alter it if the UI (dialog) has been altered from this presets.
					//e.g. Backup (common role) then not alter if ok clicked.
					//change to Backup-User (when none of the roles are the same).
					//remove if none selected (where workstation present only on some)
					//Add any extra ones that are not present in some
					ArrayList newPermissions = new ArrayList();
					ArrayList trackNewPermissions = new ArrayList();
					if (dialog.permissionsPage.userGroupAccessVBox.treeView.Model.GetIterFirst(out var iter1)) //TreeIter
					{
						do
						{
							var name = (string) dialog.permissionsPage.userGroupAccessVBox.treeView.Model.GetValue(iter1, 0);
							var role = (string) dialog.permissionsPage.userGroupAccessVBox.treeView.Model.GetValue(iter1, 1);
							var perm = (int)(UserGroupAccessVBox.ObjectType) dialog.permissionsPage.userGroupAccessVBox.treeView.Model.GetValue(iter1, 2);
							// A row left with an empty role is recorded with the "multiple%x"
							// marker so its differing per-group roles are kept and not deleted
							// below.
							if (role == string.Empty)
							{
								trackNewPermissions.Add(name + "multiple%x" + perm.ToString());
							}
							else
							{
								trackNewPermissions.Add(name + role + perm.ToString());
								// A role is sent as an addition when its key was never seen or was
								// not present in every group; a role already common to all groups
								// is not resent.
								if (names.IndexOf(name + role + perm.ToString()) == -1 || (int)ht[name + role + perm.ToString()] != ids.Length)
								{
									//new role is not in common list or role present on different number of groups
									var entry = new XmlRpcStruct();
									entry["name"] = name;
									entry["role"] = role;
									entry["permtype"] = perm;
									entry["delete"] = false;
									newPermissions.Add(entry);
								}
							}
						} while (dialog.permissionsPage.userGroupAccessVBox.treeView.Model.IterNext(ref iter1));
					}

					//get list of entries we need to remove
					var removedPermissions = new ArrayList();
					// Every database permission whose exact key and whose "multiple%x" key are
					// both absent from the dialog rows is sent with delete set to true;
					// removedPermissions keeps a key queued only once even if several groups hold
					// it.
					foreach (XmlRpcStruct key in dbPermissions)
					{
						var perms = (object[])key?["permissions"];
						if (perms != null)
						{
							foreach (XmlRpcStruct u in perms)
							{
								if (trackNewPermissions.IndexOf((string)u["name"] + (string)u["role"] + ((int)u["permType"]).ToString()) == -1 &&
								    trackNewPermissions.IndexOf((string)u["name"] + "multiple%x" + ((int)u["permType"]).ToString()) == -1
								    && removedPermissions.IndexOf((string)u["name"] + (string)u["role"] + ((int)u["permType"]).ToString()) == -1) //not there, so delete it.
								{
									XmlRpcStruct entry = new XmlRpcStruct();
									entry["name"] = u["name"];
									entry["role"] = u["role"];
									entry["permtype"] = (int)u["permType"];
									entry["delete"] = true; //flag for deletion

									removedPermissions.Add((string)u["name"] + (string)u["role"] + ((int)u["permType"]).ToString()); //Check duplicates
									newPermissions.Add(entry);
								}
							}
						}
					}

					// Nothing is sent when the dialog produced no additions or deletions.
					if (newPermissions.Count > 0)
					{
						modifyPermissionsForBackupGroups(ids, (XmlRpcStruct[])newPermissions.ToArray(typeof(XmlRpcStruct)));
					}
				}

				dialog.Destroy();
				_groupsPermissionsDialog = null;
			}
		}

		/// <summary>
		/// Validates the group certificate and passphrase, fetches the group's encrypted keys,
		/// decrypts them with the group's private key and lists each key name beside its decrypted
		/// value.
		/// </summary>
		private void OnGroupKeys(object sender, EventArgs e)
		{
			if (getSelectedGroupIter(out var iter))
			{
				string certDir;
				var groupName = (string) _currentGroupsStore.GetValue(iter, 17);
				var groupGuid = (string)_currentGroupsStore.GetValue(iter, 21);

				//Check the cert for this group is valid(x509 and has a private key) and fetch the passphrase from the user
				var certInfo = (CertificateInformation)_currentGroupsStore.GetValue(iter, 11);
				// Names and GUIDs recorded from the signed certificate take precedence over the
				// row's own values when locating the certificate folder.
				var validates = ValidateGroupCert(certInfo?.CollectionName ?? groupName, certInfo?.CollectionGuid ?? groupGuid,
					iter, out certDir, out var pass);
				if (validates)
				{
					var keys = fetchKeys(groupName); //Fetch the list of keys from the SP

					List<string> addList = new List<string>(); //Keys are encrypted, we need to decrypt all the keys and then match onto the name.
					foreach (XmlRpcStruct key in keys)
					{
						addList.Add(key["Key"].ToString());
					}
					// The decrypted list is matched to the fetched keys by position, so entry i
					// belongs to keys[i]; a null result shows no dialog.
					var decrypted = OpenSSLCerts.DecryptKeys(addList, certDir + "groupcert.key", pass);
					if (decrypted != null)
					{
						ListStore keystore = new ListStore(new[] { typeof(string), typeof(string) });

						var i = 0;
						foreach (XmlRpcStruct key in keys)
						{
							keystore.AppendValues(key["Name"], decrypted[i]);
							i++;
						}

						KeyDialog kd = new KeyDialog("Available keys for " + groupName, MainWindow, keystore);
						kd.Run();
						kd.Destroy();
					}
				}
			}
		}

		/// <summary>
		/// Returns true only when groupcert.key and groupcertsigned.crt both exist, the certificate
		/// subject does not conflict with the group name, the entered passphrase opens the key and
		/// the key matches the certificate; pass holds the passphrase entered.
		/// </summary>
		private bool ValidateGroupCert(string groupName, string groupGuid, TreeIter groupIter, out string certDir, out string pass)
		{
			pass = null;
			//Check to see if this group has a keystore present in AppData
			certDir = Path.Combine(AppSettings.AppDataDir, "Certificates") + Path.DirectorySeparatorChar + groupName +
				AccountServerManager.Instance.ActiveServer.Ip + Path.DirectorySeparatorChar;
			// Without a key file the user may start a certificate request, but the method still
			// returns false in both branches.
			if (!File.Exists(certDir + "groupcert.key"))
			{
				if (DialogUtils.ConfirmDialog(MainWindow,
					"To store keys you need a Group Certificate.  Do you want to request one now?") == ResponseType.Yes)
				{
					OnGroupCertificate(this, new GetGroupCertEventArgs(groupName, groupGuid));
					return false;
				}

				return false;
			}

			if (!File.Exists(certDir + "groupcertsigned.crt"))
			{
				DialogUtils.ShowInfoDialog(MainWindow,
					"You have requested but not yet received your signed Group Certificate from Renvinex. Ensure that the received certificate is placed in " +
					certDir, false);
				return false;
			}

			//Check to see if there already have been information derived from the signed certificate.
			//If there is, then we check that this matches.
			var cert = new X509Certificate2(certDir + "groupcertsigned.crt");
			var info = new CertificateInformation();
			// A subject that cannot be parsed skips both identity checks.
			if (info.Parse(cert.SubjectName.Name))
			{
				// When the organisational unit is a GUID, a mismatch with the group's GUID is only
				// reported and validation continues.
				if (Guid.TryParse(info.OrgUnit, out var _))
				{
					if (!groupGuid.Equals(info.OrgUnit, StringComparison.OrdinalIgnoreCase))
					{
						DialogUtils.ShowInfoDialog(MainWindow, $"The signed Certificate Organization Unit '{info.OrgUnit}' does not match the GUID for this group.", false);
					}
				}
				else if (!groupName.Replace('\\', '-').Equals(info.ComponentName, StringComparison.OrdinalIgnoreCase))
				{
					DialogUtils.ShowErrorDialog(MainWindow,
						$"The signed Group Certificate Common Name '{info.ComponentName}' does not match the name for this group.");

					return false;
				}
			}

			var resp = DialogUtils.InputDialog(MainWindow, "Passphrase", "Enter passphrase", out pass, true);
			if (resp == ResponseType.Ok)
			{
				//Validate the key passphrase matches and check the cert and private key match.
				var verified = OpenSSLCerts.VerifyRSA(certDir + "groupcert.key", pass);
				if (verified)
				{
					try
					{
						var match = OpenSSLCerts.VerifyPublicKey(cert, certDir + "groupcert.key", pass);
						if (!match)
						{
							DialogUtils.ShowErrorDialog(MainWindow, "The signed Group Certificate does not match the key file.");
							return false;
						}

						return true;
					}
					catch (Exception e)
					{
						// A failure during the public key comparison is shown and falls through to
						// return false.
						DialogUtils.ShowException(MainWindow, e, false);
					}
				}
				else
				{
					DialogUtils.ShowErrorDialog(MainWindow, "The passphrase is incorrect");
				}
			}

			return false;
		}

		/// <summary>
		/// Deletes the selected group or collection after confirmation, refusing while it still
		/// contains accounts or groups.
		/// </summary>
		private void OnGroupRemove(object sender, EventArgs e)
		{
			if (getSelectedGroupIter(out var iter))
			{
				// At the admin groups level the item is a collection; any other level is worded as
				// a collection, but only Levels.Groups is worded as a group.
				var isRemovingGroup = SelectedLevel == Level.Groups;
				// && binds tighter than ||, so a collection is blocked when the summary tree has
				// any row and a group when its accounts tree has any row.
				if (SelectedLevel == Level.AdminGroups && _groupSummaryTree.Model.GetIterFirst(out TreeIter firstGroup) ||
				    SelectedLevel == Level.Groups && _groupSpecificTree.Model.GetIterFirst(out TreeIter firstAccount))
				{
					DialogUtils.ShowWarningDialog(MainWindow,
						$"This {(isRemovingGroup ? "group" : "collection")} is not empty. Please delete all {(isRemovingGroup ? "Accounts" : "Groups")} within the {(isRemovingGroup ? "Group" : "Collection")} first.");
				}
				else
				{
					var vguid = (string)_currentGroupsStore.GetValue(iter, 25);
					var vstr = (string)_currentGroupsStore.GetValue(iter, 0);
					var groupId = (string)_currentGroupsStore.GetValue(iter, 17);
					// Column 25 is preferred for the displayed name, with column 0 as fallback; &
					// is escaped because the confirmation text is treated as markup.
					string dname = vguid ?? vstr;

					ResponseType result = DialogUtils.ConfirmDialog(MainWindow,
						string.Format("Are you sure you want to delete the " + (isRemovingGroup ? "group" : "collection") + " {0} ?",
							dname.Replace("&", "&amp;")));

					if (result == ResponseType.Yes)
					{
						try
						{
							// The server delete comes first; if it throws, none of the local
							// stores are changed.
							removeGroup(groupId);
							_currentGroupsStore.Remove(ref iter);
							CalcGroupSummaryRow(_currentGroupsStore);

							//Refresh the licence store. incase paths have changed.
							if (_spLicencesStore != null)
							{
								// The licence store is dropped, not refreshed, so the next use
								// builds it again with the changed paths.
								_spLicencesStore.Clear();
								_spLicencesStore = null;
							}

							RemoveAccountsFromStore(groupId);

							//remove iter from left tree
							if (_leftTree.Selection.GetSelected(out var parentIter))
								_leftTreeStore.Remove(ref parentIter);
						}
						catch (Exception ex)
						{
							DialogUtils.ShowException(MainWindow, ex, false);
						}
					}
				}
			}
		}

		/// <summary>
		/// Delegates the move to GroupMoveActionV1, passing the licence store by reference so the
		/// action can replace it, plus callbacks to relocate certificate files and to clear
		/// licences.
		/// </summary>
		private void OnGroupMove(object sender, EventArgs e)
		{
			if (!getSelectedGroupIter(out var iter))
				return;

			var groupMoveAction = new GroupMoveActionV1(MainWindow,
				GetNSServiceXmlRPC(),
				_currentGroupsStore,
				_leftTree,
				_leftTreeStore);

			groupMoveAction.Execute(ref iter, ref _spLicencesStore,
				MoveGroupCertificates,
				() => RemoveAllLicencesFromStore());
		}

		private void MoveGroupCertificates(string groupPath, string groupName, GroupMoveTarget targetGroup)
		{
			//Get the current location of the certificate, and move it to the new location.
			var certPath = Path.Combine(AppSettings.AppDataDir, "Certificates") + Path.DirectorySeparatorChar + groupPath +
				AccountServerManager.Instance.ActiveServer.Ip + Path.DirectorySeparatorChar;
			// Groups that never had a certificate folder are left alone.
			if (!Directory.Exists(certPath))
				return;

			var newLocation = targetGroup.GroupPath;
			var newCertPath = Path.Combine(AppSettings.AppDataDir, "Certificates") + Path.DirectorySeparatorChar + newLocation + Path.DirectorySeparatorChar +
				groupName + AccountServerManager.Instance.ActiveServer.Ip + Path.DirectorySeparatorChar;
			Directory.CreateDirectory(newCertPath);

			var storedCertFiles = Directory.GetFiles(certPath);
			foreach (var file in storedCertFiles)
			{
				// Files are moved one by one and the old folder itself is left in place; File.Move
				// fails if a file of the same name already exists at the target.
				File.Move(file, newCertPath + Path.GetFileName(file));
			}
		}

		/// <summary>
		/// New groups may be added only under the root or an admin group (collection) level.
		/// </summary>
		private bool CollectionSelectedInLeftTree() => SelectedLevel == Level.Root ||
		                                               SelectedLevel == Level.AdminGroups;

		private bool UserHasAddGroupRight()
		{
			var asi = AccountServerManager.Instance.ActiveServer;
			return asi.UserHasRight("service.AddGroup");
		}

		/// <summary>
		/// Creates a group or collection under the selected left-tree node through the add wizard,
		/// then reloads groups and selects the new one in the summary tree.
		/// </summary>
		private void OnNewGroup(object sender, EventArgs e)
		{
			try
			{
				if (!CollectionSelectedInLeftTree() || !UserHasAddGroupRight())
				{
					return;
				}

				Logger.Info("OnNewGroup");

				_leftTree.Selection.GetSelected(out var model, out var iter);

				// Left-tree columns 5 to 9 hold the parent's path, id, preferred file system,
				// storage pool and default account size.
				var groupPath = (string)model.GetValue(iter, 5);
				var parentGroupId = (int) model.GetValue(iter, 6);
				var parentFileSys = model.GetValue(iter, 7) as string;
				var parentSP = Convert.ToInt32(model.GetValue(iter, 8));
				var defaultAccountSize = (int) model.GetValue(iter, 9);
				var freespace = getFreeSpace(groupPath);

				if (freespace <= 0)
				{
					DialogUtils.ShowWarningDialog(MainWindow,
						"There is not enough free space available to allocate to new collections or groups.");
					return;
				}

				// When neither a file system nor a pool is known, the parent's details are fetched
				// once and written back into left-tree columns 8 and 7 so later calls can skip the
				// fetch.
				if (string.IsNullOrEmpty(parentFileSys) && parentSP < 1)
				{
					//we need to fetch info on this collection
					var groupDetails = fetchGroupDetails(groupPath);
					if (groupDetails.ContainsKey("storagePoolId"))
					{
						parentSP = Convert.ToInt32(groupDetails["storagePoolId"]);
						UpdateLeftTreeStore(groupPath, 8, parentSP);
					}

					if (groupDetails.ContainsKey("prefFS"))
					{
						parentFileSys = groupDetails["prefFS"].ToString();
						UpdateLeftTreeStore(groupPath, 7, parentFileSys ?? "");
					}
				}

				var newGroup = string.Empty;
				var wizard = new GroupAddWizard(MainWindow, parentGroupId, "Add New Group or Collection", parentFileSys,
					parentSP, defaultAccountSize);
				try
				{
					wizard.MaxTotal = freespace;
					var result = (ResponseType) wizard.RunDialog();
					if (result == ResponseType.Ok)
					{
						// A manual limit must not be smaller than AccountSize / 1024; e.g.
						// AccountSize 2048000 gives 2000, so a MaxTotal of 1000 is refused.
						if (!wizard.IsAutomatic && wizard.MaxTotal < wizard.AccountSize / 1024)
						{
							DialogUtils.ShowErrorDialog(MainWindow,
								"The Default Account Size cannot be larger than the Storage Limit");
						}
						else
						{
							// Cached entries for the parent path are removed before the new child
							// path is built and the server is called.
							RemoveGroupFromStore(groupPath);

							// An empty path means the parent is the root, so the new group's path
							// is just its name; otherwise it is parent + "\" + name.
							if (groupPath != string.Empty)
								groupPath = groupPath + "\\" + wizard.GroupName;
							else
								groupPath = wizard.GroupName;

							var asi = AccountServerManager.Instance.ActiveServer;
							// The addgroupinfo acccepted the prefFS field from 18.9.1
							var experimentalHasPrefFs = asi.UserHasRight("service.addgroupinfo")
							                            & new Version(asi.Version) >= new Version("18.9.1");
							if (experimentalHasPrefFs == false)
							{
								// The addgroup function should deprecate any attempt to use the experimental addgroupinfo feature.
								addGroup(groupPath,
									wizard.CreateKey,
									wizard.Password,
									wizard.IsAutomatic ? 0 : wizard.MaxTotal,
									wizard.AccountSize,
									wizard.IsAdminGroup);
							}
							else
							{
								// If the user has the experimental addgroupinfo right, it must define prefFS
								addGroupInfo(groupPath,
									wizard.Password,
									wizard.CreateKey,
									wizard.IsAutomatic ? 0 : wizard.MaxTotal,
									wizard.AccountSize,
									wizard.IsAdminGroup,
									wizard.SelectedDefaultBackupServer,
									wizard.SelectedDefaultPool,
									wizard.IsPoolSelectionAutomatic ? null : wizard.SelectedPools);
							}

							newGroup = wizard.GroupName;

							//refresh with server info
							loadGroups(iter);
						}
					}
				}
				finally
				{
					wizard.Destroy();
				}

				// Only set when a group was added; the search matches column 0 against the
				// wizard's name and flags the licences page to show for it.
				if (newGroup != string.Empty)
				{
					if (_groupSummaryTree.Model.GetIterFirst(out iter))
					{
						do
						{
							//unwanted elements are hidden.
							var id = (string)_groupSummaryTree.Model.GetValue(iter, 0);
							if (id == newGroup)
							{
								//select row item
								_groupSummaryTree.Selection.SelectIter(iter);
								_groupSummaryTree.GrabFocus();

								showLicsAfterNewGroup = true;
								break;
							}
						} while (_groupSummaryTree.Model.IterNext(ref iter));
					}
				}
			}
			catch (Exception ex)
			{
				DialogUtils.ShowException(MainWindow, ex, false);
			}
		}
	}
}

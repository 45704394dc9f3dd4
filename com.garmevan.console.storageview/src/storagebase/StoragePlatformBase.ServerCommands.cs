/*
 * Handles the server-management actions of the storage console's side tree: adding a mirror or
 * slave account server, refreshing a node, renaming, changing server and mirror addresses,
 * locking, restarting and removing storage or slave servers. The handlers work on the selected row
 * of sideTree, where column 0 holds an image name, column 1 the display name and column 2 the
 * ServerInfo object. Most handlers show a GTK dialog, call the server through an XML-RPC or REST
 * proxy, and on an "OK" reply update the tree store and the lists held by
 * AccountServerManager.Instance.ActiveServer. Errors are shown with DialogUtils instead of being
 * passed to the caller.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Net;

using CookComputing.XmlRpc;

using Gtk;

using com.garmevan.REST;
using com.garmevan.REST.Structs;
using com.garmevan.rpc;
using com.garmevan.console.common;
using com.garmevan.console.framework;
using com.garmevan.console.guiutil;
using com.garmevan.console.storageview;
using StoragePool = com.garmevan.REST.Structs.StoragePool;


namespace com.garmevan.console.storagebase
{
	public partial class StoragePlatformBase : com.garmevan.console.framework.ViewPlugin
	{
		private void OnNewMirrorServer(object sender, System.EventArgs args)
		{
			// When the handler is raised from a FileServerPropertiesDialog, that dialog becomes
			// the parent. Otherwise MainWindow is the parent.
			ServerInfoDialog dlg = new ServerInfoDialog("Add MirrorServer", sender as FileServerPropertiesDialog ?? MainWindow, NodeType.MirrorServer, true, false, false, false, true, true, true, false);
			// The option starts checked. If it is still checked on OK, the credentials typed in
			// the dialog are replaced with "admin" and an empty password.
			dlg.UseSPCredentials = true;
			ResponseType ret = (ResponseType)dlg.Run();
			// The dialog's entries are read below; a destroyed entry has no text any more.
			dlg.Hide();
			if (ret == ResponseType.Ok)
			{
				try
				{
					if (dlg.UseSPCredentials)
					{
						dlg.Username = "admin";
						dlg.Password = String.Empty;
					}

					var localInfo = currentInfo as StorageServerInfo;
					// The request goes to the storage server currently shown in the view, using
					// the credentials stored for it.
					var serverProxy = GetFSXmlRpc(currentInfo.IpPort, currentInfo.UserName, currentInfo.Password);
					// int.Parse throws FormatException on a non-numeric port. The catch below
					// reports it and destroys the dialog.
					var mirror = new XmlRpcStruct
					{
						{ "host", dlg.Ip },
						{ "port", int.Parse(dlg.Port) },
						{ "key", dlg.CreateKey },
						{ "user", dlg.Username },
						{ "pass", dlg.Password }
					};

					var ret1 = serverProxy.SetMirrorServer(mirror);
					// Success is only the exact reply "OK". Any other reply text is shown to the
					// user as the reason.
					if (ret1.Equals("OK"))
					{
						// if we're enabling a mirror we can't be already replicating
						localInfo.MirroringEnabled = false; 
						// The mirror address is kept as a single "host:port" string.
						// OnOverrideMirrorIp later rewrites this field from the mirror's IpPort.
						localInfo.MirrorIp = dlg.Ip + ":" + dlg.Port;
						localInfo.MirrorName = dlg.Username;
						localInfo.MirrorPassword = dlg.Password;
						// The mirror node takes the local server's region and the user name from
						// the dialog.
						var mirrorInfo = new StorageServerInfo(NodeType.MirrorServer, null, dlg.Ip, dlg.Port);

						mirrorInfo.UserName = dlg.Username;
						mirrorInfo.RegionId = localInfo.RegionId;

						string mirrorName = dlg.DisplayName.Trim();
						if (string.IsNullOrEmpty(mirrorName))
						{
							// A blank display name falls back to the name Utils derives from the
							// server info.
							mirrorName = Utils.GetServerDisplayName(mirrorInfo);
						}

						TreeIter selectedIter;
						TreeModel model;
						// The mirror node is added as a child of the selected row. With no
						// selection the server is still configured, but no node appears in the
						// tree.
						if (sideTree.Selection.GetSelected(out model, out selectedIter))
						{
							store.AppendValues(selectedIter,
											   ImageStock.MirrorServer.Name,
											   mirrorName,
											   mirrorInfo);
						}

						if (!(sender is FileServerPropertiesDialog))
						{
							// The properties view is not reopened when the call came from a
							// properties dialog, because that dialog is already open.
							DoShowProperties(model, selectedIter);
						}
					}
					else
					{
						DialogUtils.ShowErrorDialog(MainWindow, "Unable to add MirrorServer: " + ret1);
					}
				}
				catch (System.Exception ex)
				{
					DialogUtils.ShowException(MainWindow, ex, "Unable to add MirrorServer");
					dlg.Destroy();
					return;
				}

				// A non-blank display name is saved as a friendly name keyed by "admin", ip and
				// port. This happens only when the block above did not throw.
				if (!string.IsNullOrEmpty(dlg.DisplayName.Trim()))
				{
					AppSettings.Instance.friendlyNames.Add(
							new FriendlyName("admin", dlg.Ip, dlg.Port, dlg.DisplayName.Trim()));
				}
			}
			dlg.Destroy();
		}

		private void OnNewSlaveAccountServer(object sender, System.EventArgs args)
		{
			ServerInfoDialog dlg = new ServerInfoDialog("Add Slave AccountServer", MainWindow, NodeType.AccountServerSlave, false, false, false, true, true, true, true, false);
			ResponseType ret = (ResponseType)dlg.Run();
			// The dialog's entries are read below; a destroyed entry has no text any more.
			dlg.Hide();
			if (ret == ResponseType.Ok)
			{
				// The duplicate check compares this "ip:port" text with column 1, the display
				// name, of each direct child of fsRootIter.
				string ipPort = dlg.Ip + ":" + dlg.Port;
				TreeIter iter;
				// IterChildren returns false when fsRootIter has no children, so the loop is
				// skipped.
				bool good = store.IterChildren(out iter, fsRootIter);
				if (good)
				{
					do
					{
						if (((string)store.GetValue(iter, 1)).Equals(ipPort))
						{
							DialogUtils.ShowErrorDialog(MainWindow, "Slave AccountServer already exists for that address.");
							dlg.Destroy();
							return;
						}
					} while (store.IterNext(ref iter));
				}

				try
				{
					// AddSlaveAccountServer returns a status string, where "OK" means success.
					string retVal = AddSlaveAccountServer(dlg.Ip, dlg.Port, dlg.CreateKey);
					if (!retVal.Equals("OK"))
					{
						DialogUtils.ShowErrorDialog(MainWindow, "Unable to add Slave AccountServer: " + retVal);
					}
				}
				catch (System.Exception ex)
				{
					DialogUtils.ShowException(MainWindow, ex, "Unable to add Slave AccountServer");
					dlg.Destroy();
					return;
				}

				if (!string.IsNullOrEmpty(dlg.DisplayName.Trim()))
				{
					AppSettings.Instance.friendlyNames.Add(
							new FriendlyName("admin", dlg.Ip, dlg.Port, dlg.DisplayName.Trim()));
				}
				string ip = string.Empty;
				int port = 0;
				// ParseIpPort splits the text back into ip and port. If it fails, no node is added
				// to the tree.
				if (ParseIpPort(ipPort, out ip, out port))
				{
					// Adding a slave server currently only adds to ConnectServer so we need to
					// update the console view, but can't do a full refresh as the account server
					// is still initialising (open for business) so we'll just add the node to the
					// client's store.
					AccountServerInfo ssi = new AccountServerInfo(NodeType.AccountServerSlave, null, ip, port.ToString());
					// The slave node reuses the primary account server's credentials.
					ssi.UserName = _accountServerInfo.UserName;
					ssi.Password = _accountServerInfo.Password;
					string serverName = Utils.GetServerDisplayName(ssi);
					// The node goes under the first entry of asNodes, the AccountServers node.
					store.AppendValues(asNodes.First().Value,
									ImageStock.SlaveServer.Name,
									serverName,
									ssi);
					// Adding the node to SlaveServers lets OnRemoveSlaveServer find it later by
					// UniqueName.
					AccountServerManager.Instance.ActiveServer.SlaveServers.Add(ssi);
				}
			}
			dlg.Destroy();
		}

		/// <summary>
		/// Opens the licence page of the active account server in a browser. If the URL is null or
		/// empty, an error is shown instead, and a failure while opening shows only the exception
		/// message.
		/// </summary>
		private void OnActivationInformation(object o, System.EventArgs args)
		{
			AccountServerInfo info = AccountServerManager.Instance.ActiveServer;
			string url = info.ActivationInfo.ActivationURL;

			try
			{
				if (!string.IsNullOrEmpty(url))
				{
					Utils.OpenInBrowser(url);
				}
				else
				{
					DialogUtils.ShowErrorDialog(MainWindow, "The URL to your licence information is not available at this time.");
				}
			}
			catch (Exception e)
			{
				DialogUtils.ShowErrorDialog(MainWindow, e.Message);
			}
		}

		private void OnRefresh(object sender, EventArgs e)
		{
			TreeModel model;
			TreeIter iter;
			sideTree.Selection.GetSelected(out model, out iter);
			// With nothing selected, GetSelected leaves iter equal to TreeIter.Zero and there is
			// nothing to refresh.
			if (iter.Equals(TreeIter.Zero))
			{
				return;
			}

			Gtk.TreePath path = model.GetPath(iter);
			string restoreServerDisplayName = string.Empty;

			ServerInfo info = (ServerInfo)model.GetValue(iter, 2);
			// A history node is not refreshed by itself. The root node is refreshed instead, and
			// the current server's name is kept so it can be selected again afterwards.
			if (info.Type == NodeType.BackupHistory || info.Type == NodeType.StorageHistory)
			{
				restoreServerDisplayName = currentInfo.ServerName;
				info = (ServerInfo)model.GetValue(rootIter, 2);
				path = model.GetPath(rootIter);
			}

			switch (info.Type)
			{
				case NodeType.StoragePlatform:
					// Clearing InfoFetched marks the platform's data as stale, and the cached
					// mirror list is dropped.
					info.InfoFetched = false;
					mirrorServerInfo = null;
					break;
				case NodeType.StoragePool:
					// For a pool, the cached server and mirror data is cleared, then the pool is
					// read again through the REST API.
					restoreServerDisplayName = currentInfo.ServerName;
						currentInfo.InfoFetched = false;
						mirrorServerInfo = null;
						fileServerInfo = null;
					if (mirrorServerStore != null) { mirrorServerStore.Clear(); }

					var api = new AsStorageApi(AccountServerManager.Instance.ActiveServer);
					StoragePoolInfo spi = currentInfo as StoragePoolInfo;
					if (spi != null)
					{
						try
						{
							StoragePool p = api.GetStoragePool(spi.PoolId);

							var info2 = new StoragePoolInfo(NodeType.StoragePool, p.Id, p.Name, (int)p.SpaceManagementType, p.Threshold, p.Owner, p.UpgradeStartTime);
							// Columns 1 and 2 of the selected row get the fresh name and a new
							// StoragePoolInfo built from the fetched pool.
							store.SetValue(iter, 1, p.Name);
							store.SetValue(iter, 2, info2);
						}
						catch (Exception ex)
						{
							DialogUtils.ShowException(MainWindow, ex);
							// On failure the handler returns early, so the row is not expanded and
							// Refreshed is not raised.
							return;
						}
					}
					break;
				case NodeType.StorageServer:
					info.InfoFetched = false;
					// For a storage server only the first child row is removed. Account server
					// infos keep their children.
					if (!(info is AccountServerInfo) && store.IterHasChild(iter))
					{
						TreeIter child;
						store.IterChildren(out child, iter);
						store.Remove(ref child);
					}
					break;
				default:
					// The info is read again from the selected row itself, then every child is
					// removed. IterChildren returns the first remaining child each time, until
					// none is left.
					info = (ServerInfo)model.GetValue(iter, 2);
					info.InfoFetched = false;

					if (store.IterHasChild(iter))
					{
						TreeIter child;
						while (store.IterChildren(out child, iter))
							store.Remove(ref child);
					}
					break;
			}

			ExpandTreeRow (path);

			// The server node is selected again by name only when one of the cases above stored a
			// name.
			if (restoreServerDisplayName != string.Empty)
			{
				SelectServerNode(restoreServerDisplayName);
			}
			Refreshed?.Invoke(this, new EventArgs());
		}

		private void OnRenameServer(object sender, EventArgs e)
		{
			ServerInfo selectedServer = GetSelectedServerInfo ();
			if (selectedServer == null)
			{
				return;
			}

			string dialogName;
			// Only these node types can be renamed, and each gets its own dialog title. Selecting
			// any other type does nothing.
			switch (selectedServer.Type)
			{
				case NodeType.AccountServer:
				case NodeType.AccountServerConnector:
					dialogName = "Rename AccountServer";
					break;
				case NodeType.StorageServer:
					dialogName = "Rename StorageServer";
					break;
				case NodeType.MirrorServer:
					dialogName = "Rename MirrorServer";
					break;
				case NodeType.TapeServer:
					dialogName = "Rename TapeServer";
					break;
				case NodeType.AccountServerSlave:
					dialogName = "Rename Slave AccountServer";
					break;
				default:
					return;
			}

			using (RenameServerDialog	renameDlg = new RenameServerDialog(dialogName, MainWindow, selectedServer.Type))
			{
				// Only a mirror server shows its stored user name and password in the rename
				// dialog.
				if (selectedServer.Type == NodeType.MirrorServer)
				{
					renameDlg.Username = selectedServer.UserName;
					renameDlg.Password = selectedServer.Password;
				}

				try
				{
					// When the server has no ServerName, a saved friendly name for its UniqueName
					// is shown as the starting display name.
					if (string.IsNullOrEmpty(selectedServer.ServerName) &&
						FriendlyNames.FindExistingFriendlyName(selectedServer.UniqueName) != null)
					{
						renameDlg.DisplayName = FriendlyNames.FindExistingFriendlyName(selectedServer.UniqueName);
					}
					else
					{
						renameDlg.DisplayName = selectedServer.ServerName;
					}
					renameDlg.Ip = selectedServer.Ip;
					renameDlg.Port = selectedServer.Port;
					if (renameDlg.Run().Equals((int)ResponseType.Ok))
					{
						// UpdateFriendlyName stores the new name. The framework event then asks
						// views bound to this server to redraw.
						UpdateFriendlyName (selectedServer, renameDlg.DisplayName);
						m_context.FireFrameworkEvent(
										new FrameworkEventArgs(selectedServer,
										FrameworkEventId.RefreshBoundView));
					}
				}
				finally
				{
					renameDlg.Destroy();
				}
			}
		}

		private void OnOverrideServerIp(object sender, EventArgs e)
		{
			ServerInfo selectedServer = GetSelectedServerInfo();
			// Account servers and mirror servers are excluded here; mirror addresses are changed
			// by OnOverrideMirrorIp.
			if (selectedServer == null || 
				selectedServer.Type == NodeType.AccountServer || 
				selectedServer.Type == NodeType.MirrorServer)
			{
				return;
			}

			try
			{
				using (OverrideServerIpDialog dlg = new OverrideServerIpDialog(MainWindow))
				{
					try
					{
						dlg.Ip = selectedServer.Ip;
						dlg.Port = selectedServer.Port;
						if (dlg.Run().Equals((int)ResponseType.Ok))
						{
							// The account server is asked to map the old ip:port to the new one.
							// Both ports go through int.Parse, so a non-numeric port is reported
							// by the outer catch.
							NSServiceXmlRPC accountProxy = GetNSXmlRpc(_accountServerInfo.IpPort, _accountServerInfo.Password);
							accountProxy.OverrideServerIp (
								selectedServer.Ip, int.Parse (selectedServer.Port),
								dlg.Ip,            int.Parse (dlg.Port));

							// The local address changes only after the remote call returns without
							// throwing.
							selectedServer.Ip   = dlg.Ip;
							selectedServer.Port = dlg.Port;

							m_context.FireFrameworkEvent(
											new FrameworkEventArgs(selectedServer,
											FrameworkEventId.RefreshBoundView));

							// OnRefresh reloads the selected node so the tree shows the new
							// address.
							OnRefresh(null, null);		// refresh the tree display
						}
					}
					finally
					{
						dlg.Destroy();
					}
				}
			}
			catch (System.Exception ex)
			{
				DialogUtils.ShowException(MainWindow, ex, "Error changing Server Ip on AccountServer");
			}
		}

		private void OnOverrideMirrorIp(object sender, EventArgs e)
		{
			ServerInfo selectedServer = GetSelectedServerInfo();
			if (selectedServer == null || 
				selectedServer.Type != NodeType.MirrorServer)
			{
				return;
			}

			try
			{
				// The dialog is built with NodeType.StorageServer, and its fields are prefilled
				// with the mirror's current address.
				using (ServerInfoDialog dlg = new ServerInfoDialog ("Change MirrorServer address on StorageServer", MainWindow, NodeType.StorageServer, 
																	false, false, false, false, false, false))
				{
					try
					{
						dlg.Ip = selectedServer.Ip;
						dlg.Port = selectedServer.Port;
						ResponseType response = (ResponseType)dlg.Run();
						TreeModel model;
						TreeIter iter;
						if (response.Equals(ResponseType.Ok) &&
						    sideTree.Selection.GetSelected(out model, out iter))
						{
							TreeIter parentIter;
							// The parent row of a mirror node holds the StorageServerInfo that
							// owns the mirror. Its own credentials are used to reach it.
							model.IterParent(out parentIter, iter);
							StorageServerInfo storageServer = (StorageServerInfo)model.GetValue(parentIter, 2);
							FSServiceXmlRPC proxy = GetFSXmlRpc(storageServer.IpPort, storageServer.UserName, storageServer.Password);
							proxy.OverrideMirrorIp (dlg.Ip, int.Parse (dlg.Port));
							
							selectedServer.Ip   = dlg.Ip;
							selectedServer.Port = dlg.Port;
							// The storage server's MirrorIp is kept in step with the mirror's new
							// IpPort.
							storageServer.MirrorIp = selectedServer.IpPort;
							m_context.FireFrameworkEvent(
											new FrameworkEventArgs(selectedServer,
											FrameworkEventId.RefreshBoundView));

							OnRefresh(null, null);		// refresh the tree display
						}
					}
					finally
					{
						dlg.Destroy();
					}
				}
			}
			catch (System.Exception ex)
			{
				DialogUtils.ShowException(MainWindow, ex, "Error changing MirrorServer Ip on StorageServer");
			}
		}

		private void OnLockStorageServer(object sender, EventArgs e)
		{
			StorageServerInfo selectedServer = GetSelectedServerInfo() as StorageServerInfo;
			if (selectedServer == null)
			{
				return;
			}

			try
			{
				ResponseType response;
				if (selectedServer.IsLocked)
				{
					// The confirmation text is chosen by the current state: unlocking asks with an
					// Info message, locking warns.
					response = DialogUtils.ShowDialog(MainWindow, MessageType.Info, ButtonsType.YesNo, ResMan.GetString("UnlockStorageServer"));
				}
				else
				{
					response = DialogUtils.ShowDialog(MainWindow, MessageType.Warning, ButtonsType.YesNo, ResMan.GetString("LockStorageServer"));
				}

				if ((int)response == (int)ResponseType.Yes)
				{
					// send the lock msg to the server
					var proxy = GetNSXmlRpc(AccountServerManager.Instance.ActiveServer.IpPort, AccountServerManager.Instance.ActiveServer.Password);

					// The server is identified by its Guid. The new lock state sent is the
					// opposite of the current one.
					var lockData = new XmlRpcStruct
						{
							{ "Guid", selectedServer.ServerGuid },
							{ "Locked", !selectedServer.IsLocked }
						};
					var retVal = proxy.updateStorageServer(lockData);
					// The local flag flips only when the reply is "OK". Because of that, the error
					// text below still reflects the state from before the attempt.
					if (retVal == "OK")
					{
						// update the status
						selectedServer.IsLocked = !selectedServer.IsLocked;
					}
				}
			}
			catch (System.Exception ex)
			{
				DialogUtils.ShowException(MainWindow, ex, "Error " + (selectedServer.IsLocked ? "Unlocking" : "Locking") + " the StorageServer");
			}
		}

		/// <summary>
		/// Sets the display name on the info and saves it to the friendly-name store.
		/// </summary>
		private static void UpdateFriendlyName(ServerInfo info, string name)
		{
			info.ServerName = name;
			FriendlyNames.UpdateFriendlyNames(info);

			// Only the primary account server, of type AccountServer and not a connector, also
			// renames the active server entry.
			if (info is AccountServerInfo && info.Type == NodeType.AccountServer)
			{
				AccountServerManager.Instance.ActiveServer.ServerName = name;
			}
		}

		private void OnRestartServer (object sender, EventArgs args)
		{
			ServerInfo info = GetSelectedServerInfo();
			if (info == null)
			{
				return;
			}

			string ipPort = info.IpPort;

			string name;
			if (info is AccountServerInfo)
			{
				name = "AccountServer";
			}
			else if (info is StorageServerInfo)
			{
				// A StorageServerInfo whose type is not StorageServer is named MirrorServer in the
				// prompt and messages.
				name = info.Type == NodeType.StorageServer 
					? "StorageServer" 
					: "MirrorServer";
			}
			else if (info.Type == NodeType.TapeServer)
			{
				name = "TapeServer";
			}
			else
			{
				return;
			}

			ResponseType retVal = DialogUtils.ShowDialog(MainWindow, MessageType.Question, ButtonsType.YesNo, 
				String.Format("Are you sure you wish to restart the {0} service on {1}?", name, ipPort));
			if (retVal != ResponseType.Yes)
			{
				return;
			}

			try
			{
				string resp = RestartService(info);
				if (!resp.Equals("OK"))
				{
					DialogUtils.ShowErrorDialog(MainWindow, "Unable to restart " + name + ": " + resp);
				}
			}
			catch (XmlRpcIllFormedXmlException)
			{
			}
			catch (Exception ex)
			{
				DialogUtils.ShowException(MainWindow, ex, "Unable to restart " + name);
			}
		}

		private static string RestartService(ServerInfo info)
		{
			try
			{
				NSFSCommonXmlRpc proxy;
				// Storage and mirror servers are reached by Url through the active account
				// server's proxy URL. Other servers are reached directly at IpPort.
				if (info.Type == NodeType.StorageServer ||
					info.Type == NodeType.MirrorServer)
				{
					proxy = new FSServiceXmlRPC (info.Url, info.UserName, info.Password, AccountServerManager.Instance.ActiveServer.ProxyUrl);
				}
				else
				{
					proxy = new NSFSCommonXmlRpc (info.IpPort, info.UserName, info.Password);
				}

				return proxy.Restart();
			}
			catch (WebException)
			{	// something might have gone wrong or the server rebooted before ack'ing the command,
				// so assume we got an ack.
				return "OK";
			}
		}

		private void OnRemoveFileServer(object sender, EventArgs args)
		{
			try
			{
				TreeIter selectedIter;
				TreeModel model;
				if (sideTree.Selection.GetSelected(out model, out selectedIter))
				{
					StorageServerInfo selectedServer = store.GetValue(selectedIter, 2) as StorageServerInfo;
					if (selectedServer == null)
					{
						return;
					}

					string msg = Utils.GetServerDisplayName(selectedServer);
					string deviceString = msg;
					const string modifierString = "StorageServer";
					// Leading "StorageServer" or "Storage Server" text is stripped to avoid
					// repeating the word. For example, "StorageServer Alpha" becomes
					// "StorageServer 'Alpha'", while a name of just "Storage Server" leaves
					// nothing and is shown quoted whole.
					if (msg.StartsWith(modifierString, StringComparison.OrdinalIgnoreCase))
					{
						msg = msg.Substring(modifierString.Length);
					}
					const string modifierString2 = "Storage Server";
					if (msg.StartsWith(modifierString2, StringComparison.OrdinalIgnoreCase))
					{
						msg = msg.Substring(modifierString2.Length);
					}
					msg = msg.Trim();
					string displayString = msg.Length == 0 ? "'" + deviceString + "'" : "StorageServer '" + msg + "'";
					// Text longer than 63 characters is cut to 62 characters plus "...'", giving
					// 66 characters.
					if (displayString.Length > 63) { displayString = displayString.Substring(0, 62) + "...'"; }

					ResponseType result = DialogUtils.ShowDialog(MainWindow, "Delete StorageServer", MessageType.Question,
															new string[] { "Delete", "Cancel" },
															"Do you want to delete " + displayString + "?");
					// Only a ResponseType.Ok answer goes on to delete the server.
					if (result != ResponseType.Ok)
					{
						return;
					}

					TreeIter parent;
					// When storage pools are supported, the parent row is the pool node, and
					// column 2 holds its StoragePoolInfo.
					model.IterParent(out parent, selectedIter);

					if (DoesAccountServerSupportStoragePools())
					{
						// if this is the last StorageServer in a pool check to see if there
						// are account groups configured to create new accounts in this pool
						// and if so prompt the user to update them before removing the server
						try
						{
							var pool = store.GetValue(parent, 2) as StoragePoolInfo;
							AsStorageApi api = new AsStorageApi(AccountServerManager.Instance.ActiveServer);
							IEnumerable<BackupGroup> poolGroups = api.GetStoragePoolGroups(pool.PoolId);
							var storageServerGroups = api.GetStorageServerGroups(selectedServer.ServerGuid);
							// storagePoolCounts holds the number of storage servers in each pool.
							// A count of 1 means this server is the last one in its pool.
							if (storagePoolCounts[pool.PoolId] == 1 &&
								(poolGroups.Any() || storageServerGroups.Any()))
							{
								// we only need to load all the pools if we need to change the groups stuff
								List<StoragePool> pools = api.GetStoragePools().ToList();
								// NaturalStringComparer orders the pool names for the dialog, for
								// example "Pool2" before "Pool10".
								pools.Sort(
									(x, y) =>
									{
										return NaturalStringComparer.Compare(x.Name, y.Name);
									});
								List<StoragePool> nonEmptyPools = GetNonEmptyPools(pools);
								if (nonEmptyPools.Count == 1)
								{
									// we can't delete the pool if there are no other pools to move the groups to
									DialogUtils.ShowErrorDialog(MainWindow,
																"The StorageServer cannot be deleted at this time.\r\n" +
																"There are groups configured to create new accounts in this pool.");
									return;
								}
								string msg2 = string.Format("Warning: There are groups configured to create new accounts in '{0}'.\r\n" +
															"Please select a new Storage Pool for accounts in these groups.", pool.Name);
								ChangeStoragePoolDialog cspDlg = new ChangeStoragePoolDialog(MainWindow,
																			new string[] { "OK", "Cancel" },
																			pool, nonEmptyPools, "Delete StorageServer", msg2);
								var response2 = (ResponseType)cspDlg.Run();
								// SelectedPoolId is read before Destroy, while the combo box still
								// has its choice. A value of -1 or below means no pool was picked,
								// which is handled as a cancel.
								int newPoolId = cspDlg.SelectedPoolId;
								cspDlg.Destroy();
								if (response2 == ResponseType.Ok && newPoolId > -1)
								{
									// update their config and then continue
									foreach (var info in poolGroups)
									{
										XmlRpcStruct dict = new XmlRpcStruct();
										dict.Add("storagePoolId", newPoolId);
										// A group is identified by its GroupPath, or by its Name
										// when the path is null.
										updateGroupDetails(info.GroupPath == null ? info.Name : info.GroupPath, dict);
									}
									// and for good measure update the group members using this SS too
									foreach (var info in storageServerGroups)
									{
										XmlRpcStruct dict = new XmlRpcStruct();
										dict.Add("storagePoolId", newPoolId);
										updateGroupDetails(info.GroupPath == null ? info.Name : info.GroupPath, dict);
									}
									// reload the server list
									var proxy = GetNSXmlRpc(AccountServerManager.Instance.ActiveServer.IpPort, AccountServerManager.Instance.ActiveServer.Password);
									// The server list is fetched asynchronously. WaitVisually
									// shows progress until the call completes, and the result
									// replaces the cached fileServerInfo.
									var response = proxy.BeginGetStorageServers(null, null);
									new WaitVisually(new System.IAsyncResult[] { response }, MainWindow);
									this.fileServerInfo = proxy.EndGetStorageServers(response);
								}
								else
								{
									return;
								}
							}
						}
						catch (Exception ex)
						{
							DialogUtils.ShowException(MainWindow, ex);
							return;
						}
					}
					else
					{
						// Without pool support, the cache is simply cleared.
						this.fileServerInfo = null;
					}

					string ipAddr = selectedServer.Ip;
					string port = selectedServer.Port;
					try
					{
						// The groups are moved before the server is removed. A failure here
						// therefore leaves the groups already pointing at the new pool.
						string retVal = RemoveFileServer(ipAddr, port);
						if (!retVal.Equals("OK"))
						{
							DialogUtils.ShowErrorDialog(MainWindow, "Error removing StorageServer: " + retVal);
							return;
						}
					}
					catch (Exception ex)
					{
						DialogUtils.ShowException(MainWindow, ex, "Error removing StorageServer");
						return;
					}

					if (DoesAccountServerSupportStoragePools())
					{
						// update our local poolcounts
						var pool = store.GetValue(parent, 2) as StoragePoolInfo;
						// The local count is decremented but never goes below zero.
						if (storagePoolCounts[pool.PoolId] > 0) storagePoolCounts[pool.PoolId]--;
					}

					// refresh the path
					TreePath parentPath = store.GetPath(parent);
					// Selection moves to the parent row, because the removed server's row is no
					// longer valid.
					lastValidNode = parentPath;
					SelectLastValidNode();

					m_context.FireFrameworkEvent(
									new FrameworkEventArgs(selectedServer,
									FrameworkEventId.FileServerRemoved));

					// lastly change the list for the backup tasks
					foreach (StorageServerInfo info in AccountServerManager.Instance.ActiveServer.FileServers)
					{
						if (info.UniqueName == selectedServer.UniqueName)
						{
							// The loop stops right after Remove, so the enumeration does not
							// continue over the changed collection.
							AccountServerManager.Instance.ActiveServer.FileServers.Remove(info);
							FriendlyNames.RemoveFriendlyNames(selectedServer);
							break;
						}
					}
				}
			}
			catch (Exception ex)
			{
				DialogUtils.ShowException(MainWindow, ex, "Error removing StorageServer");
			}
		}

		private void OnRemoveSlaveServer(object sender, EventArgs args)
		{
			TreeIter selectedIter;
			TreeModel model;
			if (sideTree.Selection.GetSelected(out model, out selectedIter))
			{
				AccountServerInfo selectedServer = store.GetValue(selectedIter, 2) as AccountServerInfo;
				if (selectedServer == null)
				{
					return;
				}

				ResponseType result = DialogUtils.ShowDialog(MainWindow, MessageType.Question, ButtonsType.YesNo,
																		 "Are you sure you wish to remove " + Utils.GetServerDisplayName(selectedServer) + "?");
				if (result != ResponseType.Yes)
				{
					return;
				}

				string ipAddr = selectedServer.Ip;
				string port = selectedServer.Port;
				try
				{
					string retVal = RemoveSlaveServer(ipAddr, port);
					if (!retVal.Equals("OK"))
					{
						DialogUtils.ShowErrorDialog(MainWindow, "Error removing Slave AccountServer: " + retVal);
						return;
					}
				}
				catch (Exception ex)
				{
					DialogUtils.ShowException (MainWindow, ex, "Error removing Slave AccountServer");
					return;
				}

				// The account server node is selected, and currentInfo set to it, before the
				// slave's node is removed, so the selection does not stay on the deleted row.
				SelectServerNode(AccountServerManager.Instance.ActiveServer.UniqueName);
				currentInfo = _accountServerInfo;
				RemoveServerNode (selectedServer);

				// lastly change the list of slave servers in the memory structure
				foreach (AccountServerInfo info in AccountServerManager.Instance.ActiveServer.SlaveServers)
				{
					if (info.UniqueName == selectedServer.UniqueName)
					{
						// Return right after Remove ends the enumeration of the changed list, the
						// same as the break in OnRemoveFileServer.
						AccountServerManager.Instance.ActiveServer.SlaveServers.Remove(info);
						FriendlyNames.RemoveFriendlyNames(selectedServer);
						return;
					}
				}
			}
		}

	}
}

/*
 * Handles the storage-platform side tree of the console: registering its icons, reacting to clicks
 * and row activation, and the menu actions that add, configure, delete and move storage pools and
 * storage servers, launch the InstantData agent, and monitor or check servers. Tree rows keep an
 * icon stock name in column 0, the display name in column 1 and the node's info object in column
 * 2, and every handler reads and writes the store through those columns. Pool and server changes
 * go to the account server first; the tree, the per-pool server counts in storagePoolCounts and
 * lastValidNode change only after that call succeeds. Most successful actions end by firing
 * SettingsChanged so the rest of the framework can react.
 */
#region

using System;
using System.IO;
using System.Linq.Expressions;
using System.Linq;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Collections;
using System.Threading;
using System.Diagnostics;
using Gtk;
using Gdk;
using com.garmevan.console.common;
using com.garmevan.console.framework;
using com.garmevan.console.guiutil;
using com.garmevan.rpc;
using CookComputing.XmlRpc;
using com.garmevan.REST;
using com.garmevan.REST.Structs;
using Action = Gtk.Action;
using StoragePool = com.garmevan.REST.Structs.StoragePool;
using System.Threading.Tasks;

#endregion

namespace com.garmevan.console.storagebase
{
    public partial class StoragePlatformBase : ViewPlugin
    {
        /// <summary>
        /// Loads each image file from the image directory, wraps it in an IconSet and registers it
        /// under the stock's name; AddDefault then makes those names resolvable as stock ids
        /// anywhere in the application. A missing or unreadable file throws out of
        /// File.ReadAllBytes here and stops the remaining registrations.
        /// </summary>
        private void CreateIconSets()
        {
            var imageStocks = new[] {
                ImageStock.FileServer,
                ImageStock.FileServers,
                ImageStock.AccountServers,
                ImageStock.StoragePlatform,
                ImageStock.MirrorServer,
                ImageStock.NameServer,
                ImageStock.Backup,
                ImageStock.Restore,
                ImageStock.StoragePoolAdd,
                ImageStock.ServerAdd,
                ImageStock.Configure,
                ImageStock.Refresh,
                ImageStock.MirrorStart,
                ImageStock.MirrorCancel,
                ImageStock.ServerRemove,
                ImageStock.ChangeNSPassword,
                ImageStock.RestartService,
                ImageStock.ChangeFSPassword,
                ImageStock.ServerInformation,
                ImageStock.MirrorServerAdd,
                ImageStock.SlaveServerAdd,
                ImageStock.SlaveServer,
                ImageStock.Change,
                ImageStock.ServerLock,
                ImageStock.TapeServer,
                ImageStock.OtherServer,
                ImageStock.RollupStart,
                ImageStock.CleanupStart,
                ImageStock.Rename,
                ImageStock.StoragePools,
                ImageStock.Region
            };

            string imagedir = getImageDir();

            IconFactory fact = new IconFactory();

            foreach (ImageStock stock in imageStocks)
            {
                string filename = Path.Combine(imagedir, stock.Filename);
                Pixbuf pixbuf = new Pixbuf(File.ReadAllBytes(filename));
                IconSet iconset = new IconSet(pixbuf);

                fact.Add(stock.Name, iconset);
            }

            fact.AddDefault();
        }

        private void OnTreeButtonRelease(object sender, ButtonReleaseEventArgs args)
        {
            TreePath path;
            // A release outside any row is ignored entirely, so the selection and buttons stay as
            // they were.
            if (!sideTree.GetPathAtPos((int)args.Event.X, (int)args.Event.Y, out path))
                return;

            //try to get the current highlighted node...
            try
            {
                // If nothing is highlighted, the exception is swallowed and currentInfo keeps its
                // previous value.
                currentInfo = GetSelectedServerInfo();
            }
            catch(Exception)
            {
                //no node highlighted
            }
            // Button 3 is the right mouse button: the buttons are refreshed before the context
            // menu pops up so its actions match the clicked node; other buttons expand the row
            // first and refresh afterwards.
            if (args.Event.Button == 3)
            {
                UpdateButtons();
                PopupTreeMenu(args, path);
            }
            else
            {
                ExpandTreeRow(path);
                UpdateButtons();
            }
        }

        private void SelectLastValidNode()
        {
            if (lastValidNode == null)
                return;
            // Moves the cursor to the remembered path in the first column; false means the cell is
            // not put into editing mode.
            sideTree.SetCursor(lastValidNode, sideTree.Columns[0], false);
        }

        private void OnRowActivated(object o, RowActivatedArgs args)
        {
            TreeModel model;
            TreeIter row;

            sideTree.Selection.GetSelected(out model, out row);

            // TreeIter.Zero means no row is selected, so there is nothing to show properties for.
            if (row.Equals(TreeIter.Zero))
                return;

            DoShowProperties(model, row);
        }

        private void OnUpdateLicense(object sender, EventArgs args)
        {
            try
            {
                UpdateLicenseInfo();
            }
            catch (Exception x)
            {
                DialogUtils.ShowException(MainWindow, x, "Unable to update licence information");
            }
        }

        protected virtual void OnShowPercentages(object sender, EventArgs args)
        {

            AppSettings settings = AppSettings.Instance;
            settings.displayStoragePercentages = !settings.displayStoragePercentages;
            // The label describes the next toggle, not the current state: once percentages are
            // shown it reads "Hide Saving as Percentage".
            actionGroup.GetAction("ShowPercentages").Label = settings.displayStoragePercentages ? "Hide Saving as Percentage" : "Show Saving as Percentage";
        }

        /// <summary>
        /// Runs its checks in a fixed order, stopping with a dialog at the first failure: a
        /// selected node, a Windows version newer than major 5, a 64-bit OS, .NET 4.5 or later,
        /// then a server version of at least 8.15.420. Only after all of them pass does it download
        /// the agent in the background, wait, and launch it.
        /// </summary>
        private void OnInstantDataServerNode(object sender, EventArgs e)
        {
            ServerInfo info = GetSelectedServerInfo();

            if (info == null)
            {
                DialogUtils.ShowInfoDialog(MainWindow, "Could not determine AccountServer information");
                return;
            }

            var appName = "InstantData";

            try
            {
                // On Win32NT, major version 5 or lower is refused here; other platforms skip this
                // check.
                if (Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version.Major <= 5)
                {
                    DialogUtils.ShowErrorDialog(MainWindow, appName + " is not supported on this version of Windows.");
                    return;
                }
                if (!Environment.Is64BitOperatingSystem)
                {
                    DialogUtils.ShowErrorDialog(MainWindow, appName + " is only supported on 64-bit operating systems.");
                    return;
                }
                if (InstantDataHelper.GetLatestDotNetVersion() < new Version(4, 5))
                {
                    DialogUtils.ShowErrorDialog(MainWindow, appName + " needs .Net 4.5 or later to run. Download it from the Microsoft website and try again.");
                    return;
                }

                var filterTypes = new Dictionary<string, string>
                {
                    { "Last backup", "LastBackup" },
                    { "All backups", "AllBackups" }
                };

                string[] items = new string[2];
                filterTypes.Keys.CopyTo(items, 0);

                //check for supported features based on version 
                var target = AccountServerManager.Instance.ActiveServer;
                if (target == null)
                {
                    DialogUtils.ShowInfoDialog(MainWindow, "Could not determine Server information");
                    return;
                }
                Version serverVersion;
                // Asks the live server for its version through Status; if that fails for any
                // reason, it falls back to the version stored on the tree node.
                try
                {
                    NSServiceXmlRPC conn = new NSServiceXmlRPC(info.IpPort, target.UserName, target.Password, false);
                    XmlRpcStruct res = conn.Status();
                    serverVersion = new Version(res["Version"].ToString());
                }
                catch (Exception)
                {
                    // If the stored version string is not parseable either, the Version
                    // constructor throws and the outer catch shows it.
                    serverVersion = new Version(info.Version);
                }

                // Version comparison is component-wise and a missing component counts as lower, so
                // "8.15" and "8.15.419" are both refused while "8.15.420" and "9.0" pass.
                if (serverVersion < new Version(8, 15, 420))
                {
                    DialogUtils.ShowErrorDialog(MainWindow, "This version of the Storage Platform does not support " + appName + " directly from the StorageServer.");
                    return;
                }

                // The download runs on a thread-pool task; the beta flag comes from the
                // framework's command-line arguments.
                var agentTask = Task.Factory.StartNew(() => InstantDataHelper.DownloadInstantDataAgent(info.IpPort, null, FrameworkContext.ArgsContains("beta")));
                
                new WaitVisually(agentTask, MainWindow);

                // Result is read after this check; a faulted task would rethrow from Result, so
                // the fault is handled first.
                if (agentTask.IsFaulted) //something went wrong
                {
                    // The task wraps the failure in an AggregateException; its inner exception is
                    // the download's own error.
                    DialogUtils.ShowException(MainWindow, agentTask.Exception.InnerException);
                    return;
                }

                var localPath = agentTask.Result;
                var found = File.Exists(localPath);

                if(!found)
                {
                    DialogUtils.ShowErrorDialog(MainWindow, "InstantData launcher not found.");
                    return;
                }
                try
                {
                    // The downloaded file itself is started as the process; a launch failure shows
                    // only the exception message.
                    var instantDataProc = new Process { StartInfo = { FileName = localPath } };
                    instantDataProc.Start();
                }
                catch (Exception x)
                {
                    DialogUtils.ShowDialog(MainWindow, MessageType.Error, ButtonsType.Ok, x.Message);
                }
            }
            catch (Exception x)
            {
                DialogUtils.ShowException(MainWindow, x);
            }
        }

        private void OnAddStoragePool(object sender, EventArgs args)
        {
            // Counts the pool nodes directly under rootIter to suggest a default number; with two
            // existing pools the dialog is offered 3.
            int poolno = 1;            
            if (store.IterChildren(out TreeIter iter, rootIter))
            {
                do
                {
                    ServerInfo info = store.GetValue(iter, 2) as ServerInfo;
                    if (info != null && info.Type == NodeType.StoragePool)
                        poolno++;
                }
                while (store.IterNext(ref iter));
            }
            StoragePoolDialog dialog = new StoragePoolDialog("Add Storage Pool", MainWindow, poolno);
            // Run blocks until the dialog closes; from here on, every exit path must call Destroy,
            // which the returns below do.
            var response = (Gtk.ResponseType)dialog.Run();
            // The dialog's entries are read below; a destroyed entry has no text any more.
            dialog.Hide();

            if (response == ResponseType.Ok)
            {
                // Check whether the storage pool with this name already exists
                if (store.IterChildren(out iter, rootIter))
                {
                    do
                    {
                        string name = (string)store.GetValue(iter, 1);
                        if (name.Equals(dialog.PoolName))
                        {
                            DialogUtils.ShowErrorDialog(MainWindow, "Storage Pool already exists with that name");
                            dialog.Destroy();
                            return;
                        }
                    } while (store.IterNext(ref iter));
                }

                int poolId;
                try
                {
                    AsStorageApi asApi = new AsStorageApi(AccountServerManager.Instance.ActiveServer);
                    StoragePool sp = dialog.GetStoragePool();
                    // If the selected node is a region, the pool is booked in that region;
                    // otherwise the root node's RegionId is used, which becomes null when the root
                    // holds no ServerInfo.
                    RegionInfo asInfo = currentInfo as RegionInfo;
                    if (asInfo != null)
                        sp.RegionId = asInfo.RegionId;
                    else
                    {
                        // Book the region ID on the parent node, if we didn't book the AS under its region node
                        ServerInfo asParentInfo = store.GetValue(rootIter, 2) as ServerInfo;
                        sp.RegionId = asParentInfo?.RegionId;
                    }
                    // The server assigns the pool id; the tree node and the count entry below are
                    // keyed by it.
                    poolId = asApi.AddStoragePool(sp);
                }
                catch (Exception ex)
                {
                    DialogUtils.ShowException(MainWindow, ex, "Unable to add Storage Pool");
                    dialog.Destroy();
                    return;
                }

                StoragePoolInfo newPoolInfo = new StoragePoolInfo(NodeType.StoragePool, poolId, dialog.PoolName, dialog.ThresholdType, dialog.ThresholdValue, dialog.Owner, dialog.UpgradeStartTime);
                
                // The new node goes under the currently selected row, which may differ from
                // rootIter used for the duplicate check.
                sideTree.Selection.GetSelected(out TreeModel model, out TreeIter parent);
                TreeIter newChild = store.AppendValues(parent, ImageStock.FileServers.Name, dialog.PoolName, newPoolInfo);
                // A new pool starts with zero storage servers; later additions and moves adjust
                // this count.
                storagePoolCounts.Add(poolId, 0);
                TreePath path = store.GetPath(newChild);

                if (path != null)
                    sideTree.ExpandToPath(path);

                m_context.FireFrameworkEvent(new FrameworkEventArgs(FrameworkEventId.SettingsChanged));
            }
            dialog.Destroy();
        }

        private void OnConfigureStoragePool(object sender, EventArgs args)
        {
            // The 1 passed as the pool number does not matter here, because LoadData fills the
            // dialog from the selected pool.
            StoragePoolDialog dialog = new StoragePoolDialog("Configure Storage Pool", MainWindow, 1);

            TreeModel model;
            StoragePoolInfo old = null;
            if (sideTree.Selection.GetSelected(out model, out TreeIter iter))
            {
                old = store.GetValue(iter, 2) as StoragePoolInfo;
                dialog.LoadData(old);
            }

            // Reached when nothing is selected or the selected row is not a pool.
            if (old == null) 
            {
                DialogUtils.ShowErrorDialog(MainWindow, "Could not load Storage Pool data");
                return;
            }

            var response = (Gtk.ResponseType)dialog.Run();
            // The dialog's entries are read below; a destroyed entry has no text any more.
            dialog.Hide();

            if (response == ResponseType.Ok)
            {
                // Check whether the storage pool with this name already exists
                if (store.IterChildren(out TreeIter child, rootIter))
                {
                    do
                    {
                        string name = (string)store.GetValue(child, 1);
                        StoragePoolInfo modified = store.GetValue(child, 2) as StoragePoolInfo;
                        // Check whether the found pool has the same name as the specified one and has a different pool ID
                        if (name.Equals(dialog.PoolName) && modified != null && modified.PoolId != old.PoolId)
                        {
                            DialogUtils.ShowErrorDialog(MainWindow, "Storage Pool already exists with that name");
                            dialog.Destroy();
                            return;
                        }
                    } while (store.IterNext(ref child));
                }

                try 
                {
					AsStorageApi asApi = new AsStorageApi(AccountServerManager.Instance.ActiveServer);
					// Nothing in the tree changes unless this update succeeds.
					asApi.UpdateStoragePool(dialog.GetStoragePool());
				}
				catch (Exception ex)
				{
					DialogUtils.ShowException(MainWindow, ex, "Unable to update Storage Pool");
					dialog.Destroy();
					return;
				}

                // iter is still the row selected before the dialog opened, so the same node is
                // rewritten with the new name and a fresh info object that keeps the old PoolId.
                StoragePoolInfo poolInfo = new StoragePoolInfo(NodeType.StoragePool, old.PoolId, dialog.PoolName, dialog.ThresholdType, dialog.ThresholdValue, dialog.Owner, dialog.UpgradeStartTime);
                store.SetValue(iter, 1, dialog.PoolName);
                store.SetValue(iter, 2, poolInfo);
                TreePath path = store.GetPath(iter);

                if (path != null)
                    sideTree.ExpandToPath(path);

                m_context.FireFrameworkEvent(new FrameworkEventArgs(FrameworkEventId.SettingsChanged));
            }
            dialog.Destroy();
        }

        /// <summary>
        /// Sends the group settings asynchronously while WaitVisually shows progress; the End call
        /// is where a failed call surfaces, so errors propagate to the caller.
        /// </summary>
        void updateGroupDetails(string groupName, XmlRpcStruct settings)
		{
			var asInfo = AccountServerManager.Instance.ActiveServer;
			NSGroupXmlRpc groupRpc = new NSGroupXmlRpc(asInfo.Url, asInfo.UserName, asInfo.Password);
			IAsyncResult ar = groupRpc.BeginUpdateGroupSettings(groupName, settings, string.Empty);
			new WaitVisually(ar, MainWindow);
			groupRpc.EndUpdateGroupSettings(ar);
		}

        private void OnDeleteStoragePool(object sender, EventArgs args)
        {
            TreeModel model;
            TreeIter iter;
            if (sideTree.Selection.GetSelected(out model, out iter))
            {
                StoragePoolInfo info = store.GetValue(iter, 2) as StoragePoolInfo;
                if (info == null)
                {
                    DialogUtils.ShowErrorDialog(MainWindow, "Could not load Storage Pool data");
                    return;
                }
                // Deleting a pool first asks for confirmation, then looks up the groups that still
                // create new accounts in it.
                ResponseType res = DialogUtils.ShowDialog(MainWindow, "Delete Storage Pool", MessageType.Question,
                    new[] { "Delete", "Cancel" }, "Do you want to delete '" + info.Name + "'?");

                if (res == ResponseType.Ok)
                {
                    try
                    {
                        AsStorageApi asApi = new AsStorageApi(AccountServerManager.Instance.ActiveServer);
                        var poolGroups = asApi.GetStoragePoolGroups(info.PoolId);
                        // If such groups exist and the warning is accepted, the user must choose a
                        // replacement pool; if the warning is closed without OK, reassignment is
                        // skipped and deletion goes ahead.
                        if (poolGroups.Any() && DialogUtils.ShowDialog(MainWindow, MessageType.Warning, ButtonsType.Ok, "There are still some groups set to create new accounts in this storage pool.\r\nPlease select a location for new accounts in these groups.") == ResponseType.Ok)
                        {
							try
							{
                                var pools = asApi.GetStoragePools().ToList();
                                pools.Sort((x, y) => NaturalStringComparer.Compare(x.Name, y.Name));
								// Only pools that hold at least one storage server, per the local
								// counts, are offered as the replacement.
								ChangeStoragePoolDialog dialog = new ChangeStoragePoolDialog(MainWindow, new[] { "OK", "Cancel" }, info, GetNonEmptyPools(pools), "Location for new accounts");
								var poolResponse = (Gtk.ResponseType)dialog.Run();
                                int poolId = dialog.SelectedPoolId;
								dialog.Destroy();
                                // SelectedPoolId is read before Destroy; cancelling or choosing
                                // nothing (-1) returns without deleting the pool.
                                if (poolResponse == ResponseType.Ok && poolId > -1)
                                {
                                    foreach (BackupGroup group in poolGroups)
                                    {
                                        var settings = new XmlRpcStruct();
                                        settings.Add("storagePoolId", poolId);
                                        updateGroupDetails(group.GroupPath, settings);
                                    }
                                }
                                else
                                {
                                    return;
                                }
							}
							catch (Exception ex)
							{
								DialogUtils.ShowException(MainWindow, ex);
								return;
							}
                        }
                        // Deletion is sent only after every group has been repointed; a failure in
                        // any group update returns before this call.
                        asApi.DeleteStoragePool(info.PoolId);
                    }
                    catch (Exception ex)
                    {
                        DialogUtils.ShowException(MainWindow, ex, "Unable to delete Storage Pool");
                        return;
                    }
                    // After the server confirms, the node and its count entry are removed and the
                    // selection moves back to the root node.
                    store.Remove(ref iter);
                    storagePoolCounts.Remove(info.PoolId);
                    TreePath path = store.GetPath(rootIter);
                    lastValidNode = path;
                    SelectLastValidNode();
                }
            }
        }

        private void OnChangeStoragePool(object sender, EventArgs args)
        {
            // The inner catch handles every exception from the move; the outer one only sees
            // exceptions thrown while that handler runs.
            try
            {
                try
                {
                    TreeModel model;
                    TreeIter iter;
                    if (sideTree.Selection.GetSelected(out model, out iter))
                    {
                        StorageServerInfo info = store.GetValue(iter, 2) as StorageServerInfo;
                        if (info == null)
                        {
                            DialogUtils.ShowErrorDialog(MainWindow, "Could not load StorageServer information");
                            return;
                        }

                        // The parent of the selected server row is its pool node; info2 is null
                        // when the server does not sit under a pool.
                        sideTree.Model.IterParent(out TreeIter parentIter, iter);
                        StoragePoolInfo info2 = store.GetValue(parentIter, 2) as StoragePoolInfo;

                        AsStorageApi asApi = new AsStorageApi(AccountServerManager.Instance.ActiveServer);
                        var sps = asApi.GetStoragePools().ToList();
                        sps.Sort((x, y) => NaturalStringComparer.Compare(x.Name, y.Name));
                        IEnumerable<BackupGroup> poolGroups = null;
                        bool gotPoolGroups = false;
                        string message = string.Empty;

                        if (info2 != null)
                        {
                            poolGroups = asApi.GetStoragePoolGroups(info2.PoolId);
                            // Warns only when this is the last server in its pool and groups still
                            // target that pool; with a count of 1, moving the server would leave
                            // the pool empty.
                            if (storagePoolCounts[info2.PoolId] == 1 && poolGroups.Any())
                            {
                                gotPoolGroups = true;
                                message = string.Format("Warning: There are groups configured to create new accounts in '{0}'.\r\nRemoving the last StorageServer from the pool will update these groups to point\r\nto the target Storage Pool.", info2.Name);
                            }
                        }

                        ChangeStoragePoolDialog dialog = new ChangeStoragePoolDialog(MainWindow, new[] { "Change", "Cancel" }, info2, sps.ToList(), "Change Storage Pool", message);
                        var response = (Gtk.ResponseType)dialog.Run();
                        int poolId = dialog.SelectedPoolId;
                        dialog.Destroy();

                        // Groups are repointed to the target pool before the server move itself is
                        // sent.
                        if (response == ResponseType.Ok && poolId > -1)
                        {
                            NSServiceXmlRPC nsConn = GetNSXmlRpc(AccountServerManager.Instance.ActiveServer.IpPort, AccountServerManager.Instance.ActiveServer.Password);

                            XmlRpcStruct inStruct = new XmlRpcStruct
                                {
                                    {"Guid", info.ServerGuid},
                                    {"StoragePoolId", poolId}
                                };

                            // find all the groups that are set to create new accounts in the old StoragePool (which will be reassigned to the new pool)
                            if (gotPoolGroups && poolGroups != null)
                            {
                                foreach (BackupGroup group in poolGroups)
                                {
                                    var settings = new XmlRpcStruct();
                                    settings.Add("storagePoolId", poolId);
                                    updateGroupDetails(group.GroupPath == null ? group.Name : group.GroupPath, settings);
                                }
                            }

                            string res = nsConn.updateStorageServer(inStruct);
                            // Any reply other than "OK" leaves the tree and counts untouched and
                            // shows nothing.
                            if (res == "OK")
                            {
                                //get CURRENT server info from the server again (server pool info will have changed)
                                //... tedious but only because we don't have a better 'get current servers' call...
							    IAsyncResult ar2 = nsConn.BeginGetStorageServers(null, null);
							    new WaitVisually(new[] {ar2}, MainWindow, null, false);
						        // Refreshing fileServerInfo also refreshes the cache that
						        // OnNewFileServer checks for duplicate addresses.
						        fileServerInfo = nsConn.EndGetStorageServers(ar2);

                                //lose the old one from the tree...
							    store.Remove(ref iter);

							    //...and add a new one
							    // Look through the tree for the pool node to add this StorageServer to: a pool
							    // sits at the top, under a region or under a pool group
							    TreeIter innerIter = TreeIter.Zero;
							    // The whole tree is walked because a pool can sit at the top,
							    // under a region or under a pool group; returning true stops the
							    // walk, so the first pool with a matching id wins.
							    store.Foreach((m, p, i) =>
							    {
								    StoragePoolInfo pool = m.GetValue(i, 2) as StoragePoolInfo;
								    if (pool != null && pool.PoolId == poolId)
									    innerIter = i;
								    return !innerIter.Equals(TreeIter.Zero);
							    });
							    // If the target pool has no node in the tree, the server row has
							    // already been removed and is not added back.
							    if (!innerIter.Equals(TreeIter.Zero))
							    {
                                            string displayName = Utils.GetServerDisplayName(info);
										    info.InfoFetched = false;

										    //render the new entry in the ServerName string is there's a friendly name defined...
										    TreeIter child = store.AppendValues(innerIter, ImageStock.FileServer.Name, displayName, info);
										    var path = store.GetPath(child);

										    if (path != null)
											    sideTree.ExpandToPath(path);

										    lastValidNode = path;
							    }

                                //update storage pool count for new target pool
                                if (info2 != null)
                                {
                                    // Example: moving from a pool with 2 servers to one with 0
                                    // leaves counts of 1 and 1.
                                    storagePoolCounts[info2.PoolId]--;
                                }
                                storagePoolCounts[poolId]++;

                                m_context.FireFrameworkEvent(
                                    new FrameworkEventArgs(FrameworkEventId.SettingsChanged));
                            }
                        }
                    }
                }
                catch (Exception x)
                {
                    DialogUtils.ShowException(MainWindow, x);
                }
            }
            catch (Exception x)
            {
                DialogUtils.ShowException(MainWindow, x, "Error moving StorageServer to Pool");
            }
        }

        /// <summary>
        /// Keeps pools with at least one server according to the local counts; counts {1: 0, 2: 3}
        /// keep only pool 2.
        /// </summary>
        private List<StoragePool> GetNonEmptyPools(IEnumerable<StoragePool> pools)
        {
            return pools.Where(storagePool => storagePoolCounts[storagePool.Id] > 0).ToList();
        }

        private void OnNewFileServer(object sender, EventArgs args)
        {
            ServerInfoDialog dialog = new ServerInfoDialog("Add StorageServer", MainWindow, NodeType.FileServer,
                                        false, false, false, true, true, true, true, false);
            var response = (Gtk.ResponseType)dialog.Run();
            // The dialog's entries are read below; a destroyed entry has no text any more.
            dialog.Hide();

            if (response == ResponseType.Ok)
            {                
                string target = $"{dialog.Ip}:{dialog.Port}";
                foreach (XmlRpcStruct server in fileServerInfo)
                {
                    string address = $"{server["Ip"]}:{server["Port"]}";
                    if (address.Equals(target))
                    {
                        DialogUtils.ShowErrorDialog(MainWindow, "A StorageServer with the same Ip address and port already exists.");
                        dialog.Destroy();
                        return;
                    }
                }
                // Look what pool is selected
                StoragePoolInfo poolInfo = store.GetValue(fsRootIter, 2) as StoragePoolInfo;

                try
                {
                    int poolId = poolInfo?.PoolId ?? -1;
                    string res = AddFileServer(dialog.Ip, dialog.Port, dialog.CreateKey, poolId);
                    // AddFileServer returns "OK" on success and otherwise a message that is shown
                    // to the user.
                    if (!res.Equals("OK"))
                    {
                        DialogUtils.ShowErrorDialog(MainWindow, "Unable to add StorageServer: " + res);
                        dialog.Destroy();
                        return;
                    }
                }
                catch (Exception ex)
                {
                    DialogUtils.ShowException(MainWindow, ex, "Unable to add StorageServer");
                    dialog.Destroy();
                    return;
                }

                // A non-blank display name is saved, trimmed, as a friendly name for this ip and
                // port under "admin".
                if (!String.IsNullOrEmpty(dialog.DisplayName.Trim()))
                {
                    FriendlyNames names = AppSettings.Instance.friendlyNames;
                    FriendlyName name = new FriendlyName("admin", dialog.Ip, dialog.Port, dialog.DisplayName.Trim());
                    names.Add(name);
                }

                //make the server available, and add an entry in the tree..
                StorageServerInfo info = new StorageServerInfo(NodeType.FileServer, null, dialog.Ip, dialog.Port)
                    { IsLocked = false, UserName = AccountServerManager.Instance.ActiveServer.UserName, Password = AccountServerManager.Instance.ActiveServer.Password, ProxySsViaAs = AccountServerManager.Instance.ActiveServer.ProxySsViaAs};
                if (poolInfo != null)
                    info.RegionId = poolInfo.RegionId;
                string displayName = Utils.GetServerDisplayName(info);
                info.ServerName = displayName;
                //...and add a new one
                //render the new entry in the ServerName string is there's a friendly name defined...
                TreeIter child = store.AppendValues(fsRootIter, ImageStock.FileServer.Name, displayName, info);
                // The pool's count is only bumped when the account server supports pools and the
                // parent node is a pool.
                if (DoesAccountServerSupportStoragePools() && poolInfo != null)
                    storagePoolCounts[poolInfo.PoolId]++;
                var path = store.GetPath(child);
                AccountServerManager.Instance.ActiveServer.FileServers.Add(info);

                if (path != null)
                    sideTree.ExpandToPath(path);

                if (!DoesAccountServerSupportStoragePools())
                    // Invalidate the cached file server infos since we don't have pools supporting
                    fileServerInfo = null;

                m_context.FireFrameworkEvent(
                    new FrameworkEventArgs(FrameworkEventId.SettingsChanged));
            }
            dialog.Destroy();
        }

        private void OnMonitorServer(object sender, EventArgs args)
        {
            // Uses the node remembered from the last tree click, not a fresh selection.
            ServerInfo info = currentInfo;

            NSServiceXmlRPC conn = GetNSXmlRpc(_accountServerInfo.IpPort, _accountServerInfo.Password);

            XmlRpcStruct options = new XmlRpcStruct
                {
                    {"type", (int) info.Type},
                    {"host", info.Ip},
                    {"port", int.Parse(info.Port)}
                };

            try
            {
                string res = conn.monitorServer(options);
                // On "OK" the server is added to the local list and the tree is rebuilt from that
                // list without asking the server again; any other reply is shown as information.
                if (res.Equals("OK"))
                {
                    if (_accountServerInfo.Servers == null)
                        _accountServerInfo.Servers = new List<BaseServerProperties>();
                    //...and add a new one
                    _accountServerInfo.Servers.Add(new BaseServerProperties
                    {
                        Host = info.Ip,
                        Port = int.Parse(info.Port),
                        ServerType = (int)info.Type
                    });

                    // Faster and trivial, no 'refetch' needed
                    AttachOtherServers(_accountServerInfo.Servers, true);
                }
                else
                {
                    DialogUtils.ShowInfoDialog(MainWindow, res);
                }
            }
            catch (Exception x)
            {
                DialogUtils.ShowException(MainWindow, x, "Unable to Monitor Server");
            }
        }

        private void OnCheckServers(object sender, EventArgs args)
        {
            try
            {
                NSServiceXmlRPC conn = GetNSXmlRpc(_accountServerInfo.IpPort, _accountServerInfo.Password);

                // Fire-and-forget: any failure is swallowed and the user sees nothing.
                conn.checkServers();
            }
            catch(Exception)
            {
                //unable to call checkServers on target server
            }
        }
    }
}

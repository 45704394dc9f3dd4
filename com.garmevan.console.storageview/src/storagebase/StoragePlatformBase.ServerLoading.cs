/*
 * Fetches the storage-server list from the active account server over XML-RPC, caches it in
 * fileServerInfo, and turns it into list-store rows and side-tree nodes. LoadStorageServers picks
 * one of two layouts: a flat one, where AttachFileServers puts every server under one "Storage"
 * node, or a pool-aware one, where LoadStorageServersWithPools filters rows by the selected node
 * and can rebuild region, asset-group and pool nodes through AttachStoragePoolsAndStorageServers.
 * LoadMirrorServers reads the cached storage-server list to find which mirrors are referenced,
 * then builds mirror rows that each list the storage servers pointing at them. Both tree builders
 * clear and refill the active account server's FileServers list, so whichever ran last decides its
 * contents.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Gtk;
using com.garmevan.console.common;
using com.garmevan.console.framework;
using com.garmevan.console.guiutil;
using com.garmevan.REST;
using CookComputing.XmlRpc;
using RegionInfo = com.garmevan.console.common.RegionInfo;

namespace com.garmevan.console.storagebase {
	public partial class StoragePlatformBase : ViewPlugin {

		/// <summary>
		/// Walks the whole tree store and removes the first row whose column-2 object has the same
		/// UniqueName. Returning true from the Foreach callback stops the walk right after the
		/// removal, so the removed iter is never advanced. A null store or argument makes this a
		/// no-op, and later duplicates stay.
		/// </summary>
		protected void RemoveServerNode(ServerInfo serverInfo) {
			if (store != null && serverInfo != null) {
				var uniqueName = serverInfo.UniqueName;
				store.Foreach((model, path, iter) => {
					// Column 2 holds the node's info object; rows with nothing there are skipped.
					var value = (ServerInfo)model.GetValue(iter, 2);
					if (value != null && value.UniqueName == uniqueName) {
						store.Remove(ref iter);
						return true;
					}
					return false;
				});
			}
		}

		/// <summary>
		/// The list is fetched only while fileServerInfo is null, so later calls reuse the cached
		/// array until it is cleared. EndGetStorageServers blocks until the asynchronous call
		/// started just before has finished.
		/// </summary>
		private void LoadStorageServers(bool rebuildTree = true) {
			if (fileServerInfo == null) {
				var xmlrpc = GetNSXmlRpc (AccountServerManager.Instance.ActiveServer.IpPort, AccountServerManager.Instance.ActiveServer.Password);
				var result = xmlrpc.BeginGetStorageServers (null, null);
				var wait = new WaitVisually (new IAsyncResult[] { result }, this.MainWindow, null, false);
				this.fileServerInfo = xmlrpc.EndGetStorageServers (result);
			}
			// Servers that support storage pools get the filtered, pool-grouped layout; otherwise
			// every server goes into one flat list.
			if (DoesAccountServerSupportStoragePools ()) {
				this.LoadStorageServersWithPools (rebuildTree);
			} else {
				// Values are appended in the same order as the store's columns. Missing optional
				// keys default to 0, DiskUsedPrecentage to -1 and Version to "0.0.0". Numeric
				// strings are parsed with the invariant culture, so '.' is the decimal separator
				// whatever the user's locale. The int and bool casts of ServerType, OnLine and
				// Locked need those keys to be present.
				this.storageServerStore.Clear ();
				foreach (var serverInfo in this.fileServerInfo) {
					// This is overwritten for each server, so the value left behind reflects the
					// last server in the array. An empty array leaves it unchanged.
					this.ShowProtectedSizeAll = ((Hashtable)serverInfo).ContainsKey ("ProtectedSizeAll");
					var address = this.GetServerAddress (serverInfo);
					this.storageServerStore.AppendValues ((string)((Hashtable)serverInfo) ["Guid"],
						(int)((Hashtable)serverInfo) ["ServerType"],
						address,
						(bool)((Hashtable)serverInfo) ["OnLine"],
						((Hashtable)serverInfo).ContainsKey ("DiskSize") ? Int64.Parse ((string)((Hashtable)serverInfo) ["DiskSize"], System.Globalization.CultureInfo.InvariantCulture) : (Int64)0,
						((Hashtable)serverInfo).ContainsKey ("DiskFree") ? Int64.Parse ((string)((Hashtable)serverInfo) ["DiskFree"], System.Globalization.CultureInfo.InvariantCulture) : (Int64)0,
						((Hashtable)serverInfo).ContainsKey ("DiskUsedPrecentage") ? (int)((Hashtable)serverInfo) ["DiskUsedPrecentage"] : -1,
						((Hashtable)serverInfo).ContainsKey ("OnDiskCount") ? Int64.Parse ((string)((Hashtable)serverInfo) ["OnDiskCount"], System.Globalization.CultureInfo.InvariantCulture) : (Int64)0,
						((Hashtable)serverInfo).ContainsKey ("OnDiskCountDup") ? Int64.Parse ((string)((Hashtable)serverInfo) ["OnDiskCountDup"], System.Globalization.CultureInfo.InvariantCulture) : (Int64)0,
						((Hashtable)serverInfo).ContainsKey ("OnDiskSize") ? Int64.Parse ((string)((Hashtable)serverInfo) ["OnDiskSize"], System.Globalization.CultureInfo.InvariantCulture) : (Int64)0,
						((Hashtable)serverInfo).ContainsKey ("OnDiskSizeDup") ? Int64.Parse ((string)((Hashtable)serverInfo) ["OnDiskSizeDup"], System.Globalization.CultureInfo.InvariantCulture) : (Int64)0,
						((Hashtable)serverInfo).ContainsKey ("ProtectedSize") ? Int64.Parse ((string)((Hashtable)serverInfo) ["ProtectedSize"], System.Globalization.CultureInfo.InvariantCulture) : (Int64)0,
						((Hashtable)serverInfo).ContainsKey ("ProtectedSizeAll") ? Int64.Parse ((string)((Hashtable)serverInfo) ["ProtectedSizeAll"], System.Globalization.CultureInfo.InvariantCulture) : (Int64)0,
						((Hashtable)serverInfo).ContainsKey ("SavingTotalSisPerc") ? decimal.Parse ((string)((Hashtable)serverInfo) ["SavingTotalSisPerc"], System.Globalization.CultureInfo.InvariantCulture) : (decimal)0,
						((Hashtable)serverInfo).ContainsKey ("SavingTotalSisSize") ? Int64.Parse ((string)((Hashtable)serverInfo) ["SavingTotalSisSize"], System.Globalization.CultureInfo.InvariantCulture) : (Int64)0,
						((Hashtable)serverInfo).ContainsKey ("SavingPatchCompPerc") ? decimal.Parse ((string)((Hashtable)serverInfo) ["SavingPatchCompPerc"], System.Globalization.CultureInfo.InvariantCulture) : (decimal)0,
						((Hashtable)serverInfo).ContainsKey ("SavingPatchCompSize") ? Int64.Parse ((string)((Hashtable)serverInfo) ["SavingPatchCompSize"], System.Globalization.CultureInfo.InvariantCulture) : (Int64)0,
						((Hashtable)serverInfo).ContainsKey ("SavingTotalPerc") ? decimal.Parse ((string)((Hashtable)serverInfo) ["SavingTotalPerc"], System.Globalization.CultureInfo.InvariantCulture) : (decimal)0,
						((Hashtable)serverInfo).ContainsKey ("SavingTotalSize") ? Int64.Parse ((string)((Hashtable)serverInfo) ["SavingTotalSize"], System.Globalization.CultureInfo.InvariantCulture) : (Int64)0,
						(bool)((Hashtable)serverInfo) ["Locked"],
						((Hashtable)serverInfo).ContainsKey ("Version") ? (string)((Hashtable)serverInfo) ["Version"] : "0.0.0"
					);
				}
				// The summary row is added after all data rows, and the flat tree is rebuilt with
				// flush set so old server nodes are dropped first.
				CalcSummaryRow (this.storageServerStore);
				AttachFileServers (this.fileServerInfo, true);
				this.HideUnknownFields ();
			}
		}

		private string GetServerAddress(XmlRpcStruct serverInfo) {
			return (string)((Hashtable)serverInfo) ["Ip"] + ":" + (int)((Hashtable)serverInfo) ["Port"];
		}

		/// <summary>
		/// Reuses the existing store when there is one. It is cleared first so repeated loads don't
		/// duplicate rows.
		/// </summary>
		private void LoadStorageServersWithPools(bool rebuildTree = true) {
			if (this.storageServerStore == null) {
				this.storageServerStore = new ListStore (IntPtr.Zero);
			} else {
				this.storageServerStore.Clear ();
			}
			foreach (var serverInfo in this.fileServerInfo) {
				// Every server must carry an int StoragePoolId here, because it is unboxed without
				// a check.
				var poolId = (int)((Hashtable)serverInfo) ["StoragePoolId"];
				// The selected node decides which rows are shown. A single pool matches by its id;
				// a region or an asset group matches when its PoolIds contains the id. Any other
				// node type shows every server.
				if (currentInfo as StoragePoolInfo is StoragePoolInfo spi && spi.PoolId != poolId)
					continue;
				if (currentInfo as RegionInfo is RegionInfo ri && !ri.PoolIds.Contains(poolId))
					continue;
				if (currentInfo as StoragePoolsInfo is StoragePoolsInfo spsi && !spsi.PoolIds.Contains(poolId))
					continue;
				this.ShowProtectedSizeAll = ((Hashtable)serverInfo).ContainsKey ("ProtectedSizeAll");
				var address = this.GetServerAddress (serverInfo);
				var mirrorServer = (string)((Hashtable)serverInfo) ["MirrorServer"];
				this.storageServerStore.AppendValues(
					(string)((Hashtable)serverInfo) ["Guid"],
					(int)((Hashtable)serverInfo) ["ServerType"],
					address,
					(bool)((Hashtable)serverInfo) ["OnLine"],
					((Hashtable)serverInfo).ContainsKey ("DiskSize") ? Int64.Parse ((string)((Hashtable)serverInfo) ["DiskSize"], System.Globalization.CultureInfo.InvariantCulture) : (Int64)0,
					((Hashtable)serverInfo).ContainsKey ("DiskFree") ? Int64.Parse ((string)((Hashtable)serverInfo) ["DiskFree"], System.Globalization.CultureInfo.InvariantCulture) : (Int64)0,
					((Hashtable)serverInfo).ContainsKey ("DiskUsedPrecentage") ? (int)((Hashtable)serverInfo) ["DiskUsedPrecentage"] : -1,
					((Hashtable)serverInfo).ContainsKey ("OnDiskCount") ? Int64.Parse ((string)((Hashtable)serverInfo) ["OnDiskCount"], System.Globalization.CultureInfo.InvariantCulture) : (Int64)0,
					((Hashtable)serverInfo).ContainsKey ("OnDiskCountDup") ? Int64.Parse ((string)((Hashtable)serverInfo) ["OnDiskCountDup"], System.Globalization.CultureInfo.InvariantCulture) : (Int64)0,
					((Hashtable)serverInfo).ContainsKey ("OnDiskSize") ? Int64.Parse ((string)((Hashtable)serverInfo) ["OnDiskSize"], System.Globalization.CultureInfo.InvariantCulture) : (Int64)0,
					((Hashtable)serverInfo).ContainsKey ("OnDiskSizeDup") ? Int64.Parse ((string)((Hashtable)serverInfo) ["OnDiskSizeDup"], System.Globalization.CultureInfo.InvariantCulture) : (Int64)0,
					((Hashtable)serverInfo).ContainsKey ("ProtectedSize") ? Int64.Parse ((string)((Hashtable)serverInfo) ["ProtectedSize"], System.Globalization.CultureInfo.InvariantCulture) : (Int64)0,
					((Hashtable)serverInfo).ContainsKey ("ProtectedSizeAll") ? Int64.Parse ((string)((Hashtable)serverInfo) ["ProtectedSizeAll"], System.Globalization.CultureInfo.InvariantCulture) : (Int64)0,
					((Hashtable)serverInfo).ContainsKey ("SavingTotalSisPerc") ? decimal.Parse ((string)((Hashtable)serverInfo) ["SavingTotalSisPerc"], System.Globalization.CultureInfo.InvariantCulture) : (decimal)0,
					((Hashtable)serverInfo).ContainsKey ("SavingTotalSisSize") ? Int64.Parse ((string)((Hashtable)serverInfo) ["SavingTotalSisSize"], System.Globalization.CultureInfo.InvariantCulture) : (Int64)0,
					((Hashtable)serverInfo).ContainsKey ("SavingPatchCompPerc") ? decimal.Parse ((string)((Hashtable)serverInfo) ["SavingPatchCompPerc"], System.Globalization.CultureInfo.InvariantCulture) : (decimal)0,
					((Hashtable)serverInfo).ContainsKey ("SavingPatchCompSize") ? Int64.Parse ((string)((Hashtable)serverInfo) ["SavingPatchCompSize"], System.Globalization.CultureInfo.InvariantCulture) : (Int64)0,
					((Hashtable)serverInfo).ContainsKey ("SavingTotalPerc") ? decimal.Parse ((string)((Hashtable)serverInfo) ["SavingTotalPerc"], System.Globalization.CultureInfo.InvariantCulture) : (decimal)0,
					((Hashtable)serverInfo).ContainsKey ("SavingTotalSize") ? Int64.Parse ((string)((Hashtable)serverInfo) ["SavingTotalSize"], System.Globalization.CultureInfo.InvariantCulture) : (Int64)0,
					(bool)((Hashtable)serverInfo) ["Locked"],
					((Hashtable)serverInfo).ContainsKey ("Version") ? (string)((Hashtable)serverInfo) ["Version"] : "0.0.0",
					((Hashtable)serverInfo).ContainsKey ("StoragePool") ? (string)((Hashtable)serverInfo) ["StoragePool"] : "Storage Pool",
					!String.IsNullOrWhiteSpace (mirrorServer) ? mirrorServer.Substring (mirrorServer.IndexOf ("@", System.StringComparison.Ordinal) + 1) : ""
				);
			}
			// When rebuildTree is false, only the list and its summary are refreshed and the side
			// tree is left as it is.
			CalcSummaryRow (this.storageServerStore);
			if (rebuildTree) {
				this.AttachStoragePoolsAndStorageServers (this.fileServerInfo, true);
			}
			this.HideUnknownFields ();
		}

		/// <summary>
		/// Any exception is shown in a dialog, and the mirror store keeps whatever rows were added
		/// before the failure.
		/// </summary>
		protected void LoadMirrorServers() {
			try {
				if (this.mirrorServerStore == null) {
					this.mirrorServerStore = new ListStore (IntPtr.Zero);
				} else {
					this.mirrorServerStore.Clear();
				}
				// The mirror list is cached like fileServerInfo but fetched synchronously. The
				// loop below also reads fileServerInfo, so the storage servers must already be
				// loaded.
				if (this.mirrorServerInfo == null) {
					var xmlrpc = GetNSXmlRpc (AccountServerManager.Instance.ActiveServer.IpPort, AccountServerManager.Instance.ActiveServer.Password);
					this.mirrorServerInfo = xmlrpc.getMirrorServers ();
				}
				var list = new List<string>();
				// Collects the Guid part of each visible storage server's MirrorServer value. This
				// uses the same node filters as the pool layout, but servers without a
				// StoragePoolId are skipped instead of failing.
				foreach (var serverInfo in fileServerInfo) {
					if (currentInfo as StoragePoolInfo is StoragePoolInfo spi && (!((Hashtable)serverInfo).ContainsKey("StoragePoolId") ||
						spi.PoolId != (int)((Hashtable)serverInfo)["StoragePoolId"]))
						continue;
					if (currentInfo as RegionInfo is RegionInfo ri && (!((Hashtable)serverInfo).ContainsKey("StoragePoolId") ||
						!ri.PoolIds.Contains((int)((Hashtable)serverInfo)["StoragePoolId"])))
						continue;
					if (currentInfo as StoragePoolsInfo is StoragePoolsInfo spsi && (!((Hashtable)serverInfo).ContainsKey("StoragePoolId") ||
						!spsi.PoolIds.Contains((int)((Hashtable)serverInfo)["StoragePoolId"])))
						continue;
					if (!((Hashtable)serverInfo).ContainsKey("MirrorServer"))
						continue;
					var mirrorServer = (string)((Hashtable)serverInfo)["MirrorServer"];
					// index > 0 means the text before '@' must be non-empty: "abc@host:1" yields
					// "abc", while values with no '@' or a leading '@' add nothing.
					var index = mirrorServer.IndexOf ("@", System.StringComparison.Ordinal);
					if (index > 0) {
						var uid = mirrorServer.Substring(0, index);
						list.Add(uid);
					}
				}

				// Under these three node types, only mirrors referenced by a visible storage
				// server are listed; any other node lists every mirror.
				var onlyWithPeers = currentInfo.Type == NodeType.AccountServerManagedStorage || currentInfo.Type == NodeType.AccountServerManagedStoragePool || currentInfo.Type == NodeType.AccountServerManagedStorageRegion;
				foreach (var serverInfo in mirrorServerInfo) {
					if (!onlyWithPeers || list.Contains((string)((Hashtable)serverInfo)["Guid"])) {
						var address = (string)((Hashtable)serverInfo) ["Ip"] + ":" + (int)((Hashtable)serverInfo) ["Port"];
						// Builds the newline-separated list of storage servers that point at this
						// mirror's "guid@address" value.
						var storageServers = this.GetStorageServerList (fileServerInfo, serverInfo, address);
						this.mirrorServerStore.AppendValues ((string)((Hashtable)serverInfo) ["Guid"],
							(int)((Hashtable)serverInfo) ["ServerType"],
							address,
							(bool)((Hashtable)serverInfo) ["OnLine"],
							((Hashtable)serverInfo).ContainsKey ("DiskSize") ? Int64.Parse ((string)((Hashtable)serverInfo) ["DiskSize"], System.Globalization.CultureInfo.InvariantCulture) : (Int64)0,
							((Hashtable)serverInfo).ContainsKey ("DiskFree") ? Int64.Parse ((string)((Hashtable)serverInfo) ["DiskFree"], System.Globalization.CultureInfo.InvariantCulture) : (Int64)0,
							((Hashtable)serverInfo).ContainsKey ("DiskUsedPrecentage") ? (int)((Hashtable)serverInfo) ["DiskUsedPrecentage"] : -1,
							((Hashtable)serverInfo).ContainsKey ("OnDiskSize") ? Int64.Parse ((string)((Hashtable)serverInfo) ["OnDiskSize"], System.Globalization.CultureInfo.InvariantCulture) : (Int64)0,
							((Hashtable)serverInfo).ContainsKey ("Version") ? (string)((Hashtable)serverInfo) ["Version"] : "0.0.0",
							storageServers
						);
					}
				}
				// The mirror summary row is computed only after all mirror rows are in the store.
				CalcMirrorSummaryRow (this.mirrorServerStore);
			} catch (Exception ex) {
				DialogUtils.ShowException (this.MainWindow, ex, false);
			}
		}

		private string GetStorageServerList(XmlRpcStruct[] xmlRpcStructs, XmlRpcStruct serverInfo, string address)
		{
			var storageServers = new StringBuilder();
			// The match uses exact string equality, so a server with no MirrorServer entry
			// compares null and never matches.
			fileServerInfo.Where(fs => (string)((Hashtable)fs)["MirrorServer"] == $"{((Hashtable)serverInfo)["Guid"]}@{address}")
				.ForEach(s =>
				{
					storageServers.AppendLine($"{(string)((Hashtable)s)["Ip"]}:{(int)((Hashtable)s)["Port"]}");
				});
			// AppendLine leaves a trailing newline, which this removes by cutting
			// Environment.NewLine.Length characters from the end.
			return storageServers.Length > 0 ? storageServers.ToString(0, storageServers.Length - Environment.NewLine.Length) : null;
		}

		/// <summary>
		/// Empty hook called after each list rebuild, so subclasses can hide columns the server did
		/// not report.
		/// </summary>
		protected virtual void HideUnknownFields() { }

		/// <summary>
		/// Fetches the pools over the REST API and sorts them by natural name order, so "Pool2"
		/// comes before "Pool10". It then builds region nodes, asset-group nodes, pool nodes and
		/// server nodes in that order under rootIter.
		/// </summary>
		private void AttachStoragePoolsAndStorageServers (XmlRpcStruct[] serverInfo, bool flush) {
			try {
				var asApi = new AsStorageApi (AccountServerManager.Instance.ActiveServer);
				var pools = asApi.GetStoragePools ().ToList ();
				pools.Sort((x, y) => NaturalStringComparer.Compare(x.Name, y.Name));
				// Flushing removes every child of rootIter, including the flat "Storage" node.
				// Resetting fsRootIter to Zero makes AttachFileServers create that node again if
				// the flat layout is used later.
				if (flush) {
					TreeIter iter;
					while (this.store.IterChildren (out iter, this.rootIter)) {
						this.store.Remove (ref iter);
					}
					this.fsRootIter = TreeIter.Zero;
					this.asNodes.Clear ();
				}
				// Per-pool server counts and the region lookup restart from empty on every call,
				// whether or not the tree was flushed.
				this.storagePoolCounts.Clear ();
				this.regionNodes = new Dictionary<int, TreeIter>();
				if (this._accountServerInfo.Regions != null && this._accountServerInfo.Regions.Count > 0) {
					foreach (var region in this._accountServerInfo.Regions) {
						if (!String.IsNullOrEmpty(region.DNS) && !region.DNS.StartsWith("http", System.StringComparison.OrdinalIgnoreCase)) {
							region.DNS = "https://" + region.DNS;
						}
						//Check if it is a valid URI (DNS dosen't have to have protocol)
						if (String.IsNullOrEmpty(region.DNS) || !Uri.TryCreate(region.DNS, UriKind.Absolute, out var URI)) {
							// A region without a valid absolute URI is reported and skipped. Its
							// pools then find no entry in regionNodes and attach to the root
							// instead.
							DialogUtils.ShowErrorDialog(this.MainWindow, "Region " + region.Name + " does not have a valid DNS");
							continue;
						}
						// The RegionInfo stored in column 2 starts with no pool ids; the pool loop
						// adds them, and the list filter reads them later.
						var regionIter = this.store.AppendValues (this.rootIter, ImageStock.Region.Name, region.Name, new RegionInfo (region.Id, region.Name, URI));
						this.regionNodes[region.Id] = regionIter;
					}
				}
				var assetGroups = new Dictionary<string, TreeIter>();
				var poolPath = (TreePath)null;
				// Cleared before the loop so the list ends up holding exactly the servers attached
				// in this pass.
				AccountServerManager.Instance.ActiveServer.FileServers.Clear ();
				foreach (var pool in pools) {
					var poolParent = this.rootIter;
					// When the pool's region node exists, the pool goes under it and its id is
					// added to that region's PoolIds, so selecting the region shows the pool's
					// servers.
					if (pool.RegionId != null && _accountServerInfo.Regions != null && this.regionNodes.TryGetValue ((int)pool.RegionId, out var regionNode)) {
						poolParent = regionNode;
						var regionInfo = (RegionInfo)store.GetValue(poolParent, 2);
						regionInfo.PoolIds.Add (pool.Id);
					}
					// Leading and trailing backslashes are trimmed before splitting:
					// "Europe\Pool1" gives ["Europe", "Pool1"], so the pool goes under an "Europe"
					// group node.
					var asset = pool.Name.Trim (@"\".ToCharArray ()).Split (@"\".ToCharArray ());
					if (asset.Length > 1) {
						// shorten display
						var assetGroup = pool.RegionId + "-" + asset [0];
						TreeIter assetIter;
						if (assetGroups.TryGetValue (assetGroup, out assetIter)) {
							var assetGroupInfo = (StoragePoolsInfo)this.store.GetValue (assetIter, 2);
							assetGroupInfo.PoolIds.Add (pool.Id);
							poolParent = assetIter;
						} else {
							// The group info is created with the first pool's id and full name,
							// and later pools with the same prefix add their ids to it.
							var assetGroupInfo = new StoragePoolsInfo (pool.Id, pool.Name);
							assetGroupInfo.PoolIds.Add (pool.Id);
							poolParent = this.store.AppendValues (poolParent,
								ImageStock.StoragePools.Name,
								asset[0],
								assetGroupInfo);
							assetGroups[assetGroup] = poolParent;
						}
					}
					var poolInfo = new StoragePoolInfo (NodeType.AccountServerManagedStoragePool, pool.Id, pool.Name, (int)pool.SpaceManagementType, pool.Threshold, pool.Owner, pool.UpgradeStartTime);
					var poolGroup = pool.Name; // shorten display
					// Only the first backslash is cut, and only when it is not at position 0:
					// "A\B\C" is displayed as "B\C".
					if (poolGroup.IndexOf ('\\') > 0) {
						poolGroup = poolGroup.Substring(poolGroup.IndexOf('\\') + 1);
					}
					var poolIter = this.store.AppendValues (
						poolParent,
						ImageStock.FileServers.Name,
						poolGroup,
						poolInfo
					);
					// Each pool starts at zero, and the count goes up once for each server
					// attached under it.
					this.storagePoolCounts.Add (pool.Id, 0);
					for (var i = 0; i < serverInfo.Length; i++) {
						// Linear scan over all servers for each pool, matched on the int
						// StoragePoolId.
						if (pool.Id == (int)((Hashtable)serverInfo [i]) ["StoragePoolId"]) {
							var ip = (string)((Hashtable)serverInfo [i]) ["Ip"];
							var port = (int)((Hashtable)serverInfo [i]) ["Port"];
							var serverGuid = ((Hashtable)serverInfo [i]).ContainsKey("Guid") ? (string)((Hashtable)serverInfo [i]) ["Guid"] : "";
							// Each server node copies the account server's credentials, and also
							// its pool, lock state and region, so it can be opened on its own.
							var fileServerInfo = new StorageServerInfo (NodeType.FileServer, null, ip, port.ToString ()) {
								UserName = this._accountServerInfo.UserName,
								Password = this._accountServerInfo.Password,
								BearerToken = this._accountServerInfo.BearerToken,
								PoolId = pool.Id,
								IsLocked = (bool)((Hashtable)serverInfo [i]) ["Locked"],
								ServerGuid = serverGuid,
								RegionId = pool.RegionId
							};
							var serverDisplayName = Utils.GetServerDisplayName (fileServerInfo);
							fileServerInfo.ServerName = serverDisplayName;
							var serverIter = this.store.AppendValues (poolIter,
								ImageStock.FileServer.Name,
								serverDisplayName,
								fileServerInfo
							);
							this.storagePoolCounts[pool.Id]++;
							// poolPath keeps the path of the last server attached in any pool.
							poolPath = this.store.GetPath (serverIter);
							AccountServerManager.Instance.ActiveServer.FileServers.Add (fileServerInfo);
						}
					}
					// The tree expands only when there is exactly one pool and it has at least one
					// server, which shows that pool's servers straight away.
					if (pools.Count == 1 && poolPath != null) {
						this.sideTree.ExpandToPath (poolPath);
					}
				}
			} catch (Exception ex) {
				// A failure shows a dialog and leaves the tree partly built.
				DialogUtils.ShowException (this.MainWindow, ex, false);
			}
		}

		private void AttachFileServers(XmlRpcStruct[] serverInfo, bool flush) {
			// The "Storage" parent node is created only once and is then reused until a flush in
			// the pool layout resets fsRootIter.
			if (this.fsRootIter.Equals (TreeIter.Zero)) {
				this.fsRootIter = this.store.AppendValues (this.rootIter, 
					ImageStock.FileServers.Name,
					"Storage",
					new ServerInfo(NodeType.AccountServerManagedStoragePool, "Storage", this.currentInfo.Ip, this.currentInfo.Port, null) { 
						InfoFetched = true 
					}
				);
			}
			// With flush set, old server nodes are removed before the new ones are appended.
			if (flush) {
				TreeIter iter;
				while (this.store.IterChildren (out iter, this.fsRootIter)) {
					this.store.Remove (ref iter);
				}
			}
			var path = (TreePath)null;
			// Cleared and refilled here, so after the flat layout FileServers holds exactly this
			// array's servers.
			AccountServerManager.Instance.ActiveServer.FileServers.Clear ();
			for (var i = 0; i < serverInfo.Length; i++) {
				var ip = (string)((Hashtable)serverInfo [i]) ["Ip"];
				var port = (int)((Hashtable)serverInfo [i]) ["Port"];
				var serverGuid = ((Hashtable)serverInfo [i]).ContainsKey ("Guid") ? (string)((Hashtable)serverInfo [i]) ["Guid"] : "";
				var fileServerInfo = new StorageServerInfo (NodeType.FileServer, null, ip, port.ToString ()) {
					UserName = this._accountServerInfo.UserName,
					Password = this._accountServerInfo.Password,
					BearerToken = this._accountServerInfo.BearerToken,
					IsLocked = (bool)((Hashtable)serverInfo [i]) ["Locked"],
					ServerGuid = serverGuid
				};
				var serverDisplayName = Utils.GetServerDisplayName (fileServerInfo);
				fileServerInfo.ServerName = serverDisplayName;
				var serverIter = this.store.AppendValues (this.fsRootIter,
					ImageStock.FileServer.Name,
					serverDisplayName,
					fileServerInfo
				);
				path = this.store.GetPath (serverIter);
				AccountServerManager.Instance.ActiveServer.FileServers.Add (fileServerInfo);
			}
			// Only the FileServers list is sorted by display name; tree nodes keep the order the
			// server returned them in.
			AccountServerManager.Instance.ActiveServer.FileServers.Sort((x, y) => NaturalStringComparer.Compare(x.ServerName, y.ServerName));
			// The tree expands to the last server added, which makes every server under "Storage"
			// visible; an empty array leaves the tree collapsed.
			if (path != null) {
				this.sideTree.ExpandToPath (path);
			}
		}
	}
}

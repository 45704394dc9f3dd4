/*
 * Builds the two-pane GTK panel used to choose what an agent backs up: a folder tree on the left
 * (DirNode rows) and, on the right, a table (TableNode rows) of the selected folder's subfolders
 * and files. Folder children and file lists are fetched lazily from the agent through
 * BackupSelectionRpc when a row is expanded or selected. Include, exclude, deselect and filter
 * actions call the agent and then reload the folder's attribute table into DirNode.DirInfo, which
 * re-parses it and repaints the row. Most actions run through _view.checkedCaller, and an RPC
 * failure evicts the agent from _view.agentCache and goes to OnRpcFailure. createBackupPanel must
 * run first, since it creates the stores, views and icons every other member uses.
 */
using System;
using System.Collections;
using System.Text;
using System.Resources;
using System.Threading;

using Gtk;
using Gdk;
using CookComputing.XmlRpc;

using com.garmevan.console.common;
using com.garmevan.console.guiutil;
using com.garmevan.rpc;

using Window = Gtk.Window;

namespace com.garmevan.console.backupagentsview
{
	/// <summary>
	/// Summary description for BackupPanel.
	/// </summary>
	internal class BackupPanel : IBackupPanel
	{
		#region private fields

		/// <summary>
		/// UIManager layout for the file-table context menu; its action names must match the
		/// ActionEntry names built in handleBackupFilesTreePopup, or GetWidget finds no items.
		/// </summary>
		private const string FileTableRightClickXml =
			"   <popup name='FileTablePopup'>\t\t<menuitem action='fSelect'/>\t\t<menuitem action='fExclude'/>\t\t<menuitem action='fDeselect'/>\t</popup>";

		private readonly BackupAgentsView _view;

		/// <summary>
		/// Left folder tree; row selection here decides which folder the table and most actions
		/// work on.
		/// </summary>
		private NodeView _backupTree;
		/// <summary>
		/// Right file table; it is cleared and refilled on every folder selection change.
		/// </summary>
		private NodeView _backupFilesTree;
		/// <summary>
		/// Holds the server root node at path "0", with volumes and folders below it.
		/// </summary>
		private NodeStore _dirNodeStore;
		private NodeStore _backupFileStore;

		/// <summary>
		/// Scratch flags filled by parseNodeAttrib for the node being shown in handleTreePopup;
		/// each DirNode keeps its own separate copy.
		/// </summary>
		private NodeAttrib _attrib;

		/// <summary>
		/// All icon fields are rendered once in createBackupPanel and read by DirNode.Icon and
		/// TableNode.Icon through their panel reference, so they stay null until then.
		/// </summary>
		private Pixbuf diricon;
		private Pixbuf selectedicon;
		private Pixbuf excludedicon;
		private Pixbuf filteredicon;
		private Pixbuf someselectedicon;

		private Pixbuf driveicon;
		private Pixbuf drivesomeselectedicon;
		private Pixbuf driveselectedicon;
		private Pixbuf driveexcludedicon;
		private Pixbuf driveprofiledexcludedicon;
		private Pixbuf driveprofiledselectedicon;

		private Pixbuf networkicon;
		private Pixbuf networkselectedicon;
		private Pixbuf networkexcludedicon;
		private Pixbuf networksomeselectedicon;

		private Pixbuf networkprofiledexcludedicon;
		private Pixbuf networkprofiledincludedicon;

		private Pixbuf dirprofiledexcludedicon;
		private Pixbuf dirprofiledincludedicon;
		private Pixbuf dirprofiledfilterincludedicon;

		private Pixbuf fileIcon;
		private Pixbuf selectedFileIcon;
		private Pixbuf excludedFileIcon;
		private Pixbuf deniedFileIcon;

		private Pixbuf includedExcludedIcon;

		private Pixbuf serverIcon;

		private Pixbuf filteredFileIcon;

		private Pixbuf fileProfilingExcludedIcon;
		private Pixbuf fileProfilingIncludedIcon;
		private Pixbuf fileProfilingFilterIncludedIcon;

		/// <summary>
		/// When true, the file pane is hidden, parseNodeAttrib keeps only the drive and network
		/// flags, the tree popup is suppressed and fetched folder attributes are blanked.
		/// </summary>
		protected bool _onlyForFolderSelection;

		/// <summary>
		/// Built on the first getPopupActions call and reused afterwards.
		/// </summary>
		private ActionGroup _popupGroup;

		#endregion


		public BackupPanel(BackupAgentsView view)
		{ 
			_view = view;            
		}

		#region IBackupPanel Members

		/// <summary>
		/// Creates both views and their stores, wires their events and renders every icon, then
		/// returns the split pane. Column indexes passed to SetAttributes and TreeViewColumn must
		/// match the TreeNodeValue column numbers declared on DirNode and TableNode.
		/// </summary>
		public Container createBackupPanel(bool OnlyForFolderSelection)
		{
			_onlyForFolderSelection = OnlyForFolderSelection;
			A5HPaned pane = new A5HPaned();

			// Left Pane

			// Create backup tree
			_dirNodeStore = new NodeStore(typeof (DirNode));
			// The store is set again: under Mono the constructor leaves the native view without a model.
			_backupTree = new NodeView(_dirNodeStore) {NodeStore = _dirNodeStore};
			// Selecting a row reloads the file table; expanding a row fetches its children on
			// first use; right-click is handled on button release, after the selection has moved
			// to the clicked row.
			_backupTree.Selection.Changed += OnBackupTreeSelectionChanged;
			_backupTree.RowExpanded += OnBackupTreeExpanded;
			_backupTree.ButtonReleaseEvent += OnTreeButtonPress;

			// Add columns to backup tree
			var col = new TreeViewColumn();
			CellRenderer pixbufRenderer = new CellRendererPixbuf();
			col.PackStart(pixbufRenderer, false);
			col.SetAttributes(pixbufRenderer, "pixbuf", 0);

			CellRenderer textRenderer = new CellRendererText();
			col.PackStart(textRenderer, true);
			col.SetAttributes(textRenderer, "text", 1);
			_backupTree.AppendColumn(col);

			_backupTree.HeadersVisible = false;
			// Fixes the tree's width at 200 pixels while leaving its height free (-1).
			_backupTree.SetSizeRequest(200, -1);

			var sw = new ScrolledWindow();
			sw.Add(_backupTree);
			// The left pane does not grow when the window is resized but can be shrunk.
			pane.Pack1(sw, false, true);

			// Right pane

			// Create Filetable
			_backupFileStore = new NodeStore(typeof (TableNode));
			_backupFilesTree = new NodeView(_backupFileStore) {RulesHint = true, NodeStore = _backupFileStore};
			// OnFileTableClick carries ConnectBefore, so it sees clicks before the view changes
			// the selection and can stop that by setting RetVal.
			_backupFilesTree.ButtonPressEvent += OnFileTableClick;
			_backupFilesTree.RowActivated += OnFileTableRowActivated;
			_backupFilesTree.EnableSearch = true;
			// Multiple selection lets file actions work on several rows at once; OnFileTableClick
			// rejects such selections when folders are among them.
			_backupFilesTree.Selection.Mode = SelectionMode.Multiple;

			// Add columns to filetable
			col = new TreeViewColumn("", new CellRendererPixbuf(), "pixbuf", 0);
			_backupFilesTree.AppendColumn(col);

			// File name
			var cell = new CellRendererText();

			var col2 = new TreeViewColumn("Filename", cell, "text", 1)
			           	{
			           		SortColumnId = 1,
			           		Sizing = TreeViewColumnSizing.Fixed,
			           		Resizable = true,
			           		FixedWidth = 500
			           	};
			_backupFilesTree.AppendColumn(col2);

			// Size
			var rightAlignRender = new CellRendererText {Xalign = 1f};
			// Shows the formatted SizeStr (column 4) but sorts on the integer Size (column 2), so
			// sizes sort numerically rather than as text; the Date column does the same with ticks
			// in column 3.
			var col3 = new TreeViewColumn("Size", rightAlignRender, "text", 4) {SortColumnId = 2};
			_backupFilesTree.AppendColumn(col3);

			// Date
			var cell3 = new CellRendererText();
			var col4 = new TreeViewColumn("Date", cell3, "text", 5) {SortColumnId = 3};
			_backupFilesTree.AppendColumn(col4);

			// place up in scrolled window
			sw = new ScrolledWindow();
			sw.Add(_backupFilesTree);
			pane.Pack2(sw, true, true);

			// Icons come from stock ids registered elsewhere, rendered at menu size with an empty
			// detail string.
			diricon = _backupTree.RenderIcon("agents-dir", IconSize.Menu, string.Empty);
			selectedicon = _backupTree.RenderIcon("agents-dirselected", IconSize.Menu, string.Empty);
			excludedicon = _backupTree.RenderIcon("agents-direxcluded", IconSize.Menu, string.Empty);
			someselectedicon = _backupTree.RenderIcon("agents-someselected", IconSize.Menu, string.Empty);
			filteredicon = _backupTree.RenderIcon("agents-dirfiltered", IconSize.Menu, string.Empty);

			driveicon = _backupTree.RenderIcon("agents-drive", IconSize.Menu, string.Empty);
			drivesomeselectedicon = _backupTree.RenderIcon("agents-drive-someselected", IconSize.Menu, string.Empty);
			driveselectedicon = _backupTree.RenderIcon("agents-drive-selected", IconSize.Menu, string.Empty);
			driveexcludedicon = _backupTree.RenderIcon("agents-drive-excluded", IconSize.Menu, string.Empty);
			driveprofiledexcludedicon = _backupTree.RenderIcon("agents-drive-profiledexcluded", IconSize.Menu, string.Empty);
			driveprofiledselectedicon = _backupTree.RenderIcon("agents-drive-profiledincluded", IconSize.Menu, string.Empty);

			networkicon = _backupTree.RenderIcon("agents-networkdrive", IconSize.Menu, string.Empty);
			networkselectedicon = _backupTree.RenderIcon("agents-networkdrive-selected", IconSize.Menu, string.Empty);
			networkexcludedicon = _backupTree.RenderIcon("agents-networkdrive-excluded", IconSize.Menu, string.Empty);
			networksomeselectedicon = _backupTree.RenderIcon("agents-networkdrive-someselected", IconSize.Menu, string.Empty);
			networkprofiledexcludedicon = _backupTree.RenderIcon("agents-networkdrive-profiledexcluded", IconSize.Menu,
			                                                     string.Empty);
			networkprofiledincludedicon = _backupTree.RenderIcon("agents-networkdrive-profiledincluded", IconSize.Menu,
			                                                     string.Empty);

			dirprofiledexcludedicon = _backupTree.RenderIcon("agents-dirprofilingexcluded", IconSize.Menu, string.Empty);
			dirprofiledincludedicon = _backupTree.RenderIcon("agents-dirprofilingincluded", IconSize.Menu, string.Empty);
			dirprofiledfilterincludedicon = _backupTree.RenderIcon("agents-dirprofilingfilterincluded",
			                                                       IconSize.Menu, string.Empty);

			fileIcon = _backupTree.RenderIcon("agents-file", IconSize.Menu, string.Empty);
			selectedFileIcon = _backupTree.RenderIcon("agents-fileselected", IconSize.Menu, string.Empty);
			excludedFileIcon = _backupTree.RenderIcon("agents-fileexcluded", IconSize.Menu, string.Empty);
			deniedFileIcon = _backupTree.RenderIcon("agents-filedenied", IconSize.Menu, string.Empty);

			includedExcludedIcon = _backupTree.RenderIcon("agents-includedexcluded", IconSize.Menu, string.Empty);
			serverIcon = _backupTree.RenderIcon("agents-server", IconSize.Menu, string.Empty);

			filteredFileIcon = _backupTree.RenderIcon("agents-filteredfile", IconSize.Menu, string.Empty);

			fileProfilingExcludedIcon = _backupTree.RenderIcon("agents-fileprofilingexcluded", IconSize.Menu, string.Empty);
			fileProfilingIncludedIcon = _backupTree.RenderIcon("agents-fileprofilingincluded", IconSize.Menu, string.Empty);
			fileProfilingFilterIncludedIcon = _backupTree.RenderIcon("agents-fileprofilingfilterincluded", IconSize.Menu,
			                                                         string.Empty);

			// NoShowAll keeps a later ShowAll on the parent from making the hidden file pane
			// visible again.
			if (_onlyForFolderSelection)
			{
				pane.Child2.NoShowAll = true;
				pane.Child2.Visible = false;
			}

			return pane;
		}

		/// <summary>
		/// Returns the full path of the selected tree row, or an empty string when nothing is
		/// selected.
		/// </summary>
		public string CurrentFolder()
		{
			DirNode node;
			if (null != (node = _backupTree.NodeSelection.SelectedNode as DirNode))
				return node.FullName;
			return string.Empty;
		}

		/// <summary>
		/// Empties both stores; the server root is recreated by the next
		/// updateBackupStreeStore(IList) call.
		/// </summary>
		public void Clear()
		{
			_dirNodeStore.Clear();
			_backupFileStore.Clear();
		}

		/// <summary>
		/// Expands the server root at "0" and, only if that succeeded, its first volume at "0:0";
		/// the second expansion raises RowExpanded and so fetches that volume's folders.
		/// </summary>
		public void ExpandFirstDriveOfBackupTree()
		{
			if (_backupTree.ExpandRow(new TreePath("0"), false))
				_backupTree.ExpandRow(new TreePath("0:0"), false);
		}

		#endregion

		#region methods

		/// <summary>
		/// Creates a tree node from an agent attribute table and appends it under parent. The
		/// DirInfo setter runs in the constructor while the node has no parent yet, so no
		/// mixed-state mark is pushed upward there. The "Scanning..." child gives the row an
		/// expander before its real children are fetched; DoTreeExpanded clears it through
		/// updateBackupStreeStore.
		/// </summary>
		private void addDirToTree(Hashtable fd, DirNode parent)
		{
			var dirNode = new DirNode(this, fd);
			parent.AddChild(dirNode);
			dirNode.AParentWasFilteredWhenAdded = parent.AParentWasFilteredWhenAdded;
			dirNode.AddChild(new DirNode(this, "Scanning...", null, diricon));
		}

		/// <summary>
		/// Entry point for top-level data: with no parent a new server root is created and the
		/// given entries become its children.
		/// </summary>
		public void updateBackupStreeStore(IList dirs)
		{
			updateBackupStreeStore(null, dirs);
		}

		/// <summary>
		/// A null parent creates a root named by the agent's "account" entry, with the agent table
		/// itself as its DirInfo; each such call adds another root without removing existing ones.
		/// Otherwise the given node's children, including the placeholder, are removed and replaced
		/// by one node per entry in dirs.
		/// </summary>
		private void updateBackupStreeStore(DirNode parent, IList dirs)
		{
			if (parent == null)
			{
				var serverIcon = _backupTree.RenderIcon(ImageStock.Server.Name, IconSize.Menu, "Server");
				AgentModel agent = _view.CurrentAgent;
				Hashtable server = agent.Agent;
				parent = new DirNode(this, (string) server["account"], server, serverIcon);
				_dirNodeStore.AddNode(parent);
			}
			parent.Clear();
			foreach (Hashtable fd in dirs)
			{
				addDirToTree(fd, parent);
			}
		}

		/// <summary>
		/// Resets every flag and then sets each from the presence of one letter in attribStr.
		/// Example: "DSE" gives drive, selected and excluded; "DN" gives only drive, since N is
		/// checked only when D is absent, and likewise H only when S is absent. A null or empty
		/// attribStr leaves all flags false even when filter is non-empty, because the method
		/// returns before the filter check. In folder-selection mode only the drive and network
		/// flags are ever set.
		/// </summary>
		private void parseNodeAttrib(string attribStr, string filter, ref NodeAttrib attrib)
		{
			attrib.profiled = false;
			attrib.inherited = false;
			attrib.selected = false;
			attrib.excluded = false;
			attrib.someselected = false;
			attrib.filter = false;
			attrib.drive = false;
			attrib.network = false;
			attrib.both = false;

			if (string.IsNullOrEmpty(attribStr)) return;
			if (attribStr.IndexOf('D') > -1)
				attrib.drive = true;
			else if (attribStr.IndexOf('N') > -1)
				attrib.network = true;

			if (_onlyForFolderSelection) return;
			if (attribStr.IndexOf("P") > -1)
				attrib.profiled = true;
			if (attribStr.IndexOf("S") > -1)
				attrib.selected = true;
			else if (attribStr.IndexOf("H") > -1)
				attrib.someselected = true;
			if (attribStr.IndexOf("E") > -1)
				attrib.excluded = true;
			if (attribStr.IndexOf("I") > -1)
				attrib.inherited = true;
			if (attribStr.IndexOf("B") > -1)
				attrib.both = true;

			if (attribStr.IndexOf("F") > -1)
				attrib.filter = true;

			if (!string.IsNullOrEmpty(filter))
				attrib.filter = true;
		}

		/// <summary>
		/// Returns the agent's filter definitions as name to definition, cached in the agent table
		/// under "filters". On a cache miss they are fetched over RPC and stored; callers drop the
		/// "filters" key to force a refetch. Duplicate names make Hashtable.Add throw, which lands
		/// in the same catch. After a failure the agent is evicted and null is returned, which
		/// callers check for.
		/// </summary>
		private Hashtable getFilters()
		{
			AgentModel agent = _view.CurrentAgent;
			IDictionary agt = agent.Agent;
			var filters = (Hashtable) agt["filters"];
			if (null == filters)
			{
				try
				{
					BackupSelectionRpc sel = agent.getAgentRpc();
					IList _filters = sel.getFilters();
					filters = new Hashtable();
					foreach (IDictionary fd in _filters)
						filters.Add(fd["name"], fd["definition"]);
					agt.Add("filters", filters);
				}
				catch (Exception ex)
				{
					_view.agentCache.Remove(agent.AgentHash);
					_view.OnRpcFailure(ex);
				}
			}
			return filters;
		}

		#endregion

		#region popupactions

		/// <summary>
		/// Builds the shared selection actions once; both toggle actions start unchecked.
		/// </summary>
		public ActionGroup getPopupActions()
		{
			if (_popupGroup == null)
			{
				var entries = new[]
				              	{
				              		new ActionEntry("Deselect", ImageStock.DeselectItemIcon.Name, "Deselect", "", "Deselect", OnDeselectFolder),
				              		new ActionEntry("FiltersMenuDummy", ImageStock.FilterItemIcon.Name, "Filters", "", "Filters", OnMenuDummy),
				              		new ActionEntry("RemoveNetworkVolume", ImageStock.RemoveNetworkVolumeItemIcon.Name,
				              		                "Remove network volume ...", "", "Remove network volume ...", OnRemoveNetworkVolume)
				              	};

				var toggleEntries = new[]
				                    	{
				                    		new ToggleActionEntry("Include", ImageStock.IncludeItemIcon.Name, "Include", "", "Include",
				                    		                      OnIncludeFolder, false),
				                    		new ToggleActionEntry("Exclude", ImageStock.ExcludeItemIcon.Name, "Exclude", "", "Excluded",
				                    		                      OnExcludeFolder, false)
				                    	};

				_popupGroup = new ActionGroup("selectiongroup");
				_popupGroup.Add(entries);
				_popupGroup.Add(toggleEntries);
			}
			return _popupGroup;
		}

		#endregion

		#region popups

		private static void OnFiltersMenuButtonPressed(object sender, ButtonPressEventArgs e)
		{
		}

		/// <summary>
		/// Builds a new context menu for the tree row at path each time it is shown. Depth 1 is the
		/// server root and gets only "Add Network Volume"; deeper rows get the Filters submenu,
		/// Include, Exclude, Deselect and Refresh. Include is enabled only when the folder is
		/// neither inheriting nor excluded; Exclude is disabled only when both hold. Depth 2 rows
		/// whose path starts with two backslashes also get "Remove Network Volume".
		/// </summary>
		private void handleTreePopup(TreePath path)
		{
			if (_onlyForFolderSelection) return;
			var node = _dirNodeStore.GetNode(path) as DirNode;
			var dir = node.DirInfo;
			int depth = path.Depth;

			var filter = (string) dir["filter"];
			parseNodeAttrib((string) dir["attribs"], filter, ref _attrib);

			var popupMenu = new Menu();

			{
				MenuItem filters;
				var filtersItem = new MenuItem("Filters");
				CheckMenuItem item;
				var filterMenu = new Menu();
				if (depth != 1)
				{
					popupMenu.Append(filtersItem);

					item = new CheckMenuItem("Include");
					if (_attrib.selected)
						item.Active = true;

					item.Sensitive = (!_attrib.inherited && !_attrib.excluded);
					item.Activated += OnIncludeFolder;
					popupMenu.Append(item);

					item = new CheckMenuItem("Exclude");
					if (_attrib.excluded)
						item.Active = true;

					item.Sensitive = (!_attrib.inherited || !_attrib.excluded);
					item.Activated += OnExcludeFolder;
					popupMenu.Append(item);

					filters = new MenuItem("Deselect");
					popupMenu.Append(filters);
					filters.Activated += OnDeselectFolder;

					popupMenu.Append(new SeparatorMenuItem());

					filters = new MenuItem("Refresh");
					filters.Activated += OnRefreshFolder;
					popupMenu.Append(filters);
				}
				if (depth == 1)
				{
					filters = new MenuItem("Add Network Volume");
					filters.ButtonPressEvent += OnAddNetworkVolume;

					popupMenu.Append(filters);
				}
				if (depth == 2)
				{
					if (node.FullName.StartsWith("\\\\"))
					{
						filters = new MenuItem("Remove Network Volume");
						filters.ButtonPressEvent += OnRemoveNetworkVolume;
						popupMenu.Append(filters);
					}
				}

				var newFilter = new MenuItem("New Filter...");
				filterMenu.Append(newFilter);

				newFilter.ButtonPressEvent += OnNewFilter;

				var editFilter = new MenuItem("Edit Filter...");
				editFilter.ButtonPressEvent += OnEditFilter;
				filterMenu.Append(editFilter);

				filterMenu.Append(new SeparatorMenuItem());

				// The folder's active filters are stored as one semicolon-separated string;
				// sorting lets BinarySearch test membership. Example: "tmp;docs" becomes
				// ["docs","tmp"], and searching "docs" finds index 0, so that filter's item is
				// checked.
				string[] activeFilters = null;
				if (null != filter)
				{
					activeFilters = filter.Split(new[] {';'});
					Array.Sort(activeFilters);
				}

				// A null result means the filter fetch failed and was already reported, so the
				// submenu keeps only the New and Edit entries.
				IDictionary fdefs = getFilters();

				if (fdefs != null)
				foreach (string name in fdefs.Keys)
				{
					item = new CheckMenuItem(name);
					bool active = (activeFilters != null && Array.BinarySearch(activeFilters, name) > -1);
					if (active)
						item.Active = true;

					// Filter items are disabled for folders that inherit their state, are excluded
					// or are selected.
					item.Sensitive = (!_attrib.inherited && !_attrib.excluded && !_attrib.selected);
					item.ButtonPressEvent += OnFilterMenuItem;
					filterMenu.Append(item);
				}

				filtersItem.Submenu = filterMenu;
				filterMenu.ButtonPressEvent += OnFiltersMenuButtonPressed;
			}
			popupMenu.ShowAll();
			popupMenu.Popup();
		}

		#region removenetworkvolume

		/// <summary>
		/// Removes the selected network volume by calling addNetworkVolume with false and its
		/// lowercased path; only on success is the node removed from the server root at "0".
		/// </summary>
		private void DoRemoveNetworkVolume(params object[] param)
		{
			var node = _backupTree.NodeSelection.SelectedNode as DirNode;
			if (node != null)
			{
				try
				{
					BackupSelectionRpc sel = _view.CurrentAgent.getAgentRpc();
					if (sel.addNetworkVolume(node.FullName.ToLower(), false))
					{
						var root = _dirNodeStore.GetNode(new TreePath("0")) as DirNode;
						root.RemoveChild(node);
					}
				}
				catch (Exception ex)
				{
					_view.agentCache.Remove(_view.CurrentAgent.AgentHash);
					_view.OnRpcFailure(ex);
				}
			}
		}

		private static void OnMenuDummy(object sender, EventArgs e)
		{
		}

		private void OnRemoveNetworkVolume(object sender, EventArgs e)
		{
			_view.checkedCaller.Call((DoRemoveNetworkVolume));
		}

		#endregion

		#region addnetworkvolume

		/// <summary>
		/// Shows the add dialog and, on OK, registers the volume with the agent, fetches its
		/// attribute table and appends it under the server root with a placeholder child. The
		/// finally block destroys the dialog even when the RPC throws; any exception, from the
		/// dialog or the RPCs, evicts the agent and is reported.
		/// </summary>
		private void DoAddNetworkVolume(params object[] param)
		{
			try
			{
				using (var dlg = new AddNetworkVolumeDialog("Adding network volume", (Window) _backupTree.Toplevel))
				{
					try
					{
						ResponseType result = (ResponseType) dlg.Run();

						if (result == ResponseType.Ok)
						{
							BackupSelectionRpc sel = _view.CurrentAgent.getAgentRpc();
							if (sel.addNetworkVolume(dlg.VolumeName, true))
							{
								Hashtable dir = sel.getFolderAttributes(dlg.VolumeName);
								var root = _dirNodeStore.GetNode(new TreePath("0")) as DirNode;
								addDirToTree(dir, root);
							}
						}
					}
					finally
					{
						dlg.Destroy();
					}
				}
			}
			catch (Exception ex)
			{
				_view.agentCache.Remove(_view.CurrentAgent.AgentHash);
				_view.OnRpcFailure(ex);
			}
		}

		private void OnAddNetworkVolume(object sender, ButtonPressEventArgs e)
		{
			_view.checkedCaller.Call((DoAddNetworkVolume));
		}

		#endregion

		/// <summary>
		/// Handles right-button release on the tree for agents with the "group.SE_Selection" right.
		/// Unselecting the table matters because DoInclusion, DoExclusion, DoDeselect and
		/// DoApplyFilter prefer a single selected table row over the tree selection.
		/// </summary>
		private void OnTreeButtonPress(object sender, ButtonReleaseEventArgs e)
		{
			if (!_view.CurrentAgent.HasRight("group.SE_Selection"))
				return;

			if (e.Event.Button == 3)
			{
				_backupFilesTree.Selection.UnselectAll();
				// The popup is shown only when a tree row is selected when the button is released.
				TreePath[] selectedRows = _backupTree.Selection.GetSelectedRows();
				if (selectedRows.Length > 0)
					handleTreePopup(selectedRows[0]);
			}
		}


		/// <summary>
		/// userdata[0] is the requested inclusion state. The target is the Peer of a single
		/// selected table row (the folder itself for a folder row, the containing folder for a file
		/// row), otherwise the selected tree folder. On success the folder's attributes are
		/// reloaded; the mixed-state "B" mark is then added to or stripped from every ancestor
		/// according to the requested state before the table is rebuilt.
		/// </summary>
		private void DoInclusion(params object[] userdata)
		{
			if (!_view.CurrentAgent.HasRight("group.SE_Selection"))
				return;

			try
			{
				BackupSelectionRpc sel = _view.CurrentAgent.getAgentRpc();

				bool active = (bool) userdata[0];

				DirNode dnode = null;
				ITreeNode[] nodes = _backupFilesTree.NodeSelection.SelectedNodes;

				if (nodes.Length == 1)
					dnode = (nodes[0] as TableNode).Peer;
				DirNode dir = dnode ?? _backupTree.NodeSelection.SelectedNode as DirNode;

				if (sel.setPathInclusion(dir.FullName, active))
				{
					Hashtable dirinfo = sel.getFolderAttributes(dir.FullName);
					dir.DirInfo = dirinfo;
				}
				if (dir.Parent != null)
					dir.UpdateParentAttribs(dir.Parent as DirNode, active);

				_view.checkedCaller.Call((DoFileTableUpdate));
				_backupFilesTree.QueueDraw();
				_backupTree.QueueDraw();
			}
			catch (Exception ex)
			{
				_view.agentCache.Remove(_view.CurrentAgent.AgentHash);
				_view.OnRpcFailure(ex);
			}
		}


		/// <summary>
		/// Mirrors DoInclusion with setPathExclusion. The table is rebuilt only when exclusion is
		/// removed; when it is set, a redraw suffices because TableNode.Icon shows every file of an
		/// excluded folder as excluded.
		/// </summary>
		private void DoExclusion(params object[] userData)
		{
			if (!_view.CurrentAgent.HasRight("group.SE_Selection"))
				return;

			try
			{
				bool active = (bool) userData[0];
				BackupSelectionRpc sel = _view.CurrentAgent.getAgentRpc();

				DirNode dnode = null;


				ITreeNode[] nodes = _backupFilesTree.NodeSelection.SelectedNodes;
				if (nodes.Length == 1)
				{
					dnode = (nodes[0] as TableNode).Peer;
				}
				DirNode dir = dnode ?? _backupTree.NodeSelection.SelectedNode as DirNode;
				if (sel.setPathExclusion(dir.FullName, active))
				{
					Hashtable dirinfo = sel.getFolderAttributes(dir.FullName);
					dir.DirInfo = dirinfo;
				}
				if (dir.Parent != null)
					dir.UpdateParentAttribs(dir.Parent as DirNode, active);
				if (active == false)
					_view.checkedCaller.Call((DoFileTableUpdate));
				_backupFilesTree.QueueDraw();
				_backupTree.QueueDraw();
			}
			catch (Exception ex)
			{
				_view.agentCache.Remove(_view.CurrentAgent.AgentHash);
				_view.OnRpcFailure(ex);
			}
		}


		/// <summary>
		/// Clears any inclusion or exclusion on the chosen folder, using the same target rules as
		/// DoInclusion, then reloads its attributes and rebuilds the table.
		/// </summary>
		private void DoDeselect(params object[] userData)
		{
			try
			{
				BackupSelectionRpc sel = _view.CurrentAgent.getAgentRpc();
				DirNode dnode = null;
				ITreeNode[] nodes = _backupFilesTree.NodeSelection.SelectedNodes;
				if (nodes.Length == 1)
				{
					dnode = (nodes[0] as TableNode).Peer;
				}
				DirNode dir = dnode ?? _backupTree.NodeSelection.SelectedNode as DirNode;
				if (sel.clearSelection(dir.FullName))
				{
					Hashtable dirinfo = sel.getFolderAttributes(dir.FullName);
					dir.DirInfo = dirinfo;
				}

				_view.checkedCaller.Call((DoFileTableUpdate));
				_backupFilesTree.QueueDraw();
				_backupTree.QueueDraw();
			}
			catch (Exception ex)
			{
				_view.agentCache.Remove(_view.CurrentAgent.AgentHash);
				_view.OnRpcFailure(ex);
			}
		}

		/// <summary>
		/// Passes the menu item's Active state to DoInclusion as the state to set.
		/// </summary>
		private void OnIncludeFolder(object sender, EventArgs e)
		{
			var item = (CheckMenuItem) sender;
			_view.checkedCaller.Call((DoInclusion), item.Active);
		}

		private void OnExcludeFolder(object sender, EventArgs e)
		{
			var item = (CheckMenuItem) sender;
			_view.checkedCaller.Call((DoExclusion), item.Active);
		}

		private void OnDeselectFolder(object sender, EventArgs e)
		{
			_view.checkedCaller.Call((DoDeselect));
		}

		/// <summary>
		/// Forces the selected folder's children to be refetched: Clear resets ChildrenRetrieved,
		/// the table update calls DoTreeExpanded to reload them, and the row is then expanded
		/// again. The server root is skipped.
		/// </summary>
		private void OnRefreshFolder(object sender, EventArgs e)
		{
			TreePath[] paths = _backupTree.Selection.GetSelectedRows();
			if (paths.Length == 0) return;
			var node = _dirNodeStore.GetNode(paths[0]) as DirNode;
			if (node.Parent == null) return;
			node.Clear();
			DoFileTableUpdate();
			_backupTree.ExpandRow(paths[0], false);
		}

		/// <summary>
		/// userdata[0] is the filter name and userdata[1] the item's checked state: unchecked
		/// applies the filter, checked removes it. After applying, each existing child is marked as
		/// added under a filtered parent, which makes its IsSomeSelected report false.
		/// </summary>
		private void DoApplyFilter(params object[] userdata)
		{
			DirNode dnode = null;
			ITreeNode[] nodes = _backupFilesTree.NodeSelection.SelectedNodes;
			if (nodes.Length == 1)
				dnode = (nodes[0] as TableNode).Peer;
			DirNode dir = dnode ?? _backupTree.NodeSelection.SelectedNode as DirNode;

			BackupSelectionRpc sel = _view.CurrentAgent.getAgentRpc();
			string filter = (string) userdata[0];
			try
			{
				if (!(bool) userdata[1])
					sel.applyFilter(dir.FullName, filter);
				else
					sel.removeFilter(dir.FullName, filter);
				XmlRpcStruct dirinfo = sel.getFolderAttributes(dir.FullName);
				dir.DirInfo = dirinfo;

				if (!(bool) userdata[1])
				{
					for (int i = 0; i < dir.ChildCount; i++)
					{
						((DirNode) dir[i]).AParentWasFilteredWhenAdded = true;
					}
				}

				_view.checkedCaller.Call((DoFileTableUpdate));
				_backupFilesTree.QueueDraw();
				_backupTree.QueueDraw();
			}
			catch (Exception ex)
			{
				_view.agentCache.Remove(_view.CurrentAgent.AgentHash);
				_view.OnRpcFailure(ex);
			}
		}

		/// <summary>
		/// The filter name is taken from the menu item's label text, which handleTreePopup set to
		/// the filter's key.
		/// </summary>
		private void OnFilterMenuItem(object sender, ButtonPressEventArgs e)
		{
			var item = (CheckMenuItem) sender;
			_view.checkedCaller.Call((DoApplyFilter), ((Label) item.Child).Text, item.Active);
		}

		/// <summary>
		/// On OK with a successful addFilterSpec, the cached "filters" entry is dropped so the next
		/// getFilters call fetches the list including the new filter.
		/// </summary>
		private void OnNewFilter(object sender, ButtonPressEventArgs e)
		{
			AddFilterDialog dlg = new AddFilterDialog("Define new filter", (Window) _backupTree.Toplevel);
			ResponseType result = (ResponseType) dlg.Run();
			try
			{
				if (result == ResponseType.Ok)
				{
					try
					{
						BackupSelectionRpc bs = _view.CurrentAgent.getAgentRpc();
						if (bs.addFilterSpec(dlg.entFilterName.Text, dlg.entFilter.Text))
						{
							_view.CurrentAgent.Agent.Remove("filters");
						}
					}
					catch (Exception ex)
					{
						_view.agentCache.Remove(_view.CurrentAgent.AgentHash);
						_view.OnRpcFailure(ex);
					}
				}
			}
			finally
			{
				dlg.Destroy();
			}
		}

		/// <summary>
		/// Shows the definition of the chosen filter from the cached table; OnEditFilter has
		/// already filled that cache through getFilters.
		/// </summary>
		private void OnEditFilterDialogComboBoxChanged(object sender, EventArgs args)
		{
			AgentModel agent = _view.CurrentAgent;
			IDictionary agt = agent.Agent;
			var cb = sender as ComboBox;
			if (cb != null)
				((EditFilterDialog) cb.Toplevel).entFilter.Text = (string) ((IDictionary) agt["filters"])[cb.ActiveText];
		}

		/// <summary>
		/// After confirmation the filter is removed on the agent, from the combo box and from the
		/// cached table, and the first remaining entry is selected.
		/// </summary>
		private void OnEditFilterDialogDeleteButtonClicked(object sender, EventArgs args)
		{
			ResponseType result = DialogUtils.ConfirmDialog((Window) _backupTree.Toplevel,
			                                                "Are you sure you want to delete this filter?");
			if (ResponseType.Yes == result)
			{
				try
				{
					BackupSelectionRpc bs = _view.CurrentAgent.getAgentRpc();
					var dlg = (EditFilterDialog) ((Button) sender).Toplevel;
					string name = dlg.entFilterName.ActiveText;
					bs.removeFilterSpec(name);
					dlg.entFilterName.RemoveText(dlg.entFilterName.Active);
					dlg.entFilterName.Active = 0;
					((IDictionary) _view.CurrentAgent.Agent["filters"]).Remove(name);
				}
				catch (Exception ex)
				{
					_view.agentCache.Remove(_view.CurrentAgent.AgentHash);
					_view.OnRpcFailure(ex);
				}
			}
		}

		/// <summary>
		/// Fills the combo box with every filter name; if the fetch failed, the method returns
		/// without running the dialog. Changed is hooked before Active is set to 0, so the first
		/// filter's definition is shown at once. On OK an edited definition is saved as a remove
		/// followed by an add, and the cache is dropped.
		/// </summary>
		private void OnEditFilter(object sender, ButtonPressEventArgs e)
		{
			var dlg = new EditFilterDialog("Edit filters", (Window) _backupTree.Toplevel);
			IDictionary fdefs = getFilters();
			if (fdefs == null) return;
			foreach (string _name in fdefs.Keys)
				dlg.entFilterName.AppendText(_name);
			dlg.entFilterName.Changed += OnEditFilterDialogComboBoxChanged;
			dlg.entFilterName.Active = 0;
			dlg.btnDelete.Clicked += OnEditFilterDialogDeleteButtonClicked;
			ResponseType result = (ResponseType) dlg.Run();
			try
			{
				if (result == ResponseType.Ok)
				{
					try
					{
						AgentModel agent = _view.CurrentAgent;
						IDictionary agt = agent.Agent;
						if (dlg.entFilter.Text != (string) ((IDictionary) agt["filters"])[dlg.entFilterName.ActiveText])
						{
							BackupSelectionRpc sel = _view.CurrentAgent.getAgentRpc();
							sel.removeFilterSpec(dlg.entFilterName.ActiveText);
							sel.addFilterSpec(dlg.entFilterName.ActiveText, dlg.entFilter.Text);
							agt.Remove("filters");
						}
					}
					catch (Exception ex)
					{
						_view.agentCache.Remove(_view.CurrentAgent.AgentHash);
						_view.OnRpcFailure(ex);
					}
				}
			}
			finally
			{
				dlg.Destroy();
			}
		}

		#endregion

		#region expand tree

		/// <summary>
		/// userData[0] is the row's TreePath and userData[1] says whether to expand it after
		/// loading. Children are fetched only while ChildrenRetrieved is false, and the server root
		/// is never fetched. The asynchronous call is polled every 10 ms on the calling thread, so
		/// the UI processes no events until it completes; pending events are flushed first so the
		/// row state is drawn before the wait.
		/// </summary>
		private void DoTreeExpanded(params object[] userData)
		{
			var node = _dirNodeStore.GetNode((TreePath) userData[0]) as DirNode;
			if (node.Parent == null) return;

			if (!node.ChildrenRetrieved)
			{
				try
				{
					Utils.ProccesPendingsEvents();
					node.Clear();

					BackupSelectionRpc bs = _view.CurrentAgent.getAgentRpc();
					try
					{
						Utils.ActivateBusyCursor(_backupTree.Toplevel);
						IAsyncResult result = bs.BeginGetDirs(node.FullName, null, null);
						while (!result.IsCompleted)
						{
							Thread.Sleep(10);
						}
						IList dirs = bs.EndGetDirs(result);


						//Workaround:  After we have worked with the backup tree make
						//sure the attributes are plain inherit so everything gets enabled
						//->clean out remaining attributes
						if (_onlyForFolderSelection)
						{
							foreach (IDictionary id in dirs)
							{
								id["attribs"] = "";
							}
						}
						// This replaces the children and resets ChildrenRetrieved through Clear,
						// so the flag must be set true only afterwards.
						updateBackupStreeStore(node, dirs);

						node.ChildrenRetrieved = true;

						if ((bool) userData[1])
							_backupTree.ExpandToPath((TreePath) userData[0]);
					}
					finally
					{
						Utils.DeactivateBusyCursor(_backupTree.Toplevel);
					}
				}
				catch (Exception ex)
				{
					_view.agentCache.Remove(_view.CurrentAgent.AgentHash);
					_view.OnRpcFailure(ex);
				}
			}
		}

		/// <summary>
		/// Runs on every expansion; DoTreeExpanded fetches only the first time, or again after
		/// Clear or Refresh.
		/// </summary>
		private void OnBackupTreeExpanded(object o, RowExpandedArgs e)
		{
			_view.checkedCaller.Call((DoTreeExpanded), e.Path, true);
		}

		#endregion

		#region populate table

		/// <summary>
		/// Adds a table row that mirrors a tree child folder and reads its name and icon from it.
		/// </summary>
		private void AddDirToFileStore(DirNode dir)
		{
			var tn = new TableNode(this, dir);
			_backupFileStore.AddNode(tn);
		}

		/// <summary>
		/// Rebuilds the table for the selected folder. Nothing selected leaves it untouched; the
		/// server root only empties it. Children are loaded first, without expanding the row,
		/// because the folder rows are taken from the tree node's children. Folders are listed
		/// before files, each file row is linked to the folder node, and the folder's attributes
		/// are then reloaded, which also repaints its row.
		/// </summary>
		private void DoFileTableUpdate(params object[] userData)
		{
			try
			{
				TreePath[] paths = _backupTree.Selection.GetSelectedRows();
				if (paths.Length == 0)
					return;

				var node = _backupTree.NodeSelection.SelectedNode as DirNode;
				if (node.Parent == null)
				{
					_backupFileStore.Clear();
					return;
				}
				_backupFileStore.Clear();
				DoTreeExpanded(paths[0], false);

				if (_onlyForFolderSelection)
					return;

				BackupSelectionRpc bs = _view.CurrentAgent.getAgentRpc();
				try
				{
					Utils.ActivateBusyCursor(_backupTree.Toplevel);
					IAsyncResult result = bs.BeginGetFiles(node.FullName, null, null);
					while (!result.IsCompleted)
					{
						Thread.Sleep(10);
					}

					var files = bs.EndGetFiles(result);


					// add dirs to NodeStore
					for (int i = 0; i < node.ChildCount; i++)
					{
						AddDirToFileStore((DirNode) node[i]);
					}

					// add files to NodeStore
					foreach (Hashtable fd in files)
					{
						var tn = new TableNode(this, fd, node);
						_backupFileStore.AddNode(tn);
					}

					//Check selected
					node.DirInfo = bs.getFolderAttributes(node.FullName);
				}
				finally
				{
					Utils.DeactivateBusyCursor(_backupTree.Toplevel);
				}
			}
			catch (Exception ex)
			{
				_view.agentCache.Remove(_view.CurrentAgent.AgentHash);
				_view.OnRpcFailure(ex);
			}
		}


		/// <summary>
		/// Maps the file's "iconidx" entry to an icon; unknown values fall back to the plain file
		/// icon. A missing or non-integer entry makes the cast throw.
		/// </summary>
		private Pixbuf getFileIcon(IDictionary fd)
		{
			Pixbuf icon;
			switch ((int) fd["iconidx"])
			{
				case (int) FileSelectAttribs.FileProfilingIncluded:
					icon = fileProfilingIncludedIcon;
					break;
				case (int) FileSelectAttribs.FileProfilingFilterIncluded:
					icon = fileProfilingFilterIncludedIcon;
					break;
				case (int) FileSelectAttribs.FileProfilingExcluded:
					icon = fileProfilingExcludedIcon;
					break;
				case (int) FileSelectAttribs.FilteredFile:
					icon = filteredFileIcon;
					break;
				case (int) FileSelectAttribs.SelectedFile:
					icon = selectedFileIcon;
					break;
				case (int) FileSelectAttribs.ExcludedFile:
					icon = excludedFileIcon;
					break;
				case (int) FileSelectAttribs.DeniedFile:
					icon = deniedFileIcon;
					break;
				case (int) FileSelectAttribs.File:
					icon = fileIcon;
					break;
				default:
					icon = fileIcon;
					break;
			}
			return icon;
		}

		private void OnBackupTreeSelectionChanged(object source, EventArgs e)
		{
			_view.checkedCaller.Call((DoFileTableUpdate));
		}

		#region includedexcluded FileTable

		/// <summary>
		/// userData[0] holds the table paths to toggle. Their names are sent with the folder's
		/// "name" entry; on success the folder's attributes are reloaded and each row's iconidx is
		/// flipped locally instead of refetching the files: 3 becomes 0 and any other value becomes
		/// 3. Example: rows at 3 and 2 become 0 and 3.
		/// </summary>
		private void DoFileInclusion(params object[] userData)
		{
			try
			{
				var node = _backupTree.NodeSelection.SelectedNode as DirNode;
				IDictionary dir = node.DirInfo;
				var paths = (TreePath[]) userData[0];

				var names = new string[paths.Length];

				int i = 0;
				foreach (TreePath path in paths)
				{
					var tn = _backupFileStore.GetNode(path) as TableNode;
					names[i] = (string) tn.Info["name"];
					i++;
				}
				BackupSelectionRpc sel = _view.CurrentAgent.getAgentRpc();
				if (sel.toggleFileInclusion((string) dir["name"], names))
				{
					XmlRpcStruct f_attribs = sel.getFolderAttributes((string) dir["name"]);
					node.DirInfo = f_attribs;
					foreach (TreePath path in paths)
					{
						var tn = _backupFileStore.GetNode(path) as TableNode;
						var fInfo = tn.Info;
						int idx = (int) fInfo["iconidx"];
						idx = (idx == 3) ? 0 : 3;
						fInfo["iconidx"] = idx;
						tn.DoChange();
					}
				}
			}
			catch (Exception ex)
			{
				_view.agentCache.Remove(_view.CurrentAgent.AgentHash);
				_view.OnRpcFailure(ex);
			}
		}


		/// <summary>
		/// Same as DoFileInclusion with toggleFileExclusion, flipping iconidx between 2 and 0
		/// instead.
		/// </summary>
		private void DoFileExclusion(params object[] userData)
		{
			try
			{
				var node = _backupTree.NodeSelection.SelectedNode as DirNode;
				IDictionary dir = node.DirInfo;
				var paths = (TreePath[]) userData[0];
				var names = new string[paths.Length];
				int i = 0;
				foreach (TreePath path in paths)
				{
					var tn = _backupFileStore.GetNode(path) as TableNode;
					names[i] = (string) tn.Info["name"];
					i++;
				}
				BackupSelectionRpc sel = _view.CurrentAgent.getAgentRpc();
				if (sel.toggleFileExclusion((string) dir["name"], names))
				{
					XmlRpcStruct f_attribs = sel.getFolderAttributes((string) dir["name"]);
					node.DirInfo = f_attribs;
					foreach (TreePath path in paths)
					{
						var tn = _backupFileStore.GetNode(path) as TableNode;
						var fInfo = tn.Info;
						int idx = (int) fInfo["iconidx"];
						idx = (idx == 2) ? 0 : 2;
						fInfo["iconidx"] = idx;
						tn.DoChange();
					}
				}
			}
			catch (Exception ex)
			{
				_view.agentCache.Remove(_view.CurrentAgent.AgentHash);
				_view.OnRpcFailure(ex);
			}
		}


		/// <summary>
		/// Only file rows are considered; they are split by their current iconidx into included and
		/// excluded groups, and rows in any other state are ignored. Each non-empty group is
		/// toggled on the agent, which clears it, the folder attributes are reloaded in any case,
		/// and the affected rows are reset to the plain file state.
		/// </summary>
		private void DoFileClear(params object[] userData)
		{
			try
			{
				var node = _backupTree.NodeSelection.SelectedNode as DirNode;
				IDictionary dir = node.DirInfo;
				var paths = (TreePath[]) userData[0];
				var includedNodes = new ArrayList();
				var excludedNodes = new ArrayList();
				var includedNames = new ArrayList();
				var excludedNames = new ArrayList();

				foreach (TreePath path in paths)
				{
					var tn = _backupFileStore.GetNode(path) as TableNode;
					if (!tn.IsDirNode)
					{
						switch ((int) tn.Info["iconidx"])
						{
							case (int) FileSelectAttribs.ExcludedFile:
								excludedNodes.Add(tn);
								excludedNames.Add(tn.Info["name"]);
								break;
							case (int) FileSelectAttribs.SelectedFile:
								includedNodes.Add(tn);
								includedNames.Add(tn.Info["name"]);
								break;
						}
					}
				}

				BackupSelectionRpc sel = _view.CurrentAgent.getAgentRpc();
				if (includedNodes.Count > 0)
					sel.toggleFileInclusion((string) dir["name"], (string[]) includedNames.ToArray(typeof (string)));
				if (excludedNodes.Count > 0)
					sel.toggleFileExclusion((string) dir["name"], (string[]) excludedNames.ToArray(typeof (string)));
				XmlRpcStruct f_attribs = sel.getFolderAttributes((string) dir["name"]);
				node.DirInfo = f_attribs;

				foreach (TableNode node1 in includedNodes)
				{
					node1.Info["iconidx"] = (int) FileSelectAttribs.File;
					node1.DoChange();
				}
				foreach (TableNode node2 in excludedNodes)
				{
					node2.Info["iconidx"] = (int) FileSelectAttribs.File;
					node2.DoChange();
				}
			}
			catch (Exception ex)
			{
				_view.agentCache.Remove(_view.CurrentAgent.AgentHash);
				_view.OnRpcFailure(ex);
			}
		}


		/// <summary>
		/// Activating a folder row selects its tree node, which raises the selection change and
		/// reloads the table for that folder.
		/// </summary>
		private void OnFileTableRowActivated(object sender, RowActivatedArgs e)
		{
			var node = _backupFileStore.GetNode(e.Path) as TableNode;
			if (node.IsDirNode)
			{
				// using toplevel path behind ondir info is dirty
				// but was the only one who worked correct.
				_backupTree.ExpandToPath(node.Peer.TreePath);
				_backupTree.NodeSelection.SelectedNode = node.Peer;
			}
		}


		/// <summary>
		/// Builds a new action group and UIManager for each popup. Only the first selected row is
		/// checked: all actions are disabled when its folder is excluded, and Deselect is disabled
		/// when that folder is selected.
		/// </summary>
		private void handleBackupFilesTreePopup()
		{
			ITreeNode[] nodes = _backupFilesTree.NodeSelection.SelectedNodes;
			if (nodes.Length == 0) return;

			var entries = new[]
			              	{
			              		new ActionEntry("fSelect", ImageStock.BackupStatusSuccessful.Name, "Select", "", "", OnSelectFile),
			              		new ActionEntry("fExclude", ImageStock.FileExcludedIcon.Name, "Exclude", "", "", OnExcludeFile),
			              		new ActionEntry("fDeselect", ImageStock.FileIcon.Name, "Deselect", "", "", OnDeselectFile)
			              	};
			var fileGroup = new ActionGroup("FilesAction");
			fileGroup.Add(entries);
			fileGroup.Sensitive = !((TableNode) nodes[0]).Peer.IsExcluded;
			fileGroup["fDeselect"].Sensitive = !((TableNode) nodes[0]).Peer.IsSelected;

			var filtableUiManager = new UIManager();

			filtableUiManager.InsertActionGroup(fileGroup, 0);
			filtableUiManager.AddUiFromString(FileTableRightClickXml);

			var fileTablePopupMenu = (Menu) filtableUiManager.GetWidget("/FileTablePopup");
			fileTablePopupMenu.Popup();
		}


		/// <summary>
		/// Wrapping paths in an array makes that TreePath[][] the params array itself through array
		/// covariance, so DoFileInclusion receives the whole paths array as userData[0]; passing
		/// paths alone would spread the individual paths.
		/// </summary>
		private void OnSelectFile(object sender, EventArgs e)
		{
			TreePath[] paths = _backupFilesTree.Selection.GetSelectedRows();
			_view.checkedCaller.Call((DoFileInclusion), new[] {paths});
		}

		private void OnExcludeFile(object sender, EventArgs e)
		{
			TreePath[] paths = _backupFilesTree.Selection.GetSelectedRows();
			_view.checkedCaller.Call((DoFileExclusion), new[] {paths});
		}

		private void OnDeselectFile(object sender, EventArgs e)
		{
			TreePath[] paths = _backupFilesTree.Selection.GetSelectedRows();
			_view.checkedCaller.Call((DoFileClear), new[] {paths});
		}

		/// <summary>
		/// Runs before the view's default handling, so the selection seen here is the one before
		/// this click, and RetVal = true keeps the view from changing it. Folder rows are counted
		/// among the selected rows, stopping at two; two folders, or one folder in a multi-row
		/// selection, are rejected. Example: one folder and one file selected gives a count of 1
		/// with 2 rows, so the error is shown.
		/// </summary>
		[GLib.ConnectBefore]
		private void OnFileTableClick(object sender, ButtonPressEventArgs e)
		{
			if (!_view.CurrentAgent.HasRight("group.SE_Selection"))
				return;

			if (_backupFilesTree.GetPathAtPos((int) e.Event.X, (int) e.Event.Y, out var path, out var column))
			{
				var node = _backupFileStore.GetNode(path) as TableNode;

				var selectedRows = _backupFilesTree.Selection.GetSelectedRows();

				int nodesDir = 0;
				for (int i = 0; nodesDir != 2 && i < selectedRows.Length; i++)
                {
					if ((_backupFileStore.GetNode(selectedRows[i]) as TableNode).IsDirNode)
						nodesDir++;
				}
				if(nodesDir == 2 || nodesDir>0 && selectedRows.Length>1)
                {
					DialogUtils.ShowErrorDialog((Window)_backupTree.Toplevel, "Multiple selections including folders are not yet supported");
					e.RetVal = false;
					return;
                }

				// Folder rows react only to the right button, opening the tree popup for their
				// tree node; a left click falls through to the default selection handling.
				if (node.IsDirNode)
				{
					if (e.Event.Button == 3)
					{
						e.RetVal = true;
						//select to active if cursor key or mouse left click is used.
						if (_backupFilesTree.Selection.GetSelectedRows().Length <= 1)
						{
							_backupFilesTree.NodeSelection.UnselectAll();
							_backupFilesTree.NodeSelection.SelectNode(node);
						}

						handleTreePopup(node.Peer.TreePath);
					}
					return;
				}
				// A click on the empty-titled icon column toggles that one file: the right button
				// toggles exclusion, any other button inclusion.
				if (column.Title == string.Empty)
				{
					if (e.Event.Button == 3)
					{
						_view.checkedCaller.Call((DoFileExclusion), new[] {new[] {path}});
					}
					else
					{
						_view.checkedCaller.Call((DoFileInclusion), new[] {new[] {path}});
					}
				}
				else
				{
					// On other columns a right click keeps an existing multi-row selection,
					// otherwise selects the clicked row, then opens the file popup.
					if (e.Event.Button == 3)
					{
						//select to active if cursor key or mouse left click is used.
						if (_backupFilesTree.Selection.GetSelectedRows().Length <= 1)
						{
							_backupFilesTree.NodeSelection.UnselectAll();
							_backupFilesTree.NodeSelection.SelectNode(node);
						}

						e.RetVal = true;
						handleBackupFilesTreePopup();
					}
				}
			}
		}

		#endregion

		/// <summary>
		/// Marks the selected folder as not retrieved and reloads its children without expanding
		/// the row; the server root is skipped by DoTreeExpanded.
		/// </summary>
		public void Refresh()
		{
			TreePath[] paths = _backupTree.Selection.GetSelectedRows();
			if (paths.Length == 0) return;
			((DirNode) _dirNodeStore.GetNode(paths[0])).ChildrenRetrieved = false;
			DoTreeExpanded(paths[0], false);
		}

		#endregion

		#region inner classes

		/// <summary>
		/// Tree row for the server root, a volume or a folder. It keeps the agent's attribute table
		/// and a parsed copy of its flags, and derives selected, excluded and filtered state by
		/// walking up its parents.
		/// </summary>
		[TreeNode(ListOnly = false)]
		private class DirNode : TreeNode
		{
			private NodeAttrib _attrib;
			private readonly BackupPanel _bp;
			private readonly string _name;
			private bool _isscanning;
			private Hashtable _dirInfo;

			/// <summary>
			/// A non-null name overrides the name derived from the path; the icon argument is not
			/// stored.
			/// </summary>
			public DirNode(BackupPanel bp, string name, Hashtable info, Pixbuf icon)
			{
				_dirInfo = info;
				_name = name;
				_bp = bp;
			}

			public DirNode(BackupPanel bp, Hashtable info, Pixbuf icon) : this(bp, null, info, icon)
			{
			}

			/// <summary>
			/// Goes through the DirInfo setter so the attribute flags are parsed at once; the node
			/// has no parent yet, so nothing is pushed upward.
			/// </summary>
			public DirNode(BackupPanel bp, Hashtable info) : this(bp, info, null)
			{
				DirInfo = info;
			}

			public bool IsScanning
			{
				set { _isscanning = value; }
			}

			/// <summary>
			/// Re-parses the attributes on every call, then chooses by precedence: the root gets
			/// the server icon; network and drive rows check excluded, then selected, then partly
			/// selected; folders use the inherited IsSelected and IsExcluded. Example: a folder
			/// with "I" under a selected parent shows the selected icon. A placeholder has no
			/// attributes, so it takes its parent's state.
			/// </summary>
			[TreeNodeValue(Column = 0)]
			public Pixbuf Icon
			{
				get
				{
					if (_dirInfo != null)
						_bp.parseNodeAttrib((string) _dirInfo["attribs"], (string) _dirInfo["filter"],
						                    ref _attrib);
					if (Parent == null)
						return _bp.serverIcon;
					if (_attrib.network)
					{
						if (_attrib.excluded)
						{
							if (_attrib.profiled)
								return _bp.networkprofiledexcludedicon;
							return _bp.networkexcludedicon;
						}
						if (_attrib.selected)
						{
							if (_attrib.profiled)
								return _bp.networkprofiledincludedicon;
							return _bp.networkselectedicon;
						}
						if (_attrib.someselected)
							return _bp.networksomeselectedicon;
						return _bp.networkicon;
					}

					if (_attrib.drive)
					{
						if (_attrib.excluded)
						{
							if (_attrib.profiled)
								return _bp.driveprofiledexcludedicon;

							return _bp.driveexcludedicon;
						}
						if (_attrib.selected)
						{
							if (_attrib.profiled)
								return _bp.driveprofiledselectedicon;
							return _bp.driveselectedicon;
						}
						if (_attrib.someselected)
							return _bp.drivesomeselectedicon;
						return _bp.driveicon;
					}
					if (IsSelected)
					{
						if (_attrib.profiled)
							return _bp.dirprofiledincludedicon;
						if (IsExcluded)
							return _bp.excludedicon;
						if (_attrib.both)
							return _bp.includedExcludedIcon;
						return _bp.selectedicon;
					}
					if (IsExcluded)
					{
						if (_attrib.profiled)
							return _bp.dirprofiledexcludedicon;
						return _bp.excludedicon;
					}
					if (IsFiltered)
					{
						if (_attrib.profiled)
							return _bp.dirprofiledfilterincludedicon;
						return _bp.filteredicon;
					}
					if (_attrib.someselected)
						return _bp.someselectedicon;
					return _bp.diricon;
				}
			}

			/// <summary>
			/// Placeholders return their fixed name. Otherwise the name comes from the path; when
			/// that is empty and the node is neither a drive nor a network volume, its children are
			/// removed.
			/// </summary>
			[TreeNodeValue(Column = 1)]
			public string Name
			{
				get
				{
					if (_isscanning)
						return "Scanning...";
					if (_name == null)
					{
						string name = getNameFromInfo();

						if ((name == "") && !_attrib.drive && !_attrib.network)
						{
							Clear();
						}

						return name;
					}
					else
						return _name;
				}
			}

			public bool ChildrenRetrieved { get; set; }

			/// <summary>
			/// True for the server root and for its direct children, the volumes.
			/// </summary>
			public bool TopSelectionNode
			{
				get { return Parent == null || Parent.Parent == null; }
			}

			/// <summary>
			/// "I" always defers to the parent; an explicit "E" is true; anything else also falls
			/// back to the parent, so an exclusion on any ancestor reaches every descendant. Only
			/// the root answers from its own flag.
			/// </summary>
			public bool IsExcluded
			{
				get
				{
					if (_attrib.inherited)
					{
						return ((DirNode) Parent).IsExcluded;
					}
					else if (_attrib.excluded)
						return true;
					else
					{
						if (Parent != null)
						{
							return ((DirNode) Parent).IsExcluded;
						}
						else
							return _attrib.excluded;
					}
				}
			}

			public bool IsBoth => _attrib.both;

			public bool IsSelected
			{
				get
				{
					if (_attrib.inherited)
					{
						return ((DirNode) Parent).IsSelected;
					}
					else if (_attrib.selected)
						return true;
					else
					{
						if (Parent != null)
						{
							return ((DirNode) Parent).IsSelected;
						}
						else
							return _attrib.selected;
					}
				}
			}

			public bool AParentWasFilteredWhenAdded { get; set; }

			/// <summary>
			/// True when this node or any ancestor carries the filter flag.
			/// </summary>
			public bool IsFiltered
			{
				get
				{
					if (_attrib.filter)
						return true;
					return Parent != null ? ((DirNode) Parent).IsFiltered : _attrib.filter;
				}
			}

			/// <summary>
			/// False for placeholders and for nodes added under a filtered parent; otherwise true
			/// when the folder is fully or partly selected or filtered.
			/// </summary>
			public bool IsSomeSelected
			{
				get
				{
					if (_dirInfo == null) return false;
					if (AParentWasFilteredWhenAdded) return false;
					if (_attrib.someselected || _attrib.selected || _attrib.filter)
						return true;
					return false;
				}
			}

			public string FullName
			{
				get { return (string) _dirInfo["name"]; }
			}

			/// <summary>
			/// The setter keeps the previous "both" flag so that ancestors get the "B" mark when
			/// the new attributes have it and lose it when it was set before but no longer is.
			/// OnChanged repaints the row.
			/// </summary>
			public Hashtable DirInfo
			{
				get { return _dirInfo; }
				set
				{
					bool hadBoth = _attrib.both;

					_dirInfo = value;
					_bp.parseNodeAttrib((string) _dirInfo["attribs"], (string) _dirInfo["filter"], ref _attrib);

					//Inform the parent about miexed in/exclusion
					if (Parent != null)
					{
						if (_attrib.both)
							UpdateParentAttribs((DirNode) Parent, true);
						else if (hadBoth)
							UpdateParentAttribs((DirNode) Parent, false);
					}

					OnChanged();
				}
			}

			/// <summary>
			/// Builds the row's path by walking up to the root. Example: the second child of the
			/// first volume gives "1", then ":1", "0:1", ":0:1" and finally "0:0:1". It assumes the
			/// root is the store's first node.
			/// </summary>
			public TreePath TreePath
			{
				get
				{
					ITreeNode p = Parent;
					ITreeNode node = this;
					var r = new StringBuilder();
					while (p != null)
					{
						r.Insert(0, p.IndexOf(node));
						node = p;
						p = p.Parent;
						r.Insert(0, ':');
					}
					r.Insert(0, '0');
					return new TreePath(r.ToString());
				}
			}

			/// <summary>
			/// Removes children from last to first so the remaining indexes stay valid, then resets
			/// ChildrenRetrieved so the next expansion fetches again.
			/// </summary>
			public void Clear()
			{
				for (int i = ChildCount - 1; i >= 0; --i)
				{
					RemoveChild((TreeNode)this[i]);
				}
				ChildrenRetrieved = false;
			}

			/// <summary>
			/// Edits each ancestor's raw attribute string, appending "B" if absent or removing
			/// every "B", and repaints it; the flags are re-parsed when the icon is next read.
			/// Example: "S" becomes "SB". Recursion stops at the root.
			/// </summary>
			public void UpdateParentAttribs(DirNode parent, bool hasBoth)
			{
				var attr = parent._dirInfo["attribs"] as string;
				if (hasBoth)
				{
					if (string.IsNullOrEmpty(attr) || !attr.Contains("B"))
						parent._dirInfo["attribs"] = attr + "B";
				}
				else
				{
					if (!string.IsNullOrEmpty(attr))
						parent._dirInfo["attribs"] = attr.Replace("B", null);
				}
				parent.OnChanged();

				if (parent.Parent != null)
					UpdateParentAttribs(parent.Parent as DirNode, hasBoth);
			}

			/// <summary>
			/// Returns the last path segment after trimming separators at both ends and converting
			/// to the local separator. Example on Unix: "C:\\Users\\" trims to "C:\\Users", becomes
			/// "C:/Users" and yields "Users". Bare "/" or "\\" is returned unchanged, and any
			/// exception gives an empty string.
			/// </summary>
			private static string getFileName(string path)
			{
				try
				{
					if (path == "/" || path == "\\")
						return path;
					string lpath = path;
					lpath = path.Trim(new[] {'\\', '/'});

					lpath = (System.IO.Path.DirectorySeparatorChar == '/')
					        	? System.IO.Path.GetFileName(lpath.Replace('\\', '/'))
					        	: System.IO.Path.GetFileName(lpath.Replace('/', '\\'));
					return lpath;
				}
				catch (Exception)
				{
					//ignore in case drive is not present
					return string.Empty;
				}
			}

			/// <summary>
			/// Volumes and the root keep their full path in two cases: on a backslash-separator
			/// console only paths starting with '/' are shortened, while elsewhere UNC paths with a
			/// further backslash keep their full path. Every deeper folder shows only its last
			/// segment. Example on a backslash console: "/home" shows as "home", "C:\\" unchanged.
			/// </summary>
			private string getNameFromInfo()
			{
				string theNode = FullName;
				if (TopSelectionNode)
				{
					if (System.IO.Path.DirectorySeparatorChar == '\\')
					{
						// linux server!
						if (theNode[0] == '/')
							theNode = getFileName(theNode);
					}
					else if (theNode.StartsWith("\\\\") && theNode.IndexOf('\\', 2) > 0)
					{
						// network volumes keep their full path
					}
					else
						theNode = getFileName(theNode);
				}
				else
					theNode = getFileName(theNode);
				return theNode;
			}
		}

		/// <summary>
		/// Table row that is either a folder mirroring a DirNode, with no attribute table, or a
		/// file with its attribute table and its containing folder. Its columns 0 to 5 match those
		/// bound in createBackupPanel.
		/// </summary>
		[TreeNode(ListOnly = false)]
		private class TableNode : TreeNode
		{
			private readonly BackupPanel _bp;
			private readonly DirNode _dirNode;
			private readonly bool _dirPeer;
			private readonly string _name;
			private readonly Hashtable _nodeInfo;

			public TableNode(BackupPanel bp, string name, Hashtable info, Pixbuf icon)
			{
				_nodeInfo = info;
				_name = name;
				_bp = bp;
			}

			public TableNode(BackupPanel bp, Hashtable info, DirNode dirNode)
			{
				_bp = bp;
				_dirNode = dirNode;
				_nodeInfo = info;
			}

			public TableNode(BackupPanel bp, DirNode peer)
			{
				_bp = bp;
				_dirNode = peer;
				_dirPeer = true;
			}

			/// <summary>
			/// Folder rows reuse the tree icon; a file in an excluded folder, set directly or
			/// inherited, shows as excluded whatever its iconidx.
			/// </summary>
			[TreeNodeValue(Column = 0)]
			public Pixbuf Icon
			{
				get
				{
					if (IsDirNode) return _dirNode.Icon;
					if (_dirNode.IsExcluded) return _bp.excludedFileIcon;
					return _bp.getFileIcon(_nodeInfo);
				}
			}

			[TreeNodeValue(Column = 1)]
			public string Name
			{
				get
				{
					if (IsDirNode) return _dirNode.Name;
					if (_name == null)
						return (string) _nodeInfo["name"];
					return _name;
				}
			}

			/// <summary>
			/// Folder rows return -1 so that on an ascending size sort they come before any file
			/// with a non-negative size.
			/// </summary>
			[TreeNodeValue(Column = 2)]
			public int Size
			{
				get
				{
					if (IsDirNode)
						return -1;
					return (int) _nodeInfo["size"];
				}
			}

			/// <summary>
			/// Ticks give the Date column a numeric sort key; folder rows use 0.
			/// </summary>
			[TreeNodeValue(Column = 3)]
			public long Date
			{
				get
				{
					if (IsDirNode)
						return 0L;
					return ((DateTime) _nodeInfo["date"]).Ticks;
				}
			}

			/// <summary>
			/// Formats the size with group separators and appends " KB" without converting the
			/// value; example: 1234 shows as "1,234 KB" under an English culture.
			/// </summary>
			[TreeNodeValue(Column = 4)]
			public string SizeStr
			{
				get
				{
					if (!IsDirNode)
						return string.Format("{0:N0}", (int) _nodeInfo["size"]) + " KB";
					return "--";
				}
			}

			[TreeNodeValue(Column = 5)]
			public string DateStr
			{
				get
				{
					if (!IsDirNode)
						return ((DateTime) _nodeInfo["date"]).ToString();
					return "--";
				}
			}

			public Hashtable Info
			{
				get { return _nodeInfo; }
			}

			public bool IsDirNode => _dirPeer;

			public DirNode Peer
			{
				get { return _dirNode; }
			}

			/// <summary>
			/// Lets the panel repaint a row after changing its iconidx in place.
			/// </summary>
			public void DoChange()
			{
				OnChanged();
			}
		}

		#endregion
	}
}

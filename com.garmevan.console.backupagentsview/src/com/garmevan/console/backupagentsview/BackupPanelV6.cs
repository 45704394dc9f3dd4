/*
 * Builds a two-pane GTK panel for choosing what a backup agent backs up: the left pane is a folder
 * tree loaded one level at a time, and the right pane lists the selected folder's subfolders and
 * files. Clicks, expansions and menu actions go through `_view.checkedCaller` to the `Do*`
 * methods. These call the agent's `BackupSelectionRpc`, replace a node's attribute hashtable with
 * the server's reply, and redraw icons along the node's path. Both node stores, the `treeIcons`
 * cache and the filter table cached under the agent's "filters" key are shared by every handler,
 * and all of them exist only after `createBackupPanel` has run. When an RPC fails, the agent is
 * dropped from `_view.agentCache` and the error goes to `_view.OnRpcFailure`.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using CookComputing.XmlRpc;
using com.garmevan.rpc;
using Gdk;
using Gtk;

using com.garmevan.console.common;
using com.garmevan.console.guiutil;

namespace com.garmevan.console.backupagentsview
{
    internal class BackupPanelV6 : IBackupPanel
	{
		/// <summary>
		/// UIManager markup for the file-table context menu. The action names must match the
		/// `ActionEntry` names created in `handleBackupFilesTreePopup`, and the popup name must
		/// match the "/FileTablePopup" path passed to `GetWidget`.
		/// </summary>
		private const string FileTableRightClickXml =
			"   <popup name='FileTablePopup'>" +
			"\t\t<menuitem action='fSelect'/>" +
			"\t\t<menuitem action='fExclude'/>" +
			"\t\t<menuitem action='fDeselect'/>" +
			"\t</popup>";

		private readonly BackupAgentsView _view;
		private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
		/// <summary>
		/// Scratch attribute set that `handleTreePopup` refills from the clicked folder each time
		/// it opens a menu. Its flags are only meaningful right after that parse.
		/// </summary>
		private NodeAttrib _attrib;
		/// <summary>
		/// Backup set id passed to `setActiveBackupset` when the client reports more than one set.
		/// </summary>
		private static readonly String defaultBackupSet = "00000000-0000-0000-0000-000000000000";
		private NodeStore _backupFileStore;
		private NodeView _backupFilesTree;
		private NodeView _backupTree;
		private NodeStore _dirNodeStore;
		/// <summary>
		/// When true, the file table is hidden and `handleTreePopup` shows no menu, so the panel
		/// only browses folders.
		/// </summary>
		private bool _onlyForFolderSelection;
		/// <summary>
		/// Built on the first call to `getPopupActions` and returned unchanged afterwards.
		/// </summary>
		private ActionGroup _popupGroup;

		/// <summary>
		/// Icon cache keyed by icon file name, ignoring case. The server sends these names in
		/// "icon" fields, and `DirNode`/`TableNode` look them up. Lookups with the indexer throw
		/// `KeyNotFoundException` for an unknown name; the `TryGetValue` paths log the name
		/// instead.
		/// </summary>
		protected readonly Dictionary<string, Pixbuf> treeIcons =
			new Dictionary<string, Pixbuf>(64, StringComparer.OrdinalIgnoreCase);

		public BackupPanelV6(BackupAgentsView view)
		{
			_view = view;
		}


		/// <summary>
		/// Builds both views and their stores and fills the icon cache. Every other method depends
		/// on the fields set here, so this must run first and only once per instance: a second call
		/// re-adds the same keys, and `Dictionary.Add` throws on a duplicate.
		/// </summary>
		public Container createBackupPanel(bool OnlyForFolderSelection)
		{
			_onlyForFolderSelection = OnlyForFolderSelection;
			A5HPaned hpaned = new A5HPaned();

			_dirNodeStore = new NodeStore(typeof (DirNode));
			// The store is set again: under Mono the constructor leaves the native view without a model.
			_backupTree = new NodeView(_dirNodeStore) {NodeStore = _dirNodeStore};
			// Tree context menus are raised on button release, after GTK has already moved the
			// selection to the clicked row. The file table instead listens to button press (see
			// `OnFileTableClick`).
			_backupTree.Selection.Changed += OnBackupTreeSelectionChanged;
			_backupTree.RowExpanded += OnBackupTreeExpanded;
			_backupTree.ButtonReleaseEvent += OnTreeButtonPress;

			// One column shows both the icon (`DirNode` column 0) and the name (`DirNode` column
			// 1) of each folder row.
			TreeViewColumn col = new TreeViewColumn();
			CellRenderer crt = new CellRendererPixbuf();
			col.PackStart(crt, false);
			col.SetAttributes(crt, "pixbuf", 0);

			crt = new CellRendererText();
			col.PackStart(crt, true);
			col.SetAttributes(crt, "text", 1);

			_backupTree.AppendColumn(col);
			_backupTree.HeadersVisible = false;
			// Fixed width request of 200 pixels; -1 leaves the height free.
			_backupTree.SetSizeRequest(200, -1);
			ScrolledWindow sw = new ScrolledWindow {_backupTree};
			// The tree pane keeps its width when the paned widget is resized but may be shrunk by
			// dragging the handle.
			hpaned.Pack1(sw, false, true);

			_backupFileStore = new NodeStore(typeof(TableNode));
			_backupFilesTree = new NodeView(_backupFileStore) {RulesHint = true, NodeStore = _backupFileStore};

			_backupFilesTree.ButtonPressEvent += OnFileTableClick;
			_backupFilesTree.RowActivated += OnFileTableRowActivated;
			_backupFilesTree.EnableSearch = true;
			_backupFilesTree.Selection.Mode = SelectionMode.Multiple;

			// The icon column has an empty title. `OnFileTableClick` relies on this to tell a
			// click on the icon (quick include/exclude) from a click on the rest of the row.
			col = new TreeViewColumn("", new CellRendererPixbuf(), "pixbuf", 0);
			_backupFilesTree.AppendColumn(col);

			col = new TreeViewColumn("Filename", new CellRendererText(), "text", 1)
			{
				Sizing = TreeViewColumnSizing.Fixed,
				Resizable = true,
				FixedWidth = 500
			};
			_backupFilesTree.AppendColumn(col);

			// The Size and Date columns bind `TableNode` columns 4 and 5, the preformatted
			// strings. The numeric columns 2 and 3 are not shown.
			CellRendererText cell = new CellRendererText {Xalign = 1};
			col = new TreeViewColumn("Size", cell, "text", 4);
			_backupFilesTree.AppendColumn(col);

			cell = new CellRendererText();
			col = new TreeViewColumn("Date", cell, "text", 5);
			_backupFilesTree.AppendColumn(col);

			sw = new ScrolledWindow
			{
				_backupFilesTree
			};
			hpaned.Pack2(sw, true, true);

			// Each key is an icon name the server or the `Icon` getters ask for; each value is a
			// menu-sized pixbuf rendered from the named stock id. Any name missing here makes the
			// indexer lookups in `DirNode.Icon` and `getFileIcon` throw.
			treeIcons.Add(ImageStock.FileIcon.Filename,
				_backupTree.RenderIcon("agents-file", IconSize.Menu, string.Empty));
			treeIcons.Add("checkeddirectory.gif",
				_backupTree.RenderIcon("agents-dirselected", IconSize.Menu, string.Empty));
			treeIcons.Add("checkedexcludeddirectory.gif",
				_backupTree.RenderIcon("agents-checkedexcludeddirectory", IconSize.Menu, string.Empty));
			treeIcons.Add(ImageStock.FileSelectedIcon.Filename,
				_backupTree.RenderIcon("agents-fileselected", IconSize.Menu, string.Empty));
			treeIcons.Add(ImageStock.FileDeniedIcon.Filename,
				_backupTree.RenderIcon("agents-filedenied", IconSize.Menu, string.Empty));
			treeIcons.Add("denieddirectory.gif",
				_backupTree.RenderIcon("agents-denieddirectory", IconSize.Menu, string.Empty));
			treeIcons.Add("disk.gif", _backupTree.RenderIcon("agents-drive", IconSize.Menu, string.Empty));
			treeIcons.Add("diskselected.gif", _backupTree.RenderIcon("agents-drive-selected", IconSize.Menu,
				string.Empty));
			treeIcons.Add("diskexcluded.gif", _backupTree.RenderIcon("agents-drive-excluded", IconSize.Menu,
				string.Empty));
			treeIcons.Add("disksomeselected.gif",
				_backupTree.RenderIcon("agents-drive-someselected", IconSize.Menu, string.Empty));
			treeIcons.Add("disk_prof_excl.gif",
				_backupTree.RenderIcon("agents-drive-profiledexcluded", IconSize.Menu, string.Empty));
			treeIcons.Add("disk_prof_inc.gif",
				_backupTree.RenderIcon("agents-drive-profiledincluded", IconSize.Menu, string.Empty));
			treeIcons.Add(ImageStock.DeselectItemIcon.Filename,
				_backupTree.RenderIcon(ImageStock.DeselectItemIcon.Name, IconSize.Menu, string.Empty));
			treeIcons.Add("documents.gif",
				_backupTree.RenderIcon("agents-documents", IconSize.Menu, string.Empty));
			treeIcons.Add("documents_prof_excl.gif",
				_backupTree.RenderIcon("agents-documents-prof-excl", IconSize.Menu, string.Empty));
			treeIcons.Add("documents_prof_incl.gif",
				_backupTree.RenderIcon("agents-documents-prof-incl", IconSize.Menu, string.Empty));
			treeIcons.Add("documentssomeselect.gif",
				_backupTree.RenderIcon("agents-documentssomeselect", IconSize.Menu, string.Empty));
			treeIcons.Add("documentsselected.gif",
				_backupTree.RenderIcon("agents-documentsselected", IconSize.Menu, string.Empty));
			treeIcons.Add("documentsselectexclude.gif",
				_backupTree.RenderIcon("agents-documentsselectexclude", IconSize.Menu, string.Empty));
			treeIcons.Add("documentsexcluded.gif",
				_backupTree.RenderIcon("agents-documentsexcluded", IconSize.Menu, string.Empty));
			treeIcons.Add("documentsfilter.gif",
				_backupTree.RenderIcon("agents-documentsfilter", IconSize.Menu, string.Empty));
			treeIcons.Add("documentsfilterexcluded.gif",
				_backupTree.RenderIcon("agents-documentsfilterexcluded", IconSize.Menu, string.Empty));
			treeIcons.Add("excludeddirectory.gif",
				_backupTree.RenderIcon("agents-direxcluded", IconSize.Menu, string.Empty));
			treeIcons.Add(ImageStock.FileExcludedIcon.Filename,
				_backupTree.RenderIcon("agents-fileexcluded", IconSize.Menu, string.Empty));
			treeIcons.Add("filtereddirectory.gif",
				_backupTree.RenderIcon("agents-dirfiltered", IconSize.Menu, string.Empty));
			treeIcons.Add("filter_included_file.gif",
				_backupTree.RenderIcon("agents-filteredfile", IconSize.Menu, string.Empty));
			treeIcons.Add("filteredexcludeddirectory.gif",
				_backupTree.RenderIcon("agents-filteredexcludeddirectory", IconSize.Menu, string.Empty));
			treeIcons.Add("file_prof_excl.gif",
				_backupTree.RenderIcon("agents-fileprofilingexcluded", IconSize.Menu, string.Empty));
			treeIcons.Add(ImageStock.FileProfiledIncludedIcon.Filename,
				_backupTree.RenderIcon("agents-fileprofilingincluded", IconSize.Menu, string.Empty));
			treeIcons.Add("file_prof_filter_inc.gif",
				_backupTree.RenderIcon("agents-fileprofilingfilterincluded", IconSize.Menu, string.Empty));
			treeIcons.Add("file_user_filter_excl.gif",
				_backupTree.RenderIcon("agents-file-user-filter-excl", IconSize.Menu, string.Empty));
			treeIcons.Add("folder_user_excl_filter_incl.gif",
				_backupTree.RenderIcon("agents-folder-user-excl-filter-incl", IconSize.Menu, string.Empty));
			treeIcons.Add("folder_user_excl_filter_incl_pif.gif",
				_backupTree.RenderIcon("agents-folder-user-excl-filter-incl-pif", IconSize.Menu,
					string.Empty));
			treeIcons.Add("folder_user_filter_excl.gif",
				_backupTree.RenderIcon("agents-folder-user-filter-excl", IconSize.Menu, string.Empty));
			treeIcons.Add("folder_user_incl_filter.gif",
				_backupTree.RenderIcon("agents-folder-user-incl-filter", IconSize.Menu, string.Empty));
			treeIcons.Add("folder_user_incl_filter_excl.gif",
				_backupTree.RenderIcon("agents-folder-user-incl-filter-excl", IconSize.Menu, string.Empty));
			treeIcons.Add("folder_user_incl_partial_pif.gif",
				_backupTree.RenderIcon("agents-folder-user-incl-partial-pif", IconSize.Menu,
					string.Empty));
			treeIcons.Add("folder_user_incl_filter_excl_pif.gif",
				_backupTree.RenderIcon("agents-folder-user-incl-pif", IconSize.Menu, string.Empty));
			treeIcons.Add("folder_user_excl_pif.gif",
				_backupTree.RenderIcon("agents-folder-user-excl-pif", IconSize.Menu, string.Empty));
			treeIcons.Add("folder_user_incl_pif.gif",
				_backupTree.RenderIcon("agents-folder-user-incl-pif", IconSize.Menu, string.Empty));
			treeIcons.Add("folder_user_incl_filter_pif.gif",
				_backupTree.RenderIcon("agents-folder-user-incl-filter-pif", IconSize.Menu,
					string.Empty));
			treeIcons.Add("folder_user_excl_filter_pif.gif",
				_backupTree.RenderIcon("agents-folder-user-excl-filter-pif", IconSize.Menu,
					string.Empty));
			treeIcons.Add("folder_prof_inc.gif",
				_backupTree.RenderIcon("agents-dirprofilingincluded", IconSize.Menu, string.Empty));
			treeIcons.Add("folder_prof_filter_inc.gif",
				_backupTree.RenderIcon("agents-dirprofilingfilterincluded", IconSize.Menu, string.Empty));
			treeIcons.Add("folder_global_excl.gif",
				_backupTree.RenderIcon("agents-folder-global-excl", IconSize.Menu, string.Empty));
			treeIcons.Add("folder_prof_excl.gif",
				_backupTree.RenderIcon("agents-dirprofilingexcluded", IconSize.Menu, string.Empty));
			treeIcons.Add("mandatory_file.gif",
				_backupTree.RenderIcon("agents-mandatory-file", IconSize.Menu, string.Empty));
			treeIcons.Add("nwshare.gif",
				_backupTree.RenderIcon("agents-networkdrive", IconSize.Menu, string.Empty));
			treeIcons.Add("nwshare_inc.gif",
				_backupTree.RenderIcon("agents-networkdrive-selected", IconSize.Menu, string.Empty));
			treeIcons.Add("nwshare_ex.gif",
				_backupTree.RenderIcon("agents-networkdrive-excluded", IconSize.Menu, string.Empty));
			treeIcons.Add("nwshare_some.gif",
				_backupTree.RenderIcon("agents-networkdrive-someselected", IconSize.Menu, string.Empty));
			treeIcons.Add("nwshare_prof_excl.gif",
				_backupTree.RenderIcon("agents-networkdrive-profiledexcluded", IconSize.Menu,
					string.Empty));
			treeIcons.Add("nwshare_prof_inc.gif",
				_backupTree.RenderIcon("agents-networkdrive-profiledincluded", IconSize.Menu,
					string.Empty));
			treeIcons.Add("plugin_des.gif",
				_backupTree.RenderIcon("agents-plugin-des", IconSize.Menu, string.Empty));
			treeIcons.Add("plugin_err.gif",
				_backupTree.RenderIcon("agents-plugin-err", IconSize.Menu, string.Empty));
			treeIcons.Add("plugin_exc.gif",
				_backupTree.RenderIcon("agents-plugin-exc", IconSize.Menu, string.Empty));
			treeIcons.Add("plugin_fil.gif",
				_backupTree.RenderIcon("agents-plugin-fil", IconSize.Menu, string.Empty));
			treeIcons.Add("plugin_fil_exc.gif",
				_backupTree.RenderIcon("agents-plugin-fil-exc", IconSize.Menu, string.Empty));
			treeIcons.Add("plugin_inc.gif",
				_backupTree.RenderIcon("agents-plugin-inc", IconSize.Menu, string.Empty));
			treeIcons.Add("plugin_inc_exc.gif",
				_backupTree.RenderIcon("agents-plugin-inc-exc", IconSize.Menu, string.Empty));
			treeIcons.Add("plugin_sel.gif",
				_backupTree.RenderIcon("agents-plugin-sel", IconSize.Menu, string.Empty));
			treeIcons.Add("server.gif",
				_backupTree.RenderIcon("agents-server", IconSize.Menu, string.Empty));
			treeIcons.Add("someselected.gif",
				_backupTree.RenderIcon("agents-someselected", IconSize.Menu, string.Empty));

			// Hiding the file pane alone is not enough. `NoShowAll` keeps a later `ShowAll` on a
			// parent from making it visible again.
			if (_onlyForFolderSelection)
			{
				hpaned.Child2.NoShowAll = true;
				hpaned.Child2.Visible = false;
			}

			return hpaned;
		}

		/// <summary>
		/// Returns the full path of the folder selected in the tree, or an empty string when no row
		/// is selected.
		/// </summary>
		public string CurrentFolder()
		{
			DirNode dir = _backupTree.NodeSelection.SelectedNode as DirNode;
			if (dir != null) return dir.FullName;
			return string.Empty;
		}

		public void Clear()
		{
			_dirNodeStore.Clear();
			_backupFileStore.Clear();
		}

		/// <summary>
		/// Row "0" is the server root and "0:0" is its first child. The second expansion is
		/// attempted only when the first succeeds. Expanding "0:0" fires `RowExpanded`, which loads
		/// that drive's folders through `DoTreeExpanded`.
		/// </summary>
		public void ExpandFirstDriveOfBackupTree()
		{
			if (_backupTree.ExpandRow(new TreePath("0"), false))
				_backupTree.ExpandRow(new TreePath("0:0"), false);
		}

		/// <summary>
		/// Adds a folder and gives it a "Scanning..." placeholder child so GTK draws an expander
		/// arrow before the contents are fetched. `DoTreeExpanded` clears the placeholder when the
		/// folder is first opened. The filtered-parent flag is copied down so the whole subtree
		/// keeps it.
		/// </summary>
		private void addDirToTree(Hashtable fd, DirNode parent)
		{
			DirNode fd_dn = new DirNode(this, fd);
			parent.AddChild(fd_dn);
			fd_dn.AParentWasFilteredWhenAdded = parent.AParentWasFilteredWhenAdded;
			fd_dn.AddChild(new DirNode(this, "Scanning...", null, treeIcons[ImageStock.DeselectItemIcon.Filename]));
		}

		/// <summary>
		/// Entry point for the top level: a null parent makes the private overload create the
		/// server root row first.
		/// </summary>
		public void updateBackupStreeStore(IList dirs)
		{
			updateBackupStreeStore(null, dirs);
		}

		/// <summary>
		/// With a null parent, the method first switches a client that has several backup sets to
		/// the fixed set id, then creates the root row labelled with the agent's account and uses
		/// the agent hashtable as its attributes. A failure of the backup-set check only shows a
		/// warning; loading still continues. Either way the parent's children are replaced by
		/// `dirs`, sorted by the string form of "name". Entries with equal names collapse into the
		/// last one.
		/// </summary>
		private void updateBackupStreeStore(DirNode parent, IList dirs)
		{
			if (parent == null)
			{
				try
				{
					BackupSelectionRpc sel = _view.CurrentAgent.getAgentRpc();
					if (sel.hasMultipleBackupSets())
					{
						DialogUtils.ShowWarningDialog((Gtk.Window) _backupTree.Toplevel,
							"Multiple backup sets are configured on the backup client. " +
							"Only the default backup set will be shown (backups and restores).");
						sel.setActiveBackupset(defaultBackupSet);
					}
				}
				catch (Exception ex)
				{
					DialogUtils.ShowWarningDialog((Gtk.Window) _backupTree.Toplevel,
						"Could not set the default backup set on the client: " + ex.Message);
				}

				Pixbuf icon = _backupTree.RenderIcon(ImageStock.Server.Name, IconSize.Menu, "Server");

				Hashtable agt = _view.CurrentAgent.Agent;
				parent = new DirNode(this, (string) agt["account"], agt, icon);
				_dirNodeStore.AddNode(parent);
			}
			// Removes the placeholder or stale children. `Clear` also resets `ChildrenRetrieved`;
			// `DoTreeExpanded` sets it again after this returns.
			parent.Clear();
			SortedList<string, Hashtable> sortedlist = new SortedList<string, Hashtable>(dirs.Count);
			foreach (Hashtable fd in dirs)
				sortedlist[fd["name"].ToString()] = fd;
			foreach (Hashtable fd in sortedlist.Values)
				addDirToTree(fd, parent);
		}

		/// <summary>
		/// Decodes the server's letter codes into flags, after first resetting every flag so
		/// nothing carries over from an earlier node. D wins over N, and "SH" (some selected) is
		/// tested before "S", so a string containing "SH" never sets `selected`. Example: "NSEI"
		/// gives network, selected, excluded and inherited; "DSHP" gives drive, someselected and
		/// profiled. A non-empty filter string also sets `filter`, but only when `attribStr` itself
		/// is not empty, because of the early return.
		/// </summary>
		private static void parseNodeAttrib(string attribStr, string filter, ref NodeAttrib attrib)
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
			attrib.plugin = false;

			if (string.IsNullOrEmpty(attribStr))
				return;
			if (attribStr.IndexOf('D') > -1)
				attrib.drive = true;
			else if (attribStr.IndexOf('N') > -1)
				attrib.network = true;
			if (attribStr.IndexOf("P") > -1)
				attrib.profiled = true;
			if (attribStr.IndexOf("SH") > -1)
				attrib.someselected = true;
			else if (attribStr.IndexOf("S") > -1)
				attrib.selected = true;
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
			if (attribStr.IndexOf("X") > -1)
				attrib.plugin = true;
		}

		/// <summary>
		/// Returns the filter table (name to definition), caching it in the agent hashtable under
		/// "filters". `OnNewFilter` and `OnEditFilter` drop that key to force a refetch. If the RPC
		/// fails, or two filters share a name (`Hashtable.Add` throws), the agent is evicted and
		/// nothing is cached. Callers must accept a null or partially filled result.
		/// </summary>
		private Hashtable getFilters()
		{
			AgentModel agent = _view.CurrentAgent;
			Hashtable agt = agent.Agent;
			Hashtable filterHash = (Hashtable) agt["filters"];
			if (filterHash == null)
			{
				try
				{
					BackupSelectionRpc sel = agent.getAgentRpc();
					IList ret = sel.getFilters();
					filterHash = new Hashtable();
					foreach (Hashtable filter in ret)
						filterHash.Add(filter["name"], filter["definition"]);

					agt.Add("filters", filterHash);
				}
				catch (Exception ex)
				{
					_view.agentCache.Remove(agent.AgentHash);
					_view.OnRpcFailure(ex);
				}
			}
			return filterHash;
		}

		/// <summary>
		/// Builds the shared action group once; later calls return the same instance. Both toggle
		/// actions start inactive.
		/// </summary>
		public ActionGroup getPopupActions()
		{
			if (_popupGroup == null)
			{
				ActionEntry[] buttons =
				{
					new ActionEntry("Deselect", ImageStock.DeselectItemIcon.Name, "Deselect", "", "Deselect",
						OnDeselectFolder),
					new ActionEntry("FiltersMenuDummy", ImageStock.FilterItemIcon.Name, "Filters", "", "Filters",
						OnMenuDummy),
					new ActionEntry("RemoveNetworkVolume", ImageStock.RemoveNetworkVolumeItemIcon.Name,
						"Remove network volume ...", "", "Remove network volume ...", OnRemoveNetworkVolume)
				};
				ToggleActionEntry[] toggles =
				{
					new ToggleActionEntry("Include", ImageStock.IncludeItemIcon.Name, "Include", "", "Include",
						OnIncludeFolder, false),
					new ToggleActionEntry("Exclude", ImageStock.ExcludeItemIcon.Name, "Exclude", "", "Excluded",
						OnExcludeFolder, false)
				};
				_popupGroup = new ActionGroup("selectiongroup");
				_popupGroup.Add(buttons);
				_popupGroup.Add(toggles);
			}
			return _popupGroup;
		}

		private static void OnFiltersMenuButtonPressed(object sender, ButtonPressEventArgs e)
		{
		}

		/// <summary>
		/// Builds and shows the context menu for one tree row. Depth 1 is the server root, which
		/// gets only "Add Network Volume". Deeper rows get Filters (except plugin nodes marked X, Y
		/// or Z), Include, Exclude, Deselect and Refresh. A depth-2 row whose path starts with two
		/// backslashes also gets "Remove Network Volume". The filter submenu is built in every case
		/// but is attached only when its parent item was appended.
		/// </summary>
		private void handleTreePopup(TreePath path)
		{
			if (_onlyForFolderSelection) return;

			DirNode dirNode = (DirNode) _dirNodeStore.GetNode(path);
			Hashtable entry = dirNode.DirInfo;
			int pathdepth = path.Depth;
			string dirfilter = (string) entry["filter"];
			string dirattribs = (string) entry["attribs"];

			parseNodeAttrib((string) entry["attribs"], dirfilter, ref _attrib);

			Menu popup = new Menu();
			MenuItem menuItem;
			MenuItem fmenu = new MenuItem("Filters");
			Menu filtersmenu = new Menu();
			if (pathdepth != 1)
			{
				if (dirattribs.IndexOf("X") <= -1 && dirattribs.IndexOf("Y") <= -1 && dirattribs.IndexOf("Z") <= -1)
					popup.Append(fmenu);

				CheckMenuItem fmenu1 = new CheckMenuItem("Include");
				if (_attrib.selected)
					fmenu1.Active = true;
				// Include is disabled when the folder inherits its state or is excluded.
				fmenu1.Sensitive = !_attrib.inherited && !_attrib.excluded;
				fmenu1.Activated += OnIncludeFolder;
				popup.Append(fmenu1);

				fmenu1 = new CheckMenuItem("Exclude");
				if (_attrib.excluded)
					fmenu1.Active = true;
				// Exclude stays enabled unless the folder is both inherited and excluded. Example:
				// inherited alone leaves it enabled; inherited plus excluded disables it.
				fmenu1.Sensitive = !_attrib.inherited || !_attrib.excluded;
				fmenu1.Activated += OnExcludeFolder;
				popup.Append(fmenu1);

				menuItem = new MenuItem("Deselect");
				popup.Append(menuItem);
				menuItem.Activated += OnDeselectFolder;

				popup.Append(new SeparatorMenuItem());

				menuItem = new MenuItem("Refresh");
				menuItem.Activated += OnRefreshFolder;
				popup.Append(menuItem);
			}

			if (pathdepth == 1)
			{
				menuItem = new MenuItem("Add Network Volume");
				menuItem.ButtonPressEvent += OnAddNetworkVolume;
				popup.Append(menuItem);
			}

			if (pathdepth == 2 && dirNode.FullName.StartsWith(@"\\"))
			{
				menuItem = new MenuItem("Remove Network Volume");
				menuItem.ButtonPressEvent += OnRemoveNetworkVolume;
				popup.Append(menuItem);
			}

			menuItem = new MenuItem("New Filter...");
			filtersmenu.Append(menuItem);
			menuItem.ButtonPressEvent += OnNewFilter;

			menuItem = new MenuItem("Edit Filter...");
			menuItem.ButtonPressEvent += OnEditFilter;
			filtersmenu.Append(menuItem);

			filtersmenu.Append(new SeparatorMenuItem());
			// The folder's active filters come as a ';'-separated list. The array is sorted so
			// that `Array.BinarySearch` below, which needs sorted input, can find a name. Example:
			// "docs;audio" becomes ["audio","docs"], so the "docs" item is shown checked.
			string[] dflts = null;
			if (dirfilter != null)
			{
				dflts = dirfilter.Split(';');
				Array.Sort(dflts);
			}

			Hashtable filters = getFilters();
			if (filters != null)
			foreach (string filter in filters.Keys)
			{
				CheckMenuItem checkFilterMenuItem = new CheckMenuItem(filter);
				if (dflts != null && Array.BinarySearch(dflts, filter) > -1)
					checkFilterMenuItem.Active = true;
				// Filter choices are locked while the folder inherits its state, is excluded, or
				// is explicitly selected.
				checkFilterMenuItem.Sensitive = !_attrib.inherited && !_attrib.excluded && !_attrib.selected;
				checkFilterMenuItem.ButtonPressEvent += OnFilterMenuItem;
				filtersmenu.Append(checkFilterMenuItem);
			}

			fmenu.Submenu = filtersmenu;
			filtersmenu.ButtonPressEvent += OnFiltersMenuButtonPressed;
			popup.ShowAll();
			popup.Popup();
		}

		/// <summary>
		/// A false flag to `addNetworkVolume` asks the client to drop the volume, and the path is
		/// lower-cased before sending. On success the row is removed from the root row "0", where
		/// `DoAddNetworkVolume` put it.
		/// </summary>
		private void DoRemoveNetworkVolume(params object[] param)
		{
			DirNode fdn = (DirNode) _backupTree.NodeSelection.SelectedNode;
			if (fdn != null)
			{
				try
				{
					BackupSelectionRpc sel = _view.CurrentAgent.getAgentRpc();
					if (sel.addNetworkVolume(fdn.FullName.ToLower(), false))
					{
						DirNode rtparent = (DirNode) _dirNodeStore.GetNode(new TreePath("0"));
						rtparent.RemoveChild(fdn);
					}
				}
				catch (Exception f)
				{
					_view.agentCache.Remove(_view.CurrentAgent.AgentHash);
					_view.OnRpcFailure(f);
				}
			}
		}

		private static void OnMenuDummy(object sender, EventArgs e)
		{
		}

		private void OnRemoveNetworkVolume(object sender, EventArgs e)
		{
			_view.checkedCaller.Call(DoRemoveNetworkVolume);
		}

		/// <summary>
		/// Runs the modal dialog. On OK it registers the volume (true flag), reads its attributes
		/// and adds it under the root row with a placeholder child, the same as a folder. The
		/// dialog is destroyed in the `finally` whatever the outcome. An RPC error evicts the
		/// agent.
		/// </summary>
		private void DoAddNetworkVolume(params object[] param)
		{
			try
			{
				using (AddNetworkVolumeDialog df = new AddNetworkVolumeDialog("Adding network volume", (Gtk.Window) _backupTree.Toplevel))
				{
					try
					{
						ResponseType retVal = (ResponseType) (df.Run());
						if (retVal == ResponseType.Ok)
						{
							BackupSelectionRpc sel = _view.CurrentAgent.getAgentRpc();
							if (sel.addNetworkVolume(df.VolumeName, true))
							{
								XmlRpcStruct folderattribs = sel.getFolderAttributes(df.VolumeName);
								DirNode rtparent = (DirNode)_dirNodeStore.GetNode(new TreePath("0"));
								addDirToTree(folderattribs, rtparent);
							}
						}
					}
					finally
					{
						df.Destroy();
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
			_view.checkedCaller.Call(DoAddNetworkVolume);
		}

		/// <summary>
		/// Shows the tree menu on a right-button release, but only if the user holds the selection
		/// right. The file-table selection is cleared first because the `Do*` actions prefer a
		/// single selected table row over the tree selection; without this they could act on a
		/// stale row.
		/// </summary>
		private void OnTreeButtonPress(object sender, ButtonReleaseEventArgs e)
		{
			if (!_view.CurrentAgent.HasRight("group.SE_Selection")) return;
			if (e.Event.Button == 3)
			{
				_backupFilesTree.Selection.UnselectAll();
				TreePath[] rows = _backupTree.Selection.GetSelectedRows();
				if (rows.Length > 0)
					handleTreePopup(rows[0]);
			}
		}

		/// <summary>
		/// `userData[0]` is the requested state: true sends "included", false sends "unselected".
		/// The target is the peer of a single selected table row, or else the tree's selected
		/// folder. For a file row the peer is its containing folder. Plugin nodes (X, Y or Z in
		/// attribs) go through `setPluginSelection` and update only their own icon. Other folders
		/// take the server's new attributes and update icons up to the root. The file table is then
		/// reloaded.
		/// </summary>
		private void DoInclusion(params object[] userData)
		{
			if (!_view.CurrentAgent.HasRight("group.SE_Selection")) return;
			try
			{
				BackupSelectionRpc sel = _view.CurrentAgent.getAgentRpc();
				bool flagvalue = (bool) userData[0];

				DirNode dirNode = null;
				ITreeNode[] selnodes = _backupFilesTree.NodeSelection.SelectedNodes;
				if (selnodes.Length == 1)
					dirNode = ((TableNode) selnodes[0]).Peer;
				// A lone selected table row wins over the tree selection. This is how folder rows
				// in the right pane can be included without selecting them in the tree.
				DirNode fdn = dirNode ?? (DirNode) _backupTree.NodeSelection.SelectedNode;
				string folderAttribs = (string) fdn.DirInfo["attribs"];
				if (folderAttribs.IndexOf("X") > -1 || folderAttribs.IndexOf("Y") > -1 ||
				    folderAttribs.IndexOf("Z") > -1)
				{
					Hashtable plInfo = sel.setPluginSelection(fdn.FullName, (string) fdn.DirInfo["id"], folderAttribs,
						flagvalue ? "included" : "unselected");
					fdn.DirInfo["icon"] = plInfo["icon"];
					fdn.DirInfo["attribs"] = plInfo["attribs"];
					UpdateTreePathIcon(fdn);
				}
				else
				{
					fdn.DirInfo = sel.setFolderSelection(fdn.FullName, flagvalue ? "included" : "unselected");
					if (fdn.Parent != null)
						UpdateTreePathIcons(fdn);
				}

				_view.checkedCaller.Call(DoFileTableUpdate);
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
		/// Same flow as `DoInclusion`, with true sending "excluded" and false sending "unselected".
		/// </summary>
		private void DoExclusion(params object[] userData)
		{
			if (!_view.CurrentAgent.HasRight("group.SE_Selection")) return;
			try
			{
				BackupSelectionRpc sel = _view.CurrentAgent.getAgentRpc();
				bool flagvalue = (bool) userData[0];

				DirNode dirNode = null;
				ITreeNode[] selnodes = _backupFilesTree.NodeSelection.SelectedNodes;
				if (selnodes.Length == 1)
					dirNode = ((TableNode) selnodes[0]).Peer;
				DirNode fdn = dirNode ?? (DirNode) _backupTree.NodeSelection.SelectedNode;
				string folderAttribs = (string) fdn.DirInfo["attribs"];
				if (folderAttribs.IndexOf("X") > -1 || folderAttribs.IndexOf("Y") > -1 ||
				    folderAttribs.IndexOf("Z") > -1)
				{
					Hashtable plInfo = sel.setPluginSelection(fdn.FullName, (string) fdn.DirInfo["id"], folderAttribs,
						flagvalue ? "excluded" : "unselected");
					fdn.DirInfo["icon"] = plInfo["icon"];
					fdn.DirInfo["attribs"] = plInfo["attribs"];
					UpdateTreePathIcon(fdn);
				}
				else
				{
					fdn.DirInfo = sel.setFolderSelection(fdn.FullName, flagvalue ? "excluded" : "unselected");
					if (fdn.Parent != null)
						UpdateTreePathIcons(fdn);
				}

				_view.checkedCaller.Call(DoFileTableUpdate);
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
		/// Clears the selection of the target chosen the same way as in `DoInclusion`. For ordinary
		/// folders the attributes are re-read only when `clearSelection` reports success; otherwise
		/// the node and its icons stay as they were.
		/// </summary>
		private void DoDeselect(params object[] userData)
		{
			try
			{
				BackupSelectionRpc sel = _view.CurrentAgent.getAgentRpc();
				DirNode dirNode = null;
				ITreeNode[] selnodes = _backupFilesTree.NodeSelection.SelectedNodes;
				if (selnodes.Length == 1)
					dirNode = ((TableNode) selnodes[0]).Peer;
				DirNode fdn = dirNode ?? (DirNode) _backupTree.NodeSelection.SelectedNode;
				string folderAttribs = (string) fdn.DirInfo["attribs"];
				if (folderAttribs.IndexOf("X") > -1 || folderAttribs.IndexOf("Y") > -1 ||
				    folderAttribs.IndexOf("Z") > -1)
				{
					Hashtable plInfo = sel.setPluginSelection(fdn.FullName, (string) fdn.DirInfo["id"], folderAttribs,
						"unselected");
					fdn.DirInfo["icon"] = plInfo["icon"];
					fdn.DirInfo["attribs"] = plInfo["attribs"];
					UpdateTreePathIcon(fdn);
				}
				else
				{
					if (sel.clearSelection(fdn.FullName))
					{
						Hashtable ret = sel.getFolderAttributes(fdn.FullName);
						fdn.DirInfo = ret;
						if (fdn.Parent != null)
							UpdateTreePathIcons(fdn);
					}
				}

				_view.checkedCaller.Call(DoFileTableUpdate);
				_view.checkedCaller.Call(DoFileTableUpdate);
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
		/// The check item's `Active` value is passed as the requested state.
		/// </summary>
		private void OnIncludeFolder(object sender, EventArgs e)
		{
			CheckMenuItem item = (CheckMenuItem) sender;
			_view.checkedCaller.Call(DoInclusion, item.Active);
		}

		private void OnExcludeFolder(object sender, EventArgs e)
		{
			CheckMenuItem item = (CheckMenuItem) sender;
			_view.checkedCaller.Call(DoExclusion, item.Active);
		}

		private void OnDeselectFolder(object sender, EventArgs e)
		{
			_view.checkedCaller.Call(DoDeselect);
		}

		/// <summary>
		/// Reloads the selected folder. `Clear` resets `ChildrenRetrieved`, so the `DoTreeExpanded`
		/// call inside `DoFileTableUpdate` fetches the children again, and the row is then expanded
		/// to show them. The root row is skipped so the drive list is not removed.
		/// </summary>
		private void OnRefreshFolder(object sender, EventArgs e)
		{
			TreePath[] rows = _backupTree.Selection.GetSelectedRows();
			if (rows.Length == 0) return;
			DirNode fdn = (DirNode) _dirNodeStore.GetNode(rows[0]);
			if (fdn.Parent == null) return; // Prevent unloading the drive letters.

			fdn.Clear();
			DoFileTableUpdate();
			_backupTree.ExpandRow(rows[0], false);
		}

		/// <summary>
		/// `userdata[0]` is the filter name and `userdata[1]` is the check item's state at button
		/// press, before GTK toggles it. So an unchecked item applies the filter and a checked one
		/// removes it. After an apply, every loaded child is marked as added under a filtered
		/// parent, which makes its `IsSomeSelected` report false.
		/// </summary>
		private void DoApplyFilter(params object[] userdata)
		{
			DirNode dirNode = null;
			ITreeNode[] selnodes = _backupFilesTree.NodeSelection.SelectedNodes;
			if (selnodes.Length == 1)
				dirNode = ((TableNode) selnodes[0]).Peer;
			DirNode fdn = dirNode ?? (DirNode) _backupTree.NodeSelection.SelectedNode;
			BackupSelectionRpc sel = _view.CurrentAgent.getAgentRpc();
			string filter = (string) userdata[0];

			try
			{
				if (!(bool) userdata[1])
					sel.applyFilter(fdn.FullName, filter);
				else
					sel.removeFilter(fdn.FullName, filter);
				XmlRpcStruct ret = sel.getFolderAttributes(fdn.FullName);
				fdn.DirInfo = ret;

				if (!(bool) userdata[1])
				{
					for (int i = 0; i < fdn.ChildCount; i++)
						((DirNode) fdn[i]).AParentWasFilteredWhenAdded = true;
				}

				_view.checkedCaller.Call(DoFileTableUpdate);
				_backupFilesTree.QueueDraw();
				_backupTree.QueueDraw();
			}
			catch (Exception ex)
			{
				_view.agentCache.Remove(_view.CurrentAgent.AgentHash);
				_view.OnRpcFailure(ex);
			}
		}

		private void OnFilterMenuItem(object sender, ButtonPressEventArgs e)
		{
			CheckMenuItem cmi = (CheckMenuItem) sender;
			_view.checkedCaller.Call(DoApplyFilter, ((Label) cmi.Child).Text, cmi.Active);
		}

		/// <summary>
		/// On a successful `addFilterSpec`, the cached filter table is dropped so the next
		/// `getFilters` call fetches the new list. The dialog is destroyed in the `finally`.
		/// </summary>
		private void OnNewFilter(object sender, ButtonPressEventArgs e)
		{
			AddFilterDialog df = new AddFilterDialog("Define new filter", (Gtk.Window) _backupTree.Toplevel);
			ResponseType retVal = (ResponseType) (df.Run());
			try
			{
				if (retVal == ResponseType.Ok)
				{
					try
					{
						BackupSelectionRpc sel = _view.CurrentAgent.getAgentRpc();
						if (sel.addFilterSpec(df.entFilterName.Text, df.entFilter.Text))
						{
							AgentModel agent = _view.CurrentAgent;
							Hashtable agt = agent.Agent;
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
				df.Destroy();
			}
		}

		/// <summary>
		/// Shows the definition of the chosen filter. It reads the cached table directly, which
		/// `OnEditFilter` has filled through `getFilters` before this handler is attached.
		/// </summary>
		private void OnEditFilterDialogComboBoxChanged(object sender, EventArgs args)
		{
			AgentModel agent = _view.CurrentAgent;
			Hashtable agt = agent.Agent;
			if (sender is ComboBox)
			{
				ComboBox box = sender as ComboBox;
				((EditFilterDialog) box.Toplevel).entFilter.Text =
					(string) ((Hashtable) agt["filters"])[box.ActiveText];
			}
		}

		/// <summary>
		/// After confirmation, deletes the filter on the client, removes it from the combo box and
		/// from the cached table, and selects the first remaining entry.
		/// </summary>
		private void OnEditFilterDialogDeleteButtonClicked(object sender, EventArgs args)
		{
			ResponseType retVal = DialogUtils.ConfirmDialog((Gtk.Window) _backupTree.Toplevel,
				"Are you sure you want to delete this filter?");
			if (ResponseType.Yes == retVal)
			{
				try
				{
					BackupSelectionRpc sel = _view.CurrentAgent.getAgentRpc();
					EditFilterDialog dg = (EditFilterDialog) ((Button) sender).Toplevel;

					string filter = dg.entFilterName.ActiveText;
					sel.removeFilterSpec(filter);
					dg.entFilterName.RemoveText(dg.entFilterName.Active);
					dg.entFilterName.Active = 0;

					AgentModel agent = _view.CurrentAgent;
					Hashtable agt = agent.Agent;
					((Hashtable) agt["filters"]).Remove(filter);
				}
				catch (Exception ex)
				{
					_view.agentCache.Remove(_view.CurrentAgent.AgentHash);
					_view.OnRpcFailure(ex);
				}
			}
		}

		/// <summary>
		/// The `Changed` handler is attached before `Active` is set to 0 so that setting it fires
		/// the handler and fills in the first filter's definition. On OK a changed definition is
		/// written back by removing the spec and adding it again; then the cache is dropped.
		/// </summary>
		private void OnEditFilter(object sender, ButtonPressEventArgs e)
		{
			EditFilterDialog df = new EditFilterDialog("Edit filters", (Gtk.Window) _backupTree.Toplevel);

			Hashtable filters = getFilters();
			if (filters == null) return;
			foreach (string filter in filters.Keys)
				df.entFilterName.AppendText(filter);

			df.entFilterName.Changed += OnEditFilterDialogComboBoxChanged;
			df.entFilterName.Active = 0;
			df.btnDelete.Clicked += OnEditFilterDialogDeleteButtonClicked;

			ResponseType retVal = (ResponseType) (df.Run());
			try
			{
				if (retVal == ResponseType.Ok)
				{
					try
					{
						AgentModel agent = _view.CurrentAgent;
						Hashtable agt = agent.Agent;
						if (df.entFilter.Text != (string) ((Hashtable) agt["filters"])[df.entFilterName.ActiveText]
						)
						{
							BackupSelectionRpc sel = _view.CurrentAgent.getAgentRpc();
							sel.removeFilterSpec(df.entFilterName.ActiveText);
							sel.addFilterSpec(df.entFilterName.ActiveText, df.entFilter.Text);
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
				df.Destroy();
			}
		}


		/// <summary>
		/// Loads a folder's children the first time it is opened. `userData[0]` is its `TreePath`
		/// and `userData[1]` says whether to expand it afterwards. The root row is skipped, and so
		/// is any folder whose `ChildrenRetrieved` is already true. Plugin nodes ask
		/// `getPluginNodes`. Other folders call `BeginGetDirs` and poll every 10 ms, which blocks
		/// the calling thread until the reply arrives. The result then goes through
		/// `updateBackupStreeStore`.
		/// </summary>
		public void DoTreeExpanded(params object[] userData)
		{
			DirNode drive = (DirNode) _dirNodeStore.GetNode((TreePath) userData[0]);
			if (drive.Parent == null) // skip unless it's a real dir
				return;
			if (!drive.ChildrenRetrieved)
			{
				try
				{
					// Lets pending GTK events run so the expansion is drawn before the blocking
					// RPC starts.
					Utils.ProccesPendingsEvents();
					drive.Clear();
					BackupSelectionRpc sel = _view.CurrentAgent.getAgentRpc();
					try
					{
						Utils.ActivateBusyCursor(_backupTree.Toplevel);
						IList ret;
						string folderAttribs = (string) drive.DirInfo["attribs"];
						if (folderAttribs.IndexOf("X") > -1 || folderAttribs.IndexOf("Y") > -1 ||
						    folderAttribs.IndexOf("Z") > -1)
						{
							string pId = (string) drive.DirInfo["id"];
							ret = sel.getPluginNodes(drive.FullName, (string) drive.DirInfo["id"],
								(string) drive.DirInfo["attribs"]);
							foreach (XmlRpcStruct node in ret)
							{
								// Plugin child names become paths under this node, and ids are
								// built from the parent id and its first segment. Example: parent
								// id "p1/x" gives each child the id "p1/x/p1".
								node["name"] = drive.FullName + "/" + node["name"];
								node["id"] = pId + "/" + pId.Split('/')[0];
							}
						}
						else
						{
							IAsyncResult res = sel.BeginGetDirs(drive.FullName, null, null);
							while (!res.IsCompleted)
								Thread.Sleep(10);
							ret = sel.EndGetDirs(res);
						}

						updateBackupStreeStore(drive, ret);
						// Set before `ExpandToPath`. Removing the placeholder collapses the row,
						// and the re-expansion fires `RowExpanded` again; with the flag already
						// true, that nested call returns at once instead of loading twice.
						drive.ChildrenRetrieved = true;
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

		private void OnBackupTreeExpanded(object o, RowExpandedArgs e)
		{
			_view.checkedCaller.Call(DoTreeExpanded, e.Path, true);
		}

		private void AddDirToFileStore(DirNode dir)
		{
			_backupFileStore.AddNode(new TableNode(this, dir));
		}

		/// <summary>
		/// Rebuilds the file table for the tree's selected folder. Selecting the root just empties
		/// the table. It first makes sure the folder's children are loaded, without re-expanding
		/// the row, and lists them as folder rows. For non-plugin folders it then adds the files
		/// sorted by name and refreshes the folder's attributes. The busy cursor is reset in the
		/// `finally`, which also covers the early return for plugin folders.
		/// </summary>
		private void DoFileTableUpdate(params object[] userData)
		{
			try
			{
				TreePath[] rows = _backupTree.Selection.GetSelectedRows();
				if (rows.Length == 0) return;
				DirNode curdir = (DirNode) _backupTree.NodeSelection.SelectedNode;
				if (curdir.Parent == null)
				{
					_backupFileStore.Clear();
					return;
				}

				_backupFileStore.Clear();
				DoTreeExpanded(rows[0], false);

				string curDirAttribs = (string) curdir.DirInfo["attribs"];
				BackupSelectionRpc sel = _view.CurrentAgent.getAgentRpc();


				try
				{
					Utils.ActivateBusyCursor(_backupTree.Toplevel);
					for (int i = 0; i < curdir.ChildCount; i++)
					{
						DirNode curnode = (DirNode) curdir[i];
						AddDirToFileStore(curnode);
					}

					if (curDirAttribs.IndexOf("X") > -1 || curDirAttribs.IndexOf("Y") > -1 ||
					    curDirAttribs.IndexOf("Z") > -1)
					{
						return;
					}

					IAsyncResult res = sel.BeginGetFiles(curdir.FullName, null, null);
					while (!res.IsCompleted)
						Thread.Sleep(10);
					IList ret = sel.EndGetFiles(res);

					SortedList<string, Hashtable> sortedlist =
						new SortedList<string, Hashtable>(ret.Count);
					foreach (Hashtable info in ret)
						sortedlist[info["name"].ToString()] = info;
					foreach (Hashtable info in sortedlist.Values)
						_backupFileStore.AddNode(new TableNode(this, info, curdir));

					curdir.DirInfo = sel.getFolderAttributes(curdir.FullName);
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
		/// Maps the server's "iconidx" (0 to 7) to a file icon; any other value falls back to the
		/// plain file icon. The field must hold a boxed `int`, or the unboxing cast throws.
		/// </summary>
		private Pixbuf getFileIcon(IDictionary fd)
		{
			Pixbuf newPb;
			switch ((int)fd["iconidx"])
			{
				case 7:
					newPb = treeIcons[ImageStock.FileProfiledIncludedIcon.Filename];
					break;
				case 6:
					newPb = treeIcons["file_prof_filter_inc.gif"];
					break;
				case 5:
					newPb = treeIcons["file_prof_excl.gif"];
					break;
				case 4:
					newPb = treeIcons["filter_included_file.gif"];
					break;
				case 3:
					newPb = treeIcons[ImageStock.FileSelectedIcon.Filename];
					break;
				case 2:
					newPb = treeIcons[ImageStock.FileExcludedIcon.Filename];
					break;
				case 1:
					newPb = treeIcons[ImageStock.FileDeniedIcon.Filename];
					break;
				case 0:
					newPb = treeIcons[ImageStock.FileIcon.Filename];
					break;
				default:
					newPb = treeIcons[ImageStock.FileIcon.Filename];
					break;
			}

			return newPb;
		}

		private void OnBackupTreeSelectionChanged(object source, EventArgs e)
		{
			_view.checkedCaller.Call(DoFileTableUpdate);
		}

		/// <summary>
		/// `userData[0]` holds the selected `TreePath` array. Rows with usersel 8, or with both
		/// bits 4 and 2 set (for example 6 or 7), are skipped. The first kept row decides the
		/// action for all of them: usersel 1 turns into "unselected", anything else into
		/// "included". Example: usersel values [1, 0] unselect both rows. The server replies with
		/// new info per name. Rows missing from the reply are removed from the table, and the
		/// folder's path icons are refreshed.
		/// </summary>
		private void DoFileInclusion(params object[] userData)
		{
			try
			{
				DirNode dirNode = (DirNode) _backupTree.NodeSelection.SelectedNode;
				Hashtable cursel = dirNode.DirInfo;
				TreePath[] selrow = (TreePath[]) userData[0];
				ArrayList sels = new ArrayList(selrow.Length);
				int flagMove = 0;
				string flagvalue = "unselected";

				foreach (TreePath row in selrow)
				{
					TableNode node = (TableNode) _backupFileStore.GetNode(row);
					int nodeusersel = (int) node.Info["usersel"];
					if (nodeusersel == 8) continue;
					if ((nodeusersel & 4) != 0 && (nodeusersel & 2) != 0) continue;

					sels.Add((string)node.Info["name"]);
					if (flagMove == 0)
						if ((int)node.Info["usersel"] != 1) flagvalue = "included";
					++flagMove;
				}

				// Nothing is sent when every selected row was skipped.
				if (sels.Count == 0)
					return;

				BackupSelectionRpc sel = _view.CurrentAgent.getAgentRpc();
				Dictionary<string, Hashtable> modified = sel.setFileListSelectionX((string) cursel["name"],
					(IList) sels.ToArray(typeof (string)), flagvalue);

				foreach (TreePath row in selrow)
				{
					TableNode node = (TableNode) _backupFileStore.GetNode(row);
					if (modified.ContainsKey((string) node.Info["name"]))
					{
						node.Info = modified[(string)node.Info["name"]];
						node.DoChange();
					}
					else
					{
						_backupFileStore.RemoveNode(node);
					}
				}
				UpdateTreePathIcons(dirNode);
			}
			catch (Exception ex)
			{
				_view.agentCache.Remove(_view.CurrentAgent.AgentHash);
				_view.OnRpcFailure(ex);
			}
		}

		/// <summary>
		/// The server returns icon names for the node and then each ancestor in turn. Each name is
		/// applied to the current node before moving to its parent. Example: for root→C→D, the list
		/// [i0,i1,i2] gives D i0, C i1 and the root i2. If the list is shorter than the path, the
		/// higher ancestors keep their old icons.
		/// </summary>
		private void UpdateTreePathIcons(DirNode dirNode)
		{
			BackupSelectionRpc sel = _view.CurrentAgent.getAgentRpc();
			IList restIcons = sel.getIconsAlongNodePath((string) dirNode.DirInfo["name"]);
			foreach (string icon in restIcons)
			{
				dirNode.DirInfo["icon"] = icon;
				UpdateTreePathIcon(dirNode);
				if (dirNode.Parent == null)
					return;
				dirNode = (DirNode) dirNode.Parent;
			}
		}

		/// <summary>
		/// A known icon name becomes the node's fixed icon, which overrides the computed one. An
		/// unknown name is logged and the icon is left unchanged.
		/// </summary>
		private void UpdateTreePathIcon(DirNode dirNode)
		{
			string iconName = (string) dirNode.DirInfo["icon"];
			Pixbuf newIcon;

			if (treeIcons.TryGetValue(iconName, out newIcon))
			{
				dirNode.Icon = newIcon;
				dirNode.DoChange();
			}
			else
			{
				logger.Error("Backup tree icon " + iconName + " not found");
			}
		}

		/// <summary>
		/// Like `DoFileInclusion`, but skips rows with usersel 6 or more. A first kept row with
		/// usersel 2 turns into "unselected"; anything else turns into "excluded".
		/// </summary>
		private void DoFileExclusion(params object[] userData)
		{
			try
			{
				DirNode dirNode = (DirNode) _backupTree.NodeSelection.SelectedNode;
				Hashtable cursel = dirNode.DirInfo;
				TreePath[] selrow = (TreePath[]) userData[0];
				ArrayList sels = new ArrayList(selrow.Length);
				int flagMove = 0;
				string flagvalue = "unselected";

				foreach (TreePath row in selrow)
				{
					TableNode node = (TableNode) _backupFileStore.GetNode(row);
					int nodeusersel = (int) node.Info["usersel"];
					if (nodeusersel >= 6) continue;

					sels.Add((string)node.Info["name"]);
					if (flagMove == 0)
						if ((int)node.Info["usersel"] != 2) flagvalue = "excluded";
					++flagMove;
				}

				if (sels.Count == 0)
					return;

				BackupSelectionRpc sel = _view.CurrentAgent.getAgentRpc();
				Dictionary<string, Hashtable> modified = sel.setFileListSelectionX((string) cursel["name"],
					(IList) sels.ToArray(typeof (string)), flagvalue);

				foreach (TreePath row in selrow)
				{
					TableNode node = (TableNode) _backupFileStore.GetNode(row);
					if (modified.ContainsKey((string) node.Info["name"]))
					{
						node.Info = modified[(string)node.Info["name"]];
						node.DoChange();
					}
					else
					{
						_backupFileStore.RemoveNode(node);
					}
				}
				UpdateTreePathIcons(dirNode);
			}
			catch (Exception ex)
			{
				_view.agentCache.Remove(_view.CurrentAgent.AgentHash);
				_view.OnRpcFailure(ex);
			}
		}

		/// <summary>
		/// Sends "unselected" for every selected file row except folder rows and rows whose usersel
		/// is 3. The RPC is sent even if that list is empty. Rows are updated or removed from the
		/// reply, then the folder's attributes are re-read before its path icons are refreshed.
		/// </summary>
		private void DoFileClear(params object[] userData)
		{
			try
			{
				DirNode dirNode = (DirNode) _backupTree.NodeSelection.SelectedNode;
				Hashtable cursel = dirNode.DirInfo;
				TreePath[] selrow = (TreePath[]) userData[0];
				ArrayList sels = new ArrayList();
				foreach (TreePath row in selrow)
				{
					TableNode node = (TableNode) _backupFileStore.GetNode(row);
					if (!node.IsDirNode && (int)node.Info["usersel"] != 3)
					{
						sels.Add(node.Info["name"]);
					}
				}

				BackupSelectionRpc sel = _view.CurrentAgent.getAgentRpc();
				Dictionary<string, Hashtable> results = sel.setFileListSelectionX((string) cursel["name"],
					(IList) sels.ToArray(typeof (string)), "unselected");

				foreach (TreePath row in selrow)
				{
					TableNode node = (TableNode) _backupFileStore.GetNode(row);
					if (results.ContainsKey((string) node.Info["name"]))
					{
						node.Info = results[(string)node.Info["name"]];
						node.DoChange();
					}
					else
					{
						_backupFileStore.RemoveNode(node);
					}
				}

				Hashtable modified = sel.getFolderAttributes((string) cursel["name"]);
				dirNode.DirInfo = modified;
				UpdateTreePathIcons(dirNode);
			}
			catch (Exception ex)
			{
				_view.agentCache.Remove(_view.CurrentAgent.AgentHash);
				_view.OnRpcFailure(ex);
			}
		}

		/// <summary>
		/// Activating a folder row expands the tree down to that folder, which loads its children,
		/// and selects it. The selection change then reloads the file table through
		/// `OnBackupTreeSelectionChanged`.
		/// </summary>
		private void OnFileTableRowActivated(object sender, RowActivatedArgs e)
		{
			TableNode node = (TableNode) _backupFileStore.GetNode(e.Path);
			if (!node.IsDirNode) return;
			_backupTree.ExpandToPath(node.Peer.TreePath);
			_backupTree.NodeSelection.SelectedNode = node.Peer;
		}

		/// <summary>
		/// Builds a fresh action group and `UIManager` for each popup. Sensitivity comes from the
		/// first selected row's folder (the containing folder for a file row). An excluded folder
		/// disables the whole menu, and a selected folder disables Deselect.
		/// </summary>
		private void handleBackupFilesTreePopup()
		{
			ITreeNode[] selnodes = _backupFilesTree.NodeSelection.SelectedNodes;
			if (selnodes.Length == 0) return;

			ActionEntry[] entries =
			{
				new ActionEntry("fSelect", ImageStock.FileSelectedIcon.Name, "Select", "", "", OnSelectFile),
				new ActionEntry("fExclude", ImageStock.FileExcludedIcon.Name, "Exclude", "", "", OnExcludeFile),
				new ActionEntry("fDeselect", ImageStock.FileIcon.Name, "Deselect", "", "", OnDeselectFile)
			};
			ActionGroup actionGroup = new ActionGroup("FilesAction");
			actionGroup.Add(entries);
			actionGroup.Sensitive = !((TableNode)selnodes[0]).Peer.IsExcluded;
			actionGroup["fDeselect"].Sensitive = !((TableNode)selnodes[0]).Peer.IsSelected;
			UIManager uimanager = new UIManager();
			uimanager.InsertActionGroup(actionGroup, 0);
			uimanager.AddUiFromString(FileTableRightClickXml);
			Menu popup = (Menu) uimanager.GetWidget("/FileTablePopup");
			popup.Popup();
		}

		/// <summary>
		/// The rows are wrapped in an array so that the whole `TreePath[]` arrives as the first
		/// element of `userData`, where the `Do*` method casts it.
		/// </summary>
		private void OnSelectFile(object sender, EventArgs e)
		{
			TreePath[] selrows = _backupFilesTree.Selection.GetSelectedRows();
			_view.checkedCaller.Call(DoFileInclusion, new [] { selrows });
		}

		private void OnExcludeFile(object sender, EventArgs e)
		{
			TreePath[] selrows = _backupFilesTree.Selection.GetSelectedRows();
			_view.checkedCaller.Call(DoFileExclusion, new [] { selrows });
		}

		private void OnDeselectFile(object sender, EventArgs e)
		{
			TreePath[] selrows = _backupFilesTree.Selection.GetSelectedRows();
			_view.checkedCaller.Call(DoFileClear, new[] { selrows });
		}

		/// <summary>
		/// `ConnectBefore` runs this before the view's own press handling, so the selection read
		/// below is still the one from before the click. Setting `RetVal` to true stops the default
		/// handling, which keeps a multi-row selection intact on right-click.
		/// </summary>
		[GLib.ConnectBefore]
		private void OnFileTableClick(object sender, ButtonPressEventArgs e)
		{
			if (!_view.CurrentAgent.HasRight("group.SE_Selection")) return;

			TreePath path;
			TreeViewColumn column;
			// Clicks that do not land on a row are ignored.
			if (_backupFilesTree.GetPathAtPos((int) e.Event.X, (int) e.Event.Y, out path, out column))
			{
				TableNode node = (TableNode) _backupFileStore.GetNode(path);

				// If multiple selection including folders
				TreePath[] selectedrows = _backupFilesTree.Selection.GetSelectedRows();
				// Counts folder rows in the current selection, stopping at two. The selection is
				// refused when it holds two folders, or one folder together with anything else.
				// Example: [folderA, file1] gives count 1 with length 2, so an error is shown.
				int isDirIndex = 0;
				for (int i = 0; isDirIndex != 2 && i < selectedrows.Length; i++)
				{
					TableNode selnode = (TableNode) _backupFileStore.GetNode(selectedrows[i]);
					if (selnode.IsDirNode)
						isDirIndex++;
				}

				if (isDirIndex == 2 || (isDirIndex > 0 && selectedrows.Length > 1))
				{
					DialogUtils.ShowErrorDialog((Gtk.Window) _backupTree.Toplevel, "Multiple selections including folders " +
					                                                  "are not yet supported");
					// Returning false lets the view's default press handling continue.
					e.RetVal = false;
				}
				else if (node.IsDirNode)
				{
					if (e.Event.Button == 3)
					{
						e.RetVal = true;
						if (_backupFilesTree.Selection.GetSelectedRows().Length <= 1)
						{
							_backupFilesTree.NodeSelection.UnselectAll();
							_backupFilesTree.NodeSelection.SelectNode(node);
						}
						// A right-click on a folder row opens the tree menu for its peer. The row
						// is selected alone first, and since the `Do*` actions prefer a single
						// selected table row, they act on that folder.
						handleTreePopup(node.Peer.TreePath);
					}
				}
				else if (column.Title == string.Empty)
				{
					// A click on the file's icon acts at once: the right button excludes, any
					// other button includes. Only the clicked row is sent, wrapped twice so
					// `userData[0]` is a one-element `TreePath[]`.
					if (e.Event.Button == 3)
						_view.checkedCaller.Call(DoFileExclusion, new [] { new [] { path } });
					else
						_view.checkedCaller.Call(DoFileInclusion, new [] { new [] { path } });
				}
				else
				{
					if (e.Event.Button == 3)
					{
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

		/// <summary>
		/// Forces the selected folder's children to be fetched again, without re-expanding the row.
		/// </summary>
		public void Refresh()
		{
			TreePath[] rows = _backupTree.Selection.GetSelectedRows();
			if (rows.Length == 0) return;
			((DirNode) _dirNodeStore.GetNode(rows[0])).ChildrenRetrieved = false;
			DoTreeExpanded(rows[0], false);
		}


		/// <summary>
		/// One row of the folder tree. The `TreeNodeValue` properties feed the view's columns: 0 is
		/// the icon and 1 is the name. It keeps the server's attribute hashtable, parsed into
		/// `_attrib` whenever it is replaced. A server-supplied icon is stored in `_icon` and takes
		/// priority over the icon computed from the flags.
		/// </summary>
		[TreeNode]
		private class DirNode : Gtk.TreeNode
		{
			private readonly BackupPanelV6 _bp;
			private readonly string _name;
			private NodeAttrib _attrib;
			private Hashtable _dirInfo;
			private bool _isscanning;
			private Pixbuf _icon;

			/// <summary>
			/// `DirInfo` is set through its setter so the attributes are parsed and any server icon
			/// name is resolved at once.
			/// </summary>
			public DirNode(BackupPanelV6 bp, string name, Hashtable info, Pixbuf icon)
			{
				_bp = bp;
				_name = name;
				DirInfo = info;
			}

			public DirNode(BackupPanelV6 bp, Hashtable info, Pixbuf icon) : this(bp, null, info, icon)
			{
			}

			public DirNode(BackupPanelV6 bp, Hashtable info) : this(bp, info, null)
			{
			}

			/// <summary>
			/// While true, the row's name reads "Scanning...".
			/// </summary>
			public bool IsScanning
			{
				set { _isscanning = value; }
			}

			/// <summary>
			/// A fixed icon from the server wins. Otherwise the attributes are parsed again and
			/// tested in order: root, then network volume, then drive (excluded before selected
			/// before someselected, with profiled variants), then ordinary folders. Example: a
			/// drive with "DEP" shows disk_prof_excl.gif. A folder with "S" under an excluded
			/// ancestor shows excludeddirectory.gif, because `IsExcluded` walks up the tree.
			/// </summary>
			[TreeNodeValue(Column = 0)]
			public Pixbuf Icon
			{
				get
				{
					if (_icon != null)
						return _icon;
					if (_dirInfo != null)
						parseNodeAttrib((string) _dirInfo["attribs"], (string) _dirInfo["filter"], ref _attrib);

					if (Parent == null)
						return _bp.treeIcons["server.gif"];
					if (_attrib.network)
					{
						if (_attrib.excluded)
						{
							if (_attrib.profiled)
								return _bp.treeIcons["nwshare_prof_excl.gif"];
							else
								return _bp.treeIcons["nwshare_ex.gif"];
						}

						if (_attrib.selected)
						{
							if (_attrib.profiled)
								return _bp.treeIcons["nwshare_prof_inc.gif"];
							else
								return _bp.treeIcons["nwshare_inc.gif"];
						}

						if (_attrib.someselected)
							return _bp.treeIcons["nwshare_some.gif"];
						return _bp.treeIcons["nwshare.gif"];
					}

					if (_attrib.drive)
					{
						if (_attrib.excluded)
						{
							if (_attrib.profiled)
								return _bp.treeIcons["disk_prof_excl.gif"];
							return _bp.treeIcons["diskexcluded.gif"];
						}

						if (_attrib.selected)
						{
							if (_attrib.profiled)
								return _bp.treeIcons["disk_prof_inc.gif"];
							return _bp.treeIcons["diskselected.gif"];
						}

						if (_attrib.someselected)
							return _bp.treeIcons["disksomeselected.gif"];
						return _bp.treeIcons["disk.gif"];
					}

					if (IsSelected)
					{
						if (_attrib.profiled)
							return _bp.treeIcons["folder_prof_inc.gif"];

						if (IsExcluded)
							return _bp.treeIcons["excludeddirectory.gif"];

						if (_attrib.both)
							return _bp.treeIcons["folder_prof_inc.gif"];

						return _bp.treeIcons["checkeddirectory.gif"];
					}

					if (IsExcluded)
					{
						if (_attrib.profiled)
							return _bp.treeIcons["folder_prof_excl.gif"];
						return _bp.treeIcons["excludeddirectory.gif"];
					}

					if (IsFiltered)
					{
						if (_attrib.profiled)
							return _bp.treeIcons["folder_prof_filter_inc.gif"];
						return _bp.treeIcons["filtereddirectory.gif"];
					}

					if (_attrib.someselected)
						return _bp.treeIcons["someselected.gif"];

					return _bp.treeIcons[ImageStock.DeselectItemIcon.Filename];
				}
				set { _icon = value; }
			}

			/// <summary>
			/// The root and the placeholder use their fixed `_name`; other nodes derive a label
			/// from their path. If the derived label is empty and the node is neither a drive nor a
			/// network volume, its children are removed and `ChildrenRetrieved` is reset.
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
						if (name == "" && (!_attrib.drive && !_attrib.network))
							Clear();
						return name;
					}
					return _name;
				}
			}

			/// <summary>
			/// Guard for lazy loading: set by `DoTreeExpanded`, cleared by `Clear` and `Refresh`.
			/// </summary>
			public bool ChildrenRetrieved { get; set; } = false;
			/// <summary>
			/// True for the root and its direct children, the drives and network volumes. Their
			/// labels are built differently in `getNameFromInfo`.
			/// </summary>
			public bool TopSelectionNode => Parent == null || Parent.Parent == null;

			/// <summary>
			/// An inherited node takes its parent's answer. An explicit exclusion is true.
			/// Otherwise any excluded ancestor makes the node excluded. The final line is reached
			/// only at the root and yields false.
			/// </summary>
			public bool IsExcluded
			{
				get
				{
					if (_attrib.inherited)
						return ((DirNode) Parent).IsExcluded;

					if (_attrib.excluded)
						return true;

					if (Parent != null)
						return ((DirNode) Parent).IsExcluded;

					return _attrib.excluded;
				}
			}

			public bool IsBoth => _attrib.both;

			/// <summary>
			/// Unlike `IsExcluded`, this consults the parent only for inherited nodes; a selected
			/// ancestor does not make a non-inherited child selected.
			/// </summary>
			public bool IsSelected
			{
				get
				{
					if (_attrib.inherited)
						return ((DirNode) Parent).IsSelected;

					if (_attrib.selected)
						return true;

					return _attrib.selected;
				}
			}

			/// <summary>
			/// When true, `IsSomeSelected` reports false. It is copied to new children in
			/// `addDirToTree` and set on loaded children when a filter is applied.
			/// </summary>
			public bool AParentWasFilteredWhenAdded { get; set; } = false;

			/// <summary>
			/// True if this node or any ancestor has the filter flag.
			/// </summary>
			public bool IsFiltered
			{
				get
				{
					if (_attrib.filter)
						return true;

					if (Parent != null)
						return ((DirNode) Parent).IsFiltered;

					return _attrib.filter;
				}
			}

			public bool IsSomeSelected
			{
				get
				{
					if (_dirInfo == null)
						return false;
					if (AParentWasFilteredWhenAdded)
						return false;

					if (_attrib.someselected || _attrib.selected || _attrib.filter)
						return true;
					return false;
				}
			}

			/// <summary>
			/// The full path as sent by the server, used for every RPC. The displayed label is
			/// derived from it.
			/// </summary>
			public string FullName => (string) _dirInfo["name"];

			/// <summary>
			/// Replacing the hashtable re-parses the flags and raises a change so the row redraws.
			/// If it has an "icon" entry, `TryGetValue` either sets the fixed icon or, for an
			/// unknown name, sets it to null so the computed icon is used. Without an "icon" entry,
			/// the previous fixed icon is kept.
			/// </summary>
			public Hashtable DirInfo
			{
				get { return _dirInfo; }
				set
				{
					_dirInfo = value;
					if (_dirInfo != null)
					{
						bool prevIsBoth = _attrib.both;
						parseNodeAttrib((string)_dirInfo["attribs"], (string)_dirInfo["filter"], ref _attrib);
						if (_dirInfo.ContainsKey("icon"))
							if (!_bp.treeIcons.TryGetValue((string) _dirInfo["icon"], out _icon))
								logger.Error("Backup tree icon "+ (string) _dirInfo["icon"] + " not found");
						OnChanged();
					}
				}
			}

			public void DoChange()
			{
				OnChanged();
			}

			/// <summary>
			/// Rebuilds the view path by walking up and prepending each child's index, then
			/// prepends 0 for the single root row. Example: a folder at index 2 under a drive at
			/// index 1 gives "0:1:2".
			/// </summary>
			public TreePath TreePath
			{
				get
				{
					ITreeNode parent = Parent;
					ITreeNode child = this;

					StringBuilder sb = new StringBuilder();
					while (parent != null)
					{
						sb.Insert(0, parent.IndexOf(child));
						child = parent;
						parent = parent.Parent;
						sb.Insert(0, ':');
					}
					sb.Insert(0, '0');
					return new TreePath(sb.ToString());
				}
			}

			/// <summary>
			/// Removes children from the last index down so the remaining indices stay valid during
			/// removal.
			/// </summary>
			public void Clear()
			{
				for (int i = ChildCount - 1; i >= 0; i--)
					RemoveChild((Gtk.TreeNode) this[i]);
				ChildrenRetrieved = false;
			}

			/// <summary>
			/// Returns the last path component. One trailing separator is stripped and both
			/// separator styles are mapped to the platform's own first. Example on Unix:
			/// "C:\\Users\\x\\" becomes "C:/Users/x" and then "x". A lone "/" or "\\" is returned
			/// as is, and any exception yields an empty string.
			/// </summary>
			private static string getFileName(string path)
			{
				try
				{
					if (path == "/" || path == "\\") return path;
					string tmppath = path;
					if (path.EndsWith("\\") || path.EndsWith("/"))
						tmppath = path.Substring(0, path.Length - 1);
					tmppath = Path.DirectorySeparatorChar == '/'
						? Path.GetFileName(tmppath.Replace('\\', '/'))
						: Path.GetFileName(tmppath.Replace('/', '\\'));
					return tmppath;
				}
				catch (Exception)
				{
					return string.Empty;
				}
			}

			/// <summary>
			/// Drives and volumes keep more of their path than deeper folders. On Windows only top
			/// paths starting with '/' are shortened; others such as a drive letter are shown
			/// whole. Elsewhere, "\\\\srv\\vol\\dir" is cut to "\\\\srv\\vol" (the second backslash
			/// after the prefix is at index 9). Deeper nodes show only their last component.
			/// </summary>
			private string getNameFromInfo()
			{
				string path = FullName;
				if (TopSelectionNode)
				{
					if (Path.DirectorySeparatorChar == '\\')
					{
						if (path[0] == '/')
							path = getFileName(path);
					}
					else
					{
						// Only UNC paths with a server part are treated as top selection UNC
						// nodes; they are shown as \\server\share, and one with nothing after the
						// share is shown whole.
						if (path.StartsWith(@"\\") && path.IndexOf('\\', 2) > 0) // UNC top selection node
						{
							int endDomainName = path.IndexOf('\\', 2); // 2 first characters in UNC is "\\"
							int endVolume = path.IndexOf('\\', endDomainName + 1);
							if (endVolume > 0)
								path = path.Substring(0, endVolume);
						}
						else
						{
							path = getFileName(path);
						}
					}
				}
				else
				{
					path = getFileName(path);
				}

				return path;
			}
		}

		/// <summary>
		/// One row of the file table. It is either a folder row that mirrors a `DirNode` peer and
		/// has no `Info`, or a file row holding the server's file hashtable, whose peer is the
		/// containing folder. The `TreeNodeValue` columns 0–5 hold the icon, name, raw size, date
		/// ticks, and the size and date text.
		/// </summary>
		[TreeNode]
		private class TableNode : Gtk.TreeNode
		{
			private readonly BackupPanelV6 _bp;
			private readonly DirNode _dirNode;
			private readonly bool _dirPeer;
			private readonly string _name;
			private Hashtable _nodeInfo;
			private Pixbuf _icon;

			public TableNode(BackupPanelV6 bp, string name, Hashtable info, Pixbuf icon)
			{
				_icon = icon;
				_name = name;
				_bp = bp;
				Info = info;
			}

			public TableNode(BackupPanelV6 bp, Hashtable info, DirNode dirNode)
			{
				_bp = bp;
				_dirNode = dirNode;
				Info = info;
			}

			/// <summary>
			/// Folder row: `Info` stays null, and every column reads from the peer `DirNode` or
			/// uses the "--", -1 or 0 placeholders.
			/// </summary>
			public TableNode(BackupPanelV6 bp, DirNode peer)
			{
				_bp = bp;
				_dirNode = peer;
				_dirPeer = true;
			}

			/// <summary>
			/// A fixed icon from the server wins. A folder row shows its peer's icon. A file inside
			/// an excluded folder shows the excluded-file icon. Otherwise the icon comes from
			/// "iconidx".
			/// </summary>
			[TreeNodeValue(Column = 0)]
			public Pixbuf Icon
			{
				get
				{
					if (_icon != null)
						return _icon;
					if (IsDirNode)
						return _dirNode.Icon;

					if (_dirNode.IsExcluded)
						return _bp.treeIcons[ImageStock.FileExcludedIcon.Filename];

					return _bp.getFileIcon(_nodeInfo);
				}
			}

			[TreeNodeValue(Column = 1)]
			public string Name
			{
				get
				{
					if (IsDirNode)
						return _dirNode.Name;
					if (_name == null)
						return (string) _nodeInfo["name"];
					return _name;
				}
			}

			[TreeNodeValue(Column = 2)]
			public int Size => IsDirNode ? -1 : (int) _nodeInfo["size"];

			[TreeNodeValue(Column = 3)]
			public long Date => IsDirNode ? 0 : ((DateTime) _nodeInfo["date"]).Ticks;

			/// <summary>
			/// Formats the server's size value with thousands grouping and appends " KB" without
			/// converting it; for example 12345 becomes "12,345 KB" under an English culture.
			/// </summary>
			[TreeNodeValue(Column = 4)]
			public string SizeStr => IsDirNode ? "--" : string.Format("{0:N0}", (int) _nodeInfo["size"]) + " KB";

			/// <summary>
			/// Uses the current culture's default `DateTime` format.
			/// </summary>
			[TreeNodeValue(Column = 5)]
			public string DateStr => IsDirNode ? "--" : ((DateTime) _nodeInfo["date"]).ToString();

			/// <summary>
			/// Replacing the info resolves a server "icon" name the same way `DirNode.DirInfo`
			/// does: an unknown name sets the fixed icon to null so `Icon` falls back to its own
			/// rules. It does not raise a change; callers follow it with `DoChange`.
			/// </summary>
			public Hashtable Info
			{
				get { return _nodeInfo; }
				set
				{
					_nodeInfo = value;

					if (_nodeInfo.ContainsKey("icon"))
						if (!_bp.treeIcons.TryGetValue((string)_nodeInfo["icon"], out _icon))
							logger.Error("Backup file icon " + (string) _nodeInfo["icon"] + " not found");
				}
			}

			public bool IsDirNode => _dirPeer;

			public DirNode Peer => _dirNode;

			/// <summary>
			/// Exposes `OnChanged` so the panel can redraw the row after replacing `Info`.
			/// </summary>
			public void DoChange()
			{
				OnChanged();
			}
		}
	}
}

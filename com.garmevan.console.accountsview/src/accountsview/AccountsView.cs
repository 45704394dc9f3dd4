/*
 * Defines the accounts view's fields and its UI manager layout, plus nested column, store and
 * model types and the cell draw and sort callbacks for the group summary and group-specific trees.
 * For custom fields, CustomFieldController reads visibility preferences from AppSettings into a
 * CustomFieldModel. It then either builds one column per distinct field name found in XML-RPC user
 * details, or re-attaches a CustomFieldTreeStore's columns to a TreeView, and writes preferences
 * back on Save. The draw callbacks read one model column by enum index and set renderer text,
 * colour or icon. The compare callbacks order rows by date or by licence type. The notebook
 * handler dispatches on the page number when a left-tree row is selected.
 */
using System;                           // Exception
using System.Collections;               // Hashtable class.
using System.Net;                       // IPAddress and Dns classes.
using System.Text.RegularExpressions;   // RegEx class.
using System.Globalization;             // Globalization.
using System.IO;                        // Streaming-IO.
using System.Linq;
using CookComputing.XmlRpc;             // Xml-RPC
using Gtk;
using Gdk;

using com.garmevan.console.framework;
using com.garmevan.console.common;
using com.garmevan.console.guiutil;

namespace com.garmevan.console.accountsview
{
	using System.Collections.Generic;
	using common.Enums;
	using backupagentsview;

	/// <summary>
	/// This class makes up the left bar of the console. It contains a tree of Group accounts,
	/// and includes the group specific toolbar and right click menu.
	/// </summary>
	public partial class AccountsView : ViewPlugin
	{
		private readonly Hashtable _accountStores = new Hashtable();
		private readonly Dictionary<string, TreeStore> _groupLicenceStores = new Dictionary<string, TreeStore>();
		private readonly Dictionary<string, TreeStore> _groupStores = new Dictionary<string, TreeStore>();
		/// <summary>
		/// Reference colours taken from a freshly created default Style rather than from any
		/// widget's current theme.
		/// </summary>
		private readonly Gdk.Color _NormalBackGroundColor = new Style().Base(StateType.Normal);
		private readonly Gdk.Color _NormalTextColor = new Style().Text(StateType.Normal);
		/// <summary>
		/// Colour of blank area right of total row in License tree
		/// </summary>
		private readonly Gdk.Color _SortedBackGroundColor = new Gdk.Color(238, 238, 238);
		/// <summary>
		/// Each of these access stores has a single string column.
		/// </summary>
		private readonly ListStore _groupsAccessStore = new ListStore(typeof(string));

		private readonly ListStore _rolesAccessStore =
			new ListStore(typeof(string));

		private readonly ListStore _usersAccessStore =
			new ListStore(typeof(string));

		/// <summary>
		/// Licence numbers grouped as feature licences, held in a set for fast membership tests;
		/// every number in globalLicenceNrs also appears here.
		/// </summary>
		private static readonly ISet<int> featuresLicenceNrs = new HashSet<int>(new[]
		{
			69, 70, 71, 72, 73, 74, 75, 76, 77, 78, 79, 82, 83, 90, 93, 99, 107, 124, 131, 133,
			110, 113, 114, 115, 116, 117, 118, 119, 122, 123
		});

		/// <summary>
		/// Internal, so other types in this assembly can read it; a plain array, so lookups scan it
		/// linearly.
		/// </summary>
		internal static readonly int[] globalLicenceNrs = { 69, 70, 83, 99 };

		/// <summary>
		/// Words that should not be used in an account or group name.
		/// </summary>
		private static readonly string[] invalidNames = { "XERO", "SALESFORCE", "O365", "GSUITE", "KUBERNETES", "AWSEKS", "PIPEDRIVE", "QUICKBOOKS", "AZUREVMS" };

		private static readonly System.Version minScanClientVersion = new System.Version(19, 3);

		/// <summary>
		/// System.Version compares Major, then Minor, then Build, then Revision, so 8.15.421
		/// compares higher than the first threshold and 8.14.999 lower.
		/// </summary>
		private readonly System.Version minDirectSsVersion = new System.Version(8, 15, 420);
		private readonly System.Version minDataConversionSsVersion = new System.Version(16, 6, 17, 15281);


		/// <summary>
		/// One controller serves the custom columns of every group; it keeps no state of its own
		/// and rereads AppSettings on each call.
		/// </summary>
		private readonly AccountsView.CustomFieldController _customFieldColumns =
			new AccountsView.CustomFieldController();

		private string _RestoreAppName = "InstantData";
		private Gdk.Color _InsensitiveAccountTextColor = new Gtk.Style().Text(StateType.Insensitive);
		private Gdk.Color _InsensitiveGroupTextColor = new Gtk.Style().Text(StateType.Insensitive);
		/// <summary>
		/// Evaluated once when the view is constructed, so changing pluginDisplay afterwards does
		/// not affect this instance; OnTreeCellPluginsDraw reads it to choose between combo and
		/// text rendering.
		/// </summary>
		private bool _useComboForPlugins = AppSettings.Instance.pluginDisplay == PluginDisplay.Names;
		private readonly int AutomaticGroupSize = 0;

		/// <summary>
		/// Checked once at construction from the process arguments.
		/// </summary>
		private bool showOverrideSSIP = FrameworkContext.ArgsContains("OverrideSSIP");

		/// <summary>
		/// HTTP method used to connect to the web API. Defaults to GET.
		/// </summary>
		protected string Method = "GET";

		/// <summary>
		/// Empty body; all setup here is done by the field initialisers, which run before it.
		/// </summary>
		public AccountsView()
		{
		}

		/// <summary>
		/// Must stay declared above uiXml: static initialisers run in textual order, and uiXml
		/// reads _baseProductView.MenuXml, which would throw NullReferenceException if this field
		/// were still null.
		/// </summary>
		private static global::accountsview.BaseProductView _baseProductView = new global::accountsview.BaseProductView();
		/// <summary>
		/// UI manager layout. Every action name here must match an ActionEntry registered with the
		/// same name, e.g. the SetGroupType submenu in GroupAdmin is filled by
		/// CreateGroupTypeActionEntries, and base-product items are spliced between Marketplace and
		/// the separator before Clear.
		/// </summary>
		private static string uiXml = @"<ui>" + 
				   @"   <toolbar name='Toolbar'>" +
				   @"       <toolitem action='AccountsRefresh'/>" +
				   @"		<separator/>" +
				   @"       <toolitem action='NewGroup'/>" +
				   @"       <toolitem action='RemoveGroup'/>" +
				   @"		<toolitem action='DeployGroup'/>" +
				   @"		<toolitem action='Keys'/>" +
				   @"       <toolitem action='Properties'/>" +
				   @"       <toolitem action='UploadSnapshots'/>" +
				   @"		<separator/>" +
				   @"       <toolitem action='ChangeLimit'/>" +
				   @"       <toolitem action='EnableUser'/>" +
				   @"       <toolitem action='DisableUser'/>" +
				   @"       <toolitem action='UpgradeUser'/>" +
				   @"       <toolitem action='DowngradeUser'/>" +
				   @"       <toolitem action='DeleteUser'/>" +
				   @"		<separator/>" +
				   @"       <toolitem action='InstantDataOpen'/>" +
				   @"       <toolitem action='ConnectToSE'/>" +
				   @"		<separator/>" +
				   @"       <toolitem action='Columns'/>" +
				   @"       <toolitem action='Search'/>" +
				   @"		<separator/>" +
				   @"       <toolitem action='Configure'/>" +
				   @"		<toolitem action='Backup'/>" +
				   @"       <toolitem action='CancelBackup'/>" +
				   @"       <toolitem action='Restore'/>" +
				   @"       <toolitem action='CancelRestore'/>" +
				   @"       <toolitem action='LogSummary'/>" +
				   @"		<separator/>" +
				   @"       <toolitem action='Export'/>" +
				   @"   </toolbar>" +
				   @"   <popup name='UsersPopup'>" +
				   @"		<menuitem action='ChangeLimit'/>" +
				   @"		<menuitem action='EnableUser'/>" +
				   @"       <menuitem action='DisableUser'/>" +
				   @"       <menuitem action='UpgradeUser'/>" +
				   @"       <menuitem action='DowngradeUser'/>" +
				   @"       <menuitem action='RenameAccount'/>" +
				   @"		<menuitem action='DeleteUser'/>" +
				   @"       <menuitem action='ConnectToSE'/>" +
				   @"		<separator/>" +
				   @"       <menu action='SubMenu6'>" +
				   @"             <menuitem action='InstantDataOpen'/>" +
				   @"             <menuitem action='InstantDataShare'/>" +
				   @"       </menu>" +
				   @"		<separator/>" +
				   @"       <menuitem action='OverrideUserPass'/>" +
				   @"       <menuitem action='MoveToGroup'/>" +
				   @"       <menuitem action='ChangeFS'/>" +
				   @"       <menu action='SubMenu2'>" +
				   @"           <menuitem name='BackupSnapshotImport' action='BackupSnapshotImport'/>" +
				   @"           <menuitem name='SnapshotRestore' action='SnapshotRestore'/>" +
				   @"		<separator/>" +
				   @"       <menu action='SubMenu4'>" +
				   @"               <menuitem name='InitSanityCheck' action='InitSanityCheck'/>" +
				   @"               <menuitem name='SetSanityCheck' action='SetSanityCheck'/>" +
				   @"               <menuitem name='DataVerification' action='DataVerification'/>" +
				   @"           </menu>" +
				   @"           <menuitem name='SetFileServerIP' action='SetFileServerIP'/>" +
				   @"		    <menuitem name='StartBackup' action='StartBackup'/>" +
				   @"		    <menuitem name='StartUpdate' action='StartUpdate'/>" +
				   @"		    <menuitem name='StartScan' action='StartScan'/>" +
				   @"		    <menuitem name='CopyGuid' action='CopyGuid'/>" +
				   @"		    <menuitem name='MirrorPriority' action='MirrorPriority'/>" +
				   @"		    <separator/>" +
				   @"          <menuitem action='DeleteUserNow'/>" +
				   @"		    <menuitem name='PurgePartialBackup' action='PurgePartialBackup'/>" +
				   @"		    <menuitem name='ConvertData' action='ConvertData'/>" +
				   @"		    <menuitem name='RecompressData' action='RecompressData'/>" +
				   @"       </menu>" +
				   @"       <menu action='AccountReportsSubMenu'/>" +
				   @"		<separator/>" +
				   @"       <menuitem action='AccountsRefresh'/>" +
				   @"	</popup>" +
				   @"   <popup name='GroupRoot'>" +
				   @"		<menuitem action='NewGroup'/>" +
				   @"		<separator/>" +
				   @"       <menuitem action='AccountsRefresh'/>" +
				   @"	</popup>" +
				   @"   <popup name='GroupPopup'>" +
				   @"		<menuitem action='Properties'/>" +
				   @"		<separator/>" +
				   @"       <menuitem action='MoveGroup'/>" +
				   @"		<menuitem action='DeployGroup'/>" +
				   @"       <menuitem action='RenameGroup'/>" +
				   @"		<menuitem action='Permissions'/>" +
				   @"		<menuitem action='RemoveGroup'/>" +
				   @"		<menuitem action='UndeleteAccounts'/>" +
				   @"       <menuitem action='SearchGroup'/>" +
				   @"		<menuitem action='Certificate'/>" +
				   @"       <menuitem action='CopyGroupGuid'/>" +
				   @"       <menuitem action='CopyGroupPath'/>" +
				   @"       <menu action='GroupReports'/>" +
				   @"		<separator/>" +
				   @"       <menuitem action='AccountsRefresh'/>" +
				   @"	</popup>" +
				   @"   <popup name='GroupAdmin'>" +
				   @"		<menuitem action='Properties'/>" +
				   @"		<separator/>" +
				   @"		<menuitem action='NewGroup'/>" +
				   @"       <menuitem action='MoveGroup'/>" +
				   @"		<menuitem action='RenameGroup'/>" +
				   @"		<menuitem action='Permissions'/>" +
				   @"		<menuitem action='RemoveGroup'/>" +
				   @"		<menuitem action='Certificate'/>" +
				   @"       <menuitem action='CopyGroupGuid'/>" +
				   @"       <menuitem action='CopyGroupPath'/>" +
				   @"       <menu action='SetGroupType'>" +
				   @"		<menuitem action='GroupLevelRoot'/>" +
				   @"		<menuitem action='GroupLevelMarketplace'/>" + _baseProductView.MenuXml +
				   @"		<separator/>" +
				   @"		<menuitem action='GroupLevelClear'/>" +
				   @"       </menu>" +
				   @"       <menu action='GroupReports'/>" +
			   @"		<separator/>" +
			   @"       <menuitem action='AccountsRefresh'/>" +
			   @"	</popup>"
			   + @"</ui>";


		/// <summary>
		/// Gdk.Color takes byte components, so 255,255,255 is full white.
		/// </summary>
		private static Gdk.Color white = new Gdk.Color(255, 255, 255);

		/// <summary>
		/// Builds the actions behind the SetGroupType submenu in the order the menu lists them:
		/// Root, Marketplace, the base-product items, then Clear. Each lambda captures a fixed
		/// GroupLevelEnum value and forwards the click to OnGroupLevelSet.
		/// </summary>
		private ActionEntry[] CreateGroupTypeActionEntries()
		{
			// The parent submenu entry has no icon, and its activation goes to
			// Utils.FixSubMenuItemHandler.
			ActionEntry setGroupType = new ActionEntry("SetGroupType", "", "Set Group Type", "", "", Utils.FixSubMenuItemHandler);
			List<ActionEntry> entries = new List<ActionEntry>
			{
				setGroupType,
				new ActionEntry("GroupLevelRoot", ImageStock.GroupTypeRoot.Name, "Root", "", "",
					(e, e2) => OnGroupLevelSet(e, e2, GroupLevelEnum.Root)),
				new ActionEntry("GroupLevelMarketplace", ImageStock.GroupTypeMarketplace.Name, "Marketplace", "", "",
					(e, e2) => OnGroupLevelSet(e, e2, GroupLevelEnum.Marketplace))
			};

			// Base-product actions go in the middle so their position matches where MenuXml is
			// spliced into uiXml; each forwards the chosen product id to OnBaseProductSet.
			entries.AddRange(_baseProductView.CreateMenuActions((e, e2, productId) => OnBaseProductSet(e, e2, productId)));

			entries.Add(new ActionEntry("GroupLevelClear", ImageStock.GroupTypeBlank.Name, "Clear", "", "", 
					(e, e2) => OnGroupLevelSet(e, e2, GroupLevelEnum.None)));
			return entries.ToArray();
		}

		/// <summary>
		/// TreeViewColumn for CustomFields required to be able to work out what field the column refers to.
		/// </summary>
		private class CustomFieldTreeColumn : TreeViewColumn
		{
			public string Name;

			public string GroupName;

			/// <summary>
			/// attrs binds renderer properties to model columns, e.g. { "text", 12 } shows model
			/// column 12; the title is computed before the base constructor runs.
			/// </summary>
			public CustomFieldTreeColumn(string name, CellRenderer cell, object[] attrs, string groupName)
				: base(GetFriendlyFieldTitle(name), cell, attrs)
			{
				this.Name = name;
				this.GroupName = groupName;
				this.Resizable = true;
			}

			/// <summary>
			/// Mauls the custom field name into a something a but friendlier
			/// </summary>
			/// <param name="name"></param>
			/// <returns></returns>
			private static string GetFriendlyFieldTitle(string name)
			{
				// Only these four keys get a readable title; any other name is used as the header
				// unchanged.
				switch (name)
				{
					case "hardware.address":
						return "Hardware Address";
					case "account.server":
						return "Account Server";
					case "next.backup.time":
						return "Next Backup Time";
					case "hostname":
						return "Hostname";
					default:
						return name;
				}
			}
		}

		/// <summary>
		/// Wraps the saved per-field visibility map and applies the default rule for fields that
		/// have no saved entry.
		/// </summary>
		private class CustomFieldModel
		{
			private readonly Dictionary<string, bool> _lookup;

			public CustomFieldModel(Dictionary<string, bool> lookup)
			{
				this._lookup = lookup;
			}

			public bool ShowColumn(string name)
			{
				// A saved entry always wins. Without one, the column is visible unless listed as
				// hidden by default, so "hardware.address" with no setting is hidden and
				// "hostname" with no setting is shown.
				return _lookup.GetValueOrDefault(name, !CustomFieldModel.hiddenByDefault.Contains(name));
			}

			private static HashSet<string> FieldsToHideByDefault()
			{
				var hiddenByDefault = new HashSet<string>();
				hiddenByDefault.Add("hardware.address");
				return hiddenByDefault;
			}

			static HashSet<string> hiddenByDefault = FieldsToHideByDefault();
		}

		private class CustomFieldController
		{
			/// <summary>
			/// Load TreeView settings for CustomFields from the application settings
			/// </summary>
			/// <returns>Empty or Created from current ApplicationSettings</returns>
			private CustomFieldModel Load()
			{
				// Indexer assignment means that if the settings list holds two entries with the
				// same ColName, the later one wins.
				Dictionary<string, bool> customFieldLookup = new Dictionary<string, bool>();
				foreach (TreeSetting c in AppSettings.Instance.groupSpecificTreeCustomFields)
				{
					customFieldLookup[c.ColName] = c.Visible;
				}
				return new CustomFieldModel(customFieldLookup);
			}

			public void Save(TreeViewColumn[] columns)
			{
				Dictionary<string, TreeSetting> customFieldLookup = new Dictionary<string, TreeSetting>();
				foreach (TreeSetting c in AppSettings.Instance.groupSpecificTreeCustomFields)
				{
					// Add throws ArgumentException if two settings share a ColName, unlike Load,
					// which keeps the last one.
					customFieldLookup.Add(c.ColName, c);
				}

				// Columns now in the view overwrite their saved entries, while entries for fields
				// not in this view are kept, so preferences for other groups' fields survive.
				foreach (CustomFieldTreeColumn c in columns.Where(c => c is CustomFieldTreeColumn).Cast<CustomFieldTreeColumn>())
				{
					customFieldLookup[c.Name] = new TreeSetting(c.Name, c.Visible);
				}
				// The settings list is emptied and refilled from the merged dictionary.
				AppSettings.Instance.groupSpecificTreeCustomFields.Clear();
				foreach (var treeSetting in customFieldLookup.Values)
				{
					AppSettings.Instance.groupSpecificTreeCustomFields.Add(treeSetting);
				}
			}

			/// <summary>
			/// Create a Column for each unique CustomField
			/// </summary>
			/// <param name="usersDetails"></param>
			/// <param name="fixedColumnCount"></param>
			/// <param name="groupName"></param>
			/// <param name="dataFunc"></param>
			/// <returns></returns>
			public List<CustomFieldTreeColumn> CreateColumns(XmlRpcStruct[] usersDetails, int fixedColumnCount, string groupName, Gtk.TreeCellDataFunc dataFunc)
			{
				// No users means no columns, and the settings are not even loaded.
				if (usersDetails.Length == 0)
				{
					return new List<CustomFieldTreeColumn>();
				}

				// firstly, generate a list of unique settings
				List<string> settingNames = new List<string>();

				foreach (XmlRpcStruct xmlRpcStruct in usersDetails)
				{
					// A user with no "custom" entry contributes nothing. Otherwise each element
					// must be an XmlRpcStruct with a string "name", or the cast throws.
					var customField = xmlRpcStruct["custom"];
					if (customField != null)
					{
						Array details = (Array) customField;
						foreach (XmlRpcStruct xmlRpcStruct2 in details)
						{
							string settingName = (string)xmlRpcStruct2["name"];
							// Keeps only the first occurrence of each field name.
							if (settingNames.IndexOf(settingName) == -1)
							{
								settingNames.Add(settingName);
							}
						}
					}
				}

				// Sorting fixes the column order, and column x binds to model column
				// fixedColumnCount + x, so the store must hold field values in the same sorted
				// order. E.g. fixedColumnCount 10 with names "account.server" and "hostname" binds
				// them to columns 10 and 11.
				settingNames.Sort();

				var customFieldModel = Load();
				var customFieldTreeColumns = new List<CustomFieldTreeColumn>();
				for (int x = 0; x < settingNames.Count; x++)
				{
					string settingName = settingNames[x];
					CustomFieldTreeColumn column =
						new CustomFieldTreeColumn(settingName, new CellRendererText(), new object[] { "text", fixedColumnCount + x }, groupName) { SortColumnId = fixedColumnCount + x };
					// Initial visibility comes from the saved preferences, falling back to the
					// hidden-by-default rule.
					column.Visible = customFieldModel.ShowColumn(column.Name);
					// The caller's dataFunc runs for each cell of the column's first (and only)
					// renderer.
					column.SetCellDataFunc(column.CellRenderers[0], dataFunc);
					customFieldTreeColumns.Add(column);
				}
				return customFieldTreeColumns;
			}

			/// <summary>
			/// Remove any existing custom columns, then add any from the given store,
			/// maintaining previous visibility preferences.
			/// </summary>
			/// <param name="treeView"></param>
			/// <param name="store"></param>
			public void Sync(TreeView treeView, CustomFieldTreeStore store)
			{
				// The matching columns are collected into a list first and only then removed from
				// the view.
				foreach (Gtk.TreeViewColumn column in treeView.Columns.Where(c => c is CustomFieldTreeColumn).Cast<CustomFieldTreeColumn>().ToList())
				{
					treeView.RemoveColumn(column);
				}

				// A null store leaves the view with no custom columns at all.
				if (store != null)
				{
					CustomFieldModel customFieldModel = Load();
					foreach (CustomFieldTreeColumn c in store.Columns)
					{
						// Visibility is reread from settings on every sync, so preferences written
						// by Save apply to the next store shown.
						c.Visible = customFieldModel.ShowColumn(c.Name);

						treeView.AppendColumn(c);
					}
				}
			}

			public void SaveDefaultColumns()
			{
				// With the list empty, every custom column falls back to the default rule: shown
				// unless it is "hardware.address".
				AppSettings.Instance.groupSpecificTreeCustomFields.Clear();
			}

			/// <summary>
			/// Reapplies saved visibility to the columns already in the view without rebuilding
			/// them.
			/// </summary>
			public void ShowColumns(TreeView treeView)
			{
				CustomFieldModel customFieldModel = Load();
				foreach (CustomFieldTreeColumn c in treeView.Columns.Where(c => c is CustomFieldTreeColumn).Cast<CustomFieldTreeColumn>())
				{
					c.Visible = customFieldModel.ShowColumn(c.Name);
				}
			}
		}

		/// <summary>
		/// Contains extra column information that is needed to maintain the list of columns if the user wants to show or hide them
		/// </summary>
		private class CustomFieldTreeStore : Gtk.TreeStore
		{
			private readonly List<CustomFieldTreeColumn> _columns = new List<CustomFieldTreeColumn>();

			private TreeModelFilter _filteredlicences;
			private TreeModelSort _sortedlicences;

			public CustomFieldTreeStore(Type[] types) : base(types)
			{
				this.CreateFilters();
			}

			private void CreateFilters()
			{
				_filteredlicences = new TreeModelFilter(this, null);
				// Accepts every row, so the sorted view shows the whole store.
				_filteredlicences.VisibleFunc = (model, iter) => true;
				// Sorting happens in this wrapper, so the underlying store's row order is
				// untouched.
				_sortedlicences = new TreeModelSort(_filteredlicences);
			}

			public List<CustomFieldTreeColumn> Columns
			{
				get => _columns;
			}

			/// <summary>
			/// Returns the sorted wrapper, not this store; iterators taken from it belong to the
			/// wrapper and are not valid on the store without conversion.
			/// </summary>
			public TreeModel FilteredLicencesStore
			{
				get
				{
					return _sortedlicences;
				}
			}

			private Gtk.TreeIter _totalsRowIter;

			public Gtk.TreeIter TotalsRowIter
			{
				get
				{
					// While the iter still equals TreeIter.Zero, reading the property appends a
					// new top-level row and remembers it. The first read creates the totals row
					// and later reads return the same one; setting the value back to TreeIter.Zero
					// makes the next read append another row.
					if (_totalsRowIter.Equals(TreeIter.Zero))
					{
						_totalsRowIter = this.AppendNode();
					}

					return _totalsRowIter;
				}
				set
				{
					_totalsRowIter = value;
				}
			}
		}

		/// <summary>
		/// Tags a column with its GroupSpecificDefaultCols id, so code can tell which default
		/// column it is regardless of its position in the view.
		/// </summary>
		private class GroupSpecificDefaultColumn : TreeViewColumn
		{
			private readonly GroupSpecificDefaultCols _groupSpecificDefaultCols;

			public GroupSpecificDefaultColumn(GroupSpecificDefaultCols groupSpecificDefaultCols, string title, CellRenderer cell, params object[] attrs)
				: base(title, cell, attrs)
			{
				this._groupSpecificDefaultCols = groupSpecificDefaultCols;
				this.Resizable = true;
			}

			/// <summary>
			/// Built without a renderer; renderers and attributes must be added afterwards.
			/// </summary>
			public GroupSpecificDefaultColumn(GroupSpecificDefaultCols groupSpecificDefaultCols)
				: base()
			{
				this._groupSpecificDefaultCols = groupSpecificDefaultCols;
				this.Resizable = true;
			}

			public GroupSpecificDefaultCols DefaultCol
			{
				get
				{
					return _groupSpecificDefaultCols;
				}
			}
		}

		/// <summary>
		/// icon1 and icon2 must be assigned before OnTreeCellServerOrCompImageDraw runs, because it
		/// sets StockId on both.
		/// </summary>
		private class GroupSpecificTwinIconColumn : GroupSpecificDefaultColumn
		{
			public CellRendererPixbuf icon1;
			public CellRendererPixbuf icon2;

			public GroupSpecificTwinIconColumn(GroupSpecificDefaultCols groupSpecificDefaultCols, string title,
				CellRenderer cell, params object[] attrs)
				: base(groupSpecificDefaultCols, title, cell, attrs)
			{

			}

			public GroupSpecificTwinIconColumn(GroupSpecificDefaultCols groupSpecificDefaultCols)
				: base(groupSpecificDefaultCols)
			{
			}
		}

		/// <summary>
		/// Same tagging idea as GroupSpecificDefaultColumn, but for the group summary tree's
		/// default columns.
		/// </summary>
		private class GroupSummaryDefaultColumn : TreeViewColumn
		{
			private readonly GroupSummaryDefaultCols _groupSummaryDefaultCols;

			public GroupSummaryDefaultColumn(GroupSummaryDefaultCols groupSummaryDefaultCols, string title, CellRenderer cell, params object[] attrs)
				: base(title, cell, attrs)
			{
				this._groupSummaryDefaultCols = groupSummaryDefaultCols;
				this.Resizable = true;
			}

			public GroupSummaryDefaultColumn(GroupSummaryDefaultCols groupSummaryDefaultCols, string title)
				: base()
			{
				this._groupSummaryDefaultCols = groupSummaryDefaultCols;
				this.Title = title;
				this.Resizable = true;
			}

			public GroupSummaryDefaultCols DefaultCol
			{
				get
				{
					return _groupSummaryDefaultCols;
				}
			}
		}

		/// <summary>
		/// Immutable licence descriptor: get-only properties are set once in the constructor, and
		/// SEPlugin is false unless stated.
		/// </summary>
		internal struct Licence
		{
			public int Id { get; }

			public string NameKey { get; }

			public bool SEPlugin { get; }

			public Licence(int id, string nameKey, bool sePlugin = false)
			{
				Id = id;
				NameKey = nameKey;
				SEPlugin = sePlugin;
			}
		}

		internal partial class PluginDefinitions
		{
			private const byte DL_ID_0 = 0;
			private const byte SE_ID_1 = 1;
			private const byte ESE_ID_3 = 3;
			private const byte SQL2000_ID_7 = 7;
			private const byte CAPITA_ID_77 = 77;
			private const byte Search_ID_90 = 90;
			private const byte cHighestNonClient = 255;
			private const byte cLowestNonClient = 7;
			private const string csUnknown = "Unknown_Plugin";

			private static Dictionary<int, Licence> _licences;

			private static void Register(Licence licence)
			{
				// Keyed by Id with Add, so registering two licences with the same Id throws
				// ArgumentException.
				_licences.Add(licence.Id, licence);
			}
		}

		/// <summary>
		/// Displays MB/GB/KB in a colour according to the size of the quantity
		/// </summary>
		private static void OnTreeCellOnDiskFootprintDraw(CellRendererText c, TreeModel m, TreeIter i)
		{
			// The cell is unboxed as long, so the model column must be typed long. Zero or a
			// negative value shows blank; a positive size is formatted and coloured by magnitude.
			long size = ((long)m.GetValue(i, (int)GroupSummaryTreeCol.OnDiskFootprintInBytes));
			if (size > 0)
			{
				c.Text = ByteFormatter.BytesToString(size);
				c.Foreground = ByteFormatter.BytesToColor(size);
			}
			else
			{
				c.Text = string.Empty;
			}
		}

		private static void OnTreeCellOnLastArchiveDateDraw(CellRendererText c, TreeModel m, TreeIter i)
		{
			// A null value blanks the cell. Otherwise the stored time is treated as UTC, converted
			// to local time and formatted with the current culture.
			object dt = m.GetValue(i, (int)GroupSummaryTreeCol.LastArchiveDate);
			if (dt != null)
			{
				DateTime utcBackup = (DateTime)dt;
				DateTime localBackup = utcBackup.ToLocalTime();
				c.Text = localBackup.ToString();
			}
			else
			{
				c.Text = null;
			}
		}

		private static void OnTreeCellOnLastSearchDateDraw(CellRendererText c, TreeModel m, TreeIter i)
		{
			// Same null handling and UTC-to-local conversion as the archive date cell, applied to
			// the search date column.
			object dt = m.GetValue(i, (int)GroupSummaryTreeCol.LastSearchDate);
			if (dt != null)
			{
				DateTime utcBackup = (DateTime)dt;
				DateTime localBackup = utcBackup.ToLocalTime();
				c.Text = localBackup.ToString();
			}
			else
			{
				c.Text = null;
			}
		}

		private static void OnTreeCellArchiveCountDraw(CellRendererText c, TreeModel m, TreeIter i)
		{
			long count = ((long)m.GetValue(i, (int)GroupSummaryTreeCol.ArchiveCount));
			if (count > 0)
			{
				// "N0" adds group separators and no decimals, e.g. 1234567 shows as 1,234,567 in
				// an en-US culture; zero shows blank.
				c.Text = count.ToString("N0");
			}
			else
			{
				c.Text = string.Empty;
			}
		}

		/// <summary>
		/// Displays MB/GB/KB in a colour according to the size of the quantity
		/// </summary>
		private static void OnTreeCellArchiveSizeDraw(CellRendererText c, TreeModel m, TreeIter i)
		{
			long size = ((long)m.GetValue(i, (int)GroupSummaryTreeCol.ArchiveSizeInBytes));
			if (size > 0)
			{
				c.Text = (ByteFormatter.BytesToString(size));
				c.Foreground = ByteFormatter.BytesToColor(size);
			}
			else
			{
				c.Text = string.Empty;
			}
		}

		private void OnTreeCellPluginsDraw(CellRendererText c, Gtk.TreeModel m, Gtk.TreeIter i)
		{
			int[] plugins = m.GetValue(i, (int)GroupSpecificTreeCol.CompatibleBackupAgents) as int[];
			string output = string.Empty;
			// In combo mode the renderer must be a CellRendererCombo, or the cast below throws
			// InvalidCastException.
			bool useCombo = _useComboForPlugins;
			if (plugins != null)
			{
				if (useCombo)
				{
					TreeIter comboIter;
					CellRendererCombo comboRenderer = (CellRendererCombo)c;
					comboRenderer.Editable = false;
					// The text comes from the combo's own model, not from the plugins array: a
					// single row shows its Description, and a second row switches the text to
					// "..." and makes the cell editable so the list can be opened.
					if (comboRenderer.Model.GetIterFirst(out comboIter))
					{
						c.Text = (string)comboRenderer.Model.GetValue(comboIter, (int)BackupAgentsCol.Description);
						if (comboRenderer.Model.IterNext(ref comboIter))
						{
							comboRenderer.Editable = true;
							c.Text = "...";
						}
					}
					else
					{
						c.Text = string.Empty;
					}
				}
				else
				{
					// Text mode joins the names of plugins for which IsNonClient is true with
					// CRLF, so two such plugins give two lines and others are skipped.
					foreach (int plugin in plugins)
					{
						if (PluginDefinitions.IsNonClient(plugin))
						{
							if (output != string.Empty)
							{
								output += "\r\n";
							}
							output += PluginDefinitions.PluginConstToString(plugin);
						}
					}
					c.Text = output;
				}
			}
			else
			{
				// A row with no plugin array gets empty text.
				c.Text = output;
			}
		}

		/// <summary>
		/// Draws either an Archive Director (DL) or Secure Endpoint (SE) icon, whichever one is not blank.
		/// Also shows the warning/error icons if a backup has failed.
		/// </summary>
		private void OnTreeCellServerOrCompImageDraw(TreeViewColumn c, TreeModel m, TreeIter i)
		{
			// Only twin-icon columns are drawn here; any other column passed in is left unchanged.
			if (c is GroupSpecificTwinIconColumn column)
			{
				int[] plugins = (int[])m.GetValue(i, (int)GroupSpecificTreeCol.CompatibleBackupAgents);
				column.icon1.StockId = GetUserAccountStockName(plugins);

				// Status icon is set only when showBackupStatus is on; status -1 also greys the
				// icon cell background.
				if (showBackupStatus)
				{
					int lastBackupStatus = (int) m.GetValue(i, (int) GroupSpecificTreeCol.LastBackupStatus);
					if (lastBackupStatus == -1)
					{
						column.icon2.CellBackground = "#7F7F7F";
					}

					column.icon2.StockId = GetAccountStatusStockName(lastBackupStatus);
				}
			}
		}

		private static string GetUserAccountStockName(int[] licences)
		{
			if (licences != null)
			{
				// Precedence is 0, then 1, then 3, then 4, e.g. licences {3, 1} give the SE icon.
				// Null, or none of these, gives an empty stock name and so a blank icon.
				if (Array.IndexOf(licences, 0) > -1)
				{
					return ImageStock.DlClient.Name;
				}
				else if (Array.IndexOf(licences, 1) > -1)
				{
					return ImageStock.SeClient.Name;
				}
				else if (Array.IndexOf(licences, 3) > -1)
				{
					return ImageStock.EseClient.Name;
				}
				else if (Array.IndexOf(licences, 4) > -1)
				{
					return ImageStock.CbClient.Name;
				}
			}

			return string.Empty;
		}

		private static string GetAccountStatusStockName(int status)
		{
			// Statuses 4 and 5 share the failed icon; any value outside -1 to 5, including 0,
			// shows the unknown icon.
			switch (status)
			{
				case -1:
					return string.Empty;
				case 1:
					return ImageStock.BackupStatusSuccessful.Name;
				case 2:
					return ImageStock.BackupStatusCompleteWarnings.Name;
				case 3:
					return ImageStock.BackupStatusCompletedErrors.Name;
				case 4:
				case 5:
					return ImageStock.BackupStatusFailed.Name;
				default:
					return ImageStock.BackupStatusUnknown.Name;
			}
		}

		private int OnTreeExpiryDateCompare(TreeModel m, TreeIter i, TreeIter i2)
		{
			// Reads the date from the column's SortColumnId, so that must be set to the model
			// column holding the dates. A null date becomes DateTime.MinValue, so undated rows
			// sort before every dated row in ascending order.
			object ed = m.GetValue(i, _groupSummaryTreeDisabledDateCol.SortColumnId);
			object ed2 = m.GetValue(i2, _groupSummaryTreeDisabledDateCol.SortColumnId);
			DateTime d = (null != ed) ? (DateTime)ed : new DateTime();
			DateTime d2 = (null != ed2) ? (DateTime)ed2 : new DateTime();
			return DateTime.Compare(d, d2);
		}

		private int OnTreeLastBackupDateCompare(TreeModel m, TreeIter i, TreeIter i2)
		{
			// Same pattern as the disabled-date comparer, for the last backup date column.
			object ed = m.GetValue(i, _groupSpecificTreeLastBackupDateCol.SortColumnId);
			object ed2 = m.GetValue(i2, _groupSpecificTreeLastBackupDateCol.SortColumnId);
			DateTime d = (null != ed) ? (DateTime)ed : new DateTime();
			DateTime d2 = (null != ed2) ? (DateTime)ed2 : new DateTime();
			return DateTime.Compare(d, d2);
		}

		private int OnTreeCreateDateCompare(TreeModel m, TreeIter i, TreeIter i2)
		{
			// Same pattern again, for the creation date column.
			object ed = m.GetValue(i, _groupSpecificTreeCreateDateCol.SortColumnId);
			object ed2 = m.GetValue(i2, _groupSpecificTreeCreateDateCol.SortColumnId);
			DateTime d = (null != ed) ? (DateTime)ed : new DateTime();
			DateTime d2 = (null != ed2) ? (DateTime)ed2 : new DateTime();
			return DateTime.Compare(d, d2);
		}

		/// <summary>
		/// Sort by User Account type i.e SE first, then DL, then all others
		/// </summary>
		private static int OnTreeServerCompCompare(TreeModel m, TreeIter i, TreeIter i2)
		{
			// Rank 1 for licence 1, rank 0 for licence 0 (0 is checked first when both are
			// present), -1 for anything else. A higher rank returns -1, so {1} sorts before {0} in
			// ascending order: for A {0} and B {1}, type 0 < type2 1 returns 1, placing A after B.
			int type, type2;
			type = type2 = -1;
			int[] licences = (int[])m.GetValue(i, (int)GroupSpecificTreeCol.CompatibleBackupAgents);
			int[] licences2 = (int[])m.GetValue(i2, (int)GroupSpecificTreeCol.CompatibleBackupAgents);
			if (licences == null)
			{
				// A null licence list becomes { 2 }, which matches neither check, so such rows
				// rank equal with licences like 3 or 4.
				licences = new[] { 2 };
			}
			if (licences2 == null)
			{
				licences2 = new[] { 2 };
			}

			if (Array.IndexOf(licences, 0) > -1)
			{
				type = 0;
			}
			else if (Array.IndexOf(licences, 1) > -1)
			{
				type = 1;
			}
			if (Array.IndexOf(licences2, 0) > -1)
			{
				type2 = 0;
			}
			else if (Array.IndexOf(licences2, 1) > -1)
			{
				type2 = 1;
			}
			if (type > type2)
			{
				return -1;
			}
			else if (type < type2)
			{
				return 1;
			}

			return 0;
		}

		private void OnGroupNoteBookSwitchPage(object sender, SwitchPageArgs args)
		{
			TreeModel m;
			TreeIter i;
			// Nothing happens unless a row is selected in the left tree.
			if (_leftTree.Selection.GetSelected(out m, out i))
			{
				if (0 == args.PageNum)
				{
					showAccounts();
				}

				else if (1 == args.PageNum)
				{
					// Once set, this flag is not cleared here, so every later page switch with a
					// selection also refreshes button visibility.
					licencesWereVisible = true;
					// User clicked Licence tab
					try
					{
						string sgKey;
						// Licences load only when the selection is a group; the group's key is
						// passed to getGroupLicences.
						bool isGroup = getSelectedGroupPath(out sgKey);
						if (isGroup)
							_licencesGroupTree.Model = getGroupLicences(sgKey, true);
					}
					catch (Exception e)
					{
						// The error is shown in a dialog instead of propagating out of the GTK
						// signal handler.
						DialogUtils.ShowException(MainWindow, e, false);
					}
				}
				else if (2 == args.PageNum)
				{
					ShowGroupCert();
				}
				if (licencesWereVisible)
				{
					UpdateButtonVisibilities();
				}
			}
		}

		protected static bool IsTotalsRow(TreeModel model, TreeIter iter)
		{
			// A row with a null UserName counts as the totals row. The row appended by
			// TotalsRowIter starts with no values, so it matches until a UserName is stored in it.
			return (null == model.GetValue(iter, (int)GroupSpecificTreeCol.UserName));
		}
	}
}

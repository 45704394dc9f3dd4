/*
 * Manages access users, groups and roles on the connected server from a plugin view, and can also
 * list the server's RPC methods. The side tree selects a Level, and OnLeftTreeSelectionChanged
 * shows the matching pane, filling its store on first view. Fetched flags keep that data cached
 * until ClearAndReset or a refresh clears them. One UIManager supplies the toolbar, menu and
 * popups, and each level's action group is shown and made sensitive for the current selection.
 * Each user pane wraps its ListStore in a filter model and a sort model, and a nested manager runs
 * that pane's create, edit and delete dialogs. start must run before the toolbar and action
 * getters, because they read the UIManager that CreateUIWidgets builds, while the panels
 * themselves are built lazily by their getters.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Xsl;
using com.garmevan.console.common;
using com.garmevan.console.framework;
using com.garmevan.console.guiutil;
using com.garmevan.REST;
using com.garmevan.rpc;
using CookComputing.XmlRpc;
using Gdk;
using GLib;
using Gtk;
using Microsoft.ApplicationInsights.DataContracts;
using static com.garmevan.console.common.Telemetry.TelemetryHelper;

namespace com.garmevan.console.useraccessview
{
	/// <summary>
	/// This is a plugin for the remote administration platform.  <br></br>
	/// </summary>
	public partial class UserAccessView : ViewPlugin
    {

		//===============================================
		//
		// Begin a bunch of static/constant member variables.
		// 
		//===============================================

		private const string uiMainMenuXml =
			@"	<menubar name='MainMenu'>   	<menu name='PluginMenu' action='UserAccessDummyAction'>       <menuitem action='Properties'/>		<separator/>       <menuitem action='AddUser'/>       <menuitem action='AddTenantUser'/>       <menuitem action='DeleteUser'/>       <menuitem action='SwitchToTenantUser'/>       <menuitem action='DeleteTenantUser'/>       <menuitem action='AddGroup'/>       <menuitem action='DeleteGroup'/>       <menuitem action='AddRole'/>       <menuitem action='DeleteRole'/>       <menuitem action='CopyRole'/>		<separator/>       <menuitem action='Refresh'/>	    </menu>  </menubar>";

		/// <summary>
		/// Toolbar and right-click popup layout. Each action name refers to an entry registered in
		/// CreateUIWidgets, and the button-release handlers fetch the popups by path, such as
		/// /UserPopup or /RolePopup, so renaming a popup here means renaming it in those handlers
		/// too.
		/// </summary>
		private const string uiXml =
			@"<ui>   <toolbar  name='Toolbar'>       <toolitem action='Refresh'/>		<separator/>       <toolitem action='AddUser'/>       <toolitem action='AddTenantUser'/>       <toolitem action='DeleteUser'/>       <toolitem action='SwitchToTenantUser'/>       <toolitem action='DeleteTenantUser'/>       <toolitem action='AddGroup'/>       <toolitem action='DeleteGroup'/>       <toolitem action='AddRole'/>       <toolitem action='DeleteRole'/>       <toolitem action='Properties'/>  </toolbar>   <popup name='UsersPop'>		<menuitem action='AddUser'/>		<separator/>       <menuitem action='Refresh'/>	</popup>   <popup name='GroupsPop'>		<menuitem action='AddGroup'/>		<separator/>       <menuitem action='Refresh'/>	</popup>   <popup name='RolesPop'>		<menuitem action='AddRole'/>		<separator/>       <menuitem action='Refresh'/>	</popup>   <popup name='UserPopup'>       <menuitem action='Properties'/>		<separator/>       <menuitem action='AddUser'/>       <menuitem action='DeleteUser'/>       <menuitem action='SwitchToTenantUser'/>	</popup>   <popup name='TenantUserPopup'>       <menuitem action='Properties'/>		<separator/>       <menuitem action='DeleteTenantUser'/>	</popup>   <popup name='GroupPopup'>       <menuitem action='Properties'/>		<separator/>       <menuitem action='AddGroup'/>       <menuitem action='DeleteGroup'/>	</popup>   <popup name='RolePopup'>       <menuitem action='Properties'/>		<separator/>       <menuitem action='AddRole'/>       <menuitem action='DeleteRole'/>       <menuitem action='CopyRole'/>	</popup></ui>";

		/// <summary>
		/// Shown as the admin group of an admin account whose server record has no adminGroup. The
		/// property dialog ticks its top-level admin box when it sees this value, and
		/// DidAdminGroupChange treats a change from empty to this value as no change.
		/// </summary>
		public const string TOP_LEVEL = "Storage Platform (Top Level)";

		// rights that every role always gets
		private static readonly string[] _alwaysGivenRights = new[] { "group.GetRights" };

		//===============================================
		//
		// End a bunch of static/constant member variables.
		//
		// Begin a bunch of non-static member variables.
		// 
		//===============================================


		private Gtk.ActionGroup? _alwaysOnActions = null;

		/// <summary>
		/// Set by onViewed the first time it selects the classic users row. ClearAndReset clears it
		/// so the next onViewed selects that row again, and OnFrameworkEvent uses it to decide
		/// whether to refresh at once after a reconnect.
		/// </summary>
		private bool _autoloaded = false;

		/// <summary>
		/// Kept in a field so that OnNewGroupUsersAddClick, which runs while this dialog's Run loop
		/// is active, can add the picked users to it.
		/// </summary>
		private CreateGroupDialog? _createGroupDialog = null;

		/// <summary>
		/// Kept in a field so that OnGroupAccessPropertyUsersAddClick can add users to the dialog
		/// that is currently open.
		/// </summary>
		private GroupAccessPropertyDialog? _groupAccessPropertyDialog = null;

		/// <summary>
		/// Group actions are visible only while the Access Groups level is selected;
		/// UpdateButtonVisibilities toggles this.
		/// </summary>
		private ActionGroup? _groupActions = null;

		/// <summary>
		/// True once getAccessGroups has loaded the groups without an exception. The left-tree
		/// handler and the user dialog's group picker skip the server call while it is set;
		/// ClearAndReset clears it.
		/// </summary>
		private bool _groupsFetched = false;

		/// <summary>
		/// Columns are icon stock name, group name, description and member user names as a string
		/// array. OnGroupTreeRowActivated reads and writes columns 2 and 3 by index.
		/// </summary>
		private ListStore? _groupsStore = null;

		private ScrolledWindow? _groupsTreeSW = null;

		private TreeView? _groupsTreeView = null;

		/// <summary>
		/// The side panel tree. SelectedLevel, the popup handler and XmlRpcToXml all read the Level
		/// stored in column 2 of its selected row.
		/// </summary>
		private TreeView? _leftTree = null;

		/// <summary>
		/// Columns are icon stock name, label, Level as int, and a ServerInfo that only the RPC
		/// server rows fill; ShowXmlRpc reads that server from column 3.
		/// </summary>
		private TreeStore? _leftTreeStore = null;

		/// <summary>
		/// Holds every content pane side by side. Only the pane for the selected level is shown,
		/// and the others stay hidden.
		/// </summary>
		private HBox? _mainContainer = null;

		private ActionGroup? _roleActions = null;

		private bool _rolesFetched = false;

		private ListStore? _rolesStore = null;

		private ScrolledWindow? _rolesTreeSW = null;

		private TreeView? _rolesTreeView = null;

		/// <summary>
		/// Built in CreateUIWidgets. It supplies the toolbar, the popups, the action groups and the
		/// accelerator group, so every getter that uses it needs start to have run first.
		/// </summary>
		private UIManager? _uim = null;

		/// <summary>
		/// Parent row for RPC server nodes. While it equals TreeIter.Zero, the connection handler
		/// skips ClearServersInLeftTree.
		/// </summary>
		private TreeIter _xmlRpcIter = TreeIter.Zero;

		/// <summary>
		/// One manager per user pane. Each is created at the end of its create*UsersGui method, and
		/// the New, Delete and Properties actions are routed to one of them by SelectedLevel.
		/// </summary>
		private UserControlsManager? _classicUserControlsManager = null;

		private UserControlsManager? _tenantUserControlsManager = null;

		private ActionGroup? _classicUserActions = null;

		private ActionGroup? _tenantUserActions = null;

		/// <summary>
		/// Per-kind fetch flags. getAccessUsers sets them, the left-tree handler skips the reload
		/// while they are set, and ClearAndReset or the switch-to-tenant path clears them.
		/// </summary>
		private bool _classicUsersFetched = false;

		private bool _tenantUsersFetched = false;

		/// <summary>
		/// Set only on the unfiltered all-users path of getAccessUsers. While it is false, the user
		/// pickers in the group dialogs load users before they open.
		/// </summary>
		private bool _allUsersFetched = false;

		/// <summary>
		/// Row that onViewed selects and expands. createSidePanel sets it when it appends the first
		/// row.
		/// </summary>
		private TreeIter _classicUsersIter;

		private TreeIter _tenantUsersIter;

		private ListStore? _classicUsersStore = null;

		private ListStore? _tenantUsersStore = null;

		/// <summary>
		/// Combined list of every user, used as the source of the group dialogs' user pickers on
		/// servers with tenant support. No pane displays it, and no search filter is attached to
		/// it.
		/// </summary>
		private ListStore? _allUsersStore = null;

		/// <summary>
		/// Each box holds a search toolbar above its scrolled user list. OnLeftTreeSelectionChanged
		/// shows or hides the whole box.
		/// </summary>
		private VBox? _classicUsersTreeBox = null;

		private VBox? _tenantUsersTreeBox = null;

		private TreeView? _classicUsersTreeView = null;

		private TreeView? _tenantUsersTreeView = null;

		/// <summary>
		/// Columns are method name, first signature and help text, filled by ShowXmlRpc and read
		/// back by XmlRpcToXml.
		/// </summary>
		private TreeStore? _xmlrpcStore = null;

		private ScrolledWindow? _xmlrpcTreeSW = null;

		private TreeView? _xmlrpcTreeView = null;

		/// <summary>
		/// Lazy cache behind AllRights. It is set back to null to force a reload when the roles
		/// level is refreshed or opened through Properties, and on reset.
		/// </summary>
		private SortedList<string, string>? allRights = null;

		/// <summary>
		/// Lazy cache behind AllViews, keyed by plugin type name with the short description as
		/// value.
		/// </summary>
		private SortedList<string, string>? allViews = null;
		
		/// <summary>
		/// Search boxes for the two user panes. getAccessUsers reads their FilterText when the
		/// server supports filtered user queries.
		/// </summary>
		private Filter searchClassicUsersFilter;
		private Filter searchTenantUsersFilter;
		/// <summary>
		/// Static predicate lists assigned in createMainPanel. A row stays visible only when every
		/// predicate accepts it.
		/// </summary>
		private static List<Func<TreeModel, TreeIter, bool>> classicUserFilters;
		private static List<Func<TreeModel, TreeIter, bool>> tenantUserFilters;

		/// <summary>
		/// Sort models that sit on top of the filter models. OnTreeDefaultCompare asks them for the
		/// active sort column, because the comparer receives the filter model instead.
		/// </summary>
		private TreeModelSort _tenantUserSort;

		private TreeModelSort _classicUserSort;

		/// <summary>
		/// Read again from the active server on each access. For server versions from 19.3 up to
		/// but not including 19.4, the answer comes from the beta key check instead of the server's
		/// capability list. For example, 19.3.2 takes the beta branch, while 19.4 reads the
		/// capability. System.Version throws if the server's version string cannot be parsed.
		/// </summary>
		private static bool ActiveServerSupportsTenants
		{
			get
			{
				var serverInfo = (ServerInfo)AccountServerManager.Instance.ActiveServer;
				var server = new Version(serverInfo.Version);
				// Special case for support beta for 19.3
				if (server >= new Version("19.3") && server < new Version("19.4")) {
                    return Capabilities.AuthTenantUsers.HasCapability(Capabilities.AuthTenantUsers.GetBetaKey());
				}

				return serverInfo.HasCapability(Capabilities.AuthTenantUsers);
			}
		}
		/// <summary>
		/// Checked together with tenant support by CanSeeSwitchToTenantUser before the Switch to
		/// Tenant action can appear.
		/// </summary>
		private static bool ActiveServerSupportsClassicToTenantSwitch => ((ServerInfo)AccountServerManager.Instance.ActiveServer).HasCapability(Capabilities.AuthSwitchClassicUserToTenant);

		// hey, we're the AccessView, so SelectedLevel should mean...
		// which level of the access hierarchy is currently selected?
		protected Level SelectedLevel {
			get
			{
				// Returns Level.Invalid when the side tree is not built yet or nothing is
				// selected. Every switch on this value then falls through and does nothing.
				TreeIter iter;
				TreeModel model;
				if(_leftTree == null || _leftTree.Selection == null || !_leftTree.Selection.GetSelected(out model,out iter)) {
					return Level.Invalid;
				}
				else {
					return (Level)model.GetValue(iter,2); // 2 is the Level column
				}
			}
		}

		/// <summary>
		/// Loads, once per cache lifetime, the name and help text of every server method whose name
		/// starts with group. or reports.; these are the rights a role can be given. The list is
		/// assigned before the server call. On an XML-RPC fault the error is shown and the empty
		/// list stays cached until it is reset to null.
		/// </summary>
		private SortedList<string, string>? AllRights
		{
			get
			{
				if (allRights == null)
				{
					try
					{
						allRights = new SortedList<string, string>();
						var methods = fetchServerXmlRpcMethodsAndHelp(AccountServerManager.Instance.ActiveServer);
						// Each element is an array whose item 0 is the method name and whose item
						// 1 is its help text.
						foreach (Array m in methods)
						{
							var name = (string)m.GetValue(0);
							if (name.StartsWith("group.") || name.StartsWith("reports."))
							{
								allRights.Add(name, (string)m.GetValue(1));
							}
						}
					}
					catch(XmlRpcFaultException ex)
					{
						DialogUtils.ShowErrorDialog(MainWindow, ex.FaultString);
					}
				}
				return allRights;
			}
		}

		/// <summary>
		/// Builds the views a role may grant from the loaded view plugins, keeping only the three
		/// plugin types named below. Assigning through the indexer means a plugin that appears
		/// twice overwrites its entry instead of throwing.
		/// </summary>
		private SortedList<string, string>? AllViews
		{
			get
			{
				if (allViews == null)
				{
					allViews = new SortedList<string, string>(3);
					// determine which views to allow
					ICollection plugins = m_context.getPlugins();
					foreach (IPlugin p in plugins)
					{
						if (p is ViewPlugin)
						{
							string s = p.ToString();
							bool allowView =
								s.Equals("com.garmevan.console.accountsview.AccountsView")
								|| s.Equals("com.garmevan.console.progressview.ProgressView")
								|| s.Equals("com.garmevan.console.reportsview.ReportsView");

							if (allowView)
							{
								allViews[s] = p.ShortDescription;
							}
						}
					}
				}
				return allViews;
			}
		}

		/// <summary>
		/// Method name prefixes used by XmlRpcToXml to tag each method with its group. Matching is
		/// by prefix without a separator, and the last matching entry in this order wins.
		/// </summary>
		private readonly RpcObjectType[] rpcObjectTypes = new[]
		{
			new RpcObjectType("system"),
			new RpcObjectType("service"),
			new RpcObjectType("group"),
			new RpcObjectType("backupclient"),
		};

		/// <summary>
		/// Shared by both user search toolbars created in CreateUsersFilter.
		/// </summary>
		private Tooltips tooltips = new Tooltips();

		//===============================================
		//
		// End a bunch of non-static member variables.
		//
		// Begin a bunch of member methods.
		// 
		//===============================================
		private void CreateIconSets() {
			// an array of the icons we want
			ImageStock[] custIcons = new [] {
				ImageStock.UserAccessWorld,
				ImageStock.UserAccessUser,
				ImageStock.UserAccessPendingTenant,
				ImageStock.UserAccessMigratedTenant,
				ImageStock.UserAccessAdd,
				ImageStock.UserAccessDelete,
				ImageStock.UserAccessWorldDel,
				ImageStock.UserAccessWorldAdd,
				ImageStock.UserAccessRole,
				ImageStock.UserAccessRoleAdd,
				ImageStock.UserAccessRoleDel,
				ImageStock.UserAccessRight,
				ImageStock.UserAccessView,
				ImageStock.UserAccessSwitchToTenant
			};

			// Reads each listed image file from the plugin's image directory and registers it
			// under the stock name that the actions and tree columns refer to. AddDefault makes
			// those names resolvable for the whole application. A missing file makes ReadAllBytes
			// throw out of CreateUIWidgets and therefore out of start.
			String dir = getImageDir();
			IconFactory iconFactory = new IconFactory();
			foreach (ImageStock stock in custIcons)
			{
				var file = System.IO.Path.Combine(dir, stock.Filename);

				Gdk.Pixbuf pixbuf = new Pixbuf(File.ReadAllBytes(file));
				IconSet iconSet = new IconSet(pixbuf);

				iconFactory.Add(stock.Name,iconSet);
			}
			
			iconFactory.AddDefault();
		}

		/// <summary>
		/// On a new connection, every cache and panel is dropped first. If the view had already
		/// been autoloaded and its tree is on screen, it refreshes straight away; otherwise the
		/// selection is cleared so that onViewed reloads on the next view. Closing the connection
		/// only drops the caches and panels.
		/// </summary>
		private void OnFrameworkEvent(object aSrc, FrameworkEventArgs anArgs) {
			if(anArgs.Id == FrameworkEventId.ServerConnectionEstablished) {
				/* reset gui stuff */
				ClearAndReset();
				if(this._autoloaded) {
					if(_leftTree != null && _leftTree.IsMapped)
						this.OnRefresh(this,null);
					else {
						_leftTree.Selection.UnselectAll();
						this._autoloaded = false;
					}
				}
				// clear server stuff
				if(!_xmlRpcIter.Equals(TreeIter.Zero))
					ClearServersInLeftTree();
			}
			else if(anArgs.Id == FrameworkEventId.ServerConnectionClosed) {
				/* reset gui stuff */
				ClearAndReset();
			}
		}

		/// <summary>
		/// Drops every cached store, list and panel so that getMainPanel, getSidePanel and
		/// getToolbar rebuild them for the next server. The fetched flags are cleared first so that
		/// a stale flag cannot hide an empty store. Each reference is set to null after Dispose,
		/// because the lazy getters test for null.
		/// </summary>
		private void ClearAndReset() {
			this._autoloaded = false;
			// tell class not to use cache
			this._groupsFetched = false;
			this._allUsersFetched = false;
			this._classicUsersFetched = false;
			this._tenantUsersFetched = false;
			this._rolesFetched = false;

			// clear role store
			if(_rolesStore != null)
			{
				_rolesStore.Clear();
				SilentlyDispose(_rolesStore);
				_rolesStore = null;
			}
            
			// clear users store
			if(_allUsersStore != null) {
				_allUsersStore.Clear();
				SilentlyDispose(_allUsersStore);
				_allUsersStore = null;
			}
			
			if(_classicUsersStore != null) {
				_classicUsersStore.Clear();
				SilentlyDispose(_classicUsersStore);
				_classicUsersStore = null;
			}
			
			if(_tenantUsersStore != null) {
				_tenantUsersStore.Clear();
				SilentlyDispose(_tenantUsersStore);
				_tenantUsersStore = null;
			}
			
			// clear groups store
			if(_groupsStore != null) {
				_groupsStore.Clear();
				SilentlyDispose(_groupsStore);
				_groupsStore = null;
			}

			// clear AllRights collection
			if(allRights != null)
			{
				allRights.Clear();
				allRights = null;
			}
			// clear AllViews collection
			if(allViews != null) {
				allViews.Clear();
				allViews = null;
			}
			
			// remove the main widget, reset it to null.
			if(m_mainPanel != null) {
				SilentlyHideAllAndDispose(m_mainPanel);
				m_mainPanel = null;
			}
			
			// remove the side widget, reset it to null.
			if(m_sidePanel != null) {
				SilentlyHideAllAndDispose(m_sidePanel);
				m_sidePanel = null;
			}
			
			// remove the toolbar widget, reset it to null.
			if(m_toolbar != null) {
				SilentlyHideAllAndDispose(m_toolbar);
				m_toolbar = null;
			}
		}
		
		/// <summary>
		/// Any exception from Dispose is swallowed so that ClearAndReset can carry on with the
		/// remaining objects.
		/// </summary>
		private static void SilentlyDispose(IDisposable disposable) {
			try {
				disposable.Dispose();
			} catch /* this just may happen. dispose is a joke. */ {}
		}
		
		/// <summary>
		/// Hides the widget and its children before disposing it; any exception is swallowed, just
		/// as in SilentlyDispose.
		/// </summary>
		private static void SilentlyHideAllAndDispose(Widget widget) {
			try {
				widget.HideAll();
				widget.Dispose();
			} catch /* this just may happen. dispose is a joke. */ {}
		}
		
		/// <summary>
		/// Handler for the top-level menu action, which only opens the submenu and does nothing on
		/// its own.
		/// </summary>
		private static void OnMainMenuDummy(object sender, EventArgs e) { }

		/// <summary>
		/// Deletes the selected group after confirmation. The row is removed only after the server
		/// call succeeds. The combined users store is then reloaded, because each user's group list
		/// changes.
		/// </summary>
		private void OnGroupDelete(object sender, EventArgs e)
		{
			// Delete group from server
			// begin code
			TreeIter iter;
			TreeModel model;
			if(_groupsTreeView.Selection.GetSelected(out model,out iter)) {
				string name = (string)_groupsStore.GetValue(iter,1);
				// Column 1 of the groups store holds the group name.
				ResponseType delete = DialogUtils.ConfirmDialog(MainWindow,"Delete group "+name+"?");
				if(delete == ResponseType.Yes) {
					try
					{
						removeGroupAccess(name);
						_groupsStore.Remove(ref iter);
						// update users tree because group membership has changed
						ShowUsers(UserTypes.AllUsers);
					} catch(XmlRpcFaultException ex) {
						DialogUtils.ShowErrorDialog(MainWindow,ex.FaultString);
					} catch(Exception ex) {
						DialogUtils.ShowErrorDialog(MainWindow,ex.Message);
					}
				}
			}
			// end code
		}

		/// <summary>
		/// Copies the selected role under a new name in three server calls. The first creates the
		/// role with the old description, the second grants the old rights, and the third sets the
		/// views, because creating a role takes only a name and a description. The new row is
		/// appended only after all three calls succeed.
		/// </summary>
		private void OnRoleCopy(object sender, EventArgs e)
		{
			// Get Name and Description for new role
			TreePath[] selectedRows = _rolesTreeView.Selection.GetSelectedRows();
			// Exactly one selected role is required; with zero or several selected, nothing
			// happens.
			if(selectedRows.Length == 1) {
				TreeIter oldIter;
				_rolesStore.GetIter(out oldIter,selectedRows[0]);
				string roleName;
				if(DialogUtils.InputDialog(MainWindow, "Copy Role","Enter a unique name for this role:",out roleName) == ResponseType.Ok) {
					// An empty name closes the dialog without any server call.
					if(!String.IsNullOrEmpty(roleName)) {
						try
						{
							string description = _rolesStore.GetValue(oldIter,2) as string;
							addAccessRole(roleName,description);
							string[] rights = _rolesStore.GetValue(oldIter,3) as string[];
							addAccessRightsToAccessRole(rights,roleName);
							string[] views = _rolesStore.GetValue(oldIter,4) as string[];
							XmlRpcStruct x = new XmlRpcStruct();
							x.Add("views",ViewsToCSV(_rolesStore.GetValue(oldIter,4) as IList<string>));
							// Views travel as one comma-separated string, so the array in column 4
							// is joined through ViewsToCSV. For example, two views A and B are
							// sent as "A,B".
							editAccessRole(roleName,x);
							// all works, so add new role to our store.
							_rolesStore.AppendValues(new object[] {		
				ImageStock.UserAccessRole.Name,roleName, description, rights, views, ((ServerInfo)AccountServerManager.Instance.ActiveServer).UserName});
						}	catch(XmlRpcFaultException ex) {
							DialogUtils.ShowErrorDialog(MainWindow,ex.FaultString);
						} catch(Exception ex) {
							DialogUtils.ShowErrorDialog(MainWindow,ex.Message);
						}
					}
				}
			}
		}

		/// <summary>
		/// Deletes the selected role after confirmation, removing its row only after the server
		/// call succeeds.
		/// </summary>
		private void OnRoleDelete(object sender, EventArgs e) {
			// begin code
			TreeIter iter;
			TreeModel model;
			if(_rolesTreeView.Selection.GetSelected(out model,out iter)) {
				string name = (string)_rolesStore.GetValue(iter,1);
				ResponseType delete = DialogUtils.ConfirmDialog(MainWindow,"Remove role "+name+"?");
				if(delete == ResponseType.Yes) {
					try
					{
						removeRoleAccess(name);
						_rolesStore.Remove(ref iter);
						
					}	catch(XmlRpcFaultException ex) {
						DialogUtils.ShowErrorDialog(MainWindow,ex.FaultString);
					} catch(Exception ex) {
						DialogUtils.ShowErrorDialog(MainWindow,ex.Message);
					}
				}
			}
			// end code
		}

		/// <summary>
		/// Each Apply creates one group and keeps the dialog open, cleared for the next one; any
		/// other response ends the loop. On an error the message is shown and the loop continues
		/// with the input still in place, so the user can correct it. The group is created before
		/// its members are added, because the membership call needs the group to exist.
		/// </summary>
		private void OnNewGroup(object sender, EventArgs e)
		{
			_createGroupDialog = new CreateGroupDialog("New Access Group",MainWindow);
				
			// connect button add group to dialog and server
			_createGroupDialog.OnBtnAddUsersClick += new EventHandler(OnNewGroupUsersAddClick);
			
			// Run blocks until the dialog returns a response, so each pass of the loop handles one
			// Apply.
			while(_createGroupDialog.Run() == (int)ResponseType.Apply) {
				((Gtk.Widget)_createGroupDialog.entGroupName).GrabFocus();
				string[] users;
				
				try
				{
					// Do the adding of the group via the API
					addAccessGroup(_createGroupDialog.entGroupName.Text,_createGroupDialog.entDescription.Text);
					users = _createGroupDialog.GetUsers();
					
					// A group with no users skips the membership call altogether.
					if(users.Length > 0) {
						addAccessUsersToAccessGroups(users,new string[] {_createGroupDialog.entGroupName.Text});

					}
				} catch(XmlRpcFaultException ex) {
					DialogUtils.ShowErrorDialog(MainWindow,ex.FaultString);
					continue;
				} catch(Exception ex) {
					DialogUtils.ShowErrorDialog(MainWindow,ex.Message);
					continue;
				}
				
				// all works, so add new group to our store.
				_groupsStore.AppendValues(new object [] {
					ImageStock.UserAccessWorld.Name,_createGroupDialog.entGroupName.Text, _createGroupDialog.entDescription.Text, users});
				// clear dialog
				_createGroupDialog.entGroupName.Text = string.Empty;
				_createGroupDialog.entDescription.Text = string.Empty;
				_createGroupDialog.ClearUsers();
			}
			_createGroupDialog.Destroy();
			// Users are reloaded once after the dialog closes rather than after each created
			// group.
			ShowUsers(ActiveServerSupportsTenants ? UserTypes.AllUsers : UserTypes.ClassicUsers); // update users tree because group membership has changed
		}

		/// <summary>
		/// Opens a picker listing users by icon and name, loading users first if the combined list
		/// has not been fetched. Each selected row's name in column 1 is then added to the open
		/// create-group dialog.
		/// </summary>
		private void OnNewGroupUsersAddClick(object sender, EventArgs e)
		{
			// start code
			CellRendererPixbuf crenIcon = new CellRendererPixbuf() { Xalign = 0 };
			CellRendererText crenName = new CellRendererText() { Xpad = 10 };
			
			TreeViewColumn Name = new TreeViewColumn() { Title = "Name" };
			Name.PackStart(crenIcon, false);
			Name.PackStart(crenName, true);
			Name.SetAttributes(crenIcon, "stock_id", 0);
			Name.SetAttributes(crenName, "text", 1); // user name column

			if (!_allUsersFetched)
				ShowUsers(ActiveServerSupportsTenants ? UserTypes.AllUsers : UserTypes.ClassicUsers);

			// With tenant support the picker shows the combined store; without it, the classic
			// store.
			SelectObjectDialog dl = new SelectObjectDialog("Select Users", _createGroupDialog, new[] { Name }, ActiveServerSupportsTenants ? _allUsersStore : _classicUsersStore);

			if (dl.Run() == (int)ResponseType.Ok) {
				TreeIter iter;
				
				dl.treeView.Model.GetIterFirst(out iter);
				do {
					if (dl.treeView.Selection.IterIsSelected(iter)) {
						_createGroupDialog.AddUser((string)dl.treeView.Model.GetValue(iter, 1));
					}	
				} while (dl.treeView.Model.IterNext(ref iter));
			}

			dl.Destroy();
			// end code
		}

		/// <summary>
		/// New roles start with the accounts and progress views preselected. ExecuteRoleDialog
		/// creates the role on the server, and then the row is appended with the current user and
		/// tenant as its managedBy value, so UpdateButtonSensitivities lets that user edit and
		/// delete it.
		/// </summary>
		private void OnNewRole(object sender, EventArgs e)
		{
			string[] defaultViews = new[] { "com.garmevan.console.accountsview.AccountsView", "com.garmevan.console.progressview.ProgressView" };

			// get dialog input
			var roleName = string.Empty;
			var description = string.Empty;
			
			var rights = new List<string>();
			var views = new List<string>(defaultViews);

			try
			{
				if (ExecuteRoleDialog("New Role", false, ref roleName, ref description, rights, views))
				{
					// all works, so add new group to our store.
					_rolesStore.AppendValues(new object[] {
						ImageStock.UserAccessRole.Name,roleName,description, rights.ToArray(), views.ToArray(), AccountServerManager.Instance.ActiveServer.UserNameWithTenant});
				}
			} catch(XmlRpcFaultException ex) {
				DialogUtils.ShowErrorDialog(MainWindow,ex.FaultString);
			} catch(Exception ex) {
				DialogUtils.ShowErrorDialog(MainWindow,ex.Message);
			}
		}

		// this is called when we want to refetch the current set in the tree
		// like from a refresh menu
		private void OnRefresh(object sender, EventArgs e)
		{
			DoRefresh();
		}

		/// <summary>
		/// Reloads only the pane for the selected level, so the other panes keep their cached data.
		/// Before that, a server that did not report tenant support is asked again for its
		/// capabilities, and if tenant support now appears the user is told to reconnect, since the
		/// panes were built without the tenant list. Any exception is shown as an error dialog.
		/// </summary>
		private void DoRefresh()
		{
			try
			{
				if (!ActiveServerSupportsTenants)
				{
					// We are on a server that doesn't support tenants, but suddenly it does.
					// We are probably running a pre-release/beta version of VA.
					// Update the server info to indicate that we now have tenants so that the next time we connect to this server we will have them enabled.
					var api = new AsSystemServiceApi(AccountServerManager.Instance.ActiveServer, null);
					var capabilities = api.GetCapabilities();
					// Update the capabilities because it is probably missing AuthTenantUsers,
					// The server hasn't loaded it's capabilities yet so we don't want to reload during AddServer because we will be using old data.
					((ServerInfo) AccountServerManager.Instance.ActiveServer).Capabilities.Clear();
					if (capabilities != null)
					{
						((ServerInfo) AccountServerManager.Instance.ActiveServer).Capabilities.AddRange(capabilities);
					}

					if (ActiveServerSupportsTenants)
					{
						DialogUtils.ShowDialog(MainWindow, "Platform Upgraded", MessageType.Warning, new[]{"OK"},
							"Your Platform has been upgraded. Please disconnect from this Platform and reconnect for the changes to take effect.",
							false);
					}
				}

				// Levels not named here, including Invalid and the RPC levels, reload nothing.
				switch (SelectedLevel)
				{
					case Level.ClassicUsers:
						ShowUsers(UserTypes.ClassicUsers);
						break;
					case Level.TenantUsers:
						ShowUsers(UserTypes.TenantUsers);
						break;
					case Level.Groups:
						ShowGroups();
						break;
					case Level.Roles:
						ShowRoles();
						allRights = null;  // force a re-read of the rights because they are dependent on the server selected.
						break;
				}
			}
			catch (Exception ex)
			{
				DialogUtils.ShowErrorDialog(MainWindow, ex.Message);
			}
		}

		/// <summary>
		/// Dispatches to the manager for the selected user level. A new RowActivatedArgs is passed
		/// because no row event exists here; the managers ignore it.
		/// </summary>
		private void OnNewUser(object sender, EventArgs e)
		{
			switch (SelectedLevel)
			{
				case Level.ClassicUsers:
					_classicUserControlsManager.OnNewUser(this, new RowActivatedArgs());
					break;
				case Level.TenantUsers:
					_tenantUserControlsManager.OnNewUser(this, new RowActivatedArgs());
					break;
			}
		}

		/// <summary>
		/// Same dispatch as OnNewUser. Other levels do nothing, because the delete actions for
		/// groups and roles have their own handlers.
		/// </summary>
		private void OnUserDelete(object sender, EventArgs e)
		{
			// remove user from server
			switch (SelectedLevel)
			{
				case Level.ClassicUsers:
					_classicUserControlsManager.OnUserDelete(this, new RowActivatedArgs());
					break;
				case Level.TenantUsers:
					_tenantUserControlsManager.OnUserDelete(this, new RowActivatedArgs());
					break;
			}
		}

		/// <summary>
		/// Works in two passes over the selected classic users. The first pass rejects the whole
		/// batch before any server call if any user lacks an email address. The second pass, after
		/// a tenant is chosen, sets each user's TenantId through the REST users API. The finally
		/// block marks tenant users as stale and refreshes even when a call fails part way, so
		/// users already switched leave the classic list.
		/// </summary>
		private void OnSwitchToTenantUser(object sender, EventArgs e)
		{
			if(!CanSeeSwitchToTenantUser())
				return;

			try
			{
				var selectedClassicUserRows = _classicUsersTreeView.Selection.GetSelectedRows();
				foreach (var selectedClassicUserRow in selectedClassicUserRows)
				{
					// The view sits on sort and filter models, so its path is converted to a store
					// row before reading. Column 9 holds the email address.
					GetStoreIter(_classicUsersTreeView.Model, out var storeIter, selectedClassicUserRow);
					var userEmail = (string)_classicUsersStore.GetValue(storeIter, 9); // email column
					if (String.IsNullOrWhiteSpace(userEmail))
					{
						var username = (string)_classicUsersStore.GetValue(storeIter, 1); // name column
						throw new Exception("An email address is required for user " + username + " to be switched to tenant user.");
					}
				}

				// With nothing selected, no tenant dialog is shown and no server call is made.
				if (selectedClassicUserRows.Length > 0)
				{
					var tenantDetail = ChooseTenant();
					if (tenantDetail == null)
						return;

					try
					{
						// By the time we get here we know we have at least 1 classic user still selected,
						// but the user might have clicked somewhere and deselected them.
						foreach (var selectedClassicUserRow in selectedClassicUserRows)
						{
							GetStoreIter(_classicUsersTreeView.Model, out var storeIter, selectedClassicUserRow);

							// Column 17 holds the server-side user id that the REST API expects.
							var id = (int)_classicUsersStore.GetValue(storeIter, 17); // id column
							var dto = new AsAccessUsersApi.DtoEditUser() { TenantId = tenantDetail.Id };

							// This API will return 200 OK if the tenant doesn't exist.
							var api = new AsAccessUsersApi(AccountServerManager.Instance.ActiveServer);
							api.EditUser(id, dto);
						}
					}
					finally
					{
						// Mark cached data as expired.
						_tenantUsersFetched = false;
						DoRefresh();
					}
				}
			}
			catch (Exception ex)
			{
				DialogUtils.ShowErrorDialog(MainWindow, ex.Message);
			}
		}

		/// <summary>
		/// Returns the chosen tenant, or null when the dialog is cancelled or no row is selected.
		/// Column 0 of the tenant store holds the tenant object itself, and columns 1 and 2 hold
		/// its name and URL. The finally block destroys the dialog on every path.
		/// </summary>
		private AsAccessTenantsApi.DtoTenantGet ChooseTenant()
		{
			var cellName = new CellRendererText { Xpad = 0, Ypad = 5 };
			var nameColumn = new TreeViewColumn { Title = "    Name" };
			nameColumn.PackStart(cellName, true);
			nameColumn.SetAttributes(cellName, "text", 1);

			var urlColumn = new TreeViewColumn { Title = "    Url" };
			urlColumn.PackStart(cellName, true);
			urlColumn.SetAttributes(cellName, "text", 2);

			var api = new AsAccessTenantsApi(AccountServerManager.Instance.ActiveServer);
			var tenantsEnumerable = api.GetTenants();

			var store = ListStoreFactory.CreateTenantStore(tenantsEnumerable);

			var options = new SelectObjectOptions
			{
				SelectionMode = SelectionMode.Single,
				HeaderImage = "switch_to_tenant.png",
				HeaderTitle = "Select a tenant",
				HeaderBody = "You are about to switch these users from Classic users to" + Environment.NewLine + "Tenant users. Select a Tenant from the list below to continue."
			};

			var dl = new SelectObjectDialog("Switch to Tenant User", MainWindow, new[] { nameColumn, urlColumn }, store, options);
			
			try
			{
				if (dl.Run() == (int)ResponseType.Ok)
				{
					var selectedRows = new List<AsAccessTenantsApi.DtoTenantGet>();

					dl.treeView.Model.GetIterFirst(out var iter);
					do
					{
						if (dl.treeView.Selection.IterIsSelected(iter))
						{
							AsAccessTenantsApi.DtoTenantGet detail = dl.treeView.Model.GetValue(iter, 0) as AsAccessTenantsApi.DtoTenantGet;
							selectedRows.Add(detail);
						}
					} while (dl.treeView.Model.IterNext(ref iter));

					// In single selection mode the count can only be 0 or 1, so this catches the
					// case where nothing is selected.
					if (selectedRows.Count != 1)
					{
						DialogUtils.ShowErrorDialog(MainWindow, "Please select a Tenant");
						return null;
					}
					return selectedRows.First();
				}
			}
			finally
			{
				dl.Destroy();
			}

			return null;
		}

		/// <summary>
		/// Opens the property dialog for the selected item at the current level. For roles, the
		/// rights cache is also dropped so the next dialog reloads rights for the current server.
		/// </summary>
		private void OnProperties(object sender, EventArgs e)
		{	
			try
			{
				switch (SelectedLevel)
				{
					case Level.ClassicUsers:
						_classicUserControlsManager.OnUserTreeRowActivated(this, new RowActivatedArgs());
						break;
					case Level.TenantUsers:
						_tenantUserControlsManager.OnUserTreeRowActivated(this, new RowActivatedArgs());
						break;
					case Level.Groups:
						OnGroupTreeRowActivated(this, new RowActivatedArgs());
						break;
					case Level.Roles:
						OnRoleTreeRowActivated(this, new RowActivatedArgs());
						allRights = null;  // force a re-read of the rights because they are dependent on the server selected.
						break;
				}
			}
			catch (Exception ex)
			{
				DialogUtils.ShowErrorDialog(MainWindow, ex.Message);
			}
		}

		// gets the store iter from the tree path of a tree model
		// tree path can be a filter/sort model, this will drill till we get a listStore
		private static bool GetStoreIter(TreeModel model, out TreeIter iter, TreePath tp)
		{
			while(!(model is ListStore))
			{
				var filter = model as TreeModelFilter;
				if (filter != null)
				{
					tp = filter.ConvertPathToChildPath(tp);
					model = filter.Model;
				}
				else
				{
					var sort = model as TreeModelSort;
					if (sort != null)
					{
						tp = sort.ConvertPathToChildPath(tp);
						model = sort.Model;
					}
					else
					{
						break;
					}
				}
			}
			return model.GetIter(out iter, tp);
		}

		/// <summary>
		/// Adapts the user dialog for tenant users. The user name is hidden. The password fields
		/// are hidden when IMS is enabled. The email can be edited only when there is no provider
		/// id. The tenant URL is shown but cannot be edited.
		/// </summary>
		private static void setTenantViews(UserGeneralPage generalPage, bool hasProviderId, string tenantUrl, bool isImsEnabled)
		{
			generalPage.lblUserName.Hide();
			generalPage.entUserName.Hide();

			if (isImsEnabled)
			{
				generalPage.lblPassword.Hide();
				generalPage.entPassword.Hide();
				generalPage.lblConfirmPassword.Hide();
				generalPage.entConfPassword.Hide();
				generalPage.lblChangePassword.Hide();
			}
			
			generalPage.entEmail.Sensitive = !hasProviderId;
			generalPage.lblTenant.Show();
			generalPage.entTenant.Show();

			generalPage.entTenant.Text = tenantUrl;
			generalPage.entTenant.Sensitive = false;
			generalPage.bottomSeparator.Hide();
		}

		/// <summary>
		/// Opens the selected group's dialog, prefilled from its row, and disables editing on a
		/// read-only connection. On OK, users missing from the new list are removed first. If any
		/// user was added, or the group had no list before, the whole new list is sent as
		/// additions. For example, old [a, b] and new [b, c] removes a and then adds [b, c]. The
		/// description is sent only when it changed.
		/// </summary>
		private void OnGroupTreeRowActivated(object sender, RowActivatedArgs e)
		{
			if (_groupsTreeView.Selection.GetSelected(out var model,out var iter)) {
				string? groupName = (string)model.GetValue(iter,1); // Name column
				_groupAccessPropertyDialog = new(groupName + " properties", MainWindow);
				_groupAccessPropertyDialog.generalPage.lblGroupName.Text = groupName;
				string? description = (string)model.GetValue(iter,2); // Description column
				_groupAccessPropertyDialog.generalPage.entDescription.Text = description;
				string[]? users = model.GetValue(iter,3) as string[]; // users in group column
				if(users != null) {
					foreach(string user in users)
						_groupAccessPropertyDialog.generalPage.AddUser(user);
				}
				_groupAccessPropertyDialog.generalPage.OnBtnAddUsersClick += new EventHandler(OnGroupAccessPropertyUsersAddClick);
				var readOnly = ((ServerInfo) AccountServerManager.Instance.ActiveServer).IsReadOnly;
				_groupAccessPropertyDialog.generalPage.Sensitive = !readOnly;

				_groupAccessPropertyDialog.Show();
				var ret = (ResponseType) _groupAccessPropertyDialog.Run();
				if (ret == ResponseType.Ok)
				{
					try
					{
						// Check for new users
						string[] newUsers = _groupAccessPropertyDialog.generalPage.GetUsers();
						bool changed = false;
						// compare and determine which records (if any) have been removed.
						if(users != null) {
							// Collects the users who were members before but are not in the
							// dialog's list any more.
							ArrayList removedUsers = new ArrayList(users.Length);
							foreach(string user in users) {
								int index = Array.IndexOf(newUsers,user);
								if(index == -1)
									removedUsers.Add(user);
							}
							// now remove records from server
							if(removedUsers.Count > 0) {
								// The group name is repeated once per removed user so that the two
								// arrays pair up by index. For example, removing a and b from
								// group G sends [a, b] and [G, G].
								removeUsersFromGroupsAccess((string[])removedUsers.ToArray(typeof(string)), Enumerable.Repeat(groupName, removedUsers.Count).ToArray());
								// update iter
								model.SetValue(iter,3,newUsers);
							}
						}
						else
							changed = true;
						// Additions are looked for only when an old list exists; a missing old
						// list already counts as changed.
						if(!changed) {
							foreach(string user in newUsers) {
								int index = Array.IndexOf(users,user);
								if(index == -1)
									changed = true;
							}
						}
					
						if(changed) {
							// An empty new list sends nothing, so clearing every member relies on
							// the removals above.
							if(newUsers.Length > 0) {
								addAccessUsersToAccessGroups(newUsers,new[] {groupName});
								// update iter
								model.SetValue(iter,3,newUsers);
							}
						}
					
						var editGroup = new XmlRpcStruct();

						// Compared with the description still stored in column 2, so an unchanged
						// description makes no edit call.
						if(String.Compare(_groupAccessPropertyDialog.generalPage.entDescription.Text,
							(string)model.GetValue(iter,2)) != 0)
							editGroup.Add("description",_groupAccessPropertyDialog.generalPage.entDescription.Text);


						if(editGroup.Count > 0)
						{
							editAccessGroup(groupName,editGroup);
							model.SetValue(iter,2,_groupAccessPropertyDialog.generalPage.entDescription.Text);
						}

					} catch(Exception ex) {
						DialogUtils.ShowErrorDialog(MainWindow,ex.Message);
					}

				}
				_groupAccessPropertyDialog.Destroy();
			}
		}

		/// <summary>
		/// Same picker as OnNewGroupUsersAddClick, but the picked names go into the open group
		/// property dialog.
		/// </summary>
		private void OnGroupAccessPropertyUsersAddClick(object sender, EventArgs e)
		{
			CellRendererPixbuf crenIcon = new CellRendererPixbuf() { Xalign = 0 };
			CellRendererText crenName = new CellRendererText() { Xpad = 10 };
			
			TreeViewColumn Name = new TreeViewColumn() { Title = "Name" };
			Name.PackStart(crenIcon, false);
			Name.PackStart(crenName, true);
			Name.SetAttributes(crenIcon, "stock_id", 0);
			Name.SetAttributes(crenName, "text", 1);
			
			if (!_allUsersFetched)
				ShowUsers(ActiveServerSupportsTenants ? UserTypes.AllUsers : UserTypes.ClassicUsers);
			SelectObjectDialog dl = new SelectObjectDialog("Select Users",MainWindow,new TreeViewColumn[] {Name},ActiveServerSupportsTenants ? _allUsersStore : _classicUsersStore);
			if (dl.Run() == (int)ResponseType.Ok) {
				TreeIter iter;
				
				dl.treeView.Model.GetIterFirst(out iter);
				do {
					if (dl.treeView.Selection.IterIsSelected(iter)) {
						_groupAccessPropertyDialog.generalPage.AddUser((string)dl.treeView.Model.GetValue(iter, 1));
					}	
				} while (dl.treeView.Model.IterNext(ref iter));
			}
			
			dl.Destroy();
		}

		/// <summary>
		/// Joins the views with commas and no spaces; a null list gives an empty string. For
		/// example, [A, B] gives "A,B".
		/// </summary>
		private static string ViewsToCSV(IEnumerable<string> views)
		{
			var csv = new System.Text.StringBuilder();
			if(views != null)
			{
				foreach(string view in views)
				{
					if(csv.Length > 0)
						csv.Append(",");
					csv.Append(view);
				}
			}
			return csv.ToString();
		}

		/// <summary>
		/// Shows the role dialog and pushes its changes to the server, returning false only when
		/// the dialog is closed without OK. For a new role, the name and description are taken from
		/// the dialog and the role is created first, because the rights and edit calls name it. The
		/// rights and views lists are updated in place, and description through ref, so the caller
		/// can write them back to its row. Server exceptions reach the caller after the finally
		/// block destroys the dialog.
		/// </summary>
		private bool ExecuteRoleDialog(string title, bool existingRole, ref string roleName, ref string description, List<string> rights, List<string> views)
		{
			using (var dialog = new RoleAccessPropertyDialog(title, existingRole, ((ServerInfo) AccountServerManager.Instance.ActiveServer).IsReadOnly, AllRights, rights, AllViews, views, MainWindow))
			{
				try
				{
					dialog.RoleName = roleName;
					dialog.Description = description;
					dialog.Show();
					if (dialog.Run() != (int) ResponseType.Ok)
					{
						return false;
					}

					if (!existingRole)
					{
						roleName = dialog.RoleName;
						description = dialog.Description;
						//  add the role
						addAccessRole(roleName, description);
					}

					// update access rights
					List<string> newRights = dialog.GetRights();
					// The rights every role always gets are added to the dialog's selection, so
					// they are granted even when unticked.
					foreach (string r in _alwaysGivenRights) // make sure this is included before adding
					{
						if (!newRights.Contains(r))
							newRights.Add(r);
					}

					var rightsToAdd = new List<string>();
					// With an old set, the code removes old rights that are gone and adds new ones
					// that were not there before. For example, old [a, b] and new [b, c] removes
					// [a] and adds [c]. With no old rights, everything selected is added.
					if (rights != null && rights.Count > 0)
					{
						var rightsToRemove = new List<string>(rights.Count);
						// Compute the rights to remove from the edited rights by finding the missing rights and deleting them
						foreach (string r in rights)
						{
							if (!newRights.Contains(r))
								rightsToRemove.Add(r);
						}

						// remove rights from server
						if (rightsToRemove.Count > 0)
							removeRightsFromAccessRole(rightsToRemove.ToArray(), roleName);

						// compute rights to add by finding the new rights that aren't in the original set
						foreach (string r in newRights)
						{
							if (!rights.Contains(r))
								rightsToAdd.Add(r);
						}
					}
					else
					{
						// no rights were present so assume they are all new rights
						rightsToAdd.AddRange(newRights);
					}

					// add new rights to server
					if (rightsToAdd.Count > 0)
						addAccessRightsToAccessRole(rightsToAdd.ToArray(), roleName);

					// Update our list with the added/removed items
					if (rights != null)
					{
						rights.Clear();
						rights.AddRange(newRights);
					}
					// Update description if needed
					var editRoleStruct = new XmlRpcStruct();
					// For a new role the description was just copied from the dialog, so only an
					// edit to an existing role can reach this branch.
					if(String.Compare(dialog.Description, description) != 0)
					{
						description = dialog.Description;
						editRoleStruct.Add("description",description);
					}

					List<string> newViews = dialog.GetViews();
					string viewsCsv = ViewsToCSV(newViews);
					// Views are always sent for a new role, because creating a role does not set
					// them. For an existing role they are sent only when the joined string
					// differs, so a reordering such as [A, B] to [B, A] also counts as a change.
					if (!existingRole || viewsCsv != ViewsToCSV(views))
					{
						editRoleStruct.Add("views",viewsCsv);
						views.Clear();
						views.AddRange(newViews);
					}

					if(editRoleStruct.Count > 0)
					{
						editAccessRole(roleName,editRoleStruct);
					}
				}
				finally
				{
					dialog.Destroy();
				}
			}

			return true;
		}

		/// <summary>
		/// Copies the selected role's arrays into lists for the dialog and writes back its results.
		/// A non-admin connection silently cannot open a role whose managedBy names someone else,
		/// including the default Installer value from ShowRoles.
		/// </summary>
		private void OnRoleTreeRowActivated(object sender, RowActivatedArgs e)
		{
			if (_rolesTreeView.Selection.GetSelected(out var model,out var iter)) {
				var roleName = model.GetValue(iter, 1) as string;

				var description = model.GetValue(iter,2) as string;

				// Empty arrays become fresh empty lists; non-empty columns are cast to string
				// arrays.
				var rights = ((Array)model.GetValue(iter,3)).Length == 0 ?
					new List<string>(0) :
					new List<string>((string[])model.GetValue(iter,3));

				var views = ((Array)model.GetValue(iter,4)).Length == 0 ?
					new List<string>(0) :
					new List<string>((string[])model.GetValue(iter,4));

				// if this a new non-admin account, do not allow editing of installer roles
				if(AccountServerManager.Instance.ActiveServer != null && !((ServerInfo) AccountServerManager.Instance.ActiveServer).IsAdmin) {
					// Column 5 holds managedBy, compared with the current user and tenant without
					// regard to case.
					string managedBy = (string)_rolesStore.GetValue(iter,5);
					if(!String.IsNullOrEmpty(managedBy) && !managedBy.Equals(AccountServerManager.Instance.ActiveServer.UserNameWithTenant,StringComparison.InvariantCultureIgnoreCase )) {
						return;
					}
				}

				// Only the description, rights and views are written back; the name stays the same
				// because existing roles keep their name.
				if (ExecuteRoleDialog(roleName + " Properties", true, ref roleName, ref description, rights, views))
				{
					model.SetValue(iter, 2, description);
					model.SetValue(iter, 3, rights.ToArray());
					model.SetValue(iter, 4, views.ToArray());
				}
			}
		}

        /// <summary>
        /// Registers five action groups under one UIManager and loads the toolbar and popup layout.
        /// The user, group and role groups share the Control+Insert and Control+Delete
        /// accelerators. UpdateButtonVisibilities keeps only the group for the selected level
        /// visible.
        /// </summary>
        private void CreateUIWidgets()
        {
            // create the icon sets for this plugin
            CreateIconSets();

            // create the main-menu item actions
            ActionEntry[] mainMenuActions = {
                new ActionEntry("UserAccessDummyAction", "", "_User Access", "", "", new EventHandler(OnMainMenuDummy)),
                new ActionEntry("Refresh", ImageStock.Refresh.Name, "Refresh", "F5", "Refresh", new EventHandler(OnRefresh)),
                new ActionEntry("Properties", ImageStock.Configure.Name, "Configure", "<alt>Return", "Configure", new EventHandler(OnProperties)),
            };

            // Classic user actions. SwitchToTenantUser exists only here, and
            // UpdateButtonSensitivities hides it unless CanSeeSwitchToTenantUser agrees.
            ActionEntry[] usersActions = {
                new ActionEntry("AddUser", ImageStock.UserAccessAdd.Name, "_New User...|New User", "<control>Insert", "New User", new EventHandler(OnNewUser)),
                new ActionEntry("DeleteUser", ImageStock.UserAccessDelete.Name, "_Delete User|Delete User", "<control>Delete", "Delete User", new EventHandler(OnUserDelete)),
                new ActionEntry("SwitchToTenantUser", ImageStock.UserAccessSwitchToTenant.Name, "_Switch to Tenant...|Switch to Tenant", "<control>s", "Switch to Tenant", new EventHandler(OnSwitchToTenantUser)), };

            // The tenant actions share their handlers with the classic ones, and those handlers
            // choose a manager by SelectedLevel.
            ActionEntry[] tenantUsersActions = {
                new ActionEntry("AddTenantUser", ImageStock.UserAccessAdd.Name, "_New User...|New User", "<control>Insert", "New User", new EventHandler(OnNewUser)),
                new ActionEntry("DeleteTenantUser", ImageStock.UserAccessDelete.Name, "_Delete User|Delete User", "<control>Delete", "Delete User", new EventHandler(OnUserDelete)),
            };

            // Group actions. Their Delete handler reads the selection of the groups view directly.
            ActionEntry[] groupsActions = {
                new ActionEntry("AddGroup", ImageStock.UserAccessWorldAdd.Name, "_New Access Group...|New Group", "<control>Insert", "New Access Group", new EventHandler(OnNewGroup)),
                new ActionEntry("DeleteGroup", ImageStock.UserAccessWorldDel.Name, "Delete Access Group|Delete Group", "<control>Delete", "_Delete Access Group", new EventHandler(OnGroupDelete)),
            };

            ActionEntry[] rolesActions = {
                new ActionEntry("AddRole", ImageStock.UserAccessRoleAdd.Name, "_New Role...", "<control>Insert", "New Role", new EventHandler(OnNewRole)),
                new ActionEntry("DeleteRole", ImageStock.UserAccessRoleDel.Name, "_Delete Role", "<control>Delete", "Delete Role", new EventHandler(OnRoleDelete)),
                new ActionEntry("CopyRole", Stock.Copy, "Copy Role", "", "Copy Role", new EventHandler(OnRoleCopy)),
            };



            // Create action groups
            _alwaysOnActions = new ActionGroup("alwaysOn");
            _alwaysOnActions.Add(mainMenuActions);

            _classicUserActions = new ActionGroup("userActions");
            _classicUserActions.Add(usersActions);


            _tenantUserActions = new ActionGroup("tenantUserActions");
            _tenantUserActions.Add(tenantUsersActions);

            _groupActions = new ActionGroup("groupActions");
            _groupActions.Add(groupsActions);

            _roleActions = new ActionGroup("roleActions");
            _roleActions.Add(rolesActions);

            // peace out UI manager
            _uim = new UIManager();
            // Every group goes into one UIManager, so the toolbar and popups can reference actions
            // from any of them.
            _uim.InsertActionGroup(_alwaysOnActions, 0);
            _uim.InsertActionGroup(_classicUserActions, 1);
            _uim.InsertActionGroup(_tenantUserActions, 2);
            _uim.InsertActionGroup(_groupActions, 3);
            _uim.InsertActionGroup(_roleActions, 4);
            // Each activated action passes through UimOnPreActivate for telemetry before its
            // handler runs.
            _uim.PreActivate += UimOnPreActivate;

            // load the actions and route the accelerators
            try
            {
                // A GLib error while loading the layout is printed to the console, so start still
                // finishes without toolbar or popups.
                com.garmevan.console.common.Utils.ValidateUIManager(_uim);
                _uim.AddUiFromString(uiXml);
            }
            catch (GException ex)
            {
                System.Console.WriteLine("Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Records a telemetry event for each action whose name does not contain "menu", ignoring
        /// case. A missing label or group is replaced by a fixed placeholder text.
        /// </summary>
        private void UimOnPreActivate(object o, PreActivateArgs args)
        {
            if (!args.Action.Name.ToLowerInvariant().Contains("menu"))
            {
                RecordAction(args.Action.Label ?? "EmptyAction", args.Action.Name, args.Action.ActionGroup?.Name ?? "No ActionGroup");
            }
        }

        /// <summary>
        /// Builds the level tree. The classic row is labelled Access Users on servers without
        /// tenants, and the tenant row is added only when tenants are supported. Each row carries
        /// its Level in column 2, which is what the selection handler switches on.
        /// </summary>
        private Container createSidePanel()
		{
			_leftTreeStore = new TreeStore(typeof(string),typeof(string),typeof(int),typeof(ServerInfo));

			_leftTree = new A5TreeView(_leftTreeStore);
			_leftTree.ButtonReleaseEvent += new ButtonReleaseEventHandler(OnLeftTreeButtonRelease);
			_leftTree.EnableSearch = false;

			CellRendererPixbuf crenIcon = new CellRendererPixbuf() { Xalign = (float)0 };
			CellRendererText crenName = new CellRendererText() { Xpad = 10 };
			
			TreeViewColumn Col = new TreeViewColumn();
			Col.PackStart(crenIcon, false);
			Col.PackStart(crenName, true);
			Col.SetAttributes(crenIcon, "stock_id", 0);
			Col.SetAttributes(crenName, "text", 1);

			_leftTree.AppendColumn(Col);

			// The iter is kept so that onViewed can select this row later.
			_classicUsersIter = _leftTreeStore.AppendValues(
				ImageStock.DirIcon.Name, ActiveServerSupportsTenants ? "Classic Users" : "Access Users" /* XmlRPC value*/, (int)Level.ClassicUsers);

			if (ActiveServerSupportsTenants)
			{
				_tenantUsersIter = _leftTreeStore.AppendValues (
					ImageStock.DirIcon.Name, "Tenant Users", (int)Level.TenantUsers);
			}

			_leftTreeStore.AppendValues(
				ImageStock.DirIcon.Name,"Access Groups",(int)Level.Groups);

			_leftTreeStore.AppendValues(
				ImageStock.DirIcon.Name,"Roles",(int)Level.Roles);

			_leftTree.HeadersVisible = false;
			_leftTree.Selection.Changed += new EventHandler(OnLeftTreeSelectionChanged);
			_leftTree.ButtonReleaseEvent += new ButtonReleaseEventHandler(OnLeftTreeButtonRelease);
			var sw = new ScrolledWindow() { ShadowType = ShadowType.In };
			sw.SetPolicy(PolicyType.Automatic,PolicyType.Automatic);
			sw.Add(_leftTree);
			
			sw.ShowAll();

			return sw;
		}

		/// <summary>
		/// On the first view after start or a reset, moves the cursor to the classic users row. The
		/// resulting selection change makes OnLeftTreeSelectionChanged load and show that pane.
		/// </summary>
		public override void onViewed() {
			base.onViewed();
			if(_autoloaded == false) {
				_autoloaded = true;
				TreePath path = _leftTreeStore.GetPath(_classicUsersIter);
				_leftTree.SetCursor(path,_leftTree.GetColumn(0),false);
				_leftTree.ExpandRow(path,false);
			}
		}

		/// <summary>
		/// Column order as filled by ShowUsers: 0 icon, 1 user name, 2 full name, 3 description, 4
		/// groups, 5 admin, 6 admin group, 7 brand names, 8 read only, 9 email, 10 storage admin,
		/// 11 role text, 12 tenant id, 13 provider id flag, 14 tenant URL, 15 last-online text, 16
		/// IMS flag, 17 id, 18 tenant name, 19 disabled, 20 locked, 21 last-online time. Handlers
		/// read these by index.
		/// </summary>
		private ListStore CreateUserStore()
		{
			// name , fullname, description, memberOf groups[], admin bool, adminGroup, brands, readonly boolean, email, viewStorage

			return new ListStore 
			(
				typeof(string), // icon
				typeof(string),
				typeof(string),
				typeof(string),
				typeof(string[]),
				typeof(bool),
				typeof(string),
				typeof(string),
				typeof(bool),
				typeof(string),
				typeof(bool),
				typeof(string),
				typeof(int),
				typeof(bool),
				typeof(string),
				typeof(string),
				typeof(bool),
				typeof(int),
				typeof(string),
				typeof(bool),
				typeof(bool),
				typeof(DateTime?)
			);
		}

		/// <summary>
		/// Stacks store, filter and sort model under the view, so any path taken from the view must
		/// pass through GetStoreIter before it is used on the store. The Disabled and Locked
		/// columns appear only when the server reports those capabilities.
		/// </summary>
		private void createClassicUsersGui()
		{
			_classicUsersStore = CreateUserStore(); 
			
			// The filter asks OnClassicUsersFilter for each row; CreateUsersFilter re-emits row
			// changes to make it re-evaluate.
			TreeModelFilter filter = new TreeModelFilter(_classicUsersStore, null) { VisibleFunc = OnClassicUsersFilter };
			
			_classicUserSort = new(filter);
			_classicUsersTreeView = new A5TreeView(_classicUserSort);
			_classicUsersTreeView.EnableSearch = false;
			_classicUsersTreeView.Reorderable = true;
			_classicUsersTreeView.Selection.Mode = SelectionMode.Multiple;

			_classicUsersTreeView.ButtonReleaseEvent += OnClassicUsersTreeButtonRelease;
			// The lambda looks up the manager when a row is activated, because the manager is
			// created only at the end of this method.
			_classicUsersTreeView.RowActivated += (s, e) => _classicUserControlsManager.OnUserTreeRowActivated(s, e);
			
			// Every column uses the same comparer, which reads the active column from this sort
			// model; the initial sort is by name, ascending.
			_classicUserSort.DefaultSortFunc = OnTreeDefaultCompare;
			for(int i = 0 ; i < _classicUsersStore.NColumns ; i++)
				_classicUserSort.SetSortFunc(i,OnTreeDefaultCompare);
			_classicUserSort.SetSortColumnId(1,SortType.Ascending);

			CellRendererPixbuf nameIcon = new CellRendererPixbuf();
			CellRendererText nameName = new CellRendererText();
			TreeViewColumn name = new() { Title = "Name", SortColumnId = 1 };
			name.PackStart(nameIcon, false);
			name.PackStart(nameName, true);
			name.SetAttributes(nameIcon, "stock_id", 0);
			name.SetAttributes(nameName, "text", 1);
			
			_classicUsersTreeView.AppendColumn(name);
			_classicUsersTreeView.AppendColumn("Full Name", new CellRendererText(), "text", 2).SortColumnId = 2;
			_classicUsersTreeView.AppendColumn("Email", new CellRendererText(), "text", 9).SortColumnId = 9;
			_classicUsersTreeView.AppendColumn("Description", new CellRendererText(), "text", 3).SortColumnId = 3;
			_classicUsersTreeView.AppendColumn("Admin", new CellRendererText(), "text", 5).SortColumnId = 5;

			// Column 19 is shown only when the server can disable users; column 20 is shown only
			// when it can lock them.
			if (((ServerInfo) AccountServerManager.Instance.ActiveServer).HasCapability(Capabilities.AccessUserDisable))
			{
				_classicUsersTreeView.AppendColumn("Disabled", new CellRendererText(), "text", 19).SortColumnId = 19;
			}
			if (((ServerInfo) AccountServerManager.Instance.ActiveServer).HasCapability(Capabilities.AccessUserLocked))
			{
				_classicUsersTreeView.AppendColumn("Locked", new CellRendererText(), "text", 20).SortColumnId = 20;
			}
			_classicUsersTreeView.AppendColumn("Collection Group", new CellRendererText(), "text", 6).SortColumnId = 6;
			_classicUsersTreeView.AppendColumn("Brands", new CellRendererText(), "text", 7).SortColumnId = 7;
			_classicUsersTreeView.AppendColumn("Read Only", new CellRendererText(), "text", 8).SortColumnId = 8;
			_classicUsersTreeView.AppendColumn("Last Online", new CellRendererText(), "text", 15).SortColumnId = 15;

			_classicUserControlsManager = new UserControlsManager(this, false);
		}

		/// <summary>
		/// Builds the tenant pane the same way as the classic one, but with tenant name and role
		/// columns and no name or admin columns. The first column shows only the icon, so sorting
		/// on column 0 groups users by icon, which GetUserIcon picks from the tenant and provider
		/// state.
		/// </summary>
		private void createTenantUsersGui()
		{
			_tenantUsersStore = CreateUserStore();
			
			TreeModelFilter filter = new TreeModelFilter(_tenantUsersStore, null) { VisibleFunc = OnTenantUsersFilter };
			
			_tenantUserSort = new(filter);
			_tenantUsersTreeView = new A5TreeView(_tenantUserSort);
			_tenantUsersTreeView.EnableSearch = false;
			_tenantUsersTreeView.Reorderable = true;
			_tenantUsersTreeView.Selection.Mode = SelectionMode.Multiple;

			_tenantUsersTreeView.ButtonReleaseEvent += OnTenantUsersTreeButtonRelease;
			_tenantUsersTreeView.RowActivated += (s, e) => _tenantUserControlsManager.OnUserTreeRowActivated(s, e);
			
			_tenantUserSort.DefaultSortFunc = OnTreeDefaultCompare;
			for(int i = 0 ; i < _tenantUsersStore.NColumns ; i++)
				_tenantUserSort.SetSortFunc(i,OnTreeDefaultCompare);
			this._tenantUserSort.SetSortColumnId(1,SortType.Ascending); // Sort by name initially

			CellRendererPixbuf icon1 = new CellRendererPixbuf();
			CellRendererText name1 = new CellRendererText();
			// No text attribute is bound for the second renderer, so this column shows only the
			// icon.
			TreeViewColumn activatedCol = new() {Title = "Activated", SortColumnId = 0}; // col 0: user icon
			activatedCol.PackStart(icon1, false);
			activatedCol.PackStart(name1, true);
			activatedCol.SetAttributes(icon1, "stock_id", 0);
			_tenantUsersTreeView.AppendColumn(activatedCol);

			_tenantUsersTreeView.AppendColumn("Full Name", new CellRendererText(), "text", 2).SortColumnId = 2;
			_tenantUsersTreeView.AppendColumn("Email", new CellRendererText(), "text", 9).SortColumnId = 9;
			
			if (((ServerInfo) AccountServerManager.Instance.ActiveServer).HasCapability(Capabilities.AccessUserDisable))
			{
				_tenantUsersTreeView.AppendColumn("Disabled", new CellRendererText(), "text", 19).SortColumnId = 19;
			}

			_tenantUsersTreeView.AppendColumn("Tenant Name", new CellRendererText(), "text", 18).SortColumnId = 18;
			_tenantUsersTreeView.AppendColumn("User Role", new CellRendererText(), "text", 11).SortColumnId = 11;
			_tenantUsersTreeView.AppendColumn("Collection Group", new CellRendererText(), "text", 6).SortColumnId = 6;
			_tenantUsersTreeView.AppendColumn("Brands", new CellRendererText(), "text", 7).SortColumnId = 7;
			_tenantUsersTreeView.AppendColumn("Last Online", new CellRendererText(), "text", 15).SortColumnId = 15;

			_tenantUserControlsManager = new UserControlsManager(this, true);
		}
		
		
		/// <summary>
		/// The sort model hands this comparer rows of its child filter. The filter's child store
		/// identifies which sort model holds the active column, and any other model is treated as a
		/// ListStore.
		/// </summary>
		private int OnTreeDefaultCompare(TreeModel model, TreeIter a, TreeIter b)
		{
			// No nice cast with .ChildModel in <= GTK2
			int sortColumn;
			SortType sortType;
			// A filter whose child is not the classic store is taken to belong to the tenant pane.
			if (model is TreeModelFilter filter)
			{
				if (filter.ChildModel == _classicUsersStore)
				{
					_classicUserSort.GetSortColumnId(out sortColumn, out sortType);
				}
				else
				{
					_tenantUserSort.GetSortColumnId(out sortColumn, out sortType);
				}
			}
			else
			{
				((ListStore)model).GetSortColumnId(out sortColumn, out sortType);
			}
			
			// With no sort column set, the name column is used.
			if(sortColumn < 0)
				sortColumn = 1; // name column
			// Column 15 holds display text, so the real time in column 21 is compared instead.
			if(sortColumn == 15) // last online column
				return this.OnTreeLastOnlineDateCompare(model,a,b);
			try {
				var ret1 = model.GetValue(a,sortColumn);
				// The sign flips with the direction because the sort model reverses results for a
				// descending sort, so null values end up last either way.
				if (ret1 == null)
				{
					// we want nulls at the end
					return sortType == SortType.Ascending ? 1 : -1;
				}
				var ret2 = model.GetValue(b,sortColumn);
				if (ret2 == null)
				{
					// we want nulls at the end
					return sortType == SortType.Ascending ? -1 : 1;
				}

				// All other values compare by their string form through NaturalStringComparer;
				// exceptions are logged and count as equal.
				return NaturalStringComparer.Compare(ret1.ToString(), ret2.ToString());
			} catch(Exception ex) {
				System.Console.WriteLine("Error: " + sortColumn.ToString() + ex.Message);
			}
			// default its the same
			return 0;
		}

		/// <summary>
		/// A missing time becomes DateTime.MinValue, so users who never logged in sort first in
		/// ascending order.
		/// </summary>
		private int OnTreeLastOnlineDateCompare(TreeModel m, TreeIter i, TreeIter i2) {
			object o1 = m.GetValue(i,21);
			object o2 = m.GetValue(i2,21);
			DateTime d1 = o1 == null ? default(DateTime) : (DateTime)o1;
			DateTime d2 = o2 == null ? default(DateTime) : (DateTime)o2;

			return DateTime.Compare(d1,d2);
		}
		
		/// <summary>
		/// A row is visible only when every predicate accepts it; with an empty list, every row
		/// shows.
		/// </summary>
		private bool OnClassicUsersFilter(TreeModel model, TreeIter iter)
		{
			return classicUserFilters.All(a => a(model, iter));
		}
		
		private bool OnTenantUsersFilter(TreeModel model, TreeIter iter)
		{
			return tenantUserFilters.All(a => a(model, iter));
		}

		/// <summary>
		/// The groups view sorts its ListStore directly, without a filter, using TreeModelHelpers
		/// for every column; the initial sort is by name.
		/// </summary>
		private void createGroupsGui()
		{
			_groupsStore = new ListStore 
				(
				typeof(string),
				typeof(string),
				typeof(string),
				typeof(string[])
			);
		
			_groupsTreeView = new A5TreeView(_groupsStore);
			_groupsTreeView.EnableSearch = false;
			
			// openers
			_groupsTreeView.ButtonReleaseEvent += new ButtonReleaseEventHandler(OnGroupsTreeButtonRelease);
			_groupsTreeView.RowActivated += new RowActivatedHandler(OnGroupTreeRowActivated);

			// Set up sorting
			_groupsStore.DefaultSortFunc = TreeModelHelpers.OnDefaultCompare;
			// The row-activation and right-click handlers above open the group dialog and the
			// GroupPopup menu.
			this._groupsStore.SetSortColumnId(1,SortType.Ascending); // Sort by name initially
			for(int i = 0 ; i < _groupsStore.NColumns ; i++)
				_groupsStore.SetSortFunc(i,new TreeIterCompareFunc(TreeModelHelpers.OnDefaultCompare));
			CellRendererPixbuf cren = new CellRendererPixbuf();
			CellRendererText text = new CellRendererText();
			TreeViewColumn Col = new() { Title = "Name", SortColumnId = 1 };
			Col.PackStart(cren, false);
			Col.PackStart(text, true);
			Col.SetAttributes(cren, "stock_id", 0);
			Col.SetAttributes(text, "text", 1);
			_groupsTreeView.AppendColumn(Col);
			_groupsTreeView.AppendColumn("Description", new CellRendererText(), "text", 2).SortColumnId = 2;

		}

		/// <summary>
		/// The roles view is built like the groups view, with column 5 holding managedBy for the
		/// permission checks in UpdateButtonSensitivities and OnRoleTreeRowActivated.
		/// </summary>
		private void createRolesGui()
		{
			// icon,name,description,rights(array),views(array),managedBy
			_rolesStore = new ListStore 
				(
				typeof(string),
				typeof(string),
				typeof(string),
				typeof(string[]),
				typeof(string[]),
				typeof(string)
			);
			_rolesTreeView = new A5TreeView(_rolesStore);
			
			// openers
			_rolesTreeView.ButtonReleaseEvent += new ButtonReleaseEventHandler(OnRoleTreeButtonRelease);
			_rolesTreeView.RowActivated += new RowActivatedHandler(OnRoleTreeRowActivated);
			_rolesTreeView.EnableSearch = false;

			// Set up sorting
			_rolesStore.DefaultSortFunc = TreeModelHelpers.OnDefaultCompare;
			this._rolesStore.SetSortColumnId(1,SortType.Ascending); // Sort by name initially
			for(int i = 0 ; i < _rolesStore.NColumns ; i++)
				_rolesStore.SetSortFunc(i,new TreeIterCompareFunc(TreeModelHelpers.OnDefaultCompare));

			CellRendererPixbuf cren = new CellRendererPixbuf();
			CellRendererText text = new CellRendererText();
			TreeViewColumn Col = new() { Title = "Name", SortColumnId = 1 };
			Col.PackStart(cren, false);
			Col.PackStart(text, true);
			Col.SetAttributes(cren, "stock_id", 0);
			Col.SetAttributes(text, "text", 1);
			_rolesTreeView.AppendColumn(Col);
			_rolesTreeView.AppendColumn("Description", new CellRendererText(), "text", 2).SortColumnId = 2;
		}

		/// <summary>
		/// The method list has no search and a sortable column for each of name, signature and
		/// help.
		/// </summary>
		private void createXmlRpcGui()
		{
			// name,signature,help
			_xmlrpcStore = new TreeStore 
				(
				typeof(string),
				typeof(string),
				typeof(string)
			);
			
			_xmlrpcTreeView = new A5TreeView(_xmlrpcStore);
			_xmlrpcTreeView.EnableSearch = false;
			_xmlrpcTreeView.AppendColumn("Name", new CellRendererText(), "text", 0).SortColumnId = 0;
			_xmlrpcTreeView.AppendColumn("Signature", new CellRendererText(), "text", 1).SortColumnId = 1;
			_xmlrpcTreeView.AppendColumn("Help", new CellRendererText(), "text", 2).SortColumnId = 2;
		}

		/// <summary>
		/// Builds every pane hidden inside one container and returns it. The tenant pane is always
		/// built, so its fields are set, but it is packed only when tenants are supported. Each
		/// search filter is created after its store exists, because CreateUsersFilter captures the
		/// store when called.
		/// </summary>
		private Container createMainPanel()
		{
			_mainContainer = new HBox();

			// this is a combined users store - the filter will never see it
			_allUsersStore = new ListStore
			(
				// name , fullname, description, memberOf groups[], admin bool, adminGroup, brands, readonly boolean, email, viewStorage
				typeof(string),
				typeof(string),
				typeof(string),
				typeof(string),
				typeof(string[]),
				typeof(bool),
				typeof(string),
				typeof(string),
				typeof(bool),
				typeof(string),
				typeof(bool),
				typeof(string),
				typeof(int),
				typeof(bool),
				typeof(string),
				typeof(string),
				typeof(bool),
				typeof(int),
				typeof(string),
				typeof(bool),
				typeof(bool),
				typeof(DateTime?)
		);

			// Must run before the CreateUsersFilter call below, which reads the classic store
			// field.
			createClassicUsersGui();
			
			var sw = new ScrolledWindow() { ShadowType = ShadowType.In };
			sw.SetPolicy(PolicyType.Automatic, PolicyType.Automatic);
			sw.Add(_classicUsersTreeView);

			var hbox = new VBox(false, 1);
			
			var bar = new Toolbar();
			var toolitem = new ToolItem();
			searchClassicUsersFilter = this.CreateUsersFilter(toolitem, UserTypes.ClassicUsers);
			bar.Add(toolitem);
			
			_classicUsersTreeBox = hbox;
			hbox.PackStart(bar, false, false, 1);
			hbox.PackStart(sw, true, true, 1);
			
			// The search filter's column test is the only predicate, replacing any list from an
			// earlier build.
			classicUserFilters = new List<Func<TreeModel, TreeIter, bool>>{searchClassicUsersFilter.FilterColumns};
			
			// ShowAll marks the children visible, and then the box itself is hidden until its
			// level is selected.
			hbox.ShowAll();
			hbox.Hide();

			_mainContainer.PackStart(hbox, true, true, 1);
			
			createTenantUsersGui();
			
			sw = new ScrolledWindow() { ShadowType = ShadowType.In };
			sw.SetPolicy(PolicyType.Automatic, PolicyType.Automatic);
			sw.Add(_tenantUsersTreeView);

			hbox = new VBox(false, 1);
			
			bar = new Toolbar();
			toolitem = new ToolItem();
			searchTenantUsersFilter = this.CreateUsersFilter(toolitem, UserTypes.TenantUsers);
			bar.Add(toolitem);
			
			_tenantUsersTreeBox = hbox;
			hbox.PackStart(bar, false, false, 1);
			hbox.PackStart(sw, true, true, 1);
			
			tenantUserFilters = new List<Func<TreeModel, TreeIter, bool>>{searchTenantUsersFilter.FilterColumns};
			
			hbox.ShowAll();
			hbox.Hide();

			// On servers without tenants the tenant box exists but is never added to the
			// container.
			if (ActiveServerSupportsTenants)
			{
				_mainContainer.PackStart(hbox, true, true, 1);
			}

			createGroupsGui();

			// groups
			_groupsTreeSW = new ScrolledWindow() { ShadowType = ShadowType.In };
			_groupsTreeSW.SetPolicy(PolicyType.Automatic,PolicyType.Automatic);
			_groupsTreeSW.Add(_groupsTreeView);

			_groupsTreeSW.ShowAll();
			_groupsTreeSW.Hide();
			_mainContainer.PackStart(_groupsTreeSW);

			createRolesGui();

			// roles
			_rolesTreeSW = new ScrolledWindow() { ShadowType = ShadowType.In };
			_rolesTreeSW.SetPolicy(PolicyType.Automatic,PolicyType.Automatic);
			_rolesTreeSW.Add(_rolesTreeView);
			
			_rolesTreeSW.ShowAll();
			_rolesTreeSW.Hide();
			
			_mainContainer.PackStart(_rolesTreeSW);

			createXmlRpcGui();

			// xmlrpc tree we only show when we expand a server (note: not yet)
			_xmlrpcTreeSW = new ScrolledWindow() { ShadowType = ShadowType.In };
			_xmlrpcTreeSW.SetPolicy(PolicyType.Automatic,PolicyType.Automatic);
			_xmlrpcTreeSW.Add(_xmlrpcTreeView);
			_xmlrpcTreeSW.ShowAll();
			_xmlrpcTreeSW.Hide();

			_mainContainer.PackStart(_xmlrpcTreeSW);
			this._mainContainer.Show();

			return this._mainContainer;
		}

		/// <summary>
		/// Picks the store for the user kind, throwing for any other value, and builds a search UI
		/// inside the given tool item. When the search changes, every row of that store re-emits
		/// row-changed, so the filter model above it re-runs its visibility test. The search covers
		/// columns 1, 2, 3 and 9.
		/// </summary>
		private Filter CreateUsersFilter(ToolItem toolitem, UserTypes userType)
		{
			ListStore currentStore;
			switch (userType)
			{
				case UserTypes.ClassicUsers:
					currentStore = _classicUsersStore;
					break;
				case UserTypes.TenantUsers:
					currentStore = _tenantUsersStore;
					break;
				case UserTypes.AllUsers:
					currentStore = _allUsersStore;
					break;
				default:
					throw new ArgumentOutOfRangeException(nameof(userType));
			}

			return FilteringUI.CreateFilteringUI("users",
				(filter) =>
				{
					toolitem.Add(filter);
				},
				this.tooltips,
				() =>
				{
					// Returning false from the callback continues the walk, so every row is
					// touched.
					currentStore.Foreach(((m, p, i) =>
					{
						// no filter changed, refresh the cell from the store
						currentStore.EmitRowChanged(p, i);
						return false;
					}));
				},
				1, 2, 3, 9 // name, full name, description, email
			);
		}

		/// <summary>
		/// Subscribes to connection events before building the actions. CreateUIWidgets must run
		/// here, because the toolbar and action getters read the UIManager it creates.
		/// </summary>
		public override void start(PluginContext aContext)
		{
			base.start(aContext);
			
			// OnFrameworkEvent resets the view when a server connection is established or closed.
			aContext.FrameworkListener += new FrameworkEventHandler(OnFrameworkEvent);
			CreateUIWidgets();
			this.HelpUrl = "Access Management.html";
		}

		/// <summary>
		/// Built on first request; ClearAndReset sets it back to null so the next call builds it
		/// for the new server.
		/// </summary>
		public override Container getMainPanel()
		{
			if(m_mainPanel == null)
			{
				m_mainPanel = createMainPanel();
			}
			return m_mainPanel;
		}

		/// <summary>
		/// Nothing is released here; caches are dropped by ClearAndReset on connection events.
		/// </summary>
		public override void stop()
		{
		}

		public override string getMenuXml()
		{
			return uiMainMenuXml;
		}

		/// <summary>
		/// Requires start to have run, since _uim is created there.
		/// </summary>
		public override ActionGroup[] getActionGroups()
		{
			return _uim.ActionGroups;
		}

		public override AccelGroup? getAccelGroup()
		{
			return _uim.AccelGroup;
		}

		/// <summary>
		/// Description copied from ViewPlugin. See ViewPlugin.cs for more information.
		/// </summary>
		public override void update()
		{
			// Skips work while the view is hidden or before its panel exists; any exception from
			// updating button states is discarded.
			if(Showing == false || m_mainPanel == null)
				return;

			try
			{
				this.UpdateButtonSensitivities();
			}
			catch(Exception)
			{
			}
		}

		public override Container getSidePanel()
		{
			if(m_sidePanel == null)
			{
				m_sidePanel = createSidePanel();
			}
			return m_sidePanel;
		}

		/// <summary>
		/// Fetched once from the UIManager layout and cached until ClearAndReset clears it.
		/// </summary>
		public override Toolbar? getToolbar() {
			if(m_toolbar == null) {
				m_toolbar = (Toolbar?)_uim.GetWidget("/Toolbar");
			}
			return m_toolbar;
		}

		/// <summary>
		/// Makes only the selected level's action group visible; with no valid level, all four are
		/// hidden.
		/// </summary>
		private void UpdateButtonVisibilities()
		{
			var level = this.SelectedLevel;
			_classicUserActions.Visible = (level == Level.ClassicUsers);
			_tenantUserActions.Visible = (level == Level.TenantUsers);
			_groupActions.Visible = (level == Level.Groups);
			_roleActions.Visible = (level == Level.Roles);

            com.garmevan.console.common.Utils.ProccesPendingsEvents();
			// Force Gtk to reprocess visibility of toolbar icons/items in toolbar
			if (m_toolbar != null)
			{
				this.m_toolbar.Visible = false;
				this.m_toolbar.Visible = true;
			}
		}
		
		/// <summary>
		/// Requires both tenant support and the switch capability. A tenant connection may always
		/// switch; on the platform, only an account named exactly "admin" may switch, compared with
		/// case.
		/// </summary>
		private bool CanSeeSwitchToTenantUser()
		{
			// If we don't even support Tenant Users then we should never get here so just return false.
			if (!ActiveServerSupportsTenants || !ActiveServerSupportsClassicToTenantSwitch)
				return false;

			var activeServer = AccountServerManager.Instance.ActiveServer;
			if (activeServer.IsTenant)
				return true;
			// On the platform only the admin user may switch
			var userName = ((ServerInfo)AccountServerManager.Instance.ActiveServer).UserName;
			if (userName == "admin")
				return true;

			return false;
		}

		// only run this if visility check passes
		private void UpdateButtonSensitivities()
		{
			// A read-only connection makes every level's action group insensitive. Properties
			// needs exactly one selected row, while Delete, Switch and Copy need at least one.
			// Properties and the Delete actions are visible only while one of the four lists has
			// keyboard focus.
			AccountServerInfo activeServer = AccountServerManager.Instance.ActiveServer;
			var isRemote = activeServer != null && ((ServerInfo) activeServer).IsReadOnly;
			var selectionCount = 0;
			var level = this.SelectedLevel;
			switch(level) {
				case Level.ClassicUsers:
					selectionCount = _classicUsersTreeView.Selection.CountSelectedRows();
					break;
				case Level.TenantUsers:
					selectionCount = _tenantUsersTreeView.Selection.CountSelectedRows();
					break;
				case Level.Groups:
					selectionCount = _groupsTreeView.Selection.CountSelectedRows();
					break;
				case Level.Roles:
					selectionCount = _rolesTreeView.Selection.CountSelectedRows();
					break;
			}


			// True when any of the four lists has keyboard focus; the null checks cover panes that
			// have not been built yet.
			bool hasFocus = (_groupsTreeView?.IsFocus == true)
							|| (_rolesTreeView?.IsFocus == true)
							|| (_classicUsersTreeView?.IsFocus == true)
							|| (_tenantUsersTreeView?.IsFocus == true);
			
			// This Properties setting is replaced below when the roles level is active.
			_alwaysOnActions.GetAction("Properties").Sensitive = selectionCount == 1;
			_alwaysOnActions.GetAction("Properties").Visible = hasFocus;

			// Per-action settings are updated only for the sensitive group; the others keep their
			// last values.
			_classicUserActions.Sensitive = !isRemote && level == Level.ClassicUsers;
			if(_classicUserActions.Sensitive)
			{
				_classicUserActions.GetAction("DeleteUser").Visible = hasFocus;
				_classicUserActions.GetAction("DeleteUser").Sensitive = (level == Level.ClassicUsers) && (selectionCount > 0);
				_classicUserActions.GetAction("SwitchToTenantUser").Visible = hasFocus && CanSeeSwitchToTenantUser();
				_classicUserActions.GetAction("SwitchToTenantUser").Sensitive = (level == Level.ClassicUsers) && (selectionCount > 0);
			}
			_tenantUserActions.Sensitive = !isRemote && (level == Level.TenantUsers);
			if(_tenantUserActions.Sensitive)
			{
				_tenantUserActions.GetAction("DeleteTenantUser").Visible = hasFocus;
				_tenantUserActions.GetAction("DeleteTenantUser").Sensitive = (level == Level.TenantUsers) && (selectionCount > 0);
				// Adding users is not offered for the tenant list, so its New action stays hidden.
				_tenantUserActions.GetAction("AddTenantUser").Visible = false;
			}
			_groupActions.Sensitive = !isRemote && level == Level.Groups;
			if(_groupActions.Sensitive)
			{
				_groupActions.GetAction("DeleteGroup").Visible = hasFocus;
				_groupActions.GetAction("DeleteGroup").Sensitive = (level == Level.Groups) && (selectionCount > 0);
			}
			_roleActions.Sensitive = !isRemote && level == Level.Roles;
			if(_roleActions.Sensitive)
			{
				// For a non-admin connection, a role managed by another user blocks Delete and
				// Properties. For example, a role whose managedBy is Installer, opened by user
				// bob, has both disabled, while Copy stays enabled.
				bool enabled = (level == Level.Roles) && (selectionCount > 0);
				if (selectionCount > 0)
				{
					var activeServerTmp = AccountServerManager.Instance.ActiveServer;
					if(activeServerTmp != null && !((ServerInfo) activeServerTmp).IsAdmin)
					{
						if (_rolesTreeView.Selection.GetSelected(out var model, out var iter))
						{
							string managedBy = (string) _rolesStore.GetValue(iter, 5); // managed by column
							// If the role is managed by an installer and the 
							// user is not an admin disable the deletion of role
							if(!String.IsNullOrEmpty(managedBy) && !managedBy.Equals(activeServerTmp.UserNameWithTenant,StringComparison.InvariantCultureIgnoreCase))
							{
								enabled = false;
							}
						}
					}
				}
				// Overrides the earlier Properties setting so that roles the user may not edit
				// cannot be opened.
				_alwaysOnActions.GetAction("Properties").Sensitive = (selectionCount == 1) && enabled;
				_roleActions.GetAction("DeleteRole").Visible = hasFocus;
				_roleActions.GetAction("DeleteRole").Sensitive = enabled;
				_roleActions.GetAction("CopyRole").Visible = hasFocus;
				_roleActions.GetAction("CopyRole").Sensitive = (level == Level.Roles) && (selectionCount > 0);
			}
		}

		/// <summary>
		/// Records a page view for the chosen level and then shows only its pane, fetching data on
		/// first view. The top menu label is renamed to match the level. Button visibility is
		/// updated afterwards even when nothing is selected, and any exception is shown as an
		/// error.
		/// </summary>
		private void OnLeftTreeSelectionChanged(object sender, EventArgs e) {
			try {
				var selection = (TreeSelection) sender;
				if (selection.GetSelected(out var model, out var iter))
				{
					Level level = (Level) model.GetValue(iter, 2);
					// The telemetry name combines a fixed prefix with the enum name, such as Tab:
					// Roles.
					var pageViewTelemetry = new PageViewTelemetry("Tab: "+ level.ToString());
					pageViewTelemetry.Properties["view"] = "UserAccess";
					
					Client.TrackPageView(pageViewTelemetry);
					// view users
					switch(level) {
						case Level.Root: 
							this._classicUsersTreeBox.Hide();
							this._tenantUsersTreeBox.Hide();
							this._xmlrpcTreeSW.Hide();
							this._groupsTreeSW.Hide();
							this._rolesTreeSW.Hide();
							break;
						// Without tenant support, getAccessUsers routes a classic request through
						// the all-users path, so the all-users flag is the one that records the
						// fetch.
						case Level.ClassicUsers:
							// Only fetch if not already fetched
							if (ActiveServerSupportsTenants)
							{
								if (!_classicUsersFetched)
									ShowUsers(UserTypes.ClassicUsers);
							}
							else
							{
								if (!_allUsersFetched)
									ShowUsers(UserTypes.ClassicUsers);
							}

							this._tenantUsersTreeBox.Hide();
							this._groupsTreeSW.Hide();
							this._xmlrpcTreeSW.Hide();
							this._rolesTreeSW.Hide();
							this._classicUsersTreeBox.ShowAll();
							// The label includes an underscore that marks the menu mnemonic.
							_alwaysOnActions.GetAction("UserAccessDummyAction").Label = "Access _Users";
							break;
						case Level.TenantUsers:
							// Only fetch if not already fetched
							if (!_tenantUsersFetched)
								ShowUsers(UserTypes.TenantUsers);

							this._classicUsersTreeBox.Hide();
							this._groupsTreeSW.Hide();
							this._xmlrpcTreeSW.Hide();
							this._rolesTreeSW.Hide();
							this._tenantUsersTreeBox.ShowAll();
							_alwaysOnActions.GetAction("UserAccessDummyAction").Label = "Access _Users";
							break;
						case Level.Groups: // view groups
							// Only fetch if not already fetched
							if (!_groupsFetched)
								this.ShowGroups();
							this._classicUsersTreeBox.Hide();
							this._tenantUsersTreeBox.Hide();
							this._xmlrpcTreeSW.Hide();
							this._rolesTreeSW.Hide();
							this._groupsTreeSW.ShowAll();
							_alwaysOnActions.GetAction("UserAccessDummyAction").Label = "Access _Groups";
							break;
						case Level.Roles: // view roles
							// Only fetch if not already fetched
							if (!_rolesFetched)
								this.ShowRoles();
							this._classicUsersTreeBox.Hide();
							this._tenantUsersTreeBox.Hide();
							this._xmlrpcTreeSW.Hide();
							this._groupsTreeSW.Hide();
							this._rolesTreeSW.ShowAll();
							_alwaysOnActions.GetAction("UserAccessDummyAction").Label = "_Roles";
							break;
						// Rebuilds the server nodes under the RPC row each time it is selected,
						// which calls the server to list its file servers.
						case Level.XmlRpc:
							// start expanded, just show servers
							this.ShowServersInLeftTree();
							this._classicUsersTreeBox.Hide();
							this._tenantUsersTreeBox.Hide();
							this._groupsTreeSW.Hide();
							this._rolesTreeSW.Hide();
							this._xmlrpcTreeSW.ShowAll();
							break;
						case Level.XmlRpcNS: // show nameserver xmlrpc methods - really just NS stuff
							this.ShowXmlRpc((ServerInfo)_leftTreeStore.GetValue(iter,3));
							this._classicUsersTreeBox.Hide();
							this._tenantUsersTreeBox.Hide();
							this._groupsTreeSW.Hide();
							this._rolesTreeSW.Hide();
							this._xmlrpcTreeSW.ShowAll();
							break;
						case Level.XmlRpcFS:
							this.ShowXmlRpc((ServerInfo)_leftTreeStore.GetValue(iter,3));
							this._classicUsersTreeBox.Hide();
							this._tenantUsersTreeBox.Hide();
							this._groupsTreeSW.Hide();
							this._rolesTreeSW.Hide();
							this._xmlrpcTreeSW.ShowAll();
							break;
					}
				}
				// Runs after any selection change, including one that leaves nothing selected, so
				// all level groups can be hidden.
				this.UpdateButtonVisibilities();
			} catch(Exception ex) {
				DialogUtils.ShowErrorDialog(MainWindow,ex.Message);
			}
		}

		//===============================================
		//
		// Begin a bunch of helper/utility methods. These
		// communicate with the DorleLio5RPC API
		// 
		//===============================================

		private static string[] fetchServerXmlRpcMethods(ServerInfo server)
		{
			// A new client is created for each call from the server's own URL and credentials, so
			// these helpers can query a server other than the active one.
			var nsSvc = new NSFSCommonXmlRpc(server.Url,server.UserName,server.Password,false);
			var methods = nsSvc.listMethods(string.Empty);
			return methods;
		}

		private static object[][] fetchServerXmlRpcMethodsAndHelp(ServerInfo server)
		{
			// Returns pairs of method name and help text, which AllRights reads by index.
			var nsSvc = new NSFSCommonXmlRpc(server.Url,server.UserName,server.Password,false);
			var methods = nsSvc.listMethodsAndHelp(string.Empty);
			return methods;
		}

		private static string fetchServerXmlRpcMethodHelp(string methodName)
		{
			var nsSvc = new NSFSCommonXmlRpc(AccountServerManager.Instance.ActiveServer.Url, ((ServerInfo) AccountServerManager.Instance.ActiveServer).UserName, ((ServerInfo) AccountServerManager.Instance.ActiveServer).Password, false);
			var help = nsSvc.methodHelp(methodName);
			return help;
		}

		private static string fetchServerXmlRpcMethodSig(string methodName)
		{
			// Any failure yields an empty signature, so one method without a signature does not
			// stop ShowXmlRpc from listing the rest.
			var nsSvc = new NSFSCommonXmlRpc(AccountServerManager.Instance.ActiveServer.Url, ((ServerInfo) AccountServerManager.Instance.ActiveServer).UserName, ((ServerInfo) AccountServerManager.Instance.ActiveServer).Password, false);
			try
			{
				var sigs = nsSvc.methodSignature(methodName);

				return (string)sigs[0][0]; // multiple signatures not allowed it seems, only use first
			}
			catch
			{
				return string.Empty;
			}
		}

		/// <summary>
		/// Each call builds a fresh client from the active server at that moment, so the wrappers
		/// below always follow the current connection.
		/// </summary>
		private static NSServiceXmlRPC GetActiveNSServiceXmlRPC()
		{
			AccountServerInfo ai = AccountServerManager.Instance.ActiveServer;
			return new NSServiceXmlRPC(ai.Url, ((ServerInfo) ai).UserName, ((ServerInfo) ai).Password, false);
		}

		/// <summary>
		/// Older servers take read-only as a separate edit after creation, so this path makes two
		/// calls, and a fault in the second leaves the user created without the flag.
		/// </summary>
		private static void addAccessUserBackwardsCompatible(
			string userName, string fullName, string description, string password, bool admin, string adminGroup, bool readOnly)
		{
			GetActiveNSServiceXmlRPC().AddUserAccess2(userName,fullName,description,password,admin,adminGroup);
			if(readOnly)
			{
				GetActiveNSServiceXmlRPC().EditUserAccess(userName, new XmlRpcStruct() { { "readOnly", true } });
			}
		}

		private static void addAccessUser(string userName, CreateUserAccessInfo createUserInfo)
		{
			GetActiveNSServiceXmlRPC().AddUserAccess3(userName,createUserInfo);
		}

		private static void editAccessUser(string userName, XmlRpcStruct nameValues)
		{
			GetActiveNSServiceXmlRPC().EditUserAccess(userName,nameValues);
		}

		private static void addAccessGroup(string groupName, string description)
		{
			GetActiveNSServiceXmlRPC().AddGroupAccess(groupName,description);
		}

		private static void editAccessGroup(string groupName, XmlRpcStruct nameValues)
		{
			GetActiveNSServiceXmlRPC().EditGroupAccess(groupName,nameValues);
		}

		private static void addAccessRole(string roleName, string description)
		{
			GetActiveNSServiceXmlRPC().AddRoleAccess(roleName,description);
		}

		private static void editAccessRole(string roleName, XmlRpcStruct nameValues)
		{
			GetActiveNSServiceXmlRPC().EditRoleAccess(roleName,nameValues);
		}

		/// <summary>
		/// Chooses between the filtered, paged query and the unfiltered per-kind queries, and sets
		/// the fetched flag of whichever kind was loaded. Without tenant support, every request
		/// becomes an all-users request.
		/// </summary>
		private XmlRpcStruct[] getAccessUsers(UserTypes userType)
		{
			if (!ActiveServerSupportsTenants)
				userType = UserTypes.AllUsers;

			XmlRpcStruct[] accounts;

			// Use the Filter API if it available to support paging.
			if (((ServerInfo) AccountServerManager.Instance.ActiveServer).HasCapability(Capabilities.AccessUserFilter)) {
				// The filtered API takes the search text from the matching toolbar, and AllUsers
				// reuses the tenant filter text, or the classic one on a server without tenants,
				// where only the classic toolbar is shown. Fetched flags are only set for classic
				// and tenant users here, so _allUsersFetched stays false on this path.
				var filter = userType == UserTypes.ClassicUsers || !ActiveServerSupportsTenants ? searchClassicUsersFilter.FilterText : searchTenantUsersFilter.FilterText;
				// The enum value is sent as an int: 0 for all users, 1 for classic users, 2 for
				// tenant users.
				accounts = GetActiveNSServiceXmlRPC().GetUserAccessFiltered((int) userType, filter ?? "");

				// A result exactly the page size long is taken as possibly truncated; with a page
				// size of N, N rows show the notice and N - 1 do not.
				if (accounts.Length == AccountServerManager.Instance.ActiveServer.DefaultPageSize) {
					DialogUtils.ShowInfoDialog(MainWindow, $"Only the first {AccountServerManager.Instance.ActiveServer.DefaultPageSize} rows were returned, use the filter option and then refresh the view.", false);
				}

				// An AllUsers request on this path sets no flag.
				if (userType == UserTypes.ClassicUsers) {
					_classicUsersFetched = true;
				} else if (userType == UserTypes.TenantUsers) {
					_tenantUsersFetched = true;
				}
			} else {
				switch (userType)
				{
					case UserTypes.ClassicUsers:
						accounts = GetActiveNSServiceXmlRPC().GetClassicUserAccess();
						_classicUsersFetched = true;
						break;
					case UserTypes.TenantUsers:
						accounts = GetActiveNSServiceXmlRPC().GetTenantUserAccess();
						_tenantUsersFetched = true;
						break;
					default:
						accounts = GetActiveNSServiceXmlRPC().GetUserAccess();
						_allUsersFetched = true;
						break;
				}
			}

			return accounts;
		}

		/// <summary>
		/// The flag is set only after the call returns, so a fault leaves it false and the next
		/// view retries.
		/// </summary>
		private XmlRpcStruct[] getAccessGroups()
		{
			XmlRpcStruct[] accounts = GetActiveNSServiceXmlRPC().GetGroupAccess();
			_groupsFetched = true;
			return accounts;
		}

		private XmlRpcStruct[] getAccessRoles()
		{
			XmlRpcStruct[] accounts = GetActiveNSServiceXmlRPC().GetRoleAccess();
			_rolesFetched = true;
			return accounts;
		}

		private static void removeUserAccess(string userName)
		{
			GetActiveNSServiceXmlRPC().RemoveUserAccess(userName);
		}

		private static void removeGroupAccess(string groupName)
		{
			GetActiveNSServiceXmlRPC().RemoveGroupAccess(groupName);
		}

		private static void removeRoleAccess(string roleName)
		{
			GetActiveNSServiceXmlRPC().RemoveRoleAccess(roleName);
		}

		private static void addAccessUsersToAccessGroups(string[] accessUserNames,string[] accessGroupNames)
		{
			GetActiveNSServiceXmlRPC().AddUsersToGroupsAccess(accessUserNames,accessGroupNames);
		}

		private static void addAccessRightsToAccessRole(string[] accessRights,string roleName)
		{
			GetActiveNSServiceXmlRPC().AddRightsToRoleAccess(accessRights,roleName);
		}

		private static void removeUsersFromGroupsAccess(string[] accessUserNames,string[] accessGroupNames)
		{
			GetActiveNSServiceXmlRPC().RemoveUsersFromGroupsAccess(accessUserNames,accessGroupNames);
		}

		private static void removeRightsFromAccessRole(string[] accessRightNames,string accessRole)
		{
			GetActiveNSServiceXmlRPC().RemoveRightsFromRoleAccess(accessRightNames,accessRole);
		}

		private static void UpdateUserAccessBrands(string userName, string[] brandIds)
		{
			GetActiveNSServiceXmlRPC().UpdateUserAccessBrands(userName,brandIds);
		}

        /// <summary>
        /// Lists the name server's file servers as storage server entries carrying the active
        /// credentials. Both requests are started before either is ended, so they overlap. Each
        /// file server string is split at ':' into host and port.
        /// </summary>
        private static StorageServerInfo[] fetchFileServers()
        {
			var ns = GetActiveNSServiceXmlRPC();
			// suck in vars and file server early unless already fetched
			string ip = ((ServerInfo) AccountServerManager.Instance.ActiveServer).Ip;
			string port = ((ServerInfo) AccountServerManager.Instance.ActiveServer).Port;
			AccountServerInfo asi = new(NodeType.NameServer, null, ip, port);
			// The variable values are requested for the keys of a fresh name server entry and then
			// mapped back into it.
			var call1 = ns.BeginRefreshVariableValues(null, null, asi.Keys);
			var call2 = ns.BeginRefreshFileServers(null, null);
			var x = ns.EndRefreshVariableValues(call1);
			var fileServerIps = ns.EndRefreshServers(call2); // strings in format xxx.xxx.xxx.xxx:port

			// copy data into our own nameserver
			AccountServerInfoMapper.MapToInfo(x,asi);
			// copy password/user
			asi.UserName = ((ServerInfo) AccountServerManager.Instance.ActiveServer).UserName;
			asi.Password = ((ServerInfo) AccountServerManager.Instance.ActiveServer).Password;

			var ret = new StorageServerInfo[fileServerIps.Length];
			for(var i = 0;i < fileServerIps.Length;++i)
			{
				var parts = fileServerIps[i].Split(':');
				var store = new StorageServerInfo(NodeType.NameServer, null, parts[0], parts[1])
					{ UserName = asi.UserName, Password = asi.Password };
				ret[i] = store;
			}
			return ret;
		}

		//===============================================
		//
		// Begin a bunch of gui methods. These set up
		// our aramament of trees and panels.
		// 
		//===============================================


		private void ClearServersInLeftTree()
		{
			// Removes one child at a time; IterChildren starts from the first remaining child on
			// each pass.
			TreeIter iter;

			while(_leftTreeStore.IterChildren(out iter,_xmlRpcIter))
			{
				_leftTreeStore.Remove(ref iter);
			}
		}

		/// <summary>
		/// Rebuilds the RPC subtree: a name server node under the RPC row, and each file server
		/// under the name server node. Each row stores its server in column 3 for ShowXmlRpc.
		/// </summary>
		private void ShowServersInLeftTree()
		{
			ClearServersInLeftTree();
			// add a nsserver node and fileservernodes, but don't stress out server when
			// you want to view xmlrpc methods for the NS only!
			AccountServerInfo account = AccountServerManager.Instance.ActiveServer;
			TreeIter nameserver;
			// The row's Level decides whether a selection later lists name server or file server
			// methods.
			nameserver = _leftTreeStore.AppendValues(_xmlRpcIter,ImageStock.NameServer.Name,account.IpPort,(int)Level.XmlRpcNS,account);
			var stores = fetchFileServers();
			foreach(var store in stores)
			{
				_leftTreeStore.AppendValues(nameserver,ImageStock.FileServer.Name,store.IpPort,(int)Level.XmlRpcFS,store);
			}
			_leftTree.ExpandRow(_leftTreeStore.GetPath(_xmlRpcIter), true);
		}

		/// <summary>
		/// Makes one listing call plus two calls per method, so 100 methods mean 201 round trips. A
		/// fault clears and stops the listing part way and shows the fault text.
		/// </summary>
		private void ShowXmlRpc(ServerInfo server)
		{
			try
			{
				_xmlrpcStore.Clear();
				var methods = UserAccessView.fetchServerXmlRpcMethods(server);
				for(int i = 0 ; i < methods.Length ; i++) {					
					var methodName = methods[i];
					_xmlrpcStore.AppendValues(methodName, fetchServerXmlRpcMethodSig(methodName),fetchServerXmlRpcMethodHelp(methodName));
				}
			} catch(XmlRpcFaultException ex) {
				DialogUtils.ShowErrorDialog(MainWindow,ex.FaultString);
			}
		}

		/// <summary>
		/// Clears the target store and refills it from the server, one row per account. Optional
		/// keys fall back to defaults when they are missing. Brand codes are mapped to friendly
		/// names where known; for example, codes [x, y] where only x has the friendly name X become
		/// "X,y", and no brands become "Console default".
		/// </summary>
		private void ShowUsers(UserTypes userType)
		{
			try {
				ListStore targetStore = userType switch
				{
					UserTypes.ClassicUsers => _classicUsersStore,
					UserTypes.TenantUsers => _tenantUsersStore,
					_ => _allUsersStore
				};
				
				// The store is cleared before the fetch, so a fault leaves the pane empty.
				targetStore.Clear();

				var brands = AccountServerManager.Instance.ActiveServer.Brands;
				var xmlRpcUsers = getAccessUsers(userType);
				foreach(XmlRpcStruct account in xmlRpcUsers) 
				{
					// Brand names are joined with a bare comma and the trailing comma is trimmed
					// off.
					string brandsList = "";
					object obj = account["Brands"];
					if(obj != null) {
						string[] s = obj as string[];
						if(s != null)
						{
							foreach(string name in s)
							{
								if (brands.TryGetValue(name, out string friendlyName))
									brandsList += friendlyName + ",";
								else
									brandsList += name + ",";
							}
							brandsList = brandsList.TrimEnd(new[] {','});
						}
					}

					// An empty brand list displays as the console default, which DidBrandsChange
					// treats as no brands.
					if (String.IsNullOrEmpty(brandsList))
						brandsList = "Console default";

					bool isReadOnly = false;
					obj = account["readOnly"];
					if(obj != null)
						isReadOnly = (bool)obj;

					bool isDisabled = false;
					obj = account["disabled"];
					if(obj != null)
						isDisabled = (bool)obj;

					bool isLocked = false;
					obj = account["locked"];
					if(obj != null)
						isLocked = (bool)obj;

					int tenantId = 0;
					obj = account["tenantId"];
					if (obj != null)
						tenantId = (int)obj;
					
					bool isPlatformConnected = false;
					obj = account["hasProviderId"];
					if (obj != null)
						isPlatformConnected = (bool)obj;
					
					string tenantUrl = "";
					obj = account["tenantUrl"];
					if(obj != null)
						tenantUrl = (string)obj;

					bool isImsEnabled = false;
					obj = account["isImsEnabled"];
					if(obj != null)
						isImsEnabled = (bool)obj;

					DateTime? lastOnline = null;
					obj = account["lastLogin"];
					if (obj != null)
						lastOnline = (DateTime)obj;

					// The admin flag is read without the null checks used above, unlike the
					// optional fields.
					bool isAdmin = (bool)account["admin"];
					string adminGroup = "";
					obj = account["adminGroup"];
					if(obj != null)
					{
						adminGroup = (string) obj;
					}
					else if(isAdmin)
					{
						// An admin with no admin group is shown as top-level.
						adminGroup = TOP_LEVEL;
					}

					// The storage admin flag is read the same way as the admin flag.
					bool isStorageAdmin = (bool)account["storageAdmin"];

					string roleText = GetRoleDisplayText(isAdmin, isReadOnly, isStorageAdmin);

					// The order of these values defines the column indices listed at
					// CreateUserStore.
					targetStore.AppendValues(
						GetUserIcon(tenantUrl, isPlatformConnected).Name, account["userName"], account["fullName"],
						account["description"], account["groups"],
						isAdmin,
						adminGroup,
						brandsList,
						isReadOnly,
						account["emailAddress"],
						isStorageAdmin,
						roleText,
						tenantId,
						isPlatformConnected,
						tenantUrl,
						lastOnline.HasValue ? lastOnline.Value.ToLocalTime().ToString() : "",
						isImsEnabled,
						account["id"],
						account["tenantName"],
						isDisabled,
						isLocked,
						lastOnline
					);
				}
			} catch(XmlRpcFaultException ex) {
				DialogUtils.ShowErrorDialog(MainWindow,ex.FaultString);
			}
		}

		/// <summary>
		/// Accounts without a tenant URL, or any account on a server without tenants, get the plain
		/// user icon. Tenant users with a provider id get the migrated icon; the rest get the
		/// pending icon.
		/// </summary>
		private ImageStock GetUserIcon(string tenantUrl, bool isPlatformConnected)
		{
			if (String.IsNullOrWhiteSpace(tenantUrl) || !ActiveServerSupportsTenants)
			{
				return ImageStock.UserAccessUser;
			}
			else
			{
				if (isPlatformConnected)
					return ImageStock.UserAccessMigratedTenant;
				else
					return ImageStock.UserAccessPendingTenant;
			}
		}
		
		/// <summary>
		/// Checks in order of precedence: an account that is both admin and read-only shows "Read
		/// Only Admin", and storage admin outranks both.
		/// </summary>
		private static string GetRoleDisplayText(bool isAdmin, bool isReadOnly, bool isStorageAdmin)
		{
			if (isStorageAdmin)
			{
				return "Storage Admin";
			}

			if (isReadOnly)
			{
				return "Read Only Admin";
			}

			if (isAdmin)
			{
				return "Admin";
			}

			return String.Empty;
		}

		/// <summary>
		/// Clears and refills the groups store; on a fault the store stays empty and the fetched
		/// flag stays false.
		/// </summary>
		private void ShowGroups()
		{
			try {
				_groupsStore.Clear();
				XmlRpcStruct[] xmlRpcGroups = getAccessGroups();

				foreach(XmlRpcStruct account in xmlRpcGroups) 
				{

					_groupsStore.AppendValues(
						ImageStock.UserAccessWorld.Name,account["groupName"],account["description"],
						account["users"]
					);
				}
			} catch(XmlRpcFaultException ex) {
				DialogUtils.ShowErrorDialog(MainWindow,ex.FaultString);
			}
		}

		/// <summary>
		/// Clears and refills the roles store. A role without managedBy is recorded as managed by
		/// "Installer", which the non-admin checks treat as another user.
		/// </summary>
		private void ShowRoles()
		{
			try {
				_rolesStore.Clear();
				XmlRpcStruct[] accounts = getAccessRoles();

				foreach(XmlRpcStruct account in accounts) 
				{
					// Rights and views arrive as arrays, which later code casts to string arrays.
					_rolesStore.AppendValues(
						ImageStock.UserAccessRole.Name,account["roleName"],account["description"],
						account["rights"], account["views"],
						account.ContainsKey("managedBy") ? account["managedBy"] : "Installer");
				}
			} catch(XmlRpcFaultException ex) {
				DialogUtils.ShowErrorDialog(MainWindow,ex.FaultString);
			}
		}

		/// <summary>
		/// Button 3 is the right mouse button; each list's handler opens the popup named for it in
		/// the layout.
		/// </summary>
		private void OnClassicUsersTreeButtonRelease(object sender, ButtonReleaseEventArgs e)
		{
			if (e.Event.Button == 3)
			{
				var usersTreePop = (Menu?)this._uim.GetWidget("/UserPopup");
				if (usersTreePop != null)
					usersTreePop.Popup();
			}
		}

		private void OnTenantUsersTreeButtonRelease(object sender, ButtonReleaseEventArgs e)
		{
			if (e.Event.Button == 3)
			{
				var usersTreePop = (Menu?)this._uim.GetWidget("/TenantUserPopup");
				if (usersTreePop != null)
					usersTreePop.Popup();
			}
		}

		private void OnGroupsTreeButtonRelease(object sender, ButtonReleaseEventArgs e)
		{
			if (e.Event.Button == 3)
			{
				var groupsTreePop = (Menu?)this._uim.GetWidget("/GroupPopup");
				if (groupsTreePop != null)
					groupsTreePop.Popup();
			}
		}

		private void OnRoleTreeButtonRelease(object sender, ButtonReleaseEventArgs e)
		{
			if (e.Event.Button == 3)
			{
				var rolesTreePop = (Menu?)this._uim.GetWidget("/RolePopup");
				if (rolesTreePop != null)
					rolesTreePop.Popup();
			}
		}

		/// <summary>
		/// Opens the popup for the selected level on a right click; levels without a popup name
		/// open nothing.
		/// </summary>
		private void OnLeftTreeButtonRelease(object sender, ButtonReleaseEventArgs e)
		{
			if(e.Event.Button != 3)
				return;
			
			TreeIter iter;
			TreeModel model;
			if(_leftTree.Selection.GetSelected(out model,out iter)) {

				string? popupWidgetName = null;
				switch((Level)model.GetValue(iter,2)) {
					case Level.ClassicUsers:
						popupWidgetName = "/UsersPop";
						break;
					case Level.TenantUsers:
						popupWidgetName = "/TenantUsersPop";
						break;
					case Level.Groups:
						popupWidgetName = "/GroupsPop";
						break;
					case Level.Roles:
						popupWidgetName = "/RolesPop";
						break;
				}
				if(popupWidgetName != null) {
					Menu? popup = (Menu?)this._uim.GetWidget(popupWidgetName);

                    if (popup != null)
					popup.Popup();
				}
			}
		}

		/// <summary>
		/// Serialises the listed methods as indented XML. The root element's server attribute is
		/// NameServer or FileServer depending on the selected level, and is empty otherwise. Each
		/// method element records its prefix group, name, signature and help; for example,
		/// group.GetRights gets memberof "group". With no tree selection, an empty string is
		/// returned.
		/// </summary>
		private string XmlRpcToXml()
		{
			TreeIter iter;
			TreeModel model;

			// just xmlrpc,xmlrpc-fs, xmlrpc-ns
			if(_leftTree.Selection.GetSelected(out model,out iter)) {

				string server = string.Empty;
				switch((Level)model.GetValue(iter,2)) { // 2 is the Level column
					case Level.XmlRpcNS:
						server = "NameServer";
						break;
					case Level.XmlRpcFS:
						server = "FileServer";
						break;
				}

				// create our xml
				var output = new StringWriter();
				var xtwr = new XmlTextWriter(output)
				{
					Formatting = Formatting.Indented,
				};
				using(xtwr)
				{
					xtwr.WriteStartElement("XmlRpc");
					xtwr.WriteAttributeString("server",server);

					TreeIter iter2;

					if(_xmlrpcStore.GetIterFirst(out iter2)) {
						do{

							string methodName = (string)_xmlrpcStore.GetValue(iter2,0); // 0
							string methodType = string.Empty;
							// No break is used, so when several prefixes match, the last one in
							// rpcObjectTypes wins; with none matching, the attribute is empty.
							foreach(RpcObjectType rot in rpcObjectTypes)
							{
								if(rot.MethodIsMine(methodName))
									methodType = rot.ID;
							}

							string methodSig = (string)_xmlrpcStore.GetValue(iter2,1); // 1
							string help = (string)_xmlrpcStore.GetValue(iter2,2); // 2

							xtwr.WriteStartElement("method");
							xtwr.WriteAttributeString("memberof",methodType);

							xtwr.WriteStartElement("name");
							xtwr.WriteString(methodName);
							xtwr.WriteEndElement(); // Name

							xtwr.WriteStartElement("signature");
							xtwr.WriteString(methodSig);
							xtwr.WriteEndElement(); // Signature

							xtwr.WriteStartElement("help");
							xtwr.WriteString(help);
							xtwr.WriteEndElement(); // Help

							xtwr.WriteEndElement(); // method

						}while(_xmlrpcStore.IterNext(ref iter2));					
					}
					
					xtwr.WriteEndElement();
					xtwr.Close();
				}

				return output.ToString();
			}
			return String.Empty;
		}

		/// <summary>
		/// Writes the method XML through the XmlRpc.xsl stylesheet, loaded by relative path, into
		/// XmlRpcHelp.html in the temp folder, then hands that file to Process.Start.
		/// </summary>
		private void OnXmlRpcGenHelp(object sender, EventArgs a)
		{
			string s = XmlRpcToXml();
			// load HTML rendering code
			XslCompiledTransform xct = new XslCompiledTransform();

			// create xml reader of ouput
			StringReader reader = new StringReader(s);

			// set up output 
			string fn = System.IO.Path.Combine(System.IO.Path.GetTempPath(),"XmlRpcHelp.html");
            // Both reader and writer are disposed after the transform, before the file is opened.
            using (XmlTextReader xtr = new XmlTextReader(reader))
			using (XmlTextWriter xtw = new XmlTextWriter(fn,null))
			{
				// do transform
				xct.Load("XmlRpc.xsl");
				xct.Transform(xtr,xtw);
				xtw.Close();
			}
			// view
			System.Diagnostics.Process.Start(fn);
		}

		private partial class UserControlsManager
		{
			/// <summary>
			/// _usersStore is read with rows obtained from _usersTreeView's model through
			/// GetStoreIter, and _isTenant switches the dialog to its tenant form.
			/// </summary>
			private readonly UserAccessView _parent;
			private readonly Gtk.Window _mainWindow;
			private readonly bool _isTenant;
			private readonly TreeView _usersTreeView;
			private readonly ListStore _usersStore;
			private readonly PluginContext _pluginContext;
			/// <summary>
			/// Held in a field so OnUserAccessPropertyGroupsAddClick can add groups to the open
			/// dialog.
			/// </summary>
			private UserAccessPropertyDialog _userAccessPropertyDialog;

			/// <summary>
			/// Confirms with the user's name when one row is selected, otherwise with a generic
			/// question. The whole batch is refused if the connected account is among the selected
			/// rows. Users are deleted one at a time, and the selection is read again after each
			/// store removal. Groups are reloaded afterwards, because their member lists change.
			/// </summary>
			public void OnUserDelete(object sender, EventArgs e)
			{
				TreePath[] selectedRows = _usersTreeView.Selection.GetSelectedRows();
				if (selectedRows.Length == 0)
					return;

				TreeIter iter;
				GetStoreIter(_usersTreeView.Model, out iter, selectedRows[0]);
				// The first selected row supplies the name shown in a single-user question.
				string question = selectedRows.Length == 1
					? string.Format("Remove user {0}?", _usersStore.GetValue(iter, 1))
					: "Remove selected users?";
				if (DialogUtils.ConfirmDialog(_mainWindow, question) != ResponseType.Yes)
					return;

				try
				{
					string currentUser = ((ServerInfo)AccountServerManager.Instance.ActiveServer).UserName;

					// never delete the account we are connected with
					bool deletesCurrentUser = false;
					foreach (TreePath path in selectedRows)
					{
						if (GetStoreIter(_usersTreeView.Model, out iter, path))
						{
							string userName = (string)_usersStore.GetValue(iter, 1);
							if (string.Equals(userName, currentUser, StringComparison.InvariantCultureIgnoreCase))
							{
								deletesCurrentUser = true;
								break;
							}
						}
					}

					if (deletesCurrentUser)
					{
						DialogUtils.ShowWarningDialog(_mainWindow, "Please reconnect as a different user to delete the account '" + currentUser + "'.");
					}
					else
					{
						// Removing a store row drops it from the view's selection and shifts later
						// paths, so the next user is taken from a fresh selection instead of from
						// the original array.
						TreePath[] remainingRows = selectedRows;
						while (remainingRows.Length > 0)
						{
							if (GetStoreIter(_usersTreeView.Model, out iter, remainingRows[0]))
							{
								string userName = (string)_usersStore.GetValue(iter, 1);
								if (string.Equals(userName, currentUser, StringComparison.InvariantCultureIgnoreCase))
									throw new InvalidOperationException("This should not happen");

								removeUserAccess(userName);
								_usersStore.Remove(ref iter);
								// Lets GTK handle the removal before the selection is read again.
								com.garmevan.console.common.Utils.ProccesPendingsEvents();
							}
							remainingRows = _usersTreeView.Selection.GetSelectedRows();
						}
					}

					// update groups because group membership has changed
					_parent.ShowGroups();
				}
				catch (XmlRpcFaultException ex)
				{
					DialogUtils.ShowErrorDialog(_mainWindow, ex.FaultString);
				}
				catch (Exception ex)
				{
					DialogUtils.ShowErrorDialog(_mainWindow, ex.Message);
				}
			}

			/// <summary>
			/// Each Apply creates one user and clears the dialog for the next one; errors show a
			/// message and keep the input. Admin connections offer the top-level group and others
			/// their root group. Servers flagged for the old add method receive only the basic
			/// fields and the read-only flag.
			/// </summary>
			public void OnNewUser(object sender, EventArgs e)
			{
				var dialog = new CreateUserDialog("New Access User", _mainWindow);
				// Sets the top group offered to the new user: the top-level value for admin
				// connections, the account's root group otherwise.
				if (((ServerInfo)AccountServerManager.Instance.ActiveServer).IsAdmin)
					dialog.topLevelGroup = TOP_LEVEL;
				else
					dialog.topLevelGroup = ((ServerInfo)AccountServerManager.Instance.ActiveServer).RootGroup;

				var createUserInfo = new CreateUserAccessInfo();
				AccountServerInfo activeServer = AccountServerManager.Instance.ActiveServer;
				string defaultAdminGroup = string.Empty;

				while (dialog.Run() == (int)ResponseType.Apply)
				{
					dialog.entUserName.GrabFocus();
					try
					{
						createUserInfo.admin = dialog.chkAdmin.Active;
						createUserInfo.description = dialog.entDescription.Text;
						createUserInfo.fullName = dialog.entFullName.Text;
						createUserInfo.password = dialog.entPassword.Text;
						createUserInfo.userName = dialog.entUserName.Text;
						createUserInfo.adminGroup = dialog.entAdminGroup.Text;
						createUserInfo.Brands = dialog.GetBrands(false);
						createUserInfo.readOnly = dialog.chkReadOnly.Active;
						createUserInfo.emailAddress = dialog.entEmail.Text;
						createUserInfo.storageAdmin = dialog.chkViewStorage.Active;
						createUserInfo.disabled = dialog.chkDisabled.Active;

						// The old method ignores email, brands, storage admin and disabled, which
						// only the newer call sends.
						if (((ServerInfo)activeServer).BackwardsCompatibleAddUserMethod)
						{
							addAccessUserBackwardsCompatible(createUserInfo.userName, createUserInfo.fullName, createUserInfo.description,
								createUserInfo.password, createUserInfo.admin.Value, createUserInfo.adminGroup, createUserInfo.readOnly.Value);
						}
						else
						{
							addAccessUser(dialog.entUserName.Text, createUserInfo);
						}
					}
					catch (XmlRpcFaultException ex)
					{
						DialogUtils.ShowErrorDialog(_mainWindow, ex.FaultString);
						continue;
					}
					catch (Exception ex)
					{
						DialogUtils.ShowErrorDialog(_mainWindow, ex.Message);
						continue;
					}

					// all works, so add new user to our store.
					string brandNames = string.Join(", ", dialog.GetBrands(true));
					// The row is appended only after the server accepted the user.
					_usersStore.AppendValues(new object[] {
						ImageStock.UserAccessUser.Name, dialog.entUserName.Text, dialog.entFullName.Text, dialog.entDescription.Text, null,
						dialog.chkAdmin.Active, dialog.chkAdmin.Active ? dialog.entAdminGroup.Text : null, brandNames,
						dialog.chkReadOnly.Active, dialog.entEmail.Text, dialog.chkViewStorage.Active });

					// clear dialog
					dialog.entUserName.Text = string.Empty;
					dialog.entFullName.Text = string.Empty;
					dialog.entDescription.Text = string.Empty;
					dialog.entEmail.Text = string.Empty;
					dialog.entPassword.Text = string.Empty;
					dialog.entConfirmPassword.Text = string.Empty;
					dialog.entAdminGroup.Text = defaultAdminGroup;
					dialog.chkReadOnly.Active = false;
					dialog.chkReadOnly.Sensitive = false;
					dialog.chkViewStorage.Active = false;
					dialog.chkViewStorage.Sensitive = false;
					dialog.chkAdmin.Active = false;
				}
				dialog.Destroy();
				_parent.ShowGroups();
				// Reloads the list for the selected level from the server once the dialog has
				// closed.
				_parent.DoRefresh();
			}

			/// <summary>
			/// Picks groups from the groups store, loading it first if needed, and adds each
			/// selected name to the open user dialog.
			/// </summary>
			private void OnUserAccessPropertyGroupsAddClick(object sender, EventArgs e)
			{
				CellRendererPixbuf crenIcon = new CellRendererPixbuf() { Xalign = 0 };
				CellRendererText crenName = new CellRendererText() { Xpad = 10 };

				TreeViewColumn Name = new TreeViewColumn() { Title = "Name" };
				Name.PackStart(crenIcon, false);
				Name.PackStart(crenName, true);
				Name.SetAttributes(crenIcon, "stock_id", 0);
				Name.SetAttributes(crenName, "text", 1);

				if (!_parent._groupsFetched)
					_parent.ShowGroups();

				SelectObjectDialog dl = new SelectObjectDialog("Select Groups", _mainWindow, new[] { Name }, _parent._groupsStore);
				if (dl.Run() == (int)ResponseType.Ok)
				{
					TreeIter iter;

					dl.treeView.Model.GetIterFirst(out iter);
					do
					{
						if (dl.treeView.Selection.IterIsSelected(iter))
						{
							_userAccessPropertyDialog.memberOfPage.AddGroup((string)dl.treeView.Model.GetValue(iter, 1));
						}
					} while (dl.treeView.Model.IterNext(ref iter));
				}

				dl.Destroy();
			}

			/// <summary>
			/// Opens the property dialog for exactly one selected user and fills it from the store
			/// row. The connected user cannot change their own admin, top-level, disabled,
			/// read-only or storage flags. On OK, group membership is updated the same way as in
			/// the group dialog, and only the fields that changed go into one edit call.
			/// </summary>
			public void OnUserTreeRowActivated(object sender, RowActivatedArgs e)
			{
				AccountServerInfo activeServer = AccountServerManager.Instance.ActiveServer;
				TreePath[] selectedRows = _usersTreeView.Selection.GetSelectedRows();
				if (selectedRows.Length != 1 || !GetStoreIter(_usersTreeView.Model, out var iter, selectedRows[0]))
					return;

				// A watch cursor shows while the dialog is built; it is reset after Show.
				_mainWindow.GdkWindow.Cursor = new Gdk.Cursor(Gdk.CursorType.Watch);

				string userName = (string)_usersStore.GetValue(iter, 1);
				string tenantUrl = (string)_usersStore.GetValue(iter, 14);
				bool hasProviderId = (bool)_usersStore.GetValue(iter, 13);
				bool isImsEnabled = false;
				if (_isTenant)
					isImsEnabled = (bool)_usersStore.GetValue(iter, 16);
				// The name comparison ignores case, so the connected account is recognised
				// whatever the case of its name.
				bool isCurrentUser = string.Compare(((ServerInfo)AccountServerManager.Instance.ActiveServer).UserName, userName, true) == 0;

				_userAccessPropertyDialog = new UserAccessPropertyDialog(_isTenant ? "Edit Tenant User" : "Edit Classic User", _mainWindow);
				var generalPage = _userAccessPropertyDialog.generalPage;

				if (((ServerInfo)activeServer).IsAdmin)
					generalPage.topLevelGroup = TOP_LEVEL;
				else
					generalPage.topLevelGroup = ((ServerInfo)AccountServerManager.Instance.ActiveServer).RootGroup;

				generalPage.entUserName.Text = (string)_usersStore.GetValue(iter, 1);
				generalPage.entUserName.IsEditable = false;
				generalPage.entFullName.Text = (string)_usersStore.GetValue(iter, 2);
				generalPage.entDescription.Text = (string)_usersStore.GetValue(iter, 3);
				generalPage.chkDisabled.Active = (bool)_usersStore.GetValue(iter, 19);
				generalPage.chkLocked.Active = (bool)_usersStore.GetValue(iter, 20);
				// The locked box can be changed only when the account is locked, so the dialog can
				// unlock an account but not lock it.
				generalPage.chkLocked.Sensitive = generalPage.chkLocked.Active;
				generalPage.chkAdmin.Active = (bool)_usersStore.GetValue(iter, 5);
				generalPage.chkAdmin.Sensitive = !isCurrentUser;
				generalPage.chkTopLevelAdmin.Sensitive = !isCurrentUser;
				generalPage.chkDisabled.Sensitive = !isCurrentUser;
				generalPage.lblAdminGroup.Sensitive = (bool)_usersStore.GetValue(iter, 5);
				generalPage.btnLoadAdminGroups.Sensitive = !isCurrentUser && (bool)_usersStore.GetValue(iter, 5);
				generalPage.entEmail.Text = (string)_usersStore.GetValue(iter, 9);

				string adminGroup = (string)_usersStore.GetValue(iter, 6);
				// Admins whose stored group is the top-level value get the top-level box ticked.
				if (generalPage.chkAdmin.Active && adminGroup == TOP_LEVEL)
					generalPage.chkTopLevelAdmin.Active = true;

				// Non-admins show an empty admin group, and the same value is kept as the baseline
				// for change detection.
				string shownAdminGroup = !generalPage.chkAdmin.Active || string.IsNullOrEmpty(adminGroup) ? string.Empty : adminGroup;
				generalPage.entAdminGroup.Text = shownAdminGroup;
				generalPage.OriginalAdminGroup = shownAdminGroup;

				generalPage.chkReadOnly.Active = (bool)_usersStore.GetValue(iter, 8);
				generalPage.chkViewStorage.Active = (bool)_usersStore.GetValue(iter, 10);
				// Storage admin needs an admin or storage admin connection and an admin target
				// that is not read-only, and read-only needs no storage admin, so the two flags
				// exclude each other.
				generalPage.chkViewStorage.Sensitive = !isCurrentUser
					&& (((ServerInfo)activeServer).IsAdmin || ((ServerInfo)activeServer).IsStorageAdmin)
					&& generalPage.chkAdmin.Active
					&& !generalPage.chkReadOnly.Active;
				generalPage.chkReadOnly.Sensitive = !isCurrentUser && generalPage.chkAdmin.Active && !generalPage.chkViewStorage.Active;

				// Tenant users get the tenant form; classic users have the tenant fields hidden.
				if (_isTenant)
				{
					setTenantViews(generalPage, hasProviderId, tenantUrl, isImsEnabled);
				}
				else
				{
					generalPage.lblTenant.Visible = false;
					generalPage.entTenant.Visible = false;
				}

				string[] groups = _usersStore.GetValue(iter, 4) as string[];
				if (groups != null)
				{
					foreach (string group in groups)
						_userAccessPropertyDialog.memberOfPage.AddGroup(group);
				}
				_userAccessPropertyDialog.memberOfPage.OnBtnAddGroupsClick += new EventHandler(OnUserAccessPropertyGroupsAddClick);

				string brands = _usersStore.GetValue(iter, 7) as string;
				if (!string.IsNullOrEmpty(brands))
				{
					// Brand names stored with ", " separators keep a leading space after the
					// split.
					foreach (string brand in brands.Split(','))
						_userAccessPropertyDialog.deploymentPage.SetBrands(brand);
				}

				bool readOnly = ((ServerInfo)AccountServerManager.Instance.ActiveServer).IsReadOnly;
				generalPage.Sensitive = !readOnly;
				_userAccessPropertyDialog.memberOfPage.Sensitive = !readOnly;
				_userAccessPropertyDialog.deploymentPage.Sensitive = !readOnly;

				_userAccessPropertyDialog.Show();
				_mainWindow.GdkWindow.Cursor = new Gdk.Cursor(Gdk.CursorType.LeftPtr);

				var ret = (ResponseType)_userAccessPropertyDialog.Run();
				if (ret == ResponseType.Ok)
				{
					try
					{
						// Check for new groups
						string[] newGroups = _userAccessPropertyDialog.memberOfPage.GetGroups();
						bool changed = false;
						// compare and determine which groups (if any) have been removed.
						if (groups != null)
						{
							ArrayList removedGroups = new ArrayList(groups.Length);
							foreach (string group in groups)
							{
								if (Array.IndexOf(newGroups, group) == -1)
									removedGroups.Add(group);
							}
							if (removedGroups.Count > 0)
							{
								// The user name is repeated once per removed group so the arrays
								// pair up by index: removing u from G1 and G2 sends [u, u] and
								// [G1, G2].
								removeUsersFromGroupsAccess(Enumerable.Repeat(userName, removedGroups.Count).ToArray(), (string[])removedGroups.ToArray(typeof(string)));
								_usersStore.SetValue(iter, 4, newGroups);
							}
						}
						else
							changed = true;

						// Additions are checked only when an old list existed; with no old list,
						// any non-empty new list is sent.
						if (!changed)
						{
							foreach (string group in newGroups)
							{
								if (Array.IndexOf(groups, group) == -1)
									changed = true;
							}
						}

						// When any group is new, the whole new list is sent as additions.
						if (changed && newGroups.Length > 0)
						{
							addAccessUsersToAccessGroups(new[] { userName }, newGroups);
							_usersStore.SetValue(iter, 4, newGroups);
						}

						var editUser = new XmlRpcStruct();

						// The user name field is read-only, so this normally finds no change.
						if (string.Compare(generalPage.entUserName.Text, (string)_usersStore.GetValue(iter, 1)) != 0)
							editUser.Add("userName", generalPage.entUserName.Text);

						if (string.Compare(generalPage.entFullName.Text, (string)_usersStore.GetValue(iter, 2)) != 0)
							editUser.Add("fullName", generalPage.entFullName.Text);

						if (string.Compare(generalPage.entDescription.Text, (string)_usersStore.GetValue(iter, 3)) != 0)
							editUser.Add("description", generalPage.entDescription.Text);

						bool disabled = generalPage.chkDisabled.Active;
						if (disabled != (bool)_usersStore.GetValue(iter, 19))
							editUser.Add("disabled", generalPage.chkDisabled.Active);

						// a locked account can only be unlocked
						if ((bool)_usersStore.GetValue(iter, 20) && !generalPage.chkLocked.Active)
							editUser.Add("locked", false);

						// Each flag is sent only when it differs from the value stored in the row.
						bool admin = generalPage.chkAdmin.Active;
						if (admin != (bool)_usersStore.GetValue(iter, 5))
							editUser.Add("admin", generalPage.chkAdmin.Active);

						if (generalPage.chkReadOnly.Active != (bool)_usersStore.GetValue(iter, 8))
							editUser.Add("readOnly", generalPage.chkReadOnly.Active);

						// On newer servers the email is also sent whenever storage admin is
						// ticked; the single | evaluates both conditions.
						if (!((ServerInfo)activeServer).BackwardsCompatibleAddUserMethod
							&& ((string.Compare(generalPage.entEmail.Text, (string)_usersStore.GetValue(iter, 9)) != 0) | generalPage.chkViewStorage.Active))
							editUser.Add("emailAddress", generalPage.entEmail.Text);

						if (!((ServerInfo)activeServer).BackwardsCompatibleAddUserMethod
							&& generalPage.chkViewStorage.Active != (bool)_usersStore.GetValue(iter, 10))
							editUser.Add("storageAdmin", generalPage.chkViewStorage.Active);

						if (generalPage.PasswordChanged())
							editUser.Add("password", generalPage.Password);

						// The admin group is sent only while the user stays an admin and
						// DidAdminGroupChange reports a difference.
						if (admin && DidAdminGroupChange((string)_usersStore.GetValue(iter, 6), generalPage.entAdminGroup.Text))
							editUser.Add("adminGroup", generalPage.entAdminGroup.Text);

						string[] newBrands = _userAccessPropertyDialog.deploymentPage.GetBrands(false);
						// Brands are compared as codes against the friendly names in the row.
						if (DidBrandsChange(newBrands, _usersStore.GetValue(iter, 7) as string))
							editUser.Add("Brands", newBrands);

						if (editUser.Count > 0)
						{
							// A password change for the connected account is wrapped in framework
							// events, and the stored password is updated only after the server
							// accepts it.
							if (isCurrentUser && editUser.ContainsKey("password"))
							{
								// the connection uses this password, so let the framework know it changes
								_pluginContext.FireFrameworkEvent(new FrameworkEventArgs((ServerInfo)AccountServerManager.Instance.ActiveServer, FrameworkEventId.ServerPasswordChanging));
								editAccessUser(userName, editUser);
								((ServerInfo)AccountServerManager.Instance.ActiveServer).Password = editUser["password"].ToString();
								_pluginContext.FireFrameworkEvent(new FrameworkEventArgs((ServerInfo)AccountServerManager.Instance.ActiveServer, FrameworkEventId.ServerInfoChanged));
							}
							else
							{
								editAccessUser(userName, editUser);
							}

							// The view passes itself as sender through the Properties action, and
							// then an email change on a tenant user reloads the list. Row
							// activation passes the tree view, so the row is updated in place
							// instead.
							if (_isTenant && editUser.Contains("emailAddress") && sender is UserAccessView view)
							{
								// the tenant user's identity changed, so reload the list
								view._tenantUsersFetched = false;
								view.DoRefresh();
							}
							else
							{
								// Column 7 is rewritten with friendly brand names, not codes.
								_usersStore.SetValue(iter, 1, generalPage.entUserName.Text);
								_usersStore.SetValue(iter, 2, generalPage.entFullName.Text);
								_usersStore.SetValue(iter, 3, generalPage.entDescription.Text);
								_usersStore.SetValue(iter, 5, generalPage.chkAdmin.Active);
								_usersStore.SetValue(iter, 6, generalPage.entAdminGroup.Text);
								_usersStore.SetValue(iter, 7, string.Join(", ", _userAccessPropertyDialog.deploymentPage.GetBrands(true)));
								_usersStore.SetValue(iter, 8, generalPage.chkReadOnly.Active);
								_usersStore.SetValue(iter, 9, generalPage.entEmail.Text);
								_usersStore.SetValue(iter, 10, generalPage.chkViewStorage.Active);
								_usersStore.SetValue(iter, 19, generalPage.chkDisabled.Active);
								_usersStore.SetValue(iter, 20, generalPage.chkLocked.Active);
							}
						}
					}
					catch (Exception ex)
					{
						DialogUtils.ShowErrorDialog(_mainWindow, ex.Message);
					}
				}
				_userAccessPropertyDialog.Destroy();
			}

			/// <summary>
			/// From an empty old value, a change counts only when the new value is neither empty
			/// nor top-level: "" to the top-level value gives false, "" to "sales" gives true, and
			/// "A" to "A" gives false.
			/// </summary>
			private bool DidAdminGroupChange(string oldValue, string newValue)
			{
				if (string.IsNullOrEmpty(oldValue))
				{
					return !string.IsNullOrEmpty(newValue) && newValue != TOP_LEVEL;
				}
				return oldValue != newValue;
			}

			/// <summary>
			/// An empty old value or "Console default" means no brands, and then only a non-empty
			/// new list counts, where [""] counts as empty. Otherwise, a different count is a
			/// change. Each old friendly name is trimmed and mapped back to its code, and must
			/// appear among the new codes. For example, old "Alpha, b" with Alpha standing for a,
			/// against new [a, b], gives false.
			/// </summary>
			private bool DidBrandsChange(string[] newBrands, string oldBrands)
			{
				if (string.IsNullOrEmpty(oldBrands) || oldBrands == "Console default")
				{
					if (!newBrands.Any())
						return false;
					return newBrands.Length != 1 || newBrands.First() != string.Empty;
				}

				// The old string is split at commas, so the element count matches the number of
				// stored names.
				string[] oldBrandList = oldBrands.Split(',');
				if (oldBrandList.Length != newBrands.Length)
					return true;

				// the old brands are friendly names, map them back to their codes
				var brands = AccountServerManager.Instance.ActiveServer.Brands;
				foreach (string oldBrand in oldBrandList)
				{
					string brandName = oldBrand.Trim(' ');
					// A name that is not a known friendly name is taken as a code in its own
					// right.
					string brandCode = brands.ContainsValue(brandName)
						? brands.First(pair => pair.Value.Equals(brandName, StringComparison.OrdinalIgnoreCase)).Key
						: brandName;
					if (!newBrands.Contains(brandCode))
						return true;
				}
				return false;
			}
		}

		/// <summary>
		/// Tags a method as belonging to one object type when its name starts with the stored
		/// prefix.
		/// </summary>
		private class RpcObjectType
		{
			private readonly string id;

			public RpcObjectType(string ID)
			{
				id = ID;
			}

			public string ID
			{
				get { return id; }
			}

			/// <summary>
			/// The comparison is a plain prefix test, so "group" matches both group.GetRights and
			/// any longer name starting with those letters.
			/// </summary>
			public bool MethodIsMine(string methodName)
			{
				return methodName.StartsWith(id);
			}
		}

		/// <summary>
		/// Stored as int in column 2 of the side tree; Invalid is what SelectedLevel returns when
		/// nothing is selected.
		/// </summary>
		protected enum Level
		{
			Invalid = 0,
			Root = 1,
			ClassicUsers = 2,
			TenantUsers = 3,
			Groups = 4,
			Roles = 5,
			XmlRpc = 6,
			XmlRpcNS = 7,
			XmlRpcFS = 8,
		}

		/// <summary>
		/// The numeric values are sent to the filtered user query and must match what the server
		/// expects.
		/// </summary>
		private enum UserTypes
		{
			AllUsers = 0,
			ClassicUsers = 1,
			TenantUsers = 2,
		}

		private enum UsersColumn
		{
			Name = 1,
			FullName = 2,
			Description = 3,
			Admin = 4,
			CollectionGroup = 5,
			Brands = 6,
			Email = 9,
		}

	}
}

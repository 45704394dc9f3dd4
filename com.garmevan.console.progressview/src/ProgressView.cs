/*
 * Shows live progress of server-side tasks in a sortable, filterable table, with a side panel that
 * counts tasks per activity type. start builds the actions, menus, toolbar, search box and region
 * selector. getMainPanel builds a chain of ListStore, TreeModelFilter, TreeModelSort and tree
 * view, and mapping or unmapping that panel starts or stops a ProgressInfoConnection. Each message
 * from the connection updates the table: matching rows are updated, unmatched rows are removed and
 * leftover events are appended, then the counters are refreshed. The toolbar toggles write the
 * shared visibleActivities flags, which the row filter reads and which are handed to the
 * connection when it starts. Framework events such as connect, disconnect, account move and logout
 * restart, stop or pause the connection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

using CookComputing.XmlRpc;

using Gtk;
using Gdk;

using glib = GLib;
using gtk = Gtk;

using Action = System.Action;
using Window = Gtk.Window;

using com.garmevan.rpc;
using NLog;
using com.garmevan.REST;

using com.garmevan.console.common;
using com.garmevan.console.common.Telemetry;
using com.garmevan.console.framework;
using com.garmevan.console.guiutil;

namespace com.garmevan.console.progressview
{
	/// <summary>
	/// A view plugin whose start must run before the menu, toolbar, action-group or panel getters
	/// are used, because start creates the UIManager those getters read. The progress panels are
	/// built lazily on first request and then reused for the life of the plugin.
	/// </summary>
	public class ProgressView: ViewPlugin
	{
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// StatusToActivity indexes this array by the integer value of a ProgressStatus, so each
        /// entry's position is its status value. It holds 28 entries, so any status of 28 or above
        /// falls outside the array and is shown as "OTHER".
        /// </summary>
        public static string[] ActivityName = { "Not Logged In", "Unknown", "Logged In", "Roll-up", "Backup", "Restore", "Mirror", "Account Move", "Integrity Check", "Speed Test",
            "Account Delete", "Maintenance", "BriefCase", "HSM", "Search", "SnapshotImport", "SnapshotExport", "BackupFinalisation", "ManageSmallFiles", "RestoreFromTape", "Update", "HSM", "Data Conversion",
            "Account Attachment", "Archive", "Snapshot Upload", "Data Verification", "Content Scanning"};

        /// <summary>
        /// Foreground colour strings shared by both panels. The main table picks one from a row's
        /// status through valueOf, and the side panel stores one per row in its fourth column.
        /// </summary>
        public class ActivityColors
        {
            public const string ACCOUNT_MOVES = "#800080";
            public const string BACKUPS = "#0000FF";
            public const string MIRRORS = "#008000";
            public const string MONTH_ENDS = "#008080";
            public const string OTHER = "#000000";
            public const string RESTORES = "#FF00FF";
            public const string SANITY_CHECKS = "#FF0000";
            public const string DATA_VERIFICATION = "#6D0041"; 


            /// <summary>
            /// Only seven statuses have a colour of their own. Every other status, including Other,
            /// is drawn with OTHER.
            /// </summary>
            public static string valueOf(ProgressStatus status)
            {
                switch (status)
                {
                    case ProgressStatus.Backup: return BACKUPS;
                    case ProgressStatus.Restore: return RESTORES;
                    case ProgressStatus.Rollup: return MONTH_ENDS;
                    case ProgressStatus.Mirror: return MIRRORS;
                    case ProgressStatus.AccountMove: return ACCOUNT_MOVES;
                    case ProgressStatus.IntegrityCheck: return SANITY_CHECKS;
                    case ProgressStatus.DataVerification: return DATA_VERIFICATION;
                    default: return OTHER;
                }
            }
        }

        // Main Panel
        Gtk.ListStore progressStore;
        /// <summary>
        /// Wraps progressStore and hides rows through OnProgressFilter. Refilter is called on it
        /// whenever an activity toggle changes.
        /// </summary>
        Gtk.TreeModelFilter progressFilter;
        /// <summary>
        /// Shows a TreeModelSort stacked on progressFilter. Iterators taken from its selection
        /// therefore belong to the sort model, and GetValue on them reads the underlying store's
        /// columns.
        /// </summary>
        A5TreeView progressView;


        // Activity Panel
        Gtk.ListStore activityStore;
        /// <summary>
        /// Side panel view. Its IsMapped state decides whether incoming progress messages are
        /// applied and whether a reconnect restarts progress.
        /// </summary>
        Gtk.TreeView activityView;

        // This is the main menu
        const string uiXml =
@"<ui>
   <toolbar  name='ProgressToolbar'>
       <toolitem action='ShowAll'/>
       <toolitem action='Backups'/>
       <toolitem action='Restores'/>
       <toolitem action='Roll-ups'/>
       <toolitem action='Mirrors'/>
       <toolitem action='AccountMoves'/>
       <toolitem action='IntegrityChecks'/> 
       <toolitem action='DataVerification'/> 
       <separator/>
       <toolitem action='Columns'/>
       <separator/>
   </toolbar>
   <popup name='TaskPopup'>
		<menuitem action='CancelTask'/>
		<menuitem action='StartTask'/>
		<menuitem action='GoToAccount'/>
	</popup>
</ui>";
        /// <summary>
        /// Menu-bar form of the same actions as the toolbar in uiXml, so one ToggleAction drives
        /// both the menu item and the toolbar button. ProgressDummyAction only supplies the
        /// "_Progress" submenu heading.
        /// </summary>
        const string uiMainMenuXml =
@"<ui>
   <menubar name='MainMenu'>
   	<menu name='PluginMenu' action='ProgressDummyAction'>
       <menuitem action='ShowAll'/>
       <menuitem action='Backups'/>
       <menuitem action='Restores'/>
       <menuitem action='Roll-ups'/>
       <menuitem action='Mirrors'/>
       <menuitem action='AccountMoves'/>
       <menuitem action='IntegrityChecks'/> 
       <menuitem action='DataVerification'/> 
       <separator/>
       <menuitem action='Columns'/>
	    </menu>
  </menubar>
</ui>";

		// Action names
		private const string AN_ACCOUNT_MOVES = "AccountMoves";
		/// <summary>
		/// These action names must match the action attributes in uiXml and uiMainMenuXml.
		/// SetProxy, ToggleAllActions and ALL_ACTION_NAMES look the actions up by these strings.
		/// </summary>
		private const string AN_BACKUPS = "Backups";
		private const string AN_COLUMNS = "Columns";
		private const string AN_MIRRORS = "Mirrors";
		private const string AN_MONTH_ENDS = "Roll-ups";
		private const string AN_RESTORES = "Restores";
		private const string AN_SANITY_CHECKS = "IntegrityChecks";
        private const string AN_D_V = "DataVerification";
        private const string AN_SHOW_ALL = "ShowAll";
		private const string AN_SEARCH = "Search";

        /// <summary>
        /// Built once in CreateUIWidgets. Each StartProgress removes it from the toolbar, and puts
        /// it back at the front only when the server offers more than one region.
        /// </summary>
        private Gtk.ToolItem regionToolItem;
        private Gtk.ComboBox cmbRegions;
        /// <summary>
        /// Action group 0 is allActionsGroup, because it is inserted at position 0. SetProxy and
        /// ToggleAllActions depend on that index to find the toggle actions.
        /// </summary>
        Gtk.UIManager uim;
        Gtk.ActionGroup allActionsGroup;
        Gtk.ActionGroup taskActionGroup;
        /// <summary>
        /// True between a successful StartProgress and the next StopProgress or PauseProgress. It
        /// stops a second connection from starting, and stops an already stopped connection from
        /// being stopped again.
        /// </summary>
        bool startedProgress = false;
        /// <summary>
        /// Replaced by a new connection on every start. The search box's change callback pushes its
        /// filter text to this field.
        /// </summary>
        ProgressInfoConnection piConnection;

        readonly Gtk.Tooltips tooltips = new Gtk.Tooltips();

		// Filters and visibility
		private static List<Func<TreeModel,TreeIter,bool>> ActivityFilters = null;
		/// <summary>
		/// One flag per ProgressStatus value, indexed by the status's integer value.
		/// IsVisibleActivity reads these flags, the toggle handlers write them, and StartProgress
		/// passes this same array to ProgressInfoConnection.
		/// </summary>
		private readonly bool[] visibleActivities = Utils.BoolArrayForEnum (typeof(ProgressStatus));
		private EventHandler showAccountMovesProxy = null;

		/// <summary>
		/// Returned by FilteringUI. Its FilterText is sent to the connection, and its FilterColumns
		/// method is one of the row filters in ActivityFilters.
		/// </summary>
		private Filter searchText = null;

		/// <summary>
		/// The handlers registered in the toggle entries are kept in fields so that setAllProxies
		/// can detach and reattach them around changes made by code.
		/// </summary>
		private EventHandler showAllProxy = null;
		private EventHandler showBackupsProxy = null;
		private EventHandler showMirrorsProxy = null;
		private EventHandler showMonthEndsProxy = null;
		private EventHandler showRestoresProxy = null;
		private EventHandler showSanityChecksProxy = null;
        private EventHandler showDVProxy = null;
        /// <summary>
        /// ShowAll is not in this list, so ToggleAllActions never sets the ShowAll toggle from
        /// inside its own handler.
        /// </summary>
        public static string[] ALL_ACTION_NAMES = { "Backups", "Restores", "Roll-ups", "Mirrors", "AccountMoves", "IntegrityChecks", "DataVerification" };


        // ***************************************************************************************
        // Initialization methods
        // ***************************************************************************************

        void OnFrameworkEvent(object aSrc, FrameworkEventArgs anArgs)
        {
            // A disconnect stops progress outright. The other events each need their own
            // conditions before acting.
            if (anArgs.Id == FrameworkEventId.Disconnect)
            {
                StopProgress();
                return;
            }
            else if (anArgs.Id == FrameworkEventId.Connect)
            {
                // is the File Server column visible wrongly?
                TreeViewColumn fsColumn = GetFileServerColumn();
                // The File Server column should be visible exactly when the user is an admin or a
                // storage admin. A user switch can leave it wrong, and loadTreeColumns reapplies
                // that rule at its end.
                if ((fsColumn != null) && (fsColumn.Visible != (AccountServerManager.ActiveUserIsAdmin ||
                    AccountServerManager.ActiveUserIsStorageAdmin)))
                {
                    // if so, redo the layout
                    loadTreeColumns();
                }

                // restart the progress stuff if currently displayed
                if (activityView != null)
                {
                    // Only restart when the side panel is on screen. StartProgress returns without
                    // doing anything if a connection is already running.
                    if (activityView.IsMapped)
                    {
                        StartProgress();
                    }
                }
            }
            else if (anArgs.Id == FrameworkEventId.AccountMoveCompleted)
            {
                // Only restart progress if the current server has changed
                if (startedProgress && (anArgs.Server.UniqueName == AccountServerManager.Instance.ActiveServer.UniqueName))
                {
                    // Restart progress
                    StopProgress();
                    // StopProgress clears startedProgress first, so this StartProgress builds a
                    // fresh connection against the current server.
                    StartProgress();
                }
            }
            else if (anArgs.Id == FrameworkEventId.SubscriptionLoggedOut)
            {
                // pause it when the subscription gets disconnected
                if (startedProgress && (anArgs.Server.UniqueName == AccountServerManager.Instance.ActiveServer.UniqueName))
                {
                    // Pausing clears the rows and the started flag like a stop, so a later map or
                    // connect starts progress again.
                    PauseProgress();
                }
            }
        }
        
		/// <summary>
		/// Builds the actions and widgets after base initialisation. The framework listener is
		/// attached first, so connect and disconnect events reach OnFrameworkEvent from then on.
		/// </summary>
		public override void start(PluginContext aContext)
		{
			base.start (aContext);

            // listen for any framework callbacks
            aContext.FrameworkListener += new FrameworkEventHandler(OnFrameworkEvent);

            // This creates uim, which getMenuXml's actions, getActionGroups and getToolbar all
            // depend on.
            CreateUIWidgets ();
			HelpUrl = "Progress.html";
		}

		/// <summary>
		/// Stops the connection before saving the column layout, so stopping does not write
		/// half-updated rows that outlive the plugin.
		/// </summary>
		public override void stop()
		{
			// make sure progress is stopped
			StopProgress();
		    // Persists the current column order, widths and visibility into AppSettings.
		    saveTreeColumns();

			base.stop();
		}
		
		public override string getMenuXml ()
		{
			return uiMainMenuXml;
		}
		
		/// <summary>
		/// Returns both the "all-actions" group and the "task-actions" group that backs the
		/// right-click popup.
		/// </summary>
		public override Gtk.ActionGroup[] getActionGroups ()
		{
			return uim.ActionGroups;
		}

		/// <summary>
		/// The first call builds the store, the filter, the sort model and the tree view, and later
		/// calls return the same panel.
		/// </summary>
		public override Gtk.Container getMainPanel ()
		{
			if (m_mainPanel == null)
				m_mainPanel = CreateMainPanel ();
			
			return m_mainPanel;
		}

		public override Gtk.Container getSidePanel ()
		{
			if (m_sidePanel == null)
			{
				m_sidePanel = CreateSidePanel();
			}
			return m_sidePanel;
		}

		/// <summary>
		/// The widget exists only after uim.AddUiFromString(uiXml) has run. CreateUIWidgets first
		/// calls this just after that step, which caches the toolbar.
		/// </summary>
		public override Gtk.Toolbar getToolbar ()
		{
			if (m_toolbar == null)
			{
				m_toolbar = uim.GetWidget ("/ProgressToolbar") as Gtk.Toolbar;
			}

			return m_toolbar;
		}

		/// <summary>
		/// Target of the ProgressDummyAction submenu heading, which has nothing to do when
		/// activated.
		/// </summary>
		static void OnMainMenuDummy (object sender, EventArgs e)
		{
			// do nothing
		}

        private void EnableProxies()
        {
            setAllProxies(true);
        }

        private void DisableProxies()
        {
            setAllProxies(false);
        }

        /// <summary>
        /// Detaches or reattaches every toggle handler. Setting a toggle's Active from code while
        /// handling another toggle then does not call these handlers again.
        /// </summary>
        private void setAllProxies(bool enabled)
        {
            SetProxy(AN_SHOW_ALL, showAllProxy, enabled);
            SetProxy(AN_BACKUPS, showBackupsProxy, enabled);
            SetProxy(AN_RESTORES, showRestoresProxy, enabled);
            SetProxy(AN_MONTH_ENDS, showMonthEndsProxy, enabled);
            SetProxy(AN_MIRRORS, showMirrorsProxy, enabled);
            SetProxy(AN_ACCOUNT_MOVES, showAccountMovesProxy, enabled);
            SetProxy(AN_SANITY_CHECKS, showSanityChecksProxy, enabled);
            SetProxy(AN_D_V, showDVProxy, enabled);
        }

        /// <summary>
        /// Finds the named action in group 0 and casts it to ToggleAction. Every name passed in
        /// belongs to the toggle entries registered in CreateUIWidgets.
        /// </summary>
        private void SetProxy(string actionName, EventHandler handler, bool enabled)
        {
            ToggleAction action = (ToggleAction)uim.ActionGroups[0].GetAction(actionName);

            if (enabled)
            {
                action.Activated += handler;
            }
            else
            {
                action.Activated -= handler;
            }
        }

        /// <summary>
        /// Builds all actions, the UIManager, the toolbar with its search box and region selector,
        /// and the stock icons. The search filter and ActivityFilters are set up here, before
        /// CreateMainPanel installs OnProgressFilter.
        /// </summary>
        private void CreateUIWidgets()
		{
			// The delegates are created before the entries that use them, so the stored fields and
			// the registered handlers are the same objects.
			showAllProxy = new EventHandler (OnShowAll);
			showBackupsProxy = new EventHandler (OnShowBackups); 
			showRestoresProxy = new EventHandler (OnShowRestores); 
			showMonthEndsProxy = new EventHandler (OnShowMonthEnds); 
			showMirrorsProxy = new EventHandler (OnShowMirrors);
			showAccountMovesProxy = new EventHandler (OnShowAccountMoves);
			showSanityChecksProxy = new EventHandler (OnShowSanityChecks); 
            // The last argument of each toggle entry below is its initial Active state. Backups,
            // Mirrors and Data Verification start off, which matches the flags StartProgress
            // clears, and the other toggles start on.
            showDVProxy = new EventHandler(OnshowDVChecks); 

            // This is for the main menu and the toolbar
            ToggleActionEntry[] toggleActions
				= new ToggleActionEntry[] {
                    new ToggleActionEntry(AN_SHOW_ALL, ImageStock.ProgressAll.Name, "_Show All", null, "Show all activities", showAllProxy, true), 
					new ToggleActionEntry(AN_BACKUPS, ImageStock.Backup.Name, "_Backup", null, "Show Backups", showBackupsProxy, false), 
					new ToggleActionEntry(AN_RESTORES, ImageStock.Restore.Name, "_Restore", null, "Show Restores", showRestoresProxy, true), 
					new ToggleActionEntry(AN_MONTH_ENDS, ImageStock.ProgressMonthEnds.Name, "R_oll-ups", null, "Show Roll-ups", showMonthEndsProxy, true), 
					new ToggleActionEntry(AN_MIRRORS, ImageStock.ProgressMirroring.Name, "M_irror", null, "Show Mirroring activity", showMirrorsProxy, false),
					new ToggleActionEntry(AN_ACCOUNT_MOVES, ImageStock.ProgressAccMoves.Name, "_Account Move", null, "Show account moves", showAccountMovesProxy, true),
					new ToggleActionEntry(AN_SANITY_CHECKS, ImageStock.ProgressSanityChk.Name, "Integrity _Check", null, "Show integrity checks", showSanityChecksProxy, true),
                    new ToggleActionEntry(AN_D_V, ImageStock.ProgressSanityChk.Name, "Data Verification", null, "Show Data Verifications", showDVProxy, false)
                };

			// Plain actions: a heading for the Progress submenu and the column customisation
			// dialog.
			ActionEntry[] allActions
				= new ActionEntry[] {
					new ActionEntry ("ProgressDummyAction", "", "_Progress", "", "", OnMainMenuDummy), 
					new ActionEntry (AN_COLUMNS, ImageStock.ProgressColumns.Name, "Customise Columns...|Columns", "", "Customise Columns", OnCustomizeColumns)
			};

            //task actions
            ActionEntry[] taskActions
             = new ActionEntry[] {
                    new ActionEntry("CancelTask", null, "Cancel Task", "", "Cancel Task", OnCancelTask),
					new ActionEntry("StartTask", null, "Start Task", "", "Start Task", OnStartTask),
					new ActionEntry("GoToAccount", null, "Go To Account", "", "Go To Account", OnGoToAccount)
             };

            // Toggle and column actions share one group. The popup's task actions sit in a second
            // group.
            allActionsGroup = new ActionGroup ("all-actions");
			allActionsGroup.Add (toggleActions);
			allActionsGroup.Add (allActions);

            taskActionGroup = new ActionGroup("task-actions");
            taskActionGroup.Add(taskActions);

            uim = new UIManager ();
			// The position matters, because later lookups use ActionGroups[0] to reach the
			// toggles.
			uim.InsertActionGroup (allActionsGroup, 0);
            uim.InsertActionGroup(taskActionGroup, 1);

            // Every action activated through this manager is reported to telemetry before it runs.
            uim.PreActivate += UimOnPreActivate;

            try
			{
                // Errors raised while validating or parsing the UI come out as a GLib.GException,
                // which the catch below logs. The rest of this block is skipped after such an
                // error.
                Utils.ValidateUIManager(uim);
				uim.AddUiFromString (uiXml);

                // adding the search box and changing the filter
			    ToolItem searchToolbar = new ToolItem();
				// The first callback places the filter widget in searchToolbar. The second runs
				// whenever the filter text changes. The integer arguments choose the Account,
				// Activity, Group and Server columns for matching.
				searchText = FilteringUI.CreateFilteringUI ("activity", filter =>
				{
					// add the filter text box to the toolbar
					searchToolbar.Add (filter);
				},
				tooltips, () =>
				{
					// when the filter changes
					// there is no 'Refilter' for the ListStore
					// instead just emit row changed for all the elements
					progressStore.Foreach((m, p, i) =>
					{
					    // A row-changed signal makes the TreeModelFilter re-run its visible
					    // function for that row, which stands in for a refilter on the store.
					    progressStore.EmitRowChanged(p, i);
					    // Returning false lets Foreach go on to the next row, so every row is
					    // re-evaluated.
					    return false;
					});

                    // set the filter for the progress connection
                    piConnection.Filter = searchText.FilterText;
                }, (int)ProgressColumns.Account, (int)ProgressColumns.Activity, (int)ProgressColumns.Group, (int)ProgressColumns.Server);
				
                // The search item and the separators are added after the UI definition's items,
                // which puts them at the end of the toolbar.
                Gtk.Toolbar toolbar = getToolbar();
                toolbar.Add(new SeparatorToolItem());
                toolbar.Add(searchToolbar);

				// The filters are checked in this order: a non-empty group, the activity flag,
				// then the search text. A row is shown only if all three pass.
				ActivityFilters = new List<Func<TreeModel,TreeIter,bool>>(new Func<TreeModel,TreeIter,bool>[]{IsGroupVisible,IsVisibleActivity,this.searchText.FilterColumns});

                // The regions
                regionToolItem = new ToolItem();
                HBox regionsPanel = new HBox(false, 4);
                regionsPanel.PackStart(new Label("Region:"), false, false, 3);
                // A text combo box, so the entries can be added later as plain strings with
                // AppendText.
                cmbRegions = Gtk.ComboBox.NewText();
                regionsPanel.PackStart(cmbRegions, false, false, 1);
                regionToolItem.Add(regionsPanel);
                // Shown with its box now, as the toolbar is shown before the item is added to it.
                regionToolItem.ShowAll();
                toolbar.Add(new SeparatorToolItem());
            }
            catch (glib.GException e)
			{
				// The error is logged and start carries on. Icons are still registered, but
				// anything after the failing step in the block above was not created.
				logger.Error (e, string.Format("Error: {0}", e.Message));
			}
        
            // Other UI
			CreateIconSets();

        }

        /// <summary>
        /// Actions whose name contains "menu" in any letter case are not reported. A null label is
        /// recorded as "EmptyAction", and a missing group as "No ActionGroup".
        /// </summary>
        private void UimOnPreActivate(object o, PreActivateArgs args)
        {
            if (!args.Action.Name.ToLowerInvariant().Contains("menu")) // do not log menu activations, only actual actions.
            {
                TelemetryHelper.RecordAction(args.Action.Label ?? "EmptyAction",
                    args.Action.Name,
                    args.Action.ActionGroup?.Name ?? "No ActionGroup");
            }
        }

        /// <summary>
        /// Cancels the selected backup, restore or roll-up task.
        /// </summary>
        private void OnCancelTask(object sender, EventArgs e)
        {
            // Column indices follow the AppendValues order in OnProgressMessageEvent. Column 8 is
            // the server key, 1 the activity text, 7 the status integer, 9 the value appended from
            // evt.Guid, and 11 the value appended from evt.TaskId. The variable named account
            // therefore holds the activity name, so the prompt reads, for example, "cancel the
            // Backup task on StorageServer X".
            TreeIter iter;
            TreeModel model;
            if (progressView.Selection.GetSelected(out model, out iter))
            {
                string server = (string) model.GetValue(iter, 8);
                string account = (string) model.GetValue(iter, 1);
                int type = (int) model.GetValue(iter, 7);
                string userName = (string)model.GetValue(iter, 9);
                string guid = (string) model.GetValue(iter, 11);

                ResponseType response;
                string confirmation = string.Format(
                    "Are you sure you want to cancel the {0} task on StorageServer {1}?", account, server);
                // The code marks status 4 as a backup, and status 5 gets a warning about the
                // restore agent. Every other status gets a plain confirmation.
                if (type == 4) // backup
                {
                    response = DialogUtils.ShowDialog(MainWindow, MessageType.Warning, ButtonsType.YesNo,
                        confirmation + "\n\nThis may cause the Backup Client to retry the backup in a few minutes.", false, false);
                }
                else if (type == 5)
                {
                    response = DialogUtils.ShowDialog(MainWindow, MessageType.Warning, ButtonsType.YesNo,
                        confirmation + "\n\nThis will abort the connection between the Storage Platform and the restore agent.", false, false);
                }
                else
                {
                    response = DialogUtils.ConfirmDialog(MainWindow, confirmation);
                }

                if (response == ResponseType.Yes)
                {
                    try
                    {
                        // The task is stopped on the row's own server using the active server's
                        // credentials. With a blank column 11, all tasks of this status for the
                        // column-9 value are stopped. Otherwise only the task with that id is
                        // stopped. Any failure is shown as an error dialog.
                        AccountServerInfo activeServer = AccountServerManager.Instance.ActiveServer;
                        FSServiceXmlRPC fsUtil = new FSServiceXmlRPC(server, activeServer.UserName, activeServer.Password, activeServer.ProxyUrl, false, null);
                        if (string.IsNullOrWhiteSpace(guid))
                        {
                            fsUtil.StopTasks(type, userName, true);
                        }
                        else
                        {
                            fsUtil.StopTask(guid, true);
                        }
                    }
                    catch (Exception ex)
                    {
                        DialogUtils.ShowErrorDialog(MainWindow, Utils.GetExceptionMessage(ex));
                    }
                }
            }
        }

        /// <summary>
        /// Opens Control on the selected Group and Account
        /// </summary>
        private void OnGoToAccount(object sender, EventArgs e)
        {
            // Fires GoToAccount with a title joined from the group (column 3) and the account
            // (column 4). For example, "GroupA" and "Acct1" give "GroupA\Acct1". Nothing happens
            // when no row is selected.
            TreeIter iter;
            TreeModel model;
            if (progressView.Selection.GetSelected(out model, out iter))
            {
                string group = (string)model.GetValue(iter, 3);
                string account = (string)model.GetValue(iter, 4);
                FrameworkEventArgs e2 = new FrameworkEventArgs(new ServerInfo{Title = (group + "\\" + account)}, FrameworkEventId.GoToAccount);
                m_context.FireFrameworkEvent(e2);
            }
        }


        /// <summary>
        /// Starts the selected backup, restore or roll-up task.
        /// </summary>
        private void OnStartTask(object sender, EventArgs e)
        {
            // Only rows that carry a task file (column 10) can be started, matching the popup,
            // which hides Start Task for other rows. The file name is sent to the row's server
            // with an empty second argument.
            TreeIter iter;
            TreeModel model;
            if (progressView.Selection.GetSelected(out model, out iter))
            {
                string server = (string)model.GetValue(iter, 8);
                string taskFile = (string)model.GetValue(iter, 10);
                if (taskFile != null)
                {
                    try
                    {
                        AccountServerInfo activeServer = AccountServerManager.Instance.ActiveServer;
                        FSServiceXmlRPC fsUtil = new FSServiceXmlRPC(server, activeServer.UserName, activeServer.Password, activeServer?.ProxyUrl, false, null);
                        fsUtil.StartTasks(taskFile, "");
                    }
                    catch (Exception ex)
                    {
                        DialogUtils.ShowErrorDialog(MainWindow, Utils.GetExceptionMessage(ex));
                    }
                }
            }
        }

        /// <summary>
        /// For users who are not admins, the File Server column is hidden from the dialog by
        /// blanking its title. Its saved Visible flag is remembered, and once the dialog closes and
        /// the layout is saved, the column is hidden again, its title restored and the remembered
        /// flag written back.
        /// </summary>
        private void OnCustomizeColumns(object sender, EventArgs e)
        {

            bool visible = false;
            string oldTitle = null;
            TreeViewColumn fsColumn = GetFileServerColumn();

            // if this is not an admin user lets remove FileServer column
            if ((fsColumn != null) && (!AccountServerManager.ActiveUserIsAdmin) && (!AccountServerManager.ActiveUserIsStorageAdmin))
            {
                // Enum.IsDefined skips saved entries whose names are not ProgressColumns members,
                // so Enum.Parse never throws here.
                foreach (TreeSetting setting in AppSettings.Instance.progressTree)
                {
                    if (Enum.IsDefined(typeof(ProgressColumns), setting.ColName))
                    {
                        int key = (int)Enum.Parse(typeof(ProgressColumns), setting.ColName);
                        if (key == (int)ProgressColumns.FileServer)
                        {
                            visible = setting.Visible;
                            break;
                        }
                    }
                }

                // make sure it doesn't show in the dialog.
                oldTitle = fsColumn.Title;
                fsColumn.Title = string.Empty;
            }


            // Run blocks until the dialog closes. Restore Defaults inside the dialog resets the
            // layout through OnRestoreDefaultColumns.
            using (TreeViewColumnDialog colDlg = new TreeViewColumnDialog(_("Customize_Columns"), MainWindow, progressView))
            {
                colDlg.OnRestoreDefaults += this.OnRestoreDefaultColumns;
                colDlg.Show();
                colDlg.Run();
                colDlg.Destroy();
            }

            // The layout is saved while the column may still be in the state the dialog left. The
            // loop below then resets only its Visible flag in memory.
            saveTreeColumns();

            // if we should be hiding the column let's do that. 
            if ((fsColumn != null) && (!AccountServerManager.ActiveUserIsAdmin) && (!AccountServerManager.ActiveUserIsStorageAdmin))
            {
                fsColumn.Visible = false;

                // An empty remembered title means nothing was blanked, so there is nothing to
                // restore.
                if (oldTitle != null && oldTitle != "")
                {
                    fsColumn.Title = oldTitle;
                }

                // One bad entry is logged and skipped, so the other settings are still checked.
                foreach (TreeSetting columnSetting in AppSettings.Instance.progressTree)
                {
                    try
                    {
                        if (Enum.IsDefined(typeof(ProgressColumns), columnSetting.ColName))
                        {
                            int colKey = (int)Enum.Parse(typeof(ProgressColumns), columnSetting.ColName);
                            if (colKey == (int)ProgressColumns.FileServer)
                            {
                                columnSetting.Visible = visible;
                                break;
                            }
                        }

                    }
                    catch (Exception ex)
                    {
                        logger.Error(ex, "Error AppSettings progressTree: " + ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// finds the fileserver column so we can make it readonly.
        /// </summary>
        /// <returns></returns>
        private TreeViewColumn GetFileServerColumn()
        {
            // The column is matched by its sort id rather than its position, because columns can
            // be reordered and layouts reloaded. Returns null before the main panel exists or when
            // no column matches.
            TreeViewColumn fsColumn = null;

            if (progressView != null)
            {
                foreach (global::Gtk.TreeViewColumn col in progressView.Columns)
                {
                    if (col.SortColumnId == (int)ProgressColumns.FileServer)
                    {
                        fsColumn = col;
                        break;
                    }
                }
            }

            return fsColumn;
        }

        /// <summary>
        /// Writes the default layout into the settings, then reapplies it to the view, which also
        /// enforces the File Server role rule.
        /// </summary>
        private void OnRestoreDefaultColumns()
        {
            storeDefaultColumns();
            loadTreeColumns();
        }


        /// <summary>
        /// Looks up a localised string by key through ResMan.
        /// </summary>
        private static string _(string key)
        {
            return ResMan.GetString(key);
        }


        /// <summary>
        /// Does nothing before the main panel exists, so a stop before the panel was ever shown
        /// leaves the saved layout untouched.
        /// </summary>
        private void saveTreeColumns()
        {
            if (progressView != null)
            {
                progressView.StoreColumnSettings(AppSettings.Instance.progressTree, typeof(ProgressColumns));
            }
        }

        /// <summary>
        /// Settings that have no ServerType entry get one inserted at the front as visible, so the
        /// icon column is placed first. After the layout loads, the File Server column's visibility
        /// follows the user's role, whatever the saved flag says.
        /// </summary>
        private void loadTreeColumns()
        {
            if (progressView != null)
            {
                bool showServerType = false;
                foreach (TreeSetting s in AppSettings.Instance.progressTree)
                {
                    if (s.ColName.Equals("ServerType"))
                    {
                        showServerType = true;
                        break;
                    }
                }
                if (!showServerType)
                {
                    AppSettings.Instance.progressTree.Insert(0, new TreeSetting { ColName = "ServerType", Visible = true });
                }
                progressView.LoadColumnSettings(AppSettings.Instance.progressTree, typeof(ProgressColumns));
            }

            TreeViewColumn fsColumn = GetFileServerColumn();
            if (fsColumn != null)
            {
                // make the file server column read only...
                fsColumn.Visible = AccountServerManager.ActiveUserIsAdmin || AccountServerManager.ActiveUserIsStorageAdmin;
            }
        }

        /// <summary>
        /// Overwrites the settings list with the view's default layout. The caller must call
        /// loadTreeColumns to show it.
        /// </summary>
        private void storeDefaultColumns()
        {
            if (progressView != null)
            {
                progressView.RestoreDefaultColumnSettings(AppSettings.Instance.progressTree, typeof(ProgressColumns));
            }
        }

        /// <summary>
        /// Loads each image from the plugin's image folder and registers it under its stock name in
        /// a factory added to the defaults. That lets the toolbar, menus and cell renderers refer
        /// to the images by stock id. A missing file makes ReadAllBytes throw, and this method does
        /// not catch it.
        /// </summary>
        private void CreateIconSets()
		{
			// create a new IconSet from the file on disk
			ImageStock[] stocks = {
				ImageStock.Refresh,
				ImageStock.ProgressAll,
				ImageStock.ProgressMonthEnds,
				ImageStock.ProgressMirroring,
				ImageStock.ProgressAccMoves,
				ImageStock.ProgressSanityChk,
				ImageStock.ProgressColumns,
                ImageStock.ProgressFilter,
                ImageStock.FileServer,
                ImageStock.MirrorServer
			};
			
			string imageDir = getImageDir ();
			
			gtk.IconFactory icf = new gtk.IconFactory();
			
			foreach (ImageStock stock in stocks)
			{
				string imgPath = System.IO.Path.Combine(imageDir, stock.Filename);
				
				var bytes = System.IO.File.ReadAllBytes(imgPath);

				var pixbuf = new Pixbuf(bytes);
				
				IconSet set = new IconSet (pixbuf);

				icf.Add(stock.Name, set);
			}
			
			icf.AddDefault();
		}

		/// <summary>
		/// The side panel's store holds four columns: display label, count, ProgressStatus and
		/// colour string. The count column is coloured by RenderCountColumn.
		/// </summary>
		private Container CreateSidePanel()
        {
			ScrolledWindow sw = new ScrolledWindow ();
			sw.ShadowType = Gtk.ShadowType.EtchedIn;
			sw.SetPolicy (PolicyType.Automatic, PolicyType.Automatic);
	
			activityStore = new ListStore(typeof(string), typeof(int), typeof(ProgressStatus), typeof(string));
			activityView = new A5TreeView(activityStore) { EnableSearch = false };


            // Current Activity
            CellRendererText activityRenderer = new CellRendererText { Xpad = 10 };
		    TreeViewColumn actColumn = new TreeViewColumn { Title = "Current Activity"};
            actColumn.PackStart(activityRenderer, true);
            actColumn.SetAttributes(activityRenderer, new object[] { "text", 0 });
            actColumn.SortColumnId = 0;
            actColumn.Resizable = false;
            activityView.AppendColumn(actColumn);

			CellRendererText cr = new CellRendererText{ Xalign = 1f };
			TreeViewColumn col = new TreeViewColumn {Title = String.Empty};
			col.PackStart (cr, true);
			col.SetAttributes (cr, new object[] { "text", 1 });
			col.SortColumnId = 1;
			col.Resizable = false;
            col.Sizing = TreeViewColumnSizing.GrowOnly;
            col.SetCellDataFunc(cr, RenderCountColumn);
			activityView.AppendColumn (col);

           
            activityView.HeadersVisible = true;
			// The counters are read-only, so rows cannot be selected.
			activityView.Selection.Mode = SelectionMode.None;

			// The rows are fixed, one per status with its own colour plus "Other".
			// UpdateCountersView finds each row's counter through the status in column 2.
			activityStore.Clear ();
			activityStore.AppendValues (AN_BACKUPS, 0, ProgressStatus.Backup, ActivityColors.BACKUPS);
			activityStore.AppendValues (AN_RESTORES, 0, ProgressStatus.Restore, ActivityColors.RESTORES);
			activityStore.AppendValues (AN_MONTH_ENDS, 0, ProgressStatus.Rollup, ActivityColors.MONTH_ENDS);
			activityStore.AppendValues (AN_MIRRORS, 0, ProgressStatus.Mirror, ActivityColors.MIRRORS);
			activityStore.AppendValues ("Account Moves", 0, ProgressStatus.AccountMove, ActivityColors.ACCOUNT_MOVES);
			activityStore.AppendValues ("Integrity Checks", 0, ProgressStatus.IntegrityCheck, ActivityColors.SANITY_CHECKS);
            activityStore.AppendValues(AN_D_V, 0, ProgressStatus.DataVerification, ActivityColors.DATA_VERIFICATION);

            activityStore.AppendValues("Other", 0, ProgressStatus.Other, ActivityColors.OTHER);

           
            sw.Add(activityView);

            sw.ShowAll();

		    return sw;
        }

		/// <summary>
		/// Only a right click (button 3) with a row selected opens the task popup. Start Task is
		/// hidden when the row has no task file in column 10.
		/// </summary>
		private void OnProgressViewButtonRelease(object o, ButtonReleaseEventArgs e)
		{
			if (e.Event.Button != 3) return;

			// get the value of the selected item and accordingly choose which iteams to enable
			TreeIter iter;
			TreeModel model;
			if (this.progressView.Selection.GetSelected(out model, out iter))
			{
				string taskFile = (string)model.GetValue(iter, 10);

				Menu popup = uim.GetWidget("/TaskPopup") as Menu;
				MenuItem startTask = uim.GetWidget("/TaskPopup/StartTask") as MenuItem;
				startTask.Visible = taskFile != null;

                popup?.Popup(); 
			}
		}

		/// <summary>
		/// Column 5 holds the percentage. A negative value hides the bar: -1 draws nothing, while
		/// 42 draws a bar at 42.
		/// </summary>
		private static void ProgressData(TreeViewColumn tree_column, CellRenderer cell, TreeModel tree_model, TreeIter iter)
		{
			CellRendererProgress rp = (CellRendererProgress)cell;

			Int32 i = (int)tree_model.GetValue(iter, 5);
			rp.Visible = (i >= 0);
			
			if (rp.Visible)
				rp.Value = i;
		}

		/// <summary>
		/// The Activity text takes the colour of the row's status from column 7, through
		/// ActivityColors.valueOf.
		/// </summary>
		private static void RenderMainPanelTextColumn (TreeViewColumn column, CellRenderer cell, TreeModel model, TreeIter iter)
		{
		    var status = (ProgressStatus)(int)model.GetValue(iter, 7);
            var cr = (CellRendererText)cell;

            cr.Foreground = ActivityColors.valueOf(status);
		}

		/// <summary>
		/// A count above zero uses the row's colour from column 3. Zero is drawn in black, so idle
		/// activities look the same.
		/// </summary>
		private static void RenderCountColumn (TreeViewColumn column, CellRenderer cell, TreeModel model, TreeIter iter)
		{
			int i = (int)model.GetValue(iter, 1);
			CellRendererText cr = (CellRendererText)cell;

			if (i > 0)
			{
			    var colorString = (string)model.GetValue(iter, 3);
                cr.Foreground = colorString;
			}
			else
			{
				cr.Foreground = "#000000";
			}

		}

        /// <summary>
        /// Shared comparator for every store column and the default sort. It reads the store's
        /// current sort column and uses column 1 when that id is negative. A null first value
        /// returns 1 when ascending and -1 when descending, and a null second value the reverse.
        /// Otherwise both values are compared as strings, numbers included, through
        /// NaturalStringComparer. Any exception is logged and the pair is treated as equal.
        /// </summary>
        private int OnDefaultCompare(TreeModel model, TreeIter a, TreeIter b)
        {
            Int32 col;
            SortType order;
            ((ListStore)model).GetSortColumnId(out col, out order);

            if (col < 0)
            {
                col = 1; // Activity
            }

            try
            {
                var valA = model.GetValue(a, col);
                if (valA == null)
                {
                    return order == SortType.Ascending ? 1 : -1;
                }
                var valB = model.GetValue(b, col);
                if (valB == null)
                {
                    return order == SortType.Ascending ? -1 : 1;
                }

                return NaturalStringComparer.Compare(valA.ToString(), valB.ToString());
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Error: " + col + ex.Message);
            }

            // all else fails
            return 0;
        }

		/// <summary>
		/// The twelve store columns, in order, are: server type, activity, display name, group,
		/// account, percentage, message, status, server key, guid, task file and task id.
		/// OnProgressMessageEvent appends values in exactly this order, and the handlers read cells
		/// by these indices.
		/// </summary>
		private Container CreateMainPanel()
		{
			// Set all filters visible
			SetAllActivityVisibilities(true);

			// Build the model
            progressStore = new ListStore(typeof(Int32), typeof(string), typeof(string),typeof(string),typeof(string), 
                typeof(Int32),typeof(string), typeof(Int32),typeof(string),typeof(string),typeof(string),typeof(string));

		    // The same comparator is registered for the default sort and for each column, so every
		    // column sorts through the same null and string rules.
		    progressStore.DefaultSortFunc = OnDefaultCompare;

		    for (int sortCol = 0; sortCol < progressStore.NColumns; sortCol++)
		    {
                progressStore.SetSortFunc(sortCol, OnDefaultCompare);
		    }
            
            // Rows start sorted by the File Server column in ascending order.
            progressStore.SetSortColumnId((int)ProgressColumns.FileServer, SortType.Ascending);

            // Visibility is decided row by row through OnProgressFilter, which depends on
            // ActivityFilters being built in CreateUIWidgets beforehand.
            progressFilter = new TreeModelFilter(progressStore, null) {VisibleFunc = OnProgressFilter};

			TreeModelSort model = new TreeModelSort(progressFilter);
		
			progressView = new A5TreeView(model) { EnableSearch = false, Reorderable = true };

		    progressView.Selection.Mode = SelectionMode.Single;
			// The right-click popup and row activation both read the current selection rather than
			// the event's path.
			progressView.ButtonReleaseEvent += OnProgressViewButtonRelease;
			progressView.RowActivated += OnProgressViewRowActivated;

            CellRendererText textRenderer = new CellRendererText();
		    CellRendererPixbuf iconRenderer = new CellRendererPixbuf();

		    // Append the icon column
			var col = new TreeViewColumn {SortColumnId = (int)ProgressColumns.ServerType, Reorderable = true, Resizable = false};
            col.PackStart(iconRenderer, false);
            progressView.AppendColumn(col);
		    TreeCellDataFunc cellDataFunc = OnTreeCellDraw;
		    col.SetCellDataFunc(col.CellRenderers[0], cellDataFunc);
		    col.Reorderable = true;

            // Activity column
            col = new TreeViewColumn("Activity", textRenderer, "text", (int) ProgressColumns.Activity)
                {
                    SortColumnId = (int) ProgressColumns.Activity,
                    Reorderable = true,
                    Resizable = true
                };
			// Text comes from the Activity column, and the data function then sets only the
			// colour.
			col.SetCellDataFunc(textRenderer, RenderMainPanelTextColumn);
			progressView.AppendColumn(col);

			// File Server
			col = new TreeViewColumn ("Server", new CellRendererText (), "text", (int)ProgressColumns.FileServer);
			col.SortColumnId = (int)ProgressColumns.FileServer;
			col.Reorderable = true;
			col.Resizable = true;
			progressView.AppendColumn (col);

			// Group column
			col = new TreeViewColumn ("Group", new CellRendererText (), "text", (int)ProgressColumns.Group);
			col.SortColumnId = (int)ProgressColumns.Group;
            col.Reorderable = true;
			col.Resizable = true;
			// Fixed sizing with a minimum width keeps long group names from resizing the column as
			// rows change.
			col.MinWidth = 400;
			col.Sizing = TreeViewColumnSizing.Fixed;
			progressView.AppendColumn (col);

			// Account column
			col = new TreeViewColumn ("Account", new CellRendererText (), "text", (int)ProgressColumns.Account);
			col.SortColumnId = (int)ProgressColumns.Account;
			col.Reorderable = true;
			col.Resizable = true;
			col.MinWidth = 150;
			col.Sizing = TreeViewColumnSizing.Fixed;
			progressView.AppendColumn (col);

			// Progress Column
			CellRendererProgress cpr = new CellRendererProgress ();

			// No attribute is mapped here. ProgressData fills each cell from column 5.
			col = new TreeViewColumn ("Progress", cpr); 
			col.SetCellDataFunc(cpr, ProgressData);
			col.SortColumnId = (int)ProgressColumns.Progress;
			col.Reorderable = true;
			col.Resizable = true;
			col.MinWidth = 100;
			progressView.AppendColumn (col);

			// Description column
			col = new TreeViewColumn ("Description", new CellRendererText (), "text", (int)ProgressColumns.Description);
			col.SortColumnId = (int)ProgressColumns.Description;
			col.Reorderable = true;
			col.Resizable = true;
			progressView.AppendColumn (col);

			ScrolledWindow sw = new ScrolledWindow ();
			sw.ShadowType = Gtk.ShadowType.EtchedIn;
			sw.Add (progressView);
			// Progress runs only while the panel is on screen. Switching away stops the
			// connection, and switching back starts a new one.
			sw.Mapped += new EventHandler (OnMapped);
			sw.Unmapped += new EventHandler (OnUnmapped);

		    sw.ShowAll();
            
            // On first use, with no saved layout, defaults are written before loading, so
            // loadTreeColumns always has entries to apply.
            if (AppSettings.Instance.progressTree.Count == 0)
            {
                storeDefaultColumns();
            }
            loadTreeColumns();

            return sw;
		}

        /// <summary>
        /// Column 0 holds a NodeType as an int, which Utils.GetIconName turns into a stock id
        /// registered by CreateIconSets.
        /// </summary>
        private void OnTreeCellDraw(TreeViewColumn tree_column, CellRenderer cell, TreeModel tree_model, TreeIter iter)
        {
            var imageNameNumber = (int)tree_model.GetValue(iter, 0);
            ((CellRendererPixbuf)cell).StockId = Utils.GetIconName((NodeType)imageNameNumber);
        }

        /// <summary>
        /// Activating a row with a non-null value in column 2 fires ControlSelected for that
        /// server. Column 2 holds the display name appended from the event collection. Any error,
        /// such as a name GetServerInfo cannot split, is logged and ignored.
        /// </summary>
        void OnProgressViewRowActivated(object o, RowActivatedArgs args)
        {
            try
            {
                TreeModel model;
                TreeIter iter;

                progressView.Selection.GetSelected(out model, out iter);

                if (iter.Equals(TreeIter.Zero)) return;

                var server = model.GetValue(iter, 2) as String;

                if (server != null)
                {
                    NodeType type = (NodeType)model.GetValue(iter, 0);
                    m_context.FireFrameworkEvent(new FrameworkEventArgs(GetServerInfo(server, type), FrameworkEventId.ControlSelected));
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Error: " + ex.Message);
            }
        }

        /// <summary>
        /// A key equal to the active server's IpPort returns the active server object itself.
        /// Otherwise the key is split at ':' into a new ServerInfo that copies the active
        /// credentials and proxy setting. For example, "hostA:9000" gives Ip "hostA" and Port
        /// "9000". A key without ':' makes ipSplit[1] throw.
        /// </summary>
        private ServerInfo GetServerInfo(string ipPort, NodeType serverType)
        {
            AccountServerInfo active = AccountServerManager.Instance.ActiveServer;

            if (ipPort == active.IpPort)
                return active;

            string[] ipSplit = ipPort.Split(':');
            return new ServerInfo{ Ip = ipSplit[0], Port = ipSplit[1], Type = serverType, 
                UserName = active.UserName, Password = active.Password, BearerToken = active.BearerToken,
                ProxySsViaAs = active.ProxySsViaAs};
        }


        void OnMapped (object sender, EventArgs e)
		{
			StartProgress ();
		}

		void OnUnmapped (object sender, EventArgs e)
		{
			StopProgress ();
		}

		/// <summary>
		/// Applies one full snapshot of progress events. First, existing rows are updated or
		/// removed. Then events left unmatched are appended, and the counters are refreshed. While
		/// the side panel is hidden, the store is only cleared. StopProgress passes an empty
		/// collection, which removes every row and sets all counters to zero.
		/// </summary>
		private void OnProgressMessageEvent(object sender, ProgressEventArgs e)
		{
			if (this.activityView == null || !this.activityView.IsMapped)
			{
				if (this.progressStore != null)
					this.progressStore.Clear ();
				return;
			}

		    TreeIter iter;
			Boolean isIter = this.progressStore.GetIterFirst (out iter);
			while (isIter)
			{
				Boolean found = false;

				// Rows with an empty group never find a match, so they are removed.
				var groupName = (string)this.progressStore.GetValue(iter, (int)ProgressColumns.Group);
				if (this.GroupVisible(groupName))
                {
                    var serverName = (string)this.progressStore.GetValue(iter, (int)ProgressColumns.Server);
                    // A server key starting with this prefix is looked up under the active
                    // server's IpPort instead.
                    if (serverName.StartsWith("0.0.0.0"))
                    {
                        serverName = AccountServerManager.Instance.ActiveServer.IpPort;
                    }
                    ProgressEvents events;
					// A row matches the first event with the same status, group and account. That
					// event is updated into the row and then removed from the list, so the append
					// pass below adds only events that matched no row.
					if (e.progressEventsCollection.TryGetValue(serverName, out events) && (events.Count > 0))
					{
                        var status = (ProgressStatus)this.progressStore.GetValue(iter, (int)ProgressColumns.Status);
                        var account = (string)this.progressStore.GetValue(iter, (int)ProgressColumns.Account);
                        for (var i = 0; i < events.Count; i++)
						{
							var evt = events[i];
							if (evt.Status.Equals(status) && evt.Group.Equals(groupName) && evt.Account.Equals(account))
							{
								found = true;
							    this.progressStore.SetValue(iter, (int)ProgressColumns.Progress, evt.Percentage);
                                this.progressStore.SetValue(iter, (int)ProgressColumns.Description, evt.Message);
                                this.progressStore.SetValue(iter, (int)ProgressColumns.Uuid, evt.Guid);
								this.progressStore.SetValue(iter, (int)ProgressColumns.TaskFile, evt.TaskFile);
								this.progressStore.SetValue(iter, (int)ProgressColumns.TaskId, evt.TaskId);
								events.RemoveAt(i);
								break;
							}
						}
					}
				}

				// ListStore.Remove moves the iterator to the next row, or makes it invalid after
				// the last row. IterIsValid then decides whether the loop goes on.
				if (found) isIter = this.progressStore.IterNext (ref iter);
				else
				{
					this.progressStore.Remove (ref iter);
					isIter = this.progressStore.IterIsValid (iter);
				}
			}

            // The "totals" key holds summary counts for the side panel, not task rows, so it is
            // kept aside rather than appended.
            ProgressEvents totals = null;
			// Add any new events to the model
			foreach (KeyValuePair<string, ProgressEvents> kvp in e.progressEventsCollection)
			{
				if (kvp.Key.Equals ("totals"))
				{
					totals = kvp.Value;
					continue;
				}

				foreach (ProgressEvent evt in kvp.Value)
				{
					// Events without a group are dropped here, as well as rejected by the filter.
					if (!this.GroupVisible (evt.Group))
						continue;
					
					// For example, if the store holds a Backup row for GroupA/Acct1 and a Mirror
					// row for GroupB/Acct2, and the snapshot has Backup GroupA/Acct1 and Restore
					// GroupA/Acct3, then the Backup row is updated, the Mirror row is removed and
					// a Restore row is appended.
					this.progressStore.AppendValues (kvp.Value.ServerType, StatusToActivity(evt.Status),
					                                 kvp.Value.DisplayName, evt.Group, evt.Account,
					                                 evt.Percentage, evt.Message, (int)evt.Status, kvp.Key,
					                                 evt.Guid, evt.TaskFile, evt.TaskId);
				}
			}
			
			// Server-supplied totals take precedence. Without them, the counters are counted from
			// the rows now in the store.
			if (totals != null)
				UpdateCountersView (totals);
			else
				UpdateCountersView ();
		}

		/// <summary>
		/// This covers every status, including Other, which no individual toggle controls.
		/// </summary>
		private void SetAllActivityVisibilities (bool visible)
		{
		    for (int i = 0; i < visibleActivities.Length; i++)
			{
				visibleActivities[i] = visible;
			}
		}

		/// <summary>
		/// Sets every activity flag to ShowAll's state and moves each activity toggle to match,
		/// with the handlers detached. Changing those toggles therefore does not call
		/// ToggleActivity once per activity.
		/// </summary>
		private void OnShowAll (object sender, EventArgs e)
		{
			DisableProxies ();
			
			try
			{
				bool visible = ((ToggleAction)sender).Active;
				SetAllActivityVisibilities (visible);
				ToggleAllActions(visible);
				progressFilter.Refilter ();
				
			}
			finally
			{
				EnableProxies ();
			}
		}

		/// <summary>
		/// Changes one flag and refilters. Proxies are detached meanwhile, so nothing set during
		/// the refilter calls back into the toggle handlers.
		/// </summary>
		private void ToggleActivity (ProgressStatus activity, bool enable) 
		{
			DisableProxies ();
			
			try
			{
				visibleActivities[(int)activity] = enable;
				progressFilter.Refilter ();
				
			}
			finally
			{
				EnableProxies ();
			}
		}

		/// <summary>
		/// Each per-activity handler passes its toggle's new Active state to ToggleActivity for its
		/// own status.
		/// </summary>
		private void OnShowBackups (object sender, EventArgs e)
		{
			bool enable = ((ToggleAction)sender).Active;
			ToggleActivity (ProgressStatus.Backup, enable);
		}
		
		private void OnShowRestores (object sender, EventArgs e)
		{
			bool enable = ((ToggleAction)sender).Active;
			ToggleActivity (ProgressStatus.Restore, enable);
		}
		
		private void OnShowMonthEnds (object sender, EventArgs e)
		{
			bool enable = ((ToggleAction)sender).Active;
			ToggleActivity (ProgressStatus.Rollup, enable);
		}
		
		private void OnShowMirrors (object sender, EventArgs e)
		{
			bool enable = ((ToggleAction)sender).Active;
			ToggleActivity (ProgressStatus.Mirror, enable);
		}
		
		private void OnShowAccountMoves (object sender, EventArgs e)
		{
			bool enable = ((ToggleAction)sender).Active;
			ToggleActivity (ProgressStatus.AccountMove, enable);
		}

		private void OnShowSanityChecks (object sender, EventArgs e)
		{
			bool enable = ((ToggleAction)sender).Active;
			ToggleActivity (ProgressStatus.IntegrityCheck, enable);
		}

        private void OnshowDVChecks(object sender, EventArgs e)
        {
            bool enable = ((ToggleAction)sender).Active;
            ToggleActivity(ProgressStatus.DataVerification, enable);
        }

        /// <summary>
        /// Only a null or empty group counts as hidden.
        /// </summary>
        private bool GroupVisible (string groupName)
		{
			return (!string.IsNullOrEmpty(groupName));
		}

		/// <summary>
		/// Creates a new connection for the active server when none is running. This rebuilds the
		/// region selector, clears three default-off activity flags and subscribes to progress
		/// messages. Failures are shown as dialogs, and startedProgress stays false so the next map
		/// or connect tries again.
		/// </summary>
		private void StartProgress()
		{
		    try
		    {
		        // Recorded on every call, even when progress is already running and nothing else
		        // happens.
		        TelemetryHelper.RecordAction("ActivityOn", "startActivity", "ProgressView");

                if (!startedProgress)
		        {
                    AccountServerInfo activeServer = AccountServerManager.Instance.ActiveServer;

                    // The previous connection no longer follows the region box, so filling the
                    // box below cannot restart it.
                    if (piConnection != null)
                        cmbRegions.Changed -= piConnection.OnRegionChanged;

                    Toolbar toolBar = getToolbar();
                    // The region item is always taken off first, and put back below only when
                    // there is a choice of regions.
                    toolBar.Remove(regionToolItem);

                    RegionProperties chosenRegion = null;
                    if (activeServer.HasCapability(Capabilities.Regions))
                    {
                        try
                        {
                            // Regions are fetched once per server object and cached on it, sorted
                            // by name. Later starts reuse that cached list.
                            if (activeServer.Regions == null)
                            {
                                AsStorageApi storageStickApi = new AsStorageApi(activeServer);
                                activeServer.Regions = storageStickApi.GetRegions().ToList();
                                activeServer.Regions.Sort((x, y) => NaturalStringComparer.Compare(x.Name, y.Name));
                            }

                            // Load the regions
                            if (activeServer.Regions.Count > 1)
                            {
                                // A new model drops the previous server's entries before the list
                                // is refilled.
                                cmbRegions.Model = new ListStore(typeof (string));
                                int active = -1;
                                int index = 0;
                                foreach (RegionProperties regionProperties in activeServer.Regions)
                                {
                                    cmbRegions.AppendText(regionProperties.Name);

                                    if (!string.IsNullOrEmpty(activeServer.DefaultRegion))
                                    {
                                        // The default region is matched by name, ignoring case.
                                        // Without a default, the region whose DNS appears in the
                                        // server URL is chosen. The last match wins, and -1 leaves
                                        // nothing selected. For example, with regions "East" and
                                        // "West" and default "west", active becomes 1.
                                        if (activeServer.DefaultRegion.Equals(regionProperties.Name,
                                            StringComparison.OrdinalIgnoreCase))
                                        {
                                            chosenRegion = regionProperties;
                                            active = index;
                                        }
                                    }
                                    else if (activeServer.Url.Contains(regionProperties.DNS))
                                    {
                                        chosenRegion = regionProperties;
                                        active = index;
                                    }
                                    index++;
                                }

                                cmbRegions.Active = active;

                                // First on the toolbar: at its end the box lies beyond the width
                                // of a usual window, where the overflow menu cannot offer it.
                                toolBar.Insert(regionToolItem, 0);
                            }
                        }
                        catch (Exception e)
                        {
                            // Region errors are only logged, and the connection below still starts
                            // without a region URL.
                            logger.Error(e, "ProgressView - StartActivity: Could not enable regions: " + e.Message);
                        }
                    }

                    // Each start hides Backup, Mirror and Data Verification again before the flags
                    // go to the connection.
                    visibleActivities[(int)ProgressStatus.Backup] = false;
		            visibleActivities[(int)ProgressStatus.Mirror] = false;
                    visibleActivities[(int)ProgressStatus.DataVerification] = false;

                    piConnection = new ProgressInfoConnection(activeServer, visibleActivities);
                    piConnection.OnProgressMessage += OnProgressMessageEvent;

                    // A new connection is created on each start, and its handler is attached to
                    // Changed; the previous one's was detached above.
                    cmbRegions.Changed += piConnection.OnRegionChanged;

                    if (chosenRegion != null)
                    {
                        // With no chosen region, RegionUrl is left unset.
                        piConnection.RegionUrl = chosenRegion.DNS;
                    }

		            piConnection.Start();

                    // Set only after Start returns, so a failed start leaves the flag false.
                    startedProgress = true;
		        }
		    }
		    catch (XmlRpcFaultException ex)
		    {
		        // XML-RPC faults show the server's fault text, and other errors show their
		        // message. Both dialogs sit on the side panel's top-level window.
		        DialogUtils.ShowErrorDialog((Window)this.activityView.Toplevel, ex.FaultString);
		    }
		    catch (Exception ex)
		    {
				DialogUtils.ShowErrorDialog((Window)this.activityView.Toplevel, ex.Message);
			}
		}

		/// <summary>
		/// Stops the connection and empties the table and counters through an empty snapshot.
		/// Telemetry is recorded even when nothing was running.
		/// </summary>
		private void StopProgress ()
        {
            if (startedProgress)
            {
                piConnection.Stop();

                //clear the view
                this.OnProgressMessageEvent(new object(), new ProgressEventArgs(new ProgressEventsCollection()));

                startedProgress = false;
            }

		    TelemetryHelper.RecordAction("ActivityOff", "stopActivity",  "ProgressView");
        }

        /// <summary>
        /// Same as StopProgress except that it records no telemetry.
        /// </summary>
        private void PauseProgress()
        {
            if (startedProgress)
            {
                piConnection.Stop();

                //clear the view
                this.OnProgressMessageEvent(new object(), new ProgressEventArgs(new ProgressEventsCollection()));

                startedProgress = false;
            }
        }

        /// <summary>
        /// Asks the active server for its group list, passing an empty string as the argument.
        /// </summary>
        private static String[] FetchGroups()
		{
		    AccountServerInfo accountServerInfo = AccountServerManager.Instance.ActiveServer;

            NSServiceXmlRPC client = new NSServiceXmlRPC(accountServerInfo.Url, accountServerInfo.UserName, accountServerInfo.Password, false);

			return client.getGroups (string.Empty);
		}

		/// <summary>
		/// Statuses past the end of ActivityName map to "OTHER". For example, 27 gives "Content
		/// Scanning" and 28 gives "OTHER".
		/// </summary>
		private static string StatusToActivity(ProgressStatus status)
		{
			if ((int) status > ActivityName.Length - 1) 
				return "OTHER";
			return ActivityName[(int) status];
		}

        // **************************************************************************************
        // Filter methods
        // **************************************************************************************

		private bool OnProgressFilter (TreeModel model, TreeIter iter) 
		{
			// Enumerable.All stops at the first filter that rejects the row.
			return ActivityFilters.All (filter => filter(model, iter));
		}

		/// <summary>
		/// Column 3 holds the group, and a null or empty group hides the row.
		/// </summary>
		private bool IsGroupVisible (TreeModel model, TreeIter iter)
		{
			string group = (string)model.GetValue (iter, 3);
			if (!GroupVisible (group))
				return false;
			
			return true;
		}
		
		/// <summary>
		/// A status with no flag of its own follows the Other flag.
		/// </summary>
		private bool IsVisibleActivity (TreeModel model, TreeIter iter)
		{
        	var status = (ProgressStatus)model.GetValue (iter, 7);
		    if ((int) status >= visibleActivities.Length)
		        return visibleActivities[(int) ProgressStatus.Other];
            
			return visibleActivities[(int)status];
		}

		/// <summary>
		/// Used by ShowAll while proxies are detached, so setting Active changes only the toggle's
		/// visible state and not the flags.
		/// </summary>
		private void ToggleAllActions(bool active)
		{
            for (int i = 0; i < ALL_ACTION_NAMES.Length; i++)
            {
                ToggleAction a = this.uim.ActionGroups[0].GetAction(ALL_ACTION_NAMES[i]) as ToggleAction;
                if (a != null)
                {
                    a.Active = active;
                }
            }
		}
		
		/// <summary>
		/// Statuses past IntegrityCheck, except Data Verification, are added together into Other.
		/// Every other status is assigned directly, so a repeated status keeps its last total. For
		/// example, totals of 2 and 1 for two such statuses give the Other row 3. Each side panel
		/// row then takes the counter for the status in its column 2.
		/// </summary>
		private void UpdateCountersView(ProgressEvents totals)
		{
			var counters = Utils.IntArrayForEnum(typeof(ProgressStatus));
			foreach (var evt in totals)
			{
				if (evt.Status > ProgressStatus.IntegrityCheck && evt.Status != ProgressStatus.DataVerification)
				    counters[(int) ProgressStatus.Other] += (int)evt.Total;
                else
                    counters[(int) evt.Status] = (int)evt.Total;
			}

		    TreeIter iter;
			if (activityStore.GetIterFirst (out iter))
			{
				do
				{
					int index = (int)activityStore.GetValue(iter, 2);
					activityStore.SetValue (iter, 1, counters[index]);
				} while (activityStore.IterNext (ref iter));
			}
		}
		
		/// <summary>
		/// Counts every row in the store, including rows the filter hides, using the same Other
		/// grouping as the totals overload. Each side panel row is then set from those counts.
		/// </summary>
		private void UpdateCountersView ()
		{
			var counters = Utils.IntArrayForEnum(typeof(ProgressStatus));
		    TreeIter iter;
			if (progressStore.GetIterFirst (out iter))
			{
				do
				{
					var status = (int)progressStore.GetValue(iter, 7);
					if (status > (int)ProgressStatus.IntegrityCheck && status != (int)ProgressStatus.DataVerification)
						counters[(int)ProgressStatus.Other]++;
					else
						counters[status]++;
				}
				while (progressStore.IterNext (ref iter));
			}
			
			if (activityStore.GetIterFirst (out iter))
			{
				do
				{
					int index = (int)activityStore.GetValue(iter, 2);
					activityStore.SetValue (iter, 1, counters[index]);
				} while (activityStore.IterNext (ref iter));
			}
		}
	}
}

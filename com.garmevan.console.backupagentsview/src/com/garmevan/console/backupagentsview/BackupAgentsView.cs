/*
 * Discovers backup agents over UDP, lists them in a side tree grouped by their "group" value, and
 * opens a chosen agent in a notebook of summary, backup selection, restore and logs panels that
 * talk to it over XML-RPC. refreshAgentList broadcasts an RSVP request, the UdpListener thread
 * parses each reply into nodeList, and agentsUpdate runs on the GUI thread to move the replies
 * into agentsStore and the agents grid. Selecting an agent row leads through DoBuildTree to
 * InitBackupPanel, which reuses or creates a cached AgentModel and loads every panel from it. A
 * second thread sleeps on this object's monitor; update() wakes it at most about once a second to
 * fetch the agent's task state into CurrentState, which in turn drives which actions are sensitive
 * or visible. start must run before any panel or action is used, and stop or Dispose end both
 * threads.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using Gtk;
using Gdk;
using com.garmevan.console.common;
using com.garmevan.console.framework;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using com.garmevan.console.guiutil;
using CookComputing.XmlRpc;
using com.garmevan.rpc;
using NLog;
using Window = Gtk.Window;
namespace com.garmevan.console.backupagentsview
{
	/// <summary>
	/// A view plugin that owns the discovery socket, the two worker threads, the agent tree, the
	/// panel notebook and the toolbar actions; the panels receive this instance and call back into
	/// it.
	/// </summary>
	public class BackupAgentsView : com.garmevan.console.framework.ViewPlugin, IDisposable
	{
      
		public BackupAgentsView () { }
    
		/// <summary>
		/// Lowest agent versions accepted by AgentVersionOk for the client kinds "DL", "SE" and
		/// "ESE"; AssertMinimumVersion checks against the SE value.
		/// </summary>
		public const String MINIMUM_DL_VERSION = "5.0.0" ;
    public const String MINIMUM_SE_VERSION = "4.4.1";
    public const String MINIMUM_ESE_VERSION = "17.7";

    /// <summary>
    /// Defines the toolbar fetched by getToolbar and a popup menu; the popup's Include, Exclude,
    /// Deselect and RemoveNetworkVolume actions are not defined in this class, and the backup
    /// panel's popup action group is inserted into the same UI manager.
    /// </summary>
    private const String uiXml = "<ui>   <toolbar  name='AgentsToolbar'>       <toolitem action='Refresh'/>\t\t<separator name='Sep0'/>       <toolitem action='Configure'/>\t\t<toolitem action='Backup'/>       <toolitem action='Restore'/>       <toolitem action='LogSummary'/>  </toolbar>   <popup name='BackupSelectionPopup'>\t\t<menuitem action='Include'/>\t\t<menuitem action='Exclude'/>\t\t<menuitem action='Deselect'/>\t\t<separator name='Sep0'/>\t\t<menuitem action='Refresh'/>\t\t<separator name='Sep1'/>      \t<menuitem action='RemoveNetworkVolume'/>\t\t<separator name='Sep2'/>\t</popup></ui>";


    #region Fields
    /// <summary>
    /// The window passed to InitBackupPanel; dialogs opened from this view use it as their parent.
    /// </summary>
    private Window topLevelWindow = null;
    // displays agents when this plugin is active
		private Container agentsView = null;
		/// <summary>
		/// Columns are icon, display text and the agent's reply Hashtable. Rows at depth 0 are the
		/// single "Backup Agents" root, rows at depth 1 are groups with a null Hashtable, and rows
		/// at depth 2 are agents.
		/// </summary>
		private TreeStore agentsStore = null;
		private TreeView sideTree;
    private AgentsGridPanel agentsPanel;

    // displays backup and logspanel when an agent is selected
		private Container currentView = null;
		private Container backupPanelView = null;
    /// <summary>
    /// Page indexes are fixed by the order of creation: 0 Summary, 1 Backup Selection, 2 Restore, 3
    /// Logs. update and the page switch handler rely on these numbers.
    /// </summary>
    private readonly Gtk.Notebook notebook = new Notebook();
    private SummaryPanel summaryPanel = null;
    private IBackupPanel backupPanel = null;
    private RestorePanel restorePanel = null;  
    private LogsPanel logsPanel = null;

		/// <summary>
		/// Blocks in Receive on listenSocket; it ends when stop closes the socket and Receive
		/// throws.
		/// </summary>
		private Thread listenThread = null;
		/// <summary>
		/// Waits on this object's monitor and fetches the agent state each time update or Dispose
		/// pulses it.
		/// </summary>
		private Thread agentStateThread;
		private UdpClient listenSocket = null;
		/// <summary>
		/// Parsed replies handed from the listener thread to the GUI thread; every access locks its
		/// SyncRoot.
		/// </summary>
		ArrayList nodeList = null;
		/// <summary>
		/// Runs agentsUpdate on the GUI main loop when the listener thread calls WakeupMain.
		/// </summary>
		ThreadNotify notify = null;
    // The addresses of the host asked by "Connect to host..." until its first answer is listed or Refresh asks all.
    private IPAddress[] connectHost = null;
    /// <summary>
    /// The local port the listen socket is bound to; refreshAgentList sends it in each request as
    /// the port to reply to.
    /// </summary>
    private int udpPort;
    /// <summary>
    /// Set by stop and Dispose so the listener and state loops end instead of waiting again.
    /// </summary>
    private bool stopped = false;
    private com.garmevan.console.common.AgentModel agentModel = null;
    /// <summary>
    /// Runs actions and sends any exception they throw to OnRpcFailure.
    /// </summary>
    public CheckedCaller checkedCaller = null;

    private VBox vbox = null;
    
    /// <summary>
    /// AgentModel instances keyed by the sum of the hash codes of an agent's "group" and "account"
    /// values, so reopening an agent reuses its model and its login.
    /// </summary>
    public Hashtable agentCache = null;
    
    // uiManager and actionGroups
    private UIManager uim = null;
    private ActionGroup commonGroup;
    private ActionGroup backupActionGroup;
    private ActionGroup cancelBackupActionGroup;
    private ActionGroup restoreActionGroup;
    private ActionGroup cancelRestoreActionGroup;
    private ActionGroup logSummaryActionGroup;
    /// <summary>
    /// When false, OnRpcFailure rethrows instead of showing a dialog; InitBackupPanel clears it
    /// while the view has no side tree.
    /// </summary>
    private bool showErrorDialog = true;

    // states of the Agent: 0 idle, 1 backuping, 2 restoring
    private int currentState = 0;

    /// <summary>
    /// Minimum gap between two agent state fetches started from update.
    /// </summary>
    private readonly TimeSpan WAIT_TIMESPAN = new TimeSpan(0, 0, 1);
    /// <summary>
    /// Set after every fetch attempt, failed or not, so update does not pulse again within
    /// WAIT_TIMESPAN.
    /// </summary>
    DateTime lastFetchTime = DateTime.MinValue;

		private String _softwareVersionString;
		private System.Version softwareVersion;

    /// <summary>
    /// Tells agentsUpdate whether the root row still has to be expanded once after a refresh.
    /// </summary>
    private bool expanded = false;
    /// <summary>
    /// While true, the state thread wakes but skips the fetch, so a backup in progress or an agent
    /// being opened is not disturbed.
    /// </summary>
    private bool suspendFetching = false;

		/// <summary>
		/// Set when a reconnect after an expired session succeeds; Refresh clears it.
		/// </summary>
		private bool justReconnected = false;

    #endregion
    #region methods
    
    private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

    #region public properties
    public new Window window {
      get { return topLevelWindow; }
    }

    /// <summary>
    /// Stores the raw version text and derives SoftwareVersion from it. The first character is
    /// dropped and the rest is cut at the first blank; with no blank, "v5.0.1" has length 6,
    /// indexBlank becomes 5 and Substring(1, 5) yields "5.0.1". A null value throws.
    /// </summary>
    public String SoftwareVersionString { 
    	get{ return _softwareVersionString; } 
			set{
				_softwareVersionString = value;
				int indexBlank = value.IndexOf(' ');
				if (indexBlank == -1) {
					indexBlank = value.Length - 1;
				}
				String swv = value.Substring(1,indexBlank );
				SoftwareVersion = new System.Version(swv);
			}
		}
		public System.Version SoftwareVersion {
			get{ return softwareVersion; }
			set{ softwareVersion = value;}
		}
    
    /**
     * States are: IDLE, BACKUPING or RESTORING
     */
    internal int CurrentState {
      get{ return currentState; }
      set{ currentState = value; }
    }
    
    public AgentModel CurrentAgent {
      get {return agentModel;}
    }

    public bool JustReconnected {
      get { return justReconnected; }
    }

    #endregion
    #region overriden methods
    /// <summary>
    /// Creates the RPC caller, the agent cache, the widgets and actions, binds the discovery socket
    /// and starts both background threads. The widgets must exist before the socket starts
    /// delivering replies to agentsUpdate.
    /// </summary>
    public override void start (PluginContext aContext){

      checkedCaller = new CheckedCaller(new FailureHandler(this.OnRpcFailure));
      agentCache = new Hashtable();
      // When the plugin is started under another name, the framework start is skipped and udpPort
      // stays 0.
      this.m_context = aContext;
      // Started by another view (the accounts view's agent tabs) it is no view of its own.
      if (Name.Equals("BackupAgentsView")) {
        base.start(aContext);
        udpPort = 4568;
      }
      CreateUIWidgets();

      nodeList = new ArrayList();
      notify = new ThreadNotify(new ReadyEvent(this.agentsUpdate));

      // Listens for agent replies on udpPort. That is 4568 only when the plugin is named
      // "BackupAgentsView"; otherwise it stays 0 and the OS picks a port.
      // A port another program holds leaves the replies on another port, which the request names.
      // Held alone, as Mono would share it and hand the replies to one of the holders.
      listenSocket = new UdpClient(AddressFamily.InterNetwork) { ExclusiveAddressUse = true };
      try { listenSocket.Client.Bind(new IPEndPoint(IPAddress.Any, udpPort)); }
      catch (SocketException) { listenSocket.Client.Bind(new IPEndPoint(IPAddress.Any, 0)); }
      // Reads back the port actually bound (fixed or OS chosen) so requests name the port replies
      // must go to.
      udpPort = ((IPEndPoint)listenSocket.Client.LocalEndPoint).Port;
      listenThread = new Thread(new System.Threading.ThreadStart(this.UdpListener)) { IsBackground = true };
      listenThread.Start();
      
      agentStateThread = new Thread(new System.Threading.ThreadStart(this.PingAgentForState))
      {
        IsBackground = true
      };
      agentStateThread.Start();
    }
    
    public override ActionGroup[] getActionGroups() {
      return uim.ActionGroups;
    }

    /// <summary>
    /// Closing the socket makes the blocked Receive throw, which ends UdpListener through its outer
    /// catch; the threads are then aborted.
    /// </summary>
    public override void stop() {
      stopped = true;
      try { listenSocket.Close(); }
      catch (Exception) { }
      listenThread?.Abort();
      agentStateThread?.Abort();
    }
    
    public override Container getMainPanel (){
      if (m_mainPanel == null) {
        m_mainPanel = this.createMainPanel ();
      }
      return m_mainPanel;
    }
    
    /// <summary>
    /// The main panel is built as well because selecting in the side tree swaps its content; the
    /// first discovery request goes out as soon as the side tree exists.
    /// </summary>
    public override Container getSidePanel (){
      if (m_sidePanel == null){
        m_sidePanel = this.createSidePanel ();
        this.getMainPanel();
        this.refreshAgentList();
      }
      return m_sidePanel;
    }
    
    public override Toolbar getToolbar() {
      if (m_toolbar == null) {
        m_toolbar = uim.GetWidget ("/AgentsToolbar") as Toolbar;
      }
      return m_toolbar;
    }
    
    // update the active panels
    public override void update () {
      // enough to prevent on hitting a key the agent is updated
      if(DateTime.Now - lastFetchTime > WAIT_TIMESPAN) {
        // TryEnter keeps the GUI thread from blocking while the state thread holds the lock during
        // a fetch; the pulse is then dropped and a later update tries again.
        if (Monitor.TryEnter(this)) {
          try {
            Monitor.Pulse(this);
          }
          finally {
            Monitor.Exit(this);
          }
        }
      }

      // States are 0 idle, 1 backing up, 2 restoring. For example, in state 1 backup stays
      // sensitive and restore does not, and CancelBackup shows only if the agent grants
      // group.SE_CancelBackup.
      backupActionGroup.Sensitive = CurrentState != 2;
      restoreActionGroup.Sensitive = CurrentState != 2 && CurrentState != 1 && restorePanel.SomethingSelected;
      cancelBackupActionGroup.Visible = CurrentState == 1 && CurrentAgent.HasRight("group.SE_CancelBackup");
      cancelRestoreActionGroup.Visible = CurrentState == 2 && CurrentAgent.HasRight("group.SE_CancelRestore");
      // Page 3 is the Logs page, so the summary toggle appears only there.
      logSummaryActionGroup.Visible = notebook.CurrentPage == 3;
      logSummaryActionGroup.Sensitive = logsPanel.SomethingSelected;

    }
    
    #endregion

    public UIManager GetUIManager() {
      return uim;
    }
    
    /// <summary>
    /// The backup panel view is built first because the restore and log summary action entries bind
    /// handlers of restorePanel and logsPanel, which exist only after createBackupPanelView has
    /// run.
    /// </summary>
    private void CreateUIWidgets() {
      this.CreateIconSets();
      backupPanelView = createBackupPanelView();
      
      currentView = backupPanelView;
      
      ActionEntry[] commonEntries = {
                                      new ActionEntry("Refresh", ImageStock.Refresh.Name, "Refresh", "F5", "Refresh", new EventHandler(OnRefresh)),
                                      new ActionEntry("Configure", ImageStock.Configure.Name, "Configure", "", "Configure", new EventHandler(this.OnConfigure))
                                    };
      
      ActionEntry[] backupEntries = {
                                      new ActionEntry("Backup", ImageStock.Backup.Name, "Backup", "", "Start a backup", new EventHandler(this.OnDoBackup)),
                                    };
      
      ActionEntry[] cancelBackupEntries = {
                                      new ActionEntry("CancelBackup", ImageStock.BackupCancel.Name, "Cancel", "", "Cancel the active backup", new EventHandler(this.OnDoCancelBackup)),
                                    };
      
      ActionEntry[] restoreEntries = {
                                      new ActionEntry("Restore", ImageStock.Restore.Name, "Restore", "", "Start a restore", new EventHandler(restorePanel.OnDoRestore)),
                                    };
      ActionEntry[] cancelRestoreEntries = {
                                      new ActionEntry("CancelRestore", ImageStock.RestoreCancel.Name, "Cancel", "", "Cancel the active restore", new EventHandler(restorePanel.OnDoCancelRestore)),
                                    };
      
      ToggleActionEntry[] toggleEntries = {
                                      new ToggleActionEntry("LogSummary", ImageStock.LogSummary.Name, "Summary", "", "Show Summary", new EventHandler(logsPanel.OnShowSummary), true),
                                    };
      
      // Each action group gets its own insert position so its visibility and sensitivity can be
      // switched on its own by UpdateButtonVisibilities and update.
      uim = new UIManager();

      
      commonGroup = new ActionGroup("agentscommon");
      commonGroup.Add(commonEntries);
      uim.InsertActionGroup(commonGroup, 1);
      
      if (backupPanel != null) {
        uim.InsertActionGroup(backupPanel.getPopupActions(), 2);
      }
      
      backupActionGroup = new ActionGroup("agentsbackup");
      backupActionGroup.Add(backupEntries);
      uim.InsertActionGroup(backupActionGroup, 3);
      
      cancelBackupActionGroup = new ActionGroup("agentsbackupcancel");
      cancelBackupActionGroup.Add(cancelBackupEntries);
      cancelBackupActionGroup.Visible = false;
      uim.InsertActionGroup(cancelBackupActionGroup, 4);
      
      restoreActionGroup = new ActionGroup("agentsrestore");
      restoreActionGroup.Add(restoreEntries);
      uim.InsertActionGroup(restoreActionGroup, 5);
      
      cancelRestoreActionGroup = new ActionGroup("agentsrestorecancel");
      cancelRestoreActionGroup.Add(cancelRestoreEntries);
      cancelRestoreActionGroup.Visible = false;
      uim.InsertActionGroup(cancelRestoreActionGroup, 6);
      
      logSummaryActionGroup = new ActionGroup ("logsummary");
      logSummaryActionGroup.Add(toggleEntries);
      uim.InsertActionGroup(logSummaryActionGroup, 7);

      try {
        uim.AddUiFromString(uiXml);
      }
      catch (GLib.GException ex) {
        logger.Error(ex, "Error: " + ex.Message);        
      }
      // Returns at once while no agent is open, so the backup and restore actions keep their
      // defaults until an agent is loaded.
      this.UpdateButtonVisibilities();
    }
    
    /// <summary>
    /// Shows each backup and restore action only when the open agent grants the matching right;
    /// does nothing before an agent is open.
    /// </summary>
    public void UpdateButtonVisibilities () {
      if (CurrentAgent == null) {
        return;
      }
      backupActionGroup.Visible = CurrentAgent.HasRight("group.SE_Backup");
      cancelBackupActionGroup.Visible = CurrentAgent.HasRight("group.SE_CancelBackup");
      restoreActionGroup.Visible = CurrentAgent.HasRight("group.SE_Restore");
      cancelRestoreActionGroup.Visible = CurrentAgent.HasRight("group.SE_CancelRestore");
      commonGroup.Visible = true;
      logSummaryActionGroup.Visible = true;
    }
    
    /// <summary>
    /// Builds the four pages once; later calls return the stored notebook. The panels are created
    /// in page order, which fixes the indexes used elsewhere.
    /// </summary>
    public Container createBackupPanelView() {
      if (backupPanelView != null) {
        return backupPanelView;
      }
      summaryPanel = new SummaryPanel(this);
      this.notebook.AppendPage(summaryPanel.createSummaryPanel(), new Label("Summary"));
      
      backupPanel = new BackupPanel(this);
      this.notebook.AppendPage(backupPanel.createBackupPanel(false), new Label("Backup Selection"));
      
      restorePanel = new RestorePanel(this);
		  this.notebook.AppendPage(restorePanel.createRestorePanel(), new Label("Restore"));
      
      logsPanel = new LogsPanel(this);
		  this.notebook.AppendPage(logsPanel.createLogsPanel(), new Label("Logs"));
      this.notebook.Shown += new EventHandler(this.OnBackupPanelShown);
      this.notebook.Hidden += new EventHandler(this.OnBackupPanelHidden);
      this.notebook.SwitchPage += this.OnBackupAgentsNoteBookSwitched;
      return this.notebook;
    }

    private void OnBackupAgentsNoteBookSwitched(object sender, SwitchPageArgs args)
    {
      // Page 1 is the backup selection; opening it expands the first drive of the backup tree.
      if (args.PageNum == 1 && backupPanel != null)
      {
        backupPanel.ExpandFirstDriveOfBackupTree();
      }
    }

    // return the main panel, containing the current View widget
    private Container createMainPanel(){
      // The box always holds one child, either the agents grid or the backup notebook;
      // SwitchToAgentsView and SwitchToBackupPanel swap it.
      vbox = new Gtk.VBox();
      agentsPanel = new AgentsGridPanel(this);
      agentsView = agentsPanel.createAgentsGrid();
      
      currentView = agentsView;
      vbox.Add(currentView);
      vbox.ShowAll();
      return vbox;
		}
    
    // return the side Panel, containing the agentsTree
    private Container createSidePanel () {
			
			Gtk.HBox hbox = new Gtk.HBox();
			Gtk.ScrolledWindow sw = new Gtk.ScrolledWindow();
			sw.ShadowType = Gtk.ShadowType.EtchedIn;

			// icon, text, hashtable
			agentsStore = new Gtk.TreeStore (typeof(Gdk.Pixbuf), typeof (string), typeof(Hashtable));

			sideTree = new A5TreeView (agentsStore);
			TreeViewColumn column = new Gtk.TreeViewColumn ();
			CellRenderer renderer = new Gtk.CellRendererPixbuf();
			column.PackStart(renderer, false);
			column.SetAttributes(renderer, "pixbuf", 0);
			renderer = new Gtk.CellRendererText ();
			column.PackStart(renderer, true);
			column.SetAttributes(renderer, "text", 1);
			
			sideTree.AppendColumn (column);
			sideTree.HeadersVisible = false;
			sideTree.Selection.Changed += new EventHandler (this.OnSideTreeSelectionChanged);
			sideTree.ButtonReleaseEvent += new Gtk.ButtonReleaseEventHandler(OnSideTreePopupMenu);
			Gdk.Pixbuf pixb = sideTree.RenderIcon(ImageStock.NameServer.Name, IconSize.Menu, string.Empty);
      // The single root row; its empty Hashtable stands for no agent, and groups are added below
      // it by getGroupIter.
      agentsStore.AppendValues(pixb, "Backup Agents", new Hashtable());
			agentsStore.SetSortColumnId(1, SortType.Ascending);
			sw.Add(sideTree);
			hbox.PackStart(sw, true, true, 0);
			hbox.ShowAll();
      return hbox;
    }

    #region widget creation and event handling
    private void CreateIconSets () {
    // to add an icon add a new imagestock with the icon filename
      ImageStock[] iconNames = {ImageStock.DirIcon, 
			        ImageStock.DirSelectedIcon, ImageStock.FileSelectedIcon, 
			        ImageStock.SomeSelectedIcon, 
			        ImageStock.DirExcludedIcon, ImageStock.DirFilteredIcon, ImageStock.FileIcon,
			        ImageStock.FileExcludedIcon, ImageStock.FileDeniedIcon,ImageStock.ServerError, 
              ImageStock.BackupLogIcon, ImageStock.RestoreLogIcon, ImageStock.FileServer, 
              ImageStock.Configure, ImageStock.LogDelete, ImageStock.LogSummary,ImageStock.DriveIcon,
              ImageStock.NetworkDriveIcon, ImageStock.DriveSelectedIcon,ImageStock.DriveExcludedIcon,
              ImageStock.DriveSomeSelectedIcon, ImageStock.NetworkDriveSelectedIcon, 
              ImageStock.NetworkDriveExcludedIcon, ImageStock.NetworkDriveSomeSelectedIcon,
              ImageStock.FilterItemIcon, ImageStock.IncludeItemIcon, ImageStock.ExcludeItemIcon, 
              ImageStock.DeselectItemIcon, ImageStock.NewFilterItemIcon,
              ImageStock.EditFilterItemIcon,ImageStock.AddNetworkVolumeItemIcon,
              ImageStock.RemoveNetworkVolumeItemIcon,ImageStock.BackupCancel, ImageStock.RestoreCancel,
              ImageStock.IncludedExcludedIcon, ImageStock.ServerIcon, ImageStock.FilteredFileIcon, ImageStock.FileProfiledExcludedIcon,
              ImageStock.FileProfiledIncludedIcon, ImageStock.FileProfiledFilterIncludedIcon, ImageStock.DirProfilingExcludedIcon, 
				ImageStock.DirProfilingIncludedIcon, ImageStock.DirProfilingFilterIncludedIcon, ImageStock.DriveProfiledExcluded,
				ImageStock.DriveProfiledIncluded, ImageStock.NetworkDriveProfiledExcludedIcon, ImageStock.NetworkDriveProfiledIncludedIcon,
                ImageStock.MandatoryFile, ImageStock.DocumentsSomeSelect,
				ImageStock.DocumentsSelected, ImageStock.DocumentsSelectExclude, ImageStock.DocumentsExcluded, ImageStock.DocumentsFilter, ImageStock.FileUserFilterExcl,
				ImageStock.DocumentsFilterExcluded, ImageStock.FolderUserInclPartialPif, ImageStock.FolderUserInclPif,
				ImageStock.FolderUserInclFilterExclPif, ImageStock.FolderUserExclPif, ImageStock.FolderUserInclFilterPif,
				ImageStock.FolderUserExclFilterPif, ImageStock.FolderGlobalExcl, ImageStock.PluginDes, 
            ImageStock.PluginErr, ImageStock.PluginExc, ImageStock.PluginFil, ImageStock.PluginFilExc, ImageStock.PluginInc,
            ImageStock.PluginIncExc, ImageStock.PluginSel, ImageStock.CheckedExcludedDirectory, ImageStock.DeniedDirectory, ImageStock.Documents,
            ImageStock.DocumentsProfExcl, ImageStock.DocumentsProfIncl, ImageStock.FilteredExcludedDirectory, ImageStock.FolderUserExclFilterIncl,
            ImageStock.FolderUserExclFilterInclPif, ImageStock.FolderUserFilter_excl, ImageStock.FolderUserInclFilter, 
            ImageStock.FolderUserInclFilterExcl, ImageStock.DeselectItemIcon
			      }; 
      
      // Each icon file is read and registered under its stock name; a file that cannot be read or
      // decoded is skipped, so its icon is simply missing.
      String imageDir = getImageDir();
      IconFactory factory = new IconFactory();
      IconSet iconSet = null;
      Pixbuf pixbuf = null;
      
      foreach(ImageStock image in iconNames){
        try {
          String filename = Path.Combine(imageDir, image.Filename);
          pixbuf = new Pixbuf(File.ReadAllBytes(filename));
          iconSet = new IconSet(pixbuf);
          factory.Add(image.Name, iconSet);
        } catch (System.Exception) {
        }
        
      }
      
      // Adding the factory to the default list makes the stock names usable by every widget,
      // including RenderIcon calls in this view.
      factory.AddDefault();
    }
    
		private void OnBackupPanelShown (object sender, EventArgs e) {
    }
    
		private void OnBackupPanelHidden (object sender, EventArgs e) {
    }
    
    private void OnSideTreePopupMenu(object sender, ButtonReleaseEventArgs e) {
      Menu popupMenu;
      // Button 3 is the right mouse button; it is the only button that opens the menu.
      if (e.Event.Button == 3) {
        popupMenu = new Menu ();
        Gtk.MenuItem menuItemClient = new MenuItem("Connect to host...");
        menuItemClient.Activated += OnConnectToHost;
        popupMenu.Append(menuItemClient);        
        popupMenu.ShowAll ();
        popupMenu.Popup();
      }
    }

    // Asks the agent at an address that the broadcast does not reach; its first answer is opened.
    private void OnConnectToHost (object source, EventArgs e) {
      checkedCaller.Call(new CheckedCall(this.DoConnectToHost));
    }

    private void DoConnectToHost (params object[] param) {
      string host;
      // Cancelling the dialog or entering only blanks asks nothing.
      if (DialogUtils.InputDialog((Window)sideTree.Toplevel, "Connect to host", "Address of the backup agent:", out host) != ResponseType.Ok || host.Trim().Length == 0) {
        return;
      }
      // The resolved addresses are kept so agentsUpdate can recognise the answer by sender
      // address; only the first address is asked. Resolution failures go to OnRpcFailure through
      // the checked caller.
      connectHost = Dns.GetHostAddresses(host.Trim());
      this.refreshAgentList(connectHost[0].ToString());
    }

    /// <summary>
    /// Opens an agent: finds or builds its AgentModel, switches the main view to the notebook,
    /// clears the panels and loads them, retrying after each failure until the load succeeds or the
    /// credentials dialog is cancelled.
    /// </summary>
    public void InitBackupPanel(Hashtable agent, Window parent) {
      
      this.topLevelWindow = parent;
      // The state thread waits until the agent is open: connecting first, it would ask for the
      // credentials off the GUI thread.
      SuspendFetchingAgentState();

      // Without a side tree the view runs inside another view, and OnRpcFailure rethrows instead
      // of showing dialogs, so failures reach the caller.
      if (sideTree == null) {
        showErrorDialog = false;
      }
			int hashCode = agent["group"].GetHashCode() + agent["account"].GetHashCode();
			agentModel = (AgentModel) agentCache[hashCode];
      
      if (agentModel == null) {

				agentModel = new AgentModel(parent, agent);
				agentModel.OnAgentModelAuthenticate += new AgentModel.AgentModelAuthenticateEventHandler(_agentModel_OnAgentModelAuthenticate);
        agentCache[hashCode] = agentModel;
        agentModel.AgentHash = hashCode;
      }
      else {
        // A cached model keeps its login but takes the address from the new reply and drops its
        // old RPC state.
        agentModel.Agent["fsIP"] = agent["fsIP"];
        agentModel.Reset();
        agentModel.resetRpc();
      }
      
      // recoking correct panel structure
      this.SwitchToBackupPanel(agent);
      backupPanel.Clear();
      logsPanel.Clear();
      restorePanel.Clear();

			while (true) {
			  try {
			    // Errors other than a cancel are shown, the RPC state is reset and the whole load
			    // is tried again; a cancel is rethrown to the outer handler.
			    try {
			      restorePanel.Refresh();
			      summaryPanel.ShowInfo(agent);
			      // SoftwareVersion must be set here, before DoInitBackupPanel reads its Major
			      // part.
			      SoftwareVersionString = summaryPanel.SoftwareVersion;
			      Utils.ProccesPendingsEvents();
			      StartBusySection(parent);
			      try {
			        DoInitBackupPanel();
			      }
			      finally {
			        StopBusySection(parent);
			      }
			    }
			    catch (Exception exception) {
			      if (exception is InitCancelledException) {
			        throw;
			      }
			      DialogUtils.ShowException(parent, exception, false);
			      agentModel.resetRpc();
			      continue;
			    }
			  }
			  catch (Exception ex) {
			    // Removing the model from the cache makes the next attempt build a new one and
			    // authenticate again.
			    this.agentCache.Remove(hashCode);
			    OnRpcFailure(ex);
			    // A cancel in the credentials dialog ends the attempt instead of asking again.
			    if (ex is InitCancelledException) {
			      return;
			    }
			    continue;
			  }
			  break;
			}
			showErrorDialog = true;
			ResumeFetchingAgentState();
    }

    /// <summary>
    /// Fills the connection dialog from the event arguments and copies the edited values back even
    /// when the user cancels; the model learns of a cancel only from the returned false. A
    /// non-numeric port makes int.Parse throw.
    /// </summary>
    private bool _agentModel_OnAgentModelAuthenticate(object sender, AgentModel.AgentModelEventArgs e) {
			ClientConnectionDialog ccd = new ClientConnectionDialog("Connect to Backup Client", topLevelWindow, FrameworkContext.ArgsContains("beta"));			
			ccd.Username = e.Username;
			ccd.Password = e.Password;
			ccd.UseSPCredentials = e.UseSPCredentials;
			ccd.SavePassword = e.SavePassword;
			ccd.Ip = e.Ip;
			ccd.Port = e.Port.ToString();

			ResponseType responseType = (ResponseType)ccd.Run();
			e.Username = ccd.Username;
			e.Password = ccd.Password;
			e.UseSPCredentials = ccd.UseSPCredentials;
			e.SavePassword = ccd.SavePassword;
			e.Ip = ccd.Ip;
			e.Port = int.Parse(ccd.Port);
			var activeServer = AccountServerManager.Instance.ActiveServer;
			// Proxying through the account server is used only when the active server enables it
			// and has a proxy URL.
			e.UseSPasProxy = activeServer.ProxySsViaAs && !string.IsNullOrEmpty(activeServer.ProxyUrl);
			
			ccd.Destroy();
			return responseType == ResponseType.Ok;
    }

		/// <summary>
    /// Performs the init needed to switch to the backup panel. Fetches the
    /// filesystemroots and builds the tree.
    /// </summary>
    public void DoInitBackupPanel () {
      // Fetches the filesystem roots asynchronously while WaitVisually gives feedback, then waits
      // for the result in EndGetFilesystemRoots.
      BackupSelectionRpc agentRpc = agentModel.getAgentRpc();
      IAsyncResult ar = agentRpc.BeginGetFilesystemRoots(null, null);
      WaitVisually wvisually = new WaitVisually(ar, topLevelWindow);
      IList roots = agentRpc.EndGetFilesystemRoots(ar);
      // Agents of major version 6 or later get BackupPanelV6, older ones BackupPanel; for example
      // version 6.1 replaces a BackupPanel on page 1 with a BackupPanelV6. The page is replaced
      // only when the kind changes.
      if (SoftwareVersion.Major >= 6)
      {
        if (!(this.backupPanel is BackupPanelV6))
        {
          backupPanel = new BackupPanelV6(this);
          this.notebook.RemovePage(1);
          this.notebook.InsertPage(backupPanel.createBackupPanel(false), new Label("Backup Selection"), 1);
          // A new page and its tab show only once shown.
          this.notebook.ShowAll();
        }
      }
      else if (!(this.backupPanel is BackupPanel))
      {
        backupPanel = new BackupPanel(this);
        this.notebook.RemovePage(1);
        this.notebook.InsertPage(backupPanel.createBackupPanel(false), new Label("Backup Selection"), 1);
        this.notebook.ShowAll();
      }
      // create the backuptree for the first time
      backupPanel.updateBackupStreeStore(roots);

      // update the button visibility
      UpdateButtonVisibilities();
    }
    
    /// <summary>
    /// Depth 0 is the root row and shows the agents grid; depth 1 is a group row and changes
    /// nothing; depth 2 or more is an agent whose reply is read from column 2.
    /// </summary>
    private void DoBuildTree (params object[] userdata) {
      Gtk.TreeIter selectedIter;
      TreeModel selectorModel;
			
      if(sideTree.Selection.GetSelected(out selectorModel, out selectedIter)) {
				int depth = agentsStore.IterDepth(selectedIter);
          
        if (depth > 1) {
          Hashtable agent = (Hashtable) selectorModel.GetValue(selectedIter, 2);
					InitBackupPanel(agent, (Window)(sideTree.Toplevel));
				} else if (depth == 0 ){
          this.SwitchToAgentsView();
        }
			}
		}
    
		private void OnSideTreeSelectionChanged(object source, EventArgs e) {
      checkedCaller.Call(new CheckedCall(DoBuildTree), e);
		}
    
		// Lists the agents again from their answers to a new request.
		private void OnRefresh (object sender, System.EventArgs e) {
      // Removing each child of the root drops every group row together with its agents.
      TreeIter root, child;
      agentsStore.GetIterFirst(out root);
      while (agentsStore.IterChildren(out child, root)) {
        agentsStore.Remove(ref child);
      }
      agentsPanel.Clear();
      expanded = false;
      // A pending "Connect to host..." target is forgotten so the broadcast answers do not open
      // it.
      connectHost = null;
      this.refreshAgentList();
    }
    
    private void DoBackup (params object[] param) {
      // chek the version
      if (!AssertMinimumVersion()) {
				return;
			}
			BackupSelectionRpc agentRpc = agentModel.getAgentRpc();
      Hashtable settings = (Hashtable) agentRpc.getUserSettings();
      AgentSettings agentSettings = new AgentSettings(settings);
      
      // Only an idle agent is asked about resuming. The stored value is milliseconds since 1970;
      // for example 86400000 gives one day after the epoch, which ToLocalTime converts from UTC to
      // local time.
      if (currentState == 0 && agentSettings.Props["backup.last.created"] != null) {
        long reqTime = agentSettings.getLong("backup.last.created", 0);
        if (reqTime > 0) {
          DateTime dt = 
            new DateTime(1970, 1, 1, 0, 0, 0, 0).ToLocalTime();
          dt = dt.AddMilliseconds(reqTime);
          using (BaseMessageDialog md = new BaseMessageDialog(topLevelWindow, MessageType.Question, ButtonsType.None,
                                                             "Do you want to resume the failed backup from {0}?", dt.ToString())) {
            md.AddButtons(new object[] {
              Stock.Yes, ResponseType.Yes,
              Stock.No, ResponseType.No,
              Stock.Cancel, ResponseType.Cancel
            });
            ResponseType resp = (ResponseType)md.Run ();
            md.Destroy();
            switch ((int)resp) {
            case (int)ResponseType.Yes:
              agentSettings.setString ("backup.retry.failed", "true");
              break;
            case (int)ResponseType.No:
              agentSettings.setString ("backup.retry.failed", "false");
              agentRpc.setUserSettings(agentSettings.Props);
              break;
            // Cancel or closing the dialog ends without starting a backup.
            default:
              return;
            }
            agentRpc.setUserSettings(agentSettings.Props);
          }
        }
      }
      // The agent reports an empty selection through this setting; answering No cancels the
      // backup.
      if (agentSettings.Props["temp.backupset.empty"] != null) {
        bool backupSelectionEmpty = agentSettings.getBoolean("temp.backupset.empty", false);
        if (backupSelectionEmpty) {
          using (BaseMessageDialog md = new BaseMessageDialog(topLevelWindow, MessageType.Question, ButtonsType.None,
                                                             "The backup selection seems to be empty, are you sure you want to perform a backup with no files selected?")) {
            md.AddButtons(new object[] {
              Stock.Yes, ResponseType.Yes,
              Stock.No, ResponseType.No
            });
            int resp = md.Run();
            md.Destroy();
            if (resp == (int)ResponseType.No) {
              return;
            }
          }
        }
      }
      agentRpc.startBackup();
      try {
        // Fetching is suspended so the state thread does not overwrite CurrentState while the
        // progress dialog runs; the finally resumes it even when the dialog throws.
        SuspendFetchingAgentState();
        CurrentState = 1;
        update();
        System.Threading.Thread.Sleep(500);
        ProgressTask task = new ProgressTask(agentModel);
        using (DetailProgressDialog dialog = new DetailProgressDialog("Backup progress", topLevelWindow, task)) {
          dialog.TaskIsDone += new TaskIsDoneHandler(this.OnTaskIsDone);
          if (CurrentAgent.HasRight("group.SE_CancelBackup")) {
            dialog.CancelClicked += new CancelClickedHandler(this.OnCancelClicked);
          }

          try {
            dialog.Run();
          }
          finally {
            dialog.Destroy();
            // Cancelling the progress task stops its polling once the dialog is gone, whether or
            // not the backup has finished.
            task.Cancel();
          }
        }
      }
      finally {
        ResumeFetchingAgentState();
      }
    }

    private void OnTaskIsDone()
    {
      CurrentState = 0;
      update();
    }
    
    /// <summary>
    /// Stops the backup on the agent and marks the view idle at once, without waiting for the state
    /// thread.
    /// </summary>
    private void OnCancelClicked () {
      BackupSelectionRpc agentRpc = agentModel.getAgentRpc();
      agentRpc.stopBackup();
      CurrentState = 0;
      update();
      System.Threading.Thread.Sleep(500);
    }
    
    private void DoCancelBackup (params object[] parameters) {
			BackupSelectionRpc agentRpc = agentModel.getAgentRpc();
      agentRpc.stopBackup();
    }
    
    private void OnDoBackup (object sender, EventArgs e) {
      checkedCaller.Call(new CheckedCall(this.DoBackup));
 		}
    
    private void OnDoCancelBackup (object sender, EventArgs e) {
			checkedCaller.Call(new CheckedCall(this.DoCancelBackup));
    }
    
    private void DoOnOptions (params object[] param) {
      BackupSelectionRpc agentRpc = agentModel.getAgentRpc();
      XmlRpcStruct map = agentRpc.getAllSettings();
      Hashtable usersettings = map["usersettings"] as Hashtable;
      Hashtable systemsettings = map["systemsettings"] as Hashtable;
      IList excluded = map["excluded"] as IList;
      AgentSettings agentSettings = new AgentSettings(usersettings);
      SystemSettings systemSettings = new SystemSettings(systemsettings);
      // The properties dialog opens only when the agent's answer holds an "excluded" list;
      // otherwise nothing is shown.
      if (excluded != null) {
        IList excl = new ArrayList(excluded);
        using (AgentsPropertiesDialog apd = new AgentsPropertiesDialog("Backup agent properties",
            topLevelWindow, this, agentSettings, systemSettings, excl)) {
          ResponseType resp;
          try {
            resp = (ResponseType)apd.Run ();
          }
          finally {
            apd.Destroy();
          }
          // Confirmed settings change the selection rules, so the backup tree is cleared and
          // rebuilt from fresh roots.
          if (resp == ResponseType.Ok) {
            this.backupPanel.Clear();
            // now init the backup
            DoInitBackupPanel();
          }
        }
      }
    }

    public void OnConfigure(object sender, EventArgs e) {
      // Returns without a dialog when no agent summary has been shown yet.
      if (!AssertMinimumVersion()) {
				return;
      }
      checkedCaller.Call(new CheckedCall(this.DoOnOptions));
			// The summary and version are read again because the properties dialog may have
			// changed them.
			summaryPanel.ShowInfo(agentModel.Agent);
      SoftwareVersionString=summaryPanel.SoftwareVersion;

    }
    #endregion
    #region methods for updating the backupagentsview with ui-changes

    /// <summary>
    /// Each datagram is an agent reply of "key=value" lines. Lines without exactly one '=' are
    /// skipped; for example "host=pc1\nrpcport=0\n" yields host pc1 and rpcport 0. A repeated key
    /// makes Add throw, which drops that reply only.
    /// </summary>
    private void UdpListener() {
      try {
        IPEndPoint senderEndpoint = new IPEndPoint(IPAddress.Any, 0);
        while (!stopped) {
          byte[] nodeInfo = listenSocket.Receive(ref senderEndpoint);
					int endByte = 0;
					// nodeInfo is to be null-terminated ASCII string, but if it wasn't...
          for (; endByte < nodeInfo.Length; endByte++) {
            if (nodeInfo[endByte] == 0) {
              break;
            }
          }
          try {
            string nodeString = Encoding.ASCII.GetString(nodeInfo, 0, endByte);
            string[] nodeAttr = nodeString.Split(new char[] {'\n'});
            Hashtable ht = new Hashtable();
            foreach (string keyvalue in nodeAttr) {
              string[] attr = keyvalue.Split(new char[] {'='});
              if (attr.Length == 2) {
                ht.Add(attr[0], attr[1]);
              }
            }
            // The sender address is stored so agentsUpdate can match a reply to the host asked
            // through "Connect to host...".
            ht.Add("fromip", senderEndpoint.Address.ToString());
            // ShowInfo lists the plug-ins from a collection; a reply names them on one line.
            var plugins = new System.Collections.Specialized.StringCollection();
            // For example "a,b,,c" gives the three names a, b and c; a missing plugins line gives
            // an empty collection.
            plugins.AddRange(((string)ht["plugins"] ?? "").Split(new[] {','}, StringSplitOptions.RemoveEmptyEntries));
            ht["plugins"] = plugins;
            lock(nodeList.SyncRoot) {
              nodeList.Add(ht);
            }
            notify.WakeupMain();
          } catch (System.Exception) {}
        }
      } catch (System.Exception) {
			}
    }

    /// <summary>
    /// Monitor.Wait releases the lock while waiting, so update can pulse; after each wake the fetch
    /// runs with the lock held, which makes update's TryEnter fail during a fetch.
    /// </summary>
    private void PingAgentForState()
    {
      while (!stopped)
      {
        lock (this)
        {
          try
          {
            Monitor.Wait(this);
          }
          catch (ThreadAbortException)
          {
            break;
          }
          if (!FetchingAgentStateSuspended())
          {
            FetchAgentState();
          }
        }
      }
    }

    /// <summary>
    /// Read by the state thread, set on the GUI thread; no lock guards the flag.
    /// </summary>
    internal bool FetchingAgentStateSuspended()
    {
      return suspendFetching;
    }

    internal void SuspendFetchingAgentState()
    {
      suspendFetching = true;
    }

    internal void ResumeFetchingAgentState()
    {
      suspendFetching = false;
    }

    private void FetchAgentState()
    {
      int state;
      // No agent is open yet: there is nothing to ask.
      if (agentModel == null) {
        return;
      }
      // Any error from the agent is ignored and the previous state stays.
      var agentRpc = agentModel.getAgentRpc();
      try
      {
        Hashtable info = agentRpc.getServiceStatusBean();
        state = (int)info["taskID"];
        // The state is set on the GUI thread through Application.Invoke, so update reads it there
        // without locking.
        Application.Invoke((a, eventArgs) => CurrentState = state);
      }
      catch (XmlRpcException)
      {
      }
      catch (System.Exception)
      {
      }
      lastFetchTime = DateTime.Now;
    }

    /// <summary>
    /// Runs on the GUI thread; drains nodeList into the tree and the agents grid. A reply with no
    /// rpcport or rpcport 0 gets the error icon.
    /// </summary>
    private void agentsUpdate () {

      Gtk.TreeIter topLevel;
      agentsStore.GetIterFirst(out topLevel);

			Pixbuf serverOpen = sideTree.RenderIcon(ImageStock.Server.Name, IconSize.Menu, String.Empty);
			Pixbuf serverErr = sideTree.RenderIcon(ImageStock.ServerError.Name, IconSize.Menu, String.Empty);
	
      Gtk.TreeIter open = Gtk.TreeIter.Zero;
      lock (nodeList.SyncRoot) {
        foreach (Hashtable agent in nodeList) {
          Gtk.TreeIter groupIter = getGroupIter(topLevel, agent);
          Gdk.Pixbuf pix = null;
          // looking for servererror icon
          if (agent["rpcport"] == null || agent["rpcport"].Equals("0")) {
	            pix = serverErr;
          } else {
            pix = serverOpen;
          }
          Gtk.TreeIter row = agentsStore.AppendValues(groupIter, pix, agent["host"], agent);
          agentsPanel.AddAgent(agent);
          // The first reply whose sender matches an address of the requested host is remembered
          // and connectHost is cleared, so later replies do not reopen it.
          if (connectHost != null && connectHost.Any(a => a.ToString().Equals(agent["fromip"]))) {
            connectHost = null;
            open = row;
          }
        }
        nodeList.Clear();
      }
			// The root is expanded only once per refresh so the user's own collapsing is not
			// undone by later replies.
			if (!expanded) {
        Gtk.TreePath path2 = agentsStore.GetPath(topLevel);
        sideTree.ExpandToPath(path2);
        expanded = true;
      }
      // Selecting the host's agent opens it, as a click on its row does: with the GDK lock held,
      // as in a click, which the dialogs of the opening need.
      if (!open.Equals(Gtk.TreeIter.Zero)) {
        Gdk.Threads.AddIdle(0, () => {
          sideTree.ExpandToPath(agentsStore.GetPath(open));
          sideTree.Selection.SelectIter(open);
          return false;
        });
      }
    }

    /// <summary>
    /// Clears pending replies, then sends one RSVP request naming this host's first resolved
    /// address and udpPort as the reply target. With host null the request is broadcast; otherwise
    /// only that host is asked. Send errors are logged and nothing else happens.
    /// </summary>
    private void refreshAgentList(string host = null) {
      lock (nodeList.SyncRoot) {
        nodeList.Clear();
      }
      try {
				string hostname = Dns.GetHostName();
				IPHostEntry hostentry = Dns.GetHostEntry(hostname);
        UdpClient client = new UdpClient();
        byte[] bytes = Encoding.ASCII.GetBytes("command=RSVP\nreplyto="+hostentry.AddressList[0]+"\nport="+udpPort+"\ntransport=udp\n\n");
				// Broadcast, or sent to one host, to the agents' discovery port 34566. Answers arrive in
				// UdpListener.
				client.Send(bytes, bytes.Length, host ?? IPAddress.Broadcast.ToString(), 34566);
				client.Close();
      } catch (Exception e) {
        logger.Error(e, e.ToString());
      }
    }

    /// <summary>
    /// Matches by reference to the Hashtable stored in column 2, not by its contents. Looking up
    /// the group through getGroupIter adds the group row if it does not exist yet.
    /// </summary>
    private bool findAgentIter(out TreeIter iter, Hashtable agent){
      Gtk.TreeIter topLevel;
      agentsStore.GetIterFirst(out topLevel);
      Gtk.TreeIter groupIter = getGroupIter(topLevel, agent);
      Gtk.TreeIter childIter;
      
      if (agentsStore.IterChildren(out childIter, groupIter)) {
        do {
          if (agentsStore.GetValue(childIter, 2) == agent) {
            iter = childIter;
            return true;
          }
        } while (agentsStore.IterNext(ref childIter));
      }
      iter = Gtk.TreeIter.Zero;
      return false;
    }

		/// <summary>
		/// A missing or empty group becomes "UNKNOWN", so such agents share one group row.
		/// </summary>
		public String getGroupName (Hashtable agent) {
			String gn = (String) agent["group"];
			if (String.IsNullOrEmpty(gn)) {
				gn = "UNKNOWN";
			}
			return gn;
		}

    /// <summary>
    /// Finds the group row under root by its display text, or appends a new one with a null
    /// Hashtable; agents are then appended under the returned row.
    /// </summary>
    private Gtk.TreeIter getGroupIter(Gtk.TreeIter root, Hashtable agent) {
      
			Gtk.TreeIter child;

			String groupName = getGroupName(agent);

      if (agentsStore.IterChildren(out child, root)) {
        do {
          String pnStr = (String) agentsStore.GetValue(child, 1);
          if (pnStr.Equals(groupName)) {
            return child;
          }
        } while (agentsStore.IterNext(ref child));
      }
			Pixbuf groupIcon = sideTree.RenderIcon(ImageStock.Group.Name, IconSize.Menu, String.Empty);
      return agentsStore.AppendValues(root, groupIcon, groupName, null);
    }
    
    /**
     * switch the main view to backup mode
     */
    public void SwitchToBackupPanel(System.Collections.Hashtable agent) {
      // Returns early if the notebook is already shown, so the agent row is not selected again.
      if (currentView == backupPanelView) {
        return;
      }
      this.vbox.Remove(currentView);
      
      if (backupPanelView == null) {
        backupPanelView = createBackupPanelView();
      }
      vbox.Add(backupPanelView);
      currentView = backupPanelView;
      
      TreeIter agentIter;
      // The agent's row is selected when it is in the tree; an agent opened from another view may
      // have no row.
      if (findAgentIter(out agentIter, agent)) {
				TreePath path = agentsStore.GetPath(agentIter);
				sideTree.ExpandToPath(path);
				sideTree.ActivateRow(path, sideTree.Columns[0]);
				sideTree.Selection.SelectPath(path);
      }
      vbox.ShowAll();
    }
    
    public void SwitchToAgentsView() {
      if (currentView == agentsView) {
        return;
      }
      this.vbox.Remove (currentView);
      this.vbox.Add (agentsView);
      currentView = agentsView;
      vbox.ShowAll();
    }
    
    /// <summary>
    /// Shows an RPC error, or, for an expired session, offers to reconnect by resetting the session
    /// and logging in again. When showErrorDialog is false the exception is rethrown to the caller
    /// instead of being shown.
    /// </summary>
    public void OnRpcFailure (Exception ex) {
      String msg;
      if (ex is XmlRpcFaultException) {
        XmlRpcFaultException xre = ex as XmlRpcFaultException;
        if(xre.FaultString.IndexOf("SessionExpiredException")>-1){
          BaseMessageDialog md = new BaseMessageDialog(topLevelWindow, MessageType.Error, ButtonsType.None, "Your session on the remote agent has expired.");
          md.AddButtons(new object[] {"Reconnect", ResponseType.Accept, "Close", ResponseType.Ok});
          md.UpdatePlugins = false;
          try {
            ResponseType resp = (ResponseType)md.Run();
            if (resp == ResponseType.Accept) {
              BackupSelectionRpc agentRpc= agentModel.getAgentRpc();
              agentRpc.ResetSession();
              agentRpc.login();
              justReconnected = true;
            }
          }
          finally {
            md.Destroy();
          }
          return;
        }
        msg= String.Format("RPC Fault ({0}): {1}",xre.FaultCode,xre.FaultString);
      } else if (ex is XmlRpcServerException) {
				msg = "RPC Server error:" + ex.Message;
				// A server error also drops the model's RPC state so the next call starts fresh.
				agentModel.resetRpc();
      } else if (ex is XmlRpcException) {
        msg= "RPC Error:" + ex.Message;
      } else {
        msg = ex.Message;
      }
      if (this.showErrorDialog) {
        DialogUtils.ShowDialog(topLevelWindow, MessageType.Error, ButtonsType.Close, msg, false, false);
      } else {
        throw ex;
      }
    }

    /// <summary>
    /// Reloads the open agent from the given settings; on failure the model leaves the cache and
    /// the error is reported, and the backup and logs panels are refreshed either way.
    /// </summary>
    public void Refresh(Hashtable agentSettings)
    {
      this.backupPanel.Clear();
      this.logsPanel.Clear();
      this.restorePanel.Clear();
      int hashCode = agentSettings["group"].GetHashCode() + agentSettings["account"].GetHashCode();
      try
      {
        this.restorePanel.Refresh();
        this.summaryPanel.ShowInfo(agentSettings);
        SoftwareVersionString = summaryPanel.SoftwareVersion;
        // init the backup trees
        this.DoInitBackupPanel();
      }
      catch (Exception ex)
      {
        this.agentCache.Remove(hashCode);
        OnRpcFailure(ex);
      }
      this.backupPanel.Refresh();
      this.logsPanel.Refresh(agentSettings);
      this.justReconnected = false;

    }

    internal bool AssertMinimumVersion () {
      // No agent's summary has been shown yet: there is no agent to act on.
      if (this._softwareVersionString == null) {
        return false;
      }
      int indexBlank = this._softwareVersionString.IndexOf(' ');
      if (indexBlank == -1) {
        indexBlank = this._softwareVersionString.Length - 1;
      }
      // Same slicing as the SoftwareVersionString setter: drop the first character, stop at the
      // first blank.
      String swv = this._softwareVersionString.Substring(1, indexBlank);
      // The text is checked against the SE minimum only.
      if (!this.AgentVersionOk(swv)) {
        DialogUtils.ShowWarningDialog(this.MainWindow, 
          String.Format("To use this feature the remote backup client needs to be at least v{0}. It is currently v{1}. ", MINIMUM_SE_VERSION, swv));
        return false;
      }
      return true;
    }

    protected bool AgentVersionOk() {
      int indexBlank = this._softwareVersionString.IndexOf(' ');
      if (indexBlank == -1) {
        indexBlank = this._softwareVersionString.Length - 1;
      }
      String swv = this._softwareVersionString.Substring(1, indexBlank);
      return AgentVersionOk(swv);
    }

    public bool AgentVersionOk(String localVersion) {
      return AgentVersionOk(localVersion, "SE");
    }
    /// <summary>
    /// Compares part by part up to the number of parts of the minimum, returning on the first part
    /// that differs. Against "4.4.1": "4.3.9" fails at the second part, "5.0" passes at the first
    /// and "4.4.1" passes after all three. A part that is missing or not a number returns true, so
    /// "4.4-beta" passes at "beta". An unknown client kind returns false.
    /// </summary>
    public bool AgentVersionOk(String localVersion, String client) {
      // Splitting on '-' too turns "4.5-2" into 4, 5 and 2.
      String[] lv = localVersion.Split('.', '-');
      String[] mv;

      if (client.Equals("SE")) {
        mv = MINIMUM_SE_VERSION.Split('.');
      } else if(client.Equals("DL")) {
        mv = MINIMUM_DL_VERSION.Split('.');
      } else if (client.Equals("ESE")) {
        mv = MINIMUM_ESE_VERSION.Split('.');
      } else {
        return false;
      }

      for (int i = 0; i < mv.Length; i++) {
        try {
          int iMajorLocal = int.Parse(lv[i]);
          int iMajorMin= int.Parse(mv[i]);
          if (iMajorLocal < iMajorMin) {
            return false;
          }
          if (iMajorLocal > iMajorMin) {
            return true;
          }
        }catch {
          return true; // it could be a dev-nr
        }
      }
      return true;
    }
    #endregion

    #endregion

    /// <summary>
    /// The PulseAll wakes a state thread waiting in Monitor.Wait; because fetching is suspended it
    /// skips the fetch, sees stopped and leaves its loop. stop then closes the socket and aborts
    /// the threads.
    /// </summary>
    public void Dispose () {
      stopped = true;
      SuspendFetchingAgentState();
      lock (this)
      {
        Monitor.PulseAll(this);
      }
      this.stop();
      if(agentModel != null) {
				agentModel.resetRpc();
      }
    }
	}
}

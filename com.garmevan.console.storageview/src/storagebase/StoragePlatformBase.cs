/*
 * Builds the storage-platform view plugin for the console: a sorted side tree of servers, popup
 * menus for each kind of node, a toolbar and a main-menu fragment, all driven by one action group.
 * start creates the UIManager and the actions from the embedded XML. The framework then pulls the
 * side panel, toolbar, menu XML, action groups and accelerators through the getters, and the side
 * panel and toolbar are built on first request. Framework events keep the tree in step with the
 * shared server managers: new account servers refill the reports submenu and rebuild the tree,
 * while rename, refresh-view and removal events update single nodes. The mirror, rollup and
 * cleanup handlers store the current tree selection in currentInfo, pass it on, and show any
 * failure in an error dialog. Two sort callbacks order the tree by node type and then by name, and
 * order the server list stores by their active column.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;
using Gdk;
using GLib;
using Gtk;
using NLog;
using CookComputing.XmlRpc;
using Window = Gtk.Window;
using com.garmevan.console.common;
using com.garmevan.console.common.Telemetry;
using com.garmevan.console.framework;
using com.garmevan.console.guiutil;

namespace com.garmevan.console.storagebase
{
    public partial class StoragePlatformBase : ViewPlugin
    {
        protected event EventHandler Refreshed;
        /// <summary>
        /// Created in CreateUIWidgets during start; getToolbar, getActionGroups, getAccelGroup and
        /// OnFrameworkEvent all dereference it, so they assume start has already run.
        /// </summary>
        protected UIManager uim;
        /// <summary>
        /// Columns: 0 stock icon id, 1 displayed name, 2 the node's ServerInfo; assigned in
        /// CreateSidePanel.
        /// </summary>
        protected TreeStore store;
        protected TreeView sideTree;
        /// <summary>
        /// OnFrameworkEvent treats this initial TreeIter.Zero value as "nothing to rebuild" and
        /// returns early while the field still holds it.
        /// </summary>
        protected TreeIter rootIter = TreeIter.Zero;
        private TreeIter accountServerIter;
        private Dictionary<int, TreeIter> regionNodes = new Dictionary<int, TreeIter> ();
        private ActionGroup actionGroup;
        private EventHandler selectionDoneHandler;
        private XmlRpcStruct[] fileServerInfo;
        private XmlRpcStruct[] mirrorServerInfo;
	    protected bool ShowProtectedSizeAll = false;

        private IAsyncResult asyncIsMirrorActive;
        /// <summary>
        /// Starts at DateTime.MinValue, earlier than any timestamp a real check could record.
        /// </summary>
        private DateTime lastMirrorActiveCheck = DateTime.MinValue;
        private string backupAsyncErrorMsg;
        private string restoreAsyncErrorMsg;
        private bool backupNotificationPending;
        private bool restoreNotificationPending;

        private ListStore storageServerStore;
        protected ListStore mirrorServerStore;
        
        protected int currentPageNumber = 0;
        private TreePath lastValidNode = null;
        /// <summary>
        /// Set to true once OnFrameworkEvent has rebuilt the tree and expanded the root row while
        /// the tree was mapped.
        /// </summary>
        protected bool autoloaded = false;

        protected AccountServerInfo _accountServerInfo;

        /// <summary>
        /// Holds whatever GetSelectedServerInfo returned at the last mirror, rollup or cleanup
        /// action; the handlers cast it to StorageServerInfo before use.
        /// </summary>
        protected ServerInfo currentInfo = null;

        /// <summary>
        /// Menu-bar fragment handed to the framework by getMenuXml rather than loaded into uim;
        /// every action it names, including the AdvancedAS and AdvancedSS submenus, is defined in
        /// the "common" group built by CreateUIWidgets, so a new item here needs a matching
        /// ActionEntry there.
        /// </summary>
        private const string uiMainMenuXml =
            "	<menubar name='MainMenu'>" +
        	"   	<menu name='PluginMenu' action='StorageDummyAction'>" +
        	"		<menuitem action='ShowProperties'/>" +
            "		<menuitem action='ConfigureStoragePool'/>" +
            "		<menuitem action='RenameServer'/>" +
            "		<menuitem action='ChangeStoragePool'/>" +
            "		<menuitem action='RemoveServer'/>" +
            "		<menuitem action='RemoveMirrorServer'/>" +
            "		<separator/>" +
        	"		<menuitem action='NewFileServer'/>" +
        	"		<menuitem action='ChangeStoragePoolPassword'/>" +            
            "       <menuitem action='AddStoragePool'/>" +
            "		<menuitem action='NewSlaveServer'/>" +
            "		<menuitem action='DeleteStoragePool'/>" +
            "		<separator/>" +
            "		<menuitem action='BackupDatabase'/>" +
            "		<menuitem action='RestoreDatabase'/>" +
            "		<separator/>" +
            "		<menuitem action='NewMirrorServer'/>" +
            "		<separator/>" +
            "       <menu action='AdvancedAS'>" +
            "		<menuitem action='UpdateLicense'/>" +
            "		<menuitem action='LicenceInformation'/>" +
            "		<menuitem action='ChangeNSPassword'/>" +
            "		<menuitem action='ChangeMSPassword'/>" +
            "       </menu>" +
            "       <menu action='AdvancedSS'>" +
            "		<menuitem action='OverrideServerIp'/>" +
            "		<menuitem action='LockStorageServer'/>" +
            "		<menuitem action='RestartServer'/>" +
            "		<menuitem action='InstantData'/>" +
            "		<separator/>" +
            "		<menuitem action='StartRollup'/>" +
            "		<menuitem action='StartCleanup'/>" +
            "       </menu>" +
            "		<separator/>" +
            "		<menuitem action='StartMirror'/>" +
            "		<menuitem action='AbortMirror'/>" +
            "		<separator/>" +
        	"		<menuitem action='Refresh'/>" +
        	"	    </menu>" +
        	"  </menubar>";

        /// <summary>
        /// Loaded into uim by CreateUIWidgets: one popup per kind of tree node plus the toolbar
        /// that getToolbar fetches through "/Toolbar". The ServerReports submenu of
        /// StorageServerPopup starts with only the Dummy item and is looked up by OnFrameworkEvent
        /// as "/StorageServerPopup/ServerReports"; renaming either element makes GetWidget return
        /// null and the report fill is skipped.
        /// </summary>
        private const string uiXml =
            "<ui>" +
                "   <popup name='StoragePlatformPopup'>" +
                "       <menuitem action='ShowProperties'/>" +
                "		<separator/>" +
                "		<menuitem action='AddStoragePool'/>" +
                "		<separator/>" +
                "       <menu action='Advanced2'>" +
                "		<menuitem action='UpdateLicense'/>" +
                "		<menuitem action='LicenceInformation'/>" +
                "		<menuitem action='ChangeNSPassword'/>" +
                "		<menuitem action='CheckServers'/>" +
                "		</menu>" +
                "		<separator/>" +
                "		<menuitem action='Refresh'/>" +
                "		<separator/>" +
                "	</popup>" +
                "   <popup name='AccountServersPopup'>" +
                "		<menuitem action='NewSlaveServer'/>" +
                "		<separator/>" +
                "		<menuitem action='BackupDatabase'/>" +
                "		<menuitem action='RestoreDatabase'/>" +
                "		<separator/>" +
                "       <menu action='Advanced2'>" +
                "		<menuitem action='UpdateLicense'/>" +
                "		<menuitem action='LicenceInformation'/>" +
                "		<menuitem action='ChangeNSPassword'/>" +
                "		<menuitem action='CheckServers'/>" +
                "		</menu>" +
                "		<separator/>" +
                "		<menuitem action='Refresh'/>" +
                "		<separator/>" +
                "	</popup>" +
                "   <popup name='AccountServerPopup'>" +
                "       <menuitem action='ShowProperties'/>" +
                "		<menuitem action='RenameServer'/>" +
                "       <menu action='Advanced2'>" +
                "		<menuitem action='UpdateLicense'/>" +
                "		<menuitem action='RestartServer'/>" +
                "		<menuitem action='CheckServers'/>" +
                "		</menu>" +
                "		<separator/>" +
                "		<menuitem action='Refresh'/>" +
                "		<separator/>" +
                "	</popup>" +
                "   <popup name='StoragePoolPopup'>" +
                "		<menuitem action='ConfigureStoragePool'/>" +
                "		<separator/>" +
                "		<menuitem action='NewFileServer'/>" +
                "		<menuitem action='ChangeStoragePoolPassword'/>" +
                "		<menuitem action='DeleteStoragePool'/>" +
                "		<separator/>" +
                "		<menuitem action='Refresh'/>" +
                "	</popup>" +
                "   <popup name='StorageInfoPopup'>" +
                "		<menuitem action='ShowPercentages'/>" +
                "		<separator/>" +
                "		<menuitem action='Refresh'/>" +
                "	</popup>" +
                "   <popup name='StorageServerPopup'>" +
                "       <menuitem action='ShowProperties'/>" +
                "		<menuitem action='RenameServer'/>" +
                "		<menuitem action='ChangeStoragePool'/>" +
                "		<menuitem action='RemoveServer'/>" +
                "		<separator/>" +
                "		<menuitem action='NewMirrorServer'/>" +
                "		<separator/>" +
                "       <menu action='Advanced3'>" +
                "		<menuitem action='OverrideServerIp'/>" +
                "		<menuitem action='LockStorageServer'/>" +
                "		<menuitem action='RestartServer'/>" +
                "		<menuitem action='InstantData'/>" +
                "		<separator/>" +
                "		<menuitem action='StartRollup'/>" +
                "		<menuitem action='StartCleanup'/>" +
                "		</menu>" +
                "       <menu action='ServerReports'>" +
                "		<menuitem action='Dummy'/>" +
                "		</menu>" +
                "		<separator/>" +
                "		<menuitem action='StartMirror'/>" +
                "		<menuitem action='AbortMirror'/>" +
                "		<separator/>" +
                "		<menuitem action='Refresh'/>" +
                "	</popup>" +
                "   <popup name='MirrorServerPopup'>" +
                "       <menuitem action='ShowProperties'/>" +
                "		<menuitem action='RenameServer'/>" +
                "		<menuitem action='RemoveMirrorServer'/>" +
                "		<separator/>" +
                "		<menuitem action='NewMirrorServer'/>" +
                "		<separator/>" +
                "		<menuitem action='StartMirror'/>" +
                "		<menuitem action='AbortMirror'/>" +
                "       <menu action='Advanced4'>" +
                "		<menuitem action='OverrideMirrorIp'/>" +
                "		<menuitem action='RestartServer'/>" +
                "		<menuitem action='InstantData'/>" +
                "		<separator/>" +
                "		<menuitem action='StartRollup'/>" +
                "		<menuitem action='StartCleanup'/>" +
                "		</menu>" +
                "		<separator/>" +
                "		<menuitem action='Refresh'/>" +
                "	</popup>" +
                "   <popup name='RemoveServerPopup'>" +
                "		<menuitem action='OverrideServerIp'/>" +
                "		<menuitem action='OverrideMirrorIp'/>" +
                "		<menuitem action='RemoveServer'/>" +
                "		<menuitem action='RemoveMirrorServer'/>" +
                "		<menuitem action='RemoveSlaveServer'/>" +
                "	</popup>" +
                "   <popup name='TapeServerPopup'>" +
                "		<menuitem action='RestartServer'/>" +
                "		<menuitem action='RenameServer'/>" +
                "		<menuitem action='RemoveTapeServer'/>" +
                "		<separator/>" +
                "		<menuitem action='Refresh'/>" +
                "	</popup>" +
                "   <popup name='SlaveServerPopup'>" +
                "       <menuitem action='ShowProperties'/>" +
                "		<menuitem action='RenameServer'/>" +
                "		<menuitem action='RemoveSlaveServer'/>" +
                "		<menuitem action='Refresh'/>" +
                "		<menuitem action='RestartServer'/>" +
                "	</popup>" +
                "   <toolbar name='Toolbar'>" +
                "       <toolitem action='NewFileServer'/>" +
                "       <toolitem action='AddStoragePool'/>" +
                "		<separator/>" +
                "		<toolitem action='Refresh'/>" +
                "		<separator/>" +
                "		<toolitem action='ShowProperties'/>" +
                "		<toolitem action='ConfigureStoragePool'/>" +
                "		<separator/>" +
                "		<toolitem action='BackupDatabase'/>" +
                "		<toolitem action='RestoreDatabase'/>" +
                "		<separator/>" +
                "		<toolitem action='LicenceInformation'/>" +
                "		<separator/>" +
                "		<toolitem action='StartMirror'/>" +
                "		<toolitem action='AbortMirror'/>" +
                "  </toolbar>" +
            "</ui>";

        public override void start(PluginContext aContext)
        {
            // Base setup runs before anything in this class touches m_context.
            base.start(aContext);

            // From here on every framework event is delivered to OnFrameworkEvent.
            aContext.FrameworkListener += OnFrameworkEvent;
                
            // Builds the action group and uim; the toolbar, action-group and accelerator getters
            // dereference uim and depend on this having run.
            CreateUIWidgets();

            m_context.FireFrameworkEvent(new LogViewsActiveEventArgs (false));

            HelpUrl = "SPConfig.html";
        }

        public override void onViewed()
        {
            base.onViewed();
            // Re-runs the selection handling every time the view is shown, not only when the
            // selection changes.
            SelectedServerChanged ();
        }

        public override Container getSidePanel()
        {
            // Built on the first request and reused afterwards, so CreateSidePanel, with its
            // single BuildTree call, runs once through this getter.
            if (m_sidePanel == null)
            {
                m_sidePanel = CreateSidePanel();
            }
            return m_sidePanel;
        }

        public override Toolbar getToolbar()
        {
            if (m_toolbar == null)
            {
                // Taken from the "/Toolbar" element of uiXml; if that UI load failed, GetWidget
                // returns null, nothing is cached and each later call looks again.
                m_toolbar = (Toolbar)uim.GetWidget("/Toolbar");
            }
            return m_toolbar;
        }

        public override string getMenuXml()
        {
            return uiMainMenuXml;
        }

        /// <summary>
        /// Exposes the action groups inserted into uim, which includes the "common" group from
        /// CreateUIWidgets.
        /// </summary>
        public override ActionGroup[] getActionGroups()
        {
            return uim.ActionGroups;
        }

        public override AccelGroup getAccelGroup()
        {
            return uim.AccelGroup;
        }

        /// <summary>
        /// Dispatches on the event id; only five ids are handled and all others are ignored.
        /// </summary>
        protected virtual void OnFrameworkEvent(object aSrc, FrameworkEventArgs anArgs)
        {
            if (anArgs.Id == FrameworkEventId.AccountServersAdded)
            {
                // The reports submenu is refilled from the active account server, if there is one,
                // even when the tree has not been built yet.
                AccountServerInfo current = AccountServerManager.Instance.ActiveServer;
                if ((current != null))
                {
                    MenuItem menuItem = (MenuItem)uim.GetWidget("/StorageServerPopup/ServerReports");
                    if (menuItem != null)
                    {
                        // OnReport is passed as the handler for the generated report entries.
                        Utils.FillReportMenu(menuItem, current.ServerReports, OnReport);
                    }
                }
                
                // While rootIter still equals its initial TreeIter.Zero there is no tree to
                // rebuild, so the event stops here after the menu update.
                if (rootIter.Equals(TreeIter.Zero))
                    return;
                    
                // The whole tree is rebuilt for every such event, not patched node by node.
                BuildTree();
                
                try
                {
                    // Expansion is attempted only while the tree is mapped; any exception from the
                    // path lookup or the expansion is swallowed, so a failed expand never
                    // interrupts event dispatch.
                    if (sideTree.IsMapped)
                    {
                        ExpandTreeRow(store.GetPath(rootIter));
                        // Reached only if the expand did not throw.
                        autoloaded = true;
                    }
                }
                catch (Exception)
                {
                }
            }
            else if (anArgs.Id == FrameworkEventId.UserName_PasswordChanged)
            {
                // Pushes the changed credentials carried by the event's server into the shared
                // ServerManager.
                ServerManager.Instance.UpdateUserPassword (anArgs.Server.UserName, anArgs.Server.Password);
            }
            // RefreshBoundView (fired here after a rename or a new address) shows the node's new label.
            else if (anArgs.Id == FrameworkEventId.ServerRenamed || anArgs.Id == FrameworkEventId.RefreshBoundView)
            {
                RenameServerNode (anArgs.Server);
            }
            else if (anArgs.Id == FrameworkEventId.ServerRemoved)
            {
                // Drops the node of the event's server from the tree.
                RemoveServerNode (anArgs.Server);
            }
        }

        /// <summary>
        /// Builds the side panel once for getSidePanel: model with its sort rules, view, a single
        /// icon-plus-text column, event hooks, and then the initial BuildTree before the widget is
        /// shown.
        /// </summary>
        private Container CreateSidePanel()
        {
            var scrolled = new ScrolledWindow
            {
                ShadowType = ShadowType.EtchedIn
            };
            scrolled.SetPolicy (PolicyType.Automatic, PolicyType.Automatic);
            
            store = new TreeStore(typeof(string), typeof(string), typeof(ServerInfo));
            store.SetSortFunc(1, OnSortServerTree);
            store.DefaultSortFunc = OnSortServerTree;
            // Sorting by column 1 ascending activates OnSortServerTree, which ignores column 1 and
            // orders rows by the ServerInfo in column 2, first by type and then by name.
            store.SetSortColumnId(1, SortType.Ascending);
            sideTree = new A5TreeView(store)
            {
                EnableSearch = false
            };

            var pixbufCellRenderer = new CellRendererPixbuf
            {
                Xalign = 0
            };
            var textCellRenderer = new CellRendererText
            {
                Xpad = 10
            };
            
            var column = new TreeViewColumn();
            column.PackStart(pixbufCellRenderer, false);
            column.PackStart(textCellRenderer, true);
            column.SetAttributes(pixbufCellRenderer, "stock_id", 0);
            column.SetAttributes(textCellRenderer, "text", 1);            
            sideTree.AppendColumn(column);
            
            sideTree.HeadersVisible = false;
            
            sideTree.ButtonReleaseEvent += OnTreeButtonRelease;
            sideTree.RowActivated += OnRowActivated;
            sideTree.Mapped += OnSideTreeMapped;

            // Filled before the widget is added and shown, so the first display already has rows.
            BuildTree();

            scrolled.Add(sideTree);
            scrolled.ShowAll();
            
            return scrolled;
        }

        /// <summary>
        /// Lazily creates the 23-column model for the storage-server list. Every read, not just the
        /// first, re-registers OnSortServerStore on every column and resets the sort to column 2
        /// (Host) ascending, replacing any sort chosen since the previous read.
        /// </summary>
        protected ListStore StorageServerStore
        {
            get 
            {
                if (storageServerStore == null)
                {
                    storageServerStore =
                        new ListStore(
                            typeof (string), //Server Name
                            typeof (int), //Type
                            typeof (string), //Host
                            typeof (bool), //IsCompositeRow
                            typeof (long), //Size
                            typeof (long), //Saving
                            typeof (int), //ProtectedPercentage
                            typeof (long), //ProtectedInBytes
                            typeof (long), //TemporaryIn
                            typeof (long), //ReplicatedIn
                            typeof (long), //ProtectedOut
                            typeof (long), //TemporaryOut
                            typeof (long), //ReplicatedOut
                            typeof (decimal), //TotalMirroring
                            typeof (long), //TotalMirroringOut
                            typeof (decimal), //TotalRollups
                            typeof (long), //TotalRollupsOut
                            typeof (decimal), //TotalCleanups
                            typeof (long), //TotalCleanupsOut
                            typeof (bool), //InstantDataServer
                            typeof (string), //LockStorageServerValue
                            typeof (string), //ServerModeServerValue
                            typeof (string)  //CommandType
                            );
                }

                // The default sort func is used when the sort id is the default id;
                // OnSortServerStore then sees a negative column and falls back to column 1.
                storageServerStore.DefaultSortFunc = OnSortServerStore;

                // Every column shares one comparer, which looks up the active column itself
                // instead of depending on the column it was registered for.
                for (int i=0; i < storageServerStore.NColumns; i++)
                    storageServerStore.SetSortFunc (i, OnSortServerStore);

                storageServerStore.SetSortColumnId (2, SortType.Ascending);
                return storageServerStore;
            }
        }

        /// <summary>
        /// Same lazy pattern for the 10-column mirror-server model, including the reset to Host
        /// ascending on every read.
        /// </summary>
        protected ListStore MirrorServerStore
        {
            get 
            {
                if (mirrorServerStore == null)
                {
                    mirrorServerStore =
                        new ListStore(
                            typeof (string), //Server Name
                            typeof (int), //Type
                            typeof (string), //Host
                            typeof (bool), //IsCompositeRow
                            typeof (long), //Size
                            typeof (long), //Saving
                            typeof (int), //ProtectedPercentage
                            typeof (long), //ProtectedSize
                            typeof (string), //InstantDataServer
                            typeof (string) //State
                            );
                }

                mirrorServerStore.DefaultSortFunc = OnSortServerStore;

                for (int i=0; i < mirrorServerStore.NColumns; i++)
                    mirrorServerStore.SetSortFunc (i, OnSortServerStore);

                mirrorServerStore.SetSortColumnId (2, SortType.Ascending);
                return mirrorServerStore;
            }
        }

        /// <summary>
        /// Comparer for the side tree. A row whose ServerInfo is null sorts after a row that has
        /// one; when both are null the first argument is still reported as larger.
        /// </summary>
        private int OnSortServerTree(TreeModel model, TreeIter a, TreeIter b)
        {
            // Reads column 2 whatever column the sort was requested on.
            int serverInfoColumn = 2;
            try
            {
                ServerInfo x = (ServerInfo)model.GetValue(a, serverInfoColumn);
                if (x == null)
                    return 1;
                ServerInfo y = (ServerInfo)model.GetValue(b, serverInfoColumn);
                if (y == null)
                    return -1;

                // StorageServers and MirrorServers are placed before AccountServers and Regions
                if ((x.Type == NodeType.FileServer || x.Type == NodeType.MirrorServer) && (y.Type == NodeType.AccountServer || y.Type == NodeType.Region)
                    || (x.Type == NodeType.TapeServer && y.Type == NodeType.MirrorServer))
                {
                    // Besides the rule in the comment above, a TapeServer sorts before a
                    // MirrorServer; for example, x TapeServer and y MirrorServer returns -1, so
                    // the tape node is listed first.
                    return -1;
                }
                // Mirror of the check above, so that swapping the arguments turns -1 into 1 and
                // the ordering stays consistent.
                if ((y.Type == NodeType.FileServer || y.Type == NodeType.MirrorServer) && (x.Type == NodeType.AccountServer || x.Type == NodeType.Region)
                    || (y.Type == NodeType.TapeServer && x.Type == NodeType.MirrorServer))
                {
                    return 1;
                }

                // Pairs not ordered by type, such as two FileServers, a FileServer and a
                // TapeServer, or a TapeServer and an AccountServer, fall through to this name
                // comparison.
                return NaturalStringComparer.Compare(x.ServerName, y.ServerName);
            }
            catch (Exception ex)
            {
                // Any exception is logged and the pair is then treated as equal by returning 0.
                Logger.ErrorException("Error: " + ex.Message, ex);
            }
            return 0;
        }

        /// <summary>
        /// Comparer shared by every column of StorageServerStore and MirrorServerStore; it reads
        /// the active sort column and order from the model, and the cast requires that model to be
        /// a ListStore.
        /// </summary>
        private int OnSortServerStore(TreeModel model, TreeIter a, TreeIter b)
        {
            int column;
            SortType sortType;
            ((ListStore)model).GetSortColumnId(out column, out sortType);

            // Negative ids, such as the default-sort id, fall back to column 1 (Type).
            if (column < 0)
                column = 1;

            try
            {

                // Rows with no name in column 0 go last. GTK reverses a comparer's result for
                // descending order, so the sign is flipped here to keep such rows at the bottom in
                // both directions; the null checks on the sort column below work the same way.
                var name = model.GetValue(a, 0);
                if (name == null)
                    return sortType == SortType.Ascending ? 1 : -1;
                var name1 = model.GetValue(b, 0);
                if (name1 == null)
                    return sortType == SortType.Ascending ? -1 : 1;

                var x = model.GetValue(a, column);
                var y = model.GetValue(b, column);

                if (x == null)
                    return sortType == SortType.Ascending ? 1 : -1;
                if (y == null)
                    return sortType == SortType.Ascending ? -1 : 1;

                // Every column type, including long, int, decimal and bool, is compared through
                // ToString with NaturalStringComparer; for example, size values 900 and 1200 are
                // compared as the strings "900" and "1200".
                return NaturalStringComparer.Compare(x.ToString(), y.ToString());
            }
            catch (Exception ex)
            {
                // Logged together with the column number; the pair is then treated as equal.
                Logger.ErrorException("Error: " + column + ex.Message, ex);
            }
            return 0;
        }

        /// <summary>
        /// Defines every action that the two XML descriptions refer to, registers them in one group
        /// named "common", loads uiXml into a new UIManager, hooks telemetry, and then creates the
        /// icon sets.
        /// </summary>
        private void CreateUIWidgets()
        {
            // Each entry is name, stock icon, label, accelerator, tooltip and handler, and its
            // name must match the action attributes in uiXml and uiMainMenuXml. The
            // ShowPercentages label is chosen once here from
            // AppSettings.Instance.displayStoragePercentages, so it reflects that setting at
            // creation time.
            var mainMenuToolbarActionEntries = new[] {
                new ActionEntry ("StorageDummyAction", null, "AccountServer", null, null, OnMainMenuDummy),
                new ActionEntry ("RenameServer", ImageStock.Rename.Name, "Rename...", null, null, OnRenameServer),
                new ActionEntry ("InstantData", ImageStock.InstantData.Name, "InstantData...|InstantData", null, null, OnInstantDataServerNode),
                new ActionEntry ("OverrideServerIp", ImageStock.Change.Name, "Change StorageServer address...", null, null, OnOverrideServerIp),
                new ActionEntry ("OverrideMirrorIp", ImageStock.Change.Name, "Change MirrorServer address...", null, null, OnOverrideMirrorIp),
                new ActionEntry ("LockStorageServer", ImageStock.ServerLock.Name, "Lock StorageServer", null, null, OnLockStorageServer),
                new ActionEntry ("Refresh", ImageStock.Refresh.Name, "Refresh", "F5", "Refresh AccountServer", OnRefresh),
                new ActionEntry ("RestartServer", ImageStock.RestartService.Name, "Restart Service", null, null, OnRestartServer),
                
                new ActionEntry ("LicenceInformation", ImageStock.ServerInformation.Name, "Activation Information|Activation", null, "Activation Information", OnActivationInformation),
                
                new ActionEntry ("RemoveServer", ImageStock.ServerRemove.Name, "Delete", null, null, OnRemoveFileServer),
                new ActionEntry ("RemoveMirrorServer", ImageStock.ServerRemove.Name, "Delete", null, null, OnRemoveMirrorServer),
                new ActionEntry ("RemoveTapeServer", ImageStock.ServerRemove.Name, "Delete", null, null, OnRemoveTapeServer),
                new ActionEntry ("RemoveSlaveServer", ImageStock.ServerRemove.Name, "Delete", null, null, OnRemoveSlaveServer),
                
                new ActionEntry ("ShowProperties", ImageStock.Configure.Name, "Configure...", "<alt>Return", null, OnShowProperties),
                
                new ActionEntry ("ChangeNSPassword", ImageStock.ChangeNSPassword.Name, "Change Master Password...|SP Password", null, null, OnChangeNSPassword),
                new ActionEntry ("ChangeMSPassword", ImageStock.ChangeFSPassword.Name, "Change MirrorServer Password...|MS Password", null, null, OnChangeMSPassword),
                
                new ActionEntry ("NewFileServer", ImageStock.ServerAdd.Name, "Add _StorageServer...|Add SS", "<control>Insert", "Add a StorageServer to the Storage Platform", OnNewFileServer),
                new ActionEntry ("ChangeStoragePoolPassword", "", "Change Storage Pool _Password...|Change Storage Pool Password", null, "Changes the current storage pool password or adds a new one if one is not preset", OnChangeStoragePoolPassword),
                new ActionEntry ("ShowPercentages", ImageStock.FileServer.Name, AppSettings.Instance.displayStoragePercentages ? "Hide Saving as Percentage" : "Show Saving as Percentage", null, null, OnShowPercentages),           
                new ActionEntry ("NewSlaveServer", ImageStock.SlaveServerAdd.Name, "Add _Slave AccountServer...|Add Slave AS", null, "Add a Slave AccountServer to the Storage Platform", OnNewSlaveAccountServer),
                new ActionEntry ("NewMirrorServer", ImageStock.MirrorServerAdd.Name, "Add _MirrorServer...|Add MS", null, "Add a Slave AccountServer to the Storage Platform", OnNewMirrorServer),
                new ActionEntry ("CheckServers", ImageStock.AddNetworkVolumeItemIcon.Name, "Scan for new Servers|Monitor", null, "Scan for new Mirror and Tape Servers to monitor", OnCheckServers),
                
                new ActionEntry ("AdvancedAS", "", "Advanced", "", "", null),
                new ActionEntry ("AdvancedSS", "", "Advanced", "", "", null),
                new ActionEntry ("Advanced2", "", "Advanced", "", "", Utils.FixSubMenuItemHandler),
                new ActionEntry ("Advanced3", "", "Advanced", "", "", Utils.FixSubMenuItemHandler),
                new ActionEntry ("Advanced4", "", "Advanced", "", "", Utils.FixSubMenuItemHandler),
                new ActionEntry ("Dummy", "", "Advanced", "", "", Utils.FixSubMenuItemHandler),
                new ActionEntry ("ServerReports", ImageStock.Reports.Name, "Reports", "", "", Utils.FixSubMenuItemHandler),
                new ActionEntry ("UpdateLicense", ImageStock.ServerInformation.Name, "Update Licence Info|Update LS", null, "Update Licence and Certificate information", OnUpdateLicense),
                new ActionEntry ("BackupDatabase", ImageStock.Backup.Name, "Backup Database|Backup DB", null, "Backup AccountServer Database", OnBackupDatabase),
                new ActionEntry ("RestoreDatabase", ImageStock.Restore.Name, "Restore Database|Restore DB", null, "Restore AccountServer Database", OnRestoreDatabase),
                new ActionEntry ("StartMirror", ImageStock.MirrorStart.Name, "Start Mirror", null, null, OnStartMirror),
                new ActionEntry ("AbortMirror", ImageStock.MirrorCancel.Name, "Cancel Mirror", null, null, OnAbortMirror),
                new ActionEntry ("StartRollup", ImageStock.RollupStart.Name, "Start Roll-ups", null, null, OnStartRollup),
                new ActionEntry ("StartCleanup", ImageStock.CleanupStart.Name, "Start Cleanup", null, null, OnStartCleanup),
                new ActionEntry ("AddStoragePool", ImageStock.StoragePoolAdd.Name, "Add Storage Pool...", null, null, OnAddStoragePool),                
                new ActionEntry ("ConfigureStoragePool", ImageStock.Configure.Name, "Configure", null, null, OnConfigureStoragePool),                                
                new ActionEntry ("DeleteStoragePool", "", "Delete", null, null, OnDeleteStoragePool),
                new ActionEntry ("ChangeStoragePool", "", "Change Storage Pool...", null, null, OnChangeStoragePool)
            };

            actionGroup = new ActionGroup ("common");
            actionGroup.Add (mainMenuToolbarActionEntries);
            
            uim = new UIManager ();
            uim.InsertActionGroup(actionGroup, (int)uim.NewMergeId());
            // A GException from validation or from the XML load is logged and swallowed; because
            // PreActivate is hooked inside the same try, a failed load also leaves telemetry
            // unhooked.
            try {                
                Utils.ValidateUIManager (uim);
                uim.AddUiFromString (uiXml);

                uim.PreActivate += UimOnPreActivate;
            }
            catch (GException ex) {
                Logger.ErrorException("Error: " + ex.Message, ex);
            }
            
            CreateIconSets();
        }

        /// <summary>
        /// Records one telemetry entry per activated action and skips actions whose name contains
        /// "menu" in any letter case; a null label is sent as "EmptyAction" and an action without a
        /// group as "No ActionGroup".
        /// </summary>
        private void UimOnPreActivate(object o, PreActivateArgs args)
        {
            if (!args.Action.Name.ToLowerInvariant().Contains("menu"))
                TelemetryHelper.RecordAction(args.Action.Label ?? "EmptyAction", args.Action.Name, (args.Action.ActionGroup?.Name ?? "No ActionGroup"));
        }

        /// <summary>
        /// This handler and the other mirror, rollup and cleanup handlers below follow one pattern:
        /// store the selection in currentInfo, cast it with as to StorageServerInfo (null for any
        /// other node type), call the matching helper, and show the helper's errorMsg in a dialog
        /// when it returns false.
        /// </summary>
        private void OnStartCleanup (object sender, EventArgs e)
        {
            currentInfo = GetSelectedServerInfo ();
            
            string errorMsg;
            if (!OnCleanupNowStart (currentInfo as StorageServerInfo, out errorMsg))
                DialogUtils.ShowErrorDialog (MainWindow, string.Format("Cleanup process could not be started ({0})", errorMsg));
        }

        private void OnStartMirror (object sender, EventArgs e)
        {
            currentInfo = GetSelectedServerInfo ();
            
            string errorMsg;
            // Only this handler skips its helper when nothing is selected; a null selection then
            // shows no dialog.
            if (currentInfo != null && !OnMirrorNowStart(currentInfo as StorageServerInfo, out errorMsg))
                DialogUtils.ShowErrorDialog (MainWindow, String.Format ("Mirror could not be started ({0})", errorMsg));		        
        }

        private void OnAbortMirror (object sender, EventArgs e)
        {
            currentInfo = GetSelectedServerInfo ();
            
            string errorMsg;
            // Same pattern as above, but the dialog reports that the mirror could not be
            // cancelled.
            if (!OnMirrorCancel (currentInfo as StorageServerInfo, out errorMsg))
                DialogUtils.ShowErrorDialog (MainWindow, String.Format ("Mirror could not be canceled ({0})", errorMsg));
        }
        
        private void OnStartRollup(object sender, EventArgs e)
        {
            currentInfo = GetSelectedServerInfo ();
            
            string errorMsg;
            // Same pattern, calling OnRollupNowStart.
            if (!OnRollupNowStart (currentInfo as StorageServerInfo, out errorMsg))
                DialogUtils.ShowErrorDialog (MainWindow, String.Format ("Rollup could not be started ({0})", errorMsg));
        }        

        private void OnAbortRollup(object sender, EventArgs e)
        {
            currentInfo = GetSelectedServerInfo ();
            
            string errorMsg;
            // Same pattern as OnStartRollup, calling OnRollupCancel and reporting a failed
            // cancellation.
            if (!OnRollupCancel (currentInfo as StorageServerInfo, out errorMsg))
                DialogUtils.ShowErrorDialog (MainWindow, String.Format ("Rollup could not be canceled ({0})", errorMsg));
        }                
    }
}

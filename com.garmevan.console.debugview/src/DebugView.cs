/*
 * Shows one DebugInfoPanel per server as a page of a Gtk Notebook, with a context menu for opening
 * and closing those pages. Framework events mostly store pending work in fields (activeServer,
 * serverToRemove), and the periodic update() applies it: it adds or selects the panel for the
 * pending server, removes one requested panel and gives every panel idle time. Panels are kept in
 * a sorted list keyed by server unique name, and when a notebook exists each one is also appended
 * as a page, so lookups go through both structures. Panels are started when the notebook is mapped
 * and stopped when it is unmapped. The tab menu is rebuilt through the UIManager each time it
 * opens, after the account server's server lists are filled over XML-RPC when empty.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using com.garmevan.console.common;
using com.garmevan.console.common.Telemetry;
using com.garmevan.console.framework;
using com.garmevan.console.guiutil;
using com.garmevan.console.storagebase;
using com.garmevan.rpc;
using CookComputing.XmlRpc;
using Gdk;
using Gtk;
using Action = Gtk.Action;
using ActionEntry = Gtk.ActionEntry;
using Object = System.Object;
using Utils = com.garmevan.console.common.Utils;

namespace com.garmevan.console.debugview {

    public delegate void DebugMessageEventHandler(Object sender, DebugEventArgs e);

    /// <summary>
    /// Plugin whose main panel is the notebook of debug panels; the side panel and toolbar from the
    /// base class exist only while CanStayVisible is false.
    /// </summary>
    public class DebugView : StoragePlatformBase {

        /// <summary>
        /// Tab label made of a stock icon and a caption; a right-click or the popup-menu key on
        /// either part calls onPopup with this widget as sender, which OnTabPopup uses to find the
        /// page the menu belongs to.
        /// </summary>
        private class TabWidget : HBox {
            private readonly string iconName;
            private readonly Gtk.Image img;
            private readonly Gtk.Label label;
            private readonly EventHandler onPopup;

            public TabWidget(string caption, string iconName, EventHandler onPopup) {
                this.iconName = iconName;
                this.onPopup = onPopup;
                img = new Gtk.Image();
                UpdateTabIcon();
                // Image and Label have no window of their own to receive button events, so each is
                // wrapped in an EventBox; VisibleWindow false keeps the box from painting a
                // background.
                var iconBox = new EventBox();
                iconBox.ButtonReleaseEvent += ChildButtonRelease;
                iconBox.PopupMenu += ChildPopupMenu;
                iconBox.Add(img);
                iconBox.VisibleWindow = false;
                PackStart(iconBox, false, false, 0);
                label = new Gtk.Label(caption);
                var textBox = new EventBox();
                textBox.ButtonReleaseEvent += ChildButtonRelease;
                textBox.PopupMenu += ChildPopupMenu;
                textBox.Add(label);
                textBox.VisibleWindow = false;
                PackStart(textBox, true, true, 4);
                ShowAll();
            }

            /// <summary>
            /// Both children forward their events to this HBox's own handlers so icon and caption
            /// behave the same.
            /// </summary>
            private void ChildButtonRelease(Object o, ButtonReleaseEventArgs args) {
                args.RetVal = OnButtonReleaseEvent(args.Event);
            }

            private void ChildPopupMenu(Object o, PopupMenuArgs args) {
                args.RetVal = OnPopupMenu();
            }

            /// <summary>
            /// Opens the popup only for a button-3 release that the base handler did not consume,
            /// and reports the event handled only when a popup callback exists.
            /// </summary>
            protected override Boolean OnButtonReleaseEvent(EventButton evnt) {
                Boolean rc = base.OnButtonReleaseEvent(evnt);
                if (rc || evnt.Button != 3) return rc;
                DoPopup();
                rc = onPopup != null;
                return rc;
            }

            protected override Boolean OnPopupMenu() {
                DoPopup();
                return onPopup != null;
            }

            protected void DoPopup() {
                if (onPopup != null)
                    onPopup(this, new EventArgs());
            }

            public void Update(String caption) {
                label.Text = caption;
            }

            public void AppOptionsChanged() {
                UpdateTabIcon();
            }

            /// <summary>
            /// Tab height follows the small toolbar icon size plus 4 pixels; if the size lookup
            /// fails, 32 is used, giving a height of 36.
            /// </summary>
            private void UpdateTabIcon() {
                img.SetFromStock(iconName, AppSettings.Instance.smallToolbarSize);
                if (!Icon.SizeLookup(AppSettings.Instance.smallToolbarSize, out _, out var smallToolbarIconHeight))
                    smallToolbarIconHeight = 32;
                HeightRequest = smallToolbarIconHeight + 4;
            }
        }

        /// <summary>
        /// Panels keyed by server UniqueName; because the list is sorted, Keys is in key order and
        /// can be walked by index in OnCloseOtherTabs.
        /// </summary>
        private readonly SortedList<String, DebugInfoPanel> panels = new SortedList<String, DebugInfoPanel>();

        /// <summary>
        /// Server picked by a login or ServerSelected event, held until LoadActiveServer adds and
        /// selects its panel and then resets this to null.
        /// </summary>
        private ServerInfo activeServer;

        private Notebook notebook;

        /// <summary>
        /// Merge id of the popup XML last added to the UIManager; 0 means nothing has been merged
        /// yet, so there is nothing to remove.
        /// </summary>
        private uint popupMenuXmlMergeID;

        private const ServerPrependStyle prependStyle = ServerPrependStyle.None;

        /// <summary>
        /// Unique name of the server whose tab is current; written through SelectedServer, or
        /// directly where activation must not run twice.
        /// </summary>
        private String selectedServer;

        /// <summary>
        /// Set by a Refresh event; update() removes the matching panel once and resets this to
        /// null.
        /// </summary>
        private String serverToRemove;

        /// <summary>
        /// reflect if the Diagnostics Toolbar is toggled on or off.
        /// </summary>
        private Boolean diagnosticsButtonActive;

        /// <summary>
        /// Telemetry is recorded only when the state really flips; the value is stored either way.
        /// </summary>
        public Boolean DiagnosticsButtonActive {
            get => diagnosticsButtonActive;
            set {
                if (diagnosticsButtonActive != value) {
                    TelemetryHelper.RecordAction(value? "DiagnosticsOn": "DiagnosticsOff", "toggleDiagnostics", "DebugView");
                }

                diagnosticsButtonActive = value;
            }
        }

        /// <summary>
        /// Kept in a field so the same delegate instance can be detached and reattached around
        /// programmatic page changes.
        /// </summary>
        private SwitchPageHandler switchPageHandler;

        /// <summary>
        /// True while ClearNotebook removes pages, so the SwitchPage events this causes do not
        /// change the selection.
        /// </summary>
        private Boolean _clearing;

        /// <summary>
        /// {0} is filled with one menuitem line per server from AddXmlToMerge; every action named
        /// here must be in a group of the UIManager, which NeedActions and OnTabPopup provide.
        /// </summary>
        private const String uiPopupMenuXml = "<ui>" +
                                              "    <popup name='TabMenu' action='DebugDummyAction'>" +
                                              "        <menuitem action='CloseTab'/>" +
                                              "        <menuitem action='CloseOtherTabs'/>" +
                                              "        <menuitem action='ShowAllTabs'/>" +
                                              "        <separator/>" +
                                              "        {0}" +
                                              "    </popup>" +
                                              "</ui>";

        /// <summary>
        /// Builds the notebook on first use; the line after the null check needs notebook, which
        /// CreateMainPanel sets, and tabs are shown only when CanStayVisible is true.
        /// </summary>
        public override Container getMainPanel() {
            if (m_mainPanel == null)
                m_mainPanel = CreateMainPanel();
            notebook.ShowTabs = CanStayVisible;
            return m_mainPanel;
        }

        public override void start(PluginContext aContext) {
            base.start(aContext);
            HelpUrl = "debug.html";
        }

        /// <summary>
        /// When CanStayVisible is true, any existing side panel is detached and destroyed, its tree
        /// store reset, and null returned; otherwise the base panel is built once and cached.
        /// </summary>
        public override Container getSidePanel() {
            if (CanStayVisible) {
                if (m_sidePanel != null) {
                    RemoveWidgetFromParent(m_sidePanel);
                    rootIter = TreeIter.Zero;
                    store = null;
                    m_sidePanel.Destroy();
                    m_sidePanel = null;
                }
            }
            else {
                if (m_sidePanel == null)
                    m_sidePanel = base.getSidePanel();
            }

            return m_sidePanel;
        }

        /// <summary>
        /// Same rule as the side panel: destroyed and null when CanStayVisible is true, otherwise
        /// built once from the base class.
        /// </summary>
        public override Toolbar getToolbar() {
            if (CanStayVisible) {
                if (m_toolbar != null) {
                    RemoveWidgetFromParent(m_toolbar);
                    m_toolbar.Destroy();
                    m_toolbar = null;
                }
            }
            else {
                if (m_toolbar == null)
                    m_toolbar = base.getToolbar();
            }

            return m_toolbar;
        }

        /// <summary>
        /// Stops every panel and empties the notebook before the base plugin stops.
        /// </summary>
        public override void stop() {
            Clear();
            base.stop();
        }

        /// <summary>
        /// Order matters: the pending active server is handled before the pending removal, then
        /// each panel gets its idle call; only one removal is applied per call.
        /// </summary>
        public override void update() {
            LoadActiveServer();
            if (!String.IsNullOrEmpty(serverToRemove)) {
                RemovePanel(serverToRemove);
                serverToRemove = null;
            }

            foreach (var panel in panels.Values)
                panel.HandleIdle();
            base.update();
        }

        public override void AppOptionsChanged() {
            base.AppOptionsChanged();
            if (notebook == null)
                return;
            foreach (var panel in panels.Values) {
                if (notebook.GetTabLabel(panel) is TabWidget tabWidget)
                    tabWidget.AppOptionsChanged();
            }
        }

        /// <summary>
        /// Starts panels only while the notebook is created and mapped on screen, otherwise stops
        /// them.
        /// </summary>
        public void StartAllIfVisible() {
            if (notebook != null && notebook.IsMapped)
                StartAll();
            else
                StopAll();
        }

        public void StartAll() {
            // GetAllPanels returns a copy, so the loop does not fail if panels is changed while it
            // runs.
            var items = GetAllPanels();
            foreach (var item in items)
                item.Start();
        }

        public void StopAll() {
            var items = GetAllPanels();
            foreach (var item in items)
                item.Stop();
        }

        /// <summary>
        /// Stops panels first, then removes the pages, then forgets them; the field is reset
        /// directly, so no panel is activated.
        /// </summary>
        public void Clear() {
            StopAll();
            ClearNotebook();
            panels.Clear();
            selectedServer = null;
        }

        /// <summary>
        /// Assigning the same name does nothing; assigning null only clears the field, and any
        /// other name activates its panel and selects its node in the side tree.
        /// </summary>
        private String SelectedServer {
            get => selectedServer;
            set {
                if (selectedServer == value) return;
                selectedServer = value;
                if (value != null) {
                    ActivateDebugInfoPanel(value);
                    SelectServerNode(value);
                }
            }
        }

        /// <summary>
        /// With a pending server, its panel is added if new and selected, and all panels start when
        /// diagnostics are on; without one, the main panel is shown only when it has pages and
        /// diagnostics are on.
        /// </summary>
        private void LoadActiveServer() {
            if (activeServer != null) {
                var serverName = activeServer.UniqueName;
                if (!panels.ContainsKey(serverName))
                    AddServer(activeServer);

                activeServer = null;
                SelectedServer = serverName;
                if (DiagnosticsButtonActive)
                    StartAll();
            }
            else {
                // getMainPanel creates the notebook if needed, so notebook is not null here.
                getMainPanel().Visible = notebook.NPages > 0 && DiagnosticsButtonActive;
            }
        }

        /// <summary>
        /// Pages are removed from the last index down so the remaining indexes stay valid.
        /// </summary>
        private void ClearNotebook() {
            if (notebook == null)
                return;
            _clearing = true;
            for (var i = notebook.NPages - 1; i >= 0; i--)
                notebook.RemovePage(i);
            _clearing = false;
        }

        /// <summary>
        /// Most events only store state for update() to act on; a login queues the active server
        /// only for an admin user, and unknown event ids return after the base handling.
        /// </summary>
        protected override void OnFrameworkEvent(Object aSrc, FrameworkEventArgs anArgs) {
            base.OnFrameworkEvent(aSrc, anArgs);

            switch (anArgs.Id) {
                case FrameworkEventId.UserLogIn:
                    if (AccountServerManager.ActiveUserIsAdmin)
                        activeServer = CreateInfoClone(AccountServerManager.Instance.ActiveServer);
                    break;

                case FrameworkEventId.UserLogOut:
                    Clear();
                    break;

                case FrameworkEventId.UserNamePasswordChanged:
                    UpdatePassword(anArgs.Server);
                    break;

                case FrameworkEventId.ServerSelected:
                    activeServer = CreateInfoClone(anArgs.Server);
                    break;

                case FrameworkEventId.ServerConfigurationChanged:
                    UpdateTabLabels();
                    break;

                case FrameworkEventId.Refresh:
                    serverToRemove = anArgs.Server.UniqueName;
                    break;

                case FrameworkEventId.ServerRemoved:
                    break;

                case FrameworkEventId.Exit:
                    StopAll();
                    break;
                default:
                    return;
            }
        }

        /// <summary>
        /// Writes the field rather than the property so activation runs once, through the explicit
        /// call below, after any missing panel is added.
        /// </summary>
        protected override void SelectedServerChanged() {
            selectedServer = currentInfo.UniqueName;
            if (!panels.ContainsKey(selectedServer))
                AddServer(currentInfo);
            ActivateDebugInfoPanel(selectedServer);
        }

        /// <summary>
        /// Registers the tab menu actions in "tabActions" and an empty "tempActions" group that
        /// OnTabPopup refills with one action per server.
        /// </summary>
        private void NeedActions() {
            var actions = new[]
            {
                new ActionEntry("DebugDummyAction", null, "Debug Messages", null, null, null),
                new ActionEntry("CloseTab", null, "_Close", null, "Close this tab", OnCloseTab),
                new ActionEntry("CloseOtherTabs", null, "Close _All Tabs Except This One", null,
                    "Close all other tabs, while keeping this one active", OnCloseOtherTabs),
                new ActionEntry("ShowAllTabs", null, "_Show Tabs for All Servers", null,
                    "Open a tab for the AccountServer and each of the StorageServers connected to it", OnShowAllTabs)
            };
            var ag = new ActionGroup("tabActions");
            ag.Add(actions);

            var agDummy = new ActionGroup("tempActions");

            uim.InsertActionGroup(ag, (Int32)uim.NewMergeId());
            uim.InsertActionGroup(agDummy, (Int32)uim.NewMergeId());
        }

        /// <summary>
        /// The server name comes from the action's ShortLabel, which OnTabPopup sets to the clicked
        /// tab's server before showing the menu.
        /// </summary>
        private void OnCloseTab(Object sender, EventArgs e) {
            var serverName = ((Action)sender).ShortLabel;
            RemovePanel(serverName);
        }

        /// <summary>
        /// Walks the keys backwards because RemovePanel deletes from the list; with keys A, B, C
        /// and B kept, i=2 removes C, i=1 skips B, i=0 removes A.
        /// </summary>
        private void OnCloseOtherTabs(Object sender, EventArgs e) {
            var serverName = ((Action)sender).ShortLabel;
            for (var i = panels.Keys.Count - 1; i >= 0; i--) {
                String serverKey = panels.Keys[i];
                if (serverKey != serverName)
                    RemovePanel(serverKey);
            }
        }

        /// <summary>
        /// Adds the account server's own tab unless the user is a storage admin, selects it when
        /// nothing is selected, then adds every known file, slave and other server; AddServer skips
        /// duplicates.
        /// </summary>
        private void OnShowAllTabs(Object sender, EventArgs e) {
            var accountServer = AccountServerManager.Instance.ActiveServer;
            if (accountServer == null)
                return;
            if (!accountServer.IsStorageAdmin) {
                AddServer(accountServer);
            }

            if (SelectedServer == null)
                SelectedServer = accountServer.UniqueName;

            foreach (var fileServer in accountServer.FileServers)
                AddServer(fileServer);
            foreach (var slaveServer in accountServer.SlaveServers)
                AddServer(slaveServer);
            foreach (var otherServer in accountServer.OtherServers)
                AddServer(otherServer);
        }

        /// <summary>
        /// Mapping the notebook starts all panels and unmapping stops them, so panels run only
        /// while their view is on screen.
        /// </summary>
        private Container CreateMainPanel() {
            NeedActions();
            notebook = new Notebook {Scrollable = true};
            switchPageHandler = OnNotebookPageSwitched;
            notebook.SwitchPage += switchPageHandler;
            notebook.Mapped += OnNotebookMapped;
            notebook.Unmapped += OnNotebookUnmapped;
            notebook.PopupMenu += OnTabPopup;
            notebook.ButtonReleaseEvent += OnNotebookButtonReleaseEvent;
            notebook.ShowAll();
            return notebook;
        }

        /// <summary>
        /// A right-click on the notebook area sends the notebook itself as sender, which matches no
        /// tab label, so both close actions come out disabled.
        /// </summary>
        private void OnNotebookButtonReleaseEvent(Object o, ButtonReleaseEventArgs args) {
            if (args.Event.Button == 3)
                OnTabPopup(o, args);
        }

        /// <summary>
        /// Page changes made by the user update the selection; changes made during ClearNotebook
        /// are ignored.
        /// </summary>
        private void OnNotebookPageSwitched(Object sender, SwitchPageArgs e) {
            if (!_clearing) {
                var panel = GetPanel((Int32)e.PageNum);
                if (panel != null)
                    SelectedServer = panel.ServerInfo.UniqueName;
            }
        }

        private void OnNotebookMapped(Object sender, EventArgs e) {
            StartAll();
        }

        private void OnNotebookUnmapped(Object sender, EventArgs e) {
            StopAll();
        }

        /// <summary>
        /// A null server gives null, which LoadActiveServer treats as nothing pending.
        /// </summary>
        private static ServerInfo CreateInfoClone(ServerInfo server) {
            return server != null ? new ServerInfo(server) : null;
        }

        private IEnumerable<DebugInfoPanel> GetAllPanels() {
            var items = new DebugInfoPanel[panels.Count];
            panels.Values.CopyTo(items, 0);
            return items;
        }

        /// <summary>
        /// Returns null for an index outside the page range or when no notebook exists; pages are
        /// cast to DebugInfoPanel, the type AddServer appends.
        /// </summary>
        private DebugInfoPanel GetPanel(Int32 pageIndex) {
            return notebook != null && pageIndex >= 0 && notebook.NPages > pageIndex ? (DebugInfoPanel)notebook.GetNthPage(pageIndex) : null;
        }

        private DebugInfoPanel GetPanel(String uniqueName) {
            return panels.TryGetValue(uniqueName, out var panel) ? panel : null;
        }

        /// <summary>
        /// Linear scan of the pages; -1 when there is no notebook or no page for that server.
        /// </summary>
        private Int32 FindIndexForPanel(String uniqueName) {
            if (notebook == null) return -1;
            for (var i = 0; i < notebook.NPages; i++) {
                var panel = (DebugInfoPanel)notebook.GetNthPage(i);
                if (panel.ServerInfo.UniqueName == uniqueName) return i;
            }

            return -1;
        }

        /// <summary>
        /// Matches panels by user name, not by server, so every panel logged in as that user takes
        /// the new password and restarts.
        /// </summary>
        private void UpdatePassword(ServerInfo info) {
            panels.Values.Where(panel => panel.ServerInfo.UserName == info.UserName)
                .ForEach(panel => {
                         panel.ServerInfo.Password = info.Password;
                         panel.Restart();
                     });
        }

        /// <summary>
        /// Recomputes every tab caption from its server info, for example after a server
        /// configuration change.
        /// </summary>
        private void UpdateTabLabels() {
            foreach (var panel in panels) {
                if (notebook.GetTabLabel(panel.Value) is TabWidget label) {
                    var displayName = Utils.GetServerDisplayName(panel.Value.ServerInfo, ServerPrependStyle.None);
                    label.Update(displayName);
                }
            }
        }

        /// <summary>
        /// Does nothing without a notebook or a panel for the name; starts the panel only when
        /// diagnostics are on.
        /// </summary>
        private void ActivateDebugInfoPanel(String uniqueName) {
            var panel = GetPanel(uniqueName);
            if (notebook == null || panel == null) return;
            if (DiagnosticsButtonActive) panel.Start();
            var tabIndex = FindIndexForPanel(uniqueName);
            if (tabIndex >= 0) {
                // The switch handler is detached while the page is changed here, so
                // OnNotebookPageSwitched does not re-enter the SelectedServer setter; finally
                // reattaches it even if the change throws.
                notebook.SwitchPage -= switchPageHandler;
                try {
                    notebook.CurrentPage = tabIndex;
                }
                finally {
                    notebook.SwitchPage += switchPageHandler;
                }
            }

            UpdateTabLabels();
            panel.EnsureVisible();
            // Tells the framework that a log view is active; RemovePanel sends false when the last
            // panel goes.
            m_context.FireFrameworkEvent(new LogViewsActiveEventArgs(true));
        }

        /// <summary>
        /// Asks the framework to load an account, passing a ServerInfo whose only set field is
        /// Title.
        /// </summary>
        public void GoToAccount(String account) {
            var si = new ServerInfo {Title = account};
            var fea = new FrameworkEventArgs(si, FrameworkEventId.LoadAccount);
            m_context.FireFrameworkEvent(fea);
        }

        /// <summary>
        /// Ignores null, servers that already have a panel, and file clients marked HideLogs.
        /// </summary>
        private void AddServer(ServerInfo info) {
            if (info == null || panels.ContainsKey(info.UniqueName))
                return;

            if (info.Type == NodeType.FileClient && info.HideLogs)
                return; // Skip this one

            var panel = new DebugInfoPanel(info, this);
            // When the notebook does not exist yet, the panel is stored in the list only and gets
            // no page here.
            panels[info.UniqueName] = panel;
            if (notebook != null) {
                Utils.GetServerDisplayInfo(info, ServerPrependStyle.None, out var iconName, out var caption);
                notebook.AppendPage(panel, new TabWidget(caption, iconName, OnTabPopup));
                // ShowAll is needed only when the notebook is already on screen, so the new page
                // becomes visible.
                if (notebook.IsMapped)
                    notebook.ShowAll();
            }
        }

        /// <summary>
        /// Finds the server of the tab whose label sent the event; selectedAg stays null when the
        /// sender is no tab label.
        /// </summary>
        private void OnTabPopup(Object sender, EventArgs e) {
            String selectedAg = null;
            if (notebook != null) {
                for (var i = 0; i < notebook.NPages; i++) {
                    var panel = GetPanel(i);
                    if (notebook.GetTabLabel(panel) != sender) continue;
                    selectedAg = panel.ServerInfo.UniqueName;
                    break;
                }
            }

            var server = AccountServerManager.Instance.ActiveServer;
            RefreshServers(server);
            var actionGroup = uim.ActionGroups.FirstOrDefault(group => group.Name == "tabActions");
            if (actionGroup == null)
                return;

            var action = actionGroup.GetAction("CloseTab");
            action.ShortLabel = selectedAg;
            // Both close actions need a tab to act on and at least two pages, so the last tab
            // cannot be closed from the menu.
            action.Sensitive = selectedAg != null && notebook.NPages > 1;
            action = actionGroup.GetAction("CloseOtherTabs");
            action.ShortLabel = selectedAg;
            action.Sensitive = selectedAg != null && notebook.NPages > 1;
            action = actionGroup.GetAction("ShowAllTabs");
            // Enabled when known servers plus the account server outnumber the pages; with 2 file,
            // 0 slave and 1 other server, 4 > 3 pages enables it.
            action.Sensitive = server.FileServers.Count + server.OtherServers.Count + server.SlaveServers.Count + 1 > notebook.NPages;

            // The previous menu XML is removed and EnsureUpdate applied before its actions are
            // deleted from "tempActions".
            if (popupMenuXmlMergeID != 0)
                uim.RemoveUi(popupMenuXmlMergeID);
            uim.EnsureUpdate();

            String xmlToMerge = null;

            foreach (var ag in uim.ActionGroups) {
                if (ag.Name.Equals("tempActions")) {
                    // Remove all actions from 'tempActions'
                    var actions = ag.ListActions();
                    // Removes actions from the end of the array back to the start.
                    for (var i = actions.Length - 1; i >= 0; i--) ag.Remove(actions[i]);

                    // Add AccountServer first
                    if (!server.IsStorageAdmin)
                        xmlToMerge = AddXmlToMerge(String.Empty, ag, server);

                    // Add storage storageServers
                    server.FileServers.Sort((x, y) => NaturalStringComparer.Compare(x.ServerName, y.ServerName));
                    server.SlaveServers.Sort((x, y) => NaturalStringComparer.Compare(x.ServerName, y.ServerName));
                    server.OtherServers.Sort((x, y) => NaturalStringComparer.Compare(x.ServerName, y.ServerName));
                    foreach (var storageServer in server.FileServers)
                        xmlToMerge = AddXmlToMerge(xmlToMerge, ag, storageServer);

                    foreach (var accountSlave in server.SlaveServers)
                        xmlToMerge = AddXmlToMerge(xmlToMerge, ag, accountSlave);
                    foreach (var otherServer in server.OtherServers)
                        xmlToMerge = AddXmlToMerge(xmlToMerge, ag, otherServer);
                    break;
                }
            }

            // When no server was added, xmlToMerge is null and String.Format puts an empty string
            // in place of {0}.
            popupMenuXmlMergeID = uim.AddUiFromString(String.Format(uiPopupMenuXml, xmlToMerge));

            var menu = (Menu)uim.GetWidget("/TabMenu");
            // The menu opens for button 3 at the current event time; a null widget lookup means no
            // menu is shown.
            menu?.Popup(null, null, null, 3, Gtk.Global.CurrentEventTime);
        }

        /// <summary>
        /// Fills the account server's lists only when they are empty: file servers need the
        /// "service.GetFileServers" right, and any exception from a remote call is ignored, leaving
        /// whatever was added before it.
        /// </summary>
        private void RefreshServers(AccountServerInfo accountServer) {
            if (accountServer.FileServers.Count == 0 && accountServer.UserHasRight("service.GetFileServers")) {
                try {
                    var service = new NSServiceXmlRPC(accountServer.Url, accountServer.UserName, accountServer.Password, false);
                    var async = service.BeginRefreshFileServers(null, null);
                    // Blocks with a visible wait until the asynchronous refresh completes before
                    // EndRefreshServers reads its result.
                    new WaitVisually(new[] {async}, MainWindow);
                    var refreshedServers = service.EndRefreshServers(async);
                    accountServer.FileServers.Clear();
                    foreach (var refreshedServer in refreshedServers) {
                        // Each entry is "host:port"; for example "alpha:9000" gives host "alpha"
                        // and port "9000".
                        var hostArray = refreshedServer.Split(new[] {':'});
                        var storageServerInfo = new StorageServerInfo(NodeType.StorageFileServer, null, hostArray[0], hostArray[1])
                        {
                            UserName = accountServer.UserName,
                            Password = accountServer.Password,
                            BearerToken = accountServer.BearerToken
                        };
                        storageServerInfo.ServerName = Utils.GetServerDisplayName(storageServerInfo, ServerPrependStyle.AddNodeType);
                        accountServer.FileServers.Add(storageServerInfo);
                    }
                }
                catch (Exception) { }
            }

            // Refresh using getAllServers directly from AccountServer
            if (accountServer.OtherServers.Count != 0)
                return;
            // Other servers are fetched only when that list is empty, keeping just FileClient and
            // DestinationServer entries, each with the account server's credentials.
            try {
                var service = new NSServiceXmlRPC(accountServer.Url, accountServer.UserName, accountServer.Password, false);
                var allServers = service.getAllServers("");
                foreach (var server in allServers) {
                    var nodeType = (NodeType)((XmlRpcStruct)server)["ServerType"];
                    if (nodeType != NodeType.FileClient && nodeType != NodeType.DestinationServer)
                        continue;
                    var ip = (String)((XmlRpcStruct)server)["Ip"];
                    var port = (Int32)((XmlRpcStruct)server)["Port"];
                    var info = new ServerInfo(nodeType, null, ip, port.ToString(CultureInfo.InvariantCulture), null)
                               {UserName = accountServer.UserName, Password = accountServer.Password, BearerToken = accountServer.BearerToken};
                    info.ServerName = Utils.GetServerDisplayName(info, ServerPrependStyle.AddNodeType);
                    accountServer.OtherServers.Add(info);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Creates an action named by the server's UniqueName with its display label and stock
        /// icon, and appends a matching menuitem line; the name is HTML-encoded so quotes or angle
        /// brackets cannot break the XML. A null xmlToMerge concatenates as empty.
        /// </summary>
        private String AddXmlToMerge(String xmlToMerge, ActionGroup group, ServerInfo serverInfo) {
            Utils.GetServerDisplayInfo(serverInfo, ServerPrependStyle.None, out var stockId, out var ln);
            var action = new Action(serverInfo.UniqueName, ln, null, stockId);
            action.Activated += OnShowServerItem;
            group.Add(action);
            return xmlToMerge + "<menuitem action='" + Utils.HtmlEncode(serverInfo.UniqueName) + "' />\n";
        }

        /// <summary>
        /// The action name is the server's UniqueName; it is matched against the account server,
        /// then the first match in each of its lists, and that server's panel is added before it is
        /// selected.
        /// </summary>
        private void OnShowServerItem(Object sender, EventArgs e) {
            var serverUniqueName = ((Action)sender).Name;
            if (serverUniqueName == AccountServerManager.Instance.ActiveServer.UniqueName)
                AddServer(AccountServerManager.Instance.ActiveServer);
            else {
                foreach (var sInfo in AccountServerManager.Instance.ActiveServer.FileServers) {
                    if (serverUniqueName == sInfo.UniqueName) {
                        AddServer(sInfo);
                        break;
                    }
                }

                foreach (var sInfo in AccountServerManager.Instance.ActiveServer.SlaveServers) {
                    if (serverUniqueName == sInfo.UniqueName) {
                        AddServer(sInfo);
                        break;
                    }
                }

                foreach (var sInfo in AccountServerManager.Instance.ActiveServer.OtherServers) {
                    if (serverUniqueName == sInfo.UniqueName) {
                        AddServer(sInfo);
                        break;
                    }
                }
            }

            SelectedServer = serverUniqueName;
        }

        /// <summary>
        /// Does nothing unless the server has a page; removes the page, stops the panel, and drops
        /// it from the list.
        /// </summary>
        private void RemovePanel(String uniqueName) {
            var pageIndex = FindIndexForPanel(uniqueName);
            if (pageIndex < 0) return;
            notebook.RemovePage(pageIndex);
            var panel = GetPanel(uniqueName);
            if (panel != null) {
                panel.Stop();
                panels.Remove(panel.ServerInfo.UniqueName);
            }

            if (!GetAllPanels().Any())
                m_context.FireFrameworkEvent(new LogViewsActiveEventArgs(false));
        }

        /// <summary>
        /// Detaches a widget from any Container parent before it is destroyed.
        /// </summary>
        private static void RemoveWidgetFromParent(Widget widget) {
            if (widget?.Parent is Container parent) parent.Remove(widget);
        }

        /// <summary>
        /// Showing the view turns diagnostics on, which lets LoadActiveServer and
        /// ActivateDebugInfoPanel start panels and keeps the main panel visible.
        /// </summary>
        public override void OnShow() {
            base.OnShow();
            DiagnosticsButtonActive = true;
        }

        /// <summary>
        /// Hiding the view turns diagnostics off, so the next update() without a pending server
        /// hides the main panel.
        /// </summary>
        public override void OnHide() {
            base.OnHide();
            DiagnosticsButtonActive = false;
        }
    }
}

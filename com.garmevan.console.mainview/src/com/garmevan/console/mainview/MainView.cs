/*
 * Builds the application's toolbar (Connect, Disconnect, Snapshots) and the Connect popup menu
 * through one Gtk UIManager, and creates the main window once the framework reports it is
 * initialized. start optionally installs a certificate callback, subscribes to framework events
 * and builds the action groups and stock icons. The Initialized event then sets the window icon,
 * hooks process-wide exception reporting, constructs the window and starts the name server
 * connection, while the account-server connect and disconnect events show or hide the disconnect
 * group. Each Connect click rebuilds a dynamic action group and popup XML from the account and
 * mirror server lists, nesting servers under folder submenus and replacing the previous merge.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Timers;
using xmlrpc;

using com.garmevan.console.common;
using com.garmevan.console.framework;
using com.garmevan.console.guiutil;
using com.garmevan.console.mainview.BackgroundTasks;
using com.garmevan.console.common.Telemetry;
using Gtk;

namespace com.garmevan.console.mainview
{
    public class MainView : AbstractPlugin, IToolBar
    {

        /// <summary>
        /// Toolbar layout merged into the UIManager; each toolitem's action name must match an
        /// ActionEntry name in CreateUIWidgets, because the UIManager resolves items by action
        /// name.
        /// </summary>
        private const string uiXml =
            "<ui>" +
            "  <toolbar name='Toolbar'>" +
            "       <toolitem action='Connect'/>" +
            "       <toolitem action='Disconnect'/>" +
            "       <toolitem action='Snapshots'/>" +
            "  </toolbar>" +
            "</ui>";

        /// <summary>
        /// Format string whose {0} receives the folder submenus and server menuitems built in
        /// OnConnect; the two fixed items always follow a separator at the bottom of the popup.
        /// </summary>
        private const string connectPopupXml =
            "<ui>" +
            "   <popup name='ConnectMenu'>" +
            "       \t{0}" +
            "<separator/>" +
            "<menuitem action='AddNewSP'/>" +
            "<menuitem action='AddNewMS'/>" +
            "\t</popup>" +
            "</ui>";

        /// <summary>
        /// Holds the Connect and AddNewSP actions, which stay enabled for the plugin's lifetime.
        /// </summary>
        private Gtk.ActionGroup _connectActions = null;
        /// <summary>
        /// Holds Disconnect and Snapshots; its sensitivity and visibility follow the account-server
        /// connection events.
        /// </summary>
        private Gtk.ActionGroup _disconnectActions = null;
        /// <summary>
        /// Rebuilt from scratch on every Connect click and inserted at position 0; the previous
        /// group is removed first.
        /// </summary>
        private Gtk.ActionGroup _itemConnectActions = null;
        /// <summary>
        /// Merge id returned by AddUiFromString for the current popup; 0 means no popup has been
        /// merged yet, so there is nothing to remove.
        /// </summary>
        private uint _itemConnectActionsMergeID = 0;

        private UIManager _uim;
        private Toolbar m_toolbar = null;
        private MyWindow mainWindow;

        /// <summary>
        /// Fetches the toolbar widget on first call and caches it; this depends on _uim, which
        /// CreateUIWidgets sets during start, so it must not be called before start.
        /// </summary>
        public Toolbar getToolbar()
        {
            if (m_toolbar == null)
            {
                m_toolbar = (Toolbar) _uim.GetWidget("/Toolbar");
                m_toolbar.WidthRequest = 0;
            }

            return m_toolbar;
        }

        /// <summary>
        /// May run on any thread, so the GDK lock is taken before showing the dialog and released
        /// in finally even if the dialog throws. A session-expired message gets a null title so
        /// ShowException picks its own; everything else is titled "Unhandled Exception".
        /// </summary>
        private void UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Gdk.Threads.Enter();
            try
            {
                string explicitTitleToUse =
                    e.ExceptionObject != null &&
                    e.ExceptionObject is Exception &&
                    ExceptionMessages.IsSessionExpired(((Exception)e.ExceptionObject).Message) ? null
                        : "Unhandled Exception";
                DialogUtils.ShowException(mainWindow, (Exception)(e.ExceptionObject), explicitTitleToUse, false);
            }
            finally
            {
                Gdk.Threads.Leave();
            }
        }

        /// <summary>
        /// Shows an exception dialog, titled "RPC Fault" for XML-RPC faults and left untitled
        /// otherwise.
        /// </summary>
        private void MyExHandler(Exception e)
        {
            DialogUtils.ShowException(mainWindow, e,
                e is CookComputing.XmlRpc.XmlRpcFaultException ? "RPC Fault" : null, false);
        }

        /// <summary>
        /// Runs base.start first so m_context is set before anything else, then registers for
        /// framework events before building widgets; the window itself is not created here but
        /// waits for the Initialized event.
        /// </summary>
        public override void start(PluginContext aContext)
        {
            base.start(aContext);

            // TryParse leaves the flag false when the setting is missing or unparsable, so the
            // callback is added only for a value such as "true" or "True".
            bool bypassCertValidation;
            bool.TryParse(
                ConfigurationManager.AppSettings["BypassAuthSslTrustValidation"],
                out bypassCertValidation);
            if (bypassCertValidation)
            {
                // The callback is process-wide, so it applies to every HttpWebRequest TLS
                // handshake in the process, not just this plugin's.
                ServicePointManager.ServerCertificateValidationCallback += ValidateAuthSslCertificate;
            }

            // Wait for command to create window
            aContext.FrameworkListener += OnFrameworkEvent;

            CreateUIWidgets();

            // pipe GUI strings down to rpc UserAgentInfo
            rpc.UserAgentInfo.Brand = ResMan.GetString("BrandName");
            rpc.UserAgentInfo.BrandId = ResMan.GetString("BrandId");

            InstantDataHelper.BrandName = rpc.UserAgentInfo.Brand;
        }

        /// <summary>
        /// Accepts any certificate when the sender is an HttpWebRequest whose path contains
        /// "/auth/"; all other connections pass only with no policy errors. Example: a request to
        /// "/api/auth/token" with a name mismatch returns true, while "/api/data" with the same
        /// error returns false.
        /// </summary>
        private bool ValidateAuthSslCertificate(object sender, X509Certificate certificate, X509Chain chain,
                                            SslPolicyErrors sslPolicyError)
        {
            var request = sender as HttpWebRequest;
            if (request != null && request.RequestUri.AbsolutePath.Contains("/auth/"))
            {
                return true;
            }
            return sslPolicyError == SslPolicyErrors.None;
        }

        /// <summary>
        /// Re-applies the zero width request after options change, matching what getToolbar sets on
        /// first fetch; nothing happens before the toolbar has been fetched.
        /// </summary>
        public override void AppOptionsChanged()
        {
            if (m_toolbar != null)
            {
                m_toolbar.WidthRequest = 0;
            }
        }

        // Called on idle tics to re-query visual aspects and alter them if necessary.

        public override void update()
        {
            // Forwarded only once the window exists, since idle ticks can arrive before the
            // Initialized event creates it.
            if (mainWindow != null)
                mainWindow.update();
        }

        #region GUI Construction

        /// <summary>
        /// Collects the opening menu tag and the menuitems of one folder; OnConnect appends the
        /// closing tag before splicing it into the popup XML.
        /// </summary>
        private class FolderMenu
        {
            public FolderMenu(string name)
            {
                Name = name;
                Menu = new StringBuilder();
            }

            public string Name { get; }

            public StringBuilder Menu { get; set; }
        }

        /// <summary>
        /// Loads each image file, wraps it in an IconSet under the image's stock Name, and
        /// AddDefault makes those names usable as stock ids by the actions below. A missing or
        /// unreadable file throws out of start.
        /// </summary>
        private void CreateIconSets()
        {
            ImageStock[] commands = new[]
            {
                ImageStock.AppConnect,
                ImageStock.AppDisconnect,
                ImageStock.ConnectionFolder,
                ImageStock.NameServer,
                ImageStock.UploadSnapshotsAction,
            };

            var prefix = getImageDir();
            var iconFactory = new IconFactory();
            foreach (ImageStock cmd in commands)
            {
                string path = Path.Combine(prefix, cmd.Filename);
                var pixbuf = new Gdk.Pixbuf(File.ReadAllBytes(path));
                var iconSet = new IconSet(pixbuf);
                iconFactory.Add(cmd.Name, iconSet);
            }
            iconFactory.AddDefault();
        }

        private void CreateUIWidgets()
        {
            CreateIconSets();

            // ActionEntry arguments are name, stock id, label, accelerator, tooltip and activation
            // handler; the names are what uiXml and connectPopupXml refer to.
            var actionEntries = new[]
            {
                new ActionEntry("Connect", ImageStock.AppConnect.Name,
                    "Connect", "",
                    "Connect", OnConnect),
                new ActionEntry("AddNewSP", "",
                    "Add Storage Platform...", "",
                    "", OnNewSP),
            };

            var disconnectActions = new[]
            {
                new ActionEntry("Disconnect", ImageStock.AppDisconnect.Name,
                    "Disconnect", "",
                    "Disconnect", OnDisconnect),
                // the toolbar's Snapshots item, shown while connected to users with the right
                new ActionEntry("Snapshots", ImageStock.UploadSnapshotsAction.Name,
                    "Snapshots", "",
                    "Upload previously exported snapshots", (sender, e) => mainWindow.OnImportSnapshots(sender, e))
            };

            _connectActions = new ActionGroup("connect");
            _connectActions.Add(actionEntries);

            _disconnectActions = new ActionGroup("disconnect");
            _disconnectActions.Add(disconnectActions);
            // Hidden and insensitive until an AccountServerConnected event arrives.
            _disconnectActions.Sensitive = false;
            _disconnectActions.Visible = false;

            _uim = new UIManager();
            // The second argument is the insert position among the manager's groups; OnConnect
            // later inserts the per-server group at position 0.
            _uim.InsertActionGroup(_connectActions, 0);
            _uim.InsertActionGroup(_disconnectActions, 1);


            try
            {
                // Any GLib.GException from validation, merging or hooking is logged instead of
                // escaping start.
                Utils.ValidateUIManager(_uim);

                _uim.AddUiFromString(uiXml);

                // PreActivate fires before every action of this manager activates, including the
                // per-server actions added later in OnConnect.
                _uim.PreActivate += UimOnPreActivate;
            }
            catch (GLib.GException e)
            {
                logger.Error(e, "Error: " + e.Message);
            }
        }

        #endregion

        private void UimOnPreActivate(object o, PreActivateArgs args)
        {
            // The check is case-insensitive, so any action whose name contains "menu" (for example
            // "ConnectMenu") is left out of telemetry. A null label is recorded as "EmptyAction"
            // and a missing group as "No ActionGroup".
            if (!args.Action.Name.ToLowerInvariant().Contains("menu"))
            {
                TelemetryHelper.RecordAction(
                        args.Action.Label ?? "EmptyAction", // Sometimes recording empty Label
                        args.Action.Name,
                        args.Action.ActionGroup?.Name ?? "No ActionGroup");
            }
        }

        #region Framework Event Handling

        public void OnFrameworkEvent(object aSrc, FrameworkEventArgs anArgs)
        {
            switch (anArgs.Id)
            {
                // Steps run in a fixed order: window icon, stock icon overrides, exception hook,
                // window construction, then announcing the window, applying maximisation and
                // connecting.
                case FrameworkEventId.Initialized:
                {
                    // Now we can create window
                    var prefix = getImageDir();

                    // validate app icon
                    var imageAppIcon = ImageStock.AppIcon;

                    string pixBufPath = Path.Combine(prefix, imageAppIcon.Filename);

                    Window.DefaultIcon = new Gdk.Pixbuf(File.ReadAllBytes(pixBufPath));

                    OverrideGtkDefaultIconSets();

                    // Registered here rather than in start, so UnhandledException only runs after
                    // the icons are in place for the dialogs it shows.
                    AppDomain.CurrentDomain.UnhandledException += UnhandledException;

                    try
                    {
                        mainWindow =
                            new MyWindow(
                                ResMan.GetString("AppName"),
                                m_context,
                                new BackgroundTaskFactory()
                            );

                        // Announces the new window to other framework listeners before it is
                        // maximised or connected.
                        m_context.FireFrameworkEvent(new FrameworkEventArgs(mainWindow));
                        
                        // Drains pending GTK events between steps so the window's queued work is
                        // handled before maximising and again before connecting.
                        Utils.ProccesPendingsEvents();

                        if (AppSettings.Instance.mainMaximised)
                        {
                            mainWindow.Maximize();
                            // The stored flag is reset once it has been applied.
                            AppSettings.Instance.mainMaximised = false;
                        }

                        Utils.ProccesPendingsEvents();

                        // No name server connection is started while the window reports an update
                        // is being installed.
                        if (mainWindow.installingUpdate == false)
                        {
                            mainWindow.SetupNameServerConnection();
                        }
                    }
                    catch (Exception exception)
                    {
                        // Any failure while building or connecting the window becomes a dialog
                        // instead of escaping the event dispatch.
                        MyExHandler(exception);
                    }
                }
                    break;

                case FrameworkEventId.AccountServerConnected:
                {
                    _disconnectActions.Sensitive = true;
                    _disconnectActions.Visible = true;
                    // Tells other listeners to show the snapshots menu now that an account server
                    // is connected.
                    m_context.FireFrameworkEvent(new FrameworkEventArgs(FrameworkEventId.ShowSnapshotsMenu));
                }
                    break;

                case FrameworkEventId.AccountServerDisconnected:
                {
                    _disconnectActions.Sensitive = false;
                    _disconnectActions.Visible = false;
                }
                    break;
            }
        }

        /// <summary>
        /// Registers the error, info, question and warning images the same way as CreateIconSets,
        /// in a separate factory added as a default.
        /// </summary>
        private void OverrideGtkDefaultIconSets()
        {
            ImageStock[] commands = new[]
            {
                ImageStock.Error,
                ImageStock.Info,
                ImageStock.Question,
                ImageStock.Warning
            };

            var prefix = getImageDir();
            var iconFactory = new IconFactory();
            foreach (ImageStock cmd in commands)
            {
                string path = Path.Combine(prefix, cmd.Filename);
                var pixBuf = new Gdk.Pixbuf(File.ReadAllBytes(path));
                var iconSet = new IconSet(pixBuf);
                iconFactory.Add(cmd.Name, iconSet);
            }

            iconFactory.AddDefault();
        }

        #endregion

        #region User Action Event Handlers

        /// <summary>
        /// Asks the window for a new name server, with the same arguments used when OnConnect finds
        /// no account servers.
        /// </summary>
        private void OnNewSP(object sender, EventArgs e)
        {
            mainWindow.PromptForNewNameServer(true, true);
        }

        private void OnConnect(object sender, EventArgs e)
        {
            // Only account servers are counted, so with mirror servers alone the prompt appears
            // instead of the popup.
            if (AccountServerManager.Instance.Count == 0)
            {
                mainWindow.PromptForNewNameServer(true, true);
            }
            else
            {
                var menu = new StringBuilder();

                // If we already have setup actions, tear them down first.
                if (_itemConnectActions != null)
                    _uim.RemoveActionGroup(_itemConnectActions);

                // Dynamically add items to the action group.
                _itemConnectActions = new ActionGroup("itemconnections");

                // Folder names from both managers are merged, deduplicated and sorted ordinally,
                // so uppercase sorts first: "lab", "Prod", "Alpha" becomes "Alpha", "Prod", "lab".
                var folders =
                    AccountServerManager.Instance.GetFolders()
                        .Union(ServerManager.Instance.GetFolders())
                        .Distinct()
                        .OrderBy(s => s, StringComparer.Ordinal)
                        .ToList();
                var folderMenus = new List<FolderMenu>();
                foreach (string folder in folders)
                {
                    var folderMenu = new FolderMenu(folder);
                    folderMenu.Menu.AppendLine("<menu action='" + Utils.HtmlEncode(folder) + "'>");
                    folderMenus.Add(folderMenu);
                    // Each folder is also an action named by its text, so the menu tag's action
                    // attribute resolves to it.
                    _itemConnectActions.Add(new[] {
                        new ActionEntry(folder, ImageStock.ConnectionFolder.Name,
                            folder, "",
                            "", Utils.FixSubMenuItemHandler) });
                }

                // Account servers come first in SortedList order; the active one gets the
                // connected icon, the rest the name server icon.
                foreach (var si in AccountServerManager.Instance.SortedList())
                {
                    string imgResName = (si == AccountServerManager.Instance.ActiveServer)
                        ? ImageStock.ServerConnected.Name
                        : ImageStock.NameServer.Name;
                    AddServerMenu(si, menu, folderMenus, imgResName);
                }

                // dynamically add mirror servers
                foreach (var si in ServerManager.Instance.SortedList())
                {
                    // Only mirror servers are added from ServerManager; other entries are skipped.
                    if (si is MirrorServerInfo)
                    {
                        string imgResName = ImageStock.MirrorServer.Name;
                        AddServerMenu(si, menu, folderMenus, imgResName);
                    }
                }


                // The new group is inserted before the old popup UI is removed, so the new XML can
                // refer to its actions.
                _uim.InsertActionGroup(_itemConnectActions, 0);

                // Removing the previous merge and forcing an update clears the old "/ConnectMenu"
                // items before the rebuilt popup is merged under the same path.
                if (_itemConnectActionsMergeID != 0)
                {
                    _uim.RemoveUi(_itemConnectActionsMergeID);
                    _uim.EnsureUpdate();
                }


                // Folder submenus go first, then root items. With server s1 in folder A and s2 at
                // root, this yields "<menu action='A'><menuitem name='s1'
                // action='s1'/></menu><menuitem action='s2'/>".
                if (folderMenus.Count > 0)
                {
                    var temp = menu.ToString();
                    menu.Clear();
                    foreach (var folderMenu in folderMenus)
                    {
                        folderMenu.Menu.Append("</menu>");
                        menu.Append(folderMenu.Menu);
                    }
                    menu.Append(temp);
                }

                string popXml = string.Format(connectPopupXml, menu);
                // The returned id is kept so the next click can remove this merge.
                _itemConnectActionsMergeID = _uim.AddUiFromString(popXml);

                var popup = (Menu) _uim.GetWidget("/ConnectMenu");
                // Pops up with no parent menu or position function, stamped with the current event
                // time.
                popup.Popup(null, null, null, 0, Gtk.Global.CurrentEventTime);
            }
        }

        /// <summary>
        /// Places the server's menuitem either in its folder's FolderMenu or at the root of
        /// menuBuilder, then adds a matching action named by UniqueName. The folder match is exact
        /// and case-sensitive; an empty Folder always goes to the root.
        /// </summary>
        private void AddServerMenu(ServerInfo si, StringBuilder menuBuilder, IEnumerable<FolderMenu> folderMenus,
            string stockName)
        {
            string displayName = MyWindow.GetServerDisplayName(si);

            // Add the menu to the end, unless there is a folder for it in the menu, then add it in the folder
            FolderMenu folderMenu =
                string.IsNullOrEmpty(si.Folder)
                    ? null
                    : folderMenus.FirstOrDefault(f => f.Name.Equals(si.Folder));

            if (folderMenu == null)
            {
                //build menu for server in root, with same name as action
                string menuStr = "<menuitem action='" + Utils.HtmlEncode(si.UniqueName) + "'/>";
                menuBuilder.Append(menuStr);
            }
            else
            {
                //build menu for server in folder menu, with same name as action
                var menuStr = "<menuitem name='" + Utils.HtmlEncode(si.UniqueName) +
                              "' action='" + Utils.HtmlEncode(si.UniqueName) + "'/>";
                folderMenu.Menu.Append(menuStr);
            }

            var asi = si as AccountServerInfo;
            if (
                (
                    asi != null
                    && !string.IsNullOrWhiteSpace(asi.UserName)
                    && string.IsNullOrWhiteSpace(asi.ServerName)
                )
            )
            {
                // Shown only for account servers with a user name and no server name. Underscores
                // are doubled so the GTK label shows them literally instead of as mnemonics: user
                // "ops_admin" is displayed as "(ops_admin)".
                displayName += " (" + asi.UserName?.Replace("_", "__") + ")";
            }
            // The action name is UniqueName, the same value written into the menuitem's action
            // attribute, which is how the menu entry finds this handler.
            _itemConnectActions.Add(new[] {
                new ActionEntry(si.UniqueName, stockName, displayName,
                    "", "", OnItemConnect) });
        }

        /// <summary>
        /// Picks the server kind by the activated action's stock id: the name server icon means an
        /// account server from AccountServerManager, and any other icon means a lookup in
        /// ServerManager and a connection as a mirror server.
        /// </summary>
        private void OnItemConnect(object sender, EventArgs e)
        {
            logger.Info("OnItemConnect({0})", ((Gtk.Action) sender).Name);
            if (((Gtk.Action) sender).StockId == ImageStock.NameServer.Name)
            {
                var si = AccountServerManager.Instance.GetByUniqueName(((Gtk.Action) sender).Name);
                if (AccountServerManager.Instance.ActiveServer == si)
                {
                    // Activating the server that is already active does nothing.
                    return;
                }

                try
                {
                    // Cancellation is swallowed silently; an AggregateException shows one dialog
                    // per inner exception, and titled exceptions keep their own title.
                    mainWindow.ConnectToAccountServer(si, false);
                }
                catch (OperationCanceledException)
                {
                }
                catch (AggregateException ae)
                {
                    //flatten the aggregated exception before display
                    foreach (Exception error in ae.InnerExceptions)
                    {
                        ExceptionWithTitle ext = error as ExceptionWithTitle;
                        if (ext != null)
                        {
                            DialogUtils.ShowExceptionWithTitle((Window) mainWindow.Toplevel, ext, false);
                        }
                        else
                        {
                            DialogUtils.ShowException((Window) mainWindow.Toplevel, error, false);
                        }
                    }
                }
                catch (ExceptionWithTitle ext)
                {
                    DialogUtils.ShowExceptionWithTitle((Window) mainWindow.Toplevel, ext, false);
                }
                catch (Exception ex)
                {
                    DialogUtils.ShowException((Window) mainWindow.Toplevel, ex, false);
                }
            }
            else
            {
                var si = ServerManager.Instance.GetByUniqueName(((Gtk.Action) sender).Name);
                if (AccountServerManager.Instance.ActiveServer == si)
                {
                    return;
                }

                try
                {
                    // The cast assumes the looked-up entry is a MirrorServerInfo, as only those
                    // are added from ServerManager; any failure, including the cast, becomes a
                    // dialog.
                    mainWindow.ConnectToMirrorServer((MirrorServerInfo) si, false);
                }
                catch (Exception ex)
                {
                    DialogUtils.ShowException((Window) mainWindow.Toplevel, ex, false);
                }
            }
        }

        #endregion

        #region Gtk# Utility Helpers

        /// <summary>
        /// Shared by all instances; used for item-connect logging and UIManager construction
        /// errors.
        /// </summary>
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        #endregion

        /// <summary>
        /// Leaves the disconnect itself to the window; the toolbar group is hidden again only when
        /// the AccountServerDisconnected event arrives.
        /// </summary>
        private void OnDisconnect(object sender, EventArgs e)
        {
            mainWindow.DoDisconnect();
        }
    }
}

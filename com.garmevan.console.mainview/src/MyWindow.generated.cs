/*
 * Builds and runs the console's main GTK window. The constructor builds the widget tree: a menu
 * bar, a merged toolbar box, a side column of view buttons, the main area, a hideable action panel
 * and a lower pane for docked views. It then restores the saved geometry and offers any pending
 * installer update. AuthorizeUser copies a login reply into the server info, makes that server
 * active and fires Connect. OnFrameworkEvent answers the first Connect by merging the View menu
 * and toolbar (SetupPluginMenus) before placing the plugins (SetupPlugins), because the second
 * reads what the first merges; DoDisconnect undoes that layout. The UIManager and its merge ids,
 * _currentView, _layoutFinalized and the AppSettings and AccountServerManager singletons are the
 * state these methods share.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using com.garmevan.console.common;
using com.garmevan.console.debugview;
using com.garmevan.console.framework;
using com.garmevan.console.guiutil;
using com.garmevan.console.guiutil.WebBrowser;
using com.garmevan.console.mainview;
using com.garmevan.console.mainview.BackgroundTasks;
using com.garmevan.REST;
using com.garmevan.rpc;
using CookComputing.XmlRpc;
using Gdk;
using Gtk;
using Newtonsoft.Json.Linq;
using Application = Gtk.Application;
using FileInfo = System.IO.FileInfo;
using FileVersionInfo = System.Diagnostics.FileVersionInfo;
using HttpClient = System.Net.Http.HttpClient;
using Path = System.IO.Path;
using Process = System.Diagnostics.Process;
using Stock = Gtk.Stock;
using Telemetry = com.garmevan.console.common.Telemetry;
using Thread = System.Threading.Thread;
using Uri = System.Uri;

/// <summary>
/// Main console window. It acts as the IMyWindow the authentication service is built with,
/// supplying dialogs, browser logins, token calls and AuthorizeUser, and it lays out the view
/// plugins once a server is connected.
/// </summary>
public class MyWindow : Gtk.Window, IMyWindow, IPlugins
{
    /// <summary>
    /// Base menu layout that the constructor merges into _uim. Every action it names must already
    /// be in an inserted action group or the merge fails. ViewMenu and PluginMenu start empty;
    /// SetupPluginMenus later merges view items into ViewMenu under the same name. The
    /// ToolsMenuImportSnapshots action is registered but has no item here.
    /// </summary>
    private const string uiXml = "<ui>\t<menubar name='MainMenu'>   \t<menu name='FileMenu' action='MainWindowFileAction'>       \t<menuitem action='FileMenuExit'/>\t    </menu>   \t<menu name='ViewMenu' action='ViewMenuAction'>\t    </menu>   \t<menu name='PluginMenu' action='ViewMenuAction'>\t    </menu>   \t<menu name='ToolsMenu' action='MainWindowToolsAction'>       \t<menuitem action='ToolsMenuOptions'/>       \t<menuitem action='ToolsMenuGoToAccount'/>       \t<menuitem action='ToolsMenuChangePassword'/>\t    </menu>  </menubar></ui>";

    /// <summary>
    /// Appended to the active server's Url to open the Swagger page. The once-off-session variant
    /// adds Session and SetSessionCookie query parameters after it.
    /// </summary>
    private const string swaggerUiPath = "/api/swagger/index";

    private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
    /// <summary>
    /// Static flag that ProcessUpdate clears while its background download runs and sets again in a
    /// finally block. ShowInstallUpdateDialogWhenUpdateAvailable polls it every 500 ms before it
    /// reads hasUpdate.
    /// </summary>
    private static bool _doneProcessing = true;

    private readonly ActionPanel _actionPanel;
    private readonly Label _descriptionLabel;
    /// <summary>
    /// Holds the views whose CanStayVisible is true. They sit in the lower half of _vPanedForFixed,
    /// and their layout is saved and loaded as a whole.
    /// </summary>
    private readonly ViewPluginContainer _fixedPluginsContainer;
    private readonly Box _mainBox;
    /// <summary>
    /// Splits the main view area (left) from the action panel (right). Its Position is what
    /// helpPanelWidth is derived from and restored into.
    /// </summary>
    private readonly A5HPaned _mainSplitter;
    private readonly MenuBar _menuBar;
    private readonly MenuItem _serverMenuItem;
    private readonly VButtonBox _sideButtonBox;
    private readonly Box _sideVBox;
    private readonly A5HPaned _splitPaneH;
    private readonly Statusbar _statusBar;
    private readonly string _title;
    private readonly MainToolbarBox _toolbarBox;
    private readonly ActionGroup _viewActionGroup;
    /// <summary>
    /// Vertical pane: the side/main split on top and the docked-views container below. Its Position
    /// is saved as fixedPluginsHeight.
    /// </summary>
    private readonly A5VPaned _vPanedForFixed;
    private readonly CheckMenuItem helpMenuItem;
    private readonly MenuItem updateMenuItem;
    private readonly MenuItem openSwaggerMenuItem;
    private readonly PluginContext pluginContext;
    /// <summary>
    /// UIManager merge id of the current view's own menu XML. 0 means nothing is merged;
    /// SetupPluginMenu and DoDisconnect remove it before resetting it to 0.
    /// </summary>
    private uint _currentMergeID;
    /// <summary>
    /// View whose side and main panels are packed now. It is null before the first Connect and
    /// after Disconnect, and most view methods dereference it without a check.
    /// </summary>
    private ViewPlugin _currentView;
    private Toolbar _fixedPluginsToolbar;
    /// <summary>
    /// Merge ids of the generated '/Toolbar' and View menu from SetupPluginMenus. They are kept so
    /// DoDisconnect can unmerge them.
    /// </summary>
    private uint _toolbarMergeID;
    private uint _viewMenuMergeID;
    /// <summary>
    /// Guards the one-time widening of _mainSplitter by the side panel width in SetupPlugins. It is
    /// never reset, so the widening happens once per window.
    /// </summary>
    private bool adjustedHelpPanelSize;
    /// <summary>
    /// True once the Connect event has built the plugin layout. Later Connect events skip the
    /// rebuild, and DoDisconnect clears the flag so the next connection rebuilds.
    /// </summary>
    private bool _layoutFinalized;
    private ActionGroup toolsActionGroup;
    /// <summary>
    /// Path of the current view's help page under the application's help folder. The Product Help
    /// tick opens it.
    /// </summary>
    private string helpPath;
    /// <summary>
    /// Set when an installer is ready at updateLocation. UpdateInstallUpdateAction shows the
    /// toolbar install action from these two fields.
    /// </summary>
    private bool hasUpdate;
    private string updateLocation;
    internal bool installingUpdate;
    /// <summary>
    /// Mirrors the last LogViewsActive event. It decides whether the DebugView docked view may be
    /// shown and whether the Diagnostics button is enabled.
    /// </summary>
    private bool _logsAreActive;
    private readonly IAuthenticationService authenticationService;
    private readonly IBackgroundTask _backgroundClassicUserSessionToucher;
    private readonly UIManager _uim = new UIManager();
    private readonly IconFactory iconFactory = new IconFactory();
    private readonly bool _allowMenuItemActivateEvent = true;

    #region Initialising

    #region Constructor related

    /// <summary>
    /// Builds every widget before the window is shown, then hides the connection-only menu items.
    /// If the user accepts an installer update during startup, the constructor runs the exit path
    /// and returns early. In that case log cleanup, proxy setup, the session toucher and the
    /// session-expired handler are never set up.
    /// </summary>
    public MyWindow (string title, PluginContext aContext, IBackgroundTaskFactory backgroundTaskFactory) : base(title)
    {
        authenticationService = new AuthenticationService(this);

        pluginContext = aContext;
        _title = title;

        // Falls back to 800x600 unless both saved dimensions are positive. For example, a saved
        // width of 0 keeps 800x600 even when a height was saved.
        SetDefaultSize(800, 600);
        if ((AppSettings.Instance.mainWidth > 0) && (AppSettings.Instance.mainHeight > 0))
        {
            SetDefaultSize(AppSettings.Instance.mainWidth, AppSettings.Instance.mainHeight);
        }

        // The position is restored only when both coordinates are positive, so a window last saved
        // at x = 0 opens wherever the window manager places it.
        if ((AppSettings.Instance.mainX > 0) && (AppSettings.Instance.mainY > 0))
        {
            Move(AppSettings.Instance.mainX, AppSettings.Instance.mainY);
        }

        // Closing the window and File > Exit both go through OnMyWindowDelete, which may veto the
        // close.
        DeleteEvent += OnMyWindowDelete;

        A5ClientXmlRpc.SetupSSL();
        // Connect, Disconnect, diagnostics and GoToAccount events reach OnFrameworkEvent through
        // this subscription.
        pluginContext.FrameworkListener += OnFrameworkEvent;

        _statusBar = new Statusbar();
        _sideVBox = new VBox(false, 0);
        _descriptionLabel = new Label { HeightRequest = 20 };

        _sideVBox.PackStart(_descriptionLabel, false, false, 0);
        _sideButtonBox = new VButtonBox();
        // Keeps every view button 10 pixels narrower than the button box whenever the box is
        // resized.
        _sideButtonBox.SizeAllocated += _sideButtonBoxSizeAllocated;
        _sideButtonBox.Layout = ButtonBoxStyle.End;

        _sideVBox.PackEnd(_sideButtonBox, false, false, 0);

        _splitPaneH = new A5HPaned();
        _fixedPluginsContainer = new ViewPluginContainer();
        _vPanedForFixed = new A5VPaned();
        // Layout nesting: _vPanedForFixed holds _splitPaneH above the docked views. _splitPaneH
        // holds the side column on the left (Pack1, not resizing) and _mainSplitter on the right.
        _vPanedForFixed.Pack1(_splitPaneH, true, false);
        _vPanedForFixed.Add2(_fixedPluginsContainer);

        _splitPaneH.Pack1(_sideVBox, false, true);

        _mainSplitter = new A5HPaned();

        _fixedPluginsToolbar = new Toolbar();

        // Stock icons the window needs before any plugin loads. Each one is read from the images
        // folder next to the executable; a missing file throws out of the constructor.
        ImageStock[] imageStocks =
        {
            ImageStock.ShowDebugInfo, ImageStock.ServerConnected
        };
        string imageFolder = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "images/");

        foreach (ImageStock imageStock in imageStocks)
        {
            string iconPath = System.IO.Path.Combine(imageFolder, imageStock.Filename);
            Pixbuf previewPixbuf = new Pixbuf(System.IO.File.ReadAllBytes(iconPath));
            IconSet iconSet = new IconSet(previewPixbuf);
            this.iconFactory.Add(imageStock.Name, iconSet);
        }

        // Registers the factory as a default, so the stock ids added here and later by
        // GetLoadedIconName resolve for every widget.
        this.iconFactory.AddDefault();

        _actionPanel = new ActionPanel("actions");
        // The panel's iconify button hides the panel and clears the Product Help tick.
        _actionPanel.OnIconifyButtonPressed += OnHelpIconifiedButtonPressed;

        _mainBox = new HBox(false, 5);
        _mainSplitter.Pack1(_mainBox, true, false);
        _mainSplitter.Pack2(_actionPanel, false, true);
        // The action panel asks for 300 pixels. Pack2 with resize false keeps it from growing when
        // the window widens.
        _mainSplitter.Child2.WidthRequest = 300;

        _splitPaneH.Pack2(_mainSplitter, true, true);

        // Top-level menu actions get the empty HandleEvent because each ActionEntry needs a
        // callback; only the leaf actions do work.
        ActionEntry[] fileEntries = {
                                        new ActionEntry(
                                                        "MainWindowFileAction",
                                                        "",
                                                        "_File",
                                                        "",
                                                        "",
                                                        HandleEvent),
                                        new ActionEntry("FileMenuExit", Stock.Close, "_Exit", "", "Exit", OnExit)
                                    };

        ActionEntry[] viewEntries = {
                                        new ActionEntry(
                                                        "ViewMenuAction",
                                                        "",
                                                        "_View",
                                                        "",
                                                        "",
                                                        HandleEvent),
                                    };

        ActionEntry[] toolEntries = {
                                        new ActionEntry(
                                                        "MainWindowToolsAction",
                                                        "",
                                                        "_Tools",
                                                        "",
                                                        "",
                                                        HandleEvent),
                                        new ActionEntry(
                                                        "ToolsMenuOptions",
                                                        "",
                                                        "_Options",
                                                        "",
                                                        "",
                                                        OnOptions),
                                        new ActionEntry(
                                                        "ToolsMenuGoToAccount",
                                                        "",
                                                        "Go to Account...",
                                                        "",
                                                        "",
                                                        OnGoToAccount),
                                        new ActionEntry(
                                                        "ToolsMenuChangePassword",
                                                        "",
                                                        "_Change Password",
                                                        "",
                                                        "",
                                                        OnChangePassword),
                                        new ActionEntry(
                                                        "ToolsMenuImportSnapshots",
                                                        ImageStock.UploadSnapshotsMenu.Name,
                                                        "_Snapshots",
                                                        "",
                                                        "",
                                                        OnImportSnapshots),
                                    };

        ActionGroup fileActionGroup = new ActionGroup("FileActions");
        fileActionGroup.Add(fileEntries);
        _viewActionGroup = new ActionGroup("ViewActions");
        _viewActionGroup.Add(viewEntries);
        toolsActionGroup = new ActionGroup("ToolsActions");
        toolsActionGroup.Add(toolEntries);
        // Group order in the UIManager: file actions at 0, view at 1, tools at 2. SetupPluginMenu
        // later inserts view-plugin groups at 0, ahead of all three.
        _uim.InsertActionGroup(fileActionGroup, 0);
        _uim.InsertActionGroup(_viewActionGroup, 1);
        _uim.InsertActionGroup(toolsActionGroup, 2);

        // Builds MainMenu from uiXml. The menu bar fetched next exists only after this merge.
        _uim.AddUiFromString(uiXml);

        // Enables keyboard accelerators of the merged actions in this window.
        AddAccelGroup(_uim.AccelGroup);

        // Go to Account stays hidden until AuthorizeUser finishes processing a login reply.
        toolsActionGroup.GetAction("ToolsMenuGoToAccount").Visible = false;

        _menuBar = (MenuBar)_uim.GetWidget("/MainMenu");
        // The Connections menu is built by hand rather than through UIManager, because
        // AddNameServersToMenu rebuilds its submenu whenever servers change. Passing null marks no
        // server as connected.
        _serverMenuItem = new MenuItem("_Connections");
        _menuBar.Append(_serverMenuItem);
        AddNameServersToMenu(null);

        MenuItem helpMenu = new MenuItem("_Help");
        _menuBar.Append(helpMenu);

        Menu menu = new Menu();
        helpMenu.Submenu = menu;
        // A check item. Its tick records whether help was asked for, and OnHelpMenuItemActivate
        // opens the help page only when the tick is set.
        helpMenuItem = new CheckMenuItem("_Product Help");
        helpMenuItem.Activated += OnHelpMenuItemActivate;
        menu.Append(helpMenuItem);

        updateMenuItem = new MenuItem("_Manage Platform Updates");
        updateMenuItem.Activated += OnUpdateMenuItemActivate;
        menu.Append(updateMenuItem);

        openSwaggerMenuItem = new MenuItem("Open API _Swagger Interface");
        openSwaggerMenuItem.Activated += OnOpenSwaggerMenuItemActivate;
        menu.Append(openSwaggerMenuItem);

        MenuItem aboutMenuItem = new MenuItem("_About");
        aboutMenuItem.Activated += OnAboutMenuItemActivate;
        menu.Append(aboutMenuItem);

        // The toolbar box starts with the MainView plugin's toolbar only. The cast throws if that
        // plugin does not implement IToolBar.
        _toolbarBox = new MainToolbarBox(_uim, toolbarOptionsChanged);
        _toolbarBox.Replace(((IToolBar)pluginContext.getPlugin("MainView")).getToolbar());


        VBox topBox = new VBox(false, 5);
        topBox.PackStart(_menuBar, false, false, 0);
        topBox.PackStart(_toolbarBox, false, false, 0);
        topBox.PackStart(_vPanedForFixed);
        topBox.PackEnd(_statusBar, false, false, 0);

        Add(topBox);

        // set an initial size
        _mainSplitter.ShowAll();
        // The saved help panel width is applied only when the panel was visible at last save.
        if (AppSettings.Instance.helpPanelVisible)
        {
            _mainSplitter.Position = AppSettings.Instance.helpPanelWidth;
        }

        if (_actionPanel != null)
        {
            // The action panel is hidden again right after ShowAll made it visible, so it starts
            // closed whatever its saved state.
            _actionPanel.Visible = false;
        }

        _menuBar.ShowAll();
        _splitPaneH.Show();
        _vPanedForFixed.Show();
        _statusBar.ShowAll();
        topBox.Show();
        Show();

        // Help, update and Swagger items stay hidden until a connection. Connect shows Help,
        // AuthorizeUser shows Update for admins and Swagger when groupAdmin is reported, and
        // DoDisconnect hides them again.
        helpMenuItem.Visible = false;
        updateMenuItem.Visible = false;
        openSwaggerMenuItem.Visible = false;

        // Change Password is hidden until the Connect event re-evaluates it for the logged-in
        // account.
        ShowChangePassword(true);
        UpdateInstallUpdateAction();

        // A true result means the installer was started. OnExit then stops the plugins, saves
        // settings and asks the framework to quit, and installingUpdate marks this for the caller.
        if (CheckForAvailableUpdate())
        {
            OnExit(this, null);
            installingUpdate = true;
            return;
        }

        // Old logs are removed on a pool thread so startup does not wait on disk access. The extra
        // catch keeps an exception from escaping the pool thread.
        ThreadPool.QueueUserWorkItem(_ =>
                                     {
                                         try
                                         {
                                             DeleteOldLogfiles();
                                         }
                                         catch (Exception e)
                                         {
                                             logger.Error(e);
                                         }
                                     });
        
        // Applies the saved proxy settings before any server call is made.
        ProxyHelper.SetupInternetProxy();
        
        // Created through the injected factory and started at once with a five-minute interval.
        _backgroundClassicUserSessionToucher = backgroundTaskFactory.CreateSessionToucher(logger, TimeSpan.FromMinutes(5));
        _backgroundClassicUserSessionToucher.Start();

        DialogUtils.SessionExpiredEvent += OnSessionExpiredEvent;
    }

    /// <summary>
    /// Runs the exit on the GTK main loop via Application.Invoke. Environment.Exit(1) ends the
    /// process with code 1 and does not go through OnMyWindowDelete, so plugins are not stopped and
    /// window settings are not saved.
    /// </summary>
    private void OnSessionExpiredEvent()
    {
        Application.Invoke((a, c) =>
        {
            Environment.Exit(1);
        });
    }

    private void DeleteOldLogfiles()
    {
        try
        {
            // Deletes files named SPConsoleLog*.log in the Logs folder whose CreationTime is
            // before local now minus seven days. For example, a run at noon on the 10th deletes
            // logs created before noon on the 3rd. A missing folder throws from GetFiles and is
            // only logged.
            DirectoryInfo dir = new DirectoryInfo(System.IO.Path.Combine(AppSettings.AppDataDir, "Logs"));
            DateTime dtUTC = DateTime.Now - new TimeSpan(7, 0, 0, 0); //7 days
            foreach (FileInfo fileInfo in dir.GetFiles())
            {
                if (fileInfo.Name.StartsWith("SPConsoleLog") &&
                    fileInfo.Name.EndsWith(".log") &&
                    fileInfo.CreationTime < dtUTC)
                {
                    fileInfo.Delete();
                }
            }
        }
        catch (Exception e)
        {
            logger.Error(e);
        }
    }

    /// <summary>
    /// Returns true only when the user accepted the installer and Updater reported the install
    /// started. A declined update whose file exists is remembered in the fields, so the toolbar
    /// install action offers it later.
    /// </summary>
    private bool CheckForAvailableUpdate()
    {
        // This local shadows the field of the same name; the field is set explicitly through
        // this.updateLocation below.
        string updateLocation = Updater.CheckForAvailableUpdates();
        if (string.IsNullOrWhiteSpace(updateLocation))
        {
            return false;
        }

        if (ShowInstallUpdateDialog(updateLocation))
        {
            return true; // Is about to quit and install
        }

        if (File.Exists(updateLocation))
        {
            this.updateLocation = updateLocation;
            hasUpdate = true;
            UpdateInstallUpdateAction();
            return false;
        }

        return false;
    }

    #endregion

    /// <summary>
    /// The snapshots plugin is found by resource name and cast with as. If it is absent, the null
    /// dereference is caught and its message shown in an error dialog.
    /// </summary>
    internal void OnImportSnapshots(object sender, EventArgs e)
    {
        try
        {
            framework.ISnapshotsPlugin snapshotsPlugin = pluginContext.getPlugin(com.garmevan.console.mainview.Resources.SnapshotsPlugin) as framework.ISnapshotsPlugin;
            snapshotsPlugin.start(pluginContext);
            snapshotsPlugin.CreateWindow();

        }
        catch (Exception exception)
        {
            DialogUtils.ShowErrorDialog(this, exception.Message);
        }
    }

    /// <summary>
    /// Password change flow: the admin account is refused, the current password is re-checked, then
    /// the new one is sent over XML-RPC. Plugins see a Logout before the change and a Login after a
    /// reply of "OK".
    /// </summary>
    private void OnChangePassword(object sender, EventArgs e)
    {
        try
        {
            var accountServer = AccountServerManager.Instance.ActiveServer;
            // The comparison ignores case, so "Admin" or "ADMIN" are refused as well.
            if (String.Compare(accountServer.UserName, "admin", true) == 0)
            {
                DialogUtils.ShowWarningDialog(this,
                              "The StoragePlatform admin account password can only be changed on the AccountServer node.");
                return;
            }

            // The user must first re-enter the current password; cancelling or failing that check
            // ends the flow with no change.
            if (!AuthenticateWithBasicCredentials(accountServer))
            {
                return;
            }

            using (var dialog = new ChangePasswordDialog(this, "New password", "password"))
            {
                try
                {
                    if (dialog.Run() != (int)ResponseType.Ok)
                    {
                        return;
                    }

                    pluginContext.FireFrameworkEvent(new FrameworkEventArgs(AccountServerManager.Instance.ActiveServer, FrameworkEventId.Logout));

                    string password = dialog.Password;

                    // perform password change
                    NSServiceXmlRPC client = new NSServiceXmlRPC(
                                                               accountServer.IpPort,
                                                               accountServer.UserName,
                                                               accountServer.Password,
                                                               true);
                    string result = client.ChangePassword(password);

                    if (result != "OK")
                    {
                        return;
                    }

                    // The stored password is replaced only after the server answers "OK", so later
                    // calls through accountServer use the new one.
                    accountServer.Password = password;
                    dialog.Destroy();
                    pluginContext.FireFrameworkEvent(new FrameworkEventArgs(AccountServerManager.Instance.ActiveServer, FrameworkEventId.Login));
                    DialogUtils.ShowInfoDialog(
                                              this,
                                              "Your password has been changed successfully.",
                                              false);
                }
                finally
                {
                    dialog.Destroy();
                }
            }
        }
        catch (Exception ex)
        {
            DialogUtils.ShowErrorDialog(this, ex.Message);
        }
    }

    /// <summary>
    /// Asks once for the current password and checks it with a fresh SPLogin. Every path inside the
    /// loop returns, so there is at most one attempt: success gives true, and a failed login or a
    /// cancelled dialog gives false. The title uses the enum name of info.Type, e.g. "AccountServer
    /// Authentication".
    /// </summary>
    private bool AuthenticateWithBasicCredentials(ServerInfo info)
    {
        string banner = "Please provide a password to authenticate your account.";
        string passWord = null;
        string testPassword = null;
        bool savePassword = false;
        string title = string.Format("{0} Authentication", Enum.GetName(typeof(NodeType), info.Type));

        while (AuthDialog.Execute(title, banner, ref passWord, ref testPassword, false,
                                  ref savePassword, this, "Current _Password", false, null, null, false))
        {
            // Check if the user has entered the correct credentials
            try
            {
                // testPassword receives what the user typed. SPLogin throws when the server
                // rejects it, and that exception becomes the failure dialog below.
                NSServiceXmlRPC client = new NSServiceXmlRPC(info.IpPort, info.UserName, testPassword, true);
                client.SPLogin();
                return true;
            }
            catch (Exception e)
            {
                DialogUtils.ShowException(this, e, "Authorization failed.\n\nCause", false);
                return false;
            }
        }

        return false;
    }
    #region IMyWindow

    /// <summary>
    /// Asks every loaded plugin to refresh, in the order pluginContext.getPlugins returns them.
    /// </summary>
    public void UpdatePlugins()
    {
        foreach (IPlugin plugin in pluginContext.getPlugins())
        {
            plugin.update();
        }
    }
    #endregion
    #endregion

    /// <summary>
    /// Intentionally empty callback for the top-level File, View and Tools menu actions.
    /// </summary>
    private static void HandleEvent (object sender, EventArgs e)
    {
    }

    private void OnHelpIconifiedButtonPressed (object sender, EventArgs args)
    {
        _actionPanel.Visible = false;
        helpMenuItem.Active = false;
    }

    /// <summary>
    /// Passed to MainToolbarBox as its options-changed callback, so a toolbar style change reaches
    /// every plugin.
    /// </summary>
    private void toolbarOptionsChanged (object sender, EventArgs e)
    {
        // need to tell plugins the style has been changed
        foreach (IPlugin plugin in pluginContext.getPlugins())
        {
            plugin.AppOptionsChanged();
        }
    }

    /// <summary>
    /// Reconnects on startup only when that option is set. The saved default server is the one
    /// reconnected if it still exists. With no saved servers the user is asked to add one.
    /// </summary>
    public void SetupNameServerConnection ()
    {
        // handle the first time user flow
        if (!AppSettings.Instance.reconnectOnStartUp)
        {
            return;
        }

        AccountServerInfo info;
        // A saved default server that is no longer in the list is ignored, and ActiveServer keeps
        // whatever it already held.
        string nameServerTitle = AppSettings.Instance.defaultNameServer;
        if (nameServerTitle != null)
        {
            info = AccountServerManager.Instance.GetByUniqueName(nameServerTitle);
            if (info != null)
            {
                AccountServerManager.Instance.ActiveServer = info;
            }
        }

        info = AccountServerManager.Instance.ActiveServer;
        if (info != null)
        {
            // The login makes it the active server again once it succeeds; a failed one leaves
            // the console unconnected.
            AccountServerManager.Instance.ActiveServer = null;
            // Reconnects with the reconnecting flag set. A failure returns at once, so no Add
            // Storage Platform prompt follows a failed reconnect.
            if (!ConnectToAccountServer(info, true))
            {
                return;
            }
        }

        // The user is asked to add a platform only when no account servers are stored at all.
        if (AccountServerManager.Instance.Count == 0)
        {
            PromptForNewNameServer(true, true);
        }
    }

    /// <summary>
    /// Rebuilds the whole Connections submenu in this order: Add Storage Platform, a separator, one
    /// submenu per folder, then account servers, then mirror servers. connectedServer decides which
    /// entry gets Disconnect instead of Connect/Remove/Edit.
    /// </summary>
    private void AddNameServersToMenu(ServerInfo connectedServer)
    {
        _serverMenuItem.RemoveSubmenu();

        Menu namesMenu = new Menu();
        _serverMenuItem.Submenu = namesMenu;
        MenuItem newNameItem = new MenuItem("Add Storage Platform...");
        newNameItem.Activated += OnNewNameServerMenuItemActivate;
        namesMenu.Append(newNameItem);

        namesMenu.Append(new SeparatorMenuItem());

        // Folder names from both managers, merged without duplicates and sorted ordinally. Case
        // matters in that sort: "Beta" comes before "alpha".
        var allFolders =
            AccountServerManager.Instance.GetFolders()
                .Union(ServerManager.Instance.GetFolders())
                .Distinct()
                .OrderBy(s => s, StringComparer.Ordinal);

        // Lookup list handed to AddServerMenu, so each server lands in the submenu of its folder.
        var serverMenuToParentMenuItem = new List<FolderMenu>();
        foreach (string folder in allFolders)
        {
            newNameItem = new ImageMenuItem(folder) { Image = new Gtk.Image(ImageStock.ConnectionFolder.Name, IconSize.SmallToolbar) };
            Menu folderMenu = new Menu();
            newNameItem.Submenu = folderMenu;

            serverMenuToParentMenuItem.Add(new FolderMenu(folder, folderMenu));

            namesMenu.Append(newNameItem);
        }

        foreach (ServerInfo si in AccountServerManager.Instance.SortedList())
        {
            AddServerMenu(namesMenu, si, connectedServer, serverMenuToParentMenuItem);
        }

        // Only MirrorServerInfo entries of ServerManager are listed; other server types there get
        // no menu entry.
        foreach (ServerInfo si in ServerManager.Instance.SortedList())
        {
            if (si is MirrorServerInfo)
            {
                AddServerMenu(namesMenu, si, connectedServer, serverMenuToParentMenuItem);
            }
        }

        namesMenu.ShowAll();
    }

    /// <summary>
    /// Adds one server entry with a Connect/Remove/Edit or Disconnect submenu. A server with no
    /// ServerName but a user name shows the user in brackets. Underscores are doubled because menu
    /// labels treat '_' as a mnemonic marker, so "ops_team" is written "ops__team" and still shows
    /// as ops_team.
    /// </summary>
    private void AddServerMenu(MenuShell serverMenu, ServerInfo si, ServerInfo connectedServer, IEnumerable<FolderMenu> folderMenus)
    {
        string s = GetServerDisplayName(si);
        AccountServerInfo asInfo = si as AccountServerInfo;
        if (asInfo != null && !string.IsNullOrWhiteSpace(asInfo.UserName) &&
            string.IsNullOrWhiteSpace(asInfo.ServerName))
        {
            string un = asInfo.UserName.Replace("_", "__");
            s += " (" + un + ")";
        }
        ServerMenuItem newNameItem = new ServerMenuItem(s, si);

        // A server whose folder has no matching submenu, or that has no folder, goes at the top
        // level of the Connections menu.
        FolderMenu folderMenu = string.IsNullOrEmpty(si.Folder) ? null : folderMenus.FirstOrDefault(f => f.Name.Equals(si.Folder));
        if (folderMenu == null)
        {
            serverMenu.Append(newNameItem);
        }
        else
        {
            folderMenu.Menu.Append(newNameItem);
        }

        Menu subMenu = new Menu();
        newNameItem.Submenu = subMenu;

        // The entry of the connected server offers only Disconnect; every other entry offers
        // Connect, Remove and Edit.
        if (connectedServer != si)
        {
            newNameItem = new ServerMenuItem("Connect", si);
            newNameItem.Activated += OnNameServerConnectMenuItemActivate;
            subMenu.Append(newNameItem);
            newNameItem = new ServerMenuItem("Remove", si);
            newNameItem.Activated += OnNameServerRemoveMenuItemActivate;
            subMenu.Append(newNameItem);
            newNameItem = new ServerMenuItem("Edit", si);
            newNameItem.Activated += OnNameServerEditMenuItemActivate;
            subMenu.Append(newNameItem);
        }
        else
        {
            newNameItem = new ServerMenuItem("Disconnect", si);
            newNameItem.Activated += OnAccountServerDisconnectMenuItemActivate;
            subMenu.Append(newNameItem);
        }
    }

    /// <summary>
    /// Returns DisplayName unchanged. A null info throws.
    /// </summary>
    public static string GetServerDisplayName(ServerInfo info)
    {
        return info.DisplayName;
    }

    /// <summary>
    /// Skips views the logged-in user may not see. Views that can stay visible are docked below the
    /// main area, with DebugView's diagnostics flag turned on; every other view gets a button in
    /// the side column.
    /// </summary>
    private void AddView (ViewPlugin view)
    {
        if (!AccountServerManager.ActiveUserIsAllowedView(view.ToString()))
        {
            return;
        }

        if (view.CanStayVisible)
        {
            DebugView debugView = view as DebugView;
            if (debugView != null)
            {
                debugView.DiagnosticsButtonActive = true;
            }
            _fixedPluginsContainer.AddViewPlugin(view);
        }
        else
        {
            ViewButton bt = new ViewButton(view.ShortDescription, view);
            _sideButtonBox.PackStart(bt, false, false, 0);
            bt.Clicked += ViewBtEvent;
        }
    }

    /// <summary>
    /// Handles a side-button click. Clicking the button of the current view only makes sure it
    /// stays pressed. Any other click presses that button alone, switches the view, notifies it,
    /// and selects its radio action in the View menu.
    /// </summary>
    private void ViewBtEvent (object sender, EventArgs args)
    {
        ViewButton bt = (ViewButton)sender;

        if (_currentView.Name.Equals(bt.m_plugin.Name))
        {
            if (!bt.Active)
            {
                bt.Toggle();
            }
            return;
        }

        foreach (Widget widget in _sideButtonBox.Children)
        {
            ViewButton viewButton = widget as ViewButton;
            if (viewButton != null)
            {
                viewButton.Active = (widget == bt);
            }
        }

        SwitchView(bt.m_plugin);
        _currentView.onViewed();
        // Selecting the radio action fires OnMenuItemChanged. That handler returns early because
        // _currentView already has this name, so the switch does not run twice.
        RadioAction a = (RadioAction)_viewActionGroup.GetAction(_currentView?.Name);
        a.Active = true;
    }

    /// <summary>
    /// Builds help/&lt;HelpUrl&gt; under the application folder. An empty HelpUrl leaves helpPath
    /// pointing at the previous view's page.
    /// </summary>
    private void LoadHelpUrl(IPlugin plugin)
    {
        if (plugin.HelpUrl != string.Empty)
        {
            helpPath = System.IO.Path.Combine(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "help"),
                                        plugin.HelpUrl);
        }
    }

    /// <summary>
    /// Swaps the packed panels and accelerators from the old view to the new one. It then merges
    /// the new view's menus, replaces the last toolbar (not for read-only servers), updates the
    /// Diagnostics visibility, and stores the view name as the default for the next session.
    /// </summary>
    private void SwitchView (ViewPlugin plugin)
    {
        Telemetry.TelemetryHelper.Client.TrackPageView("View: " + plugin.Name);
        if (_currentView != null )
        {
            _currentView.Showing = false;
            _sideVBox.Remove(_currentView.getSidePanel());
            _mainBox.Remove(_currentView.getMainPanel());
            if (_currentView.getAccelGroup() != null)
            {
                RemoveAccelGroup(_currentView.getAccelGroup());
            }
        }

        _currentView = plugin;
        _currentView.Showing = true;
        SetupPluginMenu(_currentView, true);
        if (_currentView.getAccelGroup() != null)
        {
            AddAccelGroup(_currentView.getAccelGroup());
        }

        LoadHelpUrl(plugin);
        Container sidePanel = _currentView.getSidePanel();
        sidePanel.Visible = true;
        sidePanel.WidthRequest = 200;
        // On a read-only server the view's toolbar is never added, so the toolbar box keeps only
        // what SetupPlugins placed there.
        if (!AccountServerManager.Instance.ActiveServer.IsReadOnly)
        {
            _toolbarBox.ReplaceLast(_currentView.getToolbar());
        }

        // Diagnostics is shown for the storage view, while log views are active, or for admins and
        // storage admins. It is hidden for everyone else.
        TryShowDiagnostics(
          _currentView is com.garmevan.console.storageview.StorageView || _logsAreActive || AccountServerManager.Instance.ActiveServer.IsAdmin ||
          AccountServerManager.Instance.ActiveServer.IsStorageAdmin);

        _toolbarBox.ShowAll();

        _sideVBox.PackStart(sidePanel);
        Container mainPanel = _currentView.getMainPanel();
        mainPanel.Visible = true;
        _mainBox.PackEnd(mainPanel, true, true, 0);
        _descriptionLabel.Text = _currentView.ShortDescription;

        // SetupPlugins reads this on the next connection to reopen the same view.
        AppSettings.Instance.defaultView = _currentView.Name;
    }

    /// <summary>
    /// ShowDiagnostics stays null until SetHandlersToControlDiagnosticsView sets it and after a
    /// Disconnect clears it. The null-conditional makes the call do nothing in those states.
    /// </summary>
    private void TryShowDiagnostics(bool show)
    {
        _toolbarBox.ShowDiagnostics?.Invoke(show);
    }

    /// <summary>
    /// Reuses the window-close path. The fresh DeleteEventArgs' RetVal is discarded; quitting
    /// happens through the DoAppQuit flag set there.
    /// </summary>
    private void OnExit (object o, EventArgs args)
    {
        OnMyWindowDelete(this, new DeleteEventArgs());
    }

    private void OnGoToAccount(object o, EventArgs args)
    {
        GoToAccountDialog dialog = new GoToAccountDialog("Go To Account", this);

        ResponseType rt = (ResponseType)dialog.Run();
        // Read before Destroy, which empties the dialog's entry.
        string accountName = dialog.AccountName;
        dialog.Destroy();

        if (rt == ResponseType.Ok && !string.IsNullOrWhiteSpace(accountName))
        {
            // The account name travels as the Title of a throwaway ServerInfo. OnFrameworkEvent
            // answers GoToAccount by clicking the Account Management view button.
            FrameworkEventArgs eventArgs = new FrameworkEventArgs(new ServerInfo { Title = accountName }, FrameworkEventId.GoToAccount);
            pluginContext.FireFrameworkEvent(eventArgs);
        }
    }

    /// <summary>
    /// Copies the display settings into the options dialog and, on OK, writes both the connection
    /// and display pages back to AppSettings. It reapplies the proxy at once, and once the layout
    /// is built it pushes the change to plugins and toolbars. The dialog is destroyed in every
    /// outcome.
    /// </summary>
    private void OnOptions (object o, EventArgs args)
    {
        AppSettings settings = AppSettings.Instance;
        AppOptionsDialog dialog = new AppOptionsDialog("Options", this);

        try
        {
            // The same Color value is reused for every Parse. A stored string that fails to parse
            // leaves the previous colour in place, or black (the default) for the first one.
            Gdk.Color gdkCol = default(Gdk.Color);
            // DisplaySettingsPage
            Gdk.Color.Parse(settings.daysBackupWarningColor, ref gdkCol);
            dialog.displaySettingsPage.colBLastBackup.Color = gdkCol;
            Gdk.Color.Parse(settings.percAccountLimitColor, ref gdkCol);
            dialog.displaySettingsPage.colBPerc.Color = gdkCol;
            Gdk.Color.Parse(settings.disabledGroupColor, ref gdkCol);
            dialog.displaySettingsPage.colBDisabledGroup.Color = gdkCol;
            Gdk.Color.Parse(settings.disabledUserColor, ref gdkCol);
            dialog.displaySettingsPage.colBDisabledUser.Color = gdkCol;
            Gdk.Color.Parse(settings.overLimitColor, ref gdkCol);
            dialog.displaySettingsPage.colBOverLimit.Color = gdkCol;
            Gdk.Color.Parse(settings.gridLinesColor, ref gdkCol);
            dialog.displaySettingsPage.colBGridLines.Color = gdkCol;

            dialog.displaySettingsPage.spinLastBackup.Value = settings.daysWarning;
            dialog.displaySettingsPage.spinPerc.Value = settings.accLimitWarning;

            dialog.displaySettingsPage.rbPluginsMultipleLine.Active = settings.pluginDisplay == PluginDisplay.MultipleLines;
            dialog.displaySettingsPage.reportLastEmailSaveNo.Active = !settings.reportLastEmailSave;

            dialog.Show();

            // run
            ResponseType response = (ResponseType)dialog.Run();
            if (response == ResponseType.Ok)
            {
                // ConnectionSettingsPage
                if (dialog.connectionSettingsPage.rbDirectConn.Active)
                {
                    settings.proxyType = ProxyType.NoProxy;
                }

                if (dialog.connectionSettingsPage.rbAutoConn.Active)
                {
                    settings.proxyType = ProxyType.SystemDefault;
                }

                if (dialog.connectionSettingsPage.rbManualConn.Active)
                {
                    settings.proxyType = ProxyType.Manual;
                    settings.proxyHost = dialog.connectionSettingsPage.edtHost.Text;
                    settings.proxyPort = dialog.connectionSettingsPage.spinPort.ValueAsInt;
                    settings.proxyByPassLocal = dialog.connectionSettingsPage.chkBypassLocal.Active;

                    // Without authentication the saved proxy user and password are cleared to
                    // null, not kept.
                    if (dialog.connectionSettingsPage.chkAuthenticate.Active)
                    {
                        settings.proxyUsername = dialog.connectionSettingsPage.edtProxyUser.Text;
                        settings.proxyPassword = dialog.connectionSettingsPage.edtProxyPass.Text;
                    }
                    else
                    {
                        settings.proxyUsername = null;
                        settings.proxyPassword = null;
                    }
                }

                ProxyHelper.SetupInternetProxy();

                // The first active login-browser radio wins; no matching radio means
                // SystemDefault.
                if (dialog.connectionSettingsPage.rbLoginBrowserEdge.Active)
                {
                    settings.loginBrowser = LoginBrowser.MicrosoftEdge;
                }
                else if (dialog.connectionSettingsPage.rbLoginBrowserEdgeInPrivate.Active)
                {
                    settings.loginBrowser = LoginBrowser.MicrosoftEdgeInPrivate;
                }
                else if (dialog.connectionSettingsPage.rbLoginBrowserChrome.Active)
                {
                    settings.loginBrowser = LoginBrowser.GoogleChrome;
                }
                else if (dialog.connectionSettingsPage.rbLoginBrowserChromeIncognito.Active)
                {
                    settings.loginBrowser = LoginBrowser.GoogleChromeIncognito;
                }
                else
                {
                    settings.loginBrowser = LoginBrowser.SystemDefault;
                }

                settings.reconnectOnStartUp = dialog.connectionSettingsPage.chkReconnectOnStartUp.Active;

                // DisplaySettingsPage
                settings.daysBackupWarningColor =
                    Utils.ColorToString(dialog.displaySettingsPage.colBLastBackup.Color);
                settings.percAccountLimitColor = Utils.ColorToString(dialog.displaySettingsPage.colBPerc.Color);
                settings.disabledGroupColor = Utils.ColorToString(dialog.displaySettingsPage.colBDisabledGroup.Color);
                settings.disabledUserColor = Utils.ColorToString(dialog.displaySettingsPage.colBDisabledUser.Color);
                settings.overLimitColor = Utils.ColorToString(dialog.displaySettingsPage.colBOverLimit.Color);
                settings.gridLinesColor = Utils.ColorToString(dialog.displaySettingsPage.colBGridLines.Color);

                settings.daysWarning = dialog.displaySettingsPage.spinLastBackup.ValueAsInt;
                settings.accLimitWarning = dialog.displaySettingsPage.spinPerc.ValueAsInt;

                // Anything other than the one-line radio is stored as MultipleLines.
                settings.pluginDisplay = dialog.displaySettingsPage.rbPluginsOneLine.Active ? PluginDisplay.OneLine : PluginDisplay.MultipleLines;

                settings.reportLastEmailSave = dialog.displaySettingsPage.reportLastEmailSaveYes.Active ? true : false;

                settings.toolbarStyle = dialog.displaySettingsPage.toolbarOptions.ToolbarStyle;
                settings.toolbarSize = dialog.displaySettingsPage.toolbarOptions.IconSize;;

                settings.smallToolbarStyle = dialog.viewsPage.smallToolbarOptions.ToolbarStyle;
                settings.smallToolbarSize = dialog.viewsPage.smallToolbarOptions.IconSize;

                bool refreshServersView = false;
                // Only a real change in dock orientation forces a reconnect below.
                if (dialog.viewsPage.DockViewsVertically != settings.dockViewsVertically)
                {
                    settings.dockViewsVertically = dialog.viewsPage.DockViewsVertically;
                    refreshServersView = true;
                }

                // Before the first connection only the settings object changes. After the layout
                // exists, a dock change calls ConnectToAccountServer with null, tells plugins and
                // toolbars about the new options, and then reconnects to the server that was
                // active before.
                if (_layoutFinalized)
                {
                    AccountServerInfo connectedServer = AccountServerManager.Instance.ActiveServer;

                    if (refreshServersView)
                    {
                        ConnectToAccountServer(null, false);
                    }

                    // need to tell plugins the style has been changed
                    foreach (IPlugin plugin in pluginContext.getPlugins())
                    {
                        plugin.AppOptionsChanged();
                    }
                    ToolbarBox.OptionsChanged();

                    if (refreshServersView && connectedServer != null)
                    {
                        ConnectToAccountServer(connectedServer, false);
                    }
                }
            }
        }
        catch (Exception e)
        {
            DialogUtils.ShowException(this, e, false);
        }
        finally
        {
            dialog?.Destroy();
        }
    }

    /// <summary>
    /// Closing is vetoed when the snapshots plugin exists and refuses to cancel its work. Otherwise
    /// every plugin is stopped, window settings are saved, and the framework is asked to quit.
    /// RetVal true keeps GTK from destroying the window itself.
    /// </summary>
    private void OnMyWindowDelete(object o, DeleteEventArgs args)
    {
        framework.ISnapshotsPlugin snapshotsPlugin = pluginContext.getPlugin(com.garmevan.console.mainview.Resources.SnapshotsPlugin) as framework.ISnapshotsPlugin;
        if (snapshotsPlugin != null && !snapshotsPlugin.Cancel())
        {
            args.RetVal = true;
            return;
        }

        foreach (IPlugin plugin in pluginContext.getPlugins())
        {
            plugin.stop();
        }

        SaveWindowSettings();

        args.RetVal = true;
        pluginContext.framework.DoAppQuit = true;
    }

    protected override bool OnWindowStateEvent (Gdk.EventWindowState evnt)
    {
        if ((evnt.ChangedMask & Gdk.WindowState.Maximized) == Gdk.WindowState.Maximized)
        {
            // The flag is flipped on every change of the Maximized bit rather than read from the
            // new state. While it is true, SaveWindowSize and SaveWindowPosition skip saving, so
            // the stored geometry stays the unmaximised one.
            AppSettings.Instance.mainMaximised = !AppSettings.Instance.mainMaximised;
        }

        return base.OnWindowStateEvent(evnt);
    }

    protected override void OnSizeAllocated (Gdk.Rectangle allocation)
    {
        base.OnSizeAllocated(allocation);
        // Saves size and position after every allocation, so the settings always hold the latest
        // unmaximised geometry.
        SaveWindowSize();
    }

    /// <summary>Updates all the widgets associated with this class Interface.</summary>
    public void update ()
    {
        UpdateInstallUpdateAction();
        SaveWindowPosition();
    }

    /// <summary>
    /// Shows or hides the toolbar install action. The click callback ignores its path argument and
    /// reads the updateLocation field at click time, so a later download is picked up.
    /// </summary>
    private void UpdateInstallUpdateAction()
    {
        _toolbarBox.ShowUpdateAction(hasUpdate, updateLocation, (path) =>
        {
            ShowInstallUpdateDialog(updateLocation);
        });
    }

    /// <summary>
    /// Asks whether to install the given installer; the version shown is taken from the installer
    /// name. The dialog is destroyed before installing. On OK, Updater.InstallUpdate receives
    /// OnExit to close the console and an error-dialog callback, and its result is returned. Any
    /// other response returns false.
    /// </summary>
    private bool ShowInstallUpdateDialog(string installerPath, bool mustUpdate = false)
    {
        string ver = Updater.GetVersionFromUpdateName(installerPath);
        ResponseType response;

        UpdateConsoleDialog updateConsoleDialog = new UpdateConsoleDialog(this, ver, mustUpdate);
        try
        {
            response = (ResponseType)updateConsoleDialog.Run();
        }
        finally
        {
            updateConsoleDialog.Destroy();
        }

        if (response == ResponseType.Ok)
        {
            Updater updater = new Updater(installerPath);

            return updater.InstallUpdate(OnExit,
                        (msg) =>
                        {
                            DialogUtils.ShowErrorDialog(this, msg);
                        });
        }

        return false;
    }

    private void SaveWindowSize()
    {
        // An unmapped or maximised window is not saved, so the settings keep the last normal size.
        if (!IsMapped || AppSettings.Instance.mainMaximised)
        {
            return;
        }

        GetSize(out var width, out var height);
        AppSettings.Instance.mainWidth = width;
        AppSettings.Instance.mainHeight = height;

        SaveWindowPosition();
    }

    private void SaveWindowPosition()
    {
        if (!IsMapped || AppSettings.Instance.mainMaximised)
        {
            return;
        }

        GetPosition(out var x, out var y);
        AppSettings.Instance.mainX = x;
        AppSettings.Instance.mainY = y;
    }

    /// <summary>
    /// The help panel width is saved only while connected and the panel content is mapped. It is
    /// the splitter position minus the side column's width request, e.g. 900 - 200 = 700. The
    /// docked-views height and layout are saved only when at least one docked view exists.
    /// </summary>
    private void SaveWindowSettings()
    {
        if (AccountServerManager.Instance.ActiveServer != null && _actionPanel.ContentIsMapped)
        {
            AppSettings.Instance.helpPanelWidth = _mainSplitter.Position - _sideVBox.WidthRequest;
        }

        AppSettings.Instance.helpPanelVisible = _actionPanel.ContentIsMapped;

        if (_fixedPluginsContainer.ViewCount > 0)
        {
            AppSettings.Instance.fixedPluginsHeight = _vPanedForFixed.Position;
            _fixedPluginsContainer.SaveLayout();
        }

        SaveSettings();
    }

    public void SaveSettings()
    {
        // Writes AppSettings to storage. The other setters in this class only change the in-memory
        // instance until this runs.
        AppSettings.Instance.Save();
    }

    /// <summary>
    /// Handles a docked view's View-menu or toolbar toggle; the action name equals the plugin name.
    /// Unticking hides the view and, for DebugView, clears its diagnostics flag. Ticking shows it,
    /// except that DebugView is shown only while log views are active. The EnableDiagnostics
    /// handler also calls this directly to re-apply that rule.
    /// </summary>
    private void OnMenuItemToggled(object sender, EventArgs e)
    {
        ToggleAction toggleAction = (ToggleAction)sender;
        IPlugin plugin = pluginContext.getPlugin(toggleAction.Name);
        ViewPlugin viewPlugin = plugin as ViewPlugin;

        if (viewPlugin != null)
        {
            if (!toggleAction.Active)
            {
                if (plugin is DebugView )
                {
                    ((DebugView)plugin).DiagnosticsButtonActive = false;
                }

                _fixedPluginsContainer.HideViewPlugin(viewPlugin);
            }
            else
            {
                if (plugin is DebugView )
                {
                    ((DebugView)plugin).DiagnosticsButtonActive = true;
                    if (_logsAreActive)
                    {
                        _fixedPluginsContainer.ShowViewPlugin(viewPlugin);
                    }
                } else
                {
                    _fixedPluginsContainer.ShowViewPlugin(viewPlugin);
                }
            }
        }
    }

    /// <summary>
    /// Handles a radio selection in the View menu by clicking the side button of the same plugin,
    /// so the switch goes through ViewBtEvent just like a button click.
    /// </summary>
    private void OnMenuItemChanged(object sender, ChangedArgs e)
    {
        if (!_allowMenuItemActivateEvent)
        {
            return;
        }

        string pluginName = e.Current.Name;

        // Already showing this one
        if (_currentView.Name.Equals(pluginName))
        {
            return;
        }

        // Find the view button with the same plugin name and click it
        foreach (Widget widget in _sideButtonBox.Children)
        {
            ViewButton viewButton = widget as ViewButton;
            if (viewButton != null && viewButton.m_plugin.Name.Equals(pluginName))
            {
                viewButton.Click();
            }
        }
    }

    private void _sideButtonBoxSizeAllocated (object o, SizeAllocatedArgs args)
    {
        foreach (Widget widget in _sideButtonBox.Children)
        {
            if (widget is ViewButton)
            {
                // For example, a 210-pixel-wide box gives each view button a width request of 200.
                widget.WidthRequest = args.Allocation.Width - 10;
            }
        }
    }

    #region NameServer Menu Events

    private void OnNewNameServerMenuItemActivate (object sender, EventArgs e)
    {
        PromptForNewNameServer(true, true);
    }

    /// <summary>
    /// Adds a new account server from the dialog, rebuilds the Connections menu and saves settings.
    /// It then connects only if the user chose to. It returns the new server, or null when the
    /// dialog was cancelled. A failed connection shows the exception but still returns the added
    /// server.
    /// </summary>
    public AccountServerInfo PromptForNewNameServer(bool canConnectAfterClose, bool defaultConnectAfterClose)
    {
        AccountServerInfo accServerInfo = null;
        bool connectAfterClose = false;
        using (ServerInfoDialog dialog = new ServerInfoDialog("Add Storage Platform", (Gtk.Window)this.Toplevel, NodeType.File, true, canConnectAfterClose, defaultConnectAfterClose))
        {
            if (dialog.Run() == (int)ResponseType.Ok)
            {
                // The new entry is always an AccountServer node. The dialog's port, display name,
                // folder, proxy flag and user name are taken; no password is stored here.
                accServerInfo = new AccountServerInfo(NodeType.AccountServer, dialog.DisplayName, dialog.Ip, dialog.Port)
                {
                    ProxySsViaAs = dialog.ProxySsViaAs,
                    Folder = dialog.Folder,
                    UserName = dialog.Username
                };

                connectAfterClose = dialog.ConnectAfterClose;

                AccountServerManager.Instance.Add(accServerInfo);
                FriendlyNames.UpdateFriendlyNames(accServerInfo);
                UpdateConnectedIndicators();
                SaveSettings();
            }

            dialog.Destroy();
        }

        if (!connectAfterClose)
        {
            return accServerInfo;
        }

        try
        {
            ConnectToAccountServer(accServerInfo);
            return accServerInfo;
        }
        catch (Exception ex)
        {
            DialogUtils.ShowException(this, ex, false);
        }

        return accServerInfo;
    }

    #endregion

    private void OnHelpMenuItemActivate (object sender, EventArgs e)
    {
        // Clearing the tick (Disconnect, the help panel's iconify button) activates the item too:
        // only a tick opens the page.
        if (helpMenuItem.Active && !string.IsNullOrEmpty(helpPath))
        {
            // ShellOpen passes the help file path to the system opener.
            Utils.ShellOpen(helpPath);
        }
    }

    private void OnAboutMenuItemActivate (object sender, EventArgs e)
    {
        // Modal About box; Run blocks until it closes, then it is destroyed.
        AboutBox dlg = new AboutBox(_title, this);
        dlg.Run();
        dlg.Destroy();
    }

    private void OnUpdateMenuItemActivate(object sender, EventArgs e)
    {
        try
        {
            // Opens the server-side SPVersionReport for the active server; any failure is shown as
            // an exception dialog.
            ReportHelper.ShowReport(AccountServerManager.Instance.ActiveServer, "SPVersionReport");
        }
        catch (Exception ex)
        {
            DialogUtils.ShowException(this, ex, false);
        }
    }

    private void OnOpenSwaggerMenuItemActivate(object sender, EventArgs e)
    {
        // Plain Swagger URL when the server lacks tenant support or no bearer token is held.
        // Otherwise a once-off session is requested and handed to the page.
        if (!AccountServerManager.Instance.ActiveServer.IsTenantsSupported || !AccountServerManager.Instance.ActiveServer.HasBearerToken)
        {
            OpenSwaggerUiForClassicCredentials(AccountServerManager.Instance.ActiveServer);
        }
        else
        {
            OpenSwaggerUiWithOnceOffSession(AccountServerManager.Instance.ActiveServer);
        }
    }

    private void OpenSwaggerUiWithOnceOffSession(AccountServerInfo asInfo)
    {
        AsSystemServiceApi api = new AsSystemServiceApi(asInfo, null);
        // The session id is URL-encoded into the query, and SetSessionCookie=true is sent along so
        // the server can set its session cookie in the browser.
        var onceOff = api.GetOnceOffSession(new Dictionary<string, string>());

        string host = asInfo.Url;
        var url = host + swaggerUiPath + "?Session=" + WebUtility.UrlEncode(onceOff.Session) + "&SetSessionCookie=true";

        Utils.OpenInBrowser(url);
    }

    private void OpenSwaggerUiForClassicCredentials(AccountServerInfo asInfo)
    {
        string host = asInfo.Url;
        var url = host + swaggerUiPath;

        Utils.OpenInBrowser(url);
    }

    #region Server Menu Events Delegates

    /// <summary>
    /// Deletes the chosen server entry after a Yes confirmation and rebuilds the menu. Account
    /// servers and other entries are removed from their own managers.
    /// </summary>
    private void OnNameServerRemoveMenuItemActivate (object sender, EventArgs e)
    {
        ServerInfo si = ((ServerMenuItem)sender).m_serverInfo;
        string siTitle = GetServerDisplayName(si);
        if (DialogUtils.ConfirmDialog(this,
                         string.Format("Delete Server details for {0}?",
                                       siTitle)) != ResponseType.Yes)
        {
            return;
        }

        if (si is AccountServerInfo)
        {
            AccountServerManager.Instance.Remove((AccountServerInfo)si);
        }
        else
        {
            ServerManager.Instance.Remove(si);
        }

        UpdateConnectedIndicators();
    }

    private void OnNameServerConnectMenuItemActivate (object sender, EventArgs e)
    {
        ServerInfo si = ((ServerMenuItem)sender).m_serverInfo;
        try
        {
            // Non-account entries are cast to MirrorServerInfo. ConnectToMirrorServer only reports
            // that the feature is gone, and a failed cast is caught below.
            if (si is AccountServerInfo)
            {
                ConnectToAccountServer((AccountServerInfo)si);
            }
            else
            {
                ConnectToMirrorServer((MirrorServerInfo)si, false);
            }
        }
        catch (Exception ex)
        {
            DialogUtils.ShowException(this, ex, false);
        }
    }

    private void OnAccountServerDisconnectMenuItemActivate(object sender, EventArgs e)
    {
        DoDisconnect();
    }

    #endregion

    /// <summary>
    /// Tears a connection down. It sends telemetry, clears browser cookies and pooled connections,
    /// unpacks the current view, saves and removes docked views, unmerges every generated menu and
    /// toolbar, and clears the status, title, active and default server. It resets _layoutFinalized
    /// so the next Connect rebuilds, then fires Disconnect and hides the connection-only menu
    /// items.
    /// </summary>
    public void DoDisconnect()
    {
        try
        {
            SendDisconnectedTelemetryEvent();
            logger.Info("Disconnect called");

            Utils.ClearWebBrowserCookies();

            ConnectionUtils.ReleaseAllServicePointConnections();

            if (_currentView != null)
            {
                // The help panel width is captured before the panels are removed, using the same
                // formula as SaveWindowSettings.
                AppSettings.Instance.helpPanelWidth = _mainSplitter.Position - _sideVBox.WidthRequest;
                _sideVBox.Remove(_currentView.getSidePanel());
                _mainBox.Remove(_currentView.getMainPanel());
                // The toolbar box falls back to the MainView toolbar alone.
                _toolbarBox.Replace(((IToolBar)pluginContext.getPlugin("MainView")).getToolbar());
                _descriptionLabel.Text = string.Empty;

                _fixedPluginsContainer.SaveLayout();
                _fixedPluginsContainer.RemoveAll();

                foreach (Widget widget in _sideButtonBox.Children)
                {
                    if (widget is ViewButton)
                    {
                        _sideButtonBox.Remove(widget);
                    }
                }
            }

            // Each merge id is removed only if set and then reset to 0, so repeated disconnects do
            // not remove a merge twice.
            if (_viewMenuMergeID != 0)
            {
                _uim.RemoveUi(_viewMenuMergeID);
                _viewMenuMergeID = 0;
            }

            if (_toolbarMergeID != 0)
            {
                _uim.RemoveUi(_toolbarMergeID);
                _toolbarMergeID = 0;
            }

            if (_currentMergeID != 0)
            {
                _uim.RemoveUi(_currentMergeID);
                _currentMergeID = 0;
            }

            _statusBar.Pop(0);
            // Drops the " [server]" suffix that UpdateConnectedIndicators appends. For example,
            // "Console [Prod]" becomes "Console " and the next connection trims the space.
            Title = Title.Split('[')[0];
            AccountServerManager.Instance.ActiveServer = null;
            AppSettings.Instance.defaultNameServer = string.Empty;
            _layoutFinalized = false;
            AddNameServersToMenu(null);
            // OnFrameworkEvent answers Disconnect by clearing _currentView, _logsAreActive and the
            // diagnostics delegates, and by hiding Change Password.
            pluginContext.FireFrameworkEvent(new FrameworkEventArgs(FrameworkEventId.Disconnect));

            helpMenuItem.Visible = false;
            helpMenuItem.Active = false;
            updateMenuItem.Visible = false;
            openSwaggerMenuItem.Visible = false;
            toolsActionGroup.GetAction("ToolsMenuGoToAccount").Visible = false;

            if (_actionPanel != null)
            {
                _actionPanel.Visible = false;
            }
        }
        catch (Exception ex)
        {
            DialogUtils.ShowException(this, ex, false);
        }
    }

    /// <summary>
    /// Rebuilds the Connections menu, then, when a server is connected, marks its entry and shows
    /// it in the status bar and the window title. Only direct children of the Connections submenu
    /// are scanned, so an entry inside a folder submenu is not marked.
    /// </summary>
    private void UpdateConnectedIndicators()
    {
        var connectedServer = AccountServerManager.Instance.ActiveServer;

        AddNameServersToMenu(connectedServer);

        if (connectedServer == null)
        {
            return;
        }

        MenuItem connectedMenuItem = null;
        foreach (Widget widget in ((Menu)_serverMenuItem.Submenu).Children)
        {
            MenuItem menuItem = (MenuItem)widget;
            ServerMenuItem serverMenuItem = menuItem as ServerMenuItem;
            if (serverMenuItem != null)
            {
                serverMenuItem.Connected = false;
                if (serverMenuItem.m_serverInfo == connectedServer)
                {
                    connectedMenuItem = serverMenuItem;
                }
            }
        }

        if (connectedMenuItem != null)
        {
            ((ServerMenuItem)connectedMenuItem).Connected = true;
        }

        var userName = connectedServer.UserName;
        // For tenant logins stored as "user;extra", only the part before the first ';' is shown in
        // the status bar.
        if (connectedServer is AccountServerInfo asInfo && asInfo.IsTenant && connectedServer.UserName.Contains(";"))
        {
            userName = connectedServer.UserName.Split(';')[0];
        }

        string nameServerTitle = GetServerDisplayName(connectedServer);

        _statusBar.Pop(0);
        _statusBar.Push(0,
                       "Connected to: " + nameServerTitle + " - Logged on as: " + userName);

        // For example, the title "Console" with server "Prod" becomes "Console [Prod]"; an older
        // suffix is cut off first.
        Title = Title.Split('[')[0].TrimEnd() +
                string.Format(" [{0}]", nameServerTitle);
    }

    /// <summary>
    /// Connnect and authorise with a AccountServer
    /// </summary>
    public bool ConnectToAccountServer(AccountServerInfo nsi, bool reconnecting = false)
    {
        var connected = authenticationService.ConnectToAccountServer(nsi, reconnecting);
        Utils.BringProcessToFront(Process.GetCurrentProcess());
        return connected;
    }

    /// <summary>
    /// Blocks the calling thread in 500 ms sleeps until any ProcessUpdate download finishes. It
    /// then shows a mandatory install dialog if an update was found.
    /// </summary>
    public void ShowInstallUpdateDialogWhenUpdateAvailable()
    {
        while (!_doneProcessing)
        {
            Thread.Sleep(500);
        }

        if (hasUpdate)
        {
            ShowInstallUpdateDialog(updateLocation, true);
        }
    }

    public List<ILoginRouteResponse> GetLoginRoute(Uri platformLoginUrl, string username)
    {
        AsAuthLoginApi ucApi = new AsAuthLoginApi(platformLoginUrl);
        var loginRouteResult = ucApi.GetLoginRoute(username);
        return loginRouteResult;
    }

    /// <summary>
    /// Gets a once-off session id through a browser login on the in-memory server, then exchanges
    /// it for a bearer token. An empty id is treated as a cancelled login. Tenant logins derive the
    /// token endpoint from the tenant login URI, e.g. a path ending in /auth/login?x=1 gives
    /// /auth/token with the query dropped. Other logins append /auth/token to the server Url.
    /// </summary>
    public AuthTokenGetResponse GetBearerTokenFromIms(InMemoryHttpServer inMemoryHttpServer, CancellationTokenSource cts, AccountServerInfo accountServerInfo, Uri tenantAccountServerUri, Uri tenantImsUri = null)
    {
        OAuthManager oauth = new OAuthManager();
        var onceOffSessionId = oauth.GetOnceOffSessionIdDirect(inMemoryHttpServer, cts,
            tenantImsUri,
            BrowserFactory.CreateBrowser,
            this);

        // Present is called only when the window has a native handle.
        if (Handle != IntPtr.Zero)
        {
            // bring attention back to Console
            Present();
        }

        if (string.IsNullOrEmpty(onceOffSessionId))
        {
            throw new OperationCanceledException();
        }

        string tenantTokenEndpoint = accountServerInfo.IsTenant
            ? tenantAccountServerUri.GetLeftPart(UriPartial.Path).Replace("/auth/login", "/auth/token")
            : accountServerInfo.Url + "/auth/token";

        AsAuthTokenApi authTokenApi = new AsAuthTokenApi(tenantTokenEndpoint);

        return authTokenApi.GetTokenFromOnceOffSession(onceOffSessionId);
    }

    public AuthLoginPostResponse DoAuthLoginPostRequest(string tenantUrl, string redirectUri, string username, string password, Uri url)
    {
        AsAuthLoginApi ucApi = new AsAuthLoginApi(url);
        var response = ucApi.Post(tenantUrl, redirectUri, username, password);

        return response;
    }

    /// <summary>
    /// Builds a client from the given credentials, sets its authorization header, and runs the full
    /// login handling in the overload below.
    /// </summary>
    public void AuthorizeUser(AccountServerInfo nsi, string username = null, string password = null, bool? savePassword = null)
    {
        var serviceXmlRpc = new NSServiceXmlRPC(nsi.IpPort, username, password, false);
        serviceXmlRpc.UpdateAuthorizationHeader();
        AuthorizeUser(serviceXmlRpc, nsi, username, password, savePassword);
    }

    /// <summary>
    /// Logs in over XML-RPC and copies the reply into nsi: roles, root group, version, rights,
    /// views, capabilities, report, brand and paging settings. It then makes nsi the active server
    /// and fires Connect. Every exception, including the update-required ones thrown here, ends in
    /// an exception dialog and is not passed to the caller. A failure partway leaves nsi partly
    /// updated and ActiveServer unchanged.
    /// </summary>
    public void AuthorizeUser(NSServiceXmlRPC serviceXmlRpc, AccountServerInfo nsi, string username = null, string password = null, bool? savePassword = null)
    {
        try
        {
            // A new telemetry session id per login. It is set before the call and again after the
            // reply is processed.
            var telemetrySessionId = Guid.NewGuid().ToString();
            Telemetry.TelemetryHelper.SetSessionProperties(nsi.Ip, username, telemetrySessionId);

            // The login runs asynchronously while WaitVisually gets the pending result and the
            // top-level window; EndSPLogin then returns the reply struct.
            IAsyncResult res = serviceXmlRpc.BeginSPLogin(null, null);
            new WaitVisually(res, this.Toplevel as Gtk.Window);
            XmlRpcStruct result = serviceXmlRpc.EndSPLogin(res);

            // Boolean values are unboxed with casts, so a reply value of another type throws into
            // the catch below.
            if (result["updateRequired"] != null && (bool)result["updateRequired"])
            {
                if (result.ContainsKey("updateUrl"))
                {
                    string location = result["updateUrl"].ToString();
                    // Starts the background download without awaiting it, then aborts the login
                    // with ConsoleUpdateRequiredException carrying the URL.
                    ProcessUpdate(location).GetAwaiter();
                    logger.Debug("Update is available. Downloading " + location);
                    throw new ConsoleUpdateRequiredException(location);
                }

                throw new Exception("Your SP Console needs to be updated in order to connect to this Platform. Please contact your administrator for assistance.");
            }

            if (result["admin"] != null)
            {
                nsi.IsAdmin = (bool)result["admin"];
                if (nsi.IsAdmin)
                {
                    // The update menu is only ever made visible here; a non-admin login does not
                    // hide it, DoDisconnect does.
                    updateMenuItem.Visible = true;
                }
            }

            if (result["groupAdmin"] != null)
            {
                nsi.IsGroupAdmin = (bool)result["groupAdmin"];
                // Swagger becomes visible whenever the groupAdmin key is present, whatever its
                // value.
                openSwaggerMenuItem.Visible = true;
            }
            else
            {
                nsi.IsGroupAdmin = false;
            }

            if (result["readonlyGroupAdmin"] != null)
            {
                nsi.IsReadonlyGroupAdmin = (bool)result["readonlyGroupAdmin"];
            }
            else
            {
                nsi.IsReadonlyGroupAdmin = false;
            }

            if (result["checkRights"] != null)
            {
                nsi.CheckRights = (bool)result["checkRights"];
            }
            else
            {
                nsi.CheckRights = false;
            }

            if (result["storageAdmin"] != null)
            {
                nsi.IsStorageAdmin = (bool)result["storageAdmin"];
            }
            else
            {
                nsi.IsStorageAdmin = false;
            }

            if (result["rootGroup"] != null)
            {
                nsi.RootGroup = (string)result["rootGroup"];
            }
            else
            {
                nsi.RootGroup = null;
            }

            if (result["rootGroupPath"] != null)
            {
                nsi.RootGroupPath = (string[])result["rootGroupPath"];
            }
            else
            {
                nsi.RootGroupPath = null;
            }

            if (result["rootGroupId"] != null)
            {
                nsi.RootGroupId = (int)result["rootGroupId"];
            }
            else
            {
                nsi.RootGroupId = null;
            }

            if (result["Version"] != null)
            {
                nsi.Version = ((string)result["Version"]);
                // XML-RPC keep-alive is enabled for server 19.3.0 or newer. For example, "19.2.5"
                // turns it off and "20.1" turns it on.
                var isKeepAlive = Version.Parse(nsi.Version) >= new Version("19.3.0");
                XmlRpcClientProtocol.SetDefaultKeepAlive(isKeepAlive);
            }

            if (string.IsNullOrEmpty(nsi.Version))
            {
                nsi.Version = "4";
            }

            if (nsi.ProxyDisabled)
            {
                var msg = string.Format("The StoragePlatform you are connecting to does not support the proxy feature. It has been disabled.");
                DialogUtils.ShowWarningDialog(this, msg);
            }

            // Takes the major number before the first dot, e.g. "19.3.0" gives 19, or the whole
            // string when there is no dot. It is compared with the console's major version, and an
            // older server only produces a log warning.
            int p = nsi.Version.IndexOf('.');
            if (p == -1)
            {
                p = nsi.Version.Length;
            }

            if (int.TryParse(nsi.Version.Substring(0, p), out int serverVersion))
            {
                Assembly appAssembly = Assembly.GetEntryAssembly();
                FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(appAssembly.Location);
                string appVersion = fileVersionInfo.FileVersion;
                if (string.IsNullOrEmpty(appVersion))
                {
                    appVersion = appAssembly.GetName().Version.ToString();
                }

                p = appVersion.IndexOf('.');
                if (p == -1)
                {
                    p = appVersion.Length;
                }

                if (int.TryParse(appVersion.Substring(0, p), out int appMajorVersion))
                {
                    if (serverVersion < appMajorVersion)
                    {
                        logger.Warn(String.Format(ResMan.GetString("NameServer_Waring"), serverVersion, appMajorVersion));
                    }
                }
            }

            // Rights are lowercased as stored, so later checks through nsi.Rights see lowercase
            // names.
            nsi.Rights.Clear();
            string[] rights = result["rights"] as string[];
            if (rights != null)
            {
                logger.Debug("User rights:");
                foreach (var right in rights)
                {
                    nsi.Rights.Add(right.ToLowerInvariant());
                    logger.Debug(right);
                }
            }

            string[] views = result["views"] as string[];
            nsi.AllowedViews.Clear();
            if (views != null)
            {
                logger.Debug("User allowed views:");
                foreach (var view in views)
                {
                    nsi.AllowedViews.Add(view);
                    logger.Debug(view);
                }
            }

            string[] capabilities = result["capabilities"] as string[];
            nsi.Capabilities.Clear();
            if (capabilities != null)
            {
                foreach (var capability in capabilities)
                {
                    nsi.Capabilities.Add(capability);
                    logger.Debug("Server capability: {0}", capability);
                }
            }

            // A user who is neither admin nor group admin must get at least one right and one
            // view. Otherwise the login fails here, before ActiveServer is set.
            if (!nsi.IsAdmin && !nsi.IsGroupAdmin && (nsi.Rights.Count == 0 || nsi.AllowedViews.Count == 0))
            {
                throw new NoNullAllowedException("A non-admin user requires at least one right and one view");
            }

            nsi.ReportServerIP = nsi.IpPort;
            nsi.ReportBaseUrl = result["rsBaseUrl"] as string;
            object b = result["rslicenced"];
            nsi.ReportServerLicenced = b != null && (bool)b;
            if (nsi.ReportServerLicenced)
            {
                // The expiry is read only for a licensed report server; its absence then throws on
                // the DateTime unbox.
                nsi.ReportServerExpiry = (DateTime)result["rsexpiry"];
            }

            object slave = result["slave"];
            // A missing "slave" value counts as not slave.
            nsi.IsSlave = (bool?)slave ?? false;

            nsi.Brands.Clear();
            nsi.GroupReports.Clear();
            nsi.AccountReports.Clear();
            nsi.ServerReports.Clear();

            // ASProtocolVersion is reset to 0 when the server omits it, so a value from an earlier
            // login does not carry over.
            nsi.ASProtocolVersion = 0;
            if (result.ContainsKey("asProtocolVersion"))
            {
                nsi.ASProtocolVersion = (int)result["asProtocolVersion"];
            }

            if (result.ContainsKey("gen3ProtocolVersion"))
            {
                nsi.EseProtocolVersion = (int)result["gen3ProtocolVersion"];
            } 
            else
            {
                nsi.EseProtocolVersion = 61; // 19.2
            }

            // Each brand entry is "key=name", e.g. "x=Y" adds key x with name Y. Text after a
            // second '=' is dropped. An entry without '=' has no cols[1] and throws.
            var brands = result.ContainsKey("brands") ? result["brands"] as string[] : null;
            if (brands != null)
            {
                nsi.ClientUpdatesInstalled = true;
                nsi.defaultBrand = false;
                foreach (var brand in brands)
                {
                    var cols = brand.Split('=');
                    nsi.Brands.Add(cols[0], cols[1]);
                }

                // An empty brand list from the server falls back to the BrandId/BrandName
                // resources, and only when both are non-empty.
                if (nsi.Brands.Count == 0)
                {
                    nsi.defaultBrand = true;
                    // get default brand - if defined
                    var id = ResMan.GetString("BrandId");
                    var name = ResMan.GetString("BrandName");
                    if (!string.IsNullOrEmpty(id) && !string.IsNullOrEmpty(name))
                    {
                        nsi.Brands.Add(id, name);
                    }
                }
            }
            else
            {
                nsi.defaultBrand = true;
                // ClientUpdatesInstalled is true when the key exists but its value is not a string
                // array, and false when the key is absent.
                nsi.ClientUpdatesInstalled = result.ContainsKey("brands");
                // get default brand - if defined
                var id = ResMan.GetString("BrandId");
                var name = ResMan.GetString("BrandName");
                if (!string.IsNullOrEmpty(id) && !string.IsNullOrEmpty(name))
                {
                    nsi.Brands.Add(id, name);
                }
            }

            // Report lists use the same "key=name" form as brands and go into the three report
            // collections cleared above.
            if (result.ContainsKey("groupReports"))
            {
                string[] reports = result["groupReports"] as string[];

                if (reports != null)
                {
                    foreach (var baseReport in reports)
                    {
                        var cols = baseReport.Split('=');
                        nsi.GroupReports.Add(cols[0], cols[1]);
                    }
                }
            }

            if (result.ContainsKey("accountReports"))
            {
                string[] reports = result["accountReports"] as string[];

                if (reports != null)
                {
                    foreach (var baseReport in reports)
                    {
                        var cols = baseReport.Split('=');
                        nsi.AccountReports.Add(cols[0], cols[1]);
                    }
                }
            }

            if (result.ContainsKey("serverReports"))
            {
                string[] reports = result["serverReports"] as string[];

                if (reports != null)
                {
                    foreach (var baseReport in reports)
                    {
                        var cols = baseReport.Split('=');
                        nsi.ServerReports.Add(cols[0], cols[1]);
                    }
                }
            }

            Telemetry.TelemetryHelper.SetSessionProperties(nsi.Ip, username, telemetrySessionId);

            if (result.ContainsKey("isImsEnabled"))
            {
                nsi.IsImsEnabled = (bool)result["isImsEnabled"];
            }

            // Credentials are stored on nsi only when the caller passed a user name. savePassword
            // changes SavePassword only when it has a value.
            if (username != null)
            {
                nsi.UserName = username;
                nsi.Password = password;
                if (savePassword != null)
                {
                    nsi.SavePassword = (bool)savePassword;
                }
            }

            // Making nsi active and remembering its unique name is what SetupNameServerConnection
            // reconnects to next time.
            AccountServerManager.Instance.ActiveServer = nsi;
            AppSettings.Instance.defaultNameServer = nsi.UniqueName;

            SendSPLoginTelemetryEvent(nsi);

            UpdateConnectedIndicators();
            // Fired after the menus are updated, so OnFrameworkEvent builds the plugin layout with
            // ActiveServer already set.
            pluginContext.FireFrameworkEvent(new FrameworkEventArgs(FrameworkEventId.Connect));

            // Read-only logins get an insensitive View menu group.
            _viewActionGroup.Sensitive = !nsi.IsReadOnly;

            if (nsi.IsSlave)
            {
                DialogUtils.ShowWarningDialog(this, "This is a Slave AccountServer. No modifications are allowed.");
            }

            // An offered update without updateRequired only starts the download. ProcessUpdate
            // sets hasUpdate once it finishes.
            if (result.ContainsKey("updateUrl"))
            {
                string location = result["updateUrl"].ToString();
                logger.Debug("Update is available. Downloading " + location);
                ProcessUpdate(location).GetAwaiter();
            }

            if (result.ContainsKey("searchPortalUrl"))
            {
                nsi.SearchPortalUrl = result["searchPortalUrl"].ToString().TrimEnd('/');
            }

            if (result.ContainsKey("defaultPageSize"))
            {
                nsi.DefaultPageSize = (int)result["defaultPageSize"];
            }

            if (result.ContainsKey("odataPageSize"))
            {
                nsi.OdataPageSize = (int)result["odataPageSize"];
            }
            else
            {
                // Page size defaults to 500 when the server does not send one. DefaultPageSize, by
                // contrast, keeps its previous value.
                nsi.OdataPageSize = 500;
            }

            if (result.ContainsKey("notifyFromAddress"))
            {
                nsi.NotifyFromAddress = (string)result["notifyFromAddress"];
            }

            // Go to Account appears only after the whole reply was processed without an exception.
            toolsActionGroup.GetAction("ToolsMenuGoToAccount").Visible = true;
        }
        catch (Exception e)
        {
            DialogUtils.ShowException(this, e, false);
        }
    }

    /// <summary>
    /// Reports a successful login with nsi's role flags, rights, views, capabilities and version.
    /// Joining a single version string yields it unchanged. A failure here is reported to telemetry
    /// rather than thrown.
    /// </summary>
    private void SendSPLoginTelemetryEvent(AccountServerInfo nsi)
    {
        try
        {
            var client = Telemetry.TelemetryHelper.Client;
            var eventName = "SPLoginSuccess";
            var props = new Dictionary<string, string>
                                {
                                    {"CheckRights", nsi.CheckRights.ToString()},
                                    {"IsAdmin", nsi.IsAdmin.ToString()},
                                    {"IsGroupAdmin", nsi.IsGroupAdmin.ToString()},
                                    {"IsReadonlyGroupAdmin", nsi.IsReadonlyGroupAdmin.ToString()},
                                    {"IsStorageAdmin", nsi.IsStorageAdmin.ToString()},
                                    {"IsSlave", nsi.IsSlave.ToString()},
                                    {"IsImsEnabled", nsi.IsImsEnabled.ToString()},
                                    {"UpdateUrl", nsi.UpdateUrl},
                                    {"Rights", string.Join(",", nsi.Rights)},
                                    {"AllowedViews", string.Join(",", nsi.AllowedViews)},
                                    {"Platform_Capabilities", string.Join(",", nsi.Capabilities)},
                                    {"Platform_Version", string.Join(",", nsi.Version)},
                                };
            client.TrackEvent(eventName, props);
        } catch(Exception ex)
        {
            Telemetry.TelemetryHelper.Client.TrackException(ex);
        }
    }

    /// <summary>
    /// Sends the Disconnected event and flushes it. The finally clears the telemetry session
    /// properties even when sending failed.
    /// </summary>
    private void SendDisconnectedTelemetryEvent()
    {
        try
        {
            var client = Telemetry.TelemetryHelper.Client;
            var eventName = "Disconnected";
            client.TrackEvent(eventName);
            client.Flush();
        }
        catch (Exception ex)
        {
            Telemetry.TelemetryHelper.Client.TrackException(ex);
        } finally
        {
            Telemetry.TelemetryHelper.SetSessionProperties(null, null, null);
        }
    }

    public void SetGlobalBearerToken(string bearerToken)
    {
        A5ClientXmlRpc.SetBearerToken(bearerToken);
    }

    /// <summary>
    /// Downloads the installer on a pool thread. _doneProcessing is false until the finally runs,
    /// even when the download throws. A null download location leaves hasUpdate false, and an
    /// exception stays in the returned task.
    /// </summary>
    private Task ProcessUpdate(string url)
    {
        return Task.Run(async () =>
        {
            _doneProcessing = false;
            try
            {
                var downloadLocation = await new Updater(url).Process();
                updateLocation = downloadLocation;
                hasUpdate = updateLocation != null;
            }
            finally
            {
                _doneProcessing = true;
            }
        });
    }

    /// <summary>
    /// Every call shows the not-supported message and returns false.
    /// </summary>
    public bool ConnectToMirrorServer(MirrorServerInfo msi, bool suppressAuthDialog)
    {
        DialogUtils.ShowInfoDialog(this, "This feature is not supported anymore", false);
        return false;
    }

    /// <summary>
    /// Edits a stored server in place. A user name containing '@' is shown through
    /// GetEmailFromUsername, and changing the user name clears the remembered password. The display
    /// name is refreshed and settings are saved. If the user asked to, the console then connects;
    /// mirror entries only get the not-supported message.
    /// </summary>
    private void OnNameServerEditMenuItemActivate (object sender, EventArgs e)
    {
        bool connectAfterClose = false;
        ServerInfo si = ((ServerMenuItem)sender).m_serverInfo;

        ServerInfoDialog dialog;
        if (si is AccountServerInfo)
        {
            // Connect-after-close is pre-ticked only when nothing is connected.
            dialog = new ServerInfoDialog("Edit Storage Platform", (Gtk.Window)this.Toplevel, NodeType.File, true, true, AccountServerManager.Instance.ActiveServer == null);
        }
        else
        {
            dialog = new ServerInfoDialog("Edit MirrorServer", (Gtk.Window)this.Toplevel, NodeType.MirrorServer, true, true, AccountServerManager.Instance.ActiveServer == null);
        }

        using (dialog)
        {

            if (si is AccountServerInfo nsi)
            {
                dialog.Region = nsi.DefaultRegion;
            }
            else if (si is MirrorServerInfo msi)
            {
                dialog.Password = msi.Password;
                dialog.SavePassword = msi.SavePassword;
            }

            dialog.Folder = si.Folder;
            dialog.Ip = si.Ip;
            dialog.Port = si.Port;
            dialog.ProxySsViaAs = si.ProxySsViaAs;
            dialog.DisplayName = si.ServerName;
            dialog.Username = si.UserName != null && si.UserName.Contains("@") ? authenticationService.GetEmailFromUsername(si.UserName) : si.UserName;

            if (dialog.Run() == (int)ResponseType.Ok)
            {
                si.Folder = dialog.Folder;
                si.Ip = dialog.Ip;
                si.Port = dialog.Port;
                si.ProxySsViaAs = dialog.ProxySsViaAs;
                si.ServerName = dialog.DisplayName;
                // This compares the stored name with the dialog value, so a name shown converted
                // from an '@' form counts as changed even when left untouched.
                if (si.UserName != dialog.Username)
                {
                    si.UserName = dialog.Username; // if editing the console-assigned username then clear the remembered password
                    si.Password = string.Empty;
                }
                
                if (si is AccountServerInfo asInfo)
                {
                    asInfo.DefaultRegion = dialog.Region;
                }
                else if (si is MirrorServerInfo info)
                {
                    info.Password = dialog.Password;
                    info.SavePassword = dialog.SavePassword;
                }

                si.RefreshDisplayName();

                connectAfterClose = dialog.ConnectAfterClose;
                FriendlyNames.UpdateFriendlyNames(si);
                UpdateConnectedIndicators();
                SaveSettings();
            }

            dialog.Destroy();
        }

        if (!connectAfterClose)
        {
            return;
        }

        if (si is MirrorServerInfo)
        {
            ConnectToMirrorServer((MirrorServerInfo)si, true);
            return;
        }

        try
        {
            ConnectToAccountServer((AccountServerInfo)si);
        }
        catch (Exception ex)
        {
            DialogUtils.ShowException(this, ex, false);
        }
    }

    private void OnFrameworkEvent (object sender, FrameworkEventArgs e)
    {
        FrameworkEventId eventId = e.Id;
        switch (eventId)
        {
            // Runs once per connection. SetupPluginMenus must run first because SetupPlugins reads
            // the '/Toolbar' widget and the radio actions it merges. The current view's menus and
            // accelerators are added afterwards, the docked layout is loaded, and _layoutFinalized
            // stops a repeat.
            case FrameworkEventId.Connect:
            {
                if (_layoutFinalized)
                {
                    break;
                }

                // SetupPluginMenu gets false here because the view's action groups have not been
                // inserted yet and have nothing to remove.
                SetupPluginMenus();
                SetupPlugins();
                SetupPluginMenu(_currentView, false);
                if (_currentView.getAccelGroup() != null)
                {
                    AddAccelGroup(_currentView.getAccelGroup());
                }

                _fixedPluginsContainer.ShowAll();
                _fixedPluginsContainer.LoadLayout();
                _layoutFinalized = true;
                helpMenuItem.Visible = true;
                // At connect time the storage view, admins and storage admins see Diagnostics;
                // SwitchView also counts active log views.
                TryShowDiagnostics(
                  _currentView is com.garmevan.console.storageview.StorageView || AccountServerManager.Instance.ActiveServer.IsAdmin ||
                  AccountServerManager.Instance.ActiveServer.IsStorageAdmin);

                TryEnableDiagnosticsButton();
                ShowChangePassword();
                break;
            }

            case FrameworkEventId.Disconnect:
            {
                _currentView = null;
                _logsAreActive = false;
                // Nulling the delegates turns TryShowDiagnostics and TryEnableDiagnosticsButton
                // into no-ops until SetupPlugins wires the new button.
                _toolbarBox.EnableDiagnostics = null;
                _toolbarBox.ShowDiagnostics = null;
                ShowChangePassword(true);
                break;
            }

            case FrameworkEventId.ShowSnapshotsMenu:
            {
                ShowSnapshotsMenuIfUserHasRights();
                break;
            }
            case FrameworkEventId.EnableDisableDiagnostics:
            {
                TryEnableDiagnosticsButton();
                break;
            }
            case FrameworkEventId.LogViewsActive:
            {
                // This event is expected to carry LogViewsActiveEventArgs; the cast throws
                // otherwise.
                _logsAreActive = ((LogViewsActiveEventArgs)e).IsActive;
                TryEnableDiagnosticsButton();
                break;
            }

            case FrameworkEventId.GoToAccount:
            {
                // Clicks the side button labelled exactly "Account Management" if it is not
                // pressed. The account name in the event is not read here.
                foreach (Widget widget in _sideButtonBox.Children)
                {
                    ViewButton viewButton = widget as ViewButton;
                    if (viewButton != null && viewButton.Label == "Account Management" && !viewButton.Active)
                    {
                        viewButton.Click();
                    }
                }

                break;
            }
        }
    }

    private void TryEnableDiagnosticsButton()
    {
        // Enables the Diagnostics button only while log views are active.
        _toolbarBox.EnableDiagnostics?.Invoke(_logsAreActive);
    }

    /// <summary>
    /// Replaces the merged menu of the view. The previous merge is always removed first, and a
    /// read-only server stops there, so it gets no view menu. Action groups are taken from
    /// _currentView rather than the parameter, which is only null-checked. With removeActionGroups
    /// true each group is removed before it is inserted again at position 0, so a group is not
    /// added twice.
    /// </summary>
    private void SetupPluginMenu (ViewPlugin viewPlugin, bool removeActionGroups)
    {
        if (viewPlugin == null)
        {
            return;
        }

        if (_currentMergeID != 0)
        {
            _uim.RemoveUi(_currentMergeID);
            _currentMergeID = 0;
        }

        if (AccountServerManager.Instance.ActiveServer.IsReadOnly)
            return;

        ActionGroup[] actionGroups = _currentView.getActionGroups();
        if (actionGroups != null)
        {
            foreach (ActionGroup actionGroup in actionGroups)
            {
                if (removeActionGroups)
                {
                    _uim.RemoveActionGroup(actionGroup);
                }

                _uim.InsertActionGroup(actionGroup, 0);
            }
        }
        _currentMergeID = _uim.AddUiFromString(_currentView.getMenuXml());

        ShowSnapshotsMenuIfUserHasRights();
    }

    /// <summary>
    /// Looks for the Snapshots item of the main toolbar by widget name. The method does nothing if
    /// that item is not there.
    /// </summary>
    private void ShowSnapshotsMenuIfUserHasRights()
    {
        // Both the MainView toolbar and the active server are read without null checks.
        Widget snapshotsItem = ((IToolBar)pluginContext.getPlugin("MainView")).getToolbar().Children.FirstOrDefault(c => c.Name == "Snapshots");

        if (snapshotsItem == null)
        {
            return;
        }

        // Visible only for users holding the group.UploadSnapshots right.
        snapshotsItem.Visible = AccountServerManager.Instance.ActiveServer.UserHasRight("group.UploadSnapshots");
    }

    /// <summary>
    /// Shows or hides Change Password. The item is found by widget names "ToolsMenu" and
    /// "ToolsMenuChangePassword"; if either is not found, nothing changes. It is hidden when asked
    /// or for tenant accounts, and shown otherwise.
    /// </summary>
    private void ShowChangePassword(bool hideControl = false)
    {
        if (_menuBar.Children.FirstOrDefault(m => m.Name == "ToolsMenu") is MenuItem toolsMenu)
        {
            Widget widget = (toolsMenu.Submenu as Menu)?.Children.FirstOrDefault(w => w.Name == "ToolsMenuChangePassword");

            if (widget == null)
            {
                return;
            }

            if (hideControl)
            {
                widget.Visible = false;
                return;
            }

            AccountServerInfo connectedServer = AccountServerManager.Instance.ActiveServer;
            if (connectedServer?.IsTenant == true)
            {
                widget.Visible = false;
                return;
            }

            widget.Visible = true;

        }
    }

    /// <summary>
    /// Places the views after a connection. It adds side buttons and docked views, picks the
    /// current view, packs its panels, and assembles the toolbar row. It wires the Diagnostics
    /// button, notifies the view and restores pane positions.
    /// </summary>
    public void SetupPlugins ()
    {
        IList<ViewPlugin> orderedPlugins = GetOrderedListOfPlugins();

        foreach (ViewPlugin viewPlugin in orderedPlugins)
        {
            AddView(viewPlugin);
        }

        // The saved default view is kept only if it is loaded, allowed for this user and not a
        // docked view. Otherwise the first non-docked view in plugin order is used, e.g. a saved
        // "DebugView" falls back to the first side view.
        string plugin = AppSettings.Instance.defaultView;
        if (!string.IsNullOrEmpty(plugin))
        {
            _currentView = (ViewPlugin)pluginContext.getPlugin(plugin);
            // A saved default view that is no longer loaded gives null here and is skipped.
            if (_currentView != null && !AccountServerManager.ActiveUserIsAllowedView(_currentView.ToString()))
            {
                _currentView = null;
            }
        }

        if (_currentView != null && _currentView.CanStayVisible)
        {
            _currentView = null;
        }

        if (_currentView == null)
        {
            foreach (ViewPlugin viewPlugin in orderedPlugins)
            {
                if (!viewPlugin.CanStayVisible)
                {
                    _currentView = viewPlugin;
                    break;
                }
            }
        }

        if (_currentView != null)
        {
            RadioAction radAction = (RadioAction)_viewActionGroup.GetAction(_currentView.Name);
            if (radAction != null)
            {
                radAction.Active = true;
            }
        }

        LoadHelpUrl(_currentView);

        // Clicking the matching button only keeps it pressed, since ViewBtEvent sees it already is
        // the current view. The panels are packed by hand just below.
        foreach (Widget widget in _sideButtonBox.Children)
        {
            ViewButton viewButton = widget as ViewButton;
            if (viewButton != null && _currentView.Name.Equals(viewButton.m_plugin.Name))
            {
                viewButton.Click();
                break;
            }
        }

        _descriptionLabel.Text = _currentView.ShortDescription;
        Container sidePanel = _currentView.getSidePanel();
        sidePanel.WidthRequest = 200;
        sidePanel.Visible = true;
        sidePanel.ShowAll();

        _sideVBox.PackEnd(sidePanel);
        Container mainPanel = _currentView.getMainPanel();
        _mainBox.PackStart(mainPanel, true, true, 0);

        // The toolbar row is MainView, then the docked-views toolbar if it has items, then the
        // view's own toolbar. For example, with no docked tool items only two toolbars are used.
        _fixedPluginsToolbar = (Toolbar)_uim.GetWidget("/Toolbar");
        bool fixedPluginToolbarHasConditions =
          _fixedPluginsToolbar != null && _fixedPluginsToolbar.NumChildren > 0;
        int actualToolbarCounts = fixedPluginToolbarHasConditions ? 3 : 2;
        Toolbar[] toolbars = new Toolbar[actualToolbarCounts];

        toolbars[0] = ((IToolBar)pluginContext.getPlugin("MainView")).getToolbar();
        toolbars[actualToolbarCounts - 1] = _currentView.getToolbar();
        if (fixedPluginToolbarHasConditions)
        {
            toolbars[1] = _fixedPluginsToolbar;
            _fixedPluginsToolbar.WidthRequest = 0;
        }

        // toolbars[1] is the docked-views toolbar when present, otherwise the view toolbar. The
        // Diagnostics toggle is wired only when DebugView is among the allowed plugins.
        var debugViewToggleButton = toolbars[1].Children.FirstOrDefault(c =>
            c is ToggleToolButton btn && btn.Label == "Diagnostics") as ToggleToolButton;

        if (debugViewToggleButton != null)
        {
            if (orderedPlugins.Any(p => p is DebugView))
            {
                SetHandlersToControlDiagnosticsView(debugViewToggleButton);
            }
        }

        // Read-only servers get only the MainView toolbar.
        if (AccountServerManager.Instance.ActiveServer.IsReadOnly)
        {
            _toolbarBox.RemoveAllToolBars();
            _toolbarBox.Replace(toolbars[0]);
        }
        else
        {
            _toolbarBox.Replace(toolbars);
        }

        _sideVBox.ShowAll();
        _mainBox.Show();
        _toolbarBox.ShowAll();

        UpdateInstallUpdateAction();

        _currentView.onViewed();

        // The saved docked-pane height is enforced only when docked views exist; otherwise
        // PositionSet false leaves the pane position to GTK.
        _vPanedForFixed.Position = AppSettings.Instance.fixedPluginsHeight;
        _vPanedForFixed.PositionSet = _fixedPluginsContainer.ViewCount > 0;

        // Widens the main splitter once by the side panel's 200-pixel request, e.g. a restored 700
        // becomes 900.
        if (!adjustedHelpPanelSize)
        {
            _mainSplitter.Position += _currentView.getSidePanel().WidthRequest;
            adjustedHelpPanelSize = true;
        }
    }

    /// <summary>
    /// Wires the toolbar box's diagnostics delegates to this button. EnableDiagnostics sets the
    /// button's sensitivity and, while it is pressed, re-runs OnMenuItemToggled for the DebugView
    /// action so the docked view follows the log-view state. ShowDiagnostics sets its visibility.
    /// </summary>
    private void SetHandlersToControlDiagnosticsView(ToggleToolButton button)
    {
        _toolbarBox.EnableDiagnostics = shouldEnable =>
        {
            button.Sensitive = shouldEnable;
            if (button.Active)
            {
                Gtk.Action toggleAction =
                    _viewActionGroup.ListActions().FirstOrDefault(a => a.Name == "DebugView");

                if (toggleAction != null)
                {
                    OnMenuItemToggled(toggleAction, EventArgs.Empty);
                }
            }
        };

        _toolbarBox.ShowDiagnostics = shouldShow =>
        {
            button.Visible = shouldShow;
            _fixedPluginsToolbar.WidthRequest = 0;
        };
    }

    /// <summary>
    /// Returns the allowed views sorted by their "order" property as strings, skipping the
    /// snapshots plugin. String order means "10" sorts before "9". A missing or duplicate order
    /// gets int.MaxValue minus the count so far, e.g. "2147483645" for the third plugin; that key
    /// sorts after "10" but before "3".
    /// </summary>
    private static IList<ViewPlugin> GetOrderedListOfPlugins()
    {
        SortedList<string, ViewPlugin> orderedViewPlugins = new SortedList<string, ViewPlugin>();

        foreach (ViewPlugin viewPlugin in ViewPlugin.AllViewPlugins)
        {
            if (viewPlugin.ToString() == com.garmevan.console.mainview.Resources.SnapshotsPluginName)
            {
                continue;
            }

            if (!AccountServerManager.ActiveUserIsAllowedView(viewPlugin.ToString()))
            {
                continue;
            }

            string pluginOrder = (string)viewPlugin.getContext().getProperty("order");
            if (string.IsNullOrEmpty(pluginOrder) || orderedViewPlugins.ContainsKey(pluginOrder))
            {
                pluginOrder = Convert.ToString(int.MaxValue - orderedViewPlugins.Count);
            }

            orderedViewPlugins.Add(pluginOrder, viewPlugin);
        }

        return orderedViewPlugins.Values;
    }

    /// <summary>
    /// Rebuilds the View menu and the docked-views toolbar from scratch. Old radio and toggle
    /// actions are removed. Side views become radio items wired to OnMenuItemChanged, and docked
    /// views become toggle items and tool items wired to OnMenuItemToggled, placed after a
    /// separator. The merge ids are kept for DoDisconnect.
    /// </summary>
    public void SetupPluginMenus ()
    {
        IList<ViewPlugin> orderedPlugins = GetOrderedListOfPlugins();
        List<ViewPlugin> sidePanelPlugins = new List<ViewPlugin>();
        List<ViewPlugin> fixedPlugins = new List<ViewPlugin>();

        foreach (ViewPlugin orderedPlugin in orderedPlugins)
        {
            if (AccountServerManager.ActiveUserIsAllowedView(orderedPlugin.ToString()))
            {
                if (orderedPlugin.CanStayVisible)
                {
                    fixedPlugins.Add(orderedPlugin);
                }
                else
                {
                    sidePanelPlugins.Add(orderedPlugin);
                }
            }
        }

        // remove previous ActionS
        Gtk.Action[] actions = _viewActionGroup.ListActions();
        // Iterates backwards over a snapshot of the actions, so removing one does not disturb the
        // entries still to visit. Plain actions such as ViewMenuAction stay.
        for (int i = actions.Length - 1; i >= 0; i--)
        {
            Gtk.Action action = actions[i];
            if (action is RadioAction || action is ToggleAction)
            {
                _viewActionGroup.Remove(action);
            }
        }

        string menuXml = string.Empty;

        List<RadioActionEntry> radEntries = new List<RadioActionEntry>();

        foreach (var viewPlugin in sidePanelPlugins)
        {
            menuXml += "<menuitem action='" + viewPlugin.Name + "'/>";

            radEntries.Add(
                           new RadioActionEntry(
                                                viewPlugin.Name,
                                                GetLoadedIconName(viewPlugin),
                                                viewPlugin.ShortDescription,
                                                null,
                                                null));
        }

        if (radEntries.Count > 0)
        {
            _viewActionGroup.Add(radEntries.ToArray(), 2, OnMenuItemChanged);
        }

        menuXml += "<separator/>";

        string toolXml = string.Empty;

        EventHandler eventHandler = OnMenuItemToggled;
        foreach (var viewPlugin in fixedPlugins)
        {
            menuXml += "<menuitem action='" + viewPlugin.Name + "'/>";
            toolXml += "<toolitem action='" + viewPlugin.Name + "'/>";

            // A docked view starts ticked unless its name is in hiddenDockedViews.
            ToggleActionEntry[] toggleActionEntries = {
                                              new ToggleActionEntry(
                                                                    viewPlugin.Name,
                                                                    GetLoadedIconName(viewPlugin),
                                                                    viewPlugin.ShortDescription,
                                                                    null,
                                                                    viewPlugin.ToolTip,
                                                                    eventHandler,
                                                                    !AppSettings.Instance.hiddenDockedViews.Contains(viewPlugin.Name))
                                          };

            _viewActionGroup.Add(toggleActionEntries);
        }

        string uiRootString = string.Format("\t<menubar name='MainMenu'>   " +
                                            "\t<menu name='ViewMenu' action='ViewMenuAction'>       " +
                                            "\t{0}" +
                                            "\t    </menu>  " +
                                            "</menubar>", menuXml);

        _viewMenuMergeID = _uim.AddUiFromString(uiRootString);

        string toolBarString = string.Format("<toolbar name='Toolbar'>       {0}</toolbar>", toolXml);

        _toolbarMergeID = _uim.AddUiFromString(toolBarString);
    }

    /// <summary>
    /// Loads the plugin's icon file from the images folder and registers it under the plugin's
    /// ToString() name, which it returns as the stock id. A plugin without an icon file gets null
    /// and no icon, and a missing file throws.
    /// </summary>
    private string GetLoadedIconName (AbstractPlugin viewPlugin)
    {
        string iconFileName = viewPlugin.IconFileName;

        if (iconFileName == null)
        {
            return null;
        }

        string fullName = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "images", iconFileName);

        Pixbuf previewPixbuf = new Pixbuf(System.IO.File.ReadAllBytes(fullName));
        IconSet iconSet = new IconSet(previewPixbuf);
        iconFileName = viewPlugin.ToString();
        iconFactory.Add(iconFileName, iconSet);
        return iconFileName;
    }

    public void ProccesPendingsEvents ()
    {
        Utils.ProccesPendingsEvents();
    }

    public bool ExecuteAuthDialog (string title, string banner, ref string userName, ref string password,
                             bool canSavePassword, ref bool savePassword, string passwdLabel, bool mirrorServer, ServerInfo serverInfo = null,
                             string userNameLabel = null, bool editUsername = true)
    {
        return AuthDialog.Execute(title, banner, ref userName, ref password, true,
            ref savePassword, this, passwdLabel, false, serverInfo, userNameLabel, editUsername);
    }

    public bool ExecuteAuthDialog(string title, string banner, ref string userName, ref string password, ref bool savePassword, ServerInfo serverInfo = null)
    {
        return AuthDialog.Execute(title, banner, ref userName, ref password, ref savePassword, this, serverInfo);
    }

    public void ShowErrorDialog (string message)
    {
        DialogUtils.ShowErrorDialog(this, message);
    }

    /// <summary>
    /// The platform shown is the authority part of the redirect URL (host and any port). A relative
    /// redirect throws in the Uri constructor.
    /// </summary>
    public void ShowTenantMigrationDialog(string emailAddress, string redirectLocation)
    {
        string platformId = new Uri(redirectLocation).Authority;
        var dialog = new TenantMigrationDialog(emailAddress, platformId, this);
        dialog.RunDialog();
    }

    /// <summary>
    /// Returns whether the user chose OK. hide is true only when OK was chosen with the hide-prompt
    /// box ticked.
    /// </summary>
    public bool ShowReconnectingDialog(string emailAddress, string tenantName, string platformAddress, out bool hide)
    {
        ResponseType response;
        var hideImsPrompt = false;
        using (var dialog = new TenantReconnectDialog(emailAddress, tenantName, platformAddress, this))
        {
            try
            {
                response = (ResponseType)dialog.Run();
                if (response == ResponseType.Ok && dialog.HideImsPrompt)
                {
                    hideImsPrompt = true;
                }
            }
            finally
            {
                dialog.Destroy();
            }
        }
        hide = hideImsPrompt;
        return response == ResponseType.Ok;
    }

    public void ShowConnectionUsernameReplacedDialog(string emailAddress, bool imsEnabled)
    {
        string message = "Since your user is now a Tenant User you should use your email " + emailAddress + " for future log in.\n\nWe took the liberty of setting this email on your connection.";

        DialogUtils.ShowWarningDialog(this, message);
    }

    public void ShowExceptionDialog(Exception exception)
    {
        DialogUtils.ShowException(this, exception, false);
    }

    public void ShowExceptionDialog(Exception exception, string prefix, bool autoSize = false)
    {
        DialogUtils.ShowException(this, exception, prefix, autoSize);
    }

    /// <summary>
    /// Lets the user choose one login route. Column 0 holds the route and column 1 its label, with
    /// "Classic Console User" for a blank tenant, sorted by label. Exactly one selected row is
    /// returned. No selection, several selections, or closing the dialog throws
    /// OperationCanceledException.
    /// </summary>
    public ILoginRouteResponse SelectLoginRoute(List<ILoginRouteResponse> loginRoutes, string enteredUsername)
    {
        var store = new ListStore(typeof(ILoginRouteResponse), typeof(string))
        {
            DefaultSortFunc = TreeModelHelpers.OnDefaultCompare
        };
        var sortableStore = store;
        sortableStore.SetSortColumnId(1, SortType.Ascending);
        for (int i = 0; i < sortableStore.NColumns; i++)
        {
            sortableStore.SetSortFunc(i, TreeModelHelpers.OnDefaultCompare);
        }

        foreach (var loginRouteResponse in loginRoutes)
        {
            sortableStore.AppendValues(loginRouteResponse, string.IsNullOrWhiteSpace(loginRouteResponse.TenantName) ? "Classic Console User" : loginRouteResponse.TenantName);
        }

        CellRendererText cellRendererText = new CellRendererText
        {
            Xpad = 0,
            Ypad = 5
        };

        TreeViewColumn tvc = new TreeViewColumn { Title = "Matching users" };
        tvc.PackStart(cellRendererText, true);
        tvc.SetAttributes(cellRendererText, "text", 1);

        var options = new SelectObjectOptions
        {
            SelectionMode = SelectionMode.Single,
            HeaderTitle = "Select a User",
            HeaderBody = "The following users matched " + enteredUsername
        };

        var dialog = new SelectObjectDialog("Select user", this, new[] { tvc }, store, options);

        try
        {
            if ((ResponseType)dialog.Run() == ResponseType.Ok)
            {
                var selectedUsers = new List<ILoginRouteResponse>();
                // Walks every row from the first and collects those the tree selection reports as
                // selected.
                dialog.treeView.Model.GetIterFirst(out var iter);
                do
                {
                    if (dialog.treeView.Selection.IterIsSelected(iter))
                    {
                        selectedUsers.Add(dialog.treeView.Model.GetValue(iter, 0) as ILoginRouteResponse);
                    }
                } while (dialog.treeView.Model.IterNext(ref iter));

                if (selectedUsers.Count != 1)
                {
                    throw new OperationCanceledException();
                }

                return selectedUsers.First();
            }
        }
        finally
        {
            dialog.Destroy();
        }

        throw new OperationCanceledException();
    }

    /// <summary>
    /// Page served to the browser after the login redirect. Its onload handler tries to close the
    /// tab.
    /// </summary>
    public InMemoryHttpServer CreateInMemoryServer()
    {
        string htmlBody = @"Thank you for logging in.<br>You can now close this browser window or tab and switch back to the Console to continue working.";
        return new InMemoryHttpServer(
            @"<body onload=""window.open('','_self').close()"">" +
            htmlBody +
            @"</body>");
    }

    /// <summary>
    /// Runs an Auth0 authorization-code login with PKCE (S256 challenge plus state) against the
    /// local listener. A separate thread waits for the callback whose state matches and closes the
    /// browser. The main thread navigates and blocks until the browser is done. The code is then
    /// exchanged for an access token. The audience defaults to the server Url.
    /// </summary>
    public string StartAuth0NativePkceFlow(InMemoryHttpServer server, CancellationTokenSource cts, AccountServerInfo nsi, string auth0Domain, string auth0ClientId, string auth0Audience)
    {
        PkceParameters pkce = PkceParameters.Generate();
        string state = pkce.State;
        string codeVerifier = pkce.CodeVerifier;
        string codeChallenge = pkce.CodeChallenge;
        string redirectUri = server.GetListenAddress();

        string audience = !string.IsNullOrEmpty(auth0Audience) ? auth0Audience : nsi.Url;
        string authorizeUrl =
            "https://" + auth0Domain + "/authorize" +
            "?client_id=" + Uri.EscapeDataString(auth0ClientId) +
            "&redirect_uri=" + Uri.EscapeDataString(redirectUri) +
            "&response_type=code" +
            "&scope=" + Uri.EscapeDataString("openid profile email") +
            "&audience=" + Uri.EscapeDataString(audience) +
            "&code_challenge=" + Uri.EscapeDataString(codeChallenge) +
            "&code_challenge_method=S256" +
            "&state=" + Uri.EscapeDataString(state);

        string authCode = null;
        Exception callbackException = null;
        using (var browser = BrowserFactory.CreateBrowser())
        {
            // authCode and callbackException are written by this thread and read after the using
            // block ends.
            var callbackThread = new System.Threading.Thread(() =>
            {
                try
                {
                    authCode = server.WaitForAuth0Callback(cts.Token, state);
                    browser.Close(true);
                }
                catch (OperationCanceledException)
                {
                    browser.Close();
                }
                catch (HttpListenerException) when (cts.IsCancellationRequested)
                {
                    // Another callback thread already aborted the listener
                    browser.Close();
                }
                catch (Exception e)
                {
                    callbackException = e;
                    browser.Close(false);
                    // Cancelling here stops the main thread's wait as well, and the captured
                    // exception is rethrown after the browser closes.
                    cts.Cancel();
                }
            });
            callbackThread.Start();

            try
            {
                browser.NavigateAndWait(new Uri(authorizeUrl), this);
            }
            finally
            {
                // Cancelling in finally stops the callback listener when the user closed the
                // browser before any callback arrived.
                cts.Cancel();
            }
        }

        if (callbackException != null)
        {
            // Rethrows with the callback thread's original stack trace.
            ExceptionDispatchInfo.Capture(callbackException).Throw();
        }

        if (string.IsNullOrEmpty(authCode))
        {
            throw new OperationCanceledException();
        }

        if (Handle != IntPtr.Zero)
        {
            // bring attention back to Console
            Present();
        }

        return ExchangeAuth0CodeForToken(auth0Domain, auth0ClientId, authCode, redirectUri, codeVerifier);
    }

    /// <summary>
    /// Posts the code and PKCE verifier as a form to the Auth0 token endpoint, blocking on the
    /// result. 401 and 403 map to Auth0Exception with those codes, and any other failure to one
    /// naming the status. The access_token field is returned, or null when it is absent.
    /// </summary>
    private static string ExchangeAuth0CodeForToken(string auth0Domain, string auth0ClientId, string code, string redirectUri, string codeVerifier)
    {
        using (var httpClient = new HttpClient())
        {
            var form = new System.Net.Http.FormUrlEncodedContent(new[]
            {
                new KeyValuePair<string, string>("grant_type", "authorization_code"),
                new KeyValuePair<string, string>("client_id", auth0ClientId),
                new KeyValuePair<string, string>("code", code),
                new KeyValuePair<string, string>("redirect_uri", redirectUri),
                new KeyValuePair<string, string>("code_verifier", codeVerifier)
            });

            var response = httpClient.PostAsync("https://" + auth0Domain + "/oauth/token", form).Result;

            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                throw new Auth0Exception("Auth0 token exchange: unauthorized", 401);
            }

            if (response.StatusCode == System.Net.HttpStatusCode.Forbidden)
            {
                throw new Auth0Exception("Auth0 token exchange: forbidden", 403);
            }

            if (!response.IsSuccessStatusCode)
            {
                throw new Auth0Exception(string.Format("Auth0 token endpoint returned {0}", (int)response.StatusCode));
            }

            var json = response.Content.ReadAsStringAsync().Result;
            return JObject.Parse(json).Value<string>("access_token");
        }
    }

    /// <summary>
    /// Pairs a folder name with its submenu, so AddServerMenu can place a server under its folder.
    /// </summary>
    private class FolderMenu
    {
        public string Name { get; }

        public Menu Menu { get; }

        public FolderMenu(string name, Menu menu)
        {
            Name = name;
            Menu = menu;
        }
    }
}

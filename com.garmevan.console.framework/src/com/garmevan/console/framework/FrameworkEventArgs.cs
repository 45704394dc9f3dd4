using System;

using com.garmevan.console.common;

using Gtk;

namespace com.garmevan.console.framework
{
    /// <summary>
    /// Signature used by every framework-wide event that passes between plugins.
    /// </summary>
    public delegate void FrameworkEventHandler(object sender, FrameworkEventArgs e);

    /// <summary>
    /// Kinds of framework event; SetMainWindow carries a window and the server events carry a
    /// ServerInfo. The plugins fire and listen for the same events under several names; those
    /// names are aliases of the event they mean.
    /// </summary>
    public enum FrameworkEventId
    {
        LoadCompleted,
        Initialized = LoadCompleted,
        SetMainWindow,
        // a user has logged in to the active account server
        ServerConnect,
        Connect = ServerConnect,
        AccountServerConnected = ServerConnect,
        UserLogIn = ServerConnect,
        ServerConnectionEstablished = ServerConnect,
        AccountServersAdded = ServerConnect,
        WorkgroupSelected = ServerConnect,
        // the console has disconnected from the active account server
        ServerDisconnect,
        Disconnect = ServerDisconnect,
        AccountServerDisconnected = ServerDisconnect,
        UserLogOut = ServerDisconnect,
        ServerConnectionClosed = ServerDisconnect,
        WorkgroupDeselected = ServerDisconnect,
        // the logged-in user's password has changed
        ServerPasswordChanged,
        Login = ServerPasswordChanged,
        UserNamePasswordChanged = ServerPasswordChanged,
        UserName_PasswordChanged = ServerPasswordChanged,
        ServerInfoChanged = ServerPasswordChanged,
        // a server was picked in a view
        ServerSelect,
        ServerSelected = ServerSelect,
        ControlSelected = ServerSelect,
        ServerSelectionChanged = ServerSelect,
        ServerRename,
        ServerRenamed = ServerRename,
        ServerRemove,
        ServerRemoved = ServerRemove,
        FileServerRemoved = ServerRemove,
        ServerAdded,
        // the logged-in user's password is about to change
        PrepareforPasswordChange,
        Logout = PrepareforPasswordChange,
        ServerPasswordChanging = PrepareforPasswordChange,
        ShowDiagnostics,
        LogViewsActive,
        GoToAccount,
        LoadAccount = GoToAccount,
        ShowSnapshotsMenu,
        EnableDisableDiagnostics,
        SelectGroup,
        ServerChanged,
        NameServerConfigurationChanged,
        ServerConfigurationChanged = NameServerConfigurationChanged,
        SettingsChanged,
        RefreshBoundView,
        QueryReport,
        Refresh,
        Exit,
        AccountMoveCompleted,
        SubscriptionLoggedOut
    }
    /// <summary>
    /// Summary description for FrameworkEventArgs.
    /// </summary>
    public class FrameworkEventArgs : EventArgs
    {
        private readonly FrameworkEventId _id;
        private readonly ServerInfo _server;

        private readonly Window _mainWindow;

        /// <summary>
        /// For events without a payload; Server and MainWindow stay null.
        /// </summary>
        public FrameworkEventArgs(FrameworkEventId anId)
        {
            _id = anId;
        }

        /// <summary>
        /// For server events; MainWindow stays null.
        /// </summary>
        public FrameworkEventArgs(ServerInfo server, FrameworkEventId id)
        {
            _server = server;
            _id = id;
        }
        
        /// <summary>
        /// Always sets the id to SetMainWindow so receivers know to read MainWindow.
        /// </summary>
        public FrameworkEventArgs(Window mainWindow)
        {
            _mainWindow = mainWindow;
            _id = FrameworkEventId.SetMainWindow;
        }

        public FrameworkEventId Id
        {
            get => _id;
        }

        public ServerInfo Server
        {
            get => _server;
        }

        public Window MainWindow => _mainWindow;
    }
}

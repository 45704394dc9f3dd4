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
    /// ServerInfo.
    /// </summary>
    public enum FrameworkEventId
    {
        LoadCompleted,
        SetMainWindow,
        ServerConnect,
        ServerDisconnect,
        ServerPasswordChanged,
        ServerSelect,
        ServerRename,
        ServerRemove,
        ServerAdded,
        PrepareforPasswordChange,
        ShowDiagnostics,
        LogViewsActive,
        GoToAccount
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

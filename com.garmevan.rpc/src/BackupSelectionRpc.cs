using System;
using System.Collections;
using System.Collections.Generic;
using CookComputing.XmlRpc;

namespace com.garmevan.rpc
{
  /// <summary>
  /// BackupSelection XML-RPC API client code. This defines methods to
  /// interface with the native server code, allowing login, select, browse,
  /// backup, etc.
  /// </summary>
  public class BackupSelectionRpc : A5ClientXmlRpc
  {
    /// <summary>
    /// A value of -1 means there is no session yet; VerifyLoginStatus logs in on the next call
    /// whenever it sees -1.
    /// </summary>
    protected int m_sessionId;

    /// <summary>
    /// Constructs a BackupSelectionRpc, initializing the underlying XML-RPC programming structures.
    /// </summary>
    public BackupSelectionRpc()
      : this(null, null, null)
    {
    }

    /// <summary>
    /// Constructs a BackupSelectionRpc, initializing the underlying XML-RPC programming structures, and
    /// configuring the 'url', 'username', and 'password' needed to communicate with the XML-RPC service.
    /// </summary>
    /// <param name="url">URL of the XML-RPC to connect to (required).</param>
    /// <param name="username">Username used to connect to the server (required).</param>
    /// <param name="password">Password used to connect to the server (required).</param>
    public BackupSelectionRpc(string url, string username, string password)
      : base(url, username, password, true) // Basic-Auth only used for Backup & Account RPCs, else use the BURA (token) access for the Storage RPCs
    {
      // Assign a special value for the login session ID, to indicate the connection
      // is not logged-in, also indicating when we need to 'auto-logon'.
      m_sessionId = -1;

      // Timeout is in milliseconds, so every call is limited to 20 seconds.
      Timeout = 20000;
    }

    /// <summary>
    /// Constructs a BackupSelectionRpc, initializing the underlying XML-RPC programming structures, and
    /// configuring the 'url', 'username', 'password', and 'proxy' needed communicate with the XML-RPC service.
    /// </summary>
    /// <param name="url">URL of the XML-RPC to connect to (required).</param>
    /// <param name="username">Username used to connect to the server (required).</param>
    /// <param name="password">Password used to connect to the server (required).</param>
    /// <param name="proxy">Specified the proxy to use for backing up (if required by the network).</param>
    public BackupSelectionRpc(string url, string username, string password, string proxy)
      : this(url, username, password)
    {
      // The header is added even when proxy is null or empty. Only a non-empty proxy replaces the
      // connection group set by the base constructor.
      Headers.Add("Host-Client", proxy);
      if (!string.IsNullOrEmpty(proxy))
        ConnectionGroupName = proxy;
    }

    /// <summary>
    /// Performs 'login' to the server for the 'current' user. The login occurs with the
    /// last username and password used to connect to the service. A login session is
    /// returned and used with subsequent calls, performing command/functional statements
    /// to interface with the server, allowing browsing, selection, backing up, restoring, etc.
    /// </summary>
    /// <returns>Session ID (with at least guest account access) of the current user, or -1 if the
    /// login failed.</returns>
    [XmlRpcMethod("service.login")]
    public int login(string accountName)
    {
      // The fallback covers servers that reject the one-argument login as a NoSuchMethod fault. In
      // that case the no-argument login() sets m_sessionId, and that value is what gets returned
      // here.
      try
      {
        m_sessionId = (int)Invoke("login", new object[] { accountName });
      }
      catch (XmlRpcFaultException e)
      {
        // The fault is matched on message text, so any other fault is rethrown unchanged.
        if (e.Message.Contains("NoSuchMethod"))
          login();
        else
          throw;
      }
      return m_sessionId;
    }

    [XmlRpcMethod("service.login")]
    public int login()
    {
      // The cast throws if the server returns anything other than an int. After a failure
      // m_sessionId keeps its previous value.
      m_sessionId = (int)Invoke("login", new object[0]);
      return m_sessionId;
    }

    /// <summary>
    /// Logs in when no session has been established yet.
    /// </summary>
    private void VerifyLoginStatus()
    {
      // Only the -1 state triggers a login. A session the server has expired is not detected here;
      // ResetSession has to be called to force a new login.
      if (m_sessionId == -1)
        login();
    }

    /// <summary>
    /// The session id, after a login when there is no session yet.
    /// </summary>
    private int SessionId
    {
      get
      {
        VerifyLoginStatus();
        return m_sessionId;
      }
    }

    /// <summary>
    /// Begins the (asynchronous) process of retrieving a list, collection of 
    /// file system roots. File system roots are physical volumes, or 'drive'
    /// letters (on Windows).
    /// </summary>
    /// <param name="callback">Callback to notify upon completion of the operation.</param>
    /// <param name="asyncState">User state information to associate with the operation.</param>
    /// <returns>Process descriptor to associate, identify this process.</returns>
    public IAsyncResult BeginGetFilesystemRoots(AsyncCallback callback, Object asyncState)
    {
      // Login happens synchronously before the async call starts, so the session id captured below
      // is a real one.
      VerifyLoginStatus();
      return this.BeginInvoke("getFilesystemRoots",
          new Object[] { m_sessionId },
          this, callback, asyncState, null);
    }

    [XmlRpcMethod("selection.getFilesystemRoots")]
    public IList getFilesystemRoots(int sessionId)
    {
      // Login happens after the caller has already passed sessionId, so a -1 given by the
      // caller is still sent for this call; only later calls get the new session.
      VerifyLoginStatus();
      return (IList)Invoke("getFilesystemRoots", new object[] { sessionId });
    }

    public IList getFilesystemRoots()
    {
      // SessionId logs in first when there is no session, as in the other overloads below.
      return getFilesystemRoots(SessionId);
    }

    /// <summary>
    /// Finishes the asynchronous processing of a call for a file system roots list.
    /// A file system root is a volume, whether it't a 'drive' letter on windows
    /// or a mount point in Unix/BSD(Linux).
    /// </summary>
    /// <param name="asr">Process state descriptor.</param>
    /// <returns>Root volumes collection, with each entry content is a hashtable.</returns>
    public IList EndGetFilesystemRoots(IAsyncResult asr)
    {
      // EndInvoke rethrows any fault or transport error raised during the asynchronous call.
      return (IList)EndInvoke(asr);
    }

    /// <summary>
    /// Retrieves the definition of our various filtering objects/mechanisms.
    /// </summary>
    /// <returns>The union of all filters supported by the server for use with a given backup selection.</returns>
    [XmlRpcMethod("selection.getFilters")]
    public IList getFilters(int sessionId)
    {
      VerifyLoginStatus();
      return (IList)Invoke("getFilters", new object[] { sessionId });
    }

    public IList getFilters()
    {
      return getFilters(SessionId);
    }

    /// <summary>
    /// Applies a filter to a selection path entry. Filters can be associated with pretty much any directory/path,
    /// limiting/controlling the files and sub-directories to back up. Applying a filter attaches the filter
    /// specification to be included in our selection specification(s) sent to the agent for backing up.
    /// Different types of filters exist, such as date, type, size, etc.
    /// </summary>
    /// <param name="path">Path entry to filter.</param>
    /// <param name="filterName">Name of the filter to apply to the given path.</param>
    /// <returns>'true' if the filter was successfully associated with the path, 'false' otherwise.</returns>
    [XmlRpcMethod("selection.applyFilter")]
    public Boolean applyFilter(int sessionId, String path, String filterName)
    {
      VerifyLoginStatus();
      return (Boolean)Invoke("applyFilter", new Object[] { sessionId, path, filterName });
    }

    public Boolean applyFilter(String path, String filterName)
    {
      return applyFilter(SessionId, path, filterName);
    }

    /// <summary>
    /// Removes a specified path filter, if present.
    /// </summary>
    /// <param name="path">Path to remove the filter from.</param>
    /// <param name="filterName">Name of the filter to remove from the path.</param>
    /// <returns>'true' if the filter was removed from the specified path, 'false' otherwise.</returns>
    [XmlRpcMethod("selection.removeFilter")]
    public Boolean removeFilter(int sessionId, String path, String filterName)
    {
      VerifyLoginStatus();
      return (Boolean)Invoke("removeFilter", new Object[] { sessionId, path, filterName });
    }

    public Boolean removeFilter(String path, String filterName)
    {
      return removeFilter(SessionId, path, filterName);
    }

    /// <summary>
    /// Specifies a new filter specification object. Each filter specification defines a regular expression used to
    /// control/restrict the inclusion of files in a selection and back up job. A specification can be applied to/removed from
    /// any path, returning the resulting status of the operation.
    /// </summary>
    /// <param name="name">Name to assign to the new filter specification.</param>
    /// <param name="spec">Filtering query, or definition for the new filter specification.</param>
    /// <returns>'true' if the filter was successfully created, 'false' otherwise.</returns>
    [XmlRpcMethod("selection.addFilterSpec")]
    public Boolean addFilterSpec(int sessionId, String name, String spec)
    {
      VerifyLoginStatus();
      return (Boolean)Invoke("addFilterSpec", new Object[] { sessionId, name, spec });
    }

    public Boolean addFilterSpec(String name, String spec)
    {
      return addFilterSpec(SessionId, name, spec);
    }

    /// <summary>
    /// Removes a filter specification.
    /// </summary>
    /// <param name="name">Name of the filter to remove.</param>
    /// <returns>'true' if the filter was removed, 'false' otherwise.</returns>
    [XmlRpcMethod("selection.removeFilterSpec")]
    public Boolean removeFilterSpec(int sessionId, String name)
    {
      VerifyLoginStatus();
      return (Boolean)Invoke("removeFilterSpec", new Object[] { sessionId, name });
    }

    public Boolean removeFilterSpec(String name)
    {
      return removeFilterSpec(SessionId, name);
    }

    /// <summary>
    /// Includes or removes inclusion status from the specified path/folder.
    /// </summary>
    /// <param name="path">Path to set inclusion status for.</param>
    /// <param name="included">'true' if the path is to be included, 'false' otherwise.</param>
    /// <returns>'true' if the call was successful, 'false' otherwise.</returns>
    [XmlRpcMethod("selection.setPathInclusion")]
    public Boolean setPathInclusion(int sessionId, String path, Boolean included)
    {
      VerifyLoginStatus();
      return (Boolean)Invoke("setPathInclusion", new Object[] { sessionId, path, included });
    }

    public Boolean setPathInclusion(String path, Boolean included)
    {
      return setPathInclusion(SessionId, path, included);
    }

    /// <summary>
    /// Excludes or removes exclusion status from the specified path/folder. A path that is excluded
    /// does not get back up.
    /// </summary>
    /// <param name="path">Path to set exclusion status for.</param>
    /// <param name="excluded">'true' if the path is to be excluded, 'false' otherwise.</param>
    /// <returns>'true' if the call is successful, 'false' otherwise.</returns>
    [XmlRpcMethod("selection.setPathExclusion")]
    public Boolean setPathExclusion(int sessionId, String path, Boolean excluded)
    {
      VerifyLoginStatus();
      return (Boolean)Invoke("setPathExclusion", new Object[] { sessionId, path, excluded });
    }

    public Boolean setPathExclusion(String path, Boolean excluded)
    {
      return setPathExclusion(SessionId, path, excluded);
    }

    /// <summary>
    /// Selects or deselects a specified plugin-object node. Selection will include/exclude the plugin's path,
    /// based upon the grouping and identifier specified. For example, selecting a specific messaging account,
    /// or application's database(s) node(s), etc.
    /// </summary>
    /// <param name="path">Plugin name and object path (group's instance).</param>
    /// <param name="idPath">Object identifier node string for the object being selected.</param>
    /// <param name="attribs">Hex string attributes to set directly from plugin context (optional).</param>
    /// <param name="select">'true' to set the node/subnode(s) as selected, 'false' otherwise.</param>
    /// <returns>Resulting selection state of the node.</returns>
    [XmlRpcMethod("selection.setPluginSelection")]
    public XmlRpcStruct setPluginSelection(int sessionId, String path, String idPath, String attribs, String select)
    {
      VerifyLoginStatus();
      return (XmlRpcStruct)Invoke("setPluginSelection", new object[] { sessionId, path, idPath, attribs, select });
    }

    public Hashtable setPluginSelection(String path, String idPath, String attribs, String select)
    {
      return setPluginSelection(SessionId, path, idPath, attribs, select);
    }

    /// <summary>
    /// Selects/de-selects the given folder based upon the given selection type as a string. This is a callback-basd
    /// process, and is the preferred method of changing selection states.
    /// 
    /// This does not perform expansion recursively. The opposite operation(s) for this method are the deselect operations.
    /// </summary>
    /// <param name="path">The file system path name to perform the selection against.</param>
    /// <param name="select">'true' to select -or- 'false' to not select.</param>
    /// <returns>Resulting selection state of the folder.</returns>
    [XmlRpcMethod("selection.setFolderSelection")]
    public XmlRpcStruct setFolderSelection(int sessionId, String path, String select)
    {
      VerifyLoginStatus();
      return (XmlRpcStruct)Invoke("setFolderSelection", new object[] { sessionId, path, select });
    }

    public Hashtable setFolderSelection(String path, String select)
    {
      return setFolderSelection(SessionId, path, select);
    }

    [XmlRpcMethod("selection.setActiveBackupset")]
    public void setActiveBackupset(int sessionId, string backupSetGuid)
    {
      // Unlike the other session methods, this overload does not log in itself; the overload below
      // does that before calling it.
      Invoke("setActiveBackupset", new object[] { sessionId, backupSetGuid });
    }

    public void setActiveBackupset(string backupSetGuid)
    {
      // Here the login check runs before m_sessionId is read, so the call always carries a current
      // session id.
      VerifyLoginStatus();
      setActiveBackupset(m_sessionId, backupSetGuid);
    }

    [XmlRpcMethod("service.hasMultipleBackupSets")]
    public bool hasMultipleBackupSets()
    {
      VerifyLoginStatus();
      // No session id is sent, but a login still happens first when none exists.
      return (bool)Invoke("hasMultipleBackupSets", new object[0]);
    }


    /// <summary>
    /// Performs a selection clear, beginning at the specified path.
    /// </summary>
    /// <param name="path">Beginning path to clear all selections of, recursively from.</param>
    /// <returns>'true' if the call was successful, 'false' otherwise.</returns>
    [XmlRpcMethod("selection.clearSelection")]
    public Boolean clearSelection(int sessionId, String path)
    {
      VerifyLoginStatus();
      return (Boolean)Invoke("clearSelection", new Object[] { sessionId, path });
    }

    public Boolean clearSelection(String path)
    {
      return clearSelection(SessionId, path);
    }

    /// <summary>
    /// Retrieves the sub-array of plugin-objects for a given plugin. This is how we browse the objects
    /// associated with a plugin, such things as msssages, calendar events, other applications with unique
    /// data SQL/RDBMS objects.
    /// </summary>
    /// <param name="path">Plugin name and object path (group's instance).</param>
    /// <param name="idPath">Object identifier node string for the object being selected.</param>
    /// <param name="attribs">Hex string attributes to get directly from plugin context (optional).</param>
    /// <returns>Sub-array of plugin/object nodes.</returns>
    [XmlRpcMethod("selection.getPluginNodes")]
    public XmlRpcStruct[] getPluginNodes(int sessionId, String path, String idPath, String attribs)
    {
      VerifyLoginStatus();
      return (XmlRpcStruct[])Invoke("getPluginNodes", new object[] { sessionId, path, idPath, attribs });
    }

    public XmlRpcStruct[] getPluginNodes(String path, String idPath, String attribs)
    {
      return getPluginNodes(SessionId, path, idPath, attribs);
    }

    /// <summary>
    /// Retrieves attribute information for the given folder, within the context of our
    /// current backup selection set, and relating to our given selection/exclusion state.
    /// 
    /// Of primary use in UI to determine if the folder is selected, has a file(s) selected in a given directory, etc.
    /// </summary>
    /// <param name="path">Fully qualified path to the given path/folder to retrieve properties for. A path may be associated
    /// with a plugin for communicating with an application's object namespace.</param>
    /// <returns>Folder attributes, attribute set back to the object as a Hexadecimal string.</returns>
    [XmlRpcMethod("selection.getFolderAttributes")]
    public XmlRpcStruct getFolderAttributes(int sessionId, String path)
    {
      VerifyLoginStatus();
      return (XmlRpcStruct)Invoke("getFolderAttributes", new object[] { sessionId, path });
    }

    public XmlRpcStruct getFolderAttributes(String path)
    {
      return getFolderAttributes(SessionId, path);
    }

    /// <summary>
    /// Begins the (asynchronous) process of retrieving a list, collection of 
    /// directories/folders at a given level, or folder path.
    /// </summary>
    /// <param name="path">Path to retrieve sub-directories/sub-folders for.</param>
    /// <param name="callback">Callback to notify upon completion of the operation.</param>
    /// <param name="asyncState">User state information to associate with the operation.</param>
    /// <returns>Process descriptor to associate, identify this process.</returns>
    public IAsyncResult BeginGetDirs(String path, AsyncCallback callback, Object asyncState)
    {
      VerifyLoginStatus();
      return this.BeginInvoke("getDirs",
          new Object[] { m_sessionId, path },
          this, callback, asyncState, null);
    }

    /// <summary>
    /// Retrieves a list/collection of sub-dirs. The is the primary mechanista
    /// for browsing folder/file system paths on the server.
    /// </summary>
    /// <param name="path">Parent path to retrieve child sub-dirs for.</param>
    /// <returns>Child sub-dirs at the given 'level'.</returns>
    [XmlRpcMethod("selection.getDirs")]
    public IList getDirs(int sessionId, String path)
    {
      VerifyLoginStatus();
      return (IList)Invoke("getDirs", new object[] { sessionId, path });
    }

    public IList getDirs(String path)
    {
      return getDirs(SessionId, path);
    }

    /// <summary>
    /// Finishes the asynchronous processing of a call for a collection of 
    /// sub-folders.
    /// </summary>
    /// <param name="asr">Process state descriptor.</param>
    /// <returns>A collection of file/folder information hashtables.</returns>
    public IList EndGetDirs(IAsyncResult asr)
    {
      return (IList)EndInvoke(asr);
    }

    /// <summary>
    /// Adds a network share or network volume to our volume tracking mechanism, to be
    /// treated as a mounted volume/drive of sorts.
    /// </summary>
    /// <param name="newPath">UNC path, format as '\\host\share\path' to add for network access/volume mapping.</param>
    /// <param name="addVolume">'true' for volume -or- 'false' for folder-level access on the network share.</param>
    /// <returns>'true' if the call was successful, 'false' otherwise.</returns>
    [XmlRpcMethod("selection.addNetworkVolume")]
    public Boolean addNetworkVolume(int sessionId, String newPath, Boolean addVolume)
    {
      VerifyLoginStatus();
      return (Boolean)Invoke("addNetworkVolume", new object[] { sessionId, newPath, addVolume });
    }

    public Boolean addNetworkVolume(String newPath, Boolean addVolume)
    {
      return addNetworkVolume(SessionId, newPath, addVolume);
    }

    /// <summary>
    /// Toggles file exclusion status.
    /// </summary>
    /// <param name="path">Parent folder/directory containing the files listed param/arugment.</param>
    /// <param name="files">Collection of external file names/relative path components to exclude.</param>
    /// <returns>'true' if the call was successful, 'false' otherwise.</returns>
    [XmlRpcMethod("selection.toggleFileExclusion")]
    public Boolean toggleFileExclusion(int sessionId, String path, IList files)
    {
      VerifyLoginStatus();
      return (Boolean)Invoke("toggleFileExclusion", new object[] { sessionId, path, files });
    }

    public Boolean toggleFileExclusion(String path, IList files)
    {
      return toggleFileExclusion(SessionId, path, files);
    }

    /// <summary>
    /// Toggles file inclusion status.
    /// </summary>
    /// <param name="path">Parent folder/directory containing the files listed param/arugment.</param>
    /// <param name="files">Collection of external file names/relative path components to exclude.</param>
    /// <returns>'true' if the call was successful, 'false' otherwise.</returns>
    [XmlRpcMethod("selection.toggleFileInclusion")]
    public Boolean toggleFileInclusion(int sessionId, String path, IList files)
    {
      VerifyLoginStatus();
      return (Boolean)Invoke("toggleFileInclusion", new object[] { sessionId, path, files });
    }

    public Boolean toggleFileInclusion(String path, IList files)
    {
      return toggleFileInclusion(SessionId, path, files);
    }

    /// <summary>
    /// Sets the selection state of a list of files.
    /// </summary>
    /// <param name="path">Parent folder/directory containing the files listed param/argument.</param>
    /// <param name="select">'true' to select -or- 'false' to not select.</param>
    /// <param name="files">Collection of external file names/relative path components to set the selection for.</param>
    /// <returns>Collection of state hashtables for the given files.</returns>
    [XmlRpcMethod("selection.setFileListSelection")]
    public IList setFileListSelection(int sessionId, String path, String select, IList files)
    {
      VerifyLoginStatus();
      return (IList)Invoke("setFileListSelection", new object[] { sessionId, path, select, files });
    }

    /// <summary>
    /// Version of setFileListSelection() primarily for use via OLE access, using a Dictionary instead
    /// of a hashtable.
    /// </summary>
    /// <param name="path">Path to some folder in an existing selection.</param>
    /// <param name="files">Collection of (child) files or folders, to set a selection for.</param>
    /// <param name="select">String selection type (BrowseDlg.getSelectionString()).</param>
    /// <returns>Dictionary of state hashtable's for returned list of children.</returns>
    public Dictionary<String, Hashtable> setFileListSelectionX(String path, IList files, String select)
    {
      // fileSelection must not be null, since its Count is read below.
      IList fileSelection = setFileListSelection(SessionId, path, select, files);

      Dictionary<String, Hashtable> selectedObjects = new Dictionary<String, Hashtable>(fileSelection.Count);

      foreach (Hashtable state in fileSelection)
      {
        // Dictionary.Add throws ArgumentException on a duplicate name and ArgumentNullException on
        // a missing name, so each returned entry needs a unique, non-null "name".
        selectedObjects.Add((String)state["name"], state);
      }

      return selectedObjects;
    }

    /// <summary>
    /// Retrieves an array of icons specific for a given path. Meant for use with browsing
    /// a filesystem, retrieving icons specific for a given file/folder.
    /// 
    /// Array is index specific beginning at the first path element, '/', and leading
    /// into a specifc file location, such as '/Users/someuser/Desktop/myfile.txt'. Would return
    /// a five item array of item icon eleent types.
    /// </summary>
    /// <param name="path">Path to bist icons for.</param>
    /// <returns>Array of icons corresponding to the directory/path specified.</returns>
    public IList getIconsAlongNodePath(String path)
    {
      return getIconsAlongNodePath(SessionId, path);
    }

    [XmlRpcMethod("selection.getIconsAlongNodePath")]
    public IList getIconsAlongNodePath(int sessionId, String path)
    {
      VerifyLoginStatus();
      return (IList)Invoke("getIconsAlongNodePath", new object[] { sessionId, path });
    }

    /// <summary>
    /// Begins the (asynchronous) process of retrieving a list, collection of 
    /// files/folders/plugins for the given level, or path.
    /// </summary>
    /// <param name="path">Path to retrieve sub-folders/files and plugins for.</param>
    /// <param name="callback">Callback to notify upon completion of the operation.</param>
    /// <param name="asyncState">User state information to associate with the operation.</param>
    /// <returns>Process descriptor to associate, identify this process.</returns>
    public IAsyncResult BeginGetFiles(String path, AsyncCallback callback, Object asyncState)
    {
      VerifyLoginStatus();
      return this.BeginInvoke("getFiles",
          new Object[] { m_sessionId, path },
          this, callback, asyncState, null);
    }

    /// <summary>
    /// Retrieves a list/collection of selection files. The is the primary mechanista
    /// for browsing folder/file system paths on the server.
    /// </summary>
    /// <param name="path">Parent path to retrieve child files for.</param>
    /// <returns>Child file system objects.</returns>
    [XmlRpcMethod("selection.getFiles")]
    public IList getFiles(int sessionId, String path)
    {
      VerifyLoginStatus();
      return (IList)Invoke("getFiles", new object[] { sessionId, path });
    }

    public IList getFiles(String path)
    {
      return getFiles(SessionId, path);
    }

    /// <summary>
    /// Finishes the asynchronous processing of a call for a collection of 
    /// sub-folders, files, plugins, etc.
    /// </summary>
    /// <param name="asr">Process state descriptor.</param>
    /// <returns>A collection of file/folder information hashtables.</returns>
    public IList EndGetFiles(IAsyncResult asr)
    {
      return (IList)EndInvoke(asr);
    }

    /// <summary>
    /// Retrieves a list of the current backup logfiles.
    /// </summary>
    /// <returns>A list, or collection of backup logfile objects.</returns>
    [XmlRpcMethod("service.getLogfileList")]
    public IList getLogfileList()
    {
      // The service.* calls from here on send no session id and never log in first; they rely on
      // the Authorization header alone.
      return (IList)Invoke("getLogfileList", new object[0]);
    }

    /// <summary>
    /// Retrieves the text of the given logfile. Logs tend to tersely denote the steps
    /// taken by the Ium process during backup operation. this does not apply to restoration.
    /// 
    /// The param/argument file is a relative basename, using the result of
    /// BackupSelectionRpc.getLogfileList(), using the result of an
    /// element's name/value, such as:
    /// 
    /// System.Collections.Hashtable logFileObject = (System.Collections.Hashtable)backupLogs[0];
    /// string file = (string)logFileObject["name"];
    /// 
    /// _byteResult = _backupSelectionRpc.getLogfile(file);
    /// 
    /// </summary>
    /// <param name="file">The log file name/basename to retrieve the text/data for.</param>
    /// <returns>An array of bytes corresponding to the log text.</returns>
    [XmlRpcMethod("service.getLogfile")]
    public byte[] getLogfile(string file)
    {
      return (byte[])Invoke("getLogfile", new object[] { file });
    }

    /// <summary>
    /// Retrieves a collection containing information about a given backup log. Note: this will
    /// parse the log's text, so this is a resource-intensive operation the larger the log gets, and
    /// no or limited cacheing occurs.
    /// </summary>
    /// <param name="file">Name of log file to retrieve summary information for.</param>
    /// <returns>Log file summary information properties/fields/values.</returns>
    [XmlRpcMethod("service.getLogfileSummary")]
    public XmlRpcStruct getLogfileSummary(string file)
    {
      return (XmlRpcStruct)Invoke("getLogfileSummary", new object[] { file });
    }

    /// <summary>
    /// Deletes the specified/given logfile on the server. You may use this method by itself
    /// or in conjunction with BackupSelectionRpc.getLogfileList() to retrieve the file specification
    /// of logfiles on the server to delete.
    /// </summary>
    /// <param name="file">Log file name/basename to delete. Please refer to BackupSelectionRpc.getLogfile() for more information.</param>
    /// <returns>'true' if the logfile was successfully deleted, 'false' otherwise.</returns>
    [XmlRpcMethod("service.deleteLogfile")]
    public bool deleteLogfile(string file)
    {
      return (bool)Invoke("deleteLogfile", new object[] { file });
    }

    /// <summary>
    /// Retrieves a collection containing all of the various backup/restore settings on the server, including
    /// system-level, user-level and account settings. Refer to Settings.cs for more information regarding
    /// each and every setting of the returned data collection.
    /// </summary>
    /// <returns>Collection containing all the server's backup/restore settings.</returns>
    [XmlRpcMethod("service.getAllSettings")]
    public XmlRpcStruct getAllSettings()
    {
      return (XmlRpcStruct)Invoke("getAllSettings", new object[0]);
    }

    /// <summary>
    /// Sets all of the various back/restore settings on the agent. This method takes in a collection,
    /// or hashtable of fields and values for such settings as described in Settings.cs. You may
    /// set any combination of settings to define the environment for performing backup/restore operations.
    /// </summary>
    /// <param name="settings">Settings collection (hashtable) describing all backup/restore settings.</param>
    /// <returns>'true' if the server's settings were successfully configured, 'false' otherwise.</returns>
    [XmlRpcMethod("service.setAllSettings")]
    public Boolean setAllSettings(XmlRpcStruct settings)
    {
      return (Boolean)Invoke("setAllSettings", new object[] { settings });
    }

    /// <summary>
    /// Retrieves the effective, current backup/restore settings for the 'user', as defined
    /// by logging in as a given user.
    /// </summary>
    /// <returns>'User' level settings.</returns>
    [XmlRpcMethod("service.getUserSettings")]
    public IDictionary getUserSettings()
    {
      return (IDictionary)Invoke("getUserSettings", new object[0]);
    }

    /// <summary>
    /// Sets the effective, restore settings for the 'user' as defined
    /// by logging in as a given user.
    /// </summary>
    /// <param name="settings">Collection of metadata describing the 'user' level settings.</param>
    /// <returns>'true' if the settings were succesfully applied/updated, 'false' otherwise.</returns>
    [XmlRpcMethod("service.setUserSettings")]
    public Boolean setUserSettings(Hashtable settings)
    {
      return (Boolean)Invoke("setUserSettings", new object[] { settings });
    }

    /// <summary>
    /// Retrieves the effective, current backup/restore settings for the 'system', as defined
    /// by logging in as the 'system'.
    /// </summary>
    /// <returns>'System' level settings.</returns>
    [XmlRpcMethod("service.getSystemSettings")]
    public IDictionary getSystemSettings()
    {
      return (IDictionary)Invoke("getSystemSettings", new object[0]);
    }

    /// <summary>
    /// Retrieves the effective, current backup/restore settings for the 'account', as defined
    /// by logging in as an admin user.
    /// </summary>
    /// <returns>'Account' level settings.</returns>
    [XmlRpcMethod("service.getAccountSettings")]
    public IDictionary getAccountSettings()
    {
      return (IDictionary)Invoke("getAccountSettings", new object[0]);
    }

    /// <summary>
    /// Sets the effective, current backup/restore settings for the 'system'. The
    /// system settings are comprised of the lowest common denominator, or set of applicable
    /// settings effecting all backup and restore operations.
    /// </summary>
    /// <param name="settings">Collection of Setting/key-Value pair metadata.</param>
    /// <returns>'true' if the settings were succesfully applied/updated, 'false' otherwise.</returns>
    [XmlRpcMethod("service.setSystemSettings")]
    public Boolean setSystemSettings(Hashtable settings)
    {
      return (Boolean)Invoke("setSystemSettings", new object[] { settings });
    }

    /// <summary>
    /// Starts a backup job with the current backup selection set and settings, using the defined backup definitions.
    /// This is similar to running the 'agentrunbackup' command line tool.
    /// </summary>
    /// <returns>'true' if the backup job was successfully started, 'false' otherwise.</returns>
    [XmlRpcMethod("service.startBackup")]
    public Boolean startBackup()
    {
      return (Boolean)Invoke("startBackup", new object[0]);
    }

    /// <summary>
    /// Retrieves the current status of the backup/restore service/agent/application.
    /// </summary>
    /// <returns>A ServiceStatus collection/struct of status variables/information.</returns>
    [XmlRpcMethod("service.getServiceStatusBean")]
    public XmlRpcStruct getServiceStatusBean()
    {
      return (XmlRpcStruct)Invoke("getServiceStatusBean", new object[0]);
    }

    /// <summary>
    /// Looks up the most recent error message in a backup or restore in our server-side cache, returning
    /// an info/message/status collection for the error that occured.
    /// </summary>
    /// <returns>Server-side cached backup/restore process error message, additional information about the error, or an empty collection/struct.</returns>
    [XmlRpcMethod("service.getLastError")]
    public XmlRpcStruct getLastError()
    {
      return (XmlRpcStruct)Invoke("getLastError", new object[0]);
    }

    /// <summary>
    /// Retrieves the build/priduct descriptor. This is something such as 'ng-2011-0318-072-12.pc64' ('Debig build,
    /// NextGen Consumer, 64-bit Windows).
    /// </summary>
    /// <returns>The explicit build string.</returns>
    [XmlRpcMethod("service.getAppDescriptor")]
    public String getAppDescriptor()
    {
      return (String)Invoke("getAppDescriptor", new object[0]);
    }

    /// <summary>
    /// Retrieves the error/status message corresponding to the specified index of the most recent
    /// status operation.
    /// </summary>
    /// <param name="idx">Message index to retrieve message for.</param>
    /// <returns>String containing the error/status message at the corresponding index.</returns>
    [XmlRpcMethod("service.getMessage")]
    public String getMessage(int idx)
    {
      return (String)Invoke("getMessage", new object[] { idx });
    }


    /// <summary>
    /// Begins a direct restore operation and enables the restore listener to
    /// receive and process restore data. To use, first call this method and use
    /// the result as the connection port upon which to open a socket and begin
    /// receiving streams. Next, utilize methods such as setTargetFolder(),
    /// setTargetCPI(), etc. before invoking restoreFile() individually against
    /// the restore target specified. Finally, invoke endRestoreListener() to
    /// signify the end of the restore operation(s). Restore begins when you call
    /// this method.
    /// </summary>
    /// <param name="request">Restore daemon initialization/configuration parameters.</param>
    /// <returns>Returns the port number the listener started in; otherwise returns an
    /// empty string and checkStatus() indicates the reason for failure to
    /// start the listener. The client can use the result as indicated.</returns>
    [XmlRpcMethod("service.startRestoreListener")]
    public String startRestoreListener(IDictionary request)
    {
      // An empty string means the listener did not start, so the result must be checked before it
      // is used as a port.
      return (String)Invoke("startRestoreListener", new object[] { request });
    }

    /// <summary>
    /// Stops a backup operation in progress, if any. Checking backup status via
    /// the getBackupStatus() method after calling this method can determine
    /// when the operation was halted.
    /// </summary>
    /// <returns>Returns 'true' if the operation was halted; 'false' otherwise.</returns>
    [XmlRpcMethod("service.stopBackup")]
    public Boolean stopBackup()
    {
      return (Boolean)Invoke("stopBackup", new object[0]);
    }

    /// <summary>
    /// Stops a restore operation in progress, if any.
    /// </summary>
    /// <returns>Returns 'true' if the operation was halted; 'false' otherwise.</returns>
    [XmlRpcMethod("service.stopRestore")]
    public Boolean stopRestore()
    {
      return (Boolean)Invoke("stopRestore", new object[0]);
    }

    /// <summary>
    /// Clears the files metadata cache. This is a server-side file system cache that
    /// is used as a performance-enhancing mechanism and to solve the restore-file-path-name==0
    /// issue with special-case directories such as ssytem folders (e.g. Windows). Calling
    /// this method flushes the cache, and causes a rescan of the file system.
    /// </summary>
    /// <returns>Result of the operation.</returns>
    [XmlRpcMethod("service.clearCache")]
    public String clearCache()
    {
      return (String)Invoke("clearCache", new object[0]);
    }

    /// <summary>
    /// Retrieves the global collection of exclusion patterns/filespecs for use in
    /// filtering files, folders, volumes, and paths from both selection and file
    /// systems scanning as well as backup operations.
    /// </summary>
    /// <returns>Collection/array of exclusion list filtering filename patterns.</returns>
    [XmlRpcMethod("service.getExcludedFiles")]
    public IList getExcludedFiles()
    {
      return (IList)Invoke("getExcludedFiles", new object[0]);
    }

    /// <summary>
    /// Sets the exclusion filter file list. Refer to getExcludedFiles() for more
    /// information.
    /// </summary>
    /// <returns>Result of operation or error message.</returns>
    [XmlRpcMethod("service.setExcludedFiles")]
    public String setExcludedFiles(IList files)
    {
      return (String)Invoke("setExcludedFiles", new object[] { files });
    }

    /// <summary>
    /// Setting the session back to -1 makes the next session-based call log in again, for example
    /// after the server drops the session.
    /// </summary>
    public void ResetSession() {
      m_sessionId = -1;
    }
  }
}

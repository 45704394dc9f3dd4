/*
 * Builds and maintains the storage-platform side tree and sends the XML-RPC calls behind its menu
 * actions. BuildTree resets the store and shared iterators and adds the root node for the active
 * account server; AttachOtherServers later hangs tape and mirror servers under an "Other Servers"
 * node. Action methods build a fresh FS or NS client per call and treat the literal reply "OK" as
 * success, passing any other reply or exception text out through an error string. CalcSummaryRow
 * and CalcMirrorSummaryRow keep a totals row in a list store, marked by a null first column.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using CookComputing.XmlRpc;
using Gdk;
using Gtk;
using com.garmevan.console.framework;
using com.garmevan.console.common;
using com.garmevan.console.guiutil;
using com.garmevan.REST;
using com.garmevan.REST.Structs;
using com.garmevan.rpc;
using AccountServerInfo = com.garmevan.console.common.AccountServerInfo;
using Action = System.Action;
using Object = System.Object;
using NLog;

namespace com.garmevan.console.storagebase
{
    public partial class StoragePlatformBase : ViewPlugin
    {
        /// <summary>
        /// Maps from one int key to a count; nothing in this part reads or writes it.
        /// </summary>
        private Dictionary<int, int> storagePoolCounts = new Dictionary<int, int>();
        /// <summary>
        /// Account-server tree nodes keyed by an int; BuildTree empties it together with the store,
        /// so no stale iterators survive a rebuild.
        /// </summary>
        private Dictionary<int, TreeIter> asNodes = new Dictionary<int, TreeIter>();
        /// <summary>
        /// TreeIter.Zero means the node is not in the tree; BuildTree resets this to Zero after
        /// clearing the store.
        /// </summary>
        private TreeIter fsRootIter = TreeIter.Zero;
        /// <summary>
        /// TreeIter.Zero means there is no "Other Servers" node; AttachOtherServers creates and
        /// removes the node and keeps this field in step.
        /// </summary>
        private TreeIter otherRootIter = TreeIter.Zero;
        /// <summary>
        /// Starts true.
        /// </summary>
        private bool performMirrorCheck = true;

        /// <summary>
        /// Only TapeServer and Mirror entries are kept. With none, the whole "Other Servers" node
        /// is removed; otherwise it is created under rootIter if missing. flush only matters when
        /// the node already exists: then its children are dropped before re-adding, and without
        /// flush new rows are appended next to the old ones.
        /// </summary>
        private void AttachOtherServers(List<BaseServerProperties> servers, bool flush)
        {
            List<BaseServerProperties> items = new List<BaseServerProperties>();

            if ((servers != null) && (servers.Count > 0))
            {
                foreach (BaseServerProperties info in servers)
                {
                    NodeType serverType = (NodeType)info.ServerType;

                    if ((serverType == NodeType.TapeServer) || (serverType == NodeType.Mirror))
                        items.Add(info);
                }
            }
            if (items.Count == 0)
            {
                // The children are removed first and then the node, after which the field goes
                // back to Zero so a later call recreates the node.
                if (!otherRootIter.Equals(TreeIter.Zero))
                {
                    TreeIter iter;

                    // Removing the first child each time and asking again empties the node without
                    // keeping iterators that Remove would invalidate.
                    while (store.IterChildren(out iter, otherRootIter))
                    {
                        store.Remove(ref iter);
                    }
                    store.Remove(ref otherRootIter);
                    otherRootIter = TreeIter.Zero;
                }
                return;
            }

            if (otherRootIter.Equals(TreeIter.Zero))
            {
                // The group node carries its own ServerInfo of type Other with InfoFetched already
                // true, using the current server's address.
                otherRootIter = store.AppendValues(rootIter, ImageStock.OtherServer.Name, "Other Servers",
                    new ServerInfo(NodeType.Other, "Other Servers", currentInfo.Ip, currentInfo.Port, null) { InfoFetched = true });
            }
            else
            {
                if (flush)
                {
                    TreeIter iter;

                    while (store.IterChildren(out iter, otherRootIter))
                    {
                        store.Remove(ref iter);
                    }
                }
            }
            TreePath lastPath = null;

            foreach (BaseServerProperties serverInfo in items)
            {
                NodeType type = (NodeType)serverInfo.ServerType;
                ServerInfo info = null;

                // The new entries take their user name, password and bearer token from
                // _accountServerInfo, not from the server list.
                if (type == NodeType.Mirror)
                    info = new MirrorServerInfo(type, null, serverInfo.Host, serverInfo.Port.ToString()) { UserName = _accountServerInfo.UserName, Password = _accountServerInfo.Password, BearerToken = _accountServerInfo.BearerToken };
                else if (type == NodeType.TapeServer)
                    info = new TapeServerInfo(type, null, serverInfo.Host, serverInfo.Port.ToString()) { UserName = _accountServerInfo.UserName, Password = _accountServerInfo.Password, BearerToken = _accountServerInfo.BearerToken };
                if (info != null)
                {
                    String displayName = Utils.GetServerDisplayName(info);
                    TreeIter iter = store.AppendValues(otherRootIter, Utils.GetIconName(type), displayName, info);

                    // Only the path of the last added row is kept, so the node is expanded once,
                    // far enough to show all of them.
                    lastPath = store.GetPath(iter);
                }
            }
            if (lastPath != null)
                sideTree.ExpandToPath(lastPath);
        }

        private static bool ParseIpPort(string server, out string ip, out int port)
        {
            ip = null;
            port = 0;

            string[] parts = server.Split(new char[] {':'});

            // The && stops TryParse from running unless there are exactly two parts. For ":80" the
            // port is still set to 80, but ip is empty, so the method returns false.
            if ((parts.Length == 2) && int.TryParse(parts[1], out port))
            {
                ip = parts[0];
            }
            return !String.IsNullOrEmpty(ip);
        }

        /// <summary>
        /// Must run before anything that uses rootIter. It drops every node, the mirror list and
        /// the cached iterators, then adds only the root row, whose info comes from the active
        /// account server.
        /// </summary>
        private void BuildTree()
        {
            store.Clear();

            if (mirrorServerStore != null)
            {
                mirrorServerStore.Clear();
                mirrorServerInfo = null;
            }
            rootIter = TreeIter.Zero;
            fsRootIter = TreeIter.Zero;
            otherRootIter = TreeIter.Zero;
            asNodes.Clear();

            var ai = AccountServerManager.Instance.ActiveServer;
            // When there is no active server, a plain ServerInfo is built from that null value
            // instead of an AccountServerInfo.
            ServerInfo info = ai != null ? new AccountServerInfo(ai) : new ServerInfo(AccountServerManager.Instance.ActiveServer);

            // The type is forced to StoragePlatform whichever branch built info, and the object
            // becomes currentInfo.
            info.Type = NodeType.StoragePlatform;
            currentInfo = info;

            String displayName = Utils.GetServerDisplayName(AccountServerManager.Instance.ActiveServer);
            rootIter = store.AppendValues(ImageStock.StoragePlatform.Name, "Storage Platform", info);
            // Clearing autoloaded lets the next OnSideTreeMapped expand the new tree once more.
            autoloaded = false;
        }

        /// <summary>
        /// Only the named keys are mapped into the struct, so only changed variables are sent. An
        /// XML-RPC fault comes back as its fault string, which callers compare to "OK". Other
        /// exceptions are not caught here and reach the caller.
        /// </summary>
        private static string UpdateNSInfoOnServer(AccountServerInfo serverInfo, string[] keys)
        {
            try
            {
                XmlRpcStruct args = AccountServerInfoMapper.MapToXmlRpcStruct(serverInfo, keys);
                NSServiceXmlRPC rpc = GetNSXmlRpc(serverInfo.IpPort, serverInfo.UserName, serverInfo.Password,
                    serverInfo.Type);
                // The server's reply string goes back as is; "OK" means the values were stored.
                return rpc.setVariableValues(args);
            }
            catch (XmlRpcFaultException e)
            {
                return e.FaultString;
            }
        }

        /// <summary>
        /// Works like UpdateNSInfoOnServer but talks to a file server. It also turns any other
        /// exception into its message, so callers always get a string.
        /// </summary>
        private string UpdateFSInfoOnServer(StorageServerInfo serverInfo, string[] keys)
        {
            try
            {
                XmlRpcStruct args = StorageServerInfoMapper.MapToXmlRpcStruct(serverInfo, keys);
                FSServiceXmlRPC rpc = GetFSXmlRpc(serverInfo.IpPort, serverInfo.UserName, serverInfo.Password);
                return rpc.setVariableValues(args);
            }
            catch (XmlRpcFaultException e)
            {
                return e.FaultString;
            }
            catch (Exception e)
            {
                return e.Message;
            }
        }

        /// <summary>
        /// The user name is always the active account server's, whatever url is given, and the last
        /// constructor flag is false.
        /// </summary>
        private static NSServiceXmlRPC GetNSXmlRpc(string url, string password)
        {
            AccountServerInfo as_info = AccountServerManager.Instance.ActiveServer;

            return new NSServiceXmlRPC(url, as_info.UserName, password, false);
        }

        /// <summary>
        /// The last constructor flag is true only when serverType is AccountServer.
        /// </summary>
        private static NSServiceXmlRPC GetNSXmlRpc(string url, string userName, string password, NodeType serverType)
        {
            return new NSServiceXmlRPC(url, userName, password, serverType == NodeType.AccountServer);
        }

        /// <summary>
        /// Every FS client goes through the active account server's proxy URL, so an active server
        /// must exist when this is called.
        /// </summary>
        private static FSServiceXmlRPC GetFSXmlRpc(string url, string username, string password)
        {
            return new FSServiceXmlRPC(url, username, password, AccountServerManager.Instance.ActiveServer.ProxyUrl,
                false, null);
        }

        /// <summary>
        /// Runs only when the main panel exists, and only once per BuildTree. It expands the
        /// selected row, or the root when nothing is selected.
        /// </summary>
        private void OnSideTreeMapped(object sender, EventArgs e)
        {
            if (m_mainPanel != null)
            {
                if (!autoloaded)
                {
                    // The flag is set before expanding because ExpandTreeRow runs while this
                    // handler is still active.
                    autoloaded = true; // avoid recurssion
                    TreeModel model;
                    TreeIter iter;

                    sideTree.Selection.GetSelected(out model, out iter);
                    if (iter.Equals(TreeIter.Zero))
                    {
                        iter = rootIter;
                    }
                    ExpandTreeRow(store.GetPath(iter));
                }
            }
        }

        private static void OnMainMenuDummy(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Asks the server in info to receive a mirror catch-up from sourceDir; a reply other than
        /// "OK" becomes the error.
        /// </summary>
        private bool OnMirrorFromCatchupStart(StorageServerInfo info, string sourceDir, out string error)
        {
            error = null;
            FSServiceXmlRPC rpc = GetFSXmlRpc(info.IpPort, info.UserName, info.Password);

            try
            {
                string retVal = rpc.receiveMirrorCatchup(sourceDir);
                if (!retVal.Equals("OK"))
                {
                    error = retVal;
                    return false;
                }
            }
            catch (Exception e)
            {
                error = Utils.GetExceptionMessage(e);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Starts a mirror catch-up to destDir on the server in info.
        /// </summary>
        private bool OnMirrorToCatchupStart(StorageServerInfo info, string destDir, out string error)
        {
            error = null;
            FSServiceXmlRPC rpc = GetFSXmlRpc(info.IpPort, info.UserName, info.Password);

            try
            {
                string retVal = rpc.startMirrorCatchup(destDir);
                // ResetMirrorCheck runs on any reply, "OK" or not, but is skipped when the call
                // throws.
                ResetMirrorCheck();
                if (!retVal.Equals("OK"))
                {
                    error = retVal;
                    return false;
                }
            }
            catch (Exception e)
            {
                error = Utils.GetExceptionMessage(e);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Asks the file server to abort a running rollup; the result and error follow the same
        /// "OK" rule as the other actions.
        /// </summary>
        private static bool OnRollupCancel(ServerInfo info, out string error)
        {
            error = null;

            FSServiceXmlRPC rpc = GetFSXmlRpc(info.IpPort, info.UserName, info.Password);

            try
            {
                string retVal = rpc.AbortRollup();
                if (!retVal.Equals("OK"))
                {
                    error = retVal;
                    return false;
                }
            }
            catch (XmlRpcFaultException e)
            {
                error = e.FaultString;
                return false;
            }
            catch (Exception e)
            {
                // The outer message is joined to the innermost exception's message, e.g. "outer :
                // inner".
                error = e.Message + " : " + e.GetBaseException().Message;
            }
            return true;
        }

        /// <summary>
        /// Asks the file server to abort a running mirror, in the same way as OnRollupCancel.
        /// </summary>
        private static bool OnMirrorCancel(ServerInfo info, out string error)
        {
            error = null;

            FSServiceXmlRPC rpc = GetFSXmlRpc(info.IpPort, info.UserName, info.Password);

            try
            {
                string retVal = rpc.AbortMirror();
                if (!retVal.Equals("OK"))
                {
                    error = retVal;
                    return false;
                }
            }
            catch (XmlRpcFaultException e)
            {
                error = e.FaultString;
                return false;
            }
            catch (Exception e)
            {
                error = e.Message + " : " + e.GetBaseException().Message;
            }
            return true;
        }

        /// <summary>
        /// Starts a mirror now; like the catch-up start, it calls ResetMirrorCheck once the server
        /// has answered.
        /// </summary>
        private bool OnMirrorNowStart(StorageServerInfo info, out string error)
        {
            error = null;
            FSServiceXmlRPC rpc = GetFSXmlRpc(info.IpPort, info.UserName, info.Password);

            try
            {
                string retVal = rpc.StartMirror();
                ResetMirrorCheck();
                if (!retVal.Equals("OK"))
                {
                    error = retVal;
                    return false;
                }
            }
            catch (XmlRpcFaultException e)
            {
                error = e.FaultString;
                return false;
            }
            catch (Exception e)
            {
                error = e.Message + " : " + e.GetBaseException().Message;
            }
            return true;
        }

        /// <summary>
        /// Starts a rollup now on the file server in info.
        /// </summary>
        private static bool OnRollupNowStart(StorageServerInfo info, out string error)
        {
            error = null;
            FSServiceXmlRPC rpc = GetFSXmlRpc(info.IpPort, info.UserName, info.Password);

            try
            {
                string retVal = rpc.StartRollup();
                if (!retVal.Equals("OK"))
                {
                    error = retVal;
                    return false;
                }
            }
            catch (XmlRpcFaultException e)
            {
                error = e.FaultString;
                return false;
            }
            catch (Exception e)
            {
                error = e.Message + " : " + e.GetBaseException().Message;
            }
            return true;
        }

        /// <summary>
        /// Starts a cleanup now on the file server in info.
        /// </summary>
        private static bool OnCleanupNowStart(StorageServerInfo info, out string error)
        {
            error = null;
            FSServiceXmlRPC rpc = GetFSXmlRpc(info.IpPort, info.UserName, info.Password);

            try
            {
                string retVal = rpc.StartCleanup();
                if (!retVal.Equals("OK"))
                {
                    error = retVal;
                    return false;
                }
            }
            catch (XmlRpcFaultException e)
            {
                error = e.FaultString;
                return false;
            }
            catch (Exception e)
            {
                error = e.Message + " : " + e.GetBaseException().Message;
            }
            return true;
        }

        /// <summary>
        /// Asks for a password and checks it with one server call. File servers and mirrors are
        /// checked by a getVariableValues request to info.Url with an empty key list; any other
        /// type is checked by SPLogin against info.IpPort as "admin". Both branches inside the loop
        /// return, so the dialog is shown at most once, and cancelling gives false.
        /// </summary>
        private bool AuthenticateUser(ServerInfo info)
        {
            String title = String.Format("{0} Authentication",
                Enum.GetName(typeof(NodeType), info.Type));
            String heading = String.Format("Please provide a valid password for\n{0}",
                Utils.GetServerDisplayName(info));
            string accountName = null;
            string password = null;
            bool serverAuthenticate = false;

            while (AuthDialog.Execute(title, heading, ref accountName, ref password, false, ref serverAuthenticate,
                MainWindow, "Current _Password", false, null, null, true))
            {
                try
                {
                    if (info.Type == NodeType.FileServer || info.Type == NodeType.Mirror)
                    {
                        // validate with file server
                        FSServiceXmlRPC rpc = new FSServiceXmlRPC(info.Url, info.UserName, password, AccountServerManager.Instance.ActiveServer.ProxyUrl, false, null);

                        rpc.getVariableValues(new string[0]);
                    }
                    else
                    {
                        // validate with account server
                        NSServiceXmlRPC rpc = new NSServiceXmlRPC(info.IpPort, "admin", password, true);

                        rpc.SPLogin();
                    }
                    return true;
                }
                catch (Exception e)
                {
                    // Any exception from the check counts as a rejected password; it is shown to
                    // the user and false is returned.
                    DialogUtils.ShowException(MainWindow, e, "Authorization failed.\n\nCause", false);
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Only a Yes answer counts as consent; No or closing the dialog gives false.
        /// </summary>
        private bool ConfirmRestartOk(string msg)
        {
            ResponseType r = DialogUtils.ShowDialog(MainWindow, MessageType.Question, ButtonsType.YesNo, msg, false);

            return (r == ResponseType.Yes);
        }

        /// <summary>
        /// Overwrites currentInfo with the current tree selection and, when there is one, asks that
        /// server to refresh its license info.
        /// </summary>
        private void UpdateLicenseInfo()
        {
            currentInfo = GetSelectedServerInfo();
            if (currentInfo != null)
            {
                NSServiceXmlRPC rpc = GetNSXmlRpc(currentInfo.IpPort, currentInfo.Password);

                rpc.updateLicenseInfo();
            }
        }

        /// <summary>
        /// int.Parse throws FormatException on a port that is not a number, before any request is
        /// sent. The storagePoolId member is added only when the account server supports storage
        /// pools, so older servers get the three-member struct.
        /// </summary>
        private string AddFileServer(string host, string port, string createKey, int poolId)
        {
            NSServiceXmlRPC rpc = GetNSXmlRpc(_accountServerInfo.IpPort, _accountServerInfo.Password);

            if (DoesAccountServerSupportStoragePools())
            {
                XmlRpcStruct args = new XmlRpcStruct()
                {
                    { "host", host },
                    { "port", int.Parse(port) },
                    { "createKey", createKey },
                    { "storagePoolId", poolId }
                };
                return rpc.addFileServer(args);
            }
            else
            {
                XmlRpcStruct args = new XmlRpcStruct()
                {
                    { "host", host },
                    { "port", int.Parse(port) },
                    { "createKey", createKey }
                };
                return rpc.addFileServer(args);
            }
        }

        /// <summary>
        /// Registers a slave account server with the account server in _accountServerInfo and
        /// returns its reply string.
        /// </summary>
        private string AddSlaveAccountServer(string host, string port, string createKey)
        {
            NSServiceXmlRPC rpc = GetNSXmlRpc(_accountServerInfo.IpPort, _accountServerInfo.Password);

            XmlRpcStruct args = new XmlRpcStruct()
            {
                { "host", host },
                { "port", int.Parse(port) },
                { "createKey", createKey }
            };
            return rpc.addSlaveAccountServer(args);
        }

        /// <summary>
        /// Host and port identify the file server to remove; the port must parse as an int.
        /// </summary>
        private string RemoveFileServer(string host, string port)
        {
            NSServiceXmlRPC rpc = GetNSXmlRpc(_accountServerInfo.IpPort, _accountServerInfo.Password);

            XmlRpcStruct args = new XmlRpcStruct()
            {
                { "host", host },
                { "port", int.Parse(port) }
            };
            return rpc.removeFileServer(args);
        }

        /// <summary>
        /// Removes a slave server by host and port through the account server's NS client.
        /// </summary>
        private string RemoveSlaveServer(string host, string port)
        {
            NSServiceXmlRPC rpc = GetNSXmlRpc(_accountServerInfo.IpPort, _accountServerInfo.Password);

            XmlRpcStruct args = new XmlRpcStruct()
            {
                { "host", host },
                { "port", int.Parse(port) }
            };
            return rpc.removeSlaveServer(args);
        }

        /// <summary>
        /// Sends only the changed keys. info must be an AccountServerInfo, or the cast throws
        /// InvalidCastException.
        /// </summary>
        private static bool OnSaveNsInfoEvent(ServerInfo info, List<string> changedKeys, out string error)
        {
            string[] keys = changedKeys.ToArray();
            error = null;

            string retVal = UpdateNSInfoOnServer((AccountServerInfo)info, keys);

            if (!retVal.Equals("OK"))
            {
                error = retVal;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Same as OnSaveNsInfoEvent for file servers; info must be a StorageServerInfo.
        /// </summary>
        private bool OnSaveFsInfoEvent(ServerInfo info, List<string> changedKeys, out string error)
        {
            string[] keys = changedKeys.ToArray();
            error = null;

            string retVal = UpdateFSInfoOnServer((StorageServerInfo)info, keys);

            if (!retVal.Equals("OK"))
            {
                error = retVal;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Any reply other than "OK", or any exception, turns into the error text and gives false.
        /// </summary>
        private bool OnDownloadCrlEvent(out string error)
        {
            error = null;
            try
            {
                NSServiceXmlRPC rpc = GetNSXmlRpc(_accountServerInfo.IpPort, _accountServerInfo.Password);

                // download from the master to this account server's temp
                string retVal = rpc.DownloadCRL();
                if (!retVal.Equals("OK"))
                {
                    error = retVal;
                    return false;
                }
            }
            catch (Exception e)
            {
                error = Utils.GetExceptionMessage(e);
                return false;
            }

            return true;
        }

        /// <summary>
        /// The whole file is read into memory first, and only its name without the directory is
        /// sent with the bytes.
        /// </summary>
        private bool OnUploadCrlEvent(string filename, out string error)
        {
            error = null;
            try
            {
                NSServiceXmlRPC rpc = GetNSXmlRpc(_accountServerInfo.IpPort, _accountServerInfo.Password);
                // upload our local file to this account server's temp
                FileInfo fi = new FileInfo(filename);
                byte[] data = ReadFileContents(filename, fi.Length);
                string retVal = rpc.UploadFile(fi.Name, data);
                if (!retVal.Equals("OK"))
                {
                    error = retVal;
                    return false;
                }
            }
            catch (Exception e)
            {
                error = Utils.GetExceptionMessage(e);
                return false;
            }
            return true;
        }

        /// <summary>
        /// The buffer has exactly the caller's length, normally the FileInfo length taken just
        /// before. For a 2500-byte file the loop reads 1024, 1024 and 452 bytes. FileShare.None
        /// makes the open fail while another handle has the file open.
        /// </summary>
        private static byte[] ReadFileContents(String filename, long length)
        {
            // A missing file gives a plain Exception with the path in its message; the callers
            // shown here turn it into error text.
            if (!File.Exists(filename))
            {
                throw new Exception("The file '" + filename + "' does not exist.");
            }
            byte[] data = new byte[length];

            using (FileStream fs = File.Open(filename, FileMode.Open, FileAccess.Read, FileShare.None))
            {
                byte[] readBuffer = new byte[1024];
                Int32 count = 0;
                Int32 bytesRead;

                // Read may return fewer bytes than asked, so count tracks where the next chunk
                // goes in data.
                while ((bytesRead = fs.Read(readBuffer, 0, readBuffer.Length)) > 0)
                {
                    Array.Copy(readBuffer, 0, data, count, bytesRead);
                    count += bytesRead;
                }
            }
            return data;
        }

        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// A shared map from string to FS client; nothing in this part reads or writes it.
        /// </summary>
        private static Dictionary<string, FSServiceXmlRPC> _rpcCache = new Dictionary<string, FSServiceXmlRPC>();

        /// <summary>
        /// The totals row is the one whose column 0 is null. If the first row is already a totals
        /// row, it is only removed and nothing is summed. Otherwise each other row's Int64 columns
        /// are added up and written into the existing totals row, or into a new row added at the
        /// end.
        /// </summary>
        private static void CalcSummaryRow(ListStore store)
        {
            TreeIter iter;
            TreeModel model = store;

            if (model.GetIterFirst(out iter))
            {
                if (IsTotalsRow(model, iter))
                {
                    store.Remove(ref iter);
                    return;
                }

                Int64 totals = 0, freespace = 0, protectedspace = 0, folders = 0;
                Int64 compfiles = 0, fs_used = 0, locked_space = 0, free_sys_space = 0;

                int rows = 0;
                TreeIter summaryIter = default(TreeIter);

                do
                {
                    if (!IsTotalsRow(model, iter))
                    {
                        // Each of these columns must hold a boxed Int64, or the cast throws
                        // InvalidCastException.
                        totals += (Int64)model.GetValue(iter, 4);
                        freespace += (Int64)model.GetValue(iter, 5);
                        folders += (Int64)model.GetValue(iter, 9);
                        compfiles += (Int64)model.GetValue(iter, 11);
                        fs_used += (Int64)model.GetValue(iter, 12);
                        protectedspace += (Int64)model.GetValue(iter, 14);
                        locked_space += (Int64)model.GetValue(iter, 16);
                        free_sys_space += (Int64)model.GetValue(iter, 18);
                        rows++;
                    }
                    else
                    {
                        // Only the last totals row met is kept for reuse.
                        summaryIter = iter;
                    }
                } while (model.IterNext(ref iter));

                if (summaryIter.Equals(TreeIter.Zero))
                {
                    // AppendValues with no values leaves column 0 null, so the new row also counts
                    // as a totals row on the next pass.
                    summaryIter = store.AppendValues();
                }

                // The sums go in boxed: a plain long would take the float overload, which GTK does
                // not convert into an Int64 column, and the row would show 0 B.
                store.SetValue(summaryIter, 4, (object)totals);
                // rows counts only data rows; for three servers column 2 reads "Total: 3".
                store.SetValue(summaryIter, 2, "Total: " + rows);
                store.SetValue(summaryIter, 5, (object)freespace);
                // The guard avoids a divide by zero. For example, totals 1000 and free 250 give
                // (750 / 1000) * 100 = 75 in column 6. If totals is 0, column 6 keeps its old
                // value.
                if (totals > 0)
                {
                    store.SetValue(summaryIter, 6, (int)(((float)(totals - freespace) / (float)totals) * 100f));
                }
                store.SetValue(summaryIter, 9, (object)folders);
                store.SetValue(summaryIter, 11, (object)compfiles);
                store.SetValue(summaryIter, 12, (object)fs_used);
                store.SetValue(summaryIter, 14, (object)protectedspace);
                store.SetValue(summaryIter, 16, (object)locked_space);
                store.SetValue(summaryIter, 18, (object)free_sys_space);
            }
        }

        /// <summary>
        /// Same method as CalcSummaryRow but for the mirror list: it sums total, free and used in
        /// columns 4, 5 and 7.
        /// </summary>
        private static void CalcMirrorSummaryRow(ListStore store)
        {
            TreeIter iter;
            TreeModel model = store;

            if (model.GetIterFirst(out iter))
            {
                if (IsTotalsRow(model, iter))
                {
                    store.Remove(ref iter);
                    return;
                }

                Int64 totals = 0, free = 0, used = 0;

                int rows = 0;
                TreeIter summaryIter = default(TreeIter);

                do
                {
                    if (!IsTotalsRow(model, iter))
                    {
                        totals += (Int64)model.GetValue(iter, 4);
                        free += (Int64)model.GetValue(iter, 5);
                        used += (Int64)model.GetValue(iter, 7);
                        rows++;
                    }
                    else
                    {
                        summaryIter = iter;
                    }
                } while (model.IterNext(ref iter));

                if (summaryIter.Equals(TreeIter.Zero))
                {
                    summaryIter = store.AppendValues();
                }

                store.SetValue(summaryIter, 4, (object)totals);
                store.SetValue(summaryIter, 2, "Total: " + rows);
                store.SetValue(summaryIter, 5, (object)free);
                store.SetValue(summaryIter, 7, (object)used);
                if (totals > 0)
                {
                    // Used percentage comes from total minus free, not from the used column. For
                    // example, total 400 and free 100 give 75.
                    store.SetValue(summaryIter, 6, (int)(((float)(totals - free) / (float)totals) * 100f));
                }
            }
        }

        /// <summary>
        /// Data rows always have something in column 0; a null there marks the summary row.
        /// </summary>
        protected static Boolean IsTotalsRow(TreeModel model, TreeIter iter)
        {
            return (model.GetValue(iter, 0) == null);
        }

        private void OnReport(object sender, EventArgs e)
        {
            try
            {
                ImageMenuItem bt = sender as ImageMenuItem;

                if (null != bt)
                {
                    try
                    {
                        ReportHelper.ShowReport(AccountServerManager.Instance.ActiveServer, bt.Name, "Server=" + Uri.EscapeDataString(GetSelectedServerInfo().IpPort));
                    }
                    catch (Exception ex)
                    {
                        // Any failure in ShowReport or in looking up the selected server ends up
                        // here as an error dialog.
                        DialogUtils.ShowErrorDialog(MainWindow, "Could not start default browser to view report.\n" + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                DialogUtils.ShowException(MainWindow, ex, "Could not start default browser to view report", false);
            }
        }
    }
}

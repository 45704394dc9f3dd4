/*
 * Runs account actions chosen from the group-specific tree: purging partial backups, converting
 * account data, opening or sharing InstantData, overriding a StorageServer address, and opening
 * properties. Purge and conversion group the selected rows by their data recovery "ip:port", so
 * each StorageServer gets one task listing its accounts' GUIDs, comma-joined. Conversion runs a
 * fixed chain of gates before anything is queued: AccountServer version, per-account eligibility,
 * group licence seats, disk space, then a two-step confirmation wizard. InstantData open checks
 * the StorageServer version, may switch to the AccountServer address, downloads the launcher on a
 * background task and starts it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Web;
using System.Linq;
using System.Threading.Tasks;

using CookComputing.XmlRpc;
using Gdk;
using Gtk;
using Glade;

using com.garmevan.console.backupagentsview;
using com.garmevan.console.reportsview;
using com.garmevan.console.guiutil;
using com.garmevan.console.framework;
using com.garmevan.console.common;
using com.garmevan.rpc;
using com.garmevan.console.accountsview.Enums;

namespace com.garmevan.console.accountsview
{
    public partial class AccountsView : ViewPlugin
    {
        /// <summary>
        /// Asks for confirmation, then starts one BackupPurgePartial task on each StorageServer
        /// that holds a selected account.
        /// </summary>
        private void OnPurgePartialBackup(object sender, EventArgs e)
        {
            TreeModel md;
            TreeIter[] itrs = Utils.GetSelectedItersAndModel(_groupSpecificTree, out md);

            // A null selection ends the handler before the warning dialog is shown.
            if (itrs == null) return;

            ResponseType result = DialogUtils.ShowDialog(MainWindow, MessageType.Warning, ButtonsType.OkCancel, "Warning: All partial backups will be deleted; data will have to be resent.");

            // Only an explicit Cancel stops here; any other response goes on to the purge.
            if (result == ResponseType.Cancel) return;

            Dictionary<string, string> backupServerAccGuidDict = new Dictionary<string, string>();

            foreach (TreeIter itr in itrs)
            {
                string ip = (string)md.GetValue(itr, (int)ColumnIds.dataRecoveryIPPort);
                // Appends this row's GUID and a comma to any earlier entry for the same server;
                // the trailing comma is trimmed when the task parameters are built.
                backupServerAccGuidDict[ip] = backupServerAccGuidDict.GetValueOrDefault(ip, "") + (string)md.GetValue(itr, (int)ColumnIds.AccountGUID) + ",";
            }

            foreach (var item in backupServerAccGuidDict)
            {
                // Each server has its own try, so a failure on one server is reported and the loop
                // still queues tasks on the rest.
                try
                {
                    AccountServerInfo accServer = AccountServerManager.Instance.ActiveServer;
                    FSServiceXmlRPC fsService = new FSServiceXmlRPC(item.Key, accServer.UserName, accServer.Password, accServer.ProxyUrl, false);
                    // The task name prefix always comes from the first selected row's GUID, for
                    // every server. Parameters are CRLF-separated key=value lines.
                    fsService.StartTasks(md.GetValue(itrs[0], (int)ColumnIds.AccountGUID) + ".BackupPurgePartial",
                        "AccountGuid=" + item.Value.TrimEnd(',') + "\r\n"
                        + "InitiatedBy=" + AccountServerManager.Instance.ActiveServer.UserName);
                }
                catch (Exception ex)
                {
                    DialogUtils.ShowErrorDialog(MainWindow, "Could not queue task on StorageServer " + item.Key + " :" + Utils.GetExceptionMessage(ex));
                }
            }
        }

        /// <summary>
        /// Validates the selection through a chain of checks, any of which can stop with a dialog,
        /// then queues a ConvertData task through the AccountServer for each StorageServer
        /// involved.
        /// </summary>
        private void OnConvertData(object sender, EventArgs e)
        {
            AccountServerInfo accServer = AccountServerManager.Instance.ActiveServer;

            if (accServer == null)
            {
                DialogUtils.ShowInfoDialog(MainWindow, "Could not determine AccountServer information");
                return;
            }

            Version accServerVersion;
            NSServiceXmlRPC nsServiceRpc = new NSServiceXmlRPC(accServer.IpPort, accServer.UserName, accServer.Password, false);

            // Prefers the version the AccountServer reports live. If that call or its parsing
            // fails, the version stored with the server info is used instead.
            try
            {
                XmlRpcStruct status = nsServiceRpc.Status();
                accServerVersion = new System.Version(status["Version"].ToString());
            }
            catch (Exception)
            {
                // Fallback
                accServerVersion = new System.Version(accServer.Version);
            }

            // Blocks conversion before any selection work when the AccountServer is older than the
            // data conversion minimum.
            if (accServerVersion < minDataConversionSsVersion)
            {
                DialogUtils.ShowErrorDialog(MainWindow, "This version of the Storage Platform does not support Data Conversion. Consider upgrading to the latest release to access this feature.");
                return;
            }

            TreeModel md;
            TreeIter[] itrs = Utils.GetSelectedItersAndModel(_groupSpecificTree, out md);

            if (itrs == null) return;

            // ESE Version Validation - Check selected Accounts and Licence Availability for the Group
            string[] notAllowedReasons = null;
            // faultyIter and notAllowedReasons keep the first selected row that has reasons. When
            // no row has reasons they hold the last selected row and that row's empty result.
            TreeIter faultyIter = TreeIter.Zero;
            // After the loop this equals the number of selected rows. It decides below whether the
            // licence check runs and which error wording is used.
            int selectedItrsCount = 0;

            foreach (TreeIter itr in itrs)
            {
                selectedItrsCount++;
                // Once a row has returned reasons, later rows are still verified so that a fault
                // can still abort, but their results no longer replace the recorded row. Example:
                // R1 returns [], R2 returns ["x"], R3 returns ["y"]. faultyIter ends on R2 with
                // ["x"].
                bool refusedBefore = notAllowedReasons != null && notAllowedReasons.Length > 0;
                if (!refusedBefore)
                    faultyIter = itr;
                try
                {
                    string[] reasons = VerifyAccountConversion(md, itr);
                    if (!refusedBefore)
                        notAllowedReasons = reasons;
                }
                catch (XmlRpcFaultException)
                {
                    // VerifyAccountConversion rethrows XML-RPC faults, and any fault for any row
                    // stops the whole conversion with this message.
                    DialogUtils.ShowErrorDialog(MainWindow,
                        "The Storage Platform is not compatible with this version of the Console\r\n\r\nConnect to it using an older version.");
                    return;
                }
            }

            // Seats are checked only for multiple rows. The licence entry whose "constant" is 3
            // gives total minus assigned, and with no such entry FirstOrDefault yields 0. Example:
            // total 10, assigned 8, 5 rows selected, so the message asks for 3 more. If no group
            // row is selected, this check is skipped.
            if (selectedItrsCount > 1)
            {
                TreeIter selectedGroupIter;
                if (getSelectedGroupIter(out selectedGroupIter))
                {
                    string groupIdentifier = (string)_currentGroupsStore.GetValue(selectedGroupIter, (int)ColumnIds.accountGroupIdentifier);
                    XmlRpcStruct[] licArray = fetchGroupLicenceDetails(groupIdentifier);
                    int seatsAvailable = licArray.Where(l => (int)l["constant"] == 3).Select(l => ((int)l["total"]) - ((int)l["assigned"])).FirstOrDefault();

                    if (seatsAvailable < selectedItrsCount)
                    {
                        DialogUtils.ShowErrorDialog(MainWindow, "You need " + (selectedItrsCount - seatsAvailable) + " additional Enterprise Server Edition licence(s) for this group.");
                        return;
                    }
                }
            }

            // Reasons for a multi-row selection always stop the conversion. For one row, the
            // "allowconvert" argument lets the user override after a warning; otherwise the
            // reasons are shown. Join puts "\r\n- " between reasons, so ["a","b"] becomes "a\r\n-
            // b", and the error dialog adds the first "- ".
            if (notAllowedReasons!=null && notAllowedReasons.Length > 0)
            {
                string failedAccountName = (string)md.GetValue(faultyIter, (int)ColumnIds.accountName);
                string errorText = String.Join("\r\n- ", notAllowedReasons);
                if (selectedItrsCount > 1)
                {
                    DialogUtils.ShowErrorDialog(MainWindow, "Some Accounts (like " + failedAccountName + ") cannot be converted. Try converting them one at a time.");
                    return;
                }
                else if(FrameworkContext.ArgsContains("allowconvert"))
                {
                    if (!ConfirmForceConversion(failedAccountName, errorText))
                        return;
                }
                else
                {
                    DialogUtils.ShowErrorDialog(MainWindow, "A selected Backup Account " + failedAccountName + " can not be converted because:\r\n\r\n- " + errorText);
                    return;
                }
            }

            // Check if each selected Account's disk can accommodate another of its size
            string largestAccName, storageServerIPPort;
            // VerifyConversionSpace returns true whenever data is missing or a call fails, so only
            // a shortfall it has actually measured blocks here.
            if (VerifyConversionSpace(md, itrs, out largestAccName, out storageServerIPPort) == false)
            {
                DialogUtils.ShowErrorDialog(MainWindow, "There is not enough disk space on StorageServer " + storageServerIPPort + " to convert Backup Account " + largestAccName);
                return;
            }
            // Only an Ok result from the wizard goes on to queue tasks.
            ResponseType result = ConfirmConversionWizard();

            if (result != ResponseType.Ok) return;

            // Same server-to-GUID grouping as in the purge handler, built only after every check
            // has passed.
            Dictionary<string, string> backupServerAccGuidDict = new Dictionary<string, string>();

            foreach (TreeIter itr in itrs)
            {
                string ip = (string)md.GetValue(itr, (int)ColumnIds.dataRecoveryIPPort);
                backupServerAccGuidDict[ip] = backupServerAccGuidDict.GetValueOrDefault(ip, "") + (string)md.GetValue(itr, (int)ColumnIds.AccountGUID) + ",";
            }

            foreach (var item in backupServerAccGuidDict)
            {
                try
                {
                    // The task is queued on the AccountServer. The StorageServer connection below
                    // is used only to read that server's version.
                    NSServiceXmlRPC nsService = new NSServiceXmlRPC(accServer.IpPort, accServer.UserName, accServer.Password, false);
                    string taskName = "QueueTask";
                    // Set from the command-line argument alone, not from whether any row actually
                    // returned reasons.
                    string conversionStatus = FrameworkContext.ArgsContains("allowconvert")?"IsAllowedOverride":"ConversionCheckDone";

                    List<string> taskParams = new List<string>()
                    {
                        "Task=ConvertData",
                        "Server="+item.Key, // DR ip && port
                        "ConversionCheck="+conversionStatus
                    };

                    FSServiceXmlRPC fsService = new FSServiceXmlRPC(item.Key, accServer.UserName, accServer.Password, accServer.ProxyUrl, false);
                    XmlRpcStruct status = fsService.Status();
                    // The storage server version is read for each entry. A server that is too old is reported
                    // and skipped while the others still get their tasks.
                    accServerVersion = new System.Version(status["Version"].ToString());

                    if (accServerVersion < minDataConversionSsVersion)
                    {
                        string message = string.Format("This version ({0}) of the StorageServer at {1} does not support Data Conversion. Consider upgrading to the latest release to access this feature.", accServerVersion, item.Key);
                        DialogUtils.ShowErrorDialog(MainWindow, message);
                        continue;
                    }

                    taskParams.Add("AccountGuid=" + item.Value.TrimEnd(','));
                    taskParams.Add("InitiatedBy=" + AccountServerManager.Instance.ActiveServer.UserName);

                    nsService.StartTasks(Guid.NewGuid().ToString() + "." + taskName, String.Join("\r\n", taskParams));
                }
                catch (Exception ex)
                {
                    DialogUtils.ShowErrorDialog(MainWindow, "Could not queue task on StorageServer at " + item.Key + " : " + Utils.GetExceptionMessage(ex));
                }
            }
        }

        /// <summary>
        /// Warns that the account may have problems after conversion and returns true only when the
        /// dialog's response is Ok.
        /// </summary>
        internal bool ConfirmForceConversion(string failedAccountName, string errorText)
        {
            ResponseType result = DialogUtils.ShowDialog(MainWindow, "Warning", Gtk.MessageType.Warning, new string[] { "Convert anyway", "Cancel" },
                "A selected Account (" + failedAccountName + ") may have problems after conversion because:\r\n\r\n" + errorText);

            return result == ResponseType.Ok;
        }

        /// <summary>
        /// Steps through the two confirmation dialogs recursively. A non-Ok answer at step 1 ends
        /// with Cancel, and Ok moves to step 2. A Cancel response at step 2 shows step 1 again, and
        /// any other step-2 response is returned as it is. A step other than 1 or 2 returns Cancel.
        /// Each back-and-forth adds another level of recursion.
        /// </summary>
        private ResponseType ConfirmConversionWizard(int step = 1)
        {
            ResponseType result = ResponseType.Cancel;
            switch (step)
            {
                case 1:
                    result = ConfirmConversionStep1();
                    if (result != ResponseType.Ok)
                        return ResponseType.Cancel;
                    return ConfirmConversionWizard(step + 1);

                case 2:
                    result = ConfirmConversionStep2();
                    if (result == ResponseType.Cancel)
                        return ConfirmConversionWizard(step - 1); //go back
                    return result;
            }

            return result;
        }

        /// <summary>
        /// First step: lists the credentials that may be needed after conversion and asks the user
        /// to confirm that the encryption keys are available.
        /// </summary>
        private ResponseType ConfirmConversionStep1()
        {
            return DialogUtils.AcceptConditionDialog(MainWindow, "Proceed with data conversion?",
                new string[] { "Next", "Cancel" }, "The following credentials may be required to connect to the Backup Account after conversion:\r\n\r\n1. Account Name\r\n2. Account Password\r\n3. Encryption Key\r\n", "I confirm that each selected Backup Account's encryption key is available", 500);
        }

        /// <summary>
        /// Second step: puts the conversion effects in a wrapping label inside a VBox and passes
        /// that box to the dialog as extra content.
        /// </summary>
        private ResponseType ConfirmConversionStep2()
        {
            VBox extraWidgetsBox = new VBox();
            WrapLabel wrapLabel = new WrapLabel("While an Account is being converted:\r\n- Approximately double the current disk space will be used\r\n- The Account will be disabled\r\n\r\nAfter conversion, before further backups can be made for the Account, the SE Backup Client will automatically be upgraded to ESE on the relevant machine.");
            extraWidgetsBox.Add(wrapLabel);

            return DialogUtils.ShowDialog(MainWindow, "Proceed with data conversion?",
                MessageType.Question, new string[] { "Convert", "Back" }, extraWidgetsBox, 500, true);

        }

        /// <summary>
        /// Returns an empty array when conversion is allowed, and otherwise one or more reason
        /// strings; it never returns null. XML-RPC faults are rethrown to the caller. Any other
        /// exception becomes a single reason holding its message.
        /// </summary>
        private string[] VerifyAccountConversion(TreeModel treemodel, TreeIter currentSelection)
        {
            // Accepted Roles : StorageManagerAdmin, SEAdmin
            bool hasPrerequisiteRoles = AccountServerManager.ActiveUserIsGroupAdmin || AccountServerManager.ActiveUserIsAdmin;
            // Only Storage Platform administrators and group administrators can convert; others
            // get a single reason without any server call.
            if (!hasPrerequisiteRoles)
            {
                return new string[] { "You'll need Storage Platform or Group Administrator permissions" };
            }

            TreeIter groupIter;
            if (!getSelectedGroupIter(out groupIter))
            {
                return new string[] { "Failed to retrieve the account group info" };
            }

            string groupIdentifier = (string)_currentGroupsStore.GetValue(groupIter, (int)ColumnIds.accountGroupIdentifier);

            try
            {
                string accountGuid = (string)treemodel.GetValue(currentSelection, (int)ColumnIds.AccountGUID);

                XmlRpcStruct convInfo = GetNSGroupXmlRpc().CanConvertAccount(
                    groupIdentifier,
                    accountGuid
                    );

                if (convInfo != null)
                {
                    // A missing or non-boolean "IsAllowed" value makes this cast throw; the
                    // general catch below turns that into a reason.
                    bool convIsAllowed = (bool)convInfo["IsAllowed"];

                    if (convIsAllowed)
                        return new string[] { };

                    string[] notAllowedReasons = convInfo["NotAllowedReasons"] as string[];

                    // A refusal that comes with no reasons, or a null reply, falls through to the
                    // generic "Unable to verify" reason.
                    if (notAllowedReasons != null && notAllowedReasons.Length > 0)
                        return notAllowedReasons;
                }
            }
            catch (XmlRpcFaultException)
            {
                throw;
            }
            catch(Exception ex)
            {
                return new string[] { ex.Message };
            }

            return new string[] { "Unable to verify ESE conversion" };
        }

        /// <summary>
        /// Returns false only when at least one selected account would not fit; the out values then
        /// name the largest such account and its server. A null argument or a failure fetching
        /// servers returns true with both outs empty. Each account is compared on its own against
        /// its server's free space, and the sizes are not summed.
        /// </summary>
        private bool VerifyConversionSpace(TreeModel model, TreeIter[] selection, out string largestAccName, out string storageServer)
        {
            largestAccName = string.Empty;
            storageServer = string.Empty;
            if (model == null || selection == null)
            {
                return true;
            }

            try
            {
                NSServiceXmlRPC nsService = GetNSServiceXmlRPC();
                // The End call right after Begin blocks until the server list arrives. Only
                // entries that have both "Ip" and "Port" are kept for matching.
                IAsyncResult ar = nsService.BeginGetStorageServers(null, null);
                List<XmlRpcStruct> servers = nsService.EndGetStorageServers(ar).Where(x => x.ContainsKey("Ip") && x.ContainsKey("Port")).ToList();

                List<Tuple<string, string, long>> failedAccounts = new List<Tuple<string, string, long>>();

                foreach (TreeIter itr in selection)
                {
                    try
                    {
                        string ip = (string)model.GetValue(itr, (int)ColumnIds.dataRecoveryIPPort);

                        // Matches the row's address against "Ip:Port" built from each server
                        // entry, ignoring case.
                        XmlRpcStruct accFSStatus = servers.FirstOrDefault(x => string.Format("{0}:{1}", x["Ip"], x["Port"]).Equals(ip, StringComparison.OrdinalIgnoreCase));
                        long accSize = (long)model.GetValue(itr, (int)ColumnIds.serverSize);
                        // Skips a row with a zero size, no matching server, or a DiskFree value
                        // that is missing or not numeric.
                        if (accSize == 0 || accFSStatus == null || !accFSStatus.ContainsKey("DiskFree") || !long.TryParse((string)accFSStatus["DiskFree"], out long ssFreeSpace))
                            continue; // the value seems to be either incorrectly recorded or missing

                        // The space needed is estimated at 110% of the account size, rounded up.
                        // Example: size 1000 gives 1100, so DiskFree 1050 fails and DiskFree 1200
                        // passes.
                        long possibleConversionSize = (long)Math.Ceiling(accSize * 1.1);
                        if (possibleConversionSize > ssFreeSpace)
                        {
                            string accountName = (string)model.GetValue(itr, (int)ColumnIds.accountName);
                            failedAccounts.Add(new Tuple<string, string, long>(ip, accountName, accSize));
                        }
                    }
                    catch (Exception) { } // serverSize column unavailable
                }

                if (failedAccounts.Count == 0) return true;
                // Picks the failing account with the largest size. OrderByDescending is stable, so
                // a tie keeps the first one in selection order.
                Tuple<string, string, long> largest = failedAccounts.OrderByDescending(x => x.Item3).First(); //largest account name
                storageServer = largest.Item1;
                largestAccName = largest.Item2;
            }
            catch (Exception) { return true; }
            return false;
        }

        /// <summary>
        /// Reads the StorageServer version into the ref argument and reports whether it meets
        /// minDirectSsVersion. A failed call returns false and leaves the argument unchanged.
        /// </summary>
        private bool CheckSsVersionForDR(string ipPort, ref Version version)
        {
            try
            {
                AccountServerInfo accServer = AccountServerManager.Instance.ActiveServer;
                FSServiceXmlRPC fsService = new FSServiceXmlRPC(ipPort, accServer.UserName, accServer.Password, accServer.ProxyUrl, false);

                XmlRpcStruct status = fsService.Status();
                version = new System.Version(status["Version"].ToString());
            }
            catch (Exception)
            {
                return false;
            }

            return version >= minDirectSsVersion;
        }

        /// <summary>
        /// Opens the web launch page for the first selected account in a browser. The account
        /// parameter is the URL-encoded path "group\account", for example "G1\acme".
        /// </summary>
        private void OnInstantDataShare(object sender, EventArgs e)
        {
            AccountServerInfo accServer = AccountServerManager.Instance.ActiveServer;

            if (accServer == null)
            {
                DialogUtils.ShowInfoDialog(MainWindow, "Could not determine AccountServer information");
                return;
            }

            TreeModel md;
            TreeIter[] itrs = Utils.GetSelectedItersAndModel(_groupSpecificTree, out md);

            if (itrs == null || itrs.Length == 0)  
                return;

            System.Version accServerVersion = new System.Version(accServer.Version);

            string accountName = (string)md.GetValue(itrs[0], (int)ColumnIds.accountName);
            TreeIter groupIter;
            // Without a selected group row the handler returns silently.
            if (!getSelectedGroupIter(out groupIter)) return;
            string groupIdentifier = (string)_currentGroupsStore.GetValue(groupIter, (int)ColumnIds.accountGroupIdentifier);

            string accountPath = groupIdentifier + "\\" + accountName;

            string brandId = ResMan.GetString("BrandId");
            string uri = "http://" + accServer.IpPort + "/WebLaunch.htm?agent=InstantData&account=" + Utils.UrlEncode(accountPath) + "&brand=" + Utils.UrlEncode(brandId);

            Utils.OpenInBrowser(uri);
        }

        /// <summary>
        /// Resolves the address the InstantData launcher should use, downloads the launcher for the
        /// first selected account, and starts it. Any error not handled inside is shown as an
        /// exception dialog.
        /// </summary>
        private void OnInstantDataOpen(object sender, EventArgs e)
        {
            try
            {
                AccountServerInfo accServer = AccountServerManager.Instance.ActiveServer;

                if (accServer == null)
                {
                    DialogUtils.ShowInfoDialog(MainWindow, "Could not determine AccountServer information");
                    return;
                }

                System.Version accServerVersion = new System.Version(accServer.Version);

                // These environment checks run only with the "beta" argument and an AccountServer
                // version above 16.7.25. Each one rejects, in order, an OS major version of 5 or
                // below, a 32-bit OS, and a .NET Framework older than the one the launcher needs.
                if (FrameworkContext.ArgsContains("beta") && accServerVersion > new System.Version(16, 7, 25))
                {
                    if (Environment.OSVersion.Version.Major <= 5)
                    {
                        DialogUtils.ShowErrorDialog(MainWindow, _RestoreAppName + " is not supported on this version of Windows.");
                        return;
                    }
                    if (!Environment.Is64BitOperatingSystem)
                    {
                        DialogUtils.ShowErrorDialog(MainWindow, _RestoreAppName + " is only supported on 64-bit operating systems.");
                        return;
                    }
                    if ((InstantDataHelper.GetLatestDotNetVersion()) < InstantDataHelper.DotNetFrameworkVersionRequiredByWebLaunch)
                    {
                        DialogUtils.ShowErrorDialog(MainWindow, string.Format("{0} needs .Net Framework {1} or later to run. Download it from the Microsoft website and try again.", _RestoreAppName, InstantDataHelper.DotNetFrameworkVersionRequiredByWebLaunch));
                        return;
                    }
                }

                TreeIter groupIter;
                if (!getSelectedGroupIter(out groupIter)) return;
                string groupIdentifier = (string)_currentGroupsStore.GetValue(groupIter, (int)ColumnIds.accountGroupIdentifier);

                TreeModel md;
                TreeIter[] itrs = Utils.GetSelectedItersAndModel(_groupSpecificTree, out md);

                if (itrs == null || itrs.Length == 0) 
                    return;

                string accountGuid = (string)md.GetValue(itrs[0], (int)ColumnIds.AccountGUID);
                if (accountGuid == null)
                    return;
                string accountName = (string)md.GetValue(itrs[0], (int)ColumnIds.accountName);
                string dataRecoveryIPPort = (string)md.GetValue(itrs[0], (int)ColumnIds.dataRecoveryIPPort);

                // When the StorageServer cannot be queried or is too old, the AccountServer
                // version decides. Below 7.14.122 the feature is refused. Below minDirectSsVersion
                // the AccountServer address is used instead. Otherwise the StorageServer address
                // is kept.
                if (!CheckSsVersionForDR(dataRecoveryIPPort, ref accServerVersion))
                {
                    try
                    {
                        NSServiceXmlRPC accsServer = new NSServiceXmlRPC(accServer.IpPort, accServer.UserName, accServer.Password, false);
                        XmlRpcStruct status = accsServer.Status();
                        accServerVersion = new System.Version(status["Version"].ToString());
                    }
                    catch (Exception)
                    {
                        // Fallback
                        accServerVersion = new System.Version(accServer.Version);
                    }

                    if (accServerVersion < new System.Version(7, 14, 122))//webrestapi is present in this ver
                    {
                        DialogUtils.ShowErrorDialog(MainWindow, "This version of the Storage Platform does not support " + _RestoreAppName + ". Consider upgrading to the latest release to access this feature.");
                        return;
                    }
                    else if (accServerVersion < minDirectSsVersion)
                    {
                        // Fallback to Influx Server for Data Recovery
                        dataRecoveryIPPort = accServer.IpPort;
                    }
                }

                // The download runs on a thread-pool task while WaitVisually is shown. The checks
                // below read the task's state after that, and task.Result blocks if the download
                // has not finished.
                var task = Task.Factory.StartNew(() => InstantDataHelper.DownloadInstantDataAgent(dataRecoveryIPPort, accountGuid, FrameworkContext.ArgsContains("beta")));
                new WaitVisually(task, MainWindow);

                if (task.IsFaulted)
                {
                    // A faulted task wraps its error in an AggregateException, so the inner
                    // exception is the one shown.
                    DialogUtils.ShowException(MainWindow, task.Exception.InnerException);
                    return;
                }

                var exePath = task.Result;
                var ExeFileExists = File.Exists(exePath);

                if (!ExeFileExists)
                {
                    DialogUtils.ShowErrorDialog(MainWindow, "InstantData launcher not found.");
                    return;
                }

                // Errors from starting the process get a plain error dialog of their own instead
                // of the outer exception dialog.
                try
                {
                    Process myProcess = new Process();
                    myProcess.StartInfo.FileName = exePath;
                    myProcess.Start();
                }
                catch (Exception e2)
                {
                    DialogUtils.ShowDialog(MainWindow, MessageType.Error, ButtonsType.Ok, e2.Message);
                }
            }
            catch (Exception ex)
            {
                DialogUtils.ShowException(MainWindow, ex);
            }
        }

        /// <summary>
        /// Collects the selected users and their current address, lets the user set or clear a
        /// temporary StorageServer address in a dialog, then applies the change to every selected
        /// user.
        /// </summary>
        private void OnSetFileServerIP(object sender, EventArgs e)
        {
            Logger.Info("OnSetFileServerIP");
            
            string ip = null;
            string port = null;
            bool useTemporaryIP = false;
            bool previousUseTemporaryIPValue;

            string groupIdentifier = null;
            string[] userGuids = null;
            TreeIter itr;
            if (getSelectedGroupIter(out itr))
            {
                groupIdentifier = (string)_currentGroupsStore.GetValue(itr, (int)ColumnIds.accountGroupIdentifier);

                string ipPortValue;

                string[] splits;
                ArrayList userGuidsAl = new ArrayList(); // For delta updates!

                _groupSpecificTree.Model.GetIterFirst(out itr);

                do
                {
                    // The walk covers every row and uses only the selected ones. A row whose
                    // address does not split into exactly two parts adds no ip or port, but its
                    // user GUID is still collected.
                    if (_groupSpecificTree.Selection.IterIsSelected(itr))
                    {
                        ipPortValue = (string)_groupSpecificTree.Model.GetValue(itr, (int)ColumnIds.dataRecoveryIPPort);

                        // This column (owner of the value) might not exist anymore sine we initialize the dialog with the mixed state. Hence maintaining a local reference until OK is pressed
                        useTemporaryIP = (bool)_groupSpecificTree.Model.GetValue(itr, (int)ColumnIds.UseTemporaryIPAddress);

                        splits = ipPortValue.Split(':');
                        if (splits.Length == 2)
                        {
                            // Below if/else blocks take care of the ip address combobox containing mixed values as well
                            if( ip == null )
                            {
                                ip = splits[0];
                            }
                            else if ( ip != string.Empty && ip != splits[0])
                            {
                                ip = string.Empty; // to be reset later
                            }

                            if (port == null)
                            {
                                // The port is taken from the first row that has one; later
                                // differing ports are ignored.
                                port = splits[1];
                            }
                        }

                        userGuidsAl.Add(_groupSpecificTree.Model.GetValue(itr, (int)ColumnIds.userGuid));
                    }
                } while (_groupSpecificTree.Model.IterNext(ref itr));



                userGuids = (string[])userGuidsAl.ToArray(typeof(string));
            }

            if (userGuids == null || userGuids.Length == 0)
            {
                return;
            }

            // Falls back to port 8443 when no selected row supplied a port.
            if (string.IsNullOrEmpty(port))
                port = "8443";
            // useTemporaryIP now holds the last selected row's flag. It is kept here to tell
            // whether the dialog changed anything.
            previousUseTemporaryIPValue = useTemporaryIP;
            if (FileServerAddressDialog.Execute("Temporarily override StorageServer address", ref ip, ref port, ref useTemporaryIP,
                                MainWindow))
            {
                // When the override was off before and is still off, there is nothing to send.
                if (!previousUseTemporaryIPValue && !useTemporaryIP) return;

                string ipPortText =  useTemporaryIP ? string.Format("{0}:{1}", ip, port) : string.Empty;
                try
                {
                    // On success a new temporary address is written into each selected row by user
                    // GUID. Clearing the override instead reloads the tree with OnRefresh, which
                    // picks up the values the server now holds.
                    if (updateUsersFSIP(groupIdentifier, userGuids, ipPortText))
                    {
                        // Update current UI even if the admin refreshes, since the users API which updates the live grid isn't
                        // a soft delete or soft update which deletes the row first and readds it. Rather it simply updates the values
                        if (useTemporaryIP)
                        {

                            _groupSpecificTree.Model.GetIterFirst(out itr);

                            do
                            {
                                if (_groupSpecificTree.Selection.IterIsSelected(itr))
                                {
                                    updateUserDetails(
                                        (string)_groupSpecificTree.Model.GetValue(itr, (int)ColumnIds.userGuid),
                                        (int)ColumnIds.dataRecoveryIPPort,
                                        ipPortText);

                                    updateUserDetails(
                                        (string)_groupSpecificTree.Model.GetValue(itr, (int)ColumnIds.userGuid),
                                        (int)ColumnIds.UseTemporaryIPAddress,
                                        useTemporaryIP);
                                }
                            } while (_groupSpecificTree.Model.IterNext(ref itr));
                        }
                        else
                            OnRefresh(_leftTree, null);
                    }
                }
                catch (Exception ex)
                {
                    DialogUtils.ShowException(MainWindow, ex);
                }
            }
        }

        private void OnSEConnect(object sender, System.EventArgs e)
        {
            // Connecting reuses the row-activation handler with no row path passed.
            OnGroupSpecificRowActivated(_groupSpecificTree, null);
        }

        /// <summary>
        /// Shows a colour selection dialog modally and destroys it once it closes.
        /// </summary>
        private static void OnColorOptions(object sender, System.EventArgs e)
        {
            Logger.Info("OnColorOptions");
            
            ColorSelectionDialog colorDialog = new ColorSelectionDialog(String.Empty);
            colorDialog.Run();
            colorDialog.Destroy();
        }

        /// <summary>
        /// Opens properties for the left tree's selected row: an Agent row opens user properties,
        /// and any other level opens group properties on the Admin page. With nothing selected
        /// nothing opens.
        /// </summary>
        private void OnProperties(object sender, System.EventArgs e)
        {
            try
            {
                TreeModel md; TreeIter itr;
                if (_leftTree.Selection.GetSelected(out md, out itr))
                {
                    Level currentSelectionLevel = (Level)(int)md.GetValue(itr, (int)ColumnIds.level);
                    switch (currentSelectionLevel)
                    {
                        case Level.Agent: DoUserProperties(); break;
                        default: DoGroupProperties(Enums.GroupDialoguePages.Admin); break;
                    }
                }
            }
            catch (Exception ex)
            {
                DialogUtils.ShowException(MainWindow, ex);
            }
        }

        /// <summary>
        /// Passes the request to the backup agents view's configure handler, with this view as the
        /// sender.
        /// </summary>
        private void DoUserProperties()
        {
            _BackupAgentsView.OnConfigure(this, new EventArgs());
        }
    }
}

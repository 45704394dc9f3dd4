/*
 * Drives the group-specific accounts grid and the actions started from it. One cell data function
 * styles every cell: it renumbers rows for striping when the sort order changes, picks warning,
 * sorted or stripe backgrounds, and hands text formatting to a per-column static helper that reads
 * one model column. Row activation and the start backup, scan and update handlers all call
 * GatherCurrentAgentInfo first, which fills the shared currAgent fields and the currAgentSettings
 * hashtable that later steps read. Activation then either opens the backup panel and adds a child
 * node to the left tree, or, for ESE clients, downloads and starts a WebLaunch executable. The
 * start handlers POST to an endpoint on each selected ESE client through a tunnel session, asking
 * for a password again on 401 replies.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Text;
using Gtk;
using NLog;
using com.garmevan.console.framework;
using com.garmevan.console.guiutil;
using com.garmevan.console.common;
using com.garmevan.rpc;

namespace com.garmevan.console.accountsview
{
    public partial class AccountsView : ViewPlugin
    {
        /// <summary>
        /// Cell data function shared by the group-specific columns, run for every cell GTK draws.
        /// GTK reuses cell renderers across rows, so each path below sets every colour it relies
        /// on; otherwise a cell would keep the previous row's styling.
        /// </summary>
        private void OnGroupSpecficTreeCellDraw(
          TreeViewColumn sender,
          CellRenderer c,
          TreeModel m,
          TreeIter i)
        {
            // After a re-sort, column 33 of each top-level row is rewritten with its 1-based
            // position (first row 1, second 2, and so on), which the striping below reads. The
            // flag is cleared so this pass runs once per sort change, not once per cell.
            if (this.sortOrderChanged)
            {
                TreeIter iter;
                if (m.GetIterFirst(out iter))
                {
                    uint num = 0;
                    do
                    {
                        ++num;
                        m.SetValue(iter, 33, num);
                    }
                    while (m.IterNext(ref iter));
                }
                this.sortOrderChanged = false;
            }
            // Cells lying below the visible height, or with no width, are skipped to save work,
            // except in the machine image column, which is always drawn.
            if (sender != this._groupSpecificTreeMachineImageCol)
            {
                Gdk.Rectangle cellArea = this._groupSpecificTree.GetCellArea(m.GetPath(i), sender);
                if (cellArea.Y > this._groupSpecificTree.VisibleRect.Height || cellArea.Width == 0)
                    return;
            }
            // cellRendererText is null for icon renderers, and that decides between the text
            // styling and the background-only paths below.
            CellRendererText cellRendererText = c as CellRendererText;
            // The totals row gets a grey background and white text. Its account column shows the
            // top-level row count minus the totals row itself, so 11 rows give "Total: 10".
            bool isTotalsRow = IsTotalsRow(m, i);
            if (isTotalsRow)
            {
                c.CellBackground = "#7F7F7F";
                if ((object)cellRendererText != null)
                {
                    cellRendererText.ForegroundGdk = white;
                    // Active, type and mirror cells are blanked on the totals row; every other
                    // column still reaches the formatters further down.
                    if ((object)sender == (object)this._groupSpecificTreeAccNameCol)
                        cellRendererText.Text = string.Format("Total: {0}", (object)(m.IterNChildren() - 1));
                    else if ((object)sender == (object)this._groupSpecificTreeActiveCol)
                        cellRendererText.Text = (string)null;
                    else if ((object)sender == (object)this._groupSpecificTreeTypeCol)
                        cellRendererText.Text = (string)null;
                    else if ((object)sender == (object)this._groupSpecificTreeMirrorEnabledCol)
                        cellRendererText.Text = (string)null;
                }
                else if ((object)sender == (object)this._groupSpecificTreeMachineImageCol)
                {
                    // On the totals row the only non-text renderer handled is the machine image
                    // column, whose first icon renderer is greyed to match.
                    GroupSpecificTwinIconColumn machineImageCol = this._groupSpecificTreeMachineImageCol as GroupSpecificTwinIconColumn;
                    machineImageCol.icon1.CellBackground = "#7F7F7F";
                }
            }
            else if ((object)cellRendererText != null)
            {
                // For ordinary text cells each warning that applies overwrites the previous one.
                // Over limit therefore beats an overdue backup, which beats the usage warning, and
                // the sorted or stripe colours apply only when nothing matched.
                bool highlighted = false;
                bool enabled = (bool)m.GetValue(i, 2);
                object lastBackup = m.GetValue(i, 14);
                long usedBytes = (long)m.GetValue(i, 10);
                uint rowNumber = (uint)m.GetValue(i, 33);
                float usagePercent = (float)m.GetValue(i, 22);
                // Accounts whose column 2 is false are drawn in the insensitive text colour.
                cellRendererText.ForegroundGdk = !enabled ? this._InsensitiveAccountTextColor : this._NormalTextColor;
                if ((double)usagePercent > (double)AppSettings.Instance.accLimitWarning)
                {
                    c.CellBackground = AppSettings.Instance.percAccountLimitColor;
                    highlighted = true;
                }
                int backupOverdue;
                // Only the last backup date column is checked, and only when a date is stored.
                // With daysWarning 7, a backup 8 whole days old gives Days 8, which is not below
                // 7, so it is flagged; one 6 days 23 hours old gives 6 and is not.
                if (lastBackup == null || (object)sender != (object)this._groupSpecificTreeLastBackupDateCol || DateTime.Now.Subtract(((DateTime)lastBackup).ToLocalTime()).Days < AppSettings.Instance.daysWarning)
                    backupOverdue = 0;
                else
                    backupOverdue = 1;
                if (backupOverdue != 0)
                {
                    c.CellBackground = AppSettings.Instance.daysBackupWarningColor;
                    highlighted = true;
                }
                // Column 1 holds the limit in megabytes and is widened to long before scaling, so
                // 100 becomes 104857600 bytes with no int overflow. The column 10 value is
                // compared against that byte count.
                int limitMb = (int)m.GetValue(i, 1);
                if (usedBytes > (long)limitMb * 1024L * 1024L)
                {
                    c.CellBackground = AppSettings.Instance.overLimitColor;
                    highlighted = true;
                }
                if (!highlighted && this._currentAccountsModel != null)
                {
                    int sortColumn;
                    SortType order;
                    ((TreeStore)this._currentAccountsModel).GetSortColumnId(out sortColumn, out order);
                    // The column the model is currently sorted by gets its own background, so the
                    // sort key stands out in every unhighlighted row.
                    if (sortColumn == sender.SortColumnId)
                    {
                        c.CellBackgroundGdk = this._SortedBackGroundColor;
                    }
                    else
                    {
                        // Even numbers from column 33 take the grid line colour and odd numbers
                        // the normal background, giving stripes that follow the current sort
                        // order.
                        if (rowNumber % 2U == 0U)
                        {
                            c.CellBackground = AppSettings.Instance.gridLinesColor;
                        }
                        else
                        {
                            c.CellBackgroundGdk = this._NormalBackGroundColor;
                        }
                    }
                }
            }
            else
            {
                // Non-text renderers in ordinary rows reset to the normal background. The machine
                // image column's second icon renderer is reset too, but only when it exists.
                c.CellBackgroundGdk = this._NormalBackGroundColor;
                if ((object)sender == (object)this._groupSpecificTreeMachineImageCol)
                {
                    GroupSpecificTwinIconColumn machineImageCol = this._groupSpecificTreeMachineImageCol as GroupSpecificTwinIconColumn;
                    if (machineImageCol.icon2 != null)
                    {
                        machineImageCol.icon2.CellBackgroundGdk = this._NormalBackGroundColor;
                    }
                }
            }
            // Status text is shortened before the per-column formatting, and only when the
            // renderer is a text renderer.
            if ((object)sender == (object)this._groupSpecificTreeStatusMessageCol && (object)cellRendererText != null)
            {
                cellRendererText.Text = com.garmevan.console.accountsview.AccountsView.TrimStatusMessage(cellRendererText.Text);
            }
            // Each column's text comes from a helper that reads its own model column; this method
            // sets no text for columns not listed here.
            if ((object)sender == (object)this._groupSpecificTreeMachineImageCol)
                OnTreeCellServerOrCompImageDraw(this._groupSpecificTreeMachineImageCol, m, i);
            else if ((object)sender == (object)this._groupSpecificTreePluginsCol)
                OnTreeCellPluginsDraw(cellRendererText, m, i);
            else if ((object)sender == (object)this._groupSpecificTreeLimitCol)
                AccountsView.OnTreeCellDataLimitDraw(cellRendererText, m, i);
            else if ((object)sender == (object)this._groupSpecificTreeFilesProtectedCol)
                AccountsView.OnTreeCellFilesProtectedDraw(cellRendererText, m, i);
            else if ((object)sender == (object)this._groupSpecificTreeFilesSelectedCol)
                AccountsView.OnTreeCellFilesSelectedDraw(cellRendererText, m, i);
            else if ((object)sender == (object)this._groupSpecificTreeOnDiskCol)
                AccountsView.OnTreeCellOnDiskDraw(cellRendererText, m, i);
            else if ((object)sender == (object)this._groupSpecificTreeCreateDateCol)
                AccountsView.OnTreeCellOnCreateDateDraw(cellRendererText, m, i);
            else if ((object)sender == (object)this._groupSpecificTreeLastBackupDateCol)
                AccountsView.OnTreeCellOnLastBackupDateDraw(cellRendererText, m, i);
            else if ((object)sender == (object)this._groupSpecificTreeDataSelectedCol)
                AccountsView.OnTreeCellDataSelectedDraw(cellRendererText, m, i);
            else if ((object)sender == (object)this._groupSpecificTreeDataProtectedCol)
                AccountsView.OnTreeCellDataProtectedDraw(cellRendererText, m, i);
            else if ((object)sender == (object)this._groupSpecificTreeDataProtectedAllCol)
                AccountsView.OnTreeCellDataProtectedAllDraw(cellRendererText, m, i);
            else if ((object)sender == (object)this._groupSpecificTreeDataProtectedDupCol)
                AccountsView.OnTreeCellDataProtectedDupDraw(cellRendererText, m, i);
            else if ((object)sender == (object)this._groupSpecificTreeSavingLocalSizeCol)
                AccountsView.OnTreeCellDataSavingLocalSizeDraw(cellRendererText, m, i);
            else if ((object)sender == (object)this._groupSpecificTreeSavingLocalPercCol)
                AccountsView.OnTreeCellDataSavingLocalPercDraw(cellRendererText, m, i);
            else if ((object)sender == (object)this._groupSpecificTreeSearchIndexedPerc)
                AccountsView.OnTreeCellSearchPercDraw(cellRendererText, m, i);
            else if ((object)sender == (object)this._groupSpecificTreeOverlimitCol)
                AccountsView.OnTreeCellOverlimitDraw(cellRendererText, m, i);
            else if ((object)sender == (object)this._groupSpecificTreeAccUsageCol)
                AccountsView.OnTreeCellAccUsagePercDraw(cellRendererText, m, i);
            else if ((object)sender == (object)this._groupSpecificTreeOnDiskFootprintCol)
                OnTreeCellOnDiskFootprintDraw(cellRendererText, m, i);
            else if ((object)sender == (object)this._groupSpecificTreeArchiveSizeCol)
                OnTreeCellArchiveSizeDraw(cellRendererText, m, i);
            else if ((object)sender == (object)this._groupSpecificTreeArchiveCountCol)
                OnTreeCellArchiveCountDraw(cellRendererText, m, i);
            else if ((object)sender == (object)this._groupSpecificTreeLastArchiveDateCol)
                OnTreeCellOnLastArchiveDateDraw(cellRendererText, m, i);
            else if ((object)sender == (object)this._groupSpecificTreeLastSearchDate)
                OnTreeCellOnLastSearchDateDraw(cellRendererText, m, i);
            // Byte-size formatters set their own foreground colour, so the totals row's white text
            // is applied again last to override them.
            if (!isTotalsRow || (object)cellRendererText == null)
                return;
            cellRendererText.ForegroundGdk = white;
        }

        /// <summary>
        /// Replaces each CRLF pair with a space and cuts anything longer than 80 characters to its
        /// first 80 plus "...", so a 120-character message returns 83 characters. Null, empty or
        /// whitespace-only input comes back unchanged, and a lone newline character is left in
        /// place.
        /// </summary>
        internal static string TrimStatusMessage(string text)
        {
            if (!string.IsNullOrWhiteSpace(text))
            {
                text = text.Replace("\r\n", " ");
                if (text.Length > 80)
                {
                    text = text.Substring(0, 80) + "...";
                }
            }
            return text;
        }

        /// <summary>
        /// Shows the float in column 22 with two decimals and a percent sign; for example, 12.5
        /// becomes "12.50 %" under an English culture.
        /// </summary>
        private static void OnTreeCellAccUsagePercDraw(CellRendererText c, TreeModel m, TreeIter i)
        {
            float num = (float)m.GetValue(i, 22);
            c.Text = string.Format("{0:N2} %", (object)num);
        }

        /// <summary>
        /// Walks a row and its following siblings depth first. The first Agent-level row in a
        /// sibling list has the current agent's RPC reset and is removed. The break then ends only
        /// that list, so the parent list keeps walking and may remove another Agent row in a
        /// different branch.
        /// </summary>
        private void UsersAccountsRemoveRecursive(TreeIter iter)
        {
            do
            {
                if ((Level)this._leftTreeStore.GetValue(iter, 2) == Level.Agent)
                {
                    if (this._BackupAgentsView.CurrentAgent != null)
                        this._BackupAgentsView.CurrentAgent.resetRpc();
                    this._leftTreeStore.Remove(ref iter);
                    break;
                }
                TreeIter iter1;
                if (this._leftTreeStore.IterChildren(out iter1, iter))
                    this.UsersAccountsRemoveRecursive(iter1);
            }
            while (this._leftTreeStore.IterNext(ref iter));
        }

        /// <summary>
        /// Starts the walk at the first top-level row; an empty left tree means there is nothing to
        /// remove.
        /// </summary>
        private void RemoveUsersAccountsFromLeftTree()
        {
            TreeIter iter;
            if (!this._leftTreeStore.GetIterFirst(out iter))
                return;
            this.UsersAccountsRemoveRecursive(iter);
        }

#pragma warning disable RCS1163
        /// <summary>
        /// Clears previously added agent rows, then acts on the first selected grid row only, since
        /// every path inside the loop ends with break. ESE accounts go to WebLaunch. Other accounts
        /// must pass a client version check, then open the backup panel and gain a child node under
        /// the selected left tree node.
        /// </summary>
        private void OnGroupSpecificRowActivated(object sender, RowActivatedArgs e)
        {
            this.RemoveUsersAccountsFromLeftTree();
            TreeIter iter;
            if (!this._groupSpecificTree.Model.GetIterFirst(out iter))
                return;
            do
            {
                if (this._groupSpecificTree.Selection.IterIsSelected(iter))
                {
                    this.currAgentIter = iter;
                    // GatherCurrentAgentInfo fills currAgentSettings and currUsername, which every
                    // later step reads. A missing right or a missing licence array stops the
                    // activation here.
                    if (!this.GatherCurrentAgentInfo(iter))
                        break;

                    if (string.Equals("ESE", (string)this.currAgentSettings["client"]))
                    {
                        this.OnConnectToESE((string)this.currAgentSettings["guid"]);
                        break;
                    }

                    string agentVersion = (string)this._groupSpecificTree.Model.GetValue(iter, 23 /*VERSION_FIELD_INDEX*/);
                    // Column 23 holds the client version. An empty value means the version is
                    // unknown, so the user must confirm before connecting.
                    if (agentVersion.Equals(string.Empty))
                    {
                        ResponseType responseType = DialogUtils.ConfirmDialog(this.MainWindow, string.Format("This appears to be a new account with no backups, as the client version of this account is currently unknown." + 
                            "\n\nConnecting to this account may result in unexpected behaviour if the client version is less than {0}."+ 
                            "\n\nConnect anyway?", (object)"4.4.1" /*BACKUPCLIENT_VERSION */));
                        if (responseType != ResponseType.Yes)
                            break;
                    }
                    else if (!this._BackupAgentsView.AgentVersionOk(agentVersion, ((string)this.currAgentSettings["client"])))
                    {
                        // The minimum version quoted in the message is picked by client type: SE
                        // accounts are told 4.4.1 and DL accounts 5.0.0.
                        var minVersion = this.currAgentSettings["client"].Equals("SE") ? "4.4.1" : this.currAgentSettings["client"].Equals("ESE") ? "17.7" : "5.0.0";
                        DialogUtils.ShowInfoDialog(this.MainWindow, string.Format("To use this feature the remote backup client needs to be at least v{0}. It is currently v{1}. ", minVersion, agentVersion), false);
                        break;
                    }

                    try
                    {
                        // An InitCancelledException ends the activation silently. Any other
                        // failure is shown to the user, and the panel is not opened.
                        this._BackupAgentsView.InitBackupPanel(this.currAgentSettings, this.MainWindow);
                    }
                    catch (InitCancelledException ex)
                    {
                        break;
                    }
                    catch (Exception ex)
                    {
                        DialogUtils.ShowException(this.MainWindow, ex, false);
                        break;
                    }
                    // Once the panel is initialised, the account is appended under the selected
                    // left tree node. The new node carries the licence-based icon name, the
                    // username, fixed level and flag values, and the group; that node is then
                    // expanded and the new child selected.
                    this._isBusy = false;
                    TreeIter iter1;
                    TreeModel model;
                    if (this._leftTree.Selection.GetSelected(out model, out iter1))
                    {
                        int[] licences = (int[])this._groupSpecificTree.Model.GetValue(iter, 9);
                        TreeIter treeIter = this._leftTreeStore.AppendValues(iter1, (object)GetUserAccountStockName(licences), (object)this.currUsername, (object)4, (object)true, (object)3, (object)this.currAgentSettings["group"]);
                        this._leftTree.ExpandRow(this._leftTreeStore.GetPath(iter1), true);
                        this._leftTree.Selection.SelectIter(treeIter);
                    }
                    // Both group notebooks are hidden so that only the backup agent panel shows.
                    this._noteBookGroupSummary.Hide();
                    this._noteBookGroupSpecific.Hide();
                    this._backupAgentsViewPanel.ShowAll();
                    this._BackupAgentsView.UpdateButtonVisibilities();
                    break;
                }
            }
            while (this._groupSpecificTree.Model.IterNext(ref iter));
        }

        /// <summary>
        /// Backup, scan and update all share CallEndpointOnClients. Only scan passes a minimum
        /// client version, which is used to explain a 404 reply.
        /// </summary>
        private void OnStartBackup(object sender, EventArgs ea)
        {
            CallEndpointOnClients("/api/v1/backups", "Backup");
        }

        private void OnStartScan(object sender, EventArgs ea)
        {
            CallEndpointOnClients("/api/v1/scans", "Scan", minScanClientVersion);
        }

        private void OnStartUpdate(object sender, EventArgs ea)
        {
            CallEndpointOnClients("/api/v1/updates", "Update");
        }

        /// <summary>
        /// Posts to the endpoint on each selected ESE client in turn. Non-ESE selections are
        /// skipped, and the notice about them is shown only once per call, however many there are.
        /// A client whose call returns true stops the remaining ones.
        /// </summary>
        private void CallEndpointOnClients(string endPoint, string task, System.Version minVersion = null)
        {
            var selectedTreeIterArray = Utils.GetSelectedItersAndModel((TreeView)this._groupSpecificTree, out TreeModel model);
            if (selectedTreeIterArray == null || selectedTreeIterArray.Length == 0)
            {
                return;
            }

            var eseOnlyNoticeShown = false;
            foreach (TreeIter outerIter in selectedTreeIterArray)
            {
                if (!_groupSpecificTree.Selection.IterIsSelected(outerIter))
                {
                    continue;
                }
                // currAgentIter and currAgentSettings are shared fields, so after the loop they
                // describe the last row processed.
                currAgentIter = outerIter;
                if (!GatherCurrentAgentInfo(outerIter))
                {
                    continue;
                }
                if (!currAgentSettings["client"].Equals("ESE"))
                {
                    if (eseOnlyNoticeShown)
                    {
                        continue;
                    }
                    DialogUtils.ShowInfoDialog(this.MainWindow, "This feature is only available on ESE clients.", false);
                    eseOnlyNoticeShown = true;
                    continue;
                }
                if (CallEndpointOnClient(currAgentSettings, endPoint, task, minVersion))
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Calls an HTTP POST endpoint on the remote client.
        /// </summary>
        /// <param name="agentSettings">Settings of the selected account</param>
        /// <param name="endPoint">Client's endpoint uri e.g /api/v1/backups or /api/v1/scans</param>
        /// <param name="task">Description of the endpoint e.g Backup or Scan, used in messages</param>
        /// <returns>true to stop calling the remaining selected clients, false to continue</returns>
        private bool CallEndpointOnClient(Hashtable agentSettings, string endPoint, string task, System.Version minVersion = null)
        {
            // The tunnel session fetched below supplies the host, the session header and the user
            // agent for every attempt.
            var ssa = new REST.SpServerApi(AccountServerManager.Instance.ActiveServer);
            string username = (string)agentSettings["account"];
            try
            {
                var guid = (String)agentSettings["guid"];

                Utils.ActivateBusyCursor(this.MainWindow);
                var session = ssa.GetTunnelSession(guid);
                string usr = null;
                string pss = null;
                var accountExists = false;
                // The first attempt sends the guid with an empty password, because pss is still
                // null. Each 401 reply prompts for a password and retries; cancelling the prompt
                // ends the loop and returns false.
                do
                {
                    try
                    {
                        var client = WebRequest.Create($"https://{session.Location}{endPoint}") as HttpWebRequest;
                        // A fresh connection group name per request keeps HttpWebRequest from
                        // reusing a pooled connection between attempts.
                        client.ConnectionGroupName = Guid.NewGuid().ToString();
                        client.Method = "POST";
                        client.Headers["session"] = session.Session;
                        // Basic authentication pairs the account guid, not the username, with the
                        // entered password.
                        client.Headers[HttpRequestHeader.Authorization] = $"Basic {Convert.ToBase64String(Encoding.ASCII.GetBytes(guid + ":" + pss))}";
                        client.UserAgent = session.ClientVersion;
                        WebResponse response = client.GetResponse();
                        Utils.DeactivateBusyCursor(this.MainWindow);
                        // On success the busy cursor is cleared before the dialog, and the
                        // response is closed before leaving the loop.
                        DialogUtils.ShowDialog(MainWindow, $"Remote {task} Queued", MessageType.Info, new string[] { "Ok" }, $"The remote {task} for account '{username}' will start shortly", false);
                        response.Close();
                        break;
                    }
                    catch (WebException ex) when ((ex.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        // Only a refused password asks again; any other failure goes to the catches below.
                        Utils.DeactivateBusyCursor(this.MainWindow);
                    }
                } while (AuthDialog.Execute($"Start Remote {task}", $"Password required to access remote Backup Client '{username}'", ref usr, ref pss, false, ref accountExists, this.MainWindow));
            }
            catch (WebException ex)
            {
                // Any WebException other than a 401 ends up here and returns false, so the next
                // selected client is still tried.
                Utils.DeactivateBusyCursor(this.MainWindow);
                if (ex.Response != null)
                {
                    HttpWebResponse response = (HttpWebResponse)ex.Response;
                    // A 404 lists remote access hints. When a minimum version was given and the
                    // stored version parses below it, a third hint is added: minimum 5.0 with
                    // version "4.9.2" adds it, while an empty or unparseable version does not.
                    if (response.StatusCode == HttpStatusCode.NotFound)
                    {
                        var checkClientVersion = "";
                        string clientVersion = (string)agentSettings["version"];
                        if (minVersion != null && !string.IsNullOrEmpty(clientVersion) && System.Version.TryParse(clientVersion, out System.Version version) && version < minVersion)
                        {
                            checkClientVersion = $"\r\n3. Make sure the Client is at least version {minVersion} to support the {task} task";
                        }
                        DialogUtils.ShowDialog(MainWindow, "Remote connection refused", MessageType.Error, new string[] { "Ok" }, $"We could not connect to the remote Client '{username}'.\r\n\r\n1. Check that the \"Remote Access\" setting is enabled on the Client\r\n2. Make sure the Client's service is started{checkClientVersion}", false);
                    }
                    else
                    {
                        DialogUtils.ShowDialog(MainWindow, "Remote connection refused", MessageType.Error, new string[] { "Ok" }, $"We could not connect to the remote Client '{username}'.\r\n\r\n{response.StatusDescription}", false);
                    }
                }
                else
                {
                    DialogUtils.ShowDialog(MainWindow, "Remote connection refused", MessageType.Error, new string[] { "Ok" }, $"We could not connect to the remote Client '{username}'.\r\n\r\n{ex.Message}", false);
                }
            }
            catch (System.Exception ex)
            {
                // Any other exception shows its message and returns true, stopping calls to the
                // remaining selected clients.
                Utils.DeactivateBusyCursor(this.MainWindow);
                DialogUtils.ShowDialog(MainWindow, "Remote connection refused", MessageType.Error, new string[] { "Ok" }, $"We could not connect to the remote Client '{username}'.\r\n\r\n{ex.Message}", false);
                return true;
            }
            // Success, a cancelled password prompt and web errors all reach this return of false.
            return false;
        }

        /// <summary>
        /// Starts the remote ESE client by downloading a WebLaunch executable for the account's
        /// tunnel session into the temp folder and running it. A too-old .NET Framework, or missing
        /// client, JRE or brand packages on the server, stops it before any download.
        /// </summary>
        private void OnConnectToESE(string accountGuid)
        {
            if (InstantDataHelper.GetLatestDotNetVersion() < InstantDataHelper.DotNetFrameworkVersionRequiredByWebLaunch)
            {
                DialogUtils.ShowErrorDialog(this.MainWindow, string.Format("The WebLaunch application needs .Net Framework {0} or later to run. Download it from the Microsoft website and try again.", InstantDataHelper.DotNetFrameworkVersionRequiredByWebLaunch));
                return;
            }

            try
            {
                var ssa = new REST.SpServerApi(AccountServerManager.Instance.ActiveServer);
                var session = ssa.GetTunnelSession(accountGuid);

                if (string.IsNullOrEmpty(session.ClientUri) || string.IsNullOrEmpty(session.JreUri) || string.IsNullOrEmpty(session.BrandUri))
                {
                    DialogUtils.ShowDialog(MainWindow, "ESE Client not available", MessageType.Warning, new string[] { "Ok" }, "Please install the ESE ClientUpdate v" + session.ClientVersion + " and BrandUpdate on the Storage Platform.", false);
                    return;
                }

                AccountServerInfo activeServer = AccountServerManager.Instance.ActiveServer;
                // The download goes through the proxy URL only when the active server proxies via
                // the account server, the proxy is not disabled and a proxy URL is set. Otherwise
                // it goes straight to the session location.
                var activeProxy = activeServer != null && activeServer.ProxySsViaAs && !activeServer.ProxyDisabled && !string.IsNullOrEmpty(activeServer.ProxyUrl);
                Uri downloaderUri = (activeProxy) ? new Uri($"https://{activeServer.ProxyUrl}/api/agents/weblaunch?agent=RemoteClient&session={Utils.UrlEncode(session.Session)}") :
                                                      new Uri($"https://{session.Location}/api/agents/weblaunch?agent=RemoteClient&session={Utils.UrlEncode(session.Session)}");

                HttpWebRequest http = WebRequest.Create(downloaderUri) as HttpWebRequest;
                http.UserAgent = UserAgentInfo.Instance.ToString();

                // Download the WebLaunch installer as a temp file
                var exeFile = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "RemoteClient." + session.Location.Replace(':', '_') + "." + session.Session + ".exe");

                // The temp file name embeds whichever host is used, proxy or session location,
                // plus the session. Colons are replaced by underscores because a host:port pair is
                // not valid in a Windows file name.
                if (activeProxy)
                {
                    var exeFileProxyUrl = activeServer.ProxyUrl.Replace(':', '_');
                    exeFile = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "RemoteClient." + exeFileProxyUrl + "." + session.Session + ".exe");
                }

                // A file left from the same session is deleted, so the new download fully replaces
                // it.
                if (System.IO.File.Exists(exeFile))
                    System.IO.File.Delete(exeFile);

                using (HttpWebResponse response = (HttpWebResponse)http.GetResponse())
                {
                    using (System.IO.FileStream fileStream = new System.IO.FileStream(exeFile, System.IO.FileMode.Create, System.IO.FileAccess.Write))
                    {
                        // The whole body is written and both streams are disposed before the
                        // process is started.
                        REST.Base.CopyTo(response.GetResponseStream(), fileStream, response.ContentLength); // no progress
                    }
                }

                var process = new System.Diagnostics.Process();
                process.StartInfo.FileName = exeFile;
                process.StartInfo.Arguments = ProxyHelper.GetWebLaunchArgs();
                // A start failure gets its own message, which names the downloader rather than the
                // connection.
                try
                {
                    process.Start();
                }
                catch (Exception ex)
                {
                    DialogUtils.ShowDialog(MainWindow, "WebLaunch", MessageType.Error, new string[] { "Ok" }, "Could not start the WebLaunch downloader application: " + ex.Message, false);
                    return;
                }
            }
            catch (WebException ex)
            {
                // A 404 gives the remote access hints; any other status shows its description.
                if (ex.Response != null)
                {
                    HttpWebResponse response = (HttpWebResponse)ex.Response;
                    if (response.StatusCode == HttpStatusCode.NotFound)
                    {
                        DialogUtils.ShowDialog(MainWindow, 
                            "Remote connection refused", 
                            MessageType.Error, 
                            new string[] { "Ok" }, 
                            "We could not connect to the remote Client.\r\n\r\n1. Check that the \"Remote Access\" setting is enabled on the Client\r\n2. Make sure the Client's service is started", 
                            false);
                    }
                    else
                    {
                        DialogUtils.ShowDialog(MainWindow, "Remote connection refused", MessageType.Error, new string[] { "Ok" }, "We could not connect to the remote Client.\r\n\r\n" + response.StatusDescription, false);
                    }
                }
            }
            catch (Exception ex)
            {
                DialogUtils.ShowDialog(MainWindow, "Remote connection refused", MessageType.Error, new string[] { "Ok" }, "We could not connect to the remote Client.\r\n\r\n" + ex.Message, false);
            }
        }
#pragma warning restore RCS1163

        /// <summary>
        /// Loads the selected grid row into the shared currAgent fields. It returns false when the
        /// user lacks the group.SE_Login right or the row has no licence array in column 9; in that
        /// case currAgentSettings keeps its previous value.
        /// </summary>
        private bool GatherCurrentAgentInfo(TreeIter iter)
        {
            if (!AccountServerManager.ActiveUserHasRight("group.SE_Login"))
            {
                return false;
            }

            this.currAgentLicences = (int[])this._groupSpecificTree.Model.GetValue(iter, 9);
            if (this.currAgentLicences == null)
                return false;

            // The group comes from column 5 of the selected left tree node and stays empty when
            // nothing is selected there.
            this.currSelectedGroup = string.Empty;
            TreeIter iter1;
            if (this._leftTree.Selection.GetSelected(out iter1))
                this.currSelectedGroup = (string)this._leftTreeStore.GetValue(iter1, 5);
            this.currUsername = (string)this._groupSpecificTree.Model.GetValue(iter, 0);

            var hashtable = new Hashtable();

            // Licence 3 wins over licence 0: {0, 3} gives "ESE", {0} gives "DL", and anything
            // else, including an empty array, gives "SE".
            var clientType = Array.IndexOf(this.currAgentLicences, 3) > -1 ? "ESE" :
                             Array.IndexOf(this.currAgentLicences, 0) > -1 ? "DL" :
                             "SE";
            // The remote calls above read the client, guid, account and version keys by name, so
            // renaming a key breaks them. The rpcport is fixed at 9091 rather than taken from the
            // row.
            hashtable.Add((object)"client", (object)clientType);
            hashtable.Add((object)"fromip", this._groupSpecificTree.Model.GetValue(iter, 12));
            hashtable.Add((object)"rpcport", (object)"9091");
            hashtable.Add((object)"account", (object)this.currUsername);
            hashtable.Add((object)"group", (object)this.currSelectedGroup);
            hashtable.Add((object)"fsIP", this._groupSpecificTree.Model.GetValue(iter, 11));
            hashtable.Add((object)"acclimit", this._groupSpecificTree.Model.GetValue(iter, 1));
            hashtable.Add((object)"lastbacktime", this._groupSpecificTree.Model.GetValue(iter, 14));
            hashtable.Add((object)"dataselected", this._groupSpecificTree.Model.GetValue(iter, 15));
            hashtable.Add((object)"filesselected", this._groupSpecificTree.Model.GetValue(iter, 6));
            hashtable.Add((object)"accusage", this._groupSpecificTree.Model.GetValue(iter, 22));
            hashtable.Add((object)"arccount", this._groupSpecificTree.Model.GetValue(iter, 5));
            hashtable.Add((object)"guid", this._groupSpecificTree.Model.GetValue(iter, 27));
            hashtable.Add((object)"version", this._groupSpecificTree.Model.GetValue(iter, 23));
            // Every licence above 1 becomes a plugin name, so licence 3 adds a plugin entry as
            // well as setting the ESE client type. Licences 0 and 1 are skipped.
            var pluginNames = new System.Collections.Specialized.StringCollection();
            int[] agentLicences = this.currAgentLicences;
            for (int index = 0; index < agentLicences.Length; ++index)
            {
                int num = agentLicences[index];
                if (num > 1)
                    pluginNames.Add(AccountsView.PluginDefinitions.PluginConstToString(num));
            }
            hashtable.Add((object)"plugins", (object)pluginNames);
            this.currAgentSettings = hashtable;
            return true;
        }

        /// <summary>
        /// On-disk size is the sum of columns 4 and 21. Like the other byte-size cells, it shows a
        /// formatted size coloured by magnitude, and a total of zero or less shows empty text.
        /// </summary>
        private static void OnTreeCellOnDiskDraw(CellRendererText c, TreeModel m, TreeIter i)
        {
            long num = (long)m.GetValue(i, 4) + (long)m.GetValue(i, 21);
            if (num > 0L)
            {
                c.Text = ByteFormatter.BytesToString(num);
                c.Foreground = ByteFormatter.BytesToColor(num);
            }
            else
                c.Text = string.Empty;
        }

        private static void OnTreeCellDataLimitDraw(CellRendererText c, TreeModel m, TreeIter i)
        {
            // Column 1 is megabytes, so 500 becomes 524288000 bytes; the long literal makes the
            // product 64-bit.
            long num = (int)m.GetValue(i, 1) * 1048576L;
            if (num > 0L)
            {
                c.Text = ByteFormatter.BytesToString(num);
                c.Foreground = ByteFormatter.BytesToColor(num);
            }
            else
                c.Text = string.Empty;
        }

        /// <summary>
        /// Data selected in column 15 follows the same positive-only rule.
        /// </summary>
        private static void OnTreeCellDataSelectedDraw(CellRendererText c, TreeModel m, TreeIter i)
        {
            long num = (long)m.GetValue(i, 15);
            if (num > 0L)
            {
                c.Text = ByteFormatter.BytesToString(num);
                c.Foreground = ByteFormatter.BytesToColor(num);
            }
            else
                c.Text = string.Empty;
        }

        private static void OnTreeCellDataProtectedDraw(CellRendererText c, TreeModel m, TreeIter i)
        {
            long num = (long)m.GetValue(i, 16);
            if (num > 0L)
            {
                c.Text = ByteFormatter.BytesToString(num);
                c.Foreground = ByteFormatter.BytesToColor(num);
            }
            else
                c.Text = string.Empty;
        }

        /// <summary>
        /// Columns 29 and 30 use the same rule: only positive sizes are shown.
        /// </summary>
        private static void OnTreeCellDataProtectedAllDraw(CellRendererText c, TreeModel m, TreeIter i)
        {
            long num = (long)m.GetValue(i, 29);
            if (num > 0L)
            {
                c.Text = ByteFormatter.BytesToString(num);
                c.Foreground = ByteFormatter.BytesToColor(num);
            }
            else
                c.Text = string.Empty;
        }

        private static void OnTreeCellDataProtectedDupDraw(CellRendererText c, TreeModel m, TreeIter i)
        {
            long num = (long)m.GetValue(i, 30);
            if (num > 0L)
            {
                c.Text = ByteFormatter.BytesToString(num);
                c.Foreground = ByteFormatter.BytesToColor(num);
            }
            else
                c.Text = string.Empty;
        }

        /// <summary>
        /// Unlike the other size cells, zero is still formatted here.
        /// </summary>
        private static void OnTreeCellDataSavingLocalSizeDraw(CellRendererText c, TreeModel m, TreeIter i)
        {
            long num = (long)m.GetValue(i, 31);
            c.Text = ByteFormatter.BytesToString(num);
            c.Foreground = ByteFormatter.BytesToColor(num);
        }

        /// <summary>
        /// Only a decimal value is shown, with two places; any other type, including null, leaves
        /// the cell empty.
        /// </summary>
        private static void OnTreeCellDataSavingLocalPercDraw(CellRendererText c, TreeModel m, TreeIter i)
        {
            object obj = m.GetValue(i, 32);
            if (obj is Decimal)
                c.Text = string.Format("{0:N2} %", obj);
            else
                c.Text = string.Empty;
        }

        /// <summary>
        /// The whole-number percentage from column 41 is shown only when column 40 holds a
        /// DateTime; otherwise the cell is blank.
        /// </summary>
        private static void OnTreeCellSearchPercDraw(CellRendererText c, TreeModel m, TreeIter i)
        {
            object obj = m.GetValue(i, 41);
            if (m.GetValue(i, 40) is DateTime)
                c.Text = string.Format("{0:N0} %", obj);
            else
                c.Text = string.Empty;
        }

        /// <summary>
        /// Zero or less sets the text to null, not to the empty string used by most other size
        /// cells.
        /// </summary>
        private static void OnTreeCellOverlimitDraw(CellRendererText c, TreeModel m, TreeIter i)
        {
            long num = (long)m.GetValue(i, 10);
            if (num > 0L)
            {
                c.Text = ByteFormatter.BytesToString(num);
                c.Foreground = ByteFormatter.BytesToColor(num);
            }
            else
                c.Text = (string)null;
        }

        /// <summary>
        /// File counts use digit grouping, so 1234567 shows as "1,234,567" under an English
        /// culture.
        /// </summary>
        private static void OnTreeCellFilesSelectedDraw(CellRendererText c, TreeModel m, TreeIter i)
        {
            long num = (long)m.GetValue(i, 6);
            c.Text = num.ToString("N0");
        }

        private static void OnTreeCellFilesProtectedDraw(CellRendererText c, TreeModel m, TreeIter i)
        {
            long num = (long)m.GetValue(i, 8);
            c.Text = num.ToString("N0");
        }

        /// <summary>
        /// Stored dates are converted to local time before display, and a missing date clears the
        /// text.
        /// </summary>
        private static void OnTreeCellOnCreateDateDraw(CellRendererText c, TreeModel m, TreeIter i)
        {
            object obj = m.GetValue(i, 13);
            if (obj != null)
            {
                DateTime dateTime = (DateTime)obj;
                dateTime = dateTime.ToLocalTime();
                c.Text = dateTime.ToString();
            }
            else
                c.Text = (string)null;
        }

        /// <summary>
        /// The same rule applies to the last backup date in column 14, which the overdue check in
        /// the cell data function also reads.
        /// </summary>
        private static void OnTreeCellOnLastBackupDateDraw(CellRendererText c, TreeModel m, TreeIter i)
        {
            object obj = m.GetValue(i, 14);
            if (obj != null)
            {
                DateTime dateTime = (DateTime)obj;
                dateTime = dateTime.ToLocalTime();
                c.Text = dateTime.ToString();
            }
            else
                c.Text = (string)null;
        }
    }
}

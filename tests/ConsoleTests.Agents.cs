/*
 * Drives the console's Backup Agents view, and the agent tabs opened from the accounts view,
 * against the agents served by App.Server. Each step is checked two ways: through the UI helpers,
 * and through either App.Server's call log or a fresh XML-RPC client talking to the agent.
 * AgentsConnectTo walks the accounts tree down to an account and opens its agent. AgentsEventually
 * polls a condition and adds diagnostics to the failure message, while AgentsCalls and AgentsAsked
 * count successful entries in App.Server.Calls. The Order values chain the tests: later ones reuse
 * the agent tab, selections and backups left by earlier ones, and several asserts count calls from
 * the start of the run, so reordering the tests changes their results.
 */
using System.Linq;
using System.Net;
using System.Net.Sockets;
using com.garmevan.rpc;
using Xunit;

namespace tests
{
    /// <summary>
    /// The backup agents view (012) with the stand-in's agent of bluebird-web, opened from the
    /// accounts view's account list as the program joins them, and shown in the accounts view; and
    /// the view of its own ("Backup Agents"), which lists the agents that answer its broadcast.
    /// </summary>
    public partial class ConsoleTests
    {
        /// <summary>
        /// Title of the connect dialog; tests wait for it, type into it, click in it and check that
        /// it has closed.
        /// </summary>
        private const string AgentsConnect = "Connect to Backup Client";

        /// <summary>
        /// Host and port of the web account's agent, in host:port form. Single throws unless
        /// App.Server reports exactly one address for that name.
        /// </summary>
        private static string AgentsAddress => App.Server.ServerAddresses("agent-bluebird-web").Single();

        /// <summary>The agent's own view of what the console set, read over its XML-RPC with its own login.</summary>
        private static BackupSelectionRpc AgentsDirect()
        {
            // Each call builds a new client and logs in with the agent's own credentials, so
            // assertions read what the agent itself holds after the console acted.
            var agent = new BackupSelectionRpc("https://" + AgentsAddress + "/RPC2", "agent", "agent");
            agent.login();
            return agent;
        }

        /// <summary>
        /// Counts log entries ending in a space, the call name and OK. For example, an entry ending
        /// " selection.setFolderSelection OK" counts for "selection.setFolderSelection". The
        /// leading space stops a longer name that merely ends with the call name from matching, and
        /// failed calls are not counted.
        /// </summary>
        private static int AgentsCalls(string call) => App.Server.Calls.Count(c => c.EndsWith(" " + call + " OK"));

        /// <summary>A stand-in agent as the view lists it: its name and the port its answer names.</summary>
        private static string AgentsListedAs(string agent) => agent + " " + App.Server.ServerAddresses(agent).Single().Split(':')[1];

        /// <summary>The discovery requests of the console's view that the stand-in has answered.</summary>
        private static int AgentsAsked() => App.Server.Calls.Count(c => c.StartsWith("- RSVP ") && c.EndsWith(":" + UI.AgentsReplyPort() + " OK"));

        /// <summary>
        /// Waits only for the web agent's entry, then expects the sql agent to be listed as well.
        /// The failure text shows what was listed when the call was made, because the string is
        /// built before polling starts.
        /// </summary>
        [Fact, Order(600)]
        public void AgentsViewListsTheAgentsThatAnswerItsBroadcast()
        {
            UI.ProgressShowView("Backup Agents");
            // The toolbar items are compared as an ordered sequence, so their order matters as
            // well as their names.
            Assert.Equal(new[] { "Refresh", "Configure", "Backup", "Restore", "Summary" }, UI.AgentsToolbarItems());
            AgentsEventually(() => UI.AgentsListed().Contains(AgentsListedAs("agent-bluebird-web")), "the agents' answers among " + string.Join("|", UI.AgentsListed()));
            Assert.Contains(AgentsListedAs("agent-bluebird-sql"), UI.AgentsListed());
        }

        [Fact, Order(601)]
        public void AgentsAnAccountsAgentOpensWithItsSummaryDrivesAndBackups()
        {
            // Opens the agent tab that the later tests up to Order 615 use without reconnecting.
            AgentsConnectTo("bluebird-web", AgentsAddress);
            // Exactly one drive fetch is expected, because this is the first agent opened in the
            // run and AgentsCalls counts from the start of the log.
            AgentsEventually(() => AgentsCalls("selection.getFilesystemRoots") == 1, "the drives");
            // the tabs are shown once all of them are filled
            AgentsEventually(() => UI.AgentsTabLabels().Contains("Customers\\Bluebird"), "the summary");
            // The labels are read once, after the wait shows they are filled, and then checked for
            // the operating system.
            string summary = UI.AgentsTabLabels();
            Assert.Contains("Linux", summary);
            // The backup dates are expected to be fetched exactly once while the tab opens.
            Assert.Equal(1, AgentsCalls("backupclient.getDates"));
        }

        /// <summary>
        /// Opens an account's agent of Bluebird as the program joins them: the account list's
        /// "Connect to Backup Client..." on the account, the agent's port typed in.
        /// </summary>
        private static void AgentsConnectTo(string account, string address)
        {
            // The accounts view is shown first, so this helper works from whatever view the
            // previous test left open.
            UI.AccountsShowView();
            // The leading spaces are part of the expected node text, so the match holds only at
            // that indentation.
            AgentsEventually(() => UI.AccountsNodes().Contains("  Customers"), "the collections");
            UI.AccountsSelectNodeNow("Storage Platform", "Customers");
            AgentsEventually(() => UI.AccountsNodes().Contains("    Bluebird"), "the groups of Customers");
            UI.AccountsSelectNodeNow("Storage Platform", "Customers", "Bluebird");
            AgentsEventually(() => UI.AccountsRows(0).Contains(account), "the accounts of Bluebird");
            UI.AccountsSelectAccounts(account);
            UI.AccountsDo("ConnectToSE");
            // The first window after the action decides the path: either the connect dialog at
            // once, or a question that must be answered before the dialog appears.
            string first = UI.WaitForNewWindowAfter();
            if (first != AgentsConnect)
            {
                // the account list knows no client version yet: the console asks first
                Assert.Contains("client version of this account is currently unknown", UI.Labels(first));
                UI.Click(first, "Yes");
                UI.WaitForWindow(AgentsConnect);
            }
            UI.Type(AgentsConnect, "Port:", address.Split(':')[1]);
            UI.Click(AgentsConnect, "OK");
            UI.WaitForNoWindow(AgentsConnect);
        }

        /// <summary>Eventually, telling on failure the windows open and the text of an error shown.</summary>
        private static void AgentsEventually(System.Func<bool> condition, string what) =>
            Eventually(condition, what, () =>
            {
                // The windows are read once, so the Error check and the label read below use the
                // same snapshot.
                string[] windows = UI.Windows();
                // Appends the open windows, the Error window's labels when one is open, and the
                // six newest server calls, newest first because of Reverse.
                return "; windows: " + string.Join(", ", windows) + (windows.Contains("Error") ? ": " + UI.Labels("Error") : "")
                       + "; last calls: " + string.Join(" | ", App.Server.Calls.Reverse().Take(6));
            });

        /// <summary>
        /// Widget names passed to the UI helpers: the backup selection panel, its folder tree and
        /// its file list.
        /// </summary>
        private const string AgentsSelection = "backupPanel", AgentsFolders = "_backupTree", AgentsFiles = "_backupFilesTree";

        /// <summary>Opens a folder of the backup selection tree (a path of row texts), waiting for each level to be fetched.</summary>
        private static void AgentsOpenFolder(params string[] texts) =>
            AgentsEventually(() => UI.AgentsOpen(AgentsSelection, AgentsFolders, texts), string.Join("\\", texts) + " among " + string.Join("|", UI.AgentsRows(AgentsSelection, AgentsFolders)));

        /// <summary>
        /// Relies on the agent tab that the previous test left open; no connect happens here.
        /// </summary>
        [Fact, Order(602)]
        public void AgentsAFolderIsBrowsedAndIncludedFromItsMenu()
        {
            UI.AgentsShowTab("Backup Selection");
            AgentsOpenFolder("bluebird-web", "C:", "Projects", "site");
            // The file list fills separately from the tree, so it is polled for a known file
            // before the menu is used.
            AgentsEventually(() => UI.AgentsRows(AgentsSelection, AgentsFiles).Contains("style.css"), "the files of C:\\Projects\\site");
            UI.AgentsTreeMenu(AgentsSelection, AgentsFolders);
            UI.AgentsMenu(false, "Include");
            // Exactly one setFolderSelection is expected, because this is the first selection
            // change in the run.
            AgentsEventually(() => AgentsCalls("selection.setFolderSelection") == 1, "the folder included");
            // Read back from the agent itself: an S in the folder's attribs string is what this
            // test takes as included.
            Assert.Contains("S", (string)AgentsDirect().getFolderAttributes(@"C:\Projects\site")["attribs"]);
        }

        [Fact, Order(603)]
        public void AgentsSettingsKeepEachExcludedFolderLineAsItsOwnEntry()
        {
            UI.AgentsAction("Configure");
            UI.WaitForWindow("Backup agent properties");
            UI.AgentsPage("Backup agent properties", "Global Filters");
            UI.AgentsTick("Backup agent properties", "Exclude these folders:", true);
            // A newline separates the two folders in text field 1. The agent must receive two
            // folder= entries, not one entry that contains a newline.
            UI.AgentsTypeText("Backup agent properties", 1, "AppData\nTemp");
            UI.Click("Backup agent properties", "OK");
            UI.WaitForNoWindow("Backup agent properties");
            AgentsEventually(() => AgentsCalls("service.setAllSettings") == 1, "the saved settings");
            var excluded = ((System.Collections.IList)AgentsDirect().getAllSettings()["excluded"]).Cast<string>();
            // Only folder= entries are compared, and they are sorted first, so other excluded
            // kinds and the agent's own ordering do not affect the result.
            Assert.Equal(new[] { "folder=AppData", "folder=Temp" }, excluded.Where(e => e.StartsWith("folder=")).OrderBy(e => e));
        }

        [Fact, Order(604)]
        public void AgentsVersionCheckComparesPartByPartPerClient()
        {
            // Each line pins one version and client pair. 4.9.9 is refused for DL while 5.0.0-3
            // passes despite its dash suffix. 4.10 passes for SE, 17.6.9 is refused for ESE, the
            // non-numeric dev passes for SE, and 99 is refused for CB.
            Assert.False(UI.AgentsVersionOk("4.9.9", "DL"));
            Assert.True(UI.AgentsVersionOk("5.0.0-3", "DL"));
            Assert.True(UI.AgentsVersionOk("4.10", "SE"));
            Assert.False(UI.AgentsVersionOk("17.6.9", "ESE"));
            Assert.True(UI.AgentsVersionOk("dev", "SE"));
            Assert.False(UI.AgentsVersionOk("99", "CB"));
        }

        [Fact, Order(605)]
        public void AgentsAFileIsExcludedByARightClickOnItsIcon()
        {
            UI.AgentsShowTab("Backup Selection");
            AgentsOpenFolder("bluebird-web", "C:", "Projects", "site");
            AgentsEventually(() => UI.AgentsRows(AgentsSelection, AgentsFiles).Contains("style.css"), "the files of C:\\Projects\\site");
            // The exclusion is made by clicking the style.css row of the file list with the two
            // numeric arguments the helper takes; no menu is involved.
            UI.AgentsClickRow(AgentsSelection, AgentsFiles, "style.css", 0, 3);
            AgentsEventually(() => AgentsCalls("selection.setFileListSelection") == 1, "the file excluded");
            // Maps each file name to the usersel value the agent reports. The casts throw if a
            // field has another type, which fails the test.
            var files = AgentsDirect().getFiles(@"C:\Projects\site").Cast<System.Collections.IDictionary>().ToDictionary(f => (string)f["name"], f => (int)f["usersel"]);
            // The clicked file reads 2 while the untouched index.html stays at 0, showing that
            // only one file changed.
            Assert.Equal(2, files["style.css"]);
            Assert.Equal(0, files["index.html"]);
        }

        [Fact, Order(606)]
        public void AgentsANameFilterIsDefinedOnlyWhenFilledAndApplied()
        {
            const string define = "Define new filter";
            UI.AgentsShowTab("Backup Selection");
            // Opens a deeper folder than the earlier tests, so the new filter is tied to a folder
            // that has no selection yet.
            AgentsOpenFolder("bluebird-web", "C:", "Users", "ann", "Pictures");
            UI.AgentsTreeMenu(AgentsSelection, AgentsFolders);
            UI.AgentsMenu(true, "Filters", "New Filter...");
            UI.WaitForWindow(define);
            UI.SetMember(define, "entFilterName.Text", "Images");
            // With a name but no pattern, OK stays insensitive, so a half-filled dialog cannot
            // define a filter.
            Assert.False(UI.Sensitive(define, "OK"));
            UI.SetMember(define, "entFilter.Text", "*.jpg");
            UI.Click(define, "OK");
            UI.WaitForNoWindow(define);
            AgentsEventually(() => AgentsCalls("selection.addFilterSpec") == 1, "the filter defined");
            UI.AgentsTreeMenu(AgentsSelection, AgentsFolders);
            // The defined filter appears as its own item under Filters; picking it applies the
            // filter to the folder.
            UI.AgentsMenu(true, "Filters", "Images");
            AgentsEventually(() => AgentsCalls("selection.applyFilter") == 1, "the filter applied");
            // The agent's filter attribute for that folder must name the applied filter.
            Assert.Equal("Images", AgentsDirect().getFolderAttributes(@"C:\Users\ann\Pictures")["filter"]);
        }

        [Fact, Order(607)]
        public void AgentsANetworkVolumeIsAddedAndRemoved()
        {
            const string add = "Adding network volume";
            UI.AgentsShowTab("Backup Selection");
            AgentsOpenFolder("bluebird-web");
            UI.AgentsTreeMenu(AgentsSelection, AgentsFolders);
            UI.AgentsMenu(true, "Add Network Volume");
            UI.WaitForWindow(add);
            // Typed in mixed case; the agent and the tree report the volume differently, as the
            // checks below show.
            UI.Type(add, "Network volume in UNC format (ex. \\\\server\\share):", @"\\NAS\Share");
            UI.Click(add, "OK");
            UI.WaitForNoWindow(add);
            AgentsEventually(() => UI.AgentsRows(AgentsSelection, AgentsFolders).Any(r => r.Trim().StartsWith(@"\\")), "the volume in the tree");
            // The agent lists the root in lower case with a trailing backslash. The tree row
            // compared below has no trailing backslash.
            Assert.Contains(@"\\nas\share\", AgentsDirect().getFilesystemRoots().Cast<System.Collections.IDictionary>().Select(r => (string)r["name"]));

            // Rows are trimmed because they can carry leading spaces. The first row starting with
            // two backslashes is the volume.
            string volume = UI.AgentsRows(AgentsSelection, AgentsFolders).First(r => r.Trim().StartsWith(@"\\")).Trim();
            Assert.Equal(@"\\nas\share", volume);
            AgentsOpenFolder("bluebird-web", volume);
            UI.AgentsTreeMenu(AgentsSelection, AgentsFolders);
            UI.AgentsMenu(true, "Remove Network Volume");
            // Polls the agent, logging in afresh on each try, until no root name starts with two
            // backslashes.
            AgentsEventually(() => !AgentsDirect().getFilesystemRoots().Cast<System.Collections.IDictionary>().Any(r => ((string)r["name"]).StartsWith(@"\\")), "the volume removed");
        }

        [Fact, Order(608)]
        public void AgentsSettingsShowEachTabFromTheAgentsValues()
        {
            const string dialog = "Backup agent properties";
            UI.AgentsAction("Configure");
            UI.WaitForWindow(dialog);
            // The page names are read from the dialog and compared as an ordered list of nine.
            string[] tabs = UI.AgentsPages(dialog);
            // a version 6 agent of an SE client: no System Filters, the patching pages shown
            Assert.Equal(new[] { "Account/Security", "Backup Schedule", "Disk Usage", "Performance and Limits", "Global Filters",
                                 "Advanced Options", "Patching", "Mandatory Patching", "Expert" }, tabs);
            // Every page is visited and must show at least one label, so a page that fails to
            // build from the agent's values fails here.
            foreach (string tab in tabs)
            {
                UI.AgentsPage(dialog, tab);
                Assert.NotEmpty(UI.Labels(dialog));
            }

            // an emptied patching size is refused, and the dialog stays open
            UI.AgentsPage(dialog, "Patching");
            // Both ticks are set so that the size field is in use; the field is then emptied.
            UI.AgentsTick(dialog, "Enable Delta Blocking for:", true);
            UI.AgentsTick(dialog, "Files larger than", true);
            UI.AgentsTypeBeside(dialog, "Files larger than", "");
            // OK with an empty size must be refused. Cancel is still needed afterwards, because
            // the refused OK leaves the dialog open.
            UI.Click(dialog, "OK");
            ReportsAnswer("Error", "The patching size is invalid.");
            UI.Click(dialog, "Cancel");
            UI.WaitForNoWindow(dialog);
        }

        [Fact, Order(609)]
        public void AgentsAFileOfABackupIsRestoredToAFolder()
        {
            // Widget names of the restore panel, its backup tree and its file list, and the titles
            // of the two restore windows.
            const string Restore = "restorePanel", Folders = "_leftTree", Files = "_fileTree", options = "Restore options", progress = "Restore progress";
            UI.AgentsShowTab("Restore");
            AgentsEventually(() => UI.AgentsOpen(Restore, Folders, "Backups"), "the backups");
            AgentsEventually(() => UI.AgentsRows(Restore, Folders).Length > 1, "the backup dates");
            // Row 0 is taken to be Backups itself, so row 1 is the first date listed under it;
            // Trim drops the leading spaces.
            string date = UI.AgentsRows(Restore, Folders)[1].Trim();
            AgentsEventually(() => UI.AgentsOpen(Restore, Folders, "Backups", date, "C:", "Users", "ann", "Documents"), "the folders of " + date);
            AgentsEventually(() => UI.AgentsRows(Restore, Files).Contains("notes.txt"), "the files of C:\\Users\\ann\\Documents");
            UI.AgentsClickRow(Restore, Files, "notes.txt", 0, 1);
            // The restore action is polled until both of its state flags read True before it is
            // triggered.
            AgentsEventually(() => UI.AgentsActionState("Restore") == "True,True", "the restore on");
            UI.AgentsAction("Restore");
            UI.WaitForWindow(options);
            // The first text field of the options dialog receives the target folder.
            UI.TypeKeys(options, 0, @"C:\Restored");
            UI.Click(options, "OK");
            UI.WaitForWindow(progress);
            AgentsEventually(() => UI.AgentsText(progress).Contains("Restore completed"), "the restore to end");
            // The progress text must report one file going to the typed folder, and the file
            // restored from its backed-up path.
            Assert.Contains(@"Restore started, 1 files to C:\Restored", UI.AgentsText(progress));
            Assert.Contains(@"Restored C:\Users\ann\Documents\notes.txt", UI.AgentsText(progress));
            AgentsEventually(() => UI.Labels(progress).Contains("Ok"), "the Ok button");
            UI.Click(progress, "Ok");
            UI.WaitForNoWindow(progress);
        }

        [Fact, Order(610)]
        public void AgentsABackupRunsWithItsProgressToTheEnd()
        {
            const string progress = "Backup progress";
            // The log file count is read from the agent before the run, so the check afterwards
            // expects exactly one more.
            int backups = AgentsDirect().getLogfileList().Count;
            UI.AgentsAction("Backup");
            UI.WaitForWindow(progress);
            AgentsEventually(() => UI.AgentsText(progress).Contains("Backup completed"), "the backup to end");
            // The file included by earlier tests must appear among the backed-up files.
            Assert.Contains(@"Backed up C:\Projects\site\index.html", UI.AgentsText(progress));
            AgentsEventually(() => UI.Labels(progress).Contains("Ok"), "the Ok button");
            UI.Click(progress, "Ok");
            UI.WaitForNoWindow(progress);
            Assert.Equal(backups + 1, AgentsDirect().getLogfileList().Count);
        }

        [Fact, Order(611)]
        public void AgentsABackupIsCancelledFromItsProgress()
        {
            const string progress = "Backup progress";
            UI.AgentsAction("Backup");
            UI.WaitForWindow(progress);
            UI.Click(progress, "Cancel");
            // Exactly one stopBackup is expected, because no earlier test cancels a backup.
            AgentsEventually(() => AgentsCalls("service.stopBackup") == 1, "the backup stopped");
            AgentsEventually(() => UI.AgentsText(progress).Contains("Backup stopped"), "the stop shown");
            AgentsEventually(() => UI.Labels(progress).Contains("Ok"), "the Ok button");
            UI.Click(progress, "Ok");
            UI.WaitForNoWindow(progress);
            // After the stop, backup.last.created is expected not to be "0". Test 641 expects "0"
            // after a resume question answered No.
            Assert.NotEqual("0", AgentsDirect().getUserSettings()["backup.last.created"]);
        }

        [Fact, Order(612)]
        public void AgentsABusyAgentTurnsTheRestoreOffUntilItIsIdle()
        {
            // The backup is started on the agent directly, not through the console, so the console
            // must detect it from the agent.
            AgentsDirect().startBackup();
            // A restore state ending in False means the action is turned off while the agent is
            // busy.
            AgentsEventually(() => UI.AgentsActionState("Restore").EndsWith("False"), "the restore off while the agent backs up");
            // A taskID of 0 in the agent's service status is taken to mean idle.
            AgentsEventually(() => (int)AgentsDirect().getServiceStatusBean()["taskID"] == 0, "the agent idle");
            // Once the agent is idle, the cancel action's first flag must return to False.
            AgentsEventually(() => UI.AgentsActionState("CancelBackup").StartsWith("False"), "the cancel hidden again");
        }

        [Fact, Order(613)]
        public void AgentsAFolderOfABackupIsRestored()
        {
            const string Restore = "restorePanel", Folders = "_leftTree", options = "Restore options", progress = "Restore progress";
            UI.AgentsShowTab("Restore");
            AgentsEventually(() => UI.AgentsOpen(Restore, Folders, "Backups"), "the backups");
            // More than two rows means Backups plus at least two dates; the backups from tests 610
            // and 611 add to them.
            AgentsEventually(() => UI.AgentsRows(Restore, Folders).Length > 2, "the backup dates");
            // Dates are the rows with exactly one leading space, one level below Backups. The last
            // of them is taken as the oldest.
            string oldest = UI.AgentsRows(Restore, Folders).Where(r => r.StartsWith(" ") && !r.StartsWith("  ")).Last().Trim();
            // The failure text lists the rows as they were when this line started, because the
            // string is built before polling.
            AgentsEventually(() => UI.AgentsOpen(Restore, Folders, "Backups", oldest, "C:", "Users", "ann", "Documents"), "the folders of " + oldest + " among " + string.Join("|", UI.AgentsRows(Restore, Folders)));
            UI.AgentsTreeMenu(Restore, Folders);
            // The whole Documents folder is included through the tree menu, not a single file as
            // in test 609.
            UI.AgentsMenu(false, "Include");
            AgentsEventually(() => UI.AgentsActionState("Restore") == "True,True", "the restore on");
            // The listener count is taken just before the restore, so exactly one new listener is
            // expected.
            int restores = AgentsCalls("service.startRestoreListener");
            UI.AgentsAction("Restore");
            UI.WaitForWindow(options);
            // No target folder is typed here, unlike the file restore in test 609.
            UI.Click(options, "OK");
            UI.WaitForWindow(progress);
            AgentsEventually(() => UI.AgentsText(progress).Contains("Restore completed"), "the restore to end");
            Assert.Contains(@"Restored C:\Users\ann\Documents\notes.txt", UI.AgentsText(progress));
            AgentsEventually(() => UI.Labels(progress).Contains("Ok"), "the Ok button");
            UI.Click(progress, "Ok");
            UI.WaitForNoWindow(progress);
            Assert.Equal(restores + 1, AgentsCalls("service.startRestoreListener"));
        }

        [Fact, Order(614)]
        public void AgentsALogIsShownAsSummaryAndInFull()
        {
            const string Logs = "logsPanel", List = "_logsTree";
            UI.AgentsShowTab("Logs");
            AgentsEventually(() => UI.AgentsRows(Logs, List).Length > 0, "the logs");
            // The first listed log is opened, whichever backup or restore it records.
            string first = UI.AgentsRows(Logs, List)[0];
            AgentsEventually(() => UI.AgentsOpen(Logs, List, first), "the log selected");
            // Both the summary call and non-empty text are required, so the view has shown what it
            // fetched.
            AgentsEventually(() => AgentsCalls("service.getLogfileSummary") > 0 && UI.AgentsLogText().Length > 0, "the summary");
            AgentsEventually(() => UI.AgentsActionState("LogSummary") == "True,True", "the summary switch");
            // LogSummary switches from the summary to the full log, which must call getLogfile.
            UI.AgentsAction("LogSummary");
            AgentsEventually(() => AgentsCalls("service.getLogfile") > 0, "the full log");
            AgentsEventually(() => UI.AgentsLogText().Contains(" started "), "the full text");
        }

        [Fact, Order(615)]
        public void AgentsTheOpenAgentIsRefreshedFromTheAccountsView()
        {
            // Both counts are taken before the refresh, so each check below only needs them to
            // grow.
            int roots = AgentsCalls("selection.getFilesystemRoots"), summaries = AgentsCalls("service.getAppDescriptor");
            // The refresh is triggered from the accounts view, yet it must reach the open agent
            // tab.
            UI.AccountsDo("AccountsRefresh");
            AgentsEventually(() => AgentsCalls("selection.getFilesystemRoots") > roots, "the drives again");
            Assert.True(AgentsCalls("service.getAppDescriptor") > summaries);
        }

        [Fact, Order(616)]
        public void AgentsAnExpiredAgentSessionIsReconnected()
        {
            // the stand-in's agent of bluebird-sql ends a session unused for five seconds
            int roots = AgentsCalls("selection.getFilesystemRoots");
            // Opens the second account's agent, whose session expires after five idle seconds, as
            // the comment above states.
            AgentsConnectTo("bluebird-sql", App.Server.ServerAddresses("agent-bluebird-sql").Single());
            AgentsEventually(() => AgentsCalls("selection.getFilesystemRoots") > roots, "the drives");
            // Sleeps past the five-second idle limit so the session has expired before the
            // refresh.
            System.Threading.Thread.Sleep(6000);
            // The login count is taken after the sleep, so any later increase comes from the
            // reconnect.
            int logins = AgentsCalls("service.login");
            UI.AccountsDo("AccountsRefresh");
            // The expiry message is expected in the first new window after the refresh.
            string expired = UI.WaitForNewWindowAfter();
            Assert.Contains("session on the remote agent has expired", UI.Labels(expired));
            UI.Click(expired, "Reconnect");
            AgentsEventually(() => AgentsCalls("service.login") > logins, "the new login");
            // A second refresh after reconnecting must fetch the drives again on the new session.
            roots = AgentsCalls("selection.getFilesystemRoots");
            UI.AccountsDo("AccountsRefresh");
            AgentsEventually(() => AgentsCalls("selection.getFilesystemRoots") > roots, "the drives on the new session");
        }

        [Fact, Order(617)]
        public void AgentsBackupWithNoAgentOpenStartsNothing()
        {
            UI.ProgressShowView("Backup Agents");
            int backups = AgentsCalls("service.startBackup");
            // With no agent opened in this view, Backup must start nothing and show no error.
            UI.AgentsAction("Backup", true);
            // A fixed one-second pause gives a late error window or call time to appear before the
            // negative checks.
            System.Threading.Thread.Sleep(1000);
            Assert.DoesNotContain("Error", UI.Windows());
            Assert.Equal(backups, AgentsCalls("service.startBackup"));
        }

        [Fact, Order(618)]
        public void AgentsRefreshAsksTheAgentsAgainAndListsThemOnce()
        {
            UI.ProgressShowView("Backup Agents");
            string web = AgentsListedAs("agent-bluebird-web"), sql = AgentsListedAs("agent-bluebird-sql");
            AgentsEventually(() => UI.AgentsListed().Contains(web), "the agents' answers");
            // AgentsAsked counts RSVP requests that App.Server answered at the view's reply port,
            // so one Refresh must add exactly one.
            int asked = AgentsAsked();
            UI.AgentsAction("Refresh", true);
            AgentsEventually(() => AgentsAsked() == asked + 1, "the agents asked again");
            AgentsEventually(() => UI.AgentsListed().Contains(sql), "the answers listed");
            // The web agent answers again after the refresh, but must appear only once in the
            // list.
            Assert.Equal(1, UI.AgentsListed().Count(a => a == web));
        }

        [Fact, Order(619)]
        public void AgentsConnectToHostOpensTheAgentThatAnswersFromIt()
        {
            const string host = "Connect to host";
            UI.ProgressShowView("Backup Agents");
            UI.AgentsSideTreeMenu();
            UI.AgentsMenu(false, "Connect to host...");
            UI.WaitForWindow(host);
            // The host is typed into the first text field of the host dialog.
            UI.TypeKeys(host, 0, "127.0.0.1");
            UI.Click(host, "OK");
            UI.WaitForWindow(AgentsConnect);
            // The connect dialog arrives with the host in its second text field.
            Assert.Equal("127.0.0.1", UI.EntryText(AgentsConnect, 1));
            // the agent's own login: whichever stand-in on this machine answers, it takes it
            UI.Click(AgentsConnect, "Use these credentials");
            // The agent's own credentials are typed after choosing to use them.
            UI.Type(AgentsConnect, "Username:", "agent");
            UI.Type(AgentsConnect, "Password:", "agent");
            UI.Click(AgentsConnect, "OK");
            UI.WaitForNoWindow(AgentsConnect);
            // The open agent is recognised by its tab labels, which carry the account's group path
            // and name.
            AgentsEventually(() => UI.AgentsTabLabels(true).Contains("Customers\\Bluebird"), "the host's agent");
            Assert.Contains("bluebird-web", UI.AgentsTabLabels(true));
        }

        [Fact, Order(620)]
        public void AgentsAListedAgentOpensAndBacksUp()
        {
            const string progress = "Backup progress";
            // The listed entry of the sql agent, its name and port, used both to pick it and to
            // check the prefilled port.
            string sql = AgentsListedAs("agent-bluebird-sql");
            UI.ProgressShowView("Backup Agents");
            AgentsEventually(() => UI.AgentsListed().Contains(sql), "the agents' answers");
            UI.AgentsPick(sql);
            UI.WaitForWindow(AgentsConnect);
            // The dialog's first text field is prefilled with the port from the picked entry; for
            // example, "agent-bluebird-sql 5001" gives 5001.
            Assert.Equal(sql.Split(' ')[1], UI.EntryText(AgentsConnect, 0));
            UI.Click(AgentsConnect, "OK");
            UI.WaitForNoWindow(AgentsConnect);
            AgentsEventually(() => UI.AgentsTabLabels(true).Contains("bluebird-sql"), "the listed agent");
            int backups = AgentsCalls("service.startBackup");
            UI.AgentsAction("Backup", true);
            UI.WaitForWindow(progress);
            AgentsEventually(() => UI.AgentsText(progress).Contains("Backup completed"), "the backup to end");
            // Exactly one more startBackup is expected, proving the listed agent's backup was
            // started by this action.
            Assert.Equal(backups + 1, AgentsCalls("service.startBackup"));
            AgentsEventually(() => UI.Labels(progress).Contains("Ok"), "the Ok button");
            UI.Click(progress, "Ok");
            UI.WaitForNoWindow(progress);
            // the next areas start from the account management view, as after the accounts' agent tests
            UI.AccountsShowView();
        }

        /// <summary>
        /// Runs after the gap in Order values, starting from the Backup Agents view.
        /// </summary>
        [Fact, Order(640)]
        public void AgentsRefreshAfterAnUnansweredConnectToHostOpensNothing()
        {
            const string host = "Connect to host";
            UI.ProgressShowView("Backup Agents");
            int asked = AgentsAsked();
            // no agent answers at the host: a listener there keeps quiet
            using (var quiet = new UdpClient())
            {
                // ReuseAddress is set before Bind so that the socket can share the port with one
                // already bound.
                quiet.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                // Listens on the loopback port that the console's host query is sent to, as the
                // RSVP check below confirms.
                quiet.Client.Bind(new IPEndPoint(IPAddress.Loopback, 34566));
                // Receive gives up after 30 seconds and throws, rather than hanging the run, if no
                // query arrives.
                quiet.Client.ReceiveTimeout = 30000;
                UI.AgentsSideTreeMenu();
                UI.AgentsMenu(false, "Connect to host...");
                UI.WaitForWindow(host);
                UI.TypeKeys(host, 0, "127.0.0.1");
                UI.Click(host, "OK");
                var from = new IPEndPoint(IPAddress.Any, 0);
                // Blocks until the console's datagram arrives. No reply is ever sent, and leaving
                // the using block closes the socket.
                Assert.StartsWith("command=RSVP", System.Text.Encoding.ASCII.GetString(quiet.Receive(ref from)));
            }
            UI.AgentsAction("Refresh", true);
            // The refresh must be answered and the web agent listed before the negative check.
            AgentsEventually(() => AgentsAsked() == asked + 1 && UI.AgentsListed().Contains(AgentsListedAs("agent-bluebird-web")), "the agents' answers");
            System.Threading.Thread.Sleep(1000);
            // After a further second's wait, the unanswered host request must not have opened the
            // connect dialog late.
            Assert.DoesNotContain(AgentsConnect, UI.Windows());
        }

        [Fact, Order(641)]
        public void AgentsTheMainWindowAnswersAfterTheResumeQuestion()
        {
            const string progress = "Backup progress";
            // Reopens the web agent from the accounts view, because the previous test ended in the
            // Backup Agents view.
            AgentsConnectTo("bluebird-web", AgentsAddress);
            // Both flags of the Backup action reading True means the agent tab is usable.
            AgentsEventually(() => UI.AgentsActionState("Backup") == "True,True", "the agent open");
            // a backup stopped on the agent itself is offered for resuming
            BackupSelectionRpc agent = AgentsDirect();
            // Starting and at once stopping a backup on the agent leaves a stopped backup that the
            // console offers to resume.
            agent.startBackup();
            agent.stopBackup();
            UI.AgentsAction("Backup");
            string question = UI.WaitForNewWindowAfter();
            Assert.Contains("resume the failed backup", UI.Labels(question));
            // Cancel must start nothing, and the main window must still accept the next Backup
            // click.
            UI.Click(question, "Cancel");
            UI.WaitForNoWindow(question);
            // the main window answers: the backup is asked for again, and runs once answered
            UI.AgentsAction("Backup");
            UI.WaitForWindow(question);
            // No declines resuming, so a new backup runs and its progress window opens.
            UI.Click(question, "No");
            UI.WaitForWindow(progress);
            AgentsEventually(() => UI.Labels(progress).Contains("Ok"), "the Ok button");
            UI.Click(progress, "Ok");
            UI.WaitForNoWindow(progress);
            // The question window must also be gone once the backup has ended.
            UI.WaitForNoWindow(question);
            // After a resume question answered No, backup.last.created reads "0".
            Assert.Equal("0", AgentsDirect().getUserSettings()["backup.last.created"]);
        }
    }
}

/*
 * Starts account jobs from the Advanced sub-menu of an account's pop-up menu, then waits for each
 * job to appear in the platform's live activity or in the account's stored settings.
 * ServerJobsSelect first brings every test to a known state: accounts view shown, leftover dialogs
 * closed, group node selected once the tree has loaded, account selected. ServerJobsAdvanced then
 * opens the menu item. ServerJobsActivity reads the live activity over XML-RPC as status|message
 * pairs, and ServerJobsListed polls it until a matching task shows up. ServerJobsAnswer handles
 * the message boxes the jobs raise. Most tests use office-desktop in Customers\Acme\Office; the
 * ESE conversion runs later, on bluebird-web.
 */
using System;
using System.Linq;
using com.garmevan.console.common;
using com.garmevan.rpc;
using CookComputing.XmlRpc;
using Xunit;

namespace tests
{
    /// <summary>
    /// The account jobs that run on the storage servers, started from the account's pop-up menu
    /// (Advanced): integrity checks, recompressing, restore and backup snapshots,
    /// purging partial backups, converting to ESE and the mirror priority. Their effect is read from
    /// the platform beside the console: its live activity (what the progress view lists) and the
    /// accounts' settings.
    /// </summary>
    public partial class ConsoleTests
    {
        private const string ServerJobsAccount = "office-desktop";
        private static readonly string[] ServerJobsGroup = { "Storage Platform", "Customers", "Acme", "Office" };

        /// <summary>
        /// A new client for the local server's port is made on each call.
        /// </summary>
        private static NSGroupXmlRpc ServerJobsGroupRpc() => new NSGroupXmlRpc("https://127.0.0.1:" + App.Server.Port, "admin", "admin");

        /// <summary>Shows the accounts of the group (from the left tree) and selects the account, as clicks on them do.</summary>
        private static void ServerJobsSelect(string account, params string[] group)
        {
            Eventually(() => UI.ViewButtons().Contains("Account Management"), "the accounts view's button");
            UI.AccountsShowView();
            Eventually(UI.ServerJobsViewReady, "the accounts view");
            // Dialogs left open by an earlier test are closed so the clicks and menus that follow
            // reach the main window.
            UI.AccountsCloseDialogs();
            UI.AccountsFocusMainWindow();
            Eventually(() =>
            {
                try
                {
                    UI.AccountsSelectNodeNow(group);
                    return true;
                }
                catch (Exception)
                {
                    return false; // the left tree is still loading
                }
            }, "the group " + string.Join(" > ", group));
            // The list must show accounts rather than the group summary, and it must include the
            // account by name.
            Eventually(() => !UI.AccountsSummaryShowing() && UI.AccountsRow(account, 0) == account, "the account " + account);
            UI.AccountsSelectAccounts(account);
        }

        /// <summary>Right-clicks the account and picks an item of its pop-up menu's Advanced sub-menu.</summary>
        private static void ServerJobsAdvanced(string account, params string[] item) => AccountsAccountMenu(account, new[] { "Advanced" }.Concat(item).ToArray());

        /// <summary>The account's tasks in the platform's live activity (what the progress view lists): "activity|description".</summary>
        private static string[] ServerJobsActivity(string account) =>
            new NSServiceXmlRPC("https://127.0.0.1:" + App.Server.Port, "admin", "admin")
                .getUsersRealtime("{\"filter\":\"\",\"Backup\":true,\"Restore\":true,\"MonthEnd\":true,\"Mirror\":true,\"AccountMove\":true,\"SanityCheck\":true,\"DV\":true}")
                .Cast<XmlRpcStruct>().Where(server => (string)server["fs"] != "totals")
                .SelectMany(server => ((Array)server["ms"]).Cast<XmlRpcStruct>())
                .Where(task => ((string)task["user"]).EndsWith("_" + account))
                .Select(task => task["status"] + "|" + task["mess"]).ToArray();

        /// <summary>Waits for a task of the account in the live activity, by the start and end of its "activity|description".</summary>
        private static void ServerJobsListed(string account, string start, string end = "") =>
            Eventually(() => ServerJobsActivity(account).Any(t => t.StartsWith(start) && t.EndsWith(end)), start + "..." + end + " in the live activity",
                () => "; listed: " + string.Join(", ", ServerJobsActivity(account)), 15000);

        /// <summary>
        /// Waits for a message box, checks that it holds the text, presses the button, and waits
        /// for the box to close.
        /// </summary>
        private static void ServerJobsAnswer(string window, string text, string button = "OK")
        {
            UI.WaitForWindow(window);
            Assert.Contains(text, UI.Labels(window));
            UI.Click(window, button);
            UI.WaitForNoWindow(window);
        }

        [Fact, Order(460)]
        public void ServerJobsAnIntegrityCheckStartsOnTheAccountsStorageServer()
        {
            const string Dialog = "Initiate Integrity Check now";
            ServerJobsSelect(ServerJobsAccount, ServerJobsGroup);
            ServerJobsAdvanced(ServerJobsAccount, "Integrity Checks", "Initiate Integrity Check...");
            UI.WaitForWindow(Dialog);
            // Standard (CRCs) is chosen as the check's kind; the task is then listed with the
            // IntegrityCheck status and that kind's name.
            UI.Click(Dialog, "Standard (CRCs)");
            UI.Click(Dialog, "Start");
            UI.WaitForNoWindow(Dialog);
            ServerJobsListed(ServerJobsAccount, (int)ProgressStatus.IntegrityCheck + "|Standard integrity check");

            // a second check waits in the server's queue: the box names the server and the account
            UI.AccountsFocusMainWindow();
            UI.AccountsSelectAccounts(ServerJobsAccount);
            ServerJobsAdvanced(ServerJobsAccount, "Integrity Checks", "Initiate Integrity Check...");
            UI.WaitForWindow(Dialog);
            UI.Click(Dialog, "Start");
            // Column 11 holds the account's storage server, which the queued message must name
            // along with the account.
            ServerJobsAnswer("Info", "Integrity check queued on StorageServer " + UI.AccountsRow(ServerJobsAccount, 11) + " for account " + ServerJobsAccount);
        }

        [Fact, Order(461)]
        public void ServerJobsAnIntegrityCheckIsScheduledAndReadBack()
        {
            const string Dialog = "Set Account Integrity Check Options";
            // The five server settings the schedule dialog writes, read back in this order.
            string[] names = { "DebugOnceOffSanityCheck", "DebugDailySanityCheck", "DebugCheckBaseFiles", "DebugCheckPatches", "DebugFix" };
            ServerJobsSelect(ServerJobsAccount, ServerJobsGroup);
            ServerJobsAdvanced(ServerJobsAccount, "Integrity Checks", "Schedule an Integrity Check...");
            UI.WaitForWindow(Dialog);
            UI.Click(Dialog, "Once after next backup");
            UI.Click(Dialog, "Standard (CRC's)");
            UI.Click(Dialog, "OK");
            UI.WaitForNoWindow(Dialog);
            // Polled until the once-off flag is set, then read again to compare all five: once-off
            // and base files on, the other three off.
            Eventually(() => (bool)ServerJobsGroupRpc().getSettingsOnFS("Customers\\Acme\\Office", new[] { ServerJobsAccount }, names, "")[0]["DebugOnceOffSanityCheck"], "the schedule stored");
            XmlRpcStruct stored = ServerJobsGroupRpc().getSettingsOnFS("Customers\\Acme\\Office", new[] { ServerJobsAccount }, names, "")[0];
            Assert.Equal("True False True False False", string.Join(" ", names.Select(n => stored[n])));

            UI.AccountsFocusMainWindow();
            UI.AccountsSelectAccounts(ServerJobsAccount);
            ServerJobsAdvanced(ServerJobsAccount, "Integrity Checks", "Schedule an Integrity Check...");
            UI.WaitForWindow(Dialog);
            // The reopened dialog shows the stored choices.
            Assert.True(UI.Active(Dialog, "Once after next backup"));
            Assert.True(UI.Active(Dialog, "Standard (CRC's)"));
            UI.Click(Dialog, "Cancel");
            UI.WaitForNoWindow(Dialog);
        }

        [Fact, Order(462)]
        public void ServerJobsARecompressIsQueued()
        {
            const string Dialog = "Recompress Data";
            ServerJobsSelect(ServerJobsAccount, ServerJobsGroup);
            ServerJobsAdvanced(ServerJobsAccount, "Recompress Data...");
            UI.WaitForWindow(Dialog);
            UI.Click(Dialog, "Start");
            UI.WaitForNoWindow(Dialog);
            // Recompressing runs as a Maintenance task with its own message.
            ServerJobsListed(ServerJobsAccount, (int)ProgressStatus.Maintenance + "|Recompress: running");
        }

        [Fact, Order(463)]
        public void ServerJobsABackupIsExportedAsARestoreSnapshotAndImportedBack()
        {
            const string Export = "Export Restore Snapshot", Import = "Import Backup Snapshot from disk";
            ServerJobsSelect(ServerJobsAccount, ServerJobsGroup);
            // Column 27 holds the account's GUID and column 11 its storage server; both appear in
            // the snapshot dialogs' labels and paths.
            string guid = UI.AccountsRow(ServerJobsAccount, 27), server = UI.AccountsRow(ServerJobsAccount, 11);
            ServerJobsAdvanced(ServerJobsAccount, "Export Restore Snapshot...");
            UI.WaitForWindow(Export);
            Assert.Contains("The Restore Snapshot location on StorageServer at " + server + ":", UI.Labels(Export));
            // The path defaults to the export folder plus the GUID, yet OK stays insensitive until
            // a choice is made in the dialog.
            Assert.Equal(@"D:\Snapshots\Export\" + guid, UI.EntryText(Export, 0));
            Assert.False(UI.Sensitive(Export, "OK"));
            UI.ServerJobsChooseFirst(Export);
            UI.Click(Export, "OK");
            ServerJobsAnswer("Info", "Snapshot restore queued");
            // The task's message starts with the export text and ends with the target path.
            ServerJobsListed(ServerJobsAccount, (int)ProgressStatus.SnapshotExport + "|Exporting the backup of ", @" to D:\Snapshots\Export\" + guid);

            // nothing lies in the account's import folder: the console asks where the snapshot is
            UI.AccountsFocusMainWindow();
            UI.AccountsSelectAccounts(ServerJobsAccount);
            ServerJobsAdvanced(ServerJobsAccount, "Import Backup Snapshot...");
            UI.WaitForWindow(Import);
            Assert.Contains("location on StorageServer at " + server + ":", UI.Labels(Import));
            Assert.Equal(@"D:\Snapshots\Import\" + guid, UI.EntryText(Import, 0));
            // The import is pointed at the folder the export wrote to.
            UI.TypeKeys(Import, 0, @"D:\Snapshots\Export\" + guid);
            UI.Click(Import, "OK");
            ServerJobsAnswer("Info", "Backup snapshot queued");
            ServerJobsListed(ServerJobsAccount, (int)ProgressStatus.SnapshotImport + "|Importing the snapshot of ", @" from D:\Snapshots\Export\" + guid);
        }

        [Fact, Order(464)]
        public void ServerJobsPartialBackupsArePurged()
        {
            ServerJobsSelect(ServerJobsAccount, ServerJobsGroup);
            ServerJobsAdvanced(ServerJobsAccount, "Purge Partial Backups");
            // Purging asks for confirmation in a warning box before the job is queued.
            ServerJobsAnswer("Warning", "All partial backups will be deleted");
            ServerJobsListed(ServerJobsAccount, (int)ProgressStatus.Maintenance + "|BackupPurgePartial: running");
        }

        // after the agents' tests, which open bluebird-web's agent as a Server Edition client
        [Fact, Order(690)]
        public void ServerJobsAnAccountIsConvertedToEseOnceItsGroupHasTheLicence()
        {
            const string Account = "bluebird-web", Confirm = "Proceed with data conversion?";
            string[] group = { "Storage Platform", "Customers", "Bluebird" };
            ServerJobsSelect(Account, group);
            ServerJobsAdvanced(Account, "Convert Data to ESE Format");
            // With no free Ent Server Edition licence in the group, the conversion is refused.
            ServerJobsAnswer("Error", "The group Customers\\Bluebird has no Ent Server Edition licence free");

            // another administrator gives the group an ESE licence
            ServerJobsGroupRpc().addPlugins("Customers", 3, 1, "");
            // One licence of constant 3 is added to the collection Customers first, then to its
            // group Bluebird.
            ServerJobsGroupRpc().addPlugins("Customers\\Bluebird", 3, 1, "");
            ServerJobsSelect(Account, group);
            ServerJobsAdvanced(Account, "Convert Data to ESE Format");
            UI.WaitForWindow(Confirm);
            // Next stays insensitive until the encryption key confirmation is ticked.
            Assert.False(UI.Sensitive(Confirm, "Next"));
            UI.Click(Confirm, "I confirm that each selected Backup Account's encryption key is available");
            UI.Click(Confirm, "Next");
            // The Convert button appears on the second step, after Next.
            Eventually(() => UI.ServerJobsHasButton(Confirm, "Convert"), "the second step");
            UI.Click(Confirm, "Convert");
            UI.WaitForNoWindow(Confirm);
            ServerJobsListed(Account, (int)ProgressStatus.DataConversion + "|Converting to ESE format");
            // After the conversion the account holds licence 3 (Ent Server Edition) and no longer
            // licence 1 (Server Edition).
            int[] licences = (int[])ServerJobsGroupRpc().getUserDataList("Customers\\Bluebird", Account, "").Single()["licences"];
            Assert.Contains(3, licences);
            Assert.DoesNotContain(1, licences);
        }

        [Fact, Order(466)]
        public void ServerJobsTheMirrorPriorityIsStoredAndReadBack()
        {
            const string Dialog = "Change Account's Mirror Priority...";
            ServerJobsSelect(ServerJobsAccount, ServerJobsGroup);
            ServerJobsAdvanced(ServerJobsAccount, "Change Account's Mirror Priority...");
            UI.WaitForWindow(Dialog);
            // The priority is typed into the dialog's first entry.
            UI.TypeKeys(Dialog, 0, "42");
            UI.Click(Dialog, "OK");
            UI.WaitForNoWindow(Dialog);
            // The value is stored as mirrorPriority on the server; after a refresh, the list shows
            // it in column 43.
            Eventually(() => (int)ServerJobsGroupRpc().getUserDataList("Customers\\Acme\\Office", ServerJobsAccount, "").Single()["mirrorPriority"] == 42, "the priority stored");
            UI.AccountsDo("AccountsRefresh");
            Eventually(() => UI.AccountsRow(ServerJobsAccount, 43) == "42", "the priority read back");
        }
    }
}

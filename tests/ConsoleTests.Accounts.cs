/*
 * Tests of the console's accounts view drive the GTK console through UI and ConsoleDriver helpers
 * and check the server's call log, App.Server.Calls, to see which requests the console made. The
 * tests share server state and rely on their Order values: Delta, added beside the console in 105,
 * is exported in 107 and moved in 111, and Echo, added in 109, is renamed to Foxtrot in 112 and
 * deleted in 113. Helpers open tree nodes and pop-up menus and wait with timeouts that report the
 * latest calls. Other helpers read a group's settings straight from the server over XML-RPC, so a
 * test checks what was stored and not just what is shown.
 */
using System.Linq;
using com.garmevan.rpc;
using CookComputing.XmlRpc;
using Xunit;

namespace tests
{
    /// <summary>The accounts view: collections, groups, their accounts, licences and properties.</summary>
    public partial class ConsoleTests
    {
        /// <summary>
        /// Tests record App.Server.Calls.Length just before an action and pass it here, so the
        /// result holds only the calls logged after that point. If nothing new was logged, Skip
        /// yields an empty array.
        /// </summary>
        private static string[] AccountsCallsSince(int before) => App.Server.Calls.Skip(before).ToArray();

        /// <summary>The groups summary's names (column 0) without the totals row.</summary>
        private static string[] AccountsGroupNames() => UI.AccountsSummaryRows(0).Where(n => n != "").ToArray();

        /// <summary>Waits as UI.WaitFor does; a timeout also tells the server's last calls.</summary>
        private static void AccountsWaitFor(System.Func<bool> condition, string what)
        {
            try
            {
                // The same 15000 limit that AccountsEventually passes to Eventually.
                UI.WaitFor(condition, what, 15000);
            }
            catch (System.TimeoutException e)
            {
                // The original timeout stays as the inner exception. The message gains the eight
                // newest calls: Reverse runs before Take, so the list reads newest first.
                throw new System.TimeoutException(e.Message + "; last calls: " + string.Join(" | ", App.Server.Calls.Reverse().Take(8)), e);
            }
        }

        /// <summary>Polls a condition that is checked here (it may read the console through UI) until it holds.</summary>
        private static void AccountsEventually(System.Func<bool> condition, string what) =>
            Eventually(condition, what, () => "; open windows: " + string.Join(", ", UI.Windows())
                                              + "; last calls: " + string.Join(" | ", App.Server.Calls.Reverse().Take(8)), 15000);

        /// <summary>
        /// Selects a node of the left tree by its names from the root, as a click on each on the way does;
        /// a dialog an earlier test left open on failing is closed first.
        /// </summary>
        private static void AccountsOpen(params string[] names)
        {
            UI.AccountsCloseDialogs();
            // Selecting does not wait for the view's content, so each test follows this with an
            // AccountsWaitFor on the rows or nodes it needs.
            UI.AccountsSelectNodeNow(names);
        }

        /// <summary>Selects a left-tree node (see AccountsOpen), right-clicks it and picks an item of its pop-up menu.</summary>
        private static void AccountsNodeMenu(string[] node, params string[] item)
        {
            // The node is opened before the right-click, so the menu is raised on a node that
            // exists and is selected. The item names go on to UI.AccountsPopupItem unchanged.
            AccountsOpen(node);
            UI.AccountsRightClickNode(node);
            UI.AccountsPopupItem(item);
        }

        /// <summary>Right-clicks an account of the list and picks an item of the accounts' pop-up menu.</summary>
        private static void AccountsAccountMenu(string account, params string[] item)
        {
            // Unlike AccountsNodeMenu, no node is opened first, so the caller must already be
            // showing a list that holds the account.
            UI.AccountsRightClickAccount(account);
            UI.AccountsPopupItem(item);
        }

        /// <summary>Another user of the platform, working beside the console.</summary>
        private static NSServiceXmlRPC AccountsOtherConsole() => new NSServiceXmlRPC("https://127.0.0.1:" + App.Server.Port, "admin", "admin");

        /// <summary>A group's settings as the server holds them, read beside the console.</summary>
        private static XmlRpcStruct AccountsSettingsOf(string groupPath) =>
            new NSGroupXmlRpc("https://127.0.0.1:" + App.Server.Port, "admin", "admin").getSettings(groupPath, "");

        /// <summary>
        /// Rows read through UI join their columns with "|". Tree nodes carry two leading spaces
        /// per depth, so a collection reads "  Customers" and a group under it reads "    Name".
        /// </summary>
        [Fact, Order(100)]
        public void AccountsTheViewShowsTheCollectionsAndTheGroupsSummary()
        {
            UI.AccountsShowView();
            // More than one node is needed because the root can appear before its children.
            AccountsWaitFor(() => ConsoleDriver.AccountsNodesOnGtk().Length > 1, "the left tree's groups");
            // Assuming the root is always listed first. The indentation shows Customers directly
            // under it.
            Assert.Equal(new[] { "Storage Platform", "  Customers" }, UI.AccountsNodes().Take(2).ToArray());
            // the platform's node (Go to Account may have opened a group before)
            AccountsOpen("Storage Platform");
            AccountsWaitFor(ConsoleDriver.AccountsSummaryShowingOnGtk, "the groups summary");
            // a collection, a group and the totals row (limits summed: automatic counts as 0)
            Assert.Equal(new[] { "Customers|0", "Workshop|50", "|50" }, UI.AccountsSummaryRows(0, 1));
            // Call-log entries read "user method status", so this proves the summary came from
            // admin's GetGroupsInfo.
            Assert.Contains(App.Server.Calls, c => c.StartsWith("admin service.GetGroupsInfo OK"));
        }

        [Fact, Order(101)]
        public void AccountsBrowsingACollectionListsItsGroupsAndARowOpensTheGroup()
        {
            AccountsOpen("Storage Platform", "Customers");
            // Bluebird is the last of the three groups, so waiting for it means the whole list has
            // loaded before the names are read.
            AccountsWaitFor(() => ConsoleDriver.AccountsNodesOnGtk().Contains("    Bluebird"), "the collection's groups");
            // The names are read without the totals row, which has an empty name.
            Assert.Equal(new[] { "Acme", "Archive", "Bluebird" }, AccountsGroupNames());
            // totals: limits 500 (Acme) + automatic, accounts 1 + 505 + 2
            Assert.Equal("|500|508", UI.AccountsSummaryRows(0, 1, 2).Last());

            // Activating a summary row moves the left-tree selection, and the view then shows
            // Acme's own summary, whose one group is Office.
            UI.AccountsActivateGroup("Acme");
            AccountsWaitFor(() => ConsoleDriver.AccountsSelectedNodeOnGtk() == "Acme", "Acme selected in the left tree");
            Assert.Equal(new[] { "Office" }, AccountsGroupNames());
        }

        [Fact, Order(102)]
        public void AccountsAGroupListsItsAccountsWithATotalsRow()
        {
            AccountsOpen("Storage Platform", "Customers", "Bluebird");
            // The summary is no longer showing once the group's account list has replaced it.
            AccountsWaitFor(() => !ConsoleDriver.AccountsSummaryShowingOnGtk(), "the account list");
            // Columns 0, 1 and 2 are name, size and a flag. The totals row sums the sizes, 10240 +
            // 10240 = 20480, and reads False in the flag column.
            Assert.Equal(new[] { "bluebird-sql|10240|True", "bluebird-web|10240|True", "|20480|False" }, UI.AccountsRows(0, 1, 2));
            // bytes protected, protected in all, restorable (the server's figures), summed in the totals row
            Assert.Equal(new[] { "bluebird-sql|350748672|350748672|701497344", "bluebird-web|322437120|322437120|644874240", "|673185792|673185792|1346371584" },
                UI.AccountsRows(0, 16, 29, 30));
            // The list came from admin's GetUserDataList.
            Assert.Contains(App.Server.Calls, c => c.StartsWith("admin group.GetUserDataList OK"));
        }

        [Fact, Order(103)]
        public void AccountsAGroupOfMoreThanAPageIsListedInFullOnceTheUserAsks()
        {
            // Taken before the selection, so the unpaged and the paged loads both count.
            int before = App.Server.Calls.Length;
            // This selects without AccountsOpen, so no leftover dialog is closed first.
            UI.AccountsSelectNode("Storage Platform", "Customers", "Archive");
            // The question arrives as a new window above the main one.
            string ask = UI.WaitForNewWindowAfter("Garmevan Pro Console [Stand-in]");
            // Archive holds 505 accounts, more than the first page of 500.
            Assert.Contains("Only the first 500 records were loaded, do you want to load the rest?", UI.Labels(ask));
            UI.Click(ask, "Yes");
            // 506 rows: 505 accounts plus the totals row.
            AccountsWaitFor(() => ConsoleDriver.AccountsRowCountOnGtk() == 506, "505 accounts and the totals row");
            // The filter matches both names, because "GetUserDataListPaged" contains
            // "GetUserDataList". The test expects exactly one of each, the unpaged load first.
            Assert.Equal(new[] { "admin group.GetUserDataList OK", "admin group.GetUserDataListPaged OK" },
                AccountsCallsSince(before).Where(c => c.Contains("GetUserDataList")).ToArray());
        }

        [Fact, Order(104)]
        public void AccountsTheLicencingTabsShowThePlatformsAndAGroupsLicences()
        {
            AccountsOpen("Storage Platform");
            // The first argument picks the notebook (false here, true for a group's view below),
            // the second the page index. The test returns both to page 0 at the end, so later
            // tests find their default tabs.
            UI.AccountsPage(false, 1);
            AccountsWaitFor(() => ConsoleDriver.AccountsLicenceRowsOnGtk().Length > 0, "the platform's licences");
            // total, assigned (what the top-level collection holds)
            Assert.Contains("0|Desktop and Laptop|1000|703", UI.AccountsLicenceRows());
            Assert.Contains("75|InstantData|5|3", UI.AccountsLicenceRows());

            AccountsOpen("Storage Platform", "Customers", "Bluebird");
            UI.AccountsPage(true, 1);
            // The test waits for Bluebird's own row, because rows from the platform could still be
            // showing.
            AccountsWaitFor(() => ConsoleDriver.AccountsLicenceRowsOnGtk().Contains("1|Server Edition|2|2"), "Bluebird's licences");
            UI.AccountsPage(true, 0);
            AccountsOpen("Storage Platform");
            UI.AccountsPage(false, 0);
        }

        [Fact, Order(105)]
        public void AccountsRefreshShowsWhatChangedOnTheServer()
        {
            AccountsOpen("Storage Platform", "Customers");
            // Four rows: Acme, Archive, Bluebird and the totals row.
            AccountsWaitFor(() => ConsoleDriver.AccountsSummaryRowCountOnGtk() == 4, "the collection's groups");
            // groupType 2 is the value that test 109 later checks for a new backup group; a
            // collection reads 1 in test 110.
            var struct1 = new XmlRpcStruct { ["groupName"] = "Customers\\Delta", ["groupType"] = 2, ["maxTotalSpace"] = 0, ["defaultAccountSize"] = 1024, ["createKey"] = "D" };
            // The group is added through a separate client, so the console has not been told about
            // it.
            AccountsOtherConsole().addGroupInfo(struct1, "");
            // Until a refresh, the console still shows the three groups it loaded.
            Assert.Equal(new[] { "Acme", "Archive", "Bluebird" }, AccountsGroupNames());
            UI.AccountsDo("AccountsRefresh");
            // Five rows: Delta joins the other three groups and the totals row.
            AccountsWaitFor(() => ConsoleDriver.AccountsSummaryRowCountOnGtk() == 5, "the new group");
            Assert.Equal(new[] { "Acme", "Archive", "Bluebird", "Delta" }, AccountsGroupNames());
        }

        [Fact, Order(106)]
        public void AccountsColumnsAreChosenAndTheChoiceIsKept()
        {
            AccountsOpen("Storage Platform", "Customers");
            Assert.Contains("Max users", UI.AccountsColumns(false));
            UI.AccountsDo("Columns");
            UI.WaitForWindow("Customize columns");
            UI.AccountsToggleRow("Customize columns", "Max users");
            UI.Click("Customize columns", "Close");
            UI.WaitForNoWindow("Customize columns");
            Assert.DoesNotContain("Max users", UI.AccountsColumns(false));
            // The settings are read on the GTK thread. The column shown as "Max users" is stored
            // under ColName "maxUsers", and hiding it must reach the saved settings as well as the
            // view.
            Assert.Equal("False", UI.OnGtk(() => com.garmevan.console.common.AppSettings.Instance.groupSummaryTree.Cast<com.garmevan.console.common.TreeSetting>()
                .First(t => t.ColName == "maxUsers").Visible.ToString()));

            // the account list offers the extra fields: the next load brings the custom fields as columns
            AccountsOpen("Storage Platform", "Customers", "Bluebird");
            AccountsWaitFor(() => !ConsoleDriver.AccountsSummaryShowingOnGtk(), "the account list");
            // Before Show Extra Fields is turned on, no custom field is a column.
            Assert.DoesNotContain("Hostname", UI.AccountsColumns(true));
            UI.AccountsDo("Columns");
            UI.WaitForWindow("Customize columns");
            UI.AccountsToggleRow("Customize columns", "Show Extra Fields");
            UI.Click("Customize columns", "Close");
            UI.WaitForNoWindow("Customize columns");
            // The refresh reloads the list, which then brings the custom fields as columns.
            UI.AccountsDo("AccountsRefresh");
            AccountsWaitFor(() => ConsoleDriver.AccountsColumnsOnGtk(true).Contains("Hostname"), "the custom field column");

            // restore the defaults of the summary
            AccountsOpen("Storage Platform", "Customers");
            UI.AccountsDo("Columns");
            UI.WaitForWindow("Customize columns");
            // Restore Defaults brings Max users back, so later tests find the summary's default
            // columns.
            UI.Click("Customize columns", "Restore Defaults");
            UI.Click("Customize columns", "Close");
            UI.WaitForNoWindow("Customize columns");
            Assert.Contains("Max users", UI.AccountsColumns(false));
        }

        /// <summary>
        /// Last of the accounts tests: its reconnections drop the account lists the others have
        /// loaded.
        /// </summary>
        [Fact, Order(713)]
        public void AccountsColumnsCustomisedByAUserWhoIsNoStorageAdminKeepTheSavedOnDiskChoice()
        {
            // Reads the OnDisk column's saved visibility from the account-list settings, on the
            // GTK thread.
            string OnDisk() => UI.OnGtk(() => com.garmevan.console.common.AppSettings.Instance.groupSpecificTree.Cast<com.garmevan.console.common.TreeSetting>()
                .First(t => t.ColName == "OnDisk").Visible.ToString());
            // The choice starts visible.
            Assert.Equal("True", OnDisk());
            LoginAsTheGroupAdminOfAcme();
            AccountsWaitFor(ConsoleDriver.AccountsSummaryShowingOnGtk, "the groups summary");
            // The columns dialog is opened and closed without a change, as a user who is not a
            // storage admin.
            UI.AccountsDo("Columns");
            UI.WaitForWindow("Customize columns");
            UI.Click("Customize columns", "Close");
            UI.WaitForNoWindow("Customize columns");
            // Closing must not have overwritten the choice saved on disk.
            Assert.Equal("True", OnDisk());
            ConnectToTheStandInRemoving("Acme");
        }

        [Fact, Order(107)]
        public void AccountsTheGroupsAreExportedToACsvFileAndItsFolderOpened()
        {
            // The export goes to a fresh folder, so the file read below can only be this export's.
            string folder = Program.TempFolder();
            AccountsOpen("Storage Platform", "Customers");
            UI.AccountsDo("Export");
            UI.WaitForWindow("Choose export location");
            UI.AccountsChooseFile("Choose export location", folder, "groups.csv");
            // The chosen file is polled until it shows the full path, before Save is pressed.
            AccountsEventually(() => UI.AccountsChosenFile("Choose export location") == System.IO.Path.Combine(folder, "groups.csv"), "the file chosen");
            UI.Click("Choose export location", "Save");
            // The completion message is a new window that opens after the chooser.
            string done = UI.WaitForNewWindowAfter("Choose export location");
            Assert.Contains("The data has been exported to " + System.IO.Path.Combine(folder, "groups.csv"), UI.Labels(done));
            // Answering Yes asks for the folder to be opened, which the last step checks through
            // App.Browser.Opened.
            UI.Click(done, "Yes");
            UI.WaitForNoWindow(done);
            AccountsEventually(() => System.IO.File.Exists(System.IO.Path.Combine(folder, "groups.csv")), "the file");
            string[] lines = System.IO.File.ReadAllLines(System.IO.Path.Combine(folder, "groups.csv"));
            Assert.StartsWith("Group name,", lines[0]);
            // Four groups, with Delta from test 105 still in Customers, because it is moved only
            // in test 111.
            Assert.Equal(new[] { "Acme", "Archive", "Bluebird", "Delta" }, lines.Skip(1).Select(l => l.Split(',')[0]).ToArray());
            AccountsEventually(() => App.Browser.Opened.Contains(folder), "the folder opened");
        }

        [Fact, Order(108)]
        public void AccountsSearchFindsCollectionsAndAccounts()
        {
            UI.AccountsDo("Search");
            UI.WaitForWindow("Search");
            // Entry 0 of the dialog takes the text. Collections are searched first, without a
            // change of mode.
            UI.TypeKeys("Search", 0, "acm");
            UI.Press("Search", "Search");
            AccountsWaitFor(() => ConsoleDriver.RowsOnGtk("Search").Length > 0, "the collections found");
            // A found collection is listed by its path with backslashes, so "acm" finds
            // Customers\Acme.
            Assert.Equal(new[] { "Customers\\Acme" }, UI.Rows("Search"));
            // Clicking Accounts switches the search to accounts.
            UI.Click("Search", "Accounts");
            UI.TypeKeys("Search", 0, "bluebird");
            UI.Press("Search", "Search");
            // Exactly two rows are waited for, so the list is complete before it is compared.
            AccountsWaitFor(() => ConsoleDriver.RowsOnGtk("Search").Length == 2, "the accounts found");
            Assert.Equal(new[] { "Customers\\Bluebird\\bluebird-sql", "Customers\\Bluebird\\bluebird-web" }, UI.Rows("Search"));
            UI.Click("Search", "Cancel");
            UI.WaitForNoWindow("Search");
        }

        /// <summary>
        /// The window title is shared by both wizard tests.
        /// </summary>
        private const string Wizard = "Add New Group or Collection";

        [Fact, Order(109)]
        public void AccountsTheWizardAddsAGroupAndRefusesAnEmptyName()
        {
            AccountsOpen("Storage Platform", "Customers");
            Assert.True(UI.AccountsCan("NewGroup"));
            UI.AccountsDo("NewGroup");
            UI.WaitForWindow(Wizard);
            // Backup group is the wizard's first choice.
            Assert.True(UI.Active(Wizard, "Backup group"));
            UI.Click(Wizard, "Next");
            AccountsEventually(() => UI.Labels(Wizard).Contains("Create key"), "the group's details");
            // The first choice box picks the pool for the new group.
            UI.AccountsChoose(Wizard, 0, "Pool: Primary");
            UI.AccountsTypeBeside(Wizard, "Create key", "ECHO-KEY");
            // no name: the wizard will not finish
            Assert.False(UI.Sensitive(Wizard, "Finish"));
            UI.AccountsTypeBeside(Wizard, "Name", "Echo");
            Assert.True(UI.Sensitive(Wizard, "Finish"));
            // A name of spaces alone is refused just like an empty one.
            UI.AccountsTypeBeside(Wizard, "Name", "   ");
            Assert.False(UI.Sensitive(Wizard, "Finish"));
            // a backslash, which separates a group's path, is taken out of the name
            UI.AccountsTypeBeside(Wizard, "Name", "Ec\\ho");
            // Worked: "Ec\\ho" is typed and the backslash is dropped, leaving "Echo".
            Assert.Equal("Echo", UI.AccountsTextBeside(Wizard, "Name"));
            // Taken just before Finish, so the check below sees only the calls the wizard made.
            int before = App.Server.Calls.Length;
            UI.Click(Wizard, "Finish");
            UI.WaitForNoWindow(Wizard);
            AccountsWaitFor(() => ConsoleDriver.AccountsNodesOnGtk().Contains("    Echo"), "the new group in the left tree");
            // the new group is selected, and its licences are offered once the main window has the focus again
            // (at once where the pointer rests on it)
            AccountsWaitFor(() => ConsoleDriver.AccountsLicencesDueForOnGtk() == "Echo" || Gtk.Window.ListToplevels().Any(w => w.Visible && w.Title == "Editing group"), "the new group selected");
            // Focusing the main window is needed only when the dialog has not opened yet.
            if (!UI.Windows().Contains("Editing group"))
                UI.AccountsFocusSummary();
            UI.WaitForWindow("Editing group");
            Assert.Equal("Licences", UI.AccountsTab("Editing group"));
            UI.Click("Editing group", "Cancel");
            UI.WaitForNoWindow("Editing group");
            Assert.Contains("admin service.AddGroupInfo OK", AccountsCallsSince(before));
            var settings = AccountsSettingsOf("Customers\\Echo");
            // The key typed in the wizard reached the server.
            Assert.Equal("ECHO-KEY", settings["createKey"]);
            // 2 is a group, the same value test 105 sent for Delta.
            Assert.Equal(2, settings["groupType"]);
        }

        [Fact, Order(110)]
        public void AccountsTheWizardAddsACollection()
        {
            AccountsOpen("Storage Platform");
            UI.AccountsDo("NewGroup");
            UI.WaitForWindow(Wizard);
            // This test picks a backup collection instead of the default group.
            UI.Click(Wizard, "Backup collection");
            UI.Click(Wizard, "Next");
            AccountsEventually(() => UI.Labels(Wizard).Contains("Storage limit"), "the collection's details");
            // Next stays disabled until a name is typed.
            Assert.False(UI.Sensitive(Wizard, "Next"));
            UI.AccountsTypeBeside(Wizard, "Name", "Partners");
            Assert.True(UI.Sensitive(Wizard, "Next"));
            UI.Click(Wizard, "Next");
            AccountsEventually(() => UI.Labels(Wizard).Contains("Location for new accounts"), "the collection's pools");
            UI.AccountsChoose(Wizard, 0, "Pool: Primary");
            // Finish is offered only once a pool has been chosen.
            AccountsEventually(() => UI.Sensitive(Wizard, "Finish"), "Finish offered");
            UI.Click(Wizard, "Finish");
            UI.WaitForNoWindow(Wizard);
            // A collection sits directly under the root, so it has two leading spaces.
            AccountsWaitFor(() => ConsoleDriver.AccountsNodesOnGtk().Contains("  Partners"), "the new collection in the left tree");
            AccountsWaitFor(() => ConsoleDriver.AccountsLicencesDueForOnGtk() == "Partners", "the new collection selected");
            UI.AccountsFocusSummary();
            UI.WaitForWindow("Editing collection");
            Assert.Equal("Licences", UI.AccountsTab("Editing collection"));
            UI.Click("Editing collection", "Cancel");
            UI.WaitForNoWindow("Editing collection");
            // 1 is a collection, as against 2 for a group.
            Assert.Equal(1, AccountsSettingsOf("Partners")["groupType"]);
        }

        [Fact, Order(111)]
        public void AccountsAGroupIsMovedToAnotherCollection()
        {
            AccountsNodeMenu(new[] { "Storage Platform", "Customers", "Delta" }, "Move...");
            UI.WaitForWindow("Move Group");
            // The destinations offered are the collections Customers, Customers\Acme and Partners.
            Assert.Equal(new[] { "Customers", "Customers\\Acme", "Partners" }, UI.AccountsChoices("Move Group", 0));
            // the current collection is not a move
            Assert.False(UI.Sensitive("Move Group", "OK"));
            UI.AccountsChoose("Move Group", 0, "Partners");
            UI.Click("Move Group", "OK");
            UI.WaitForNoWindow("Move Group");
            AccountsWaitFor(() => !ConsoleDriver.AccountsNodesOnGtk().Contains("    Delta"), "Delta gone from Customers");
            AccountsOpen("Storage Platform", "Partners");
            AccountsWaitFor(() => ConsoleDriver.AccountsNodesOnGtk().Contains("    Delta"), "Delta in Partners");
            Assert.Equal(new[] { "Delta" }, AccountsGroupNames());
            // The key "D" that test 105 gave Delta survives the move.
            Assert.Equal("D", AccountsSettingsOf("Partners\\Delta")["createKey"]);
        }

        [Fact, Order(112)]
        public void AccountsAGroupIsRenamed()
        {
            AccountsNodeMenu(new[] { "Storage Platform", "Customers", "Echo" }, "Rename...");
            UI.WaitForWindow("Rename Backup Group");
            // The dialog starts with the current name.
            Assert.Equal("Echo", UI.EntryText("Rename Backup Group", 0));
            // OK stays disabled while the name is unchanged.
            Assert.False(UI.Sensitive("Rename Backup Group", "OK"));
            UI.TypeKeys("Rename Backup Group", 0, "Foxtrot");
            Assert.True(UI.Sensitive("Rename Backup Group", "OK"));
            UI.Click("Rename Backup Group", "OK");
            UI.WaitForNoWindow("Rename Backup Group");
            AccountsWaitFor(() => ConsoleDriver.AccountsNodesOnGtk().Contains("    Foxtrot"), "the new name in the left tree");
            Assert.DoesNotContain("    Echo", UI.AccountsNodes());
            // The group keeps Echo's key under its new path.
            Assert.Equal("ECHO-KEY", AccountsSettingsOf("Customers\\Foxtrot")["createKey"]);
        }

        [Fact, Order(113)]
        public void AccountsOnlyAnEmptyGroupOrCollectionIsDeleted()
        {
            const string Main = "Garmevan Pro Console [Stand-in]";
            // Bluebird still holds two accounts, so deleting it is refused.
            AccountsNodeMenu(new[] { "Storage Platform", "Customers", "Bluebird" }, "Delete Group");
            string refused = UI.WaitForNewWindowAfter(Main);
            Assert.Contains("This group is not empty. Please delete all Accounts within the Group first.", UI.Labels(refused));
            UI.Click(refused, "OK");
            UI.WaitForNoWindow(refused);

            // Customers still holds groups, so deleting it is refused.
            AccountsNodeMenu(new[] { "Storage Platform", "Customers" }, "Delete Collection");
            refused = UI.WaitForNewWindowAfter(Main);
            Assert.Contains("This collection is not empty. Please delete all Groups within the Collection first.", UI.Labels(refused));
            UI.Click(refused, "OK");
            UI.WaitForNoWindow(refused);

            // Foxtrot, the renamed Echo, has no accounts, so the confirmation is offered.
            AccountsNodeMenu(new[] { "Storage Platform", "Customers", "Foxtrot" }, "Delete Group");
            string confirm = UI.WaitForNewWindowAfter(Main);
            Assert.Contains("Are you sure you want to delete the group Foxtrot ?", UI.Labels(confirm));
            int before = App.Server.Calls.Length;
            UI.Click(confirm, "Yes");
            UI.WaitForNoWindow(confirm);
            AccountsWaitFor(() => !ConsoleDriver.AccountsNodesOnGtk().Contains("    Foxtrot"), "Foxtrot gone");
            Assert.Contains("admin service.RemoveGroup OK", AccountsCallsSince(before));
            // Once the group is removed, the server answers a settings read for its old path with
            // a fault.
            Assert.Throws<XmlRpcFaultException>(() => AccountsSettingsOf("Customers\\Foxtrot"));
        }

        private const string GroupDialog = "Editing group";

        /// <summary>Opens the properties of a group from its pop-up menu in the left tree.</summary>
        private static void AccountsOpenProperties(params string[] names)
        {
            // "Configure" on the node's menu opens the dialog with this title.
            AccountsNodeMenu(names, "Configure");
            UI.WaitForWindow(GroupDialog);
        }

        private static void AccountsCloseProperties(string button)
        {
            // OK saves the settings and Cancel drops them. Either way the dialog must be gone
            // before the next test opens it again.
            UI.Click(GroupDialog, button);
            UI.WaitForNoWindow(GroupDialog);
        }

        [Fact, Order(114)]
        public void AccountsGroupPropertiesLoadAndSaveTheSettingsPages()
        {
            AccountsOpenProperties("Storage Platform", "Customers", "Acme", "Office");
            // Office is not on retention, so Roll-ups is listed and Retention is not.
            Assert.Equal(new[] { "Admin", "Notification", "Expiry", "Roll-ups", "Messages", "Updates", "Profiling", "Licences", "Features", "Permissions" },
                UI.AccountsTabs(GroupDialog));
            Assert.Equal("Admin", UI.AccountsTab(GroupDialog));
            Assert.Equal("OFFICE-KEY", UI.Member(GroupDialog, "adminPage.entCreateKey.Text"));
            // The dialog shows 20 while the server holds a defaultAccountSize of 20480, which is
            // 20 × 1024.
            Assert.Equal("20", UI.Member(GroupDialog, "adminPage.entAccSize.Text"));
            Assert.Equal("100", UI.Member(GroupDialog, "adminPage.entMaxTotal.Text"));
            Assert.Equal("Ann at the front desk", UI.Member(GroupDialog, "adminPage.notesText.Buffer.Text"));
            Assert.Equal("office@acme.example", UI.Member(GroupDialog, "notificationsPage.entNotificationEmails.Text"));
            Assert.Equal("True", UI.Member(GroupDialog, "groupExpiryPage.rbRegistered.Active"));
            Assert.Equal("3", UI.Member(GroupDialog, "groupArchivePage.spinMonthEnds.Text"));
            Assert.Equal("Leave the laptops on on Fridays", UI.Member(GroupDialog, "groupMessagesPage.messageText.Buffer.Text"));
            Assert.Equal("True", UI.Member(GroupDialog, "groupUpdatesPage.radioNo.Active"));

            UI.SetMember(GroupDialog, "adminPage.entCreateKey.Text", "OFFICE-2");
            UI.SetMember(GroupDialog, "adminPage.notesText.Buffer.Text", "Bob in the back office");
            UI.SetMember(GroupDialog, "notificationsPage.entNotificationEmails.Text", "desk@acme.example");
            UI.SetMember(GroupDialog, "groupExpiryPage.chkGroupDisabled.Active", true);
            // The spin button is set through Value and read back through Text.
            UI.SetMember(GroupDialog, "groupArchivePage.spinMonthEnds.Value", 6);
            UI.SetMember(GroupDialog, "groupMessagesPage.messageText.Buffer.Text", "Updates come on Mondays");
            UI.SetMember(GroupDialog, "groupUpdatesPage.radioYes.Active", true);
            // Taken before OK, so the save is found among the calls that follow.
            int before = App.Server.Calls.Length;
            AccountsCloseProperties("OK");
            // The save arrives after the dialog closes, so its call is polled for instead of
            // checked at once.
            AccountsEventually(() => AccountsCallsSince(before).Contains("admin group.UpdateSettings OK"), "the settings saved");

            XmlRpcStruct saved = AccountsSettingsOf("Customers\\Acme\\Office");
            Assert.Equal("OFFICE-2", saved["createKey"]);
            Assert.Equal("Bob in the back office", saved["groupContact"]);
            Assert.Equal("desk@acme.example", saved["notificationEmails"]);
            Assert.Equal(true, saved["disabled"]);
            Assert.Equal(6, saved["monthEndsToKeep"]);
            Assert.Equal("Updates come on Mondays", saved["groupMessage"]);
            // Choosing radioYes stores autoUpdate as 1.
            Assert.Equal(1, saved["autoUpdate"]);
            // what was not touched stays
            Assert.Equal(100, saved["maxTotalSpace"]);
            Assert.Equal(20480, saved["defaultAccountSize"]);
            Assert.Equal(1, saved["storagePoolId"]);

            // Reopening the dialog checks that the saved values load back into each page.
            AccountsOpenProperties("Storage Platform", "Customers", "Acme", "Office");
            Assert.Equal("OFFICE-2", UI.Member(GroupDialog, "adminPage.entCreateKey.Text"));
            Assert.Equal("Bob in the back office", UI.Member(GroupDialog, "adminPage.notesText.Buffer.Text"));
            Assert.Equal("desk@acme.example", UI.Member(GroupDialog, "notificationsPage.entNotificationEmails.Text"));
            Assert.Equal("True", UI.Member(GroupDialog, "groupExpiryPage.chkGroupDisabled.Active"));
            Assert.Equal("6", UI.Member(GroupDialog, "groupArchivePage.spinMonthEnds.Text"));
            Assert.Equal("Updates come on Mondays", UI.Member(GroupDialog, "groupMessagesPage.messageText.Buffer.Text"));
            Assert.Equal("True", UI.Member(GroupDialog, "groupUpdatesPage.radioYes.Active"));
            AccountsCloseProperties("Cancel");
        }

        [Fact, Order(115)]
        public void AccountsRetentionSettingsLoadAndSave()
        {
            AccountsOpenProperties("Storage Platform", "Customers", "Bluebird");
            // a group on retention has no roll-ups page
            Assert.Contains("Retention", UI.AccountsTabs(GroupDialog));
            Assert.DoesNotContain("Roll-ups", UI.AccountsTabs(GroupDialog));
            Assert.Equal("Europe/London", UI.Member(GroupDialog, "groupRetentionPage.TimeZoneSelection"));
            Assert.Equal("7", UI.Member(GroupDialog, "groupRetentionPage.AllBackupsDayCount"));
            Assert.Equal("30", UI.Member(GroupDialog, "groupRetentionPage.DailyBackupCount"));
            Assert.Equal("False", UI.Member(GroupDialog, "groupRetentionPage.MonthlyBackupsEnabled"));

            UI.SetMember(GroupDialog, "groupRetentionPage.DailyBackupCount", 45);
            // OK does not close the dialog here. A confirmation listing the retention changes
            // comes first.
            UI.Click(GroupDialog, "OK");
            // the changes are shown for confirmation first
            string confirm = UI.WaitForNewWindowAfter(GroupDialog);
            Assert.Contains("The following retention settings have been changed:", UI.Labels(confirm));
            int before = App.Server.Calls.Length;
            UI.Click(confirm, "Apply");
            UI.WaitForNoWindow(GroupDialog);
            // Retention is saved by a PUT to the backup groups API that answers 200, not by
            // group.UpdateSettings.
            Assert.Contains(AccountsCallsSince(before), c => c.StartsWith("admin PUT /api/backup/groups/") && c.EndsWith("/retention 200"));

            AccountsOpenProperties("Storage Platform", "Customers", "Bluebird");
            Assert.Equal("45", UI.Member(GroupDialog, "groupRetentionPage.DailyBackupCount"));
            // The field that was left alone keeps its 7.
            Assert.Equal("7", UI.Member(GroupDialog, "groupRetentionPage.AllBackupsDayCount"));
            AccountsCloseProperties("Cancel");
        }

        [Fact, Order(116)]
        public void AccountsAGroupOnRollUpsSwitchesToRetention()
        {
            // Delta is now in Partners after test 111 and is still on roll-ups.
            AccountsOpenProperties("Storage Platform", "Partners", "Delta");
            UI.AccountsShowTab(GroupDialog, "Roll-ups");
            // Pressing the switch replaces the Roll-ups page with a Retention page.
            UI.AccountsPress(GroupDialog, "groupArchivePage.switchEventClickable");
            AccountsEventually(() => UI.AccountsTabs(GroupDialog).Contains("Retention"), "the retention page");
            Assert.DoesNotContain("Roll-ups", UI.AccountsTabs(GroupDialog));
            // seeded from the roll-up settings
            Assert.Equal("UTC", UI.Member(GroupDialog, "groupRetentionPage.TimeZoneSelection"));
            Assert.Equal("62", UI.Member(GroupDialog, "groupRetentionPage.DailyBackupCount"));
            Assert.Equal("12", UI.Member(GroupDialog, "groupRetentionPage.MonthlyBackupCount"));
            Assert.Equal("31", UI.Member(GroupDialog, "groupRetentionPage.MonthlyBackupDayOfMonth"));
            UI.Click(GroupDialog, "OK");
            string confirm = UI.WaitForNewWindowAfter(GroupDialog);
            // Apply on the confirmation closes the dialog and saves the switch.
            UI.Click(confirm, "Apply");
            UI.WaitForNoWindow(GroupDialog);
            // The server now marks Delta as on retention.
            Assert.Equal(true, AccountsSettingsOf("Partners\\Delta")["retentionEnabled"]);

            AccountsOpenProperties("Storage Platform", "Partners", "Delta");
            // Reopened, Delta shows no Roll-ups page and keeps the values it was given.
            Assert.DoesNotContain("Roll-ups", UI.AccountsTabs(GroupDialog));
            Assert.Equal("62", UI.Member(GroupDialog, "groupRetentionPage.DailyBackupCount"));
            Assert.Equal("31", UI.Member(GroupDialog, "groupRetentionPage.MonthlyBackupDayOfMonth"));
            AccountsCloseProperties("Cancel");
        }
    }
}

/*
 * Drives the console's accounts view through its GTK interface to resize, disable, downgrade,
 * rename, move and delete the accounts of the group Workshop. Each job is checked twice: in the
 * visible list and on the server, through a new XML-RPC client. The tests run in the order their
 * Order attributes give and build on one another: the sizes set at 117 stay, workshop-03 becomes
 * bench-03 at 120, workshop-02 leaves the group at 124, and 125 deletes the rest. AccountsSelect
 * opens the group and selects accounts before a job, and AccountsOnServer and AccountOnServer
 * return the server's side as pipe-joined fields for comparison.
 */
using System.Linq;
using com.garmevan.rpc;
using CookComputing.XmlRpc;
using Xunit;

namespace tests
{
    /// <summary>The accounts view's jobs on the accounts of a group (the group Workshop, 50 GB, three accounts of 10 GB).</summary>
    public partial class ConsoleTests
    {
        /// <summary>
        /// Title of the console's main window; the undelete's answer boxes are found as the first
        /// new window that opens after it.
        /// </summary>
        private const string AccountsMain = "Garmevan Pro Console [Stand-in]";

        /// <summary>Shows the accounts of a group and selects some of them.</summary>
        private static void AccountsSelect(string group, params string[] accounts)
        {
            AccountsOpen("Storage Platform", group);
            // Waits until the list shows account rows rather than the group summary, so the
            // selection is made only once the group's accounts are listed.
            AccountsWaitFor(() => !ConsoleDriver.AccountsSummaryShowingOnGtk() && ConsoleDriver.AccountsRowCountOnGtk() > 0, "the account list");
            UI.AccountsSelectAccounts(accounts);
        }

        /// <summary>The server's accounts of a group (whose names contain a text) as name|size MB|enabled|paying|storage server|address overridden.</summary>
        private static string[] AccountsOnServer(string group, string like = "") =>
            new NSGroupXmlRpc("https://127.0.0.1:" + App.Server.Port, "admin", "admin").getUserDataList(group, like, "")
                .Select(a => string.Join("|", a["user"], a["limit"], a["enabled"], a["paying"], a["fsIP"], a["fsIpOverride"])).ToArray();

        /// <summary>
        /// The like filter also returns names that merely contain the text, so only the entry that
        /// starts with the exact name and a pipe counts. SingleOrDefault gives null when the
        /// account is gone, which the move and delete tests assert.
        /// </summary>
        private static string AccountOnServer(string group, string account) =>
            AccountsOnServer(group, account).SingleOrDefault(a => a.StartsWith(account + "|"));

        [Fact, Order(117)]
        public void AccountsSizesChangeWhileTheGroupsLimitHoldsThem()
        {
            // Two accounts are selected, but the size dialog is opened from the menu of
            // workshop-01 and applies to the selection.
            AccountsSelect("Workshop", "workshop-01", "workshop-02");
            AccountsAccountMenu("workshop-01", "Change Account Size...");
            UI.WaitForWindow("Change Account Size");
            // The dialog starts from the first account's present size in GB: 10240 MB shows as 10.
            Assert.Equal("10", UI.EntryText("Change Account Size", 0));
            UI.TypeKeys("Change Account Size", 0, "25");
            UI.Click("Change Account Size", "OK");
            // 25 + 25 + 10 GB is past the group's 50 GB: the second account keeps its size
            string refused = UI.WaitForNewWindowAfter("Change Account Size");
            Assert.Contains("The size of the following account could not be changed:", UI.Labels(refused));
            Assert.Contains("workshop-02\n[Over Server/Group Limit]", UI.Labels(refused));
            UI.Click(refused, "OK");
            UI.WaitForNoWindow(refused);
            // Columns 0 and 1 are name and size in MB. The last row, with an empty name, is the
            // totals: 25600 + 10240 + 10240 = 46080.
            Assert.Equal(new[] { "workshop-01|25600", "workshop-02|10240", "workshop-03|10240", "|46080" }, UI.AccountsRows(0, 1));
            // The server agrees: workshop-01 now holds 25 × 1024 = 25600 MB and workshop-02 keeps
            // 10240.
            Assert.StartsWith("workshop-01|25600|", AccountOnServer("Workshop", "workshop-01"));
            Assert.StartsWith("workshop-02|10240|", AccountOnServer("Workshop", "workshop-02"));
        }

        [Fact, Order(118)]
        public void AccountsAreDisabledAndEnabled()
        {
            AccountsSelect("Workshop", "workshop-03");
            AccountsAccountMenu("workshop-03", "Disable");
            // Column 2 of a row is the enabled flag, and the server's third field must follow it.
            AccountsWaitFor(() => ConsoleDriver.AccountsRowOnGtk("workshop-03", 2) == "False", "the account disabled");
            Assert.StartsWith("workshop-03|10240|False|", AccountOnServer("Workshop", "workshop-03"));
            // Enable runs through the view's action rather than the pop-up menu, with the account
            // still selected from the disable.
            UI.AccountsDo("EnableUser");
            AccountsWaitFor(() => ConsoleDriver.AccountsRowOnGtk("workshop-03", 2) == "True", "the account enabled");
            Assert.StartsWith("workshop-03|10240|True|", AccountOnServer("Workshop", "workshop-03"));
        }

        [Fact, Order(119)]
        public void AccountsBecomeEvaluationAndPayingAgainAndARefreshShowsIt()
        {
            AccountsSelect("Workshop", "workshop-02", "workshop-03");
            // Both selected accounts are downgraded; waiting on the last one's paying column (3)
            // shows that the job reached the list.
            UI.AccountsDo("DowngradeUser");
            AccountsWaitFor(() => ConsoleDriver.AccountsRowOnGtk("workshop-03", 3) == "False", "the accounts on evaluation");
            UI.AccountsDo("AccountsRefresh");
            // The refresh reloads from the server. Four rows means the three accounts plus the
            // totals row, whose paying column reads False.
            AccountsWaitFor(() => ConsoleDriver.AccountsRowCountOnGtk() == 4, "the list again");
            Assert.Equal(new[] { "workshop-01|True", "workshop-02|False", "workshop-03|False", "|False" }, UI.AccountsRows(0, 3));
            UI.AccountsSelectAccounts("workshop-02", "workshop-03");
            UI.AccountsDo("UpgradeUser");
            AccountsWaitFor(() => ConsoleDriver.AccountsRowOnGtk("workshop-03", 3) == "True", "the accounts paying");
            // Field 3 of the server's entry is the paying flag.
            Assert.Equal("True", AccountOnServer("Workshop", "workshop-02").Split('|')[3]);
        }

        [Fact, Order(120)]
        public void AccountsARenameNeedsANewName()
        {
            const string Rename = "Rename Backup Account";
            AccountsSelect("Workshop", "workshop-03");
            UI.AccountsDo("RenameAccount");
            UI.WaitForWindow(Rename);
            Assert.Equal("workshop-03", UI.EntryText(Rename, 0));
            // OK stays insensitive while the entry still holds the present name.
            Assert.False(UI.Sensitive(Rename, "OK"));
            // the same name in other letters is no rename
            UI.TypeKeys(Rename, 0, "WORKSHOP-03 ");
            Assert.False(UI.Sensitive(Rename, "OK"));
            // An empty name is refused as well; only a name that really differs, bench-03, makes
            // OK sensitive.
            UI.TypeKeys(Rename, 0, "");
            Assert.False(UI.Sensitive(Rename, "OK"));
            UI.TypeKeys(Rename, 0, "bench-03");
            Assert.True(UI.Sensitive(Rename, "OK"));
            UI.Click(Rename, "OK");
            UI.WaitForNoWindow(Rename);
            AccountsWaitFor(() => ConsoleDriver.AccountsRowOnGtk("bench-03", 0) == "bench-03", "the new name in the list");
            // The rename holds on the server: the group lists bench-03 in place of workshop-03,
            // and the delete test at 125 selects it by that name.
            Assert.Equal(new[] { "bench-03", "workshop-01", "workshop-02" }, AccountsOnServer("Workshop").Select(a => a.Split('|')[0]).ToArray());
        }

        [Fact, Order(121)]
        public void AccountsAPasswordIsSetForAnAccount()
        {
            const string Password = "Change password for user workshop-01";
            AccountsSelect("Workshop", "workshop-01");
            UI.AccountsDo("OverrideUserPass");
            UI.WaitForWindow(Password);
            UI.TypeKeys(Password, 0, "s3cret-pw");
            UI.TypeKeys(Password, 1, "s3cret-pw");
            // The count is taken before OK, so only calls made by the password change are searched
            // for the OverrideUserPassword call.
            int before = App.Server.Calls.Length;
            UI.Click(Password, "OK");
            string done = UI.WaitForNewWindowAfter(Password);
            Assert.Contains("The users password was changed successfully", UI.Labels(done));
            UI.Click(done, "OK");
            UI.WaitForNoWindow(done);
            Assert.Contains("admin group.OverrideUserPassword OK", AccountsCallsSince(before));
        }

        [Fact, Order(122)]
        public void AccountsMoveToAnotherStorageServer()
        {
            const string Change = "Change StorageServer for Accounts";
            AccountsSelect("Workshop", "workshop-01");
            // Column 11 holds the account's storage server. It is read before the move so the
            // dialog's offer can be checked against it.
            string current = UI.AccountsRow("workshop-01", 11);
            AccountsAccountMenu("workshop-01", "Change StorageServer...");
            UI.WaitForWindow(Change);
            string[] offered = UI.AccountsChoices(Change, 0);
            // the account's own server is not offered
            Assert.DoesNotContain(current, offered);
            // The first server on offer is chosen, so the test only needs the offer to hold at
            // least one entry.
            UI.AccountsChoose(Change, 0, offered[0]);
            UI.Click(Change, "OK");
            UI.WaitForNoWindow(Change);
            // The server's fsIP field (index 4) is polled until it names the chosen server; only
            // then is the list refreshed and compared.
            AccountsEventually(() => AccountOnServer("Workshop", "workshop-01").Split('|')[4] == offered[0], "the account on the new server");
            UI.AccountsDo("AccountsRefresh");
            AccountsWaitFor(() => ConsoleDriver.AccountsRowCountOnGtk() == 4, "the list again");
            Assert.Equal(offered[0], UI.AccountsRow("workshop-01", 11));
        }

        [Fact, Order(123)]
        public void AccountsUseAnotherStorageServerAddressForAWhile()
        {
            const string Override = "Temporarily override StorageServer address";
            AccountsSelect("Workshop", "workshop-02");
            // The account's own storage server, which removing the override must bring back.
            string own = UI.AccountsRow("workshop-02", 11);
            // offered as the console was started with OverrideSSIP
            AccountsAccountMenu("workshop-02", "Advanced", "Override StorageServer IP...");
            UI.WaitForWindow(Override);
            // The check box carries the same label as the dialog's title, and it is ticked before
            // the address and port are typed.
            UI.Click(Override, Override);
            UI.Type(Override, "IP Address or DNS Name:", "10.20.30.40");
            UI.Type(Override, "Port:", "9443");
            UI.Click(Override, "OK");
            UI.WaitForNoWindow(Override);
            AccountsWaitFor(() => ConsoleDriver.AccountsRowOnGtk("workshop-02", 11) == "10.20.30.40:9443", "the address in the list");
            // With an override, the server keeps the address as address:port in its fsIP field and
            // sets the last field, the override flag, to True.
            Assert.Equal("workshop-02|10240|True|True|10.20.30.40:9443|True", AccountOnServer("Workshop", "workshop-02"));

            // back to the account's own server: the list is reloaded
            UI.AccountsSelectAccounts("workshop-02");
            AccountsAccountMenu("workshop-02", "Advanced", "Override StorageServer IP...");
            UI.WaitForWindow(Override);
            // The dialog reopens with the override ticked; unticking it and pressing OK removes
            // the override.
            Assert.True(UI.Active(Override, Override));
            UI.Click(Override, Override);
            UI.Click(Override, "OK");
            UI.WaitForNoWindow(Override);
            // The list column is polled until it shows the own server again. The server entry must
            // then end with that server and a False override flag.
            AccountsEventually(() => UI.AccountsRow("workshop-02", 11) == own, "the account's own server");
            Assert.EndsWith("|" + own + "|False", AccountOnServer("Workshop", "workshop-02"));
        }

        [Fact, Order(124)]
        public void AccountsMoveToAnotherGroupWithTheirLicences()
        {
            AccountsSelect("Workshop", "workshop-02");
            UI.AccountsDo("MoveToGroup");
            UI.WaitForWindow("Change Group");
            // The choices are group paths, and Workshop, the account's own group, is not among
            // them.
            Assert.Equal(new[] { "Customers\\Acme\\Office", "Customers\\Archive", "Customers\\Bluebird", "Partners\\Delta" }, UI.AccountsChoices("Change Group", 0));
            UI.AccountsChoose("Change Group", 0, "Customers\\Archive");
            // The allocated licences move with the account; the last assertion reads what Workshop
            // keeps.
            UI.Click("Change Group", "Move the allocated licences");
            UI.Click("Change Group", "OK");
            // the groups' settings differ: the accounts take the new group's
            string differences = UI.WaitForNewWindowAfter("Change Group");
            Assert.Contains("The following group settings are different between the current and destination group:", UI.Labels(differences));
            Assert.Contains("Roll-up to keep", UI.Labels(differences));
            // Move accepts the differing settings. Three rows then remain: two accounts and the
            // totals.
            UI.Click(differences, "Move");
            AccountsWaitFor(() => ConsoleDriver.AccountsRowCountOnGtk() == 3, "the account gone from the list");
            // Null from AccountOnServer shows the account has left Workshop, and the second lookup
            // finds it under its new group's path.
            Assert.Null(AccountOnServer("Workshop", "workshop-02"));
            Assert.NotNull(AccountOnServer("Customers\\Archive", "workshop-02"));
            var licences = new NSGroupXmlRpc("https://127.0.0.1:" + App.Server.Port, "admin", "admin").getPluginInformation("Workshop", "");
            // Licence constant 0, which the licences page lists as Desktop and Laptop, must total
            // 2 in Workshop after the move.
            Assert.Equal(2, licences.First(l => (int)l["constant"] == 0)["total"]);
        }

        [Fact, Order(125)]
        public void AccountsADeletedAccountComesBackUnlessDeletedNow()
        {
            // bench-03 is the account renamed at 120; the group now holds only bench-03 and
            // workshop-01.
            AccountsSelect("Workshop", "bench-03");
            AccountsAccountMenu("bench-03", "Delete");
            UI.WaitForWindow("Delete Backup Account(s)");
            Assert.Contains("Do you want to delete the account bench-03 and its backup data?", UI.Labels("Delete Backup Account(s)"));
            UI.Click("Delete Backup Account(s)", "Delete");
            UI.WaitForNoWindow("Delete Backup Account(s)");
            // Two rows remain: workshop-01 and the totals.
            AccountsWaitFor(() => ConsoleDriver.AccountsRowCountOnGtk() == 2, "the account gone from the list");
            Assert.Null(AccountOnServer("Workshop", "bench-03"));

            UI.AccountsSelectAccounts("workshop-01");
            // Delete Now sits under Advanced, and its prompt asks for immediate deletion instead
            // of the usual one.
            AccountsAccountMenu("workshop-01", "Advanced", "Delete Now");
            UI.WaitForWindow("Delete Backup Account(s)");
            Assert.Contains("Do you want to delete the account workshop-01 and its backup data IMMEDIATELY?", UI.Labels("Delete Backup Account(s)"));
            UI.Click("Delete Backup Account(s)", "Delete Now");
            UI.WaitForNoWindow("Delete Backup Account(s)");
            // with its last account gone the list drops the totals row too
            AccountsWaitFor(() => ConsoleDriver.AccountsRowCountOnGtk() == 0, "the list empty");

            // an undelete (the group's menu in the left tree) brings back what was deleted with the usual delay
            AccountsOpen("Storage Platform", "Workshop");
            UI.AccountsDo("UndeleteAccounts");
            string queued = UI.WaitForNewWindowAfter(AccountsMain);
            Assert.Contains("Undelete task was queued successfully", UI.Labels(queued));
            UI.Click(queued, "OK");
            UI.WaitForNoWindow(queued);
            // Only bench-03 returns; the account removed with Delete Now is not restored.
            Assert.Equal(new[] { "bench-03" }, AccountsOnServer("Workshop").Select(a => a.Split('|')[0]).ToArray());
            AccountsOpen("Storage Platform", "Workshop");
            // A second undelete finds nothing left to restore and says so.
            UI.AccountsDo("UndeleteAccounts");
            string none = UI.WaitForNewWindowAfter(AccountsMain);
            Assert.Contains("There were no accounts found that was deleted recently", UI.Labels(none));
            UI.Click(none, "OK");
            UI.WaitForNoWindow(none);
        }

        [Fact, Order(126)]
        public void AccountsAGroupsGuidAndPathAreCopied()
        {
            AccountsNodeMenu(new[] { "Storage Platform", "Workshop" }, "Copy Group Path to Clipboard");
            // The clipboard is polled rather than read once. A top-level group's path is just its
            // name.
            AccountsEventually(() => UI.ClipboardText() == "Workshop", "the group's path");
            AccountsNodeMenu(new[] { "Storage Platform", "Workshop" }, "Copy Group GUID to Clipboard");
            // The GUID must match the groupGuid setting the server keeps for the group.
            AccountsEventually(() => UI.ClipboardText() == (string)AccountsSettingsOf("Workshop")["groupGuid"], "the group's GUID");
        }

        [Fact, Order(127)]
        public void AccountsACollectionsLevelIsSet()
        {
            string[] partners = { "Storage Platform", "Partners" };
            AccountsOpen(partners);
            // The first level is set by a pointer click on the right-clicked node's pop-up; the
            // later ones go through AccountsNodeMenu.
            UI.AccountsRightClickNode(partners);
            UI.PointerPopupItem("Set Group Type", "Marketplace");
            AccountsEventually(() => (string)AccountsSettingsOf("Partners")["groupLevel"] == "Marketplace", "the level on the server");
            // Calls are counted from here, so the PATCH check sees only the base product's save,
            // which must end with status 200.
            int before = App.Server.Calls.Length;
            AccountsNodeMenu(partners, "Set Group Type", "Base Product", "Xero");
            // The menu label Base Product is stored as BaseProduct.
            AccountsEventually(() => (string)AccountsSettingsOf("Partners")["groupLevel"] == "BaseProduct", "the base product on the server");
            Assert.Contains(AccountsCallsSince(before), c => c.StartsWith("admin PATCH /api/backup/groups/") && c.EndsWith(" 200"));
            AccountsNodeMenu(partners, "Set Group Type", "Clear");
            // Clear removes the groupLevel key from the settings instead of storing an empty
            // value.
            AccountsEventually(() => !AccountsSettingsOf("Partners").ContainsKey("groupLevel"), "the level cleared");
        }

        [Fact, Order(128)]
        public void AccountsTheFirstRightClickOnANodeShowsThatNodesMenu()
        {
            AccountsOpen("Storage Platform", "Customers", "Bluebird");
            AccountsEventually(() => UI.AccountsRow("bluebird-sql", 0) == "bluebird-sql", "the group's accounts");
            // A left click (button 1) first gives the account list the focus. The right click
            // (button 3) on Customers is therefore the first one made after the list held the
            // focus.
            UI.AccountsFocusMainWindow();
            UI.AccountsPointerClickAccount(1, "bluebird-sql");
            AccountsWaitFor(ConsoleDriver.AccountsListFocusedOnGtk, "the account list to take the focus");
            UI.AccountsFocusMainWindow();
            UI.AccountsPointerClickNode(3, "Storage Platform", "Customers");
            // the menu's items follow the view's update, which the click sets off
            AccountsEventually(() => UI.StoragePopupItems().Contains("Set Group Type"), "the collection's menu");
            // The right click also selects the node it was made on.
            Assert.Equal("Customers", UI.AccountsSelectedNode());
            UI.StorageClosePopup();
        }

        [Fact, Order(159)]
        public void AccountsAnAccountsGuidIsCopied()
        {
            AccountsOpen("Storage Platform", "Customers", "Bluebird");
            AccountsEventually(() => UI.AccountsRow("bluebird-sql", 0) == "bluebird-sql", "the group's accounts");
            UI.AccountsSelectAccounts("bluebird-sql");
            UI.AccountsRightClickAccount("bluebird-sql");
            UI.PointerPopupItem("Advanced", "Copy Account GUID to Clipboard");
            // Column 27 holds the account's GUID, the value the clipboard must end up with.
            AccountsEventually(() => UI.ClipboardText() == UI.AccountsRow("bluebird-sql", 27), "the account's GUID");
        }
    }
}

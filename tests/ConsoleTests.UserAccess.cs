/*
 * Drives the console's user access view through the UI and ConsoleDriver helpers, and checks both
 * what the grid shows and which calls App.Server logged. The xUnit facts run in the order their
 * Order attribute gives, and they build on one another: the user made at 406 is edited, switched
 * to a tenant and deleted by 409, and the group and roles made at 410 and 413 are removed again by
 * 412 and 416. Each test opens the view through UserAccessShow and takes the length of the
 * server's call log. It then works through menus and dialogs, and checks the log's new entries and
 * a refreshed grid. The first UserAccessShow call records the view shown before, and the last test
 * restores it.
 */
using System;
using System.Linq;
using System.Threading;
using com.garmevan.rpc;
using Xunit;

namespace tests
{
    /// <summary>
    /// The user access view: console users, access groups and roles of the stand-in server, and a
    /// user made here who logs in. The view comes up through its button; the seed has the users
    /// admin, operator, acmeadmin (no e-mail) and the tenant user dana, the access groups and roles
    /// Auditors and Operators (a role applies to the members of the group of its name).
    /// </summary>
    public partial class ConsoleTests
    {
        /// <summary>
        /// The collection group text of a top-level admin, as the admin row's cell 6 shows it.
        /// </summary>
        private const string UserAccessTopLevel = "Storage Platform (Top Level)";
        /// <summary>
        /// The password of the user created at 406, used again for that user's login and for the
        /// refused duplicate at 450.
        /// </summary>
        private const string UserAccessPassword = "Longer-Pass-123";

        /// <summary>The view shown before these tests; the last one shows it again.</summary>
        private static string userAccessViewBefore;

        private static void UserAccessShow(string node)
        {
            // The field is null only until the first call, so it records the view shown before the
            // first test of this file, and later calls leave it alone.
            if (userAccessViewBefore == null)
                userAccessViewBefore = UI.UserAccessCurrentView();
            // After a login the view buttons fill in later, so the button must exist before the
            // view is shown. Waiting until the view is current makes the node selection reach this
            // view's tree.
            UI.WaitFor(() => ConsoleDriver.UserAccessViewButtonLabelsOnGtk().Contains("User Access"), "the user access view's button");
            UI.UserAccessShowView("User Access");
            UI.WaitFor(() => ConsoleDriver.UserAccessCurrentViewOnGtk() == "User Access", "the user access view");
            UI.UserAccessSelect(node);
        }

        /// <summary>Runs a step that opens a window, and gives the new window's title.</summary>
        private static string UserAccessOpened(Action step)
        {
            // The list taken before the step is how the loop tells which title is new. Except
            // compares titles as a set, so a second window with a title already open does not
            // count as new.
            string[] before = UI.Windows();
            step();
            // Polls every 100 ms for up to 30 seconds. The first new title in UI.Windows order is
            // returned, so a step that opens two windows yields only one of them.
            DateTime end = DateTime.Now.AddSeconds(30);
            while (DateTime.Now < end)
            {
                string found = UI.Windows().Except(before).FirstOrDefault();
                if (found != null)
                    return found;
                Thread.Sleep(100);
            }
            // The message lists every open window, to show what the step left open instead.
            throw new TimeoutException("No new window; open: " + string.Join(", ", UI.Windows()));
        }

        private static void UserAccessClose(string window, string button)
        {
            UI.Click(window, button);
            // Waiting for the window to go keeps the next step from acting while it still closes;
            // this matters when a nested chooser must be gone before its parent's OK is clicked.
            UI.WaitForNoWindow(window);
        }

        /// <summary>
        /// The log's length marks a point in time, and UserAccessCallsSince(before) gives only what
        /// came after it, so entries from earlier tests do not count. Entries read like "admin
        /// service.AddUserAccess3 OK": the user, the call and its outcome.
        /// </summary>
        private static int UserAccessCallsNow() => App.Server.Calls.Length;

        /// <summary>
        /// Relies on the log only growing, so that its first before entries are the ones already
        /// seen.
        /// </summary>
        private static string[] UserAccessCallsSince(int before) => App.Server.Calls.Skip(before).ToArray();

        /// <summary>An XML-RPC client of the stand-in as admin, for changes made outside this console.</summary>
        private static NSServiceXmlRPC UserAccessOtherAdmin() => new NSServiceXmlRPC(App.Server.Address, "admin", "admin");

        private static void UserAccessRefresh(string menu)
        {
            // The menu name depends on the node: "Access Users" covers both user nodes, and groups
            // and roles have their own menus.
            UI.UserAccessMenu(menu, "Refresh");
            UI.OnGtk(() => true); // after the refresh, which runs on the GTK thread
        }

        // ---- the jobs ----------------------------------------------------------------------

        [Fact, Order(400)]
        public void UserAccessListsTheClassicUsers()
        {
            UserAccessShow("Classic Users");

            // The tree holds four nodes in this order, the two kinds of users ahead of groups and
            // roles.
            Assert.Equal(new[] { "Classic Users", "Tenant Users", "Access Groups", "Roles" }, UI.UserAccessNodes());
            // Rows come sorted by name.
            Assert.Equal(new[] { "acmeadmin", "admin", "operator" }, UI.UserAccessRows());
            // The cell indexes used below are columns of the row's data, not positions in this
            // list: 2 is the full name, 3 the description, 5 the admin flag, 6 the collection
            // group and 15 last online.
            Assert.Equal(new[] { "Name", "Full Name", "Email", "Description", "Admin", "Collection Group", "Brands", "Read Only", "Last Online" }, UI.UserAccessColumns());
            Assert.Equal("Console Operator", UI.UserAccessCell("operator", 2));
            Assert.Equal("Daily checks", UI.UserAccessCell("operator", 3));
            Assert.Equal(UserAccessTopLevel, UI.UserAccessCell("admin", 6));
            Assert.Equal("Customers\\Acme", UI.UserAccessCell("acmeadmin", 6));
            Assert.Equal("False", UI.UserAccessCell("operator", 5));
            Assert.NotEqual("", UI.UserAccessCell("admin", 15)); // admin is logged in: last online
            // The whole log is searched, since the view's first fetch may have happened before
            // this test.
            Assert.Contains("admin service.GetUserAccessFiltered OK", App.Server.Calls);
        }

        [Fact, Order(401)]
        public void UserAccessListsTheTenantUsers()
        {
            UserAccessShow("Tenant Users");

            Assert.Equal(new[] { "dana" }, UI.UserAccessRows());
            Assert.Contains("Tenant Name", UI.UserAccessColumns());
            // For tenant users, cell 18 holds the tenant name and cell 9 the e-mail.
            Assert.Equal("Bluebird", UI.UserAccessCell("dana", 18));
            Assert.Equal("dana@bluebird.example", UI.UserAccessCell("dana", 9));
            Assert.Equal("useraccess-migrated-tenant", UI.UserAccessCell("dana", 0));
        }

        [Fact, Order(402)]
        public void UserAccessFilterNarrowsTheListAndTheNextFetch()
        {
            UserAccessShow("Classic Users");
            // Matching ignores case, since "OPER" keeps operator.
            UI.UserAccessFilter("OPER");
            Assert.Equal(new[] { "operator" }, UI.UserAccessRows());

            // the text also goes to the server with the next fetch: cleared afterwards, the list
            // holds only what the server sent, until it is fetched again
            UserAccessRefresh("Access Users");
            UI.UserAccessFilter("");
            // The list kept after clearing the text is what the filtered fetch returned, not the
            // full list.
            Assert.Equal(new[] { "operator" }, UI.UserAccessRows());
            UserAccessRefresh("Access Users");
            // With an empty filter, the fetch brings back all three users.
            Assert.Equal(new[] { "acmeadmin", "admin", "operator" }, UI.UserAccessRows());

            // on a platform without tenants the one user list's toolbar gives the text fetched with
            using (var plain = new PlatformServerProcess(tenants: false))
            {
                AddPlatformAndLogIn(plain.Address, "Plain", "admin", "admin");
                // The status text names the new connection and user, which shows the login
                // finished.
                UI.WaitFor(() => ConsoleDriver.StatusTextOnGtk() == "Connected to: Plain - Logged on as: admin", "the login");
                // Without tenants the tree has one user node, "Access Users", instead of the
                // classic and tenant nodes.
                UserAccessShow("Access Users");
                UI.UserAccessFilter("OPER");
                UserAccessRefresh("Access Users");
                UI.UserAccessFilter("");
                Assert.Equal(new[] { "operator" }, UI.UserAccessRows());
                // Returns to the main server's connection and removes Plain before the process
                // ends.
                ConnectToTheStandInRemoving("Plain");
            }
        }

        [Fact, Order(403)]
        public void UserAccessListsTheAccessGroups()
        {
            UserAccessShow("Access Groups");

            Assert.Equal(new[] { "Auditors", "Operators" }, UI.UserAccessRows());
            Assert.Equal("Day-to-day operators", UI.UserAccessCell("Operators", 2));
            // Cell 3 lists the group's members, joined by commas.
            Assert.Equal("operator", UI.UserAccessCell("Operators", 3));
        }

        [Fact, Order(404)]
        public void UserAccessListsTheRoles()
        {
            UserAccessShow("Roles");

            Assert.Equal(new[] { "Auditors", "Operators" }, UI.UserAccessRows());
            Assert.Equal("Storage, read only", UI.UserAccessCell("Auditors", 2));
            // Cell 3 of a role lists its rights joined by commas, and cell 4 its views by class
            // name.
            Assert.Equal("group.GetSettings,group.GetRights", UI.UserAccessCell("Auditors", 3));
            Assert.Equal("com.garmevan.console.storageview.StorageView", UI.UserAccessCell("Auditors", 4));
        }

        [Fact, Order(405)]
        public void UserAccessRefreshShowsWhatAnotherAdminChanged()
        {
            UserAccessShow("Access Groups");
            // The change goes through its own XML-RPC session, so the console learns of it only
            // when it fetches again.
            UserAccessOtherAdmin().AddGroupAccess("Weekend", "Saturday and Sunday");
            // The grid keeps the last fetch until it is refreshed.
            Assert.DoesNotContain("Weekend", UI.UserAccessRows());

            UserAccessRefresh("Access Groups");
            Assert.Contains("Weekend", UI.UserAccessRows());
            Assert.Equal("Saturday and Sunday", UI.UserAccessCell("Weekend", 2));

            // Removed again so that later tests see only the seed's two groups.
            UserAccessOtherAdmin().RemoveGroupAccess("Weekend");
            UserAccessRefresh("Access Groups");
            Assert.DoesNotContain("Weekend", UI.UserAccessRows());
        }

        [Fact, Order(406)]
        public void UserAccessCreatesAClassicUserWhoLogsInWithOnlyTheRolesViews()
        {
            UserAccessShow("Classic Users");
            int before = UserAccessCallsNow();
            // The dialog comes from the menu, with no row selected beforehand.
            string dialog = UserAccessOpened(() => UI.UserAccessMenu("Access Users", "New User..."));
            Assert.Equal("New Access User", dialog);
            // Create starts off while the fields are empty.
            Assert.False(UI.Sensitive(dialog, "Create"));
            // SetMember writes the entry's text by member path, much as typing would, so the
            // dialog's checks run on it.
            UI.SetMember(dialog, "entUserName.Text", "pat");
            UI.SetMember(dialog, "entFullName.Text", "Pat Doe");
            UI.SetMember(dialog, "entEmail.Text", "pat@example.com");
            // no password, then one of ten characters (the dialog asks for twelve), then a
            // confirmation that differs: Create stays off
            Assert.False(UI.Sensitive(dialog, "Create"));
            UI.SetMember(dialog, "entPassword.Text", "Abcdefgh12");
            UI.SetMember(dialog, "entConfirmPassword.Text", "Abcdefgh12");
            Assert.False(UI.Sensitive(dialog, "Create"));
            // View Storage locks Read Only; taking Admin away again leaves both locked
            UI.Click(dialog, "Admin");
            UI.Click(dialog, "View Storage");
            UI.Click(dialog, "Admin");
            Assert.False(UI.Sensitive(dialog, "Read Only"));
            UI.SetMember(dialog, "entPassword.Text", UserAccessPassword);
            UI.SetMember(dialog, "entConfirmPassword.Text", UserAccessPassword + "x");
            Assert.False(UI.Sensitive(dialog, "Create"));
            // The mismatch is shown as a label in the dialog and does not open another window.
            Assert.Contains("Passwords do not match.", UI.Labels(dialog));
            UI.SetMember(dialog, "entConfirmPassword.Text", UserAccessPassword);
            Assert.True(UI.Sensitive(dialog, "Create"));
            UI.Click(dialog, "Create");
            // The dialog stays open after Create, so the test waits for the row and then closes
            // the dialog itself.
            UI.WaitFor(() => ConsoleDriver.UserAccessRowsOnGtk().Contains("pat"), "the new user's row");
            UserAccessClose(dialog, "Close");
            Assert.Contains("admin service.AddUserAccess3 OK", UserAccessCallsSince(before));
            Assert.Equal("Pat Doe", UI.UserAccessCell("pat", 2));

            // membership of the access group Auditors gives the user the role Auditors
            string properties = UserAccessOpened(() => UI.UserAccessActivate("pat"));
            Assert.Equal("Edit Classic User", properties);
            string groups = UserAccessOpened(() => UI.Click(properties, "Add"));
            UI.UserAccessSelectRowsWhere(groups, 1, "Auditors");
            // The chooser closes first; the membership is sent only with the properties dialog's
            // OK.
            UserAccessClose(groups, "OK");
            UserAccessClose(properties, "OK");
            Assert.Contains("admin service.AddUsersToGroupsAccess OK", UserAccessCallsSince(before));
            // Cell 4 lists the user's access groups.
            Assert.Equal("Auditors", UI.UserAccessCell("pat", 4));

            // the new user logs in and sees only the role's view
            AddPlatformAndLogIn(App.Server.Address, "Pat", "pat", UserAccessPassword);
            UI.WaitFor(() => ConsoleDriver.StatusTextOnGtk() == "Connected to: Pat - Logged on as: pat", "pat's login");
            // The status text appears before the view buttons, so the test waits for at least one
            // button before it compares them.
            UI.WaitFor(() => ConsoleDriver.UserAccessViewButtonLabelsOnGtk().Length > 0, "pat's views");
            Assert.Equal(new[] { "Storage Management" }, UI.ViewButtons());
            // Searched in the whole log, where the login is recorded under the new user's name.
            Assert.Contains("pat service.SPLogin OK", App.Server.Calls);

            // back to admin; the connection made for pat goes
            ConnectToTheStandInRemoving("Pat");
            UI.WaitFor(() => ConsoleDriver.UserAccessViewButtonLabelsOnGtk().Contains("User Access"), "admin's views");
            // After a login of a user with other views, the view shown at the next login gets its
            // menu only once another view has been shown (a fault of the main window, reported).
            UI.UserAccessShowView("Storage Management");
            UI.WaitFor(() => ConsoleDriver.UserAccessCurrentViewOnGtk() == "Storage Management", "the storage view");
        }

        [Fact, Order(407)]
        public void UserAccessEditsAUser()
        {
            UserAccessShow("Classic Users");
            int before = UserAccessCallsNow();
            string properties = UserAccessOpened(() => UI.UserAccessActivate("pat"));
            // On the edit dialog the entries sit under generalPage, unlike on the new-user dialog.
            UI.SetMember(properties, "generalPage.entFullName.Text", "Pat Smith");
            UI.SetMember(properties, "generalPage.entDescription.Text", "Night shift");
            UserAccessClose(properties, "OK");
            Assert.Contains("admin service.EditUserAccess OK", UserAccessCallsSince(before));
            // The grid takes the new name right after OK, before any refetch.
            Assert.Equal("Pat Smith", UI.UserAccessCell("pat", 2));

            // what the server keeps
            UserAccessRefresh("Access Users");
            Assert.Equal("Pat Smith", UI.UserAccessCell("pat", 2));
            Assert.Equal("Night shift", UI.UserAccessCell("pat", 3));
            Assert.Equal("Auditors", UI.UserAccessCell("pat", 4));

            // turning Admin off leaves a Top Level admin with no collection
            string acme = UserAccessOpened(() => UI.UserAccessActivate("acmeadmin"));
            UI.Click(acme, "Top Level");
            UI.Click(acme, "Admin");
            Assert.Equal("", UI.Member(acme, "generalPage.entAdminGroup.Text"));
            // Cancel sends nothing, so acmeadmin keeps its collection group for the later tests.
            UserAccessClose(acme, "Cancel");
        }

        [Fact, Order(408)]
        public void UserAccessSwitchesAClassicUserToATenant()
        {
            UserAccessShow("Classic Users");
            int before = UserAccessCallsNow();
            // The switch acts on the selected rows, so the user is selected before the menu is
            // used.
            UI.UserAccessSelectRows("pat");
            string choose = UserAccessOpened(() => UI.UserAccessMenu("Access Users", "Switch to Tenant..."));
            Assert.Equal("Switch to Tenant User", choose);
            // Tenant names are indented by four spaces, and the row must be picked by the same
            // indented text.
            Assert.Equal(new[] { "    Bluebird", "    Bluebird Labs" }, UI.UserAccessListColumn(choose, 0, 1));
            UI.UserAccessSelectRowsWhere(choose, 1, "    Bluebird Labs");
            UserAccessClose(choose, "OK");
            UI.WaitFor(() => !ConsoleDriver.UserAccessRowsOnGtk().Contains("pat"), "pat to leave the classic users");
            // The switch is recorded as a REST PUT whose path holds the user, with status 200, and
            // not as an XML-RPC method.
            Assert.Contains(UserAccessCallsSince(before), c => c.StartsWith("admin PUT /api/access/users/") && c.EndsWith(" 200"));

            UserAccessShow("Tenant Users");
            UserAccessRefresh("Access Users");
            // The tenant list has to be fetched again to show the switched user next to the seed's
            // tenant user.
            Assert.Equal(new[] { "dana", "pat" }, UI.UserAccessRows());
            Assert.Equal("Bluebird Labs", UI.UserAccessCell("pat", 18));
        }

        [Fact, Order(409)]
        public void UserAccessDeletesUsers()
        {
            UserAccessShow("Tenant Users");
            int before = UserAccessCallsNow();
            UI.UserAccessSelectRows("pat");
            string confirm = UserAccessOpened(() => UI.UserAccessMenu("Access Users", "Delete User"));
            // With one row selected, the confirmation names the user.
            Assert.Contains("Remove user pat?", UI.Labels(confirm));
            UserAccessClose(confirm, "Yes");
            UI.WaitFor(() => !ConsoleDriver.UserAccessRowsOnGtk().Contains("pat"), "pat's row to go");
            Assert.Contains("admin service.RemoveUserAccess OK", UserAccessCallsSince(before));

            UserAccessRefresh("Access Users");
            Assert.Equal(new[] { "dana" }, UI.UserAccessRows());
            UserAccessShow("Access Groups");
            // Auditors has no members left, because the deleted user was added to it at 406.
            Assert.Equal("", UI.UserAccessCell("Auditors", 3));
        }

        [Fact, Order(410)]
        public void UserAccessCreatesAGroupWithAMember()
        {
            UserAccessShow("Access Groups");
            int before = UserAccessCallsNow();
            string dialog = UserAccessOpened(() => UI.UserAccessMenu("Access Groups", "New Access Group..."));
            // Create needs a name, so it is off while the fields are empty.
            Assert.False(UI.Sensitive(dialog, "Create"));
            UI.SetMember(dialog, "entGroupName.Text", "Night shift");
            UI.SetMember(dialog, "entDescription.Text", "After hours");
            Assert.True(UI.Sensitive(dialog, "Create"));
            string users = UserAccessOpened(() => UI.Click(dialog, "Add"));
            Assert.Equal("Select Users", users);
            // The chooser offers classic and tenant users alike. The names are sorted here because
            // the dialog's order is not checked.
            Assert.Equal(new[] { "acmeadmin", "admin", "dana", "operator" }, UI.UserAccessListColumn(users, 0, 1).OrderBy(n => n).ToArray());
            UI.UserAccessSelectRowsWhere(users, 1, "operator");
            UserAccessClose(users, "OK");
            // Create sends the new group and then its membership, two calls in all.
            UI.Click(dialog, "Create");
            UI.WaitFor(() => ConsoleDriver.UserAccessRowsOnGtk().Contains("Night shift"), "the new group's row");
            UserAccessClose(dialog, "Close");
            // No error window came up while the new group was fetched.
            Assert.DoesNotContain("Error", UI.Windows());
            Assert.Contains("admin service.AddGroupAccess OK", UserAccessCallsSince(before));
            Assert.Contains("admin service.AddUsersToGroupsAccess OK", UserAccessCallsSince(before));

            UserAccessRefresh("Access Groups");
            Assert.Equal("After hours", UI.UserAccessCell("Night shift", 2));
            Assert.Equal("operator", UI.UserAccessCell("Night shift", 3));
        }

        [Fact, Order(411)]
        public void UserAccessEditsAGroup()
        {
            UserAccessShow("Access Groups");
            int before = UserAccessCallsNow();
            string properties = UserAccessOpened(() => UI.UserAccessActivate("Night shift"));
            // The title is the group's name followed by "properties".
            Assert.Equal("Night shift properties", properties);
            UI.SetMember(properties, "generalPage.entDescription.Text", "Evenings");
            string users = UserAccessOpened(() => UI.Click(properties, "Add"));
            UI.UserAccessSelectRowsWhere(users, 1, "admin");
            UserAccessClose(users, "OK");
            UserAccessClose(properties, "OK");
            Assert.Contains("admin service.EditGroupAccess OK", UserAccessCallsSince(before));

            UserAccessRefresh("Access Groups");
            Assert.Equal("Evenings", UI.UserAccessCell("Night shift", 2));
            // The order of the members is not fixed, so they are sorted before the comparison.
            Assert.Equal("admin,operator", string.Join(",", UI.UserAccessCell("Night shift", 3).Split(',').OrderBy(u => u)));
        }

        [Fact, Order(412)]
        public void UserAccessDeletesAGroup()
        {
            UserAccessShow("Access Groups");
            int before = UserAccessCallsNow();
            // The delete acts on the selected row.
            UI.UserAccessSelectRows("Night shift");
            string confirm = UserAccessOpened(() => UI.UserAccessMenu("Access Groups", "Delete Access Group"));
            Assert.Contains("Delete group Night shift?", UI.Labels(confirm));
            UserAccessClose(confirm, "Yes");
            UI.WaitFor(() => !ConsoleDriver.UserAccessRowsOnGtk().Contains("Night shift"), "the group's row to go");
            // the users are fetched again (their groups changed) without a fault
            Assert.DoesNotContain("Error", UI.Windows());
            Assert.Contains("admin service.RemoveGroupAccess OK", UserAccessCallsSince(before));

            UserAccessRefresh("Access Groups");
            // Only the seed's groups remain.
            Assert.Equal(new[] { "Auditors", "Operators" }, UI.UserAccessRows());
        }

        [Fact, Order(413)]
        public void UserAccessCreatesARole()
        {
            UserAccessShow("Roles");
            int before = UserAccessCallsNow();
            string dialog = UserAccessOpened(() => UI.UserAccessMenu("Roles", "New Role..."));
            Assert.Equal("New Role", dialog);
            // rights are the platform's group.* and reports.* methods
            Assert.Contains("group.UploadSnapshots", UI.UserAccessListColumn(dialog, 0, 3));
            // Service methods are not offered as rights.
            Assert.DoesNotContain("service.GetFileServers", UI.UserAccessListColumn(dialog, 0, 3));
            // views offered: only the accounts, activity and reports views
            string[] views = UI.UserAccessListColumn(dialog, 1, 3);
            Assert.NotEmpty(views);
            Assert.DoesNotContain("com.garmevan.console.storageview.StorageView", views);
            // UserAccessTypeBeside types into the entry next to the given label.
            UI.UserAccessTypeBeside(dialog, "Name:", "Night auditors");
            UI.UserAccessTypeBeside(dialog, "Description:", "Reads settings at night");
            UI.UserAccessTick(dialog, 0, true, "group.GetSettings");
            // Ticks every view offered in list 1.
            UI.UserAccessTickAll(dialog, 1, true);
            UserAccessClose(dialog, "OK");
            UI.WaitFor(() => ConsoleDriver.UserAccessRowsOnGtk().Contains("Night auditors"), "the new role's row");
            Assert.Contains("admin service.AddRoleAccess OK", UserAccessCallsSince(before));
            Assert.Contains("admin service.AddRightsToRoleAccess OK", UserAccessCallsSince(before));
            // Saving a new role takes three calls: one adds the role, one its rights and one edits
            // it.
            Assert.Contains("admin service.EditRoleAccess OK", UserAccessCallsSince(before));

            UserAccessRefresh("Roles");
            Assert.Equal("Reads settings at night", UI.UserAccessCell("Night auditors", 2));
            // The saved rights hold group.GetRights as well as the one ticked, the same pair the
            // seed's Auditors role has.
            Assert.Equal("group.GetSettings,group.GetRights", UI.UserAccessCell("Night auditors", 3));
            // The role holds every view offered, in the dialog's order.
            Assert.Equal(string.Join(",", views), UI.UserAccessCell("Night auditors", 4));
            // Cell 5 holds the name of the user who made the role.
            Assert.Equal("admin", UI.UserAccessCell("Night auditors", 5));
        }

        [Fact, Order(414)]
        public void UserAccessEditsARole()
        {
            UserAccessShow("Roles");
            int before = UserAccessCallsNow();
            string dialog = UserAccessOpened(() => UI.UserAccessActivate("Night auditors"));
            // Here the title ends in "Properties" with a capital, unlike the group dialog.
            Assert.Equal("Night auditors Properties", dialog);
            UI.UserAccessTypeBeside(dialog, "Description:", "Reads accounts too");
            UI.UserAccessTick(dialog, 0, true, "group.UploadSnapshots");
            UserAccessClose(dialog, "OK");
            Assert.Contains("admin service.AddRightsToRoleAccess OK", UserAccessCallsSince(before));
            Assert.Contains("admin service.EditRoleAccess OK", UserAccessCallsSince(before));

            UserAccessRefresh("Roles");
            Assert.Equal("Reads accounts too", UI.UserAccessCell("Night auditors", 2));
            // The new right comes after the two the role had before.
            Assert.Equal("group.GetSettings,group.GetRights,group.UploadSnapshots", UI.UserAccessCell("Night auditors", 3));
        }

        [Fact, Order(415)]
        public void UserAccessCopiesARole()
        {
            UserAccessShow("Roles");
            UI.UserAccessSelectRows("Night auditors");
            string input = UserAccessOpened(() => UI.UserAccessMenu("Roles", "Copy Role"));
            Assert.Equal("Copy Role", input);
            // TypeKeys types into the first entry of the input dialog, which holds the new name.
            UI.TypeKeys(input, 0, "Night auditors 2");
            UserAccessClose(input, "OK");
            UI.WaitFor(() => ConsoleDriver.UserAccessRowsOnGtk().Contains("Night auditors 2"), "the copy's row");

            UserAccessRefresh("Roles");
            // The copy has the same rights, views and description as the role it was copied from.
            Assert.Equal(UI.UserAccessCell("Night auditors", 3), UI.UserAccessCell("Night auditors 2", 3));
            Assert.Equal(UI.UserAccessCell("Night auditors", 4), UI.UserAccessCell("Night auditors 2", 4));
            Assert.Equal("Reads accounts too", UI.UserAccessCell("Night auditors 2", 2));
        }

        [Fact, Order(416)]
        public void UserAccessDeletesARole()
        {
            UserAccessShow("Roles");
            int before = UserAccessCallsNow();
            // Deleted one at a time, because each confirmation names its role.
            foreach (string role in new[] { "Night auditors", "Night auditors 2" })
            {
                UI.UserAccessSelectRows(role);
                string confirm = UserAccessOpened(() => UI.UserAccessMenu("Roles", "Delete Role"));
                Assert.Contains("Remove role " + role + "?", UI.Labels(confirm));
                UserAccessClose(confirm, "Yes");
            }
            // Two rows are left, the seed's roles.
            UI.WaitFor(() => ConsoleDriver.UserAccessRowsOnGtk().Length == 2, "the roles' rows to go");
            // Counts the removals, so each of the two roles took exactly one call.
            Assert.Equal(2, UserAccessCallsSince(before).Count(c => c == "admin service.RemoveRoleAccess OK"));

            UserAccessRefresh("Roles");
            Assert.Equal(new[] { "Auditors", "Operators" }, UI.UserAccessRows());
        }

        // ---- rules and error paths -------------------------------------------------------------

        [Fact, Order(417)]
        public void UserAccessAUsersPopUpMenuOffersItsJobs()
        {
            UserAccessShow("Classic Users");
            // Right-clicks the row under the pointer, which selects it for the menu's items.
            UI.UserAccessPointerRightClick("operator");
            // The first call only opens the menu; the items are read after the next pass of the
            // main loop.
            UI.StoragePopupItems();
            UI.OnGtk(() => true); // the view's update, which runs after each pass of the main loop
            // Only the first three items are compared; the menu may hold more after them.
            Assert.Equal(new[] { "Configure", "New User...", "Delete User" }, UI.StoragePopupItems().Take(3));
            string properties = UserAccessOpened(() => UI.PointerPopupItem("Configure"));
            Assert.Equal("Edit Classic User", properties);
            // Configure opens the clicked user's dialog, as its user name shows.
            Assert.Equal("operator", UI.Member(properties, "generalPage.entUserName.Text"));
            // Cancel sends no change.
            UserAccessClose(properties, "Cancel");
        }

        [Fact, Order(450)]
        public void UserAccessAUserNameThatIsTakenIsRefusedAndTheDialogKeepsTheEntries()
        {
            UserAccessShow("Classic Users");
            int before = UserAccessCallsNow();
            string dialog = UserAccessOpened(() => UI.UserAccessMenu("Access Users", "New User..."));
            UI.SetMember(dialog, "entUserName.Text", "operator");
            UI.SetMember(dialog, "entEmail.Text", "someone@example.com");
            UI.SetMember(dialog, "entPassword.Text", UserAccessPassword);
            UI.SetMember(dialog, "entConfirmPassword.Text", UserAccessPassword);
            // A name that is already taken opens an error window over the dialog, instead of
            // closing it.
            string error = UserAccessOpened(() => UI.Click(dialog, "Create"));
            Assert.Contains("The user operator already exists", UI.Labels(error));
            UserAccessClose(error, "OK");
            // The dialog is still open and keeps what was typed, so it could be corrected and sent
            // again.
            Assert.Equal("operator", UI.Member(dialog, "entUserName.Text"));
            UserAccessClose(dialog, "Close");
            // The server's refusal is logged as a fault with code 5.
            Assert.Contains("admin service.AddUserAccess3 fault 5", UserAccessCallsSince(before));
            Assert.Equal(1, UI.UserAccessRows().Count(r => r == "operator"));
        }

        [Fact, Order(451)]
        public void UserAccessTheUserLoggedInCannotBeDeleted()
        {
            UserAccessShow("Classic Users");
            int before = UserAccessCallsNow();
            // Two rows are selected, and one of them is the user who is logged in.
            UI.UserAccessSelectRows("admin", "operator");
            string confirm = UserAccessOpened(() => UI.UserAccessMenu("Access Users", "Delete User"));
            // With several rows the confirmation names no user.
            Assert.Contains("Remove selected users?", UI.Labels(confirm));
            string warning = UserAccessOpened(() => UI.Click(confirm, "Yes"));
            Assert.Contains("Please reconnect as a different user to delete the account 'admin'.", UI.Labels(warning));
            UserAccessClose(warning, "OK");
            // No removal was sent at all, so operator stays as well: the logged-in user stops the
            // whole deletion.
            Assert.DoesNotContain(UserAccessCallsSince(before), c => c.Contains("RemoveUserAccess"));
            Assert.Equal(new[] { "acmeadmin", "admin", "operator" }, UI.UserAccessRows());
        }

        [Fact, Order(452)]
        public void UserAccessAUserWithoutAnEmailIsNotSwitchedToATenant()
        {
            UserAccessShow("Classic Users");
            int before = UserAccessCallsNow();
            UI.UserAccessSelectRows("acmeadmin");
            // The error comes straight from the menu, before any tenant chooser opens.
            string error = UserAccessOpened(() => UI.UserAccessMenu("Access Users", "Switch to Tenant..."));
            Assert.Contains("An email address is required for user acmeadmin to be switched to tenant user.", UI.Labels(error));
            UserAccessClose(error, "OK");
            // No REST call to the access API was made.
            Assert.DoesNotContain(UserAccessCallsSince(before), c => c.Contains("/api/access/"));
            Assert.Contains("acmeadmin", UI.UserAccessRows());
        }

        [Fact, Order(453)]
        public void UserAccessARoleWithoutAViewIsRefused()
        {
            UserAccessShow("Roles");
            int before = UserAccessCallsNow();
            string dialog = UserAccessOpened(() => UI.UserAccessMenu("Roles", "New Role..."));
            UI.UserAccessTypeBeside(dialog, "Name:", "Viewless");
            UI.UserAccessTick(dialog, 0, true, "group.GetSettings");
            // Unticks every view in list 1.
            UI.UserAccessTickAll(dialog, 1, false);
            // OK with no views opens an error while the role dialog stays open, so the dialog is
            // cancelled afterwards.
            string error = UserAccessOpened(() => UI.Click(dialog, "OK"));
            Assert.Contains("A role requires at least one view", UI.Labels(error));
            UserAccessClose(error, "OK");
            UserAccessClose(dialog, "Cancel");
            // No role was sent to the server.
            Assert.DoesNotContain(UserAccessCallsSince(before), c => c.Contains("AddRoleAccess"));
            Assert.DoesNotContain("Viewless", UI.UserAccessRows());
        }

        [Fact, Order(454)]
        public void UserAccessAFilterThatFindsNobodyShowsAnEmptyList()
        {
            UserAccessShow("Classic Users");
            UI.UserAccessFilter("nobody-like-this");
            // The window list taken before the fetch shows that an empty result opens no new
            // window.
            string[] before = UI.Windows();
            UserAccessRefresh("Access Users");
            Assert.Empty(UI.UserAccessRows());
            Assert.Equal(before, UI.Windows());
            UI.UserAccessFilter("");
            UserAccessRefresh("Access Users");
            // Clearing the filter and fetching again restores the three seed users for later
            // tests.
            Assert.Equal(new[] { "acmeadmin", "admin", "operator" }, UI.UserAccessRows());
        }

        [Fact, Order(499)]
        public void UserAccessLeavesTheViewShownBefore()
        {
            // Switches back only when some other view was recorded; if the user access view was
            // already showing, nothing changes.
            if (userAccessViewBefore != null && userAccessViewBefore != "User Access")
            {
                UI.UserAccessShowView(userAccessViewBefore);
                // Waits until this view is no longer current, rather than for the recorded name.
                UI.WaitFor(() => ConsoleDriver.UserAccessCurrentViewOnGtk() != "User Access", "the view shown before");
            }
            // The status bar matches Connected, so the main connection is the active one again.
            Assert.Equal(Connected, UI.StatusText());
            // Only the main window is open, so every dialog these tests opened was closed.
            Assert.Equal(new[] { UI.MainTitle() }, UI.Windows());
        }
    }
}

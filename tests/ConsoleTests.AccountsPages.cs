/*
 * Opens the properties dialog of Customers\Acme\Office on its Profiling, Licences, Features and
 * Permissions pages, changes them through their widgets, and saves with OK. It then checks the
 * server's calls, the stored settings, and the dialog reopened. AccountsPagesShowView brings up
 * the accounts view, logging in first if the console is still asking for the password.
 * AccountsPagesOpenOffice opens the dialog on a tab, and AccountsPagesSave counts the server calls
 * made after OK. Widgets inside the pages are addressed by dotted member paths built from the
 * constants here. The last test gives one permission to two groups at once and reads it back from
 * both the server and the dialog.
 */
using System.Linq;
using com.garmevan.rpc;
using CookComputing.XmlRpc;
using Xunit;

namespace tests
{
    /// <summary>
    /// The pages of a group's properties that keep more than settings: profiling, licences,
    /// features and permissions; and the permissions of several groups at once.
    /// </summary>
    public partial class ConsoleTests
    {
        /// <summary>
        /// Member-path prefixes of the profiling page's two sections; a widget name is appended to
        /// reach one of their tree views or buttons.
        /// </summary>
        private const string AccountsPagesDialog = "Editing group";
        private const string AccountsPagesProfiling = "groupProfilingPage.optionEnforcementSection.";
        private const string AccountsPagesInclusions = "groupProfilingPage.inclusionsSection.";

        /// <summary>Shows the accounts view; a run of these tests alone first gives the password the console asks for on start.</summary>
        private static void AccountsPagesShowView()
        {
            // Either the view button or the reconnect window may come first: a console that is
            // already logged in shows the button, and one just started asks for the password.
            AccountsEventually(() => UI.ViewButtons().Contains("Account Management") || UI.Windows().Contains("Reconnect to Stand-in"), "the login");
            if (!UI.ViewButtons().Contains("Account Management"))
            {
                UI.Type("Reconnect to Stand-in", "Password:", "admin");
                UI.Click("Reconnect to Stand-in", "Connect");
                AccountsEventually(() => UI.ViewButtons().Contains("Account Management"), "the accounts view");
            }
            UI.AccountsShowView();
            // Waits until the left tree holds its groups, since the properties and selections that
            // follow look nodes up in it.
            AccountsWaitFor(ConsoleDriver.AccountsPagesViewLoadedOnGtk, "the left tree's groups");
        }

        /// <summary>Opens the properties of the group Customers\Acme\Office on a page.</summary>
        private static void AccountsPagesOpenOffice(string tab)
        {
            AccountsPagesShowView();
            AccountsOpenProperties("Storage Platform", "Customers", "Acme", "Office");
            UI.AccountsShowTab(AccountsPagesDialog, tab);
        }

        /// <summary>Clicks OK and waits for the dialog to close and for the calls its saving makes.</summary>
        private static void AccountsPagesSave(string dialog, string call, int times = 1)
        {
            // The call count is taken before OK, so only the save's calls are counted. The wait
            // needs exactly `times` matching calls, so an extra call keeps it waiting until it
            // times out.
            int before = App.Server.Calls.Length;
            UI.Click(dialog, "OK");
            UI.WaitForNoWindow(dialog);
            AccountsEventually(() => AccountsCallsSince(before).Count(c => c == call) == times, call);
        }

        [Fact, Order(140)]
        public void AccountsPagesProfilingEnforcesOptionsAndIncludesFolders()
        {
            AccountsPagesOpenOffice("Profiling");
            // the options on offer are the server's
            Assert.Contains("admin service.RetrieveFiles OK", App.Server.Calls);
            // Child options are indented by two spaces under their section in the left tree's
            // rows.
            Assert.Equal(new[] { "Backup", "  Backup threads", "  Backup hour", "  Verify after backup", "Network", "  Proxy server" },
                UI.AccountsPagesRows(AccountsPagesDialog, AccountsPagesProfiling + "treeview_left", 0));
            // Profiling starts off for the group, and the test then ticks it.
            Assert.Equal("False", UI.Member(AccountsPagesDialog, "groupProfilingPage.chkEnable.Active"));
            UI.Click(AccountsPagesDialog, "Enable profiling");

            // Backup threads is picked in the options tree and moved to the enforced side, where
            // it is given the value 8.
            UI.AccountsPagesSelect(AccountsPagesDialog, AccountsPagesProfiling + "treeview_left", 0, "Backup threads");
            UI.AccountsPagesClick(AccountsPagesDialog, AccountsPagesProfiling + "SectionWidget", "Enforce >>");
            UI.WaitForWindow("Option: Backup threads");
            UI.AccountsPagesSpin("Option: Backup threads", 0, 8);
            UI.Click("Option: Backup threads", "OK");
            UI.WaitForNoWindow("Option: Backup threads");

            // The filter is added first so that the inclusion can name it in its combo box.
            UI.AccountsPagesClick(AccountsPagesDialog, AccountsPagesInclusions + "btnFilterEdit.Parent", "Add...");
            UI.WaitForWindow("Add new Filter");
            UI.AccountsTypeBeside("Add new Filter", "Name:", "Docs");
            UI.AccountsTypeBeside("Add new Filter", "Specification:", "*.doc");
            UI.Click("Add new Filter", "OK");
            UI.WaitForNoWindow("Add new Filter");
            UI.AccountsPagesClick(AccountsPagesDialog, AccountsPagesInclusions + "btnInclusionEdit.Parent", "Add...");
            UI.WaitForWindow("Add new Inclusion");
            UI.AccountsTypeBeside("Add new Inclusion", "Path:", "C:\\Data");
            UI.AccountsChoose("Add new Inclusion", 0, "Docs");
            UI.Click("Add new Inclusion", "OK");
            UI.WaitForNoWindow("Add new Inclusion");
            // One UpdateSettings call saves the whole page.
            AccountsPagesSave(AccountsPagesDialog, "admin group.UpdateSettings OK");

            // The server keeps the profile as XML properties in the profiledSettings setting: the
            // enforced value, the filter as name=specification, and the inclusion as path=filter.
            string saved = (string)AccountsSettingsOf("Customers\\Acme\\Office")["profiledSettings"];
            Assert.Contains("<Property Name=\"backup.threads\">8</Property>", saved);
            Assert.Contains("<Property Name=\"inclusions.filters\">\"Docs=*.doc\"</Property>", saved);
            Assert.Contains("<Property Name=\"inclusions\">\"C:\\Data=Docs\"</Property>", saved);

            AccountsPagesOpenOffice("Profiling");
            // Reopened, the page shows what was saved: profiling on, the enforced option as
            // name=value under its section, and the filter and inclusion rows.
            Assert.Equal("True", UI.Member(AccountsPagesDialog, "groupProfilingPage.chkEnable.Active"));
            Assert.Equal(new[] { "Backup", "  Backup threads=8" }, UI.AccountsPagesRows(AccountsPagesDialog, AccountsPagesProfiling + "treeview_right", 0));
            Assert.Equal(new[] { "Docs|*.doc" }, UI.AccountsPagesRows(AccountsPagesDialog, AccountsPagesInclusions + "treeview_filters", 0, 1));
            Assert.Equal(new[] { "C:\\Data|Docs" }, UI.AccountsPagesRows(AccountsPagesDialog, AccountsPagesInclusions + "treeview_inclusions", 0, 1));
            // choosing the filter offers its Edit and Remove
            UI.AccountsPagesSelect(AccountsPagesDialog, AccountsPagesInclusions + "treeview_filters", 0, "Docs");
            UI.AccountsPagesClick(AccountsPagesDialog, AccountsPagesInclusions + "btnFilterEdit.Parent", "Edit...");
            UI.WaitForWindow("Edit Filter...");
            Assert.Equal("Docs", UI.AccountsTextBeside("Edit Filter...", "Name:"));
            UI.Click("Edit Filter...", "Cancel");
            UI.WaitForNoWindow("Edit Filter...");
            // Cancel leaves the saved settings as they are.
            AccountsCloseProperties("Cancel");
        }

        private const string AccountsPagesLicences = "groupLicencesPage.licencesGroupTree";

        /// <summary>A licence of a group as the server holds it: total|assigned.</summary>
        private static string AccountsPagesLicenceOf(string groupPath, int licence) =>
            new NSGroupXmlRpc("https://127.0.0.1:" + App.Server.Port, "admin", "admin").getPluginInformation(groupPath, "")
                .Where(l => (int)l["constant"] == licence).Select(l => l["total"] + "|" + l["assigned"]).Single();

        [Fact, Order(141)]
        public void AccountsPagesLicencesAndFeaturesAreGivenToTheGroup()
        {
            AccountsPagesOpenOffice("Licences");
            // id|name|total|assigned|remaining
            Assert.Equal(new[] { "0|Desktop and Laptop|5|0|5", "1|Server Edition|0|0|0", "3|Ent Server Edition|0|0|0", "7|MS SQL Server|0|0|0" },
                UI.AccountsPagesRows(AccountsPagesDialog, AccountsPagesLicences, 0, 1, 2, 3, 4));
            // Column 1 is the licence name; selecting Desktop and Laptop makes the Add apply to
            // that row.
            UI.AccountsPagesSelect(AccountsPagesDialog, AccountsPagesLicences, 1, "Desktop and Laptop");
            // The number to add, 3, is set straight on the spin button's member.
            UI.SetMember(AccountsPagesDialog, "groupLicencesPage.spinAdd.Value", 3);
            UI.AccountsPagesClick(AccountsPagesDialog, "groupLicencesPage.licsAddHBox", "Add");
            // 5 + 3 = 8 in total with none assigned, so 8 remain.
            AccountsEventually(() => UI.AccountsPagesRows(AccountsPagesDialog, AccountsPagesLicences, 0, 1, 2, 3, 4)[0] == "0|Desktop and Laptop|8|0|8", "the licences added");

            // the features the collection Acme has: InstantData (not yet the group's)
            UI.AccountsShowTab(AccountsPagesDialog, "Features");
            Assert.False(UI.Active(AccountsPagesDialog, "InstantData"));
            UI.Click(AccountsPagesDialog, "InstantData");
            // Saving makes two AddPlugins calls. The server then holds 8 of licence 0 with none
            // assigned, and 1 of licence 75.
            AccountsPagesSave(AccountsPagesDialog, "admin group.AddPlugins OK", 2);
            Assert.Equal("8|0", AccountsPagesLicenceOf("Customers\\Acme\\Office", 0));
            Assert.Equal("1|0", AccountsPagesLicenceOf("Customers\\Acme\\Office", 75));

            // Reopening shows that both the new total and the ticked feature were stored.
            AccountsPagesOpenOffice("Licences");
            Assert.Equal("0|Desktop and Laptop|8|0|8", UI.AccountsPagesRows(AccountsPagesDialog, AccountsPagesLicences, 0, 1, 2, 3, 4)[0]);
            UI.AccountsShowTab(AccountsPagesDialog, "Features");
            Assert.True(UI.Active(AccountsPagesDialog, "InstantData"));
            AccountsCloseProperties("Cancel");
        }

        private const string AccountsPagesPermissions = "permissionsPage.userGroupAccessVBox";
        private const string AccountsPagesAssign = "Group Permissions";

        /// <summary>Gives a user or access group a role in the open permissions dialog's list, as Add does.</summary>
        private static void AccountsPagesAddPermission(string dialog, string name, string role)
        {
            UI.AccountsPagesClick(dialog, AccountsPagesPermissions, "Add");
            UI.WaitForWindow(AccountsPagesAssign);
            // the table lists its combo boxes last first: the role's, then the name's
            UI.AccountsChoose(AccountsPagesAssign, 1, name);
            UI.AccountsChoose(AccountsPagesAssign, 0, role);
            UI.Click(AccountsPagesAssign, "Create");
            // The helper waits for Create to turn insensitive before closing; that is how it tells
            // the row was added.
            AccountsEventually(() => !UI.Sensitive(AccountsPagesAssign, "Create"), "the row added");
            UI.Click(AccountsPagesAssign, "Close");
            UI.WaitForNoWindow(AccountsPagesAssign);
        }

        [Fact, Order(142)]
        public void AccountsPagesPermissionsOfAGroupAreGivenAndShownWithTheInheritedOnes()
        {
            AccountsPagesOpenOffice("Permissions");
            Assert.Contains("admin service.GetBackupGroupsPermissions OK", App.Server.Calls);
            // The group has no permissions of its own yet. The inherited list shows names and
            // roles from the levels above it.
            Assert.Empty(UI.AccountsPagesRows(AccountsPagesDialog, AccountsPagesPermissions + ".treeView", 0, 1));
            Assert.Equal(new[] { "operator|Operators", "acmeadmin|Administrator" },
                UI.AccountsPagesRows(AccountsPagesDialog, "permissionsPage.inheritAccessVBox.treeView", 0, 1));
            // A user is given the Auditors role, and the new row's third column marks it as a
            // user.
            AccountsPagesAddPermission(AccountsPagesDialog, "dana", "Auditors");
            Assert.Equal(new[] { "dana|Auditors|user" }, UI.AccountsPagesRows(AccountsPagesDialog, AccountsPagesPermissions + ".treeView", 0, 1, 2));
            Assert.Contains("admin service.GetUserAccess OK", App.Server.Calls);
            AccountsPagesSave(AccountsPagesDialog, "admin service.ModifyPermissionsForBackupGroups OK");

            AccountsPagesOpenOffice("Permissions");
            // The reopened page fills its rows after it appears, so the test waits for them before
            // comparing.
            AccountsEventually(() => UI.AccountsPagesRows(AccountsPagesDialog, AccountsPagesPermissions + ".treeView", 0, 1, 2).Length > 0, "the group's permissions");
            Assert.Equal(new[] { "dana|Auditors|user" }, UI.AccountsPagesRows(AccountsPagesDialog, AccountsPagesPermissions + ".treeView", 0, 1, 2));
            AccountsCloseProperties("Cancel");
        }

        private const string AccountsPagesSeveral = "Permissions for multiple groups";

        [Fact, Order(143)]
        public void AccountsPagesPermissionsAreGivenToSeveralGroupsAtOnce()
        {
            AccountsPagesShowView();
            AccountsOpen("Storage Platform", "Customers");
            // More than three summary rows means the collection's groups are listed and can be
            // selected.
            AccountsWaitFor(() => ConsoleDriver.AccountsSummaryRowCountOnGtk() > 3, "the collection's groups");
            UI.AccountsSelectGroups("Archive", "Bluebird");
            UI.AccountsDo("Permissions");
            UI.WaitForWindow(AccountsPagesSeveral);
            // what both groups inherit from Customers, with its role
            Assert.Equal(new[] { "operator|Operators|inherited" }, UI.AccountsPagesRows(AccountsPagesSeveral, "permissionsPage.inheritAccessVBox.treeView", 0, 1, 2));
            // This time an access group named Auditors receives the role Auditors.
            AccountsPagesAddPermission(AccountsPagesSeveral, "Auditors", "Auditors");
            AccountsPagesSave(AccountsPagesSeveral, "admin service.ModifyPermissionsForBackupGroups OK");

            // The server is read through a second console connection. Each of the two groups must
            // hold the permission with permType 1.
            var groups = AccountsOtherConsole().GetBackupGroupsPermissions(new[] { "Customers\\Archive", "Customers\\Bluebird" });
            Assert.All(groups, g => Assert.Contains(((object[])g["permissions"]).Cast<XmlRpcStruct>(),
                p => (string)p["name"] == "Auditors" && (string)p["role"] == "Auditors" && (int)p["permType"] == 1));

            UI.AccountsSelectGroups("Archive", "Bluebird");
            UI.AccountsDo("Permissions");
            UI.WaitForWindow(AccountsPagesSeveral);
            // Reopened for the same two groups, the dialog lists the permission as their own, with
            // the type group.
            Assert.Equal(new[] { "Auditors|Auditors|group" }, UI.AccountsPagesRows(AccountsPagesSeveral, AccountsPagesPermissions + ".treeView", 0, 1, 2));
            UI.Click(AccountsPagesSeveral, "Cancel");
            UI.WaitForNoWindow(AccountsPagesSeveral);
        }
    }
}

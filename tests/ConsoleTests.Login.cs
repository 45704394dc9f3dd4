/*
 * Checks connecting to and disconnecting from the platforms served by App.Server: passwords,
 * folders, password changes, account search, help pages and the kept-alive session. The checks
 * read the console's status text, title, menus and App.Server's call log. AddPlatformAndLogIn adds
 * a platform and answers its login, leaving callers to check the outcome.
 * ConnectToTheStandInRemoving restores the admin connection and removes a platform that a test
 * added. The Order values run these tests from 0 to 18, long before the agent tests at 600, and
 * each test expects the connection state the previous one left; Order 16 runs a separate console
 * process.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace tests
{
    /// <summary>Login to the stand-in platform server and the connected session.</summary>
    public partial class ConsoleTests
    {
        /// <summary>
        /// Status text of the admin session on the default platform; tests poll for it after each
        /// connect.
        /// </summary>
        private const string Connected = "Connected to: Stand-in - Logged on as: admin";

        /// <summary>
        /// Adds a platform with Connections → Add Storage Platform..., Save &amp; Connect, and
        /// gives the password to the login that opens.
        /// </summary>
        private static void AddPlatformAndLogIn(string address, string name, string user, string password)
        {
            const string add = "Add Storage Platform";
            // Starts from the main menu, so it works whichever platform is connected.
            UI.Menu("Connections", "Add Storage Platform...");
            UI.WaitForWindow(add);
            UI.Type(add, "Platform Address*:", address);
            UI.Type(add, "Platform Name:", name);
            UI.Type(add, "Username*:", user);
            UI.Click(add, "Save & Connect");
            // The login window is whichever new window follows the add dialog, so its title does
            // not need to be known.
            string login = UI.WaitForNewWindowAfter(add);
            UI.Type(login, "Password:", password);
            // Nothing waits for the result; callers check the status text or an error window.
            UI.Click(login, "Connect");
        }

        /// <summary>Connects to the stand-in as admin again and removes a platform added for a test.</summary>
        private static void ConnectToTheStandInRemoving(string platform)
        {
            // Connecting first restores the admin session before the test's extra platform is
            // removed.
            UI.Menu("Connections", "Stand-in", "Connect");
            UI.WaitFor(() => ConsoleDriver.StatusTextOnGtk() == Connected, "the connected status");
            // UI.Open returns the title of the window opened by the Remove item, which is then
            // confirmed with Yes.
            string confirm = UI.Open("Connections", platform, "Remove");
            UI.Click(confirm, "Yes");
            UI.WaitForNoWindow(confirm);
        }

        /// <summary>Adds the platform again as "Acme" for the group administrator of Customers\Acme and connects to it.</summary>
        private static void LoginAsTheGroupAdminOfAcme()
        {
            // Uses the same server address under another platform name, with the group
            // administrator's credentials.
            AddPlatformAndLogIn(App.Server.Address, "Acme", "acmeadmin", "acmeadmin");
            UI.WaitFor(() => ConsoleDriver.StatusTextOnGtk() == "Connected to: Acme - Logged on as: acmeadmin", "the group admin's login");
        }

        [Fact, Order(0)]
        public void OnStartTheDefaultPlatformIsReconnectedOnceThePasswordIsGiven()
        {
            const string login = "Reconnect to Stand-in";
            // The console shows this reconnect window on start; the wrong password must be refused
            // with the server's message.
            UI.WaitForWindow(login);
            UI.Type(login, "Password:", "wrong");
            UI.Click(login, "Connect");
            ReportsAnswer("Error", "Unknown Username or Incorrect Password");

            // the refused reconnect leaves the console unconnected, so the toolbar connects
            const string connect = "Connect to Stand-in";
            // With no connection, the toolbar's Connect popup lists the platform.
            UI.ClickMainToolItem("Connect");
            UI.PopupMenu("Stand-in");
            UI.WaitForWindow(connect);
            UI.Type(connect, "Password:", "admin");
            UI.Click(connect, "Connect");
            UI.WaitFor(() => ConsoleDriver.StatusTextOnGtk() == Connected, "the connected status");

            Assert.EndsWith("[Stand-in]", UI.MainTitle());
            // The server log must hold the admin's SPLogin call.
            Assert.Contains(App.Server.Calls, c => c.StartsWith("admin service.SPLogin"));
            Assert.Contains("Storage Management", UI.ViewButtons());
            // While connected, the platform's submenu offers only Disconnect; test 10 checks the
            // disconnected set.
            Assert.Equal(new[] { "Disconnect" }, UI.MenuItems("Connections", "Stand-in"));
        }

        [Fact, Order(10)]
        public void LoginDisconnectFromTheMenuAndTheToolbarAndConnectAgain()
        {
            UI.Menu("Connections", "Stand-in", "Disconnect");
            // Disconnecting clears the status text, the platform name in the title and every view
            // button.
            UI.WaitFor(() => string.IsNullOrEmpty(ConsoleDriver.StatusTextOnGtk()), "the status to clear");
            Assert.DoesNotContain("[", UI.MainTitle());
            Assert.Empty(UI.ViewButtons());
            Assert.Equal(new[] { "Connect", "Remove", "Edit" }, UI.MenuItems("Connections", "Stand-in"));

            // the password typed at the start is kept, so connecting again asks for nothing
            UI.Menu("Connections", "Stand-in", "Connect");
            UI.WaitFor(() => ConsoleDriver.StatusTextOnGtk() == Connected, "the connected status");
            Assert.Contains("Storage Management", UI.ViewButtons());

            // Clicks Disconnect in the main window, found by its current title, taking the toolbar
            // path rather than the menu.
            UI.Click(UI.MainTitle(), "Disconnect");
            UI.WaitFor(() => string.IsNullOrEmpty(ConsoleDriver.StatusTextOnGtk()), "the status to clear");
            UI.Menu("Connections", "Stand-in", "Connect");
            UI.WaitFor(() => ConsoleDriver.StatusTextOnGtk() == Connected, "the connected status");
            // reconnected, the title names the platform as it did the first time
            Assert.Equal("Garmevan Pro Console [Stand-in]", UI.MainTitle());
        }

        [Fact, Order(11)]
        public void LoginWithAWrongPasswordIsRefusedWithTheServersMessage()
        {
            // A wrong password on a newly added platform; the server's message must be shown.
            AddPlatformAndLogIn(App.Server.Address, "Typo", "admin", "wrong");
            ReportsAnswer("Error", "Unknown Username or Incorrect Password");

            // the console stays usable: the saved platform connects as before
            Assert.True(string.IsNullOrEmpty(UI.StatusText()));
            // Reconnects as admin and removes the platform saved under the name Typo.
            ConnectToTheStandInRemoving("Typo");
        }

        [Fact, Order(12)]
        public void LoginChangePasswordIsRefusedForAdminAndWorksForOtherUsers()
        {
            string warning = UI.Open("Tools", "Change Password");
            // The admin account's password cannot be changed from the console; only a warning is
            // shown.
            Assert.Contains("admin account password can only be changed on the AccountServer node", UI.Labels(warning));
            UI.Click(warning, "OK");
            UI.WaitForNoWindow(warning);

            // Adds a second platform for the operator, whose password can be changed.
            AddPlatformAndLogIn(App.Server.Address, "Operations", "operator", "operator");
            UI.WaitFor(() => ConsoleDriver.StatusTextOnGtk() == "Connected to: Operations - Logged on as: operator", "the operator's login");

            string current = UI.Open("Tools", "Change Password");
            UI.Type(current, "Current Password", "operator");
            UI.Click(current, "Connect");
            UI.WaitForWindow("New password");
            // Both fields of the New password dialog receive the same value.
            UI.TypeKeys("New password", 0, "s3cret");
            UI.TypeKeys("New password", 1, "s3cret");
            UI.Click("New password", "OK");
            string done = UI.WaitForNewWindowAfter("New password");
            Assert.Contains("Your password has been changed successfully.", UI.Labels(done));
            UI.Click(done, "OK");
            UI.WaitForNoWindow(done);

            // the new password is the one the next login uses and the server accepts
            UI.Menu("Connections", "Operations", "Disconnect");
            UI.WaitFor(() => string.IsNullOrEmpty(ConsoleDriver.StatusTextOnGtk()), "the status to clear");
            // Only calls logged after this point are checked, so the earlier operator login is not
            // counted.
            int before = App.Server.Calls.Length;
            UI.Menu("Connections", "Operations", "Connect");
            UI.WaitFor(() => ConsoleDriver.StatusTextOnGtk() == "Connected to: Operations - Logged on as: operator", "the operator's login");
            // The reconnect must have logged a successful SPLogin for the operator.
            Assert.Contains("operator service.SPLogin OK", App.Server.Calls.Skip(before));

            ConnectToTheStandInRemoving("Operations");
        }

        [Fact, Order(13)]
        public void LoginGoToAccountPicksAnAccountFoundOnTheServer()
        {
            string dialog = UI.Open("Tools", "Go to Account...");
            UI.Press(dialog, "...");
            UI.WaitForWindow("Search");
            UI.Click("Search", "Accounts");
            UI.TypeKeys("Search", 0, "bluebird");
            UI.Press("Search", "Search");
            // Waits until both matching accounts are listed before comparing the rows in order.
            UI.WaitFor(() => ConsoleDriver.RowsOnGtk("Search").Length == 2, "the accounts found");
            Assert.Equal(new[] { "Customers\\Bluebird\\bluebird-sql", "Customers\\Bluebird\\bluebird-web" }, UI.Rows("Search"));
            UI.SelectRow("Search", "Customers\\Bluebird\\bluebird-web");
            UI.Click("Search", "OK");
            UI.WaitForNoWindow("Search");
            // The picked account's path lands in the Go to Account dialog's first text field.
            Assert.Equal("Customers\\Bluebird\\bluebird-web", UI.EntryText(dialog, 0));
            UI.Click(dialog, "OK");
            UI.WaitForNoWindow(dialog);
            // The account search must have reached the server's OData Accounts endpoint as admin.
            Assert.Contains(App.Server.Calls, c => c.StartsWith("admin GET /api/odata/Accounts"));
        }

        [Fact, Order(14)]
        public void LoginSessionIsKeptAliveInTheBackground()
        {
            int before = App.Server.Calls.Length;
            UI.TouchSession();
            // Only calls logged after the touch are searched for the successful PATCH of the
            // session.
            Eventually(() => App.Server.Calls.Skip(before).Contains("admin PATCH /api/sessions 200"), "the session's PATCH");
        }

        [Fact, Order(15)]
        public void LoginHelpLinksOpenTheUpdateReportAndSwaggerInTheBrowser()
        {
            UI.Menu("Help", "Manage Platform Updates");
            Eventually(() => App.Browser.Opened.Length >= 1, "the browser");
            // The update report URL carries the session as its only query parameter, on the
            // loopback address with any port.
            Assert.Matches(@"^https://127\.0\.0\.1:\d+/reports/SPVersionReport\?Session=\w+$", App.Browser.Opened.Last());
            // A session POST answered with 201 must have been logged.
            Assert.Contains(App.Server.Calls, c => c.StartsWith("admin POST /api/sessions 201"));

            UI.Menu("Help", "Open API Swagger Interface");
            Eventually(() => App.Browser.Opened.Length >= 2, "the browser");
            // The Swagger page is opened on the platform's own address.
            Assert.Equal("https://" + App.Server.Address + "/api/swagger/index", App.Browser.Opened.Last());
        }

        [Fact, Order(17)]
        public void LoginToolbarConnectAfterDisconnectConnectsToAPlatformOfAFolder()
        {
            const string edit = "Edit Storage Platform";
            UI.ClickMainToolItem("Disconnect");
            UI.WaitFor(() => string.IsNullOrEmpty(ConsoleDriver.StatusTextOnGtk()), "the status to clear");
            UI.Menu("Connections", "Stand-in", "Edit");
            UI.WaitForWindow(edit);
            // Putting the platform in a folder changes how the toolbar popup reaches it.
            UI.Type(edit, "Folder Name:", "Labs");
            UI.Click(edit, "Save");
            UI.WaitForNoWindow(edit);

            UI.ClickMainToolItem("Connect");
            // The toolbar's Connect popup now lists the platform under the Labs folder.
            UI.PointerPopupItem("Labs", "Stand-in");
            UI.WaitFor(() => ConsoleDriver.StatusTextOnGtk() == Connected, "the connected status");
            Assert.Equal("Garmevan Pro Console [Stand-in]", UI.MainTitle());

            // out of the folder again
            UI.ClickMainToolItem("Disconnect");
            UI.WaitFor(() => string.IsNullOrEmpty(ConsoleDriver.StatusTextOnGtk()), "the status to clear");
            UI.Menu("Connections", "Labs", "Stand-in", "Edit");
            UI.WaitForWindow(edit);
            // Emptying the folder name moves the platform back to the top level, where the plain
            // popup item reaches it again.
            UI.Type(edit, "Folder Name:", "");
            UI.Click(edit, "Save");
            UI.WaitForNoWindow(edit);
            UI.ClickMainToolItem("Connect");
            UI.PopupMenu("Stand-in");
            UI.WaitFor(() => ConsoleDriver.StatusTextOnGtk() == Connected, "the connected status");
        }

        /// <summary>Product Help opens the page of the view shown, a dialog's Help button the dialog's page, both shipped in help/; Disconnect opens none.</summary>
        [Fact, Order(18)]
        public void LoginHelpOpensThePagesOfTheViewShownAndOfADialog()
        {
            UI.ProgressShowView("Account Management");
            // The count is taken first, so any further opened page shows as growth.
            int opened = App.Browser.Opened.Length;
            UI.Menu("Help", "Product Help");
            Eventually(() => App.Browser.Opened.Length > opened, "the help page of the accounts view");
            // The help page is a file in the help folder next to the binaries, named after the
            // view shown.
            Assert.Equal(Path.Combine(Program.BinDir, "help", "Account Management.html"), App.Browser.Opened.Last());
            Assert.Contains("<title>Account Management</title>", File.ReadAllText(App.Browser.Opened.Last()));

            UI.Menu("Tools", "Options");
            UI.WaitForWindow("Options");
            int before = App.Browser.Opened.Length;
            UI.Click("Options", "Help");
            Eventually(() => App.Browser.Opened.Length > before, "the help page of Options");
            // A dialog's help page is named after the dialog's full class name.
            Assert.Equal(Path.Combine(Program.BinDir, "help", "com.garmevan.console.mainview.AppOptionsDialog.html"), App.Browser.Opened.Last());
            Assert.Contains("<title>Options</title>", File.ReadAllText(App.Browser.Opened.Last()));
            UI.Click("Options", "Cancel");
            UI.WaitForNoWindow("Options");

            // Disconnect clears Product Help's tick, which opens nothing more
            int shown = App.Browser.Opened.Length;
            UI.Menu("Connections", "Stand-in", "Disconnect");
            UI.WaitFor(() => string.IsNullOrEmpty(ConsoleDriver.StatusTextOnGtk()), "the status to clear");
            UI.Menu("Connections", "Stand-in", "Connect");
            UI.WaitFor(() => ConsoleDriver.StatusTextOnGtk() == Connected, "the connected status");
            // Reconnecting after the disconnect must open no further page.
            Assert.Equal(shown, App.Browser.Opened.Length);
        }

        /// <summary>
        /// In a console of its own (tests.exe run as a program, see SessionExpiryHost): once the
        /// session has expired, the next message about it ends the console with exit code 1.
        /// </summary>
        [Fact, Order(16)]
        public void LoginSessionExpiryEndsTheConsole()
        {
            // Runs tests.exe from the bin folder as a separate console in a temporary folder, with
            // no arguments.
            using (var host = new Program(Program.TempFolder(), Path.Combine(Program.BinDir, "tests.exe"), new string[0]))
            {
                // Waits up to 120000 as passed to Exited, and shows the process output if it has
                // not exited.
                Assert.True(host.Exited(120000), host.Output);
                Assert.Equal(1, host.ExitCode);
                Assert.Contains("Session expired", host.Output);
            }
        }
    }
}

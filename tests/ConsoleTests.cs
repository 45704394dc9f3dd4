/*
 * Drives one running console through a fixed run of user jobs: each test acts on the window
 * through the driver, then checks the settings or saved data the job should change. Tests build on
 * what earlier ones leave behind. The connection added by the second test is edited and removed by
 * the third, and the options test switches back to a direct connection for later jobs. xUnit makes
 * a new instance for each test and disposes it afterwards, so Dispose runs between jobs and clears
 * any dialog left open. The window-closing test runs last and reloads the settings from disk to
 * check what was saved.
 */
using System.IO;
using System.Linq;
using com.garmevan.console.common;
using Xunit;

namespace tests
{
    /// <summary>
    /// The console's jobs, run in one started console (ConsoleApp) in order; File → Exit ends it
    /// and comes last. Each part of the class covers one area.
    /// </summary>
    [TestCaseOrderer("tests.ByOrder", "tests")]
    public partial class ConsoleTests : System.IDisposable
    {
        /// <summary>
        /// Both are static views of the one shared console, so every test acts on the same window
        /// and settings.
        /// </summary>
        private static ConsoleApp App => ConsoleApp.Instance;
        private static ConsoleDriver UI => ConsoleApp.Instance.Driver;

        /// <summary>
        /// A modal dialog left open holds every later test, so one that a test leaves (when a step
        /// fails midway) is closed and the test fails for it.
        /// </summary>
        public void Dispose()
        {
            // Once the console has exited, as it has after the window-closing test, there is no
            // window left to query.
            if (!ConsoleApp.Running)
                return;
            // Dialogs still open are closed before the check, so the next test starts clean even
            // though this one now fails with their names.
            string[] left = UI.CloseModalDialogs();
            if (left.Length > 0)
                throw new System.InvalidOperationException("The test left open: " + string.Join(", ", left));
        }

        /// <summary>
        /// Setting gives a value as text, and Enum.Parse maps it onto T; for example "Manual"
        /// becomes ProxyType.Manual. Text that names no member of T throws.
        /// </summary>
        private static T Setting<T>(string name) => (T)System.Enum.Parse(typeof(T), UI.Setting(name));

        /// <summary>
        /// Waits in the test's own domain (UI.WaitFor's condition runs in the console's); a timeout
        /// also tells what detail gives.
        /// </summary>
        private static void Eventually(System.Func<bool> condition, string what, System.Func<string> detail = null, int milliseconds = 30000)
        {
            // Polls every 100 ms against a wall-clock deadline. The condition is checked before
            // the deadline, so a condition already true passes even with a zero wait. The detail
            // is called only on timeout and is added straight after what; a null detail adds
            // nothing.
            var end = System.DateTime.Now.AddMilliseconds(milliseconds);
            while (!condition())
            {
                if (System.DateTime.Now > end)
                    throw new System.TimeoutException("Waited in vain for " + what + detail?.Invoke());
                System.Threading.Thread.Sleep(100);
            }
        }

        [Fact, Order(1)]
        public void TheMainWindowComesUpWithItsMenusAndToolbar()
        {
            Assert.StartsWith("Garmevan Pro Console", UI.MainTitle());
            Assert.Contains("Add Storage Platform...", UI.MenuItems("Connections"));
            Assert.Contains("Options", UI.MenuItems("Tools"));
            Assert.Contains("About", UI.MenuItems("Help"));
        }

        [Fact, Order(2)]
        public void AStoragePlatformIsAddedOnlyWithAnAddressAndIsSaved()
        {
            const string dialog = "Add Storage Platform";
            // The dialog must keep Save insensitive while the address is blank, including when it
            // holds only spaces.
            UI.Menu("Connections", "Add Storage Platform...");
            UI.WaitForWindow(dialog);
            UI.Type(dialog, "Username*:", "admin");
            UI.Type(dialog, "Platform Address*:", "   ");
            Assert.False(UI.Sensitive(dialog, "Save"));
            // The address is typed as host and port joined by a colon, and is later read back as
            // separate Ip and Port values.
            UI.Type(dialog, "Platform Address*:", "127.0.0.1:4443");
            UI.Type(dialog, "Platform Name:", "Lab");
            UI.Type(dialog, "Folder Name:", "Labs");
            Assert.True(UI.Sensitive(dialog, "Save"));
            UI.Click(dialog, "Save");
            // The menus are read only after the dialog has gone, once the save has gone through.
            UI.WaitForNoWindow(dialog);

            // The folder name becomes a submenu of Connections, and the platform name becomes an
            // entry inside it.
            Assert.Contains("Labs", UI.MenuItems("Connections"));
            Assert.Contains("Lab", UI.MenuItems("Connections", "Labs"));

            // a new start of the program reads what this one saved
            AppSettings.AppDataDir = App.SettingsDir;
            // AppDataDir is set to the console's settings folder before the restart, so the fresh
            // singletons read the files the console wrote.
            SettingsTests.Restart();
            // The result is dropped; the call only makes sure AppSettings.Instance exists before
            // the server list is read.
            AppSettings.Instance.ToString();
            AccountServerInfo saved = AccountServerManager.Instance.GetByName("Lab");
            Assert.Equal("127.0.0.1", saved.Ip);
            Assert.Equal("4443", saved.Port);
            Assert.Equal("Labs", saved.Folder);
        }

        [Fact, Order(3)]
        public void ASavedConnectionIsEditedAndRemoved()
        {
            UI.Menu("Connections", "Labs", "Lab", "Edit");
            UI.WaitForWindow("Edit Storage Platform");
            UI.Type("Edit Storage Platform", "Platform Name:", "Lab two");
            UI.Click("Edit Storage Platform", "Save");
            UI.WaitForNoWindow("Edit Storage Platform");
            // Exactly one entry remains after the rename, so the old name has been replaced rather
            // than copied.
            Assert.Equal(new[] { "Lab two" }, UI.MenuItems("Connections", "Labs"));

            // Open returns the title of the confirmation dialog it brings up, and the later steps
            // address the dialog by that title.
            string confirm = UI.Open("Connections", "Labs", "Lab two", "Remove");
            Assert.Contains("Delete Server details for Lab two?", UI.Labels(confirm));
            UI.Click(confirm, "Yes");
            UI.WaitForNoWindow(confirm);
            // Removing the folder's only connection also removes the folder's submenu.
            Assert.DoesNotContain("Labs", UI.MenuItems("Connections"));
        }

        [Fact, Order(4)]
        public void OptionsAreSavedAndApplied()
        {
            UI.Menu("Tools", "Options");
            UI.WaitForWindow("Options");
            // Radio buttons are picked by their labels. Widgets without a usable label are set
            // through SetMember, using their member path in the dialog.
            UI.Click("Options", "Manual proxy configuration:");
            UI.SetMember("Options", "connectionSettingsPage.edtHost.Text", "proxy.example");
            UI.SetMember("Options", "connectionSettingsPage.spinPort.Value", 3128);
            UI.Click("Options", "Chrome");
            UI.SetMember("Options", "connectionSettingsPage.chkReconnectOnStartUp.Active", true);
            UI.SetMember("Options", "displaySettingsPage.spinLastBackup.Value", 14);
            UI.SetMember("Options", "displaySettingsPage.rbPluginsOneLine.Active", true);
            UI.Click("Options", "Vertical");
            UI.Click("Options", "OK");
            UI.WaitForNoWindow("Options");

            Assert.Equal(ProxyType.Manual, Setting<ProxyType>("proxyType"));
            Assert.Equal("proxy.example", UI.Setting("proxyHost"));
            // The proxy for a URL is built from the saved host and the port spin value 3128.
            Assert.Equal("http://proxy.example:3128/", UI.Proxy("http://example.com/"));
            Assert.Equal(LoginBrowser.Chrome, Setting<LoginBrowser>("loginBrowser"));
            Assert.Equal("True", UI.Setting("reconnectOnStartUp"));
            // The spin value for the last backup is stored as the daysWarning setting.
            Assert.Equal("14", UI.Setting("daysWarning"));
            Assert.Equal("OneLine", UI.Setting("pluginDisplay"));
            Assert.Equal("True", UI.Setting("dockViewsVertically"));

            // the dialog shows what was saved; back to a direct connection for the jobs that follow
            UI.Menu("Tools", "Options");
            // Reopening the dialog must show the saved proxy choice and host.
            UI.WaitForWindow("Options");
            Assert.True(UI.Active("Options", "Manual proxy configuration:"));
            Assert.Equal("proxy.example", UI.Member("Options", "connectionSettingsPage.edtHost.Text"));
            UI.Click("Options", "Direct connection to the internet");
            UI.SetMember("Options", "connectionSettingsPage.chkReconnectOnStartUp.Active", false);
            UI.Click("Options", "OK");
            UI.WaitForNoWindow("Options");
            Assert.Equal(ProxyType.None, Setting<ProxyType>("proxyType"));
        }

        [Fact, Order(5)]
        public void TheToolbarContextMenuSetsStyleAndIconSize()
        {
            UI.ToolbarContextMenu();
            UI.PopupMenu("Style", "Text Only");
            // UI.WaitFor checks the settings inside the console, where the change is made. Each
            // popup closes once an item is chosen, so the context menu is opened again before the
            // next choice.
            UI.WaitFor(() => AppSettings.Instance.toolbarStyle == Gtk.ToolbarStyle.Text, "the text-only style");
            UI.ToolbarContextMenu();
            UI.PopupMenu("Icon Size", "Small");
            UI.WaitFor(() => AppSettings.Instance.toolbarSize == Gtk.IconSize.SmallToolbar, "the small icon size");
            // ToolbarStyles reports entries as style/size, so this one entry shows both choices
            // were applied together.
            Assert.Contains("Text/SmallToolbar", UI.ToolbarStyles());
        }

        [Fact, Order(6)]
        public void HelpAboutShowsTheVersion()
        {
            string about = UI.Open("Help", "About");
            Assert.Contains("Version: ", UI.Labels(about));
            // readable: text some pixels high, in a colour apart from the white it stands on
            string[] look = UI.AboutVersion(about).Split('|');
            // AboutVersion returns height and visibility separated by '|'. A height under 8 pixels
            // fails with the height in the message.
            Assert.True(int.Parse(look[0]) >= 8, "The version is " + look[0] + " pixels high");
            Assert.Equal("seen", look[1]);
            UI.Click(about, "OK");
            UI.WaitForNoWindow(about);
        }

        /// <summary>
        /// In a console of its own (tests.exe run as a program with "exit", see SessionExpiryHost):
        /// File → Exit ends the console's Main and the process with it, which takes its window.
        /// </summary>
        [Fact, Order(19)]
        public void FileExitClosesTheWindowAndEndsTheProgramAtOnce()
        {
            // Starts tests.exe as its own process in a temp folder with the argument "exit";
            // disposing the host at the end of the using block deals with that process.
            using (var host = new Program(Program.TempFolder(), Path.Combine(Program.BinDir, "tests.exe"), new[] { "exit" }))
            {
                // Waits up to 120 s for either the exit log line or the process ending. Exited(0)
                // is the exit check with a zero wait, and the process output is shown on timeout.
                Eventually(() => host.Output.Contains("File > Exit chosen") || host.Exited(0), "File > Exit", () => host.Output, 120000);
                // After the menu choice, the process must be gone within 15 s.
                Assert.True(host.Exited(15000), "Still running 15 s after File > Exit: " + host.Output);
                Assert.Contains("Main ended", host.Output);
            }
        }

        [Fact, Order(1000)]
        public void ClosingTheWindowStopsThePluginsAndSavesTheSettings()
        {
            UI.Close(UI.MainTitle());
            // The console gets 30 s to exit. If it has not, SIGQUIT is sent to this process, and
            // after 2 s the test fails naming the open windows and the Error dialog's labels.
            if (!App.Exited(30000))
            {
                System.Diagnostics.Process.Start("kill", "-QUIT " + System.Diagnostics.Process.GetCurrentProcess().Id).WaitForExit();
                System.Threading.Thread.Sleep(2000);
                Assert.Fail(string.Join(", ", UI.Windows()) + UI.Labels("Error"));
            }
            // Settings reloaded from disk must keep the toolbar style chosen earlier, must not
            // list the removed connection, and must hold a main width above zero.
            SettingsTests.Restart();
            AppSettings.AppDataDir = App.SettingsDir;
            Assert.Equal(Gtk.ToolbarStyle.Text, AppSettings.Instance.toolbarStyle);
            Assert.Empty(AccountServerManager.Instance.SortedList().Where(s => s.ServerName == "Lab two"));
            Assert.True(AppSettings.Instance.mainWidth > 0);
        }
    }
}

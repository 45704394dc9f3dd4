/*
 * Drives the console's reports view against a running account server and checks both what the GUI
 * shows and what the server stores. Helpers read and write server variables over XML-RPC without
 * going through the GUI. A test can plant a value, make the console refresh or reconnect, then
 * compare the stored text. The tests share server state and one mail server object: later tests
 * expect the recipients, schedules and disabled reports that earlier ones left behind. Tests that
 * point the mail settings at an unused port set them back to the shared mail server before
 * returning.
 */
using System;
using System.Linq;
using CookComputing.XmlRpc;
using Xunit;

namespace tests
{
    /// <summary>
    /// The reports view: the account server's standard e-mail reports (mail server settings,
    /// report settings, mailing now) and the report server, which the stand-in never licenses.
    /// </summary>
    public partial class ConsoleTests
    {
        /// <summary>
        /// Rows of the standard report tree as the console lists them: the Standard root and seven
        /// indented reports, eight rows in all. This is the count ReportsShowStandard and the
        /// reload test wait for.
        /// </summary>
        private static readonly string[] ReportsStandardTree =
        {
            "Standard", "  Overview", "  Licence", "  Storage Server Disk Space", "  Mirror Done",
            "  Storage Platform Expiry", "  Group Expiry", "  Storage Server Down"
        };

        /// <summary>
        /// Backing field for ReportsMail. It is created on first use and then kept, so its
        /// Connections and Messages counts grow across tests; each test reads its own starting
        /// count before acting.
        /// </summary>
        private static MailServerStandIn reportsMail;

        /// <summary>A mail server the reports are sent through, started once for these tests.</summary>
        private static MailServerStandIn ReportsMail => reportsMail ?? (reportsMail = new MailServerStandIn());

        /// <summary>A variable of the account server, read the way the console reads it.</summary>
        private static string ReportsServerVariable(string name)
        {
            // Each call builds a fresh XML-RPC client on the account server's root URL. It sends
            // Basic authorization made by base64-encoding the UTF-8 user:password pair.
            var client = new XmlRpcClientProtocol { Url = "https://" + App.Server.Address + "/" };
            client.Headers.Add("Authorization", "Basic " + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("admin:admin")));
            // GetVariableValues takes an array of names and returns a struct keyed by name. With
            // one name asked for, that single entry is read back and cast to string.
            var values = (XmlRpcStruct)client.Invoke("service.GetVariableValues", new object[] { new[] { name } });
            return (string)values[name];
        }

        /// <summary>Changes a variable of the account server, as another console would.</summary>
        private static void ReportsSetServerVariable(string name, string value)
        {
            var client = new XmlRpcClientProtocol { Url = "https://" + App.Server.Address + "/" };
            client.Headers.Add("Authorization", "Basic " + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("admin:admin")));
            // SetVariableValues takes a struct of name to value. The assertion fails the calling
            // test at once on any reply other than OK.
            Assert.Equal("OK", client.Invoke("service.SetVariableValues", new object[] { new XmlRpcStruct { [name] = value } }));
        }

        /// <summary>
        /// Shows the reports view and blocks until the Standard tree holds all eight rows, since
        /// the rows load after the view appears. The check runs on the GTK side so the wait sees
        /// the live tree.
        /// </summary>
        private static void ReportsShowStandard()
        {
            UI.ShowReportsView();
            UI.WaitFor(() => ConsoleDriver.ReportsViewShownOnGtk() && ConsoleDriver.ReportsStandardRowsOnGtk().Length == 8, "the standard reports");
        }

        /// <summary>Waits for a message dialog, checks its text and closes it.</summary>
        private static void ReportsAnswer(string title, string expected, string button = "OK")
        {
            // The dialog is matched by its title, and the expected text must be one of its labels.
            // Waiting for the dialog to close keeps the next step from hitting a dialog still on
            // screen.
            UI.WaitForWindow(title);
            Assert.Contains(expected, UI.Labels(title));
            UI.Click(title, button);
            UI.WaitForNoWindow(title);
        }

        /// <summary>Opens the mail server settings (double-click on Standard), types host and port, sets SSL, and saves.</summary>
        private static void ReportsSaveMailServer(string host, string port, bool ssl)
        {
            // Title of the mail settings dialog, the same one callers wait on to close.
            const string dialog = "Smtp table frame title";
            UI.ReportsActivate("Standard");
            UI.WaitForWindow(dialog);
            UI.ReportsType(dialog, "smtpHostTxt", host);
            UI.ReportsType(dialog, "smtpPortTxt", port);
            // The SSL box is a toggle, so it is clicked only when its state differs from the
            // wanted one. An unconditional click would flip a setting that is already right.
            if (UI.Active(dialog, "Use SSL:") != ssl)
                UI.Click(dialog, "Use SSL:");
            // The dialog is not waited on here because an empty host raises a warning that must be
            // answered first. Callers wait for the dialog to close or for the panel to show the
            // new value.
            UI.Click(dialog, "OK");
        }

        [Fact, Order(500)]
        public void ReportsStandardReportsAreListedWithTheMailServerSettings()
        {
            ReportsShowStandard();

            // Checks the tree first, then waits for the General panel. Before any test changes the
            // mail settings, that panel shows the defaults: host localhost and port 25.
            Assert.Equal(ReportsStandardTree, UI.ReportsStandardRows());
            UI.WaitFor(() => ConsoleDriver.ReportsPanelOnGtk().StartsWith("General"), "the general panel");
            string panel = UI.ReportsPanel();
            Assert.Contains("localhost", panel);
            Assert.Contains("25", panel);
            Assert.Equal("reports-report-enabled", UI.ReportsIcon("Overview"));
            Assert.Equal("reports-report-disabled", UI.ReportsIcon("Mirror Done"));
            // Server calls are logged as user, method and outcome; this entry shows the settings
            // were read through GetVariableValues.
            Assert.Contains(App.Server.Calls, c => c == "admin service.GetVariableValues OK");
        }

        [Fact, Order(501)]
        public void ReportsAStandardReportShowsItsRecipientsAndSchedule()
        {
            ReportsShowStandard();
            UI.ReportsSelect("Overview");
            UI.WaitFor(() => ConsoleDriver.ReportsPanelOnGtk().StartsWith("Overview"), "the report's panel");

            string panel = UI.ReportsPanel();
            Assert.Contains("Report enabled:", panel);
            Assert.Contains("admin@localhost", panel);
            Assert.Contains("platform@localhost", panel);
            Assert.Contains("Storage platform overview", panel);
            Assert.Contains("Std daily: at ", panel);
            // The send-now button must be usable for an enabled report.
            Assert.True(UI.Sensitive(UI.MainTitle(), "Report email now:"));
        }

        [Fact, Order(502)]
        public void ReportsMailServerSettingsAreSavedWithTheirSecurity()
        {
            ReportsShowStandard();
            ReportsSaveMailServer("mail.example", "587", ssl: true);
            UI.WaitForNoWindow("Smtp table frame title");
            UI.ReportsWaitForPanel("mail.example");
            // Turning SSL on is stored as Security=TLS. Login type, user and password stay empty
            // because the dialog did not set them.
            Assert.Equal("Host=mail.example,Port=587,Security=TLS,LoginType=NONE,User=,Password=,TestToAddress=", ReportsServerVariable("SMTPsettings"));
            // Plants a user and a password holding an equals sign straight on the server, so the
            // reconnect below must parse them from the stored string.
            ReportsSetServerVariable("SMTPsettings", "Host=mail.example,Port=587,Security=TLS,LoginType=NONE,User=ops,Password=pa=ss,TestToAddress=");

            // a new connection reads the settings back from the server, security and a password holding '=' included
            UI.Menu("Connections", "Stand-in", "Disconnect");
            // Waiting for the status to clear makes sure the disconnect has finished before
            // connecting again.
            UI.WaitFor(() => string.IsNullOrEmpty(ConsoleDriver.StatusTextOnGtk()), "the status to clear");
            UI.Menu("Connections", "Stand-in", "Connect");
            UI.WaitFor(() => ConsoleDriver.StatusTextOnGtk() == Connected, "the connected status");
            ReportsShowStandard();
            UI.ReportsWaitForPanel("mail.example");
            Assert.Contains("Use SSL:", UI.ReportsPanel());
            // Only the port changes here, yet the stored string must keep the user and password
            // read from the server.
            ReportsSaveMailServer("mail.example", "2587", ssl: true);
            UI.ReportsWaitForPanel("2587");
            Assert.Equal("Host=mail.example,Port=2587,Security=TLS,LoginType=NONE,User=ops,Password=pa=ss,TestToAddress=", ReportsServerVariable("SMTPsettings"));
        }

        [Fact, Order(503)]
        public void ReportsMailServerSettingsAreTested()
        {
            ReportsShowStandard();
            // Points the mail settings at the shared mail server's local port with SSL off, so the
            // test connection reaches a listener.
            ReportsSaveMailServer("127.0.0.1", ReportsMail.Port.ToString(), ssl: false);
            UI.ReportsWaitForPanel(ReportsMail.Port.ToString());
            // The count is taken before the test button so exactly one new connection can be put
            // down to it.
            int before = ReportsMail.Connections;

            UI.Click(UI.MainTitle(), "Test SMTP Settings");
            ReportsAnswer("Info", "Smtp test successful");
            Assert.Equal(before + 1, ReportsMail.Connections);
            Assert.Contains(App.Server.Calls, c => c == "admin service.TestSmtp OK");
        }

        [Fact, Order(504)]
        public void ReportsAFailedMailServerTestShowsWhy()
        {
            ReportsShowStandard();
            // A port from FreePort, used as a mail server address where the test expects no
            // listener.
            int closed = PlatformServerProcess.FreePort();
            ReportsSaveMailServer("127.0.0.1", closed.ToString(), ssl: false);
            UI.ReportsWaitForPanel(closed.ToString());

            UI.Click(UI.MainTitle(), "Test SMTP Settings");
            // The error text names the host and port of the failed connection.
            ReportsAnswer("Error", "Smtp test failed Could not connect to the SMTP server 127.0.0.1:" + closed);

            // Puts the mail settings back on the shared mail server so later tests can send.
            ReportsSaveMailServer("127.0.0.1", ReportsMail.Port.ToString(), ssl: false);
            UI.ReportsWaitForPanel(ReportsMail.Port.ToString());
        }

        [Fact, Order(505)]
        public void ReportsAStandardReportIsConfigured()
        {
            ReportsShowStandard();
            const string dialog = "Specific report properties Licence";
            // a message body holding a comma, set on the server, is saved back whole
            ReportsSetServerVariable("SmtpLicenceReport", ReportsServerVariable("SmtpLicenceReport").Replace("MailTo=admin@localhost", "MailTo=licences@example.com").Replace(",Body=,", ",\"Body=Thanks, ops\","));
            // Refresh makes the console read the planted recipient and body from the server before
            // the dialog edits them.
            UI.Menu("Reports", "Refresh");
            UI.ReportsSelect("Licence");
            UI.ReportsWaitForPanel("licences@example.com");
            UI.ReportsActivate("Licence");
            UI.WaitForWindow(dialog);
            UI.ReportsType(dialog, "To", "ops@example.com; boss@example.com");
            // Picks the last-day-of-month schedule, which is stored as SendDay=LastDayOfMonth.
            UI.Click(dialog, "Std last day of month:");
            UI.Click(dialog, "OK");
            UI.WaitForNoWindow(dialog);

            UI.ReportsWaitForPanel("ops@example.com; boss@example.com");
            Assert.Contains("Std last day of month: at ", UI.ReportsPanel());
            string saved = ReportsServerVariable("SmtpLicenceReport");
            // The stored string starts with the typed recipients, followed by the subject field
            // wrapped in double quotes.
            Assert.StartsWith("MailTo=ops@example.com; boss@example.com,\"Subject=Licence report\",", saved);
            Assert.Contains(",SendDay=LastDayOfMonth,", saved);
            // Still quoted after the save, the body's comma stays inside one field.
            Assert.Contains(",\"Body=Thanks, ops\",", saved);
        }

        [Fact, Order(513)]
        public void ReportsAStandardReportIsConfiguredFromItsPopUpMenu()
        {
            ReportsShowStandard();
            // A pointer right-click opens the report's pop-up menu, and its Configure item opens
            // the same properties dialog that activating the row does. Cancel closes it without
            // saving.
            UI.ReportsPointerRightClick("Overview");
            UI.PointerPopupItem("Configure");
            const string dialog = "Specific report properties Overview";
            UI.WaitForWindow(dialog);
            UI.Click(dialog, "Cancel");
            UI.WaitForNoWindow(dialog);
        }

        [Fact, Order(506)]
        public void ReportsAReportIsSentNow()
        {
            ReportsShowStandard();
            // Relies on the Licence recipients saved by the configuration test, so the wait is for
            // one of them in the panel.
            UI.ReportsSelect("Licence");
            UI.ReportsWaitForPanel("ops@example.com");
            // Counted before sending, so Skip(before).Single() picks the one mail this click
            // produced and fails if none or several arrived.
            int before = ReportsMail.Messages.Length;

            UI.Click(UI.MainTitle(), "Report email now:");
            ReportsAnswer("Info", "Report sent successfully");

            string mail = ReportsMail.Messages.Skip(before).Single();
            // Checks the raw SMTP exchange: the sender, one RCPT per recipient in the
            // semicolon-separated list, the subject, and a body naming the server's URL and an
            // account.
            Assert.Contains("MAIL FROM:<platform@localhost>", mail);
            Assert.Contains("RCPT TO:<ops@example.com>", mail);
            Assert.Contains("RCPT TO:<boss@example.com>", mail);
            Assert.Contains("Subject: Licence report", mail);
            Assert.Contains("Licence of the storage platform at https://" + App.Server.Address + "/", mail);
            Assert.Contains("Customers\\Acme: ", mail);
            // Sending adds a LastSent field to the report's variable.
            Assert.Contains(",LastSent=", ReportsServerVariable("SmtpLicenceReport"));
        }

        [Fact, Order(507)]
        public void ReportsAReportTheMailServerRefusesShowsWhy()
        {
            ReportsShowStandard();
            int closed = PlatformServerProcess.FreePort();
            // As in the failed test above, a port with no expected listener makes the send fail.
            ReportsSaveMailServer("127.0.0.1", closed.ToString(), ssl: false);
            UI.ReportsWaitForPanel(closed.ToString());
            UI.ReportsSelect("Overview");
            UI.ReportsWaitForPanel("Storage platform overview");

            UI.Click(UI.MainTitle(), "Report email now:");
            // The error names the host and port the mail was offered to.
            ReportsAnswer("Error", "Report not sent The SMTP server 127.0.0.1:" + closed + " did not take the mail");

            // Standard is selected again so its panel shows the port. Then the settings go back to
            // the shared mail server.
            UI.ReportsSelect("Standard");
            UI.ReportsWaitForPanel(closed.ToString());
            ReportsSaveMailServer("127.0.0.1", ReportsMail.Port.ToString(), ssl: false);
            UI.ReportsWaitForPanel(ReportsMail.Port.ToString());
        }

        [Fact, Order(508)]
        public void ReportsRefreshShowsWhatChangedOnTheServer()
        {
            ReportsShowStandard();
            UI.ReportsSelect("Overview");
            UI.ReportsWaitForPanel("Storage platform overview");
            // The original value is kept to be put back, so later tests see the default recipient.
            string overview = ReportsServerVariable("SmtpOverviewReport");
            ReportsSetServerVariable("SmtpOverviewReport", overview.Replace("MailTo=admin@localhost", "MailTo=night-shift@example.com"));

            // A refresh alone, without reconnecting, must show the recipient changed on the
            // server.
            UI.Menu("Reports", "Refresh");
            UI.ReportsWaitForPanel("night-shift@example.com");

            ReportsSetServerVariable("SmtpOverviewReport", overview);
            UI.Menu("Reports", "Refresh");
            UI.ReportsWaitForPanel("admin@localhost");

            // with no reports configured the server sends no report names, which a refresh takes
            string names = ReportsServerVariable("SMTPNotifications");
            // Empties the list of report names for the next refresh.
            ReportsSetServerVariable("SMTPNotifications", "");
            UI.ReportsSelect("Standard");
            UI.ReportsWaitForPanel("General");
            // With no visible change to wait for, the test waits until at least two more server
            // calls are logged after the refresh.
            int calls = App.Server.Calls.Length;
            UI.Menu("Reports", "Refresh");
            Eventually(() => App.Server.Calls.Length >= calls + 2, "the refresh");
            // Windows are captured before the names are restored, and asserted on after. A failing
            // check then still leaves the server's names in place.
            string[] windows = UI.Windows();
            ReportsSetServerVariable("SMTPNotifications", names);
            Assert.DoesNotContain("Error", windows);
            UI.Menu("Reports", "Refresh");
            // A last refresh with the names back must bring back all eight rows.
            Eventually(() => UI.ReportsStandardRows().SequenceEqual(ReportsStandardTree), "the report names");
        }

        [Fact, Order(509)]
        public void ReportsTheMirrorReportIsSentDailyWithItsDayMark()
        {
            ReportsShowStandard();
            const string dialog = "Specific report properties Mirror Done";
            UI.ReportsActivate("Mirror Done");
            UI.WaitForWindow(dialog);
            // Mirror Done starts disabled, so this click turns it on.
            UI.Click(dialog, "Report enable:");
            UI.ReportsType(dialog, "To", "mirrors@example.com");
            UI.Click(dialog, "OK");
            UI.WaitForNoWindow(dialog);

            UI.ReportsWaitForPanel("mirrors@example.com");
            Assert.Equal("reports-report-enabled", UI.ReportsIcon("Mirror Done"));
            // The daily schedule is stored as SendDay=Daily:1.
            Assert.Contains(",SendDay=Daily:1,", ReportsServerVariable("SmtpMirrorDoneReport"));
        }

        [Fact, Order(510)]
        public void ReportsAnEmptyMailServerDisablesTheReports()
        {
            ReportsShowStandard();
            string saved = ReportsServerVariable("SMTPsettings");
            // An empty host raises a warning; answering Yes accepts it.
            ReportsSaveMailServer("", ReportsMail.Port.ToString(), ssl: false);
            ReportsAnswer("Warning", "Smtp settings warning", "Yes");
            UI.WaitForNoWindow("Smtp table frame title");
            UI.ReportsWaitForPanel("Smtp settings warning:");

            // Five of the seven reports are checked for the disabled icon.
            foreach (string report in new[] { "Overview", "Licence", "Storage Server Disk Space", "Mirror Done", "Storage Platform Expiry" })
                Assert.Equal("reports-report-disabled", UI.ReportsIcon(report));
            // Each disabled report is stored with SendDay=DISABLED, and the settings keep an empty
            // Host field.
            Assert.Contains(",SendDay=DISABLED,", ReportsServerVariable("SmtpOverviewReport"));
            Assert.Contains(",SendDay=DISABLED,", ReportsServerVariable("SmtpSPExpiryReport"));
            Assert.StartsWith("Host=,", ReportsServerVariable("SMTPsettings"));
            // With no host, the test button is greyed out.
            Assert.False(UI.Sensitive(UI.MainTitle(), "Test SMTP Settings"));

            // the mail server comes back; the reports stay off until they are enabled again
            ReportsSaveMailServer("127.0.0.1", ReportsMail.Port.ToString(), ssl: false);
            UI.ReportsWaitForPanel(ReportsMail.Port.ToString());
            Assert.Equal("reports-report-disabled", UI.ReportsIcon("Overview"));
        }

        [Fact, Order(511)]
        public void ReportsTheReportServerStaysHiddenWithoutItsLicence()
        {
            ReportsShowStandard();
            // The report server part is not shown, and the Reports menu offers only Refresh and
            // Configure. No logged call may hold " reports.".
            Assert.False(UI.ReportsEnterpriseShown());
            Assert.Equal(new[] { "Refresh", "Configure" }, UI.MenuItems("Reports"));
            Assert.DoesNotContain(App.Server.Calls, c => c.Contains(" reports."));
        }

        [Fact, Order(512)]
        public void ReportsAReportTheServerHoldsBrokenLoadsOnceMended()
        {
            ReportsShowStandard();
            string expiry = ReportsServerVariable("SmtpGroupExpiryReport");
            // Replaces the numeric expiry with a word, so loading this report fails. The original
            // value is kept to mend it later.
            ReportsSetServerVariable("SmtpGroupExpiryReport", expiry.Replace("ExpiryDays=14", "ExpiryDays=fortnight"));

            // a new connection loads the reports again; the broken one stops the load
            UI.Menu("Connections", "Stand-in", "Disconnect");
            UI.WaitFor(() => string.IsNullOrEmpty(ConsoleDriver.StatusTextOnGtk()), "the status to clear");
            UI.Menu("Connections", "Stand-in", "Connect");
            // The connect raises an error dialog that must be closed before the status can be
            // checked.
            ReportsAnswer("Error", "Error communicating with SP");
            UI.WaitFor(() => ConsoleDriver.StatusTextOnGtk() == Connected, "the connected status");
            UI.ShowReportsView();
            UI.WaitFor(() => ConsoleDriver.ReportsViewShownOnGtk(), "the reports view");
            // The load stopped at the broken report, leaving only the Standard root in the tree.
            Assert.Equal(new[] { "Standard" }, UI.ReportsStandardRows());

            // mended on the server, the next visit of Standard loads every report
            ReportsSetServerVariable("SmtpGroupExpiryReport", expiry);
            UI.ReportsSelect("Standard");
            UI.WaitFor(() => ConsoleDriver.ReportsStandardRowsOnGtk().Length == 8, "the standard reports");
            Assert.Equal(ReportsStandardTree, UI.ReportsStandardRows());
            // No error dialog remains after the reload.
            Assert.DoesNotContain("Error", UI.Windows());
        }
    }
}

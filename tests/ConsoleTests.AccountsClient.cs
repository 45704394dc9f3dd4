/*
 * Exercises the console's accounts view end to end through the `UI` driver, the recording test
 * server in `App.Server` and the browser record in `App.Browser`. The tests run in `Order`
 * sequence and share state. Test 150 creates the group certificate and leaves its passphrase as
 * "second-pass", which tests 151 and later type at every prompt. The two private helpers wait for
 * a dialog that opens over the windows they are given, so a caller must pass every window still
 * open above the main one. `AccountsClientProviderSigns` plays the outside signer between the
 * console's request and upload steps.
 */
using System;
using System.IO;
using System.Linq;
using com.garmevan.rpc;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Xunit;

namespace tests
{
    /// <summary>
    /// The accounts view's group certificate (made, signed by the service provider, uploaded), the
    /// account keys it opens, the search portal, reports, deployment and the jobs on backup clients.
    /// The group is Customers\Bluebird, whose accounts have keys on the platform.
    /// </summary>
    public partial class ConsoleTests
    {
        /// <summary>
        /// The backslash joins collection and group. It appears URL-encoded as %5C in the report
        /// URLs checked below.
        /// </summary>
        private const string AccountsClientGroup = "Customers\\Bluebird";
        private const string AccountsClientCertDialog = "Group Certificate";
        /// <summary>
        /// Title of the console's main window; prompts and messages started from the main window
        /// are awaited over it.
        /// </summary>
        private const string AccountsClientMain = "Garmevan Pro Console [Stand-in]";

        /// <summary>Waits for the dialog that opens over these windows, gives its texts and answers it.</summary>
        private static string AccountsClientAnswer(string button, params string[] over)
        {
            // The labels are read before the click because the dialog is gone afterwards.
            string dialog = UI.WaitForNewWindowAfter(over);
            string labels = UI.Labels(dialog);
            UI.Click(dialog, button);
            // Waiting for the dialog to close keeps the next step from finding it still open.
            UI.WaitForNoWindow(dialog);
            return labels;
        }

        /// <summary>Types the passphrase into the passphrase prompt over these windows and confirms it.</summary>
        private static void AccountsClientPassphrase(string passphrase, params string[] over)
        {
            string prompt = UI.WaitForNewWindowAfter(over);
            // Checking the title makes an unexpected dialog fail here instead of receiving the
            // passphrase keys.
            Assert.Equal("Passphrase", prompt);
            // Field 0 is the only entry here; the request and change dialogs also fill a
            // confirmation field 1.
            UI.TypeKeys(prompt, 0, passphrase);
            UI.Click(prompt, "OK");
            UI.WaitForNoWindow(prompt);
        }

        /// <summary>The service provider: signs the group's request (groupcert.csr) with its own authority, as groupcertsigned.crt.</summary>
        private static void AccountsClientProviderSigns(string folder)
        {
            var generator = new RsaKeyPairGenerator();
            // A new 2048-bit authority key is made on each call; the test only needs the request
            // signed by some key other than the group's.
            generator.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
            AsymmetricCipherKeyPair authority = generator.GenerateKeyPair();
            Pkcs10CertificationRequest request;
            using (var reader = new StreamReader(Path.Combine(folder, "groupcert.csr")))
                request = (Pkcs10CertificationRequest)new PemReader(reader).ReadObject();
            // `Verify` checks the request's own signature, so a request whose key does not match
            // its signature fails here.
            Assert.True(request.Verify());
            var cert = new X509V3CertificateGenerator();
            cert.SetSerialNumber(BigInteger.ValueOf(7));
            cert.SetIssuerDN(new Org.BouncyCastle.Asn1.X509.X509Name("CN=Service Provider CA"));
            // Subject and public key are copied from the request, so the issued certificate
            // matches groupcert.key.
            cert.SetSubjectDN(request.GetCertificationRequestInfo().Subject);
            // Starting validity a day back leaves room for clock differences between test and
            // console.
            cert.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            cert.SetNotAfter(DateTime.UtcNow.AddYears(1));
            cert.SetPublicKey(request.GetPublicKey());
            using (var writer = new StreamWriter(Path.Combine(folder, "groupcertsigned.crt")))
                new PemWriter(writer).WriteObject(cert.Generate(new Asn1SignatureFactory("SHA256WITHRSA", authority.Private)));
        }

        /// <summary>
        /// First of these tests; later ones rely on the certificate it uploads and the passphrase
        /// it leaves.
        /// </summary>
        [Fact, Order(150)]
        public void AccountsClientTheGroupCertificateIsRequestedSignedAndUploaded()
        {
            // the group holds a Search licence (given beside the console), so the search certificate is offered
            var other = new NSGroupXmlRpc("https://127.0.0.1:" + App.Server.Port, "admin", "admin");
            other.addPlugins("Customers", 90, 1, "");
            // The grant is made on both the collection and the group, via XML-RPC outside the
            // console.
            other.addPlugins(AccountsClientGroup, 90, 1, "");
            // `AccountsEventually` retries until true, reshowing the view until the tree has more
            // than one node.
            AccountsEventually(() =>
            {
                UI.AccountsClientShowView();
                return UI.AccountsClientNodeCount() > 1;
            }, "the left tree's groups");
            // The folder is used as a path prefix by plain concatenation below, so it ends in a
            // separator. The browser check trims the trailing '/' before comparing.
            string folder = UI.AccountsClientCertificateFolder(AccountsClientGroup);

            // the group's certificate tab stays on show while the certificate is made
            string[] bluebird = { "Storage Platform", "Customers", "Bluebird" };
            AccountsOpen(bluebird);
            UI.AccountsPage(true, 2);
            AccountsNodeMenu(bluebird, "Certificate");
            UI.WaitForWindow(AccountsClientCertDialog);
            // Before a request exists, only Request is enabled and Upload is not.
            Assert.True(UI.Sensitive(AccountsClientCertDialog, "Request Group Certificate"));
            Assert.False(UI.Sensitive(AccountsClientCertDialog, "Upload Group Certificate"));

            UI.Click(AccountsClientCertDialog, "Request Group Certificate");
            // The warning is answered before the passphrase prompt appears.
            Assert.Contains("DO NOT FORGET YOUR PASSPHRASE!", AccountsClientAnswer("OK", AccountsClientCertDialog));
            UI.WaitForWindow("Passphrase");
            UI.TypeKeys("Passphrase", 0, "first-pass");
            // The second field repeats the passphrase as confirmation.
            UI.TypeKeys("Passphrase", 1, "first-pass");
            UI.Click("Passphrase", "OK");
            // This message opens while both the certificate dialog and the prompt are known, so
            // both are passed as the windows to wait over.
            Assert.Contains("A certificate file has been created and stored in: " + folder, AccountsClientAnswer("OK", AccountsClientCertDialog, "Passphrase"));
            AccountsEventually(() => App.Browser.Opened.Contains(folder.TrimEnd('/')), "the folder opened " + folder + " among " + string.Join(";", App.Browser.Opened) + UI.AccountsClientDebug());
            // Once a request exists, Request is disabled.
            Assert.False(UI.Sensitive(AccountsClientCertDialog, "Request Group Certificate"));

            // a wrong passphrase is refused; the right one changes it
            UI.Click(AccountsClientCertDialog, "Change Passphrase");
            AccountsClientPassphrase("wrong", AccountsClientCertDialog);
            // After the refusal, Change Passphrase has to be clicked again.
            Assert.Contains("The passphrase is incorrect", AccountsClientAnswer("OK", AccountsClientCertDialog));
            UI.Click(AccountsClientCertDialog, "Change Passphrase");
            AccountsClientPassphrase("first-pass", AccountsClientCertDialog);
            // The new-passphrase dialog appears only after the current passphrase is accepted.
            UI.WaitForWindow("Change passphrase");
            UI.TypeKeys("Change passphrase", 0, "second-pass");
            UI.TypeKeys("Change passphrase", 1, "second-pass");
            UI.Click("Change passphrase", "OK");
            UI.WaitForNoWindow("Change passphrase");
            // Checks that the key file on disk now opens with the new passphrase.
            Assert.True(com.garmevan.ssl.OpenSSLCerts.VerifyRSA(folder + "groupcert.key", "second-pass"));

            // the provider signs the request; the signed certificate goes to the platform
            AccountsClientProviderSigns(folder);
            UI.Click(AccountsClientCertDialog, "Close");
            UI.WaitForNoWindow(AccountsClientCertDialog);
            AccountsNodeMenu(bluebird, "Certificate");
            UI.WaitForWindow(AccountsClientCertDialog);
            UI.Click(AccountsClientCertDialog, "Upload Group Certificate");
            // Upload asks for the key's passphrase, now "second-pass".
            AccountsClientPassphrase("second-pass", AccountsClientCertDialog);
            Assert.Contains("The group certificate has been sent to the server.", AccountsClientAnswer("OK", AccountsClientCertDialog));

            UI.Click(AccountsClientCertDialog, "Sign Search Certificate");
            AccountsClientPassphrase("second-pass", AccountsClientCertDialog);
            Assert.Contains("The group search certificate has been signed and sent to the server.", AccountsClientAnswer("OK", AccountsClientCertDialog));
            // The search certificate is written into the same folder.
            Assert.True(File.Exists(folder + "search.crt"));
            UI.Click(AccountsClientCertDialog, "Close");
            UI.WaitForNoWindow(AccountsClientCertDialog);
            // Server calls are logged as user, method and outcome.
            Assert.Contains("admin group.UploadCertificate OK", App.Server.Calls);
            Assert.Contains("admin group.UploadSearchCertificate OK", App.Server.Calls);

            // job 5: the group's certificate tab shows what the uploaded certificate says
            AccountsEventually(() => UI.AccountsClientCertificateShown().Contains("|" + AccountsClientGroup + "|"), "the certificate shown");
            Assert.Contains("|ZA|Country code|State|State|City|City|", UI.AccountsClientCertificateShown());
            // Puts back the page chosen at the start of the test.
            UI.AccountsPage(true, 0);
        }

        /// <summary>
        /// Needs the certificate uploaded by test 150.
        /// </summary>
        [Fact, Order(151)]
        public void AccountsClientTheAccountKeysAreShownDecryptedAndOpenTheSearchPortal()
        {
            // the group's row in its collection's summary, whose certificate the platform has
            AccountsOpen("Storage Platform", "Customers");
            UI.AccountsSelectGroups("Bluebird");
            UI.AccountsActivateGroup("Bluebird");
            AccountsEventually(() => UI.AccountsSelectedNode() == "Bluebird", "the group opened");
            UI.AccountsClientFocusTree();
            UI.AccountsDo("Keys");
            // The keys action starts from the main window, so its prompt is awaited over it.
            AccountsClientPassphrase("second-pass", AccountsClientMain);
            const string Keys = "Available keys for " + AccountsClientGroup;
            UI.WaitForWindow(Keys);
            // Each row is account name and key joined by '|', compared in this exact order.
            Assert.Equal(new[] { "bluebird-sql|b1uebird-sql-7Hq2mX9", "bluebird-web|b1uebird-web-4Kd8pW3" }, UI.AccountsClientRows(Keys));
            UI.Close(Keys);
            UI.WaitForNoWindow(Keys);

            // the search portal: the keys go into a rolling session, which opens the portal for the group
            AccountsNodeMenu(new[] { "Storage Platform", "Customers", "Bluebird" }, "Search");
            AccountsClientPassphrase("second-pass", AccountsClientMain);
            // The portal URL names the group in its query.
            AccountsEventually(() => App.Browser.Opened.Any(u => u.StartsWith("https://search.platform.example/?group=")), "the search portal opened");
            // The decrypted keys reach the server through this PUT before the portal opens.
            Assert.Contains(App.Server.Calls, c => c.EndsWith(" PUT /api/sessions/keys 200"));
        }

        [Fact, Order(152)]
        public void AccountsClientAGroupReportOpensInTheBrowserForTheGroup()
        {
            AccountsOpen("Storage Platform", "Customers", "Bluebird");
            // Waits until the group's account list has replaced the summary, so the account menus
            // below are available.
            AccountsEventually(() => !UI.AccountsSummaryShowing(), "the account list");
            // a report is offered by its name
            AccountsNodeMenu(new[] { "Storage Platform", "Customers", "Bluebird" }, "Reports", "Group Summary");
            // The report URL carries the encoded group name, then a session parameter.
            AccountsEventually(() => App.Browser.Opened.Any(u => u.Contains("/reports/GroupSummary?GroupName=Customers%5CBluebird&Session=")), "the report opened");
            // for accounts chosen, one report each
            UI.AccountsSelectAccounts("bluebird-sql");
            AccountsAccountMenu("bluebird-sql", "Reports", "Account Summary");
            // The account report adds AccountName after the group.
            AccountsEventually(() => App.Browser.Opened.Any(u => u.Contains("/reports/AccountSummary?GroupName=Customers%5CBluebird&AccountName=bluebird-sql&Session=")), "the account's report opened");
        }

        [Fact, Order(153)]
        public void AccountsClientTheDeploymentProgramStartsWithTheGroupsDetails()
        {
            // the deployment wizard is an outside program: a recorder stands in for it
            string wizard = Path.Combine(Program.BinDir, "deploy", "DeploymentWizard.exe");
            string record = Path.Combine(Program.TempFolder(), "deploy.txt");
            File.WriteAllText(wizard, "#!/bin/sh\necho \"$@\" > '" + record + "'\n");
            // chmod makes the script runnable so the console can start it.
            System.Diagnostics.Process.Start("chmod", "+x \"" + wizard + "\"").WaitForExit();
            try
            {
                AccountsOpen("Storage Platform", "Customers", "Bluebird");
                UI.AccountsDo("DeployGroup");
                // Waits for content, not just the file, since the redirect may create it before
                // the echo finishes.
                AccountsEventually(() => File.Exists(record) && File.ReadAllText(record).Length > 0, "the wizard started");
                string args = File.ReadAllText(record);
                // the group's GUID, the server, its create key, the client types it has licences for
                Assert.Contains("-g=00000004-6a7b-4c8d-9e0f-000000000004 -ns=127.0.0.1", args);
                Assert.Contains(" -pv=3 -e=SE -epv=61", args);
            }
            finally
            {
                // The wizard script is deleted even when an assertion fails.
                File.Delete(wizard);
            }
        }

        [Fact, Order(154)]
        public void AccountsClientExportedSnapshotsAreUploadedThroughTheSnapshotsPlugin()
        {
            AccountsOpen("Storage Platform", "Customers", "Bluebird");
            UI.AccountsDo("UploadSnapshots");
            UI.WaitForWindow(ConsoleDriver.SnapshotsWindow);
            // Close becomes clickable only after the upload finishes.
            AccountsEventually(() => UI.Sensitive(ConsoleDriver.SnapshotsWindow, "Close"), "the Close button");
            UI.Click(ConsoleDriver.SnapshotsWindow, "Close");
            UI.WaitForNoWindow(ConsoleDriver.SnapshotsWindow);
        }

        [Fact, Order(155)]
        public void AccountsClientGoToAccountAndASearchResultLandOnWhatTheyName()
        {
            AccountsOpen("Storage Platform", "Workshop");
            // Starting from another collection shows that go-to-account moves the selection across
            // the tree.
            AccountsClientGoTo("Customers\\Bluebird\\bluebird-web", "bluebird-web", "Bluebird");
            // an account of a group that has groups of its own
            AccountsClientGoTo("Customers\\Acme\\acme-fileserver", "acme-fileserver", "Acme");
            // Landing on an account leaves the account list showing, not the summary.
            Assert.False(UI.AccountsSummaryShowing());

            UI.AccountsDo("Search");
            UI.WaitForWindow("Search");
            UI.TypeKeys("Search", 0, "acm");
            UI.Press("Search", "Search");
            // The search lists matching collections by full path; one is picked by that path.
            AccountsWaitFor(() => ConsoleDriver.RowsOnGtk("Search").Length > 0, "the collections found");
            UI.SelectRow("Search", "Customers\\Acme");
            UI.Click("Search", "OK");
            UI.WaitForNoWindow("Search");
            AccountsEventually(() => UI.AccountsSelectedNode() == "Acme", "Acme selected");
        }

        /// <summary>
        /// Runs after 155–158 despite its place in the file.
        /// </summary>
        [Fact, Order(170)]
        public void AccountsClientGoToAccountFindsAnAccountByItsNameOrGuid()
        {
            AccountsOpen("Storage Platform", "Workshop");
            AccountsClientGoTo("acme-fileserver", "acme-fileserver", "Acme");
            // The account is found by its GUID here, by its name above.
            AccountsClientGoTo("6f1c2a4e-0b7d-4c1e-9a53-2d8e4f6a1b05", "bluebird-web", "Bluebird");
            // No account is given, so the helper only closes the dialog; the error box is answered
            // over the main window.
            AccountsClientGoTo("no-such-account");
            Assert.Contains("Account not found", AccountsClientAnswer("OK", AccountsClientMain));
        }

        /// <summary>Tools → Go to Account... with the text typed; waits for the account named to be selected in its group.</summary>
        private static void AccountsClientGoTo(string text, string account = null, string group = null)
        {
            // `UI.Open` follows the menu path and returns the title of the dialog it opens.
            string dialog = UI.Open("Tools", "Go to Account...");
            UI.TypeKeys(dialog, 0, text);
            UI.Click(dialog, "OK");
            UI.WaitForNoWindow(dialog);
            // With no account given, a failure is expected and the caller answers the message.
            if (account != null)
            {
                // Exactly one account must be selected, and it must be the one named.
                AccountsEventually(() => UI.AccountsClientSelectedAccounts().SequenceEqual(new[] { account }), account + " selected");
                Assert.Equal(group, UI.AccountsSelectedNode());
            }
        }

        [Fact, Order(156)]
        public void AccountsClientInstantDataIsSharedAndDownloadedUpToStartingIt()
        {
            // the group holds the InstantData feature (given beside the console), which its collection's list shows
            new NSGroupXmlRpc("https://127.0.0.1:" + App.Server.Port, "admin", "admin").addPlugins(AccountsClientGroup, 75, 1, "");
            AccountsOpen("Storage Platform", "Customers");
            // Refreshing the collection makes the new grant show in its list.
            UI.AccountsDo("AccountsRefresh");
            AccountsOpen("Storage Platform", "Customers", "Bluebird");
            AccountsEventually(() => !UI.AccountsSummaryShowing(), "the account list");
            UI.AccountsSelectAccounts("bluebird-web");
            AccountsAccountMenu("bluebird-web", "InstantData", "Share...");
            // The URL is decoded first so the account path can be compared with plain backslashes.
            AccountsEventually(() => App.Browser.Opened.Any(u => Uri.UnescapeDataString(u).Contains("/WebLaunch.htm?agent=InstantData&account=Customers\\Bluebird\\bluebird-web&brand=")), "the share link opened");

            // the launcher comes from the account's storage server; it is a Windows program, so starting it is refused here
            string launcher = Path.Combine(Path.GetTempPath(), "InstantDataLauncher.exe");
            // Deleting any earlier launcher makes the file read below come from this run.
            File.Delete(launcher);
            UI.AccountsSelectAccounts("bluebird-web");
            UI.AccountsDo("InstantDataOpen");
            Assert.Contains("Access denied", AccountsClientAnswer("OK", AccountsClientMain));
            // The launcher file must name the account by the value in column 27 of its row.
            Assert.Contains("(account '" + UI.AccountsRow("bluebird-web", 27) + "')", File.ReadAllText(launcher));
        }

        [Fact, Order(157)]
        public void AccountsClientAnEnterpriseClientIsReachedThroughATunnelAndGivenARemoteBackup()
        {
            // the group's account 6f1c...1b13 (workshop-03, renamed on the way) is an enterprise server client: its remote
            // client program comes through a tunnel session
            const string Guid = "|6f1c2a4e-0b7d-4c1e-9a53-2d8e4f6a1b13";
            AccountsOpen("Storage Platform", "Workshop");
            UI.AccountsDo("AccountsRefresh");
            AccountsEventually(() => UI.AccountsRows(0, 27).Any(r => r.EndsWith(Guid)), "the account list");
            // The first field is the name currently shown, which may differ from workshop-03.
            string account = UI.AccountsRows(0, 27).First(r => r.EndsWith(Guid)).Split('|')[0];
            UI.AccountsSelectAccounts(account);
            UI.AccountsDo("ConnectToSE");
            // This message's button is labelled "Ok", not "OK".
            Assert.Contains("Could not start the WebLaunch downloader application", AccountsClientAnswer("Ok", AccountsClientMain));
            // Log entries show the caller: "admin" for the logged-in session, "-" for calls made
            // without it.
            Assert.Contains("admin POST /sys/server/session 200", App.Server.Calls);
            Assert.Contains("- GET /api/agents/weblaunch 200", App.Server.Calls);

            UI.AccountsSelectAccounts(account);
            AccountsAccountMenu(account, "Advanced", "Start Backup");
            // The message names the account as shown, so the looked-up name is reused.
            Assert.Contains("The remote Backup for account '" + account + "' will start shortly", AccountsClientAnswer("Ok", AccountsClientMain));
            Assert.Contains("- POST /api/v1/backups 200", App.Server.Calls);
        }

        [Fact, Order(158)]
        public void AccountsClientAnotherPlatformShowsItsOwnGroups()
        {
            // Disposing the second platform process ends it when the block closes.
            using (var second = new PlatformServerProcess())
            {
                // a group the first platform has not
                new NSServiceXmlRPC("https://" + second.Address, "admin", "admin").addGroup("Harbour", "HARBOUR-KEY", "");
                AddPlatformAndLogIn(second.Address, "Second", "admin", "admin");
                // Group nodes are listed with two leading spaces.
                AccountsEventually(() => UI.AccountsNodes().Contains("  Harbour"), "the second platform's groups");

                UI.Menu("Connections", "Stand-in", "Connect");
                // Reconnecting to the first platform replaces the tree: Harbour is gone and
                // Workshop is back.
                AccountsEventually(() => !UI.AccountsNodes().Contains("  Harbour") && UI.AccountsNodes().Contains("  Workshop"), "the first platform's groups again");
                // Removing the second connection leaves only the first platform for later tests.
                string confirm = UI.Open("Connections", "Second", "Remove");
                UI.Click(confirm, "Yes");
                UI.WaitForNoWindow(confirm);
            }
        }
    }
}

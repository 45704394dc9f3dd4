/*
 * Drives the console's snapshots window end to end. It builds folders of exported snapshot files
 * on disk, has the window scan them by browsing or dropping, and checks the queue, the
 * per-snapshot results and the HTTP calls the servers log. Helpers shape the window's rows for
 * comparison: queue rows lose their leading number and are sorted, and each result row is joined
 * with the indented error rows beneath it. Each test opens the window, works on one export and
 * closes it again. Imports change server state, as the later scan of snapshots imported before
 * shows.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Xunit;

namespace tests
{
    /// <summary>
    /// The snapshots window: exported snapshots (folders made here for the purpose) are scanned,
    /// uploaded to the storage server and imported into their accounts.
    /// </summary>
    public partial class ConsoleTests
    {
        /// <summary>
        /// Title used to find the window in every UI call.
        /// </summary>
        private const string SnapshotsTitle = ConsoleDriver.SnapshotsWindow;
        /// <summary>
        /// Account folder names in the exports. The tests expect the server to know the five
        /// constants below and show each with its account path.
        /// </summary>
        private const string SnapAcmeFileserver = "6f1c2a4e-0b7d-4c1e-9a53-2d8e4f6a1b01";
        private const string SnapAcmeLaptop = "6f1c2a4e-0b7d-4c1e-9a53-2d8e4f6a1b02";
        private const string SnapOfficeDesktop = "6f1c2a4e-0b7d-4c1e-9a53-2d8e4f6a1b03";
        private const string SnapBluebirdSql = "6f1c2a4e-0b7d-4c1e-9a53-2d8e4f6a1b04";
        private const string SnapBluebirdWeb = "6f1c2a4e-0b7d-4c1e-9a53-2d8e4f6a1b05";

        /// <summary>The text the stand-in storage server wants at the start of every snapshot file (seed "Snapshots").</summary>
        private const string SnapshotSignature = "GSNP";

        /// <summary>A folder of exported snapshots: each file "account/date/.../name" with its text.</summary>
        private static string SnapshotExport(params (string Path, string Text)[][] snapshots)
        {
            // Every export goes under the same export folder in the temp folder. The tuples of all
            // snapshots are flattened into one list, and each file's parent folders are created
            // before it is written.
            string root = Path.Combine(Program.TempFolder(), "export");
            foreach (var (path, text) in snapshots.SelectMany(s => s))
            {
                string file = Path.Combine(root, path);
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllText(file, text);
            }
            return root;
        }

        /// <summary>A snapshot of layout, index and payload container files.</summary>
        private static (string, string)[] SnapshotOfLayout(string account, string date, string payload = SnapshotSignature + " payload") => new[]
        {
            (account + "/" + date + "/" + date + ".layout", SnapshotSignature + " layout"),
            (account + "/" + date + "/0001.index", SnapshotSignature + " index"),
            (account + "/" + date + "/0001.pc", payload)
        };

        /// <summary>A snapshot of an index.dat and a "00" folder of data (a file whose name has a space).</summary>
        private static (string, string)[] SnapshotOfIndex(string account, string date) => new[]
        {
            (account + "/" + date + "/index.dat", SnapshotSignature + " index"),
            (account + "/" + date + "/00/data 0001.pc", SnapshotSignature + " data")
        };

        /// <summary>A snapshot's folder date as the window shows it (UTC, in local time).</summary>
        private static string SnapshotDateShown(string date) =>
            DateTime.ParseExact(date, "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal)
                .ToLocalTime().ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// Opens the window from the main toolbar and waits until it is on screen.
        /// </summary>
        private static void SnapshotsOpen()
        {
            UI.ClickMainToolItem("Snapshots");
            UI.WaitForWindow(SnapshotsTitle);
        }

        private static void SnapshotsScan(string folder, int queued)
        {
            UI.ChooseSnapshotFolder(folder);
            // The scan counts as done once the queue holds the expected number and no label holds
            // "...".
            SnapshotWait(() => UI.SnapshotQueue().Length == queued && !UI.Labels(SnapshotsTitle).Contains("..."), queued + " snapshots queued");
        }

        /// <summary>Closes the window with nothing queued (no question asked).</summary>
        private static void SnapshotsClose()
        {
            // Waits for Close to become usable before clicking it.
            SnapshotWait(() => UI.Sensitive(SnapshotsTitle, "Close"), "the Close button");
            UI.Click(SnapshotsTitle, "Close");
            UI.WaitForNoWindow(SnapshotsTitle);
        }

        /// <summary>Waits here, in the test's domain, asking the console each time (a closure over locals cannot cross to it).</summary>
        private static void SnapshotWait(Func<bool> condition, string what)
        {
            // Polls every 100 ms for up to 30 seconds. On timeout the message lists the open
            // windows and, if this window is open, its labels with line breaks shown as " / ",
            // which tells what state it was stuck in.
            DateTime end = DateTime.Now.AddSeconds(30);
            while (!condition())
            {
                if (DateTime.Now > end)
                    throw new TimeoutException("Waited in vain for " + what + "; open windows: " + string.Join(", ", UI.Windows())
                        + (UI.Windows().Contains(SnapshotsTitle) ? "; shown: " + UI.Labels(SnapshotsTitle).Replace("\n", " / ") : ""));
                System.Threading.Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Server calls logged after a count the test took earlier.
        /// </summary>
        private static string[] SnapshotCallsSince(int before) => App.Server.Calls.Skip(before).ToArray();

        /// <summary>The queued snapshots without their numbers, in order of account (folders are found in no set order).</summary>
        private static string[] SnapshotsQueued() =>
            UI.SnapshotQueue().Select(r => r.Substring(r.IndexOf('|') + 1)).OrderBy(r => r, StringComparer.Ordinal).ToArray();

        /// <summary>Each result with its errors as "account|guid|result|error..", without its number, in order of account.</summary>
        private static string[] SnapshotResultsByAccount()
        {
            // Result rows read "number|account|guid|result", and rows starting with two spaces are
            // error lines of the result above. Example: "2|A|g|Failed" followed by "  msg" gives
            // "A|g|Failed|msg".
            var results = new System.Collections.Generic.List<string>();
            foreach (string row in UI.SnapshotResults())
            {
                // An indented row is appended to the last result with a "|", so it must come after
                // a result row.
                if (row.StartsWith("  "))
                    results[results.Count - 1] += "|" + row.Trim();
                else
                    results.Add(row.Substring(row.IndexOf('|') + 1));
            }
            // Ordinal sorting gives a fixed order, since results arrive in no set order.
            return results.OrderBy(r => r, StringComparer.Ordinal).ToArray();
        }

        [Fact, Order(700)]
        public void SnapshotsWindowOpensFromTheToolbarAndClosesAtOnceWhenNothingIsQueued()
        {
            // The toolbar item is visible while connected as admin.
            Assert.True(UI.MainToolItemVisible("Snapshots"));
            SnapshotsOpen();
            Assert.Contains("Drop folders of exported snapshots here, or browse for them", UI.Labels(SnapshotsTitle));
            // With nothing queued, Start Import is greyed out, and Close shuts the window without
            // the confirmation dialog.
            Assert.False(UI.Sensitive(SnapshotsTitle, "Start Import"));
            Assert.Empty(UI.SnapshotQueue());
            UI.Click(SnapshotsTitle, "Close");
            UI.WaitForNoWindow(SnapshotsTitle);
            Assert.DoesNotContain("No Snapshots Uploaded", UI.Windows());
        }

        [Fact, Order(701)]
        public void SnapshotsFolderIsScannedAndItsSnapshotsListed()
        {
            // Two snapshots for two accounts, one of each file layout.
            string export = SnapshotExport(SnapshotOfLayout(SnapAcmeLaptop, "20240703080000"), SnapshotOfIndex(SnapBluebirdSql, "20240704090000"));
            SnapshotsOpen();
            int before = App.Server.Calls.Length;
            SnapshotsScan(export, 2);

            Assert.Equal(new[]
            {
                "Customers\\Acme\\acme-laptop-01 (" + SnapAcmeLaptop + ")|0|True|" + SnapshotDateShown("20240703080000"),
                "Customers\\Bluebird\\bluebird-sql (" + SnapBluebirdSql + ")|0|True|" + SnapshotDateShown("20240704090000")
            }, SnapshotsQueued());
            // The leading numbers 1 and 2 are checked apart, because SnapshotsQueued drops them.
            Assert.Equal(new[] { "1", "2" }, UI.SnapshotQueue().Select(r => r.Split('|')[0]).OrderBy(n => n).ToArray());
            Assert.Contains("2 snapshots found", UI.Labels(SnapshotsTitle));
            Assert.True(UI.Sensitive(SnapshotsTitle, "Start Import"));
            // the accounts' backups are asked for, to leave out snapshots imported before
            Assert.Equal(2, SnapshotCallsSince(before).Count(c => c.StartsWith("admin GET /api/odata/Accounts 200")));

            // with snapshots queued, closing asks first; "Back" keeps them
            UI.Click(SnapshotsTitle, "Cancel");
            UI.WaitForWindow("No Snapshots Uploaded");
            Assert.Contains("Close the window without uploading the snapshots?", UI.Labels("No Snapshots Uploaded"));
            UI.Click("No Snapshots Uploaded", "Back");
            UI.WaitForNoWindow("No Snapshots Uploaded");
            Assert.Equal(2, UI.SnapshotQueue().Length);
            UI.Click(SnapshotsTitle, "Cancel");
            UI.WaitForWindow("No Snapshots Uploaded");
            // Close in the confirmation closes the snapshots window as well.
            UI.Click("No Snapshots Uploaded", "Close");
            UI.WaitForNoWindow(SnapshotsTitle);
            // No call under /sys/ was made, so nothing was uploaded.
            Assert.DoesNotContain(SnapshotCallsSince(before), c => c.Contains("/sys/"));
        }

        [Fact, Order(702)]
        public void SnapshotsImportUploadsEachSnapshotWithItsProgressAndResult()
        {
            string export = SnapshotExport(SnapshotOfLayout(SnapAcmeLaptop, "20240703080000"), SnapshotOfIndex(SnapBluebirdSql, "20240704090000"));
            SnapshotsOpen();
            SnapshotsScan(export, 2);
            // Progress watching starts before Start Import so no update is missed.
            UI.WatchSnapshotProgress();
            int before = App.Server.Calls.Length;
            UI.Click(SnapshotsTitle, "Start Import");
            // Two rows: both snapshots succeeded, so no error rows follow them.
            SnapshotWait(() => UI.SnapshotResults().Length == 2, "two results");

            Assert.Equal(new[]
            {
                "Customers\\Acme\\acme-laptop-01|" + SnapAcmeLaptop + "|Successful",
                "Customers\\Bluebird\\bluebird-sql|" + SnapBluebirdSql + "|Successful"
            }, SnapshotResultsByAccount());
            Assert.Empty(UI.SnapshotQueue());
            // each row showed its own upload: the first reached 100% while the second still waited
            string[] progress = UI.SnapshotProgressSeen();
            Assert.Contains("1:100", progress);
            Assert.Contains("2:100", progress);
            Assert.True(Array.IndexOf(progress, "1:100") < Array.IndexOf(progress, "2:100"));
            // The summary label is read only after "Import complete", since results appear per
            // snapshot before the batch ends.
            SnapshotWait(() => UI.Labels(SnapshotsTitle).Contains("Import complete"), "the batch to end");
            Assert.Contains("Successful: 2", UI.Labels(SnapshotsTitle));

            // per snapshot: a session on the account server, then on the storage server the size
            // held of each file, the file, the import, its task in the queue and the session's end
            string[] calls = SnapshotCallsSince(before);
            // The counts follow from the files. The layout snapshot has three files and the index
            // one two, so five HEAD and five PUT calls; each of the two snapshots has one session
            // and one import POST.
            Assert.Equal(2, calls.Count(c => c == "admin POST /sys/server/session 201"));
            Assert.Equal(5, calls.Count(c => c == "- HEAD /sys/accounts/data/snapshots 200"));
            Assert.Equal(5, calls.Count(c => c == "- PUT /sys/accounts/data/snapshots 200"));
            Assert.Equal(2, calls.Count(c => c == "- POST /sys/accounts/data/snapshots 200"));
            Assert.Contains(calls, c => c.StartsWith("- GET /api/task//queue/"));
            Assert.Equal(2, calls.Count(c => c == "- DELETE /sys/server/session 200"));
            SnapshotsClose();

            // imported, the snapshots are now backups of their accounts
            SnapshotsOpen();
            // Scanning the same export again. Four rows means two results, each followed by one
            // error row.
            UI.ChooseSnapshotFolder(export);
            SnapshotWait(() => UI.SnapshotResults().Length == 4, "the snapshots found again");
            Assert.Empty(UI.SnapshotQueue());
            Assert.All(SnapshotResultsByAccount(), r => Assert.EndsWith("|Failed|This snapshot has already been imported", r));
            SnapshotsClose();
        }

        [Fact, Order(703)]
        public void SnapshotsImportIsPausedAndResumed()
        {
            string export = SnapshotExport(SnapshotOfLayout(SnapAcmeLaptop, "20240710080000"));
            SnapshotsOpen();
            SnapshotsScan(export, 1);
            int before = App.Server.Calls.Length;
            // One snapshot, started and then paused through the driver.
            UI.StartAndPauseImport();
            SnapshotWait(() => UI.Labels(SnapshotsTitle).Contains("Paused"), "the paused state");
            Assert.True(UI.Sensitive(SnapshotsTitle, "Resume Import"));
            Assert.Contains("Uploading snapshot 1 of 1", UI.Labels(SnapshotsTitle));
            // the snapshot being uploaded can no longer be taken off the list
            SnapshotWait(() => UI.SnapshotQueue().Single().Split('|')[3] == "False", "the remove icon to go");
            System.Threading.Thread.Sleep(1500);
            // After 1.5 seconds paused, no upload call may have reached the storage server.
            Assert.DoesNotContain(SnapshotCallsSince(before), c => c.Contains("/sys/accounts/data/snapshots"));

            UI.Click(SnapshotsTitle, "Resume Import");
            SnapshotWait(() => UI.SnapshotResults().Length == 1, "the result");
            // The full row keeps its number 1. With success there is no error row.
            Assert.Equal("1|Customers\\Acme\\acme-laptop-01|" + SnapAcmeLaptop + "|Successful", UI.SnapshotResults().Single());
            Assert.Contains("- PUT /sys/accounts/data/snapshots 200", SnapshotCallsSince(before));
            SnapshotsClose();
        }

        [Fact, Order(704)]
        public void SnapshotsRunningImportIsStoppedOnlyWhenConfirmed()
        {
            string export = SnapshotExport(SnapshotOfLayout(SnapOfficeDesktop, "20240711080000"));
            SnapshotsOpen();
            SnapshotsScan(export, 1);
            UI.StartAndPauseImport();
            SnapshotWait(() => UI.Labels(SnapshotsTitle).Contains("Paused"), "the paused state");

            // Cancel during a paused import asks for confirmation. Its Resume Import button
            // dismisses the question and keeps the snapshot queued.
            UI.Click(SnapshotsTitle, "Cancel");
            UI.WaitForWindow("Cancel All Imports");
            Assert.Contains("Stop the upload and close the window?", UI.Labels("Cancel All Imports"));
            UI.Click("Cancel All Imports", "Resume Import");
            UI.WaitForNoWindow("Cancel All Imports");
            Assert.Single(UI.SnapshotQueue());

            // Calls are counted from here, so only what follows Stop and Close is checked.
            int before = App.Server.Calls.Length;
            UI.Click(SnapshotsTitle, "Cancel");
            UI.WaitForWindow("Cancel All Imports");
            UI.Click("Cancel All Imports", "Stop and Close");
            UI.WaitForNoWindow(SnapshotsTitle);
            // A second of waiting gives any late upload time to show in the log.
            System.Threading.Thread.Sleep(1000);
            Assert.DoesNotContain(SnapshotCallsSince(before), c => c.Contains("/sys/accounts/data/snapshots"));
        }

        [Fact, Order(705)]
        public void SnapshotsImportedBeforeIncompleteOrOfUnknownAccountsGoStraightToTheResults()
        {
            // An account id the server does not know.
            const string Stranger = "0b6e2d7c-3a1f-4e55-8c9d-000000000001";
            // Five inputs: a snapshot imported before, one lacking its layout file, one lacking
            // index.dat, one of the unknown account, and a text file in a notes folder.
            string export = SnapshotExport(
                SnapshotOfLayout(SnapAcmeFileserver, "20240601120000"),   // the account's backup of that time exists
                SnapshotOfLayout(SnapAcmeFileserver, "20240605120000").Where(f => !f.Item1.EndsWith(".layout")).ToArray(),
                SnapshotOfIndex(SnapAcmeFileserver, "20240606120000").Where(f => !f.Item1.EndsWith("index.dat")).ToArray(),
                SnapshotOfLayout(Stranger, "20240607120000"),
                new[] { (SnapAcmeFileserver + "/notes/readme.txt", "not a snapshot") });
            SnapshotsOpen();
            UI.ChooseSnapshotFolder(export);
            // Eight rows are four results, each with one error row. The text file yields no
            // result.
            SnapshotWait(() => UI.SnapshotResults().Length == 8, "the results");

            Assert.Equal(new[]
            {
                "Customers\\Acme\\acme-fileserver|" + SnapAcmeFileserver + "|Failed|Snapshot folder " + SnapAcmeFileserver + "/20240605120000 is incomplete, the Layout file is missing",
                "Customers\\Acme\\acme-fileserver|" + SnapAcmeFileserver + "|Failed|Snapshot folder " + SnapAcmeFileserver + "/20240606120000 is incomplete, the index.dat file is missing",
                "Customers\\Acme\\acme-fileserver|" + SnapAcmeFileserver + "|Failed|This snapshot has already been imported",
                "Unknown|" + Stranger + "|Failed|The backup account does not exist"
            }, SnapshotResultsByAccount());
            Assert.Empty(UI.SnapshotQueue());
            Assert.False(UI.Sensitive(SnapshotsTitle, "Start Import"));
            SnapshotsClose();
        }

        [Fact, Order(706)]
        public void SnapshotsFolderWithoutAccountFoldersHasNone()
        {
            // A lone index.dat under a folder that is not one of the account ids.
            string export = SnapshotExport(new[] { ("backups/20240601120000/index.dat", SnapshotSignature) });
            SnapshotsOpen();
            UI.ChooseSnapshotFolder(export);
            SnapshotWait(() => UI.Labels(SnapshotsTitle).Contains("No snapshots found"), "the message");
            Assert.Empty(UI.SnapshotQueue());
            Assert.Empty(UI.SnapshotResults());
            SnapshotsClose();
        }

        [Fact, Order(707)]
        public void SnapshotsFileTheServerRefusesFailsItsSnapshotWithTheError()
        {
            // The first snapshot's payload lacks the signature, so its .pc upload is refused while
            // the other snapshot goes through.
            string export = SnapshotExport(
                SnapshotOfLayout(SnapAcmeLaptop, "20240712080000", payload: "payload without the signature"),
                SnapshotOfIndex(SnapBluebirdWeb, "20240712090000"));
            SnapshotsOpen();
            SnapshotsScan(export, 2);
            int before = App.Server.Calls.Length;
            UI.Click(SnapshotsTitle, "Start Import");
            // Three rows: the failed result with its error row, and the successful one.
            SnapshotWait(() => UI.SnapshotResults().Length == 3, "the results");

            Assert.Equal(new[]
            {
                "Customers\\Acme\\acme-laptop-01|" + SnapAcmeLaptop + "|Failed|Invalid signature in file: /20240712080000/0001.pc",
                "Customers\\Bluebird\\bluebird-web|" + SnapBluebirdWeb + "|Successful"
            }, SnapshotResultsByAccount());
            Assert.Contains("Successful: 1; Failed: 1", UI.Labels(SnapshotsTitle));
            string[] calls = SnapshotCallsSince(before);
            // 415 is the reply to the refused file.
            Assert.Contains("- PUT /sys/accounts/data/snapshots 415", calls);
            // the refused snapshot is not imported, but its session is ended
            Assert.Equal(1, calls.Count(c => c == "- POST /sys/accounts/data/snapshots 200"));
            // Both snapshots' sessions are ended, the failed one included.
            Assert.Equal(2, calls.Count(c => c == "- DELETE /sys/server/session 200"));
            SnapshotsClose();
        }

        [Fact, Order(708)]
        public void SnapshotsLargerThanTheServersFreeSpaceFail()
        {
            // A payload of 70 KiB plus the signature, which the test expects to exceed the
            // server's free space.
            string export = SnapshotExport(SnapshotOfLayout(SnapAcmeLaptop, "20240713080000", payload: SnapshotSignature + new string('x', 70 * 1024)));
            SnapshotsOpen();
            SnapshotsScan(export, 1);
            int before = App.Server.Calls.Length;
            UI.Click(SnapshotsTitle, "Start Import");
            SnapshotWait(() => UI.SnapshotResults().Length == 2, "the result");

            Assert.Equal(new[] { "Customers\\Acme\\acme-laptop-01|" + SnapAcmeLaptop + "|Failed|Insufficient space on the server" }, SnapshotResultsByAccount());
            // Among /sys/ calls only the session request appears, refused with 413. No file is
            // checked or sent and no session is ended.
            Assert.Equal(new[] { "admin POST /sys/server/session 413" }, SnapshotCallsSince(before).Where(c => c.Contains("/sys/")).ToArray());
            SnapshotsClose();
        }

        [Fact, Order(709)]
        public void SnapshotsQueuedIsTakenOffTheList()
        {
            string export = SnapshotExport(SnapshotOfLayout(SnapAcmeLaptop, "20240714080000"), SnapshotOfIndex(SnapBluebirdSql, "20240714090000"));
            SnapshotsOpen();
            SnapshotsScan(export, 2);
            // Rows taken before removal so the remaining one can be compared with its old text.
            string[] queued = UI.SnapshotQueue();
            UI.RemoveQueuedSnapshot(0);
            // The expected row is the old second row with its first character, the number 2,
            // replaced by 1. This assumes single-digit numbers.
            SnapshotWait(() => UI.SnapshotQueue().Length == 1, "one snapshot left");
            // the one left is numbered anew
            Assert.Equal("1" + queued[1].Substring(1), UI.SnapshotQueue().Single());
            SnapshotWait(() => UI.Labels(SnapshotsTitle).Contains("1 snapshot found"), "the count");
            UI.Click(SnapshotsTitle, "Cancel");
            UI.WaitForWindow("No Snapshots Uploaded");
            UI.Click("No Snapshots Uploaded", "Close");
            UI.WaitForNoWindow(SnapshotsTitle);
        }

        [Fact, Order(710)]
        public void SnapshotsPluginIsNoViewAndItsWindowOpensAgainAfterReconnecting()
        {
            // While disconnected, the toolbar item is hidden.
            UI.Menu("Connections", "Stand-in", "Disconnect");
            UI.WaitFor(() => string.IsNullOrEmpty(ConsoleDriver.StatusTextOnGtk()), "the status to clear");
            Assert.False(UI.MainToolItemVisible("Snapshots"));
            UI.Menu("Connections", "Stand-in", "Connect");
            UI.WaitFor(() => ConsoleDriver.StatusTextOnGtk() == Connected, "the connected status");
            // After reconnecting, Snapshots is not among the view buttons but its toolbar item is
            // back.
            Assert.DoesNotContain("Snapshots", UI.ViewButtons());
            Assert.True(UI.MainToolItemVisible("Snapshots"));
            // Opening and closing again shows the window works after the reconnect.
            SnapshotsOpen();
            SnapshotsClose();
        }

        [Fact, Order(712)]
        public void SnapshotsFolderDroppedOnTheWindowIsScannedAsABrowsedOne()
        {
            string export = SnapshotExport(SnapshotOfLayout(SnapAcmeLaptop, "20240715080000"), SnapshotOfIndex(SnapBluebirdSql, "20240715090000"));
            SnapshotsOpen();
            // A dropped folder is scanned under the same wait condition SnapshotsScan uses.
            UI.DropSnapshotFolder(export);
            SnapshotWait(() => UI.SnapshotQueue().Length == 2 && !UI.Labels(SnapshotsTitle).Contains("..."), "the dropped folder's snapshots");
            Assert.Equal(new[]
            {
                "Customers\\Acme\\acme-laptop-01 (" + SnapAcmeLaptop + ")|0|True|" + SnapshotDateShown("20240715080000"),
                "Customers\\Bluebird\\bluebird-sql (" + SnapBluebirdSql + ")|0|True|" + SnapshotDateShown("20240715090000")
            }, SnapshotsQueued());
            UI.Click(SnapshotsTitle, "Cancel");
            UI.WaitForWindow("No Snapshots Uploaded");
            UI.Click("No Snapshots Uploaded", "Close");
            UI.WaitForNoWindow(SnapshotsTitle);
        }

        [Fact, Order(711)]
        public void SnapshotsItemIsHiddenFromUsersWithoutTheRight()
        {
            // Logged in as the group admin, the toolbar item is hidden.
            LoginAsTheGroupAdminOfAcme();
            Assert.False(UI.MainToolItemVisible("Snapshots"));

            // After ConnectToTheStandInRemoving, the item is visible again.
            ConnectToTheStandInRemoving("Acme");
            Assert.True(UI.MainToolItemVisible("Snapshots"));
        }
    }
}

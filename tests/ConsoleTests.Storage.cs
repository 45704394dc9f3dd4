/*
 * UI tests that drive the console's storage view through the UI helper and check what the view
 * shows against the call log the server keeps. The tree is read as rows of node labels joined with
 * " > ". Paths are built from the server addresses the harness reports, so they follow whatever
 * addresses it hands out. Most checks take a mark (the length of the call log), act, then poll the
 * calls made since that mark, so earlier traffic never satisfies a later check. The tests share
 * one console and one server in Order sequence, so most of them put back what they change.
 */
using System;
using System.Linq;
using System.Threading;
using Xunit;

namespace tests
{
    /// <summary>
    /// The storage view (018) against the stand-in's servers: the platform's tree and tables, the
    /// account, storage and mirror servers' settings, storage pools, adding and removing servers,
    /// mirrors and slaves, and the jobs run on them. The seed has pools Primary (ss1, mirrored to
    /// ms1), Secondary (ss2, where the group Customers\Bluebird creates accounts) and Archive\Cold
    /// (ss3) and an empty Archive\Warm; ss-new, ms2 and the slave dr-slave run but are not part of
    /// the platform; ss2 and ms1 have two addresses each.
    /// </summary>
    public partial class ConsoleTests
    {
        /// <summary>
        /// Root label of the tree; every path built below starts with it, and tree rows begin with
        /// it.
        /// </summary>
        private const string StoragePlatformNode = "Storage Platform";

        /// <summary>
        /// Addresses come from the harness as "ip:port" strings; index 0 is the first address and
        /// is what the seed's nodes are labelled with.
        /// </summary>
        private static string StorageAddress(string server, int index = 0) => App.Server.ServerAddresses(server)[index];

        /// <summary>
        /// Prefixes the root, so StorageNodePath("Archive", "Cold") gives { "Storage Platform",
        /// "Archive", "Cold" }; called with no arguments it gives the root alone.
        /// </summary>
        private static string[] StorageNodePath(params string[] path) => new[] { StoragePlatformNode }.Concat(path).ToArray();

        /// <summary>
        /// These are properties, not fields, so the address is looked up again on each use; a
        /// storage server's label is "StorageServer " plus its first address.
        /// </summary>
        private static string[] StorageSs1 => StorageNodePath("Primary", "StorageServer " + StorageAddress("ss1"));
        private static string[] StorageSs2 => StorageNodePath("Secondary", "StorageServer " + StorageAddress("ss2"));
        private static string[] StorageSs3 => StorageNodePath("Archive", "Cold", "StorageServer " + StorageAddress("ss3"));
        /// <summary>
        /// The mirror's node sits one level below ss1's node, so its path is ss1's path plus the
        /// mirror label.
        /// </summary>
        private static string[] StorageMs1 => StorageSs1.Concat(new[] { "MirrorServer " + StorageAddress("ms1") }).ToArray();
        /// <summary>
        /// Prefix of every tree row under the AccountServers node; the text after it is an account
        /// server's label.
        /// </summary>
        private const string StorageAccountServers = StoragePlatformNode + " > AccountServers > ";

        /// <summary>
        /// The account server's node, the first under AccountServers: "AccountServer ip:port", or
        /// the name a saved connection once gave that address (the login tests add some).
        /// </summary>
        private static string[] StorageAs
        {
            // The label cannot be built from an address because a saved connection may have
            // renamed it, so it is read from the tree each time.
            get
            {
                string row = null;
                // Polls for up to 30 s until a row under AccountServers appears, keeping the first
                // one found; if none appears, StorageEventually fails the test, so row is never
                // null on the next line.
                StorageEventually(() => (row = UI.StorageTree().FirstOrDefault(r => r.StartsWith(StorageAccountServers))) != null, "the account server's node");
                // Cutting the prefix leaves only the label; it becomes a three-part path: root,
                // "AccountServers", label.
                return StorageNodePath("AccountServers", row.Substring(StorageAccountServers.Length));
            }
        }

        /// <summary>
        /// A mark is the call count now; everything at index mark or later was answered after it.
        /// This relies on the call log only growing.
        /// </summary>
        private static int StorageMark() => App.Server.Calls.Length;

        /// <summary>The calls answered since the mark, the diagnostics view's polls left out.</summary>
        private static string[] StorageCallsSince(int mark) => App.Server.Calls.Skip(mark).Where(c => !c.Contains("service.GetDebug")).ToArray();

        /// <summary>
        /// Wraps Eventually with a failure text that lists every open window and, for each one but
        /// the first (the main window), its labels, so a stuck dialog shows up in the message.
        /// </summary>
        private static void StorageEventually(Func<bool> condition, string what, int milliseconds = 30000) =>
            Eventually(condition, what, () => "; open windows: " + string.Join(", ", UI.Windows())
                                              + string.Concat(UI.Windows().Skip(1).Select(w => "\n" + w + ": " + UI.Labels(w))), milliseconds);

        /// <summary>Waits until a call has been answered since the mark, and gives it.</summary>
        private static string StorageAnswered(int mark, string call) =>
            StorageWaitForCall(mark, c => c.Contains(" " + call + " "), call);

        /// <summary>
        /// Shared by StorageAnswered and by any check that needs its own matcher. StorageAnswered
        /// pads the call with spaces, and log entries read "user call status", so " GET
        /// /api/storage/pools/1 " matches "admin GET /api/storage/pools/1 200" but not
        /// ".../pools/10 200".
        /// </summary>
        private static string StorageWaitForCall(int mark, Func<string, bool> match, string what)
        {
            string found = null;
            // The first match after the mark is kept; several calls of the same kind after one
            // mark still count as one.
            StorageEventually(() => (found = StorageCallsSince(mark).FirstOrDefault(match)) != null, what);
            return found;
        }

        /// <summary>Clicks a node and waits until it is the selected one and its details are in.</summary>
        private static void StorageOpen(params string[] node)
        {
            // The view is only read after the node is both selected and marked "fetched", so later
            // reads of menus and tables see the loaded node and not the previous one.
            UI.StorageClick(node);
            // A node's text ending in "fetched" is taken as the sign that its details have
            // arrived.
            StorageEventually(() => UI.StorageSelected() == string.Join(" > ", node) && UI.StorageNode(node).EndsWith("fetched"), string.Join(" > ", node) + " to open");
        }

        /// <summary>The dialog that opens next over the main window.</summary>
        private static string StorageNextDialog() => UI.WaitForNewWindowAfter(UI.MainTitle());

        /// <summary>
        /// Waits for a window with exactly this title; a title that differs only slightly never
        /// matches.
        /// </summary>
        private static void StorageWaitForWindow(string title) => StorageEventually(() => UI.Windows().Contains(title), "window '" + title + "'");

        /// <summary>
        /// Waiting for the window to go ensures the button's work has started before the caller
        /// checks the call log or opens the next dialog.
        /// </summary>
        private static void StorageClose(string dialog, string button)
        {
            UI.Click(dialog, button);
            UI.WaitForNoWindow(dialog);
        }

        /// <summary>Waits for a message dialog, checks its text and closes it with its only button.</summary>
        private static void StorageMessage(string title, string text, string button = "OK")
        {
            // Assert.Contains on a string checks for a substring, so the text may be only part of
            // the message.
            StorageWaitForWindow(title);
            Assert.Contains(text, UI.Labels(title));
            StorageClose(title, button);
        }

        // ---- the tree, the tables, a server's details, refresh ------------------------

        [Fact, Order(200)]
        public void StorageTheTreeAndTablesShowThePlatformsPoolsAndServers()
        {
            // The first test opens the storage view; the later tests rely on it staying open.
            UI.StorageShowView();
            // The AccountServers rows arrive with the platform's data, so they mark the tree as
            // loaded.
            StorageEventually(() => UI.StorageTree().Any(row => row.StartsWith(StorageAccountServers)), "the platform to load");
            string[] tree = UI.StorageTree();
            Assert.Contains(string.Join(" > ", StorageSs1), tree);
            Assert.Contains(string.Join(" > ", StorageSs2), tree);
            Assert.Contains(string.Join(" > ", StorageSs3), tree);
            Assert.Contains(StoragePlatformNode + " > Archive > Warm", tree);
            // ss-new runs but is not in any pool, so no tree row may mention its address.
            Assert.DoesNotContain(tree, row => row.Contains(StorageAddress("ss-new")));

            // Sorting makes the check independent of table order: false sorts before true, so
            // "Total: 3" goes last, and the rest follow their index in the address array. A row
            // not in that array would get index -1 and sort first.
            Assert.Equal(new[] { StorageAddress("ss1"), StorageAddress("ss2"), StorageAddress("ss3"), "Total: 3" }, UI.StorageTableRows("StorageServers").OrderBy(r => r.StartsWith("Total")).ThenBy(r => Array.IndexOf(new[] { StorageAddress("ss1"), StorageAddress("ss2"), StorageAddress("ss3") }, r)));
            // Column 4 is the disk size in bytes: 4 TB is 4000000000000.
            Assert.Equal("4000000000000", UI.StorageTableCell(StorageAddress("ss1"), 4));
            // Column 21 holds the pool name and column 22 the mirror's address.
            Assert.Equal("Primary", UI.StorageTableCell(StorageAddress("ss1"), 21));
            Assert.Equal(StorageAddress("ms1"), UI.StorageTableCell(StorageAddress("ss1"), 22));
            // Only ss1 has a mirror in the seed, so the mirror table has one row and a total.
            Assert.Equal(new[] { StorageAddress("ms1"), "Total: 1" }, UI.StorageTableRows("MirrorServers"));
            // the totals row holds the sums (disk sizes 4 + 2 + 8 TB)
            Assert.Equal("14000000000000", UI.StorageTableCell("Total: 3", 4));
            // Exact log entries: the pool list comes from a REST GET answered 200, and the mirrors
            // come from a service call answered OK.
            Assert.Contains(App.Server.Calls, c => c == "admin GET /api/storage/pools 200");
            Assert.Contains(App.Server.Calls, c => c == "admin service.GetMirrorServers OK");
        }

        [Fact, Order(201)]
        public void StoragePoolsAndPoolGroupsFilterTheTablesAndKeepTheTree()
        {
            // Archive is a group, not a pool; clicking it lists ss3 because Archive\Cold is inside
            // it.
            UI.StorageClick(StorageNodePath("Archive"));
            StorageEventually(() => UI.StorageTableRows("StorageServers").SequenceEqual(new[] { StorageAddress("ss3"), "Total: 1" }), "the Archive servers");
            // StorageOpen, unlike a plain click, also waits for the pool's details, so the table
            // check below runs against the loaded pool.
            StorageOpen(StorageNodePath("Primary"));
            StorageEventually(() => UI.StorageTableRows("StorageServers").SequenceEqual(new[] { StorageAddress("ss1"), "Total: 1" }), "the Primary servers");
            Assert.Equal(new[] { StorageAddress("ms1"), "Total: 1" }, UI.StorageTableRows("MirrorServers"));
            StorageOpen(StorageNodePath("Secondary"));
            StorageEventually(() => UI.StorageTableRows("StorageServers").SequenceEqual(new[] { StorageAddress("ss2"), "Total: 1" }), "the Secondary servers");
            // Where(r => false) yields an empty sequence, so Secondary's mirror table must have no
            // rows at all, not even a total row.
            Assert.Equal(new[] { "Total: 0" }.Where(r => false), UI.StorageTableRows("MirrorServers"));

            // a click on a pool filters; it does not build the tree again (the selection and the
            // account servers stay)
            Assert.Equal(string.Join(" > ", StorageNodePath("Secondary")), UI.StorageSelected());
            // StorageAs reads the account server row from the tree again, so this also shows the
            // row is still there.
            Assert.Contains(string.Join(" > ", StorageAs), UI.StorageTree());
            // The menu label follows the kind of the selected node.
            Assert.Equal("Storage Pool", UI.StorageMenuLabel());

            UI.StorageClick(StoragePlatformNode);
            // Four rows means all three storage servers plus the total row.
            StorageEventually(() => UI.StorageTableRows("StorageServers").Length == 4, "all servers again");
            Assert.Contains(string.Join(" > ", StorageAs), UI.StorageTree());
        }

        [Fact, Order(202)]
        public void StorageAServersDetailsAreShownWithItsMirror()
        {
            // The mark is taken before opening so the fetch of the server's details falls after
            // it.
            int mark = StorageMark();
            StorageOpen(StorageSs1);
            Assert.Contains("admin service.GetVariableValues OK", StorageCallsSince(mark));
            // The mirror node appears under ss1 once ss1's details are in.
            Assert.Contains(string.Join(" > ", StorageMs1), UI.StorageTree());
            Assert.Equal("StorageServer", UI.StorageMenuLabel());
            Assert.Contains("Start Mirror", UI.StorageMenuItems("StorageServer"));

            // Only possible after ss1 was opened, since the mirror node exists only then.
            StorageOpen(StorageMs1);
            Assert.Equal("MirrorServer", UI.StorageMenuLabel());

            mark = StorageMark();
            // The account server's details are fetched with the same call as a storage server's.
            StorageOpen(StorageAs);
            Assert.Contains("admin service.GetVariableValues OK", StorageCallsSince(mark));
            Assert.Equal("AccountServer", UI.StorageMenuLabel());
        }

        [Fact, Order(203)]
        public void StorageRefreshFetchesTheSelectedNodeAgain()
        {
            // On the server Primary is pool 1, as the refresh's GET path shows.
            StorageOpen(StorageNodePath("Primary"));
            int mark = StorageMark();
            // A pool's refresh fetches the pool itself and then its storage servers.
            UI.StorageMenu("Storage Pool", "Refresh");
            StorageAnswered(mark, "GET /api/storage/pools/1");
            StorageAnswered(mark, "service.GetStorageServers");

            StorageOpen(StorageSs1);
            mark = StorageMark();
            UI.StorageMenu("StorageServer", "Refresh");
            // A storage server's refresh fetches its variables again, and its mirror node is
            // rebuilt from them.
            StorageAnswered(mark, "service.GetVariableValues");
            StorageEventually(() => UI.StorageTree().Contains(string.Join(" > ", StorageMs1)), "the mirror again");

            UI.StorageClick(StoragePlatformNode);
            mark = StorageMark();
            // A platform refresh rebuilds the whole tree; the slave list is fetched with it, and
            // the AccountServers rows come back.
            UI.StorageMenu("Storage Platform", "Refresh");
            StorageAnswered(mark, "service.GetSlaveServers");
            StorageEventually(() => UI.StorageTree().Any(row => row.StartsWith(StorageAccountServers)), "the tree again");
        }

        // ---- the account server's and a storage server's settings ---------------------

        [Fact, Order(204)]
        public void StorageAccountServerSettingsLoadAndSavedChangesComeBack()
        {
            // The dialog's initial values come from the variables fetched when the account server
            // was opened.
            StorageOpen(StorageAs);
            UI.StorageMenu("AccountServer", "Configure...");
            const string dialog = "Configure AccountServer";
            StorageWaitForWindow(dialog);
            Assert.Equal("https://www.example.com/backup-banner", UI.StorageTextAfter(dialog, "Default client banner URL:"));
            Assert.True(UI.Active(dialog, "Serve Certificate Revocation List (CRL) to Backup Clients"));
            Assert.False(UI.Active(dialog, "Automatically download updates"));
            // StorageTypeAfter fills the field that follows the given label, replacing the text
            // already there.
            UI.StorageTypeAfter(dialog, "Default client banner URL:", "https://www.example.com/new-banner");
            int mark = StorageMark();
            StorageClose(dialog, "OK");
            // OK saves through SetVariableValues; the test waits for the answer before refreshing.
            StorageAnswered(mark, "service.SetVariableValues");

            // fetched again, the server has the new banner and the update settings as they were
            UI.StorageMenu("AccountServer", "Refresh");
            // Refresh is needed so the dialog shows the server's values and not the console's
            // cached copy.
            StorageEventually(() => UI.StorageNode(StorageAs).EndsWith("fetched"), "the account server again");
            UI.StorageMenu("AccountServer", "Configure...");
            StorageWaitForWindow(dialog);
            Assert.Equal("https://www.example.com/new-banner", UI.StorageTextAfter(dialog, "Default client banner URL:"));
            Assert.False(UI.Active(dialog, "Automatically download updates"));
            // Puts the seed banner back so later tests and runs see the seed value.
            UI.StorageTypeAfter(dialog, "Default client banner URL:", "https://www.example.com/backup-banner");
            mark = StorageMark();
            StorageClose(dialog, "OK");
            StorageAnswered(mark, "service.SetVariableValues");
            // the address binding that nobody changed is kept
            var platform = new com.garmevan.rpc.NSServiceXmlRPC(App.Server.Address, "admin", "admin");
            // Bindings was never touched in the dialog, so saving must have sent it back
            // unchanged.
            Assert.Equal("127.0.0.1", platform.getVariableValues(new[] { "Bindings" })["Bindings"]);

            // the account server's data is backed up to a storage server; the CRL download saves that first
            UI.StorageMenu("AccountServer", "Configure...");
            StorageWaitForWindow(dialog);
            // Choosing the StorageServer option for the database backup is an unsaved change.
            UI.Click(dialog, "StorageServer:");
            mark = StorageMark();
            // Because a change is pending, Download Now first asks to save; Yes saves, then the
            // download is requested.
            UI.Click(dialog, "Download Now");
            StorageMessage("Question", "Changes need to be saved before downloading CRL.", "Yes");
            StorageMessage("Info", "The CRL download was successfully requested.");
            StorageAnswered(mark, "service.DownloadCRL");
            // The save before the download stored a backup server, so the value is no longer
            // empty.
            Assert.NotEqual("", platform.getVariableValues(new[] { "DbBackupServer" })["DbBackupServer"]);
            // Automatic clears the choice again; the save below then stores an empty
            // DbBackupServer.
            UI.Click(dialog, "Automatic");
            mark = StorageMark();
            StorageClose(dialog, "OK");
            StorageAnswered(mark, "service.SetVariableValues");
            Assert.Equal("", platform.getVariableValues(new[] { "DbBackupServer" })["DbBackupServer"]);
        }

        [Fact, Order(205)]
        public void StorageStorageServerSettingsLoadAndSavedChangesComeBack()
        {
            StorageOpen(StorageSs2);
            UI.StorageMenu("StorageServer", "Configure...");
            const string dialog = "Configure StorageServer";
            StorageWaitForWindow(dialog);
            // HSM starts off in the seed; the click switches it on.
            Assert.False(UI.Active(dialog, "Enable HSM on this StorageServer"));
            UI.Click(dialog, "Enable HSM on this StorageServer");
            UI.StorageTypeAfter(dialog, "HSM Export directory on StorageServer machine:", "/srv/hsm/export");
            int mark = StorageMark();
            StorageClose(dialog, "OK");
            // OK saves the two changes through SetVariableValues.
            StorageAnswered(mark, "service.SetVariableValues");

            UI.StorageMenu("StorageServer", "Refresh");
            StorageEventually(() => UI.StorageNode(StorageSs2).EndsWith("fetched"), "the storage server again");
            UI.StorageMenu("StorageServer", "Configure...");
            StorageWaitForWindow(dialog);
            // After the refresh the dialog shows what the server stored.
            Assert.True(UI.Active(dialog, "Enable HSM on this StorageServer"));
            Assert.Equal("/srv/hsm/export", UI.StorageTextAfter(dialog, "HSM Export directory on StorageServer machine:"));
            // Switching HSM off and clearing the directory puts ss2 back as the seed had it.
            UI.Click(dialog, "Enable HSM on this StorageServer");
            UI.StorageTypeAfter(dialog, "HSM Export directory on StorageServer machine:", "");
            StorageClose(dialog, "OK");
        }

        // ---- storage pools ------------------------------------------------------------

        [Fact, Order(210)]
        public void StorageAPoolIsAddedConfiguredAndDeleted()
        {
            // The click is not a StorageOpen, so the menu label is polled instead.
            UI.StorageClick(StoragePlatformNode);
            StorageEventually(() => UI.StorageMenuLabel() == "Storage Platform", "the platform menu");
            UI.StorageMenu("Storage Platform", "Add Storage Pool...");
            const string add = "Add Storage Pool";
            StorageWaitForWindow(add);
            // The pool password is a fixed test value; it is used again only to show below that a
            // wrong one is refused.
            UI.Type(add, "Pool Name:", "Burst");
            UI.Type(add, "Owner:", "verifier");
            UI.Type(add, "Pool Password:", "burst-pw");
            int mark = StorageMark();
            StorageClose(add, "OK");
            // Creating a pool is a REST POST; the tree then gets the new pool at the top level.
            StorageAnswered(mark, "POST /api/storage/pools");
            StorageEventually(() => UI.StorageTree().Contains(StoragePlatformNode + " > Burst"), "the new pool");

            StorageOpen(StorageNodePath("Burst"));
            UI.StorageMenu("Storage Pool", "Configure");
            const string configure = "Configure Storage Pool";
            StorageWaitForWindow(configure);
            Assert.Equal("Burst", UI.StorageTextAfter(configure, "Pool Name:"));
            Assert.Equal("verifier", UI.StorageTextAfter(configure, "Owner:"));
            // Toggles Threshold so the save has a change to send.
            UI.Click(configure, "Threshold");
            mark = StorageMark();
            StorageClose(configure, "OK");
            // The new pool got id 5 on the server. This is checked at once without polling, so the
            // PUT must have been answered by the time the dialog closes.
            Assert.Contains("admin PUT /api/storage/pools/5 200", StorageCallsSince(mark));
            UI.StorageMenu("Storage Pool", "Refresh");
            // The mark is still from before OK, so the GET found here may be the refresh's own or
            // any later one.
            StorageAnswered(mark, "GET /api/storage/pools/5");
            UI.StorageMenu("Storage Pool", "Configure");
            StorageWaitForWindow(configure);
            // After the refresh, Threshold shows as set and the owner is unchanged, so the PUT
            // kept the other fields.
            Assert.True(UI.Active(configure, "Threshold"));
            Assert.Equal("verifier", UI.StorageTextAfter(configure, "Owner:"));
            // Cancel sends nothing, so the pool stays as saved.
            StorageClose(configure, "Cancel");

            // the pool has the password it was made with
            UI.StorageMenu("Storage Pool", "Change Storage Pool Password...");
            StorageWaitForWindow("Storage Pool Authentication");
            // The password check happens on Connect; a wrong password gives an error naming the
            // pool.
            UI.Type("Storage Pool Authentication", "Current Password", "wrong");
            StorageClose("Storage Pool Authentication", "Connect");
            StorageMessage("Error", "The password of Storage Pool 'Burst' is not correct");

            UI.StorageMenu("Storage Pool", "Delete");
            StorageWaitForWindow("Delete Storage Pool");
            mark = StorageMark();
            // Burst has no servers, so Delete is allowed; it sends DELETE for id 5 and the node
            // leaves the tree.
            StorageClose("Delete Storage Pool", "Delete");
            StorageAnswered(mark, "DELETE /api/storage/pools/5");
            StorageEventually(() => !UI.StorageTree().Contains(StoragePlatformNode + " > Burst"), "the pool to go");
        }

        [Fact, Order(211)]
        public void StorageAPoolNameInUseIsRefused()
        {
            UI.StorageClick(StoragePlatformNode);
            StorageEventually(() => UI.StorageMenuLabel() == "Storage Platform", "the platform menu");

            // the console knows the pools at the top of the tree and does not ask the server
            int mark = StorageMark();
            // Primary already exists at the top of the tree, so the console refuses the name
            // itself.
            UI.StorageMenu("Storage Platform", "Add Storage Pool...");
            StorageWaitForWindow("Add Storage Pool");
            UI.Type("Add Storage Pool", "Pool Name:", "Primary");
            StorageClose("Add Storage Pool", "OK");
            StorageMessage("Error", "Storage Pool already exists with that name");
            // No POST may have been sent since the mark.
            Assert.DoesNotContain(StorageCallsSince(mark), c => c.Contains("POST /api/storage/pools"));
        }

        [Fact, Order(212)]
        public void StorageAPoolWithServersCannotBeDeleted()
        {
            StorageOpen(StorageNodePath("Primary"));
            // Delete is disabled while a pool holds servers: Primary holds ss1, while Archive\Warm
            // is empty.
            Assert.False(UI.StorageMenuSensitive("Storage Pool", "Delete"));
            StorageOpen(StorageNodePath("Archive", "Warm"));
            Assert.True(UI.StorageMenuSensitive("Storage Pool", "Delete"));
        }

        [Fact, Order(213)]
        public void StorageAPoolPasswordIsChangedOnlyWithTheRightPassword()
        {
            StorageOpen(StorageNodePath("Primary"));
            const string auth = "Storage Pool Authentication";
            UI.StorageMenu("Storage Pool", "Change Storage Pool Password...");
            StorageWaitForWindow(auth);
            UI.Type(auth, "Current Password", "wrong");
            StorageClose(auth, "Connect");
            // A wrong current password stops at an error; the change dialog never opens.
            StorageMessage("Error", "The password of Storage Pool 'Primary' is not correct");

            // The seed's current password for Primary is given; from here Primary has the new
            // password.
            StorageChangePoolPassword("primary-pool", "new-pool-pw");
        }

        /// <summary>
        /// Needs a pool selected, since it uses the Storage Pool menu, and the final check expects
        /// pool 1, so it only holds with Primary selected.
        /// </summary>
        private static void StorageChangePoolPassword(string current, string next)
        {
            const string auth = "Storage Pool Authentication", change = "Change Storage Pool Password";
            UI.StorageMenu("Storage Pool", "Change Storage Pool Password...");
            StorageWaitForWindow(auth);
            UI.Type(auth, "Current Password", current);
            StorageClose(auth, "Connect");
            StorageWaitForWindow(change);
            // TypeKeys addresses the two password fields by index: 0 is the new password, 1 is its
            // repeat.
            UI.TypeKeys(change, 0, next);
            // A repeat that differs by one extra character must keep OK disabled.
            UI.TypeKeys(change, 1, next + "x");
            Assert.False(UI.Sensitive(change, "OK"));
            // Retyping the matching repeat enables OK.
            UI.TypeKeys(change, 1, next);
            Assert.True(UI.Sensitive(change, "OK"));
            int mark = StorageMark();
            StorageClose(change, "OK");
            StorageMessage("Info", "The Storage Pool password was changed successfully.");
            // Checked without polling, after the Info message has been closed.
            Assert.Contains("admin PUT /api/storage/pools/1/password 200", StorageCallsSince(mark));
        }

        // ---- storage servers ---------------------------------------------------------

        [Fact, Order(220)]
        public void StorageAStorageServerIsAddedToAPoolAndDeleted()
        {
            // The path ss-new should get once it joins the empty Warm pool.
            string[] newNode = StorageNodePath("Archive", "Warm", "StorageServer " + StorageAddress("ss-new"));
            StorageOpen(StorageNodePath("Archive", "Warm"));
            // The address is entered together with a one-time password and the admin username.
            StorageAddServer(StorageAddress("ss-new"), "SS-JOIN-4417");
            StorageEventually(() => UI.StorageTree().Contains(string.Join(" > ", newNode)), "the new server");

            // fetched again, the platform has it in the pool
            UI.StorageClick(StoragePlatformNode);
            // A refresh of the platform rebuilds the tables from the server, showing that the
            // server put ss-new into the pool.
            UI.StorageMenu("Storage Platform", "Refresh");
            StorageEventually(() => UI.StorageTableRows("StorageServers").Contains(StorageAddress("ss-new")), "the new server in the table");
            // The pool column shows a grouped pool by its full name, with a backslash between
            // group and pool.
            Assert.Equal("Archive\\Warm", UI.StorageTableCell(StorageAddress("ss-new"), 21));
            StorageOpen(newNode);

            UI.StorageMenu("StorageServer", "Delete");
            StorageWaitForWindow("Delete StorageServer");
            int mark = StorageMark();
            StorageClose("Delete StorageServer", "Delete");
            // Removing a storage server is the RemoveFileServer service call.
            StorageAnswered(mark, "service.RemoveFileServer");
            StorageEventually(() => !UI.StorageTree().Contains(string.Join(" > ", newNode)), "the server to go");
        }

        /// <summary>
        /// Needs a pool selected, because the Add StorageServer item is in the Storage Pool menu;
        /// the server goes into that pool.
        /// </summary>
        private static void StorageAddServer(string address, string oneTimePassword)
        {
            const string add = "Add StorageServer";
            UI.StorageMenu("Storage Pool", "Add StorageServer...");
            StorageWaitForWindow(add);
            UI.Type(add, "IP Address or DNS Name:", address);
            UI.StorageTypeAfter(add, "One Time Password:", oneTimePassword);
            UI.Type(add, "Username:", "admin");
            int mark = StorageMark();
            StorageClose(add, "OK");
            // Returns once AddFileServer is answered; the caller waits for the tree itself.
            StorageAnswered(mark, "service.AddFileServer");
        }

        [Fact, Order(222)]
        public void StorageClosingTheDeletePromptDeletesNothing()
        {
            StorageOpen(StorageSs3);
            UI.StorageMenu("StorageServer", "Delete");
            StorageWaitForWindow("Delete StorageServer");
            int mark = StorageMark();
            // Closes the prompt through its window, not with a button, which must count as
            // declining.
            UI.Close("Delete StorageServer");
            UI.WaitForNoWindow("Delete StorageServer");
            // An absent call cannot be waited for, so a fixed second gives any late call time to
            // appear before the check.
            Thread.Sleep(1000);
            Assert.DoesNotContain(StorageCallsSince(mark), c => c.Contains("RemoveFileServer"));
            Assert.Contains(string.Join(" > ", StorageSs3), UI.StorageTree());
        }

        [Fact, Order(223)]
        public void StorageAStorageServerMovesToAnotherPoolAndBack()
        {
            // Where ss3 lands after the first move, Archive\Warm, as the helper's order gives.
            string[] moved = StorageNodePath("Archive", "Warm", "StorageServer " + StorageAddress("ss3"));
            StorageOpen(StorageSs3);
            // From Cold, the other pools in name order are Archive\Warm, Primary and Secondary, so
            // Warm is taken.
            StorageMoveToFirstOtherPool();
            StorageEventually(() => UI.StorageTree().Contains(string.Join(" > ", moved)), "the server in Warm");
            StorageOpen(moved);
            // From Warm, Archive\Cold is first in name order, so the second move brings ss3 back.
            StorageMoveToFirstOtherPool();
            StorageEventually(() => UI.StorageTree().Contains(string.Join(" > ", StorageSs3)), "the server back in Cold");
        }

        /// <summary>Change Storage Pool offers the other pools in name order; the first is taken.</summary>
        private static void StorageMoveToFirstOtherPool()
        {
            // The dialog's preselected pool is accepted unchanged; Change sends
            // UpdateStorageServer.
            UI.StorageMenu("StorageServer", "Change Storage Pool...");
            StorageWaitForWindow("Change Storage Pool");
            int mark = StorageMark();
            StorageClose("Change Storage Pool", "Change");
            StorageAnswered(mark, "service.UpdateStorageServer");
        }

        [Fact, Order(224)]
        public void StorageAServerIsRenamedInTheTree()
        {
            StorageOpen(StorageSs3);
            UI.StorageMenu("StorageServer", "Rename...");
            StorageWaitForWindow("Rename StorageServer");
            // The name replaces the whole label of the node, under the same pool.
            UI.Type("Rename StorageServer", "Name of Entry:", "Cold store");
            StorageClose("Rename StorageServer", "OK");
            StorageEventually(() => UI.StorageTree().Contains(StoragePlatformNode + " > Archive > Cold > Cold store"), "the new name");

            // Once renamed, the node is found by its new name, not by its address.
            UI.StorageClick(StoragePlatformNode, "Archive", "Cold", "Cold store");
            StorageEventually(() => UI.StorageMenuLabel() == "StorageServer", "the server");
            UI.StorageMenu("StorageServer", "Rename...");
            StorageWaitForWindow("Rename StorageServer");
            // An empty name brings back the label made from the address.
            UI.Type("Rename StorageServer", "Name of Entry:", "");
            StorageClose("Rename StorageServer", "OK");
            StorageEventually(() => UI.StorageTree().Contains(string.Join(" > ", StorageSs3)), "the address as its name");
        }

        [Fact, Order(225)]
        public void StorageAServersAddressIsChangedToAnotherOfItsAddresses()
        {
            const string dialog = "Change StorageServer address on AccountServer";
            StorageOpen(StorageSs2);
            // Index 1 is ss2's second address.
            StorageChangeAddress(dialog, StorageAddress("ss2", 1));
            string[] moved = StorageNodePath("Secondary", "StorageServer " + StorageAddress("ss2", 1));
            UI.StorageClick(StoragePlatformNode);
            // The tree shows the new address only after the platform is fetched again.
            UI.StorageMenu("Storage Platform", "Refresh");
            StorageEventually(() => UI.StorageTree().Contains(string.Join(" > ", moved)), "the server at its other address");
            StorageOpen(moved);
            // Changes back to the first address so StorageSs2 is right for later tests.
            StorageChangeAddress(dialog, StorageAddress("ss2"));
            UI.StorageClick(StoragePlatformNode);
            UI.StorageMenu("Storage Platform", "Refresh");
            StorageEventually(() => UI.StorageTree().Contains(string.Join(" > ", StorageSs2)), "the server at its first address");
        }

        /// <summary>
        /// Needs a storage server selected. It also checks the dialog has no Default Region field
        /// and offers Cancel.
        /// </summary>
        private static void StorageChangeAddress(string dialog, string address)
        {
            UI.StorageMenu("StorageServer", "Advanced", "Change StorageServer address...");
            StorageWaitForWindow(dialog);
            Assert.DoesNotContain("Default Region", UI.Labels(dialog));
            Assert.True(UI.Sensitive(dialog, "Cancel"));
            UI.Type(dialog, "IP Address or DNS Name:", address);
            UI.Type(dialog, "Username:", "admin");
            int mark = StorageMark();
            StorageClose(dialog, "OK");
            // The change is the OverrideServerIp service call.
            StorageAnswered(mark, "service.OverrideServerIp");
        }

        // ---- mirror servers -----------------------------------------------------

        [Fact, Order(230)]
        public void StorageAMirrorIsRemovedAddedBackAndFoundByTheScan()
        {
            StorageOpen(StorageSs1);
            StorageOpen(StorageMs1);
            // Deleting a mirror asks a question; Yes sends SetMirrorServer and then a server
            // check.
            UI.StorageMenu("MirrorServer", "Delete");
            StorageWaitForWindow("Question");
            int mark = StorageMark();
            StorageClose("Question", "Yes");
            StorageAnswered(mark, "service.SetMirrorServer");
            StorageAnswered(mark, "service.CheckServers");
            // After the delete the selection moves up to the storage server.
            StorageEventually(() => UI.StorageMenuLabel() == "StorageServer", "the storage server to be selected");
            StorageEventually(() => !UI.StorageTree().Contains(string.Join(" > ", StorageMs1)), "the mirror to go");

            // added back with the master password; its settings open to switch mirroring on
            StorageOpen(StorageSs1);
            UI.StorageMenu("StorageServer", "Add MirrorServer...");
            const string add = "Add MirrorServer";
            StorageWaitForWindow(add);
            // Use Master Password is the default choice, and the one-time password goes with it.
            Assert.True(UI.Active(add, "Use Master Password"));
            UI.Type(add, "IP Address or DNS Name:", StorageAddress("ms1"));
            UI.StorageTypeAfter(add, "One Time Password:", "MS1-OTP-5521");
            mark = StorageMark();
            StorageClose(add, "OK");
            // After SetMirrorServer the storage server's settings open by themselves, with the
            // mirror's address filled in.
            StorageAnswered(mark, "service.SetMirrorServer");
            const string settings = "Configure StorageServer";
            StorageWaitForWindow(settings);
            Assert.Equal(StorageAddress("ms1"), UI.StorageTextAfter(settings, "MirrorServer IP/Host:Port:"));
            // Mirroring has to be switched on here for the mirror to take part.
            UI.Click(settings, "Mirror this StorageServer");
            StorageClose(settings, "OK");
            // The mark is still from before the Add dialog's OK, so this finds the settings
            // dialog's save after it.
            StorageAnswered(mark, "service.SetVariableValues");
            Assert.Contains(string.Join(" > ", StorageMs1), UI.StorageTree());

            // the account server lists the mirror once a scan has found it in use
            UI.StorageClick(StoragePlatformNode);
            UI.StorageMenu("Storage Platform", "Refresh");
            StorageEventually(() => UI.StorageTableRows("StorageServers").Length == 4, "the platform again");
            // Right after the refresh the mirror table is empty, not even a total row, until a
            // scan finds the mirror in use.
            Assert.Empty(UI.StorageTableRows("MirrorServers"));
            UI.StorageRightClick(StoragePlatformNode);
            mark = StorageMark();
            // The scan is reached through the root node's popup menu and sends CheckServers.
            UI.StoragePickPopup("Advanced", "Scan for new Servers");
            StorageAnswered(mark, "service.CheckServers");
            UI.StorageMenu("Storage Platform", "Refresh");
            StorageEventually(() => UI.StorageTableRows("MirrorServers").SequenceEqual(new[] { StorageAddress("ms1"), "Total: 1" }), "the mirror in the table");
        }

        [Fact, Order(231)]
        public void StorageAMirrorAddedWithAMirrorAccountIsNotAskedForItsDetails()
        {
            const string add = "Add MirrorServer";
            string[] mirror = StorageSs2.Concat(new[] { "MirrorServer " + StorageAddress("ms2") }).ToArray();
            StorageOpen(StorageSs2);
            UI.StorageMenu("StorageServer", "Add MirrorServer...");
            StorageWaitForWindow(add);
            UI.Type(add, "IP Address or DNS Name:", StorageAddress("ms2"));
            // the one-time password is for the master password: with an account it cannot be typed
            UI.Click(add, "Use these credentials");
            UI.Type(add, "Username:", "BRANCH");
            UI.Type(add, "Password:", "branch-pw");
            int mark = StorageMark();
            StorageClose(add, "OK");
            StorageAnswered(mark, "service.SetMirrorServer");
            StorageWaitForWindow("Configure StorageServer");
            // Cancel leaves the storage server's settings as they were; the mirror node is in the
            // tree all the same.
            StorageClose("Configure StorageServer", "Cancel");
            Assert.Contains(string.Join(" > ", mirror), UI.StorageTree());

            // a mirror reached with a mirror account is not asked for its details
            int calls = StorageMark();
            UI.StorageClick(mirror);
            StorageEventually(() => UI.StorageMenuLabel() == "MirrorServer", "the mirror's menu");
            // Clicking the mirror node must not cause any call at all.
            Assert.Empty(StorageCallsSince(calls));
            // Without fetched details the server information reads as unavailable.
            Assert.Contains("unavailable", UI.StorageServerInformation());
            UI.StorageMenu("MirrorServer", "Delete");
            StorageWaitForWindow("Question");
            mark = StorageMark();
            StorageClose("Question", "Yes");
            StorageAnswered(mark, "service.SetMirrorServer");
            // the storage server is shown again, with its own details
            StorageEventually(() => !UI.StorageTree().Contains(string.Join(" > ", mirror)), "the mirror to go");
            // Split(':')[1] takes the text after the first colon, the port of an "ip:port"
            // address; ss2's details showing it means its own information is back.
            StorageEventually(() => UI.StorageServerInformation().Contains(StorageAddress("ss2").Split(':')[1]), "the storage server's details");
            Assert.DoesNotContain("unavailable", UI.StorageServerInformation());
        }

        [Fact, Order(232)]
        public void StorageAMirrorsAddressIsChangedToAnotherOfItsAddresses()
        {
            // The path the mirror's node should have at ms1's second address.
            string[] moved = StorageSs1.Concat(new[] { "MirrorServer " + StorageAddress("ms1", 1) }).ToArray();
            StorageOpen(StorageSs1);
            StorageOpen(StorageMs1);
            // Changes the address that ss1 holds for its mirror.
            StorageChangeMirrorAddress(StorageMs1, StorageAddress("ms1", 1));
            StorageEventually(() => UI.StorageTree().Contains(string.Join(" > ", moved)), "the mirror at its other address");
            StorageOpen(StorageSs1);
            // Fetching ss1 again shows the server kept the new mirror address.
            UI.StorageMenu("StorageServer", "Refresh");
            StorageEventually(() => UI.StorageTree().Contains(string.Join(" > ", moved)), "the mirror fetched again");
            StorageOpen(moved);
            // Changes back to the first address so StorageMs1 is right for later tests.
            StorageChangeMirrorAddress(moved, StorageAddress("ms1"));
            StorageEventually(() => UI.StorageTree().Contains(string.Join(" > ", StorageMs1)), "the mirror at its first address");
        }

        /// <summary>
        /// Reached through the mirror node's popup menu and not the main menu; sends
        /// OverrideMirrorIp.
        /// </summary>
        private static void StorageChangeMirrorAddress(string[] mirror, string address)
        {
            const string dialog = "Change MirrorServer address on StorageServer";
            UI.StorageRightClick(mirror);
            UI.StoragePickPopup("Advanced", "Change MirrorServer address...");
            StorageWaitForWindow(dialog);
            UI.Type(dialog, "IP Address or DNS Name:", address);
            UI.Type(dialog, "Username:", "admin");
            int mark = StorageMark();
            StorageClose(dialog, "OK");
            StorageAnswered(mark, "service.OverrideMirrorIp");
        }

        // ---- what runs on a storage server -------------------------------------------

        [Fact, Order(240)]
        public void StorageAServerIsLockedAndUnlocked()
        {
            StorageOpen(StorageSs2);
            // Locking asks for confirmation in a Warning dialog and updates the server with
            // UpdateStorageServer.
            UI.StorageMenu("StorageServer", "Advanced", "Lock StorageServer");
            StorageWaitForWindow("Warning");
            int mark = StorageMark();
            StorageClose("Warning", "Yes");
            StorageAnswered(mark, "service.UpdateStorageServer");
            // Once ss2 is locked, the Advanced submenu offers Unlock in place of Lock.
            StorageEventually(() => UI.StorageMenuItems("StorageServer", "Advanced").Contains("Unlock StorageServer"), "the unlock item");
            UI.StorageClick(StoragePlatformNode);
            UI.StorageMenu("Storage Platform", "Refresh");
            // Column 19 of the server table shows the lock as "True".
            StorageEventually(() => UI.StorageTableCell(StorageAddress("ss2"), 19) == "True", "the lock in the table");

            StorageOpen(StorageSs2);
            UI.StorageMenu("StorageServer", "Advanced", "Unlock StorageServer");
            // Unlocking asks through an Info dialog that has a Yes button.
            StorageWaitForWindow("Info");
            mark = StorageMark();
            StorageClose("Info", "Yes");
            StorageAnswered(mark, "service.UpdateStorageServer");
            StorageEventually(() => UI.StorageMenuItems("StorageServer", "Advanced").Contains("Lock StorageServer"), "the lock item");
        }

        [Fact, Order(241)]
        public void StorageServicesAreRestarted()
        {
            StorageOpen(StorageSs2);
            UI.StorageMenu("StorageServer", "Advanced", "Restart Service");
            StorageWaitForWindow("Question");
            // The question names the service and the address of the server it will restart.
            Assert.Contains("restart the StorageServer service on " + StorageAddress("ss2"), UI.Labels("Question"));
            int mark = StorageMark();
            StorageClose("Question", "Yes");
            StorageAnswered(mark, "service.Restart");

            StorageOpen(StorageAs);
            UI.StorageRightClick(StorageAs);
            UI.StoragePickPopup("Advanced", "Restart Service");
            StorageWaitForWindow("Question");
            // For the account server the question names the harness address.
            Assert.Contains("restart the AccountServer service on " + App.Server.Address, UI.Labels("Question"));
            mark = StorageMark();
            StorageClose("Question", "Yes");
            StorageAnswered(mark, "service.Restart");
        }

        [Fact, Order(242)]
        public void StorageMirroringIsStartedAndCancelled()
        {
            StorageOpen(StorageSs1);
            Assert.Contains(string.Join(" > ", StorageMs1), UI.StorageTree());
            // Start Mirror becomes available once ss1's mirror is known; Cancel Mirror is disabled
            // while no mirror job runs.
            StorageEventually(() => UI.StorageMenuSensitive("StorageServer", "Start Mirror"), "Start Mirror");
            Assert.False(UI.StorageMenuSensitive("StorageServer", "Cancel Mirror"));
            int mark = StorageMark();
            UI.StorageMenu("StorageServer", "Start Mirror");
            StorageAnswered(mark, "service.StartMirror");
            // Up to 20 s for the job to show as running, which enables Cancel Mirror.
            StorageEventually(() => UI.StorageMenuSensitive("StorageServer", "Cancel Mirror"), "Cancel Mirror", 20000);
            UI.StorageMenu("StorageServer", "Cancel Mirror");
            // The mark is still from before Start, so the AbortMirror found here came after it.
            StorageAnswered(mark, "service.AbortMirror");
            StorageEventually(() => UI.StorageMenuSensitive("StorageServer", "Start Mirror"), "Start Mirror again", 20000);
        }

        [Fact, Order(243)]
        public void StorageRollUpsAndCleanupsAreStarted()
        {
            StorageOpen(StorageSs2);
            int mark = StorageMark();
            UI.StorageMenu("StorageServer", "Advanced", "Start Roll-ups");
            // Both jobs are checked against the same mark; each answer is looked up separately.
            StorageAnswered(mark, "service.StartRollup");
            UI.StorageMenu("StorageServer", "Advanced", "Start Cleanup");
            StorageAnswered(mark, "service.StartCleanup");
        }

        /// <summary>The launcher is a Windows program: here, starting it is refused.</summary>
        [Fact, Order(244)]
        public void StorageInstantDataIsDownloadedFromTheServerUpToStartingIt()
        {
            // The launcher is written to the temp folder; deleting it first means the read below
            // can only see this run's file, and File.Delete does not fail when the file is absent.
            string launcher = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "InstantDataLauncher.exe");
            System.IO.File.Delete(launcher);
            StorageOpen(StorageSs2);
            int mark = StorageMark();
            UI.StorageMenu("StorageServer", "Advanced", "InstantData...");
            // Starting the launcher ends in an Access denied error, after the download.
            StorageMessage("Error", "Access denied");
            Assert.Contains("admin service.Status OK", StorageCallsSince(mark));
            // The download has "-" in place of a user: the weblaunch GET is made without the admin
            // login.
            Assert.Contains("- GET /api/agents/weblaunch 200", StorageCallsSince(mark));
            // The file's text names the storage server it was fetched for.
            Assert.Contains("InstantData launcher for StorageServer 2b7f4c1e-8d3a-4f60-a1b2-c3d4e5f60102", System.IO.File.ReadAllText(launcher));
        }

        // ---- account servers ---------------------------------------------------------

        [Fact, Order(250)]
        public void StorageASlaveAccountServerIsAddedAndRemoved()
        {
            // After a refresh the slave's label is "Slave AccountServer" plus its address.
            string[] slave = StorageNodePath("AccountServers", "Slave AccountServer " + StorageAddress("dr-slave"));
            StorageOpen(StorageNodePath("AccountServers"));
            const string add = "Add Slave AccountServer";
            // Adding a slave is in the AccountServers node's popup menu.
            UI.StorageRightClick(StorageNodePath("AccountServers"));
            UI.StoragePickPopup("Add Slave AccountServer...");
            StorageWaitForWindow(add);
            UI.Type(add, "IP Address or DNS Name:", StorageAddress("dr-slave"));
            UI.StorageTypeAfter(add, "One Time Password:", "DR-OTP-3307");
            UI.Type(add, "Username:", "admin");
            int mark = StorageMark();
            StorageClose(add, "OK");
            StorageAnswered(mark, "service.AddSlaveAccountServer");
            // Until the next refresh the label may differ, so only the row's start and its ending
            // address are matched.
            StorageEventually(() => UI.StorageTree().Any(row => row.StartsWith(StoragePlatformNode + " > AccountServers > ") && row.EndsWith(StorageAddress("dr-slave"))), "the slave in the tree");

            // fetched again, the platform lists the slave; its details come from the slave itself
            UI.StorageClick(StoragePlatformNode);
            UI.StorageMenu("Storage Platform", "Refresh");
            StorageEventually(() => UI.StorageTree().Contains(string.Join(" > ", slave)), "the slave after a refresh");
            StorageOpen(slave);
            // The slave has a menu of its own, different from the master account server's.
            Assert.Equal("Slave AccountServer", UI.StorageMenuLabel());

            UI.StorageRightClick(slave);
            UI.StoragePickPopup("Delete");
            StorageWaitForWindow("Question");
            mark = StorageMark();
            StorageClose("Question", "Yes");
            StorageAnswered(mark, "service.RemoveSlaveServer");
            StorageEventually(() => !UI.StorageTree().Contains(string.Join(" > ", slave)), "the slave to go");
        }

        [Fact, Order(252)]
        public void StorageTheDatabaseIsBackedUpAndRestored()
        {
            StorageOpen(StorageAs);
            UI.StorageMenu("AccountServer", "Backup Database");
            // Each action asks first and then reports in an Info message; both are closed before
            // the next step.
            StorageMessage("Question", "backup the AccountServer database", "Yes");
            StorageMessage("Info", "AccountServer Database backup has been queued.");
            UI.StorageMenu("AccountServer", "Restore Database");
            StorageMessage("Question", "restore your AccountServer database", "Yes");
            StorageMessage("Info", "Restore completed successfully.");
        }

        [Fact, Order(253)]
        public void StorageTheMasterPasswordIsChangedWithTheCurrentOne()
        {
            StorageOpen(StorageAs);
            UI.StorageMenu("AccountServer", "Advanced", "Change Master Password...");
            // The title of the authentication dialog is not fixed here, so it is taken from the
            // next window to open.
            string auth = StorageNextDialog();
            UI.Type(auth, "Current Password", "wrong");
            StorageClose(auth, "Connect");
            // A wrong current password is refused with this message, and nothing is changed.
            StorageMessage("Error", "Authorization failed");

            StorageChangeMasterPassword("admin", "s3cret-master");
            // The status bar ends with the logged-in user, still admin after the change.
            Assert.Equal("admin", StorageAccountServerUser());
            // Puts the admin password back for the later tests.
            StorageChangeMasterPassword("s3cret-master", "admin");
        }

        /// <summary>
        /// Takes the last space-separated word of the status text.
        /// </summary>
        private static string StorageAccountServerUser() => UI.StatusText().Split(' ').Last();

        /// <summary>
        /// Needs the account server selected. It changes the password, then checks that the console
        /// goes on working with it, and ends with the account server selected again.
        /// </summary>
        private static void StorageChangeMasterPassword(string current, string next)
        {
            UI.StorageMenu("AccountServer", "Advanced", "Change Master Password...");
            string auth = StorageNextDialog();
            UI.Type(auth, "Current Password", current);
            StorageClose(auth, "Connect");
            const string change = "Change Master Password";
            StorageWaitForWindow(change);
            UI.TypeKeys(change, 0, next);
            // The new password and its repeat are typed the same, so OK is available.
            UI.TypeKeys(change, 1, next);
            int mark = StorageMark();
            StorageClose(change, "OK");
            StorageMessage("Info", "The Storage Platform password was changed successfully.");
            Assert.Contains("admin service.ChangeAdminPassword OK", StorageCallsSince(mark));
            // the console goes on with the new password
            StorageOpen(StorageNodePath("Primary"));
            UI.StorageMenu("Storage Pool", "Refresh");
            // The mark is still from before OK: since then, a pool fetch must have been answered,
            // and no call may have failed with fault 1 or an HTTP 401.
            StorageAnswered(mark, "GET /api/storage/pools/1");
            Assert.DoesNotContain(StorageCallsSince(mark), c => c.Contains("fault 1") || c.EndsWith(" 401"));
            // Re-selects the account server so its menu is there for the caller's next step.
            StorageOpen(StorageAs);
        }

        [Fact, Order(254)]
        public void StorageAMirrorServersPasswordIsChanged()
        {
            StorageOpen(StorageSs1);
            StorageOpen(StorageMs1);
            UI.StorageMenu("MirrorServer", "Advanced", "Change MirrorServer Password...");
            string auth = StorageNextDialog();
            UI.Type(auth, "Current Password", "wrong");
            StorageClose(auth, "Connect");
            StorageMessage("Error", "Authorization failed");

            UI.StorageMenu("MirrorServer", "Advanced", "Change MirrorServer Password...");
            auth = StorageNextDialog();
            UI.Type(auth, "Current Password", "admin");
            // The mark is taken before Connect so the check of the current password is counted.
            int mark = StorageMark();
            StorageClose(auth, "Connect");
            const string change = "MirrorServer Master Password";
            StorageWaitForWindow(change);
            UI.TypeKeys(change, 0, "mirror-master");
            UI.TypeKeys(change, 1, "mirror-master");
            StorageClose(change, "OK");
            StorageMessage("Info", "The master password for MirrorServer " + StorageAddress("ms1") + " was changed successfully.");
            // Exactly two calls, in this order: Connect reads the mirror's variables and OK sets
            // the new password.
            Assert.Equal(new[] { "admin service.GetVariableValues OK", "admin service.SetVariableValues OK" }, StorageCallsSince(mark));

            // the mirror node is made again from its storage server, with the platform's credentials
            StorageOpen(StorageSs1);
            UI.StorageMenu("StorageServer", "Refresh");
            StorageEventually(() => UI.StorageTree().Contains(string.Join(" > ", StorageMs1)), "the mirror again");
        }

        [Fact, Order(255)]
        public void StorageLicenceAndActivationInformationAreRefusedWithoutALicence()
        {
            StorageOpen(StorageAs);
            UI.StorageMenu("AccountServer", "Advanced", "Update Licence Info");
            // Without a licence key the update is refused with this message.
            StorageMessage("Error", "Unable to update licence information : No licence key has been entered for this Storage Platform");

            UI.StorageClick(StoragePlatformNode);
            StorageEventually(() => UI.StorageMenuLabel() == "Storage Platform", "the platform menu");
            int mark = StorageMark();
            UI.StorageMenu("Storage Platform", "Advanced", "Activation Information");
            StorageMessage("Error", "The URL to your licence information is not available at this time.");
            // The activation URL call fails with fault 5, and the console turns that into the
            // message above.
            Assert.Contains("admin service.GetActivationURL fault 5", StorageCallsSince(mark));
        }

        // ---- the tables -------------------------------------------------------------

        [Fact, Order(260)]
        public void StorageSavingAsPercentageIsSwitchedFromTheTablesMenu()
        {
            UI.StorageClick(StoragePlatformNode);
            StorageEventually(() => UI.StorageTableRows("StorageServers").Length == 4, "the platform's servers");
            // The column header has two spaces before the percent sign; the checks depend on that
            // exact text.
            Assert.Contains("Saving  %", UI.StorageTableColumns());
            UI.StorageTableRightClick();
            // The table's popup menu toggles the column; once hidden, the item reads Show instead
            // of Hide.
            UI.StoragePickPopup("Hide Saving as Percentage");
            StorageEventually(() => !UI.StorageTableColumns().Contains("Saving  %"), "the percentage column to go");
            UI.StorageTableRightClick();
            Assert.Contains("Show Saving as Percentage", UI.StoragePopupItems());
            UI.StoragePickPopup("Show Saving as Percentage");
            StorageEventually(() => UI.StorageTableColumns().Contains("Saving  %"), "the percentage column");
        }

        [Fact, Order(261)]
        public void StorageAServerReportOpensInTheBrowser()
        {
            StorageOpen(StorageSs2);
            UI.StorageRightClick(StorageSs2);
            // Counts the pages opened so far, so a new one can be told from earlier ones.
            int opened = App.Browser.Opened.Length;
            UI.PointerPopupItem("Reports", "Server Summary");
            StorageEventually(() => App.Browser.Opened.Length > opened, "the browser");
            // The address is URL-escaped, so its colon becomes %3A, and its dots are escaped for
            // the pattern; the session can be any run of word characters.
            Assert.Matches(@"^https://127\.0\.0\.1:\d+/reports/ServerSummary\?Server=" + Uri.EscapeDataString(StorageAddress("ss2")).Replace(".", "\\.") + @"&Session=\w+$", App.Browser.Opened.Last());
        }

        [Fact, Order(262)]
        public void StorageDoubleClickingAServerRowOpensTheServer()
        {
            UI.StorageClick(StoragePlatformNode);
            StorageEventually(() => UI.StorageTableRows("StorageServers").Length == 4, "the platform's servers");
            int mark = StorageMark();
            // Activating a row (a double click) selects the server's node and fetches its details.
            UI.StorageTableActivate(StorageAddress("ss3"));
            StorageEventually(() => UI.StorageSelected() == string.Join(" > ", StorageSs3) && UI.StorageNode(StorageSs3).EndsWith("fetched"), "the server to open");
            Assert.Contains("admin service.GetVariableValues OK", StorageCallsSince(mark));
            StorageEventually(() => UI.StorageMenuLabel() == "StorageServer", "the StorageServer menu");
        }

        /// <summary>
        /// In a console of its own (tests.exe run as a program with "saving-hidden", see
        /// SessionExpiryHost), started with Saving as Percentage off in its settings.
        /// </summary>
        [Fact, Order(263)]
        public void StorageSavingAsPercentageOffInTheSettingsHidesTheColumnAtStart()
        {
            // Runs the test program as a separate process with the "saving-hidden" argument and
            // waits up to 180 s for it to exit; its output must contain the final line, and it is
            // shown on failure.
            using (var host = new Program(Program.TempFolder(), System.IO.Path.Combine(Program.BinDir, "tests.exe"), new[] { "saving-hidden" }))
            {
                Assert.True(host.Exited(180000), host.Output);
                Assert.True(host.Output.Contains("Saving  % shown again"), host.Output);
            }
        }

        /// <summary>The steps of the test above: the column is hidden, and the table's menu shows it.</summary>
        public void StorageSavingAsPercentageOffAtStartSteps()
        {
            // Starts by reconnecting the default platform with its password, as the reconnect test
            // does, then opens the storage view.
            OnStartTheDefaultPlatformIsReconnectedOnceThePasswordIsGiven();
            UI.StorageShowView();
            StorageEventually(() => UI.StorageTree().Any(row => row.StartsWith(StorageAccountServers)), "the platform to load");
            UI.StorageClick(StoragePlatformNode);
            StorageEventually(() => UI.StorageTableRows("StorageServers").Length == 4, "the platform's servers");
            // With the setting off, the column is missing from the start, before any menu is used.
            Assert.DoesNotContain("Saving  %", UI.StorageTableColumns());
            UI.StorageTableRightClick();
            // The table's popup menu can still bring the column back.
            UI.StoragePickPopup("Show Saving as Percentage");
            StorageEventually(() => UI.StorageTableColumns().Contains("Saving  %"), "the percentage column");
        }
    }
}

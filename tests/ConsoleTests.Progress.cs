/*
 * Ordered tests for the progress view and the docked diagnostics view. The server returns a fixed
 * set of activities in Europe and one in North America, and records each poll and task command in
 * App.Server.Calls. Each activity row is read as one pipe-separated string: activity, account,
 * progress, description. ProgressUntil waits for a condition and, on timeout, adds the rows and
 * debug tabs to the message. ProgressNextPoll waits for fresh answers. The tests run in order on
 * shared state: cancels and starts change the server's list, so each test expects the rows the one
 * before it left.
 */
using System.Linq;
using System.Threading;
using com.garmevan.console.framework;
using Xunit;

namespace tests
{
    /// <summary>The progress view (live activity) and the docked diagnostics view (server debug logs).</summary>
    public partial class ConsoleTests
    {
        /// <summary>
        /// In these row strings the third field holds the percentage, and -1 appears for activities
        /// that report none.
        /// </summary>
        private const string RestoreRow = "Restore|bluebird-sql|25|Restoring 120 files";
        private const string RollupRow = "Roll-up|office-desktop|-1|Roll-up of last month";
        private const string IntegrityRow = "Integrity Check|acme-laptop-01|-1|Waiting in the queue";
        private const string MoveRow = "Account Move|bluebird-web|30|Moving to ss1";

        /// <summary>Waits for a condition on the console's state, checked from this domain.</summary>
        private static void ProgressUntil(System.Func<bool> condition, string what) =>
            Eventually(condition, what, () => "; rows: " + string.Join(", ", UI.ProgressRows()) + "; tabs: " + string.Join(", ", UI.DebugTabs()));

        /// <summary>Chooses an item of the pop-up menu once the menu shows it.</summary>
        private static void ProgressChoose(string item)
        {
            // The pop-up is filled after the row menu is requested, so the item is waited for
            // before it is chosen.
            ProgressUntil(() => UI.ProgressPopupItems().Contains(item), "the menu item " + item);
            UI.ProgressMenu(item);
        }

        /// <summary>
        /// Counts exact matches only, so a call line with a different result text is not counted.
        /// </summary>
        private static int ProgressCallCount(string call) => App.Server.Calls.Count(c => c == call);

        /// <summary>Waits until the server has answered one more live-activity poll, so the list shows its answer.</summary>
        private static void ProgressNextPoll()
        {
            // Two more answered polls are awaited, not one: a poll already under way when the
            // count is taken may carry the old settings. For example, with 7 polls counted the
            // loop waits for 9. After 10 seconds it gives up without failing, and the assert that
            // follows reports the failure.
            int polls = ProgressCallCount("admin service.GetUsersRealtime OK");
            var end = System.DateTime.Now.AddSeconds(10);
            while (ProgressCallCount("admin service.GetUsersRealtime OK") < polls + 2 && System.DateTime.Now < end)
                Thread.Sleep(100);
        }

        [Fact, Order(300)]
        public void ProgressShowsTheLiveActivityAndItsCounters()
        {
            UI.ProgressShowView("Progress");
            ProgressUntil(() => UI.ProgressRows().Length == 4, "four activities");
            // Sorting on field 1, the account, gives acme-laptop-01, bluebird-sql, bluebird-web,
            // office-desktop. That is the order of the expected array.
            Assert.Equal(new[] { IntegrityRow, RestoreRow, MoveRow, RollupRow }, UI.ProgressRows().OrderBy(r => r.Split('|')[1]));
            // ProgressServerOf returns the server address and the account's group, joined by "|".
            Assert.Equal(App.Server.Address + "|Customers\\Bluebird", UI.ProgressServerOf("bluebird-web"));
            // the counters come from the server's totals: backups are counted while the list hides them
            Assert.Equal(new[] { "Backups=1", "Restores=1", "Roll-ups=1", "Mirrors=0", "Account Moves=1", "Integrity Checks=1", "DataVerification=0", "Other=0" },
                UI.ProgressCounters());
        }

        [Fact, Order(301)]
        public void ProgressFiltersByActivityType()
        {
            // Each activity tool toggles one type: Backups reveals the backup row and Restores
            // hides the restore row. Both are then toggled back.
            UI.ProgressTool("Backups");
            ProgressUntil(() => UI.ProgressRows().Contains("Backup|acme-fileserver|25|Backing up C:\\Data"), "the backup");
            UI.ProgressTool("Restores");
            ProgressUntil(() => !UI.ProgressRows().Any(r => r.StartsWith("Restore|")), "the restore to go");
            UI.ProgressTool("Restores");
            UI.ProgressTool("Backups");
            // The restored list is only right once the server has answered with the new filter, so
            // the test waits for fresh polls before comparing.
            ProgressNextPoll();
            Assert.Equal(new[] { IntegrityRow, RestoreRow, MoveRow, RollupRow }, UI.ProgressRows().OrderBy(r => r.Split('|')[1]));
        }

        [Fact, Order(302)]
        public void ProgressSearchTextNarrowsTheListAndReachesTheServer()
        {
            // No wait is needed here: the match ignores case and takes effect at once. Sorting the
            // whole strings puts "Account Move" before "Restore".
            UI.ProgressSearch("BLUEBIRD");
            Assert.Equal(new[] { MoveRow, RestoreRow }, UI.ProgressRows().OrderBy(r => r));
            // a group path has backslashes: the server gets them as JSON text and answers
            UI.ProgressSearch("Acme\\Office");
            ProgressNextPoll();
            Assert.Equal(new[] { RollupRow }, UI.ProgressRows());
            // No poll failed on the backslash; a failed poll is recorded with "fault" after the
            // method name.
            Assert.DoesNotContain(App.Server.Calls, c => c.StartsWith("admin service.GetUsersRealtime fault"));
            UI.ProgressSearch("");
            ProgressUntil(() => UI.ProgressRows().Length == 4, "all activities");
        }

        [Fact, Order(303)]
        public void ProgressRegionChoiceMovesThePollingToThatRegion()
        {
            // The asterisk marks the region currently being polled.
            Assert.Equal(new[] { "Europe*", "North America" }, UI.ProgressRegions());
            UI.ProgressChooseRegion("North America");
            // The North America answer holds exactly one restore, so SequenceEqual checks the
            // whole list.
            ProgressUntil(() => UI.ProgressRows().SequenceEqual(new[] { "Restore|acme-laptop-01|25|Restoring documents" }), "the other region's activity");
            UI.ProgressChooseRegion("Europe");
            ProgressUntil(() => UI.ProgressRows().Length == 4, "this region's activity");
        }

        [Fact, Order(304)]
        public void ProgressAfterANewLoginARegionChangeRestartsOnlyTheNewPolling()
        {
            UI.Menu("Connections", "Stand-in", "Disconnect");
            UI.WaitFor(() => string.IsNullOrEmpty(ConsoleDriver.StatusTextOnGtk()), "the status to clear");
            UI.Menu("Connections", "Stand-in", "Connect");
            UI.WaitFor(() => ConsoleDriver.StatusTextOnGtk() == Connected, "the connected status");
            ProgressUntil(() => UI.ProgressRows().Length == 4, "the activities");
            UI.ProgressChooseRegion("North America");
            ProgressUntil(() => UI.ProgressRows().Length == 1, "the other region's activity");
            // a disconnect stops the polling: no earlier connection is left running
            UI.Menu("Connections", "Stand-in", "Disconnect");
            UI.WaitFor(() => string.IsNullOrEmpty(ConsoleDriver.StatusTextOnGtk()), "the status to clear");
            // The first second lets any poll already in flight finish. Polls counted over the next
            // 4.5 seconds must then not grow, which shows no polling survived the disconnect.
            Thread.Sleep(1000);
            int polls = App.Server.Calls.Count(c => c.Contains("GetUsersRealtime"));
            Thread.Sleep(4500);
            Assert.Equal(polls, App.Server.Calls.Count(c => c.Contains("GetUsersRealtime")));
            UI.Menu("Connections", "Stand-in", "Connect");
            UI.WaitFor(() => ConsoleDriver.StatusTextOnGtk() == Connected, "the connected status");
            ProgressUntil(() => UI.ProgressRows().Length == 4, "this region's activity");
        }

        [Fact, Order(305)]
        public void ProgressCancelTaskAsksFirstAndStopsTheTask()
        {
            UI.ProgressRowMenu("bluebird-sql");
            ProgressUntil(() => UI.ProgressPopupItems().Length > 0, "the task menu");
            // A running restore offers Cancel Task and Go To Account but no Start Task, which
            // appears only for a queued task (see Order 307).
            Assert.Equal(new[] { "Cancel Task", "Go To Account" }, UI.ProgressPopupItems());
            ProgressChoose("Cancel Task");
            string warning = UI.WaitForNewWindowAfter(UI.MainTitle());
            Assert.Contains("This will abort the connection between the Storage Platform and the restore agent.", UI.Labels(warning));
            UI.Click(warning, "No");
            UI.WaitForNoWindow(warning);
            // Answering No sends nothing: no StopTask call is recorded.
            Assert.Equal(0, ProgressCallCount("admin service.StopTask OK"));

            UI.ProgressRowMenu("bluebird-sql");
            ProgressChoose("Cancel Task");
            warning = UI.WaitForNewWindowAfter(UI.MainTitle());
            UI.Click(warning, "Yes");
            UI.WaitForNoWindow(warning);
            // a roll-up has no task id: all roll-ups of the account are stopped
            UI.ProgressRowMenu("office-desktop");
            ProgressChoose("Cancel Task");
            string confirm = UI.WaitForNewWindowAfter(UI.MainTitle());
            Assert.Contains("Are you sure you want to cancel the Roll-up task on StorageServer", UI.Labels(confirm));
            UI.Click(confirm, "Yes");
            UI.WaitForNoWindow(confirm);
            // The restore, which has a task id, goes through StopTask. The roll-up, which has
            // none, goes through StopTasks. Two of the four rows remain and the restore counter
            // drops to 0.
            ProgressUntil(() => UI.ProgressRows().Length == 2, "the two tasks to go");
            Assert.Equal(1, ProgressCallCount("admin service.StopTask OK"));
            Assert.Equal(1, ProgressCallCount("admin service.StopTasks OK"));
            Assert.Contains("Restores=0", UI.ProgressCounters());
        }

        [Fact, Order(306)]
        public void ProgressCancelOfATaskThatEndedMeanwhileShowsTheServersError()
        {
            UI.ProgressRowMenu("bluebird-web");
            ProgressChoose("Cancel Task");
            string confirm = UI.WaitForNewWindowAfter(UI.MainTitle());
            // The task is stopped on the server by another route while the confirmation is still
            // open, so the console's own request then fails.
            Assert.Equal("OK", UI.ProgressStopTaskElsewhere("t5"));
            UI.Click(confirm, "Yes");
            UI.WaitForWindow("Error");
            Assert.Contains("No task t5 on this server", UI.Labels("Error"));
            UI.Click("Error", "OK");
            UI.WaitForNoWindow("Error");
            // After the error, the next poll drops the ended task, leaving only the queued
            // integrity check.
            ProgressUntil(() => UI.ProgressRows().Length == 1, "the task to go");
        }

        [Fact, Order(307)]
        public void ProgressStartTaskRunsAQueuedTask()
        {
            UI.ProgressRowMenu("acme-laptop-01");
            ProgressUntil(() => UI.ProgressPopupItems().Length > 0, "the task menu");
            // The queued integrity check is the only task that also offers Start Task.
            Assert.Equal(new[] { "Cancel Task", "Start Task", "Go To Account" }, UI.ProgressPopupItems());
            ProgressChoose("Start Task");
            // One StartTasks call turns the row's description into Running.
            ProgressUntil(() => UI.ProgressRows().SequenceEqual(new[] { "Integrity Check|acme-laptop-01|-1|Running" }), "the task to run");
            Assert.Equal(1, ProgressCallCount("admin service.StartTasks OK"));
            UI.ProgressRowMenu("acme-laptop-01");
            ProgressUntil(() => UI.ProgressPopupItems().Length > 0, "the task menu");
            // A running task loses Start Task. ProgressClosePopup closes the menu without choosing
            // anything.
            Assert.DoesNotContain("Start Task", UI.ProgressPopupItems());
            UI.ProgressClosePopup();
        }

        [Fact, Order(308)]
        public void ProgressGoToAccountOpensTheAccountsView()
        {
            UI.ProgressRecordEvents();
            UI.ProgressRowMenu("acme-laptop-01");
            ProgressChoose("Go To Account");
            // The event is recorded as "id:account path:". Go To Account fires GoToAccount with
            // the account's full path and switches to Account Management.
            ProgressUntil(() => UI.ProgressFiredEvents().Contains((int)FrameworkEventId.GoToAccount + ":Customers\\Acme\\acme-laptop-01:"), "the account's event");
            Assert.Equal("Account Management", UI.ProgressCurrentView());
            // The progress view is shown again because the following tests read its rows.
            UI.ProgressShowView("Progress");
            ProgressUntil(() => UI.ProgressRows().Length == 1, "the activity");
        }

        [Fact, Order(309)]
        public void ProgressDoubleClickOpensTheServersDebugLog()
        {
            Assert.Equal(new[] { "Stand-in" }, UI.DebugTabs());
            // The field before "|" is the server's address.
            string server = UI.ProgressServerOf("acme-laptop-01").Split('|')[0];
            UI.ProgressRecordEvents();
            UI.ProgressActivateRow("acme-laptop-01");
            // Activating the row fires ControlSelected with an empty middle field and the server's
            // address last. The log tab for that server is opened after it.
            Assert.Contains((int)FrameworkEventId.ControlSelected + "::" + server, UI.ProgressFiredEvents());
            ProgressUntil(() => UI.DebugTabs().Length == 2, "the server's log");
            // The second tab is the server just opened. Its log text arrives later, so the test
            // waits for a poll line to appear in it.
            string tab = UI.DebugTabs()[1];
            ProgressUntil(() => UI.DebugText(UI.DebugTabs()[1]).Contains("admin service.GetUsersRealtime OK"), "the server's log lines");
            UI.DebugTabMenu(tab);
            ProgressChoose("Close");
            ProgressUntil(() => UI.DebugTabs().Length == 1, "the tab to close");
        }

        [Fact, Order(310)]
        public void ProgressColumnsAreCustomisedAndRestored()
        {
            UI.ProgressTool("Columns");
            UI.WaitForWindow("Customize columns");
            UI.ProgressToggleColumn("Customize columns", "Description");
            UI.Click("Customize columns", "Close");
            UI.WaitForNoWindow("Customize columns");
            Assert.Equal(new[] { "Activity", "Server", "Group", "Account", "Progress" }, UI.ProgressColumns());
            // The column's visibility is read from the saved settings on the GTK thread, so hiding
            // it is stored as well as shown on screen.
            Assert.False(UI.OnGtk(() => com.garmevan.console.common.AppSettings.Instance.progressTree.GetByName("Description").Visible));

            UI.ProgressTool("Columns");
            UI.WaitForWindow("Customize columns");
            // Restore Defaults brings the hidden Description column back.
            UI.Click("Customize columns", "Restore Defaults");
            UI.Click("Customize columns", "Close");
            UI.WaitForNoWindow("Customize columns");
            Assert.Contains("Description", UI.ProgressColumns());
        }

        [Fact, Order(320)]
        public void DiagnosticsShowsTheAccountServersLogAndStreamsOnlyWhileShown()
        {
            // after the login the docked view shows the account server's log
            Assert.True(UI.DiagnosticsSensitive() && UI.DiagnosticsActive());
            ProgressUntil(() => UI.DebugText("Stand-in").Contains("admin service.SPLogin OK"), "the login in the log");
            // Diagnostics toggles the docked view. Hiding it removes every tab.
            UI.Diagnostics();
            ProgressUntil(() => UI.DebugTabs().Length == 0, "the view to hide");
            // The first 1.5 seconds let any log request already sent finish. No GetDebug call may
            // then follow within the next 2.5 seconds.
            Thread.Sleep(1500);
            int polls = ProgressCallCount("admin service.GetDebug OK");
            Thread.Sleep(2500);
            Assert.Equal(polls, ProgressCallCount("admin service.GetDebug OK"));
            UI.Diagnostics();
            ProgressUntil(() => UI.DebugTabs().Length == 1, "the view to show");
            ProgressUntil(() => UI.DebugText("Stand-in").Contains("GetUsersRealtime"), "the log again");
        }

        [Fact, Order(321)]
        public void DiagnosticsTabMenuOpensEveryServersTabAndClosesTheOthers()
        {
            UI.DebugTabMenu("Stand-in");
            ProgressUntil(() => UI.ProgressPopupItems().Length > 0, "the tab's menu");
            string[] items = UI.ProgressPopupItems();
            // The first three items are fixed, and every item after them names a server. So the
            // tab count expected next is items.Length - 3: for example, 5 items mean 2 tabs.
            Assert.Equal(new[] { "Close", "Close All Tabs Except This One", "Show Tabs for All Servers" }, items.Take(3));
            // one tab has nothing to close
            Assert.False(UI.ProgressPopupItemSensitive("Close"));
            ProgressChoose("Show Tabs for All Servers");
            ProgressUntil(() => UI.DebugTabs().Length == items.Length - 3, "a tab for every server");
            UI.DebugTabMenu("Stand-in");
            ProgressChoose("Close All Tabs Except This One");
            ProgressUntil(() => UI.DebugTabs().Length == 1, "only the account server's tab");
            // The server list behind those tabs came from both server queries recorded here.
            Assert.Contains("admin service.GetFileServers OK", App.Server.Calls);
            Assert.Contains("admin service.GetAllServers OK", App.Server.Calls);
        }

        [Fact, Order(322)]
        public void DiagnosticsTextMenuHighlightsFiltersFlushesAndGoesToAccount()
        {
            // The second argument is the word under the pointer. null means no word, and "SPLogin"
            // below makes Go To Account use that word.
            UI.DebugTextMenu("Stand-in", null);
            ProgressUntil(() => UI.ProgressPopupItems().Length > 0, "the log's menu");
            Assert.Equal(new[] { "Copy", "Select All", "Auto-scroll", "Go To Account", "Flush buffer", "Filter..." }, UI.ProgressPopupItems());
            ProgressChoose("Filter...");
            UI.WaitForWindow("Filter / Highlight text");
            UI.TypeKeys("Filter / Highlight text", 0, "SPLogin");
            UI.Click("Filter / Highlight text", "Highlight");
            UI.Click("Filter / Highlight text", "OK");
            UI.WaitForNoWindow("Filter / Highlight text");
            // Highlight marks matching lines without hiding any, and every marked line holds the
            // text.
            string[] marked = UI.DebugHighlighted("Stand-in");
            Assert.NotEmpty(marked);
            Assert.All(marked, line => Assert.Contains("SPLogin", line));

            // the checked item turns the filter off; then lines without the text are hidden
            UI.DebugTextMenu("Stand-in", null);
            // While a filter is active the menu shows it as "Filtered [text]". Choosing that item
            // switches it off, which also clears the highlight.
            ProgressChoose("Filtered [SPLogin]");
            Assert.Empty(UI.DebugHighlighted("Stand-in"));
            UI.DebugTextMenu("Stand-in", null);
            ProgressChoose("Filter...");
            UI.WaitForWindow("Filter / Highlight text");
            // The dialog still holds "SPLogin" from the first use, so choosing Filter without
            // typing applies the same text.
            UI.Click("Filter / Highlight text", "Filter");
            UI.Click("Filter / Highlight text", "OK");
            UI.WaitForNoWindow("Filter / Highlight text");
            // With the filter on, every line shown contains the text.
            Assert.All(UI.DebugText("Stand-in").Split('\n'), line => Assert.Contains("SPLogin", line));
            UI.DebugTextMenu("Stand-in", null);
            ProgressChoose("Filtered [SPLogin]");

            UI.ProgressRecordEvents();
            // With the word "SPLogin" under the pointer, Go To Account loads that word as an
            // account name.
            UI.DebugTextMenu("Stand-in", "SPLogin");
            ProgressChoose("Go To Account");
            // no account has that name: the accounts view says so
            ServerJobsAnswer("Error", "Account not found");
            // The LoadAccount event carries the word as the account name and switches to Account
            // Management.
            ProgressUntil(() => UI.ProgressFiredEvents().Contains((int)FrameworkEventId.LoadAccount + ":SPLogin:"), "the account's event");
            Assert.Equal("Account Management", UI.ProgressCurrentView());
            // The progress view is shown again before the log is flushed.
            UI.ProgressShowView("Progress");

            UI.DebugTextMenu("Stand-in", null);
            // Flushing empties the log buffer, so the earlier login lines are no longer in the
            // text.
            ProgressChoose("Flush buffer");
            Assert.DoesNotContain("SPLogin", UI.DebugText("Stand-in"));
        }
    }
}

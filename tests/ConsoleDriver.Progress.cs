using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using com.garmevan.console.framework;
using Gtk;

namespace tests
{
    /// <summary>Steps on the progress view (live activity) and the docked diagnostics view (debug logs).</summary>
    public partial class ConsoleDriver
    {
        private static object ProgressPluginField(string plugin, string name)
        {
            ViewPlugin view = ViewPlugin.AllViewPlugins.Cast<ViewPlugin>().First(p => p.GetType().Name == plugin);
            for (Type t = view.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo field = t.GetField(name, BindingFlags.NonPublic | BindingFlags.Instance);
                if (field != null)
                    return field.GetValue(view);
            }
            throw new InvalidOperationException(plugin + " has no field " + name);
        }

        private static IEnumerable<ToggleButton> ProgressViewButtons() =>
            Descendants(MainWindow).OfType<ToggleButton>().Where(w => w.GetType().Name == "ViewButton" && w.Visible);

        /// <summary>Clicks the view button with that label.</summary>
        public void ProgressShowView(string label) => Post(() => Reachable(ProgressViewButtons().First(b => Text(b) == label)).Click());

        /// <summary>The label of the view button that is pressed.</summary>
        public string ProgressCurrentView() => OnGtk(() => ProgressViewButtons().Where(b => b.Active).Select(Text).FirstOrDefault());

        private static string[] ProgressColumnOf(TreeModel model, int column)
        {
            var rows = new List<string>();
            model.Foreach((m, path, iter) => { rows.Add(Convert.ToString(m.GetValue(iter, column))); return false; });
            return rows.ToArray();
        }

        private static TreeView ProgressList() => (TreeView)ProgressPluginField("ProgressView", "progressView");

        /// <summary>The activity rows as shown: "Activity|Account|percent|Description".</summary>
        public string[] ProgressRows() => OnGtk(() =>
        {
            var rows = new List<string>();
            ProgressList().Model.Foreach((m, path, iter) =>
            {
                rows.Add(string.Join("|", new[] { 1, 4, 5, 6 }.Select(c => Convert.ToString(m.GetValue(iter, c)))));
                return false;
            });
            return rows.ToArray();
        });

        /// <summary>The server and group shown in the row of that account: "server|group".</summary>
        public string ProgressServerOf(string account) => OnGtk(() =>
        {
            string found = null;
            ProgressList().Model.Foreach((m, path, iter) =>
                (found = Convert.ToString(m.GetValue(iter, 4)) == account ? m.GetValue(iter, 2) + "|" + m.GetValue(iter, 3) : null) != null);
            return found;
        });

        /// <summary>Cancels a task on the account server as another console would, through the console's own client.</summary>
        public string ProgressStopTaskElsewhere(string id) => OnGtk(() =>
        {
            var server = com.garmevan.console.common.AccountServerManager.Instance.ActiveServer;
            return new com.garmevan.rpc.FSServiceXmlRPC(server.Url, server.UserName, server.Password, null).StopTask(id, true);
        });

        /// <summary>The side panel's counters, as "name=count".</summary>
        public string[] ProgressCounters() => OnGtk(() =>
        {
            var model = ((TreeView)ProgressPluginField("ProgressView", "activityView")).Model;
            var rows = new List<string>();
            model.Foreach((m, path, iter) => { rows.Add(m.GetValue(iter, 0) + "=" + m.GetValue(iter, 1)); return false; });
            return rows.ToArray();
        });

        /// <summary>Clicks the progress view's toolbar item of that action (a toggle toggles; a dialog it opens stays open).</summary>
        public void ProgressTool(string action) => Post(() =>
            Reachable((Button)((Bin)((UIManager)ProgressPluginField("ProgressView", "uim")).GetWidget("/ProgressToolbar/" + action)).Child).Click());

        /// <summary>Types into the search box of the progress view's toolbar.</summary>
        public void ProgressSearch(string text) => OnGtk(() =>
            Descendants((Widget)ProgressPluginField("ProgressView", "m_toolbar")).OfType<Entry>().First().Text = text);

        /// <summary>The regions offered on the toolbar; empty while the region box is not on it.</summary>
        public string[] ProgressRegions() => OnGtk(() =>
        {
            var item = (ToolItem)ProgressPluginField("ProgressView", "regionToolItem");
            var combo = (ComboBox)ProgressPluginField("ProgressView", "cmbRegions");
            return item.Parent == null ? new string[0] : ProgressColumnOf(combo.Model, 0).Select(r => r + (r == combo.ActiveText ? "*" : "")).ToArray();
        });

        /// <summary>
        /// Chooses a region in the toolbar's region box as a user does: the box, on screen, pops up
        /// its list and the region is clicked in it.
        /// </summary>
        public void ProgressChooseRegion(string name) => ChooseInList(() =>
        {
            var combo = (ComboBox)ProgressPluginField("ProgressView", "cmbRegions");
            if (!combo.IsMapped)
                throw new InvalidOperationException("A user cannot reach the region box: it lies beyond the toolbar's width");
            return combo;
        }, combo => Array.IndexOf(ProgressColumnOf(combo.Model, 0), name));

        private static TreePath ProgressSelect(string account)
        {
            TreeView view = ProgressList();
            TreePath found = null;
            view.Model.Foreach((m, path, iter) =>
            {
                if (Convert.ToString(m.GetValue(iter, 4)) != account)
                    return false;
                view.Selection.SelectIter(iter);
                found = path.Copy();
                return true;
            });
            return found ?? throw new InvalidOperationException("No activity of " + account);
        }

        /// <summary>Right-clicks the row of that account, which opens the task menu.</summary>
        public void ProgressRowMenu(string account) => Post(() =>
        {
            ProgressSelect(account);
            TreeView view = ProgressList();
            view.ProcessEvent(MouseButton(Gdk.EventType.ButtonRelease, view.BinWindow, 3));
        });

        /// <summary>Labels of the visible items of the open pop-up menu.</summary>
        public string[] ProgressPopupItems() => OnGtk(() =>
            Gtk.Window.ListToplevels().Where(w => w.Visible).SelectMany(w => w.Children).OfType<Menu>()
                .SelectMany(m => m.Children).Where(i => i.Visible && !(i is SeparatorMenuItem)).Select(Text).ToArray());

        /// <summary>Chooses an item of the open pop-up menu as a click does: the menu closes, then the item acts.</summary>
        public void ProgressMenu(string label) => Post(() =>
        {
            Menu menu = Gtk.Window.ListToplevels().Where(w => w.Visible).SelectMany(w => w.Children).OfType<Menu>().Last();
            menu.ActivateItem(menu.Children.OfType<MenuItem>().First(i => Text(i) == label), true);
        });

        /// <summary>Closes the open pop-up menus without choosing anything.</summary>
        public void ProgressClosePopup() => OnGtk(() =>
        {
            foreach (Menu menu in Gtk.Window.ListToplevels().Where(w => w.Visible).SelectMany(w => w.Children).OfType<Menu>())
                menu.Popdown();
        });

        /// <summary>Whether the item of the open pop-up menu with that label can be chosen.</summary>
        public bool ProgressPopupItemSensitive(string label) => OnGtk(() =>
            Gtk.Window.ListToplevels().Where(w => w.Visible).SelectMany(w => w.Children).OfType<Menu>()
                .SelectMany(m => m.Children).First(i => Text(i) == label).Sensitive);

        /// <summary>Double-clicks the row of that account.</summary>
        public void ProgressActivateRow(string account) => OnGtk(() => ProgressList().ActivateRow(ProgressSelect(account), ProgressList().Columns[0]));

        /// <summary>Titles of the progress list's visible columns.</summary>
        public string[] ProgressColumns() => OnGtk(() => ProgressList().Columns.Where(c => c.Visible && c.Title != "").Select(c => c.Title).ToArray());

        /// <summary>Ticks or clears the Visible box of a row of a column dialog's list.</summary>
        public void ProgressToggleColumn(string window, string title) => OnGtk(() =>
        {
            TreeView list = Descendants(Window(window)).OfType<TreeView>().First();
            var toggle = list.Columns[1].CellRenderers.OfType<CellRendererToggle>().First();
            string path = null;
            list.Model.Foreach((m, p, iter) => (path = (string)m.GetValue(iter, 0) == title ? p.ToString() : null) != null);
            GLib.Signal.Emit(toggle, "toggled", path);
        });

        // ---- framework events --------------------------------------------------------------

        private readonly List<string> firedEvents = new List<string>();

        /// <summary>Starts noting the framework events the plugins fire, as "id:server title".</summary>
        public void ProgressRecordEvents() => OnGtk(() =>
        {
            lock (firedEvents) firedEvents.Clear();
            if (recordingEvents)
                return;
            recordingEvents = true;
            ViewPlugin.AllViewPlugins.Cast<ViewPlugin>().First(p => p.GetType().Name == "ProgressView").getContext().FrameworkListener += (s, e) =>
            {
                lock (firedEvents) firedEvents.Add((int)e.Id + ":" + e.Server?.Title + ":" + e.Server?.IpPort);
            };
        });

        private bool recordingEvents;

        public string[] ProgressFiredEvents() => OnGtk(() => { lock (firedEvents) return firedEvents.ToArray(); });

        // ---- diagnostics (debug view) ------------------------------------------------------

        private static ToggleToolButton DiagnosticsButton() =>
            Descendants(MainWindow).OfType<ToggleToolButton>().First(b => b.Label == "Diagnostics");

        /// <summary>Whether the Diagnostics toggle is shown and can be used; DiagnosticsActive: whether it is on.</summary>
        public bool DiagnosticsSensitive() => OnGtk(() => DiagnosticsButton().Sensitive && DiagnosticsButton().Visible);

        public bool DiagnosticsActive() => OnGtk(() => DiagnosticsButton().Active);

        /// <summary>Clicks the Diagnostics toggle of the docked views' toolbar.</summary>
        public void Diagnostics() => Post(() => Reachable((Button)DiagnosticsButton().Child).Click());

        private static Notebook DebugNotebook() => (Notebook)ProgressPluginField("DebugView", "notebook");

        /// <summary>Captions of the debug view's tabs; empty while the view is not on screen.</summary>
        public string[] DebugTabs() => OnGtk(() =>
        {
            Notebook book = DebugNotebook();
            if (book == null || !book.IsMapped)
                return new string[0];
            return book.Children.Select(p => Text(book.GetTabLabel(p))).ToArray();
        });

        private static ScrolledWindow DebugPanel(string tab) =>
            (ScrolledWindow)DebugNotebook().Children.First(p => Text(DebugNotebook().GetTabLabel(p)) == tab);

        private static TextView DebugTextView(string tab) => (TextView)DebugPanel(tab).Child;

        /// <summary>The text of a tab's log (lines a filter hides are left out).</summary>
        public string DebugText(string tab) => OnGtk(() =>
        {
            TextBuffer buffer = DebugTextView(tab).Buffer;
            return string.Join("\n", Enumerable.Range(0, buffer.LineCount).Select(i =>
            {
                TextIter start = buffer.GetIterAtLine(i);
                bool hidden = start.Tags.Any(t => t.Invisible);
                TextIter end = start;
                end.ForwardToLineEnd();
                return hidden ? null : buffer.GetText(start, end, false);
            }).Where(l => l != null));
        });

        /// <summary>The lines of a tab's log drawn with the highlight.</summary>
        public string[] DebugHighlighted(string tab) => OnGtk(() =>
        {
            TextBuffer buffer = DebugTextView(tab).Buffer;
            return Enumerable.Range(0, buffer.LineCount).Select(i => buffer.GetIterAtLine(i))
                .Where(start => start.Tags.Any(t => t.Name == "HighLight"))
                .Select(start => { TextIter end = start; end.ForwardToLineEnd(); return buffer.GetText(start, end, false); }).ToArray();
        });

        /// <summary>Opens the pop-up menu of a tab (the menu key on its caption).</summary>
        public void DebugTabMenu(string tab) => Post(() =>
        {
            Widget caption = Descendants(DebugNotebook().GetTabLabel(DebugPanel(tab))).OfType<EventBox>().Last();
            GLib.Signal.Emit(caption, "popup-menu");
        });

        /// <summary>Selects the first occurrence of text in a tab's log and opens the log's pop-up menu.</summary>
        public void DebugTextMenu(string tab, string select) => Post(() =>
        {
            TextView view = DebugTextView(tab);
            if (select != null && view.Buffer.StartIter.ForwardSearch(select, TextSearchFlags.TextOnly, out TextIter start, out TextIter end, view.Buffer.EndIter))
                view.Buffer.SelectRange(start, end);
            GLib.Signal.Emit(view, "popup-menu");
        });
    }
}

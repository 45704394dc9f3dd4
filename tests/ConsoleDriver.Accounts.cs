using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using com.garmevan.console.framework;
using Gtk;

namespace tests
{
    /// <summary>Steps on the accounts view: its left tree, the groups summary, the account list and its actions.</summary>
    public partial class ConsoleDriver
    {
        private static ViewPlugin AccountsView() =>
            ViewPlugin.AllViewPlugins.Cast<ViewPlugin>().First(p => p.GetType().Name == "AccountsView");

        private static T AccountsField<T>(string name) =>
            (T)AccountsView().GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(AccountsView());

        private static TreeView AccountsTree(string field) => AccountsField<TreeView>(field);

        /// <summary>Clicks the side button of the accounts view.</summary>
        public void AccountsShowView() => Post(() =>
            Reachable(Descendants(MainWindow).OfType<ToggleButton>().First(b => b.GetType().Name == "ViewButton" && Text(b) == "Account Management")).Click());

        /// <summary>The left tree's nodes as their names, indented by two spaces a level.</summary>
        public string[] AccountsNodes() => OnGtk(AccountsNodesOnGtk);

        public static string[] AccountsNodesOnGtk()
        {
            var nodes = new List<string>();
            AccountsTree("_leftTree").Model.Foreach((m, path, iter) =>
            {
                nodes.Add(new string(' ', 2 * (path.Depth - 1)) + m.GetValue(iter, 1));
                return false;
            });
            return nodes.ToArray();
        }

        /// <summary>
        /// Selects a left-tree node by its names from the root, e.g. ("Storage Platform", "Customers"),
        /// selecting each node on the way as a user would (a collection's groups load when it is selected).
        /// </summary>
        public void AccountsSelectNode(params string[] names) => Post(() => SelectNode(names));

        /// <summary>Sends each dialog still open (a failed test's) its close request, the last opened first.</summary>
        public void AccountsCloseDialogs()
        {
            string open;
            for (int i = 0; i < 5 && (open = OnGtk(() => Gtk.Window.ListToplevels().Where(w => w.Visible && w.Modal && w.Title != null && w != MainWindow)
                       .Select(w => w.Title).LastOrDefault())) != null; i++)
            {
                Close(open);
                WaitForNoWindow(open);
            }
        }

        /// <summary>As AccountsSelectNode, and returns once it is done (no dialog may open on the way).</summary>
        public void AccountsSelectNodeNow(params string[] names) => OnGtk(() => SelectNode(names));

        private static void SelectNode(string[] names)
        {
            TreeView tree = AccountsTree("_leftTree");
            tree.GrabFocus();
            for (int i = 1; i <= names.Length; i++)
            {
                TreePath path = tree.Model.GetPath(FindNode(tree.Model, names.Take(i).ToArray()));
                tree.ExpandToPath(path);
                tree.SetCursor(path, tree.Columns[0], false);
            }
        }

        private static TreeIter FindNode(TreeModel model, string[] names)
        {
            TreeIter iter = TreeIter.Zero;
            bool found = false;
            for (int i = 0; i < names.Length; i++)
            {
                bool more = i == 0 ? model.GetIterFirst(out iter) : model.IterChildren(out iter, iter);
                found = false;
                while (more)
                {
                    if ((string)model.GetValue(iter, 1) == names[i])
                    {
                        found = true;
                        break;
                    }
                    more = model.IterNext(ref iter);
                }
                if (!found)
                    throw new InvalidOperationException("No node " + string.Join(" > ", names.Take(i + 1)));
            }
            return iter;
        }

        /// <summary>Activates (double-clicks) a left-tree node.</summary>
        public void AccountsActivateNode(params string[] names) => Post(() =>
        {
            TreeView tree = AccountsTree("_leftTree");
            tree.ActivateRow(tree.Model.GetPath(FindNode(tree.Model, names)), tree.Columns[0]);
        });

        /// <summary>Whether the groups summary (rather than the account list) is showing.</summary>
        public bool AccountsSummaryShowing() => OnGtk(AccountsSummaryShowingOnGtk);

        public static bool AccountsSummaryShowingOnGtk() => AccountsField<Notebook>("_noteBookGroupSummary").Visible;

        public string AccountsSelectedNode() => OnGtk(AccountsSelectedNodeOnGtk);

        /// <summary>The name of the left tree's selected node.</summary>
        public static string AccountsSelectedNodeOnGtk() =>
            AccountsTree("_leftTree").Selection.GetSelected(out TreeModel model, out TreeIter iter) ? (string)model.GetValue(iter, 1) : null;

        /// <summary>True while the account list is its window's focus widget.</summary>
        public static bool AccountsListFocusedOnGtk() => AccountsTree("_groupSpecificTree").IsFocus;

        public static int AccountsRowCountOnGtk() => AccountsTree("_groupSpecificTree").Model?.IterNChildren() ?? 0;

        public static int AccountsSummaryRowCountOnGtk() => AccountsTree("_groupSummaryTree").Model?.IterNChildren() ?? 0;

        /// <summary>Activates (double-clicks) a row of the groups summary by its name.</summary>
        public void AccountsActivateGroup(string name) => Post(() =>
        {
            TreeView tree = AccountsTree("_groupSummaryTree");
            TreePath found = null;
            tree.Model.Foreach((m, path, iter) =>
            {
                if ((string)m.GetValue(iter, 0) != name)
                    return false;
                found = path.Copy();
                return true;
            });
            tree.ActivateRow(found, tree.Columns[0]);
        });

        /// <summary>The groups summary's rows: the values of these store columns joined by '|' (the totals row has no name).</summary>
        public string[] AccountsSummaryRows(params int[] columns) => OnGtk(() => StoreRows(AccountsTree("_groupSummaryTree").Model, columns));

        /// <summary>A column's value (as text) of the account list's row of this account, or null without one.</summary>
        public string AccountsRow(string account, int column) => OnGtk(() => AccountsRowOnGtk(account, column));

        public static string AccountsRowOnGtk(string account, int column) =>
            StoreRows(AccountsTree("_groupSpecificTree").Model, 0, column).Where(r => r.StartsWith(account + "|")).Select(r => r.Substring(account.Length + 1)).FirstOrDefault();

        /// <summary>The account list's rows: the values of these store columns joined by '|'.</summary>
        public string[] AccountsRows(params int[] columns) => OnGtk(() => StoreRows(AccountsTree("_groupSpecificTree").Model, columns));

        /// <summary>The rows of the licence list on show (of the summary, or of the group): id|name|total|assigned.</summary>
        public string[] AccountsLicenceRows() => OnGtk(AccountsLicenceRowsOnGtk);

        public static string[] AccountsLicenceRowsOnGtk() =>
            StoreRows(AccountsField<Notebook>("_noteBookGroupSummary").Visible ? AccountsTree("_licencesTree").Model : AccountsTree("_licencesGroupTree").Model, 0, 1, 2, 3);

        private static string[] StoreRows(TreeModel model, params int[] columns)
        {
            var rows = new List<string>();
            model?.Foreach((m, path, iter) =>
            {
                rows.Add(string.Join("|", columns.Select(c => Convert.ToString(m.GetValue(iter, c), System.Globalization.CultureInfo.InvariantCulture))));
                return false;
            });
            return rows.ToArray();
        }

        /// <summary>Titles of the visible columns of the summary (or the account list).</summary>
        public string[] AccountsColumns(bool accountList) => OnGtk(() => AccountsColumnsOnGtk(accountList));

        public static string[] AccountsColumnsOnGtk(bool accountList) =>
            AccountsTree(accountList ? "_groupSpecificTree" : "_groupSummaryTree").Columns.Where(c => c.Visible).Select(c => c.Title).ToArray();

        /// <summary>Selects these rows of the groups summary (by name, column 0) and gives it the focus.</summary>
        public void AccountsSelectGroups(params string[] names) => OnGtk(() => SelectRows(AccountsTree("_groupSummaryTree"), 0, names));

        /// <summary>Selects these rows of the account list (by name) and gives it the focus.</summary>
        public void AccountsSelectAccounts(params string[] names) => OnGtk(() => SelectRows(AccountsTree("_groupSpecificTree"), 0, names));

        private static void SelectRows(TreeView tree, int column, string[] names)
        {
            tree.GrabFocus();
            tree.Selection.UnselectAll();
            tree.Model.Foreach((m, path, iter) =>
            {
                if (names.Contains(Convert.ToString(m.GetValue(iter, column))))
                    tree.Selection.SelectIter(iter);
                return false;
            });
        }

        /// <summary>Switches a notebook of the view (summary or group) to a page.</summary>
        public void AccountsPage(bool groupNotebook, int page) => Post(() =>
            AccountsField<Notebook>(groupNotebook ? "_noteBookGroupSpecific" : "_noteBookGroupSummary").CurrentPage = page);

        private static Gtk.Action AccountsAction(string name) =>
            AccountsField<UIManager>("_uim").ActionGroups.Select(g => g.GetAction(name)).First(a => a != null);

        /// <summary>Activates one of the view's actions, as its toolbar button or menu item does; a dialog it opens stays open.</summary>
        public void AccountsDo(string action)
        {
            // an action is made sensitive again only once the view has taken in the last change
            for (int waited = 0; waited < 15000 && !OnGtk(() => AccountsAction(action).IsSensitive); waited += 100)
                System.Threading.Thread.Sleep(100);
            Post(() => Reachable(AccountsAction(action)).Activate());
        }

        /// <summary>Whether an action is offered (visible, in a visible group) and sensitive.</summary>
        public bool AccountsCan(string action) => OnGtk(() => AccountsAction(action).IsVisible && AccountsAction(action).IsSensitive);

        /// <summary>Right-clicks a left-tree node (by its names from the root), which pops up the node's menu.</summary>
        public void AccountsRightClickNode(params string[] names) => AccountsRightClick("_leftTree", model => FindNode(model, names));

        /// <summary>Right-clicks an account's row in the account list (a selected row stays selected with the others), which pops up the accounts' menu.</summary>
        public void AccountsRightClickAccount(string account) => AccountsRightClick("_groupSpecificTree", model => AccountRow(model, account));

        private static TreeIter AccountRow(TreeModel model, string account)
        {
            TreeIter found = TreeIter.Zero;
            model.Foreach((m, path, iter) => { found = Convert.ToString(m.GetValue(iter, 0)) == account ? iter : found; return !found.Equals(TreeIter.Zero); });
            return found.Equals(TreeIter.Zero) ? throw new InvalidOperationException("No account " + account) : found;
        }

        /// <summary>Clicks a left-tree node with the pointer (see PointerClickRow).</summary>
        public void AccountsPointerClickNode(uint button, params string[] names) =>
            PointerClickRow(() => AccountsTree("_leftTree"), model => model.GetPath(FindNode(model, names)), button);

        /// <summary>Clicks an account's row in the account list with the pointer (see PointerClickRow).</summary>
        public void AccountsPointerClickAccount(uint button, string account) =>
            PointerClickRow(() => AccountsTree("_groupSpecificTree"), model => model.GetPath(AccountRow(model, account)), button);

        /// <summary>
        /// A right click on a tree's row as the view takes it: the button goes down on the row (the
        /// tree takes the focus, the row is selected unless it is already) and comes up there.
        /// </summary>
        private void AccountsRightClick(string field, Func<TreeModel, TreeIter> row)
        {
            Gdk.Rectangle RowArea()
            {
                TreeView tree = Reachable(AccountsTree(field));
                return ShownRowArea(tree, tree.Model.GetPath(row(tree.Model)));
            }
            WaitFor(() => RowArea().Height > 0, "the row to right-click on " + field);
            AccountsFocusMainWindow();
            Post(() =>
            {
                Gdk.Rectangle cell = RowArea();
                TreeView tree = AccountsTree(field);
                foreach (Gdk.EventType type in new[] { Gdk.EventType.ButtonPress, Gdk.EventType.ButtonRelease })
                    tree.ProcessEvent(MouseButton(type, tree.BinWindow, 3, cell.X + cell.Width / 2.0, cell.Y + cell.Height / 2.0));
            });
        }

        /// <summary>
        /// The main window takes the keyboard focus, as a window manager gives it to the window a
        /// user clicks in (the tests run without one), and the view has taken in what came before
        /// (while it updates its actions, it drops the updates that focus changes ask for).
        /// </summary>
        public void AccountsFocusMainWindow()
        {
            OnGtk(() => MainWindow.Present());
            WaitFor(() => MainWindow.HasToplevelFocus && !AccountsField<bool>("_isBusy"), "the main window to take the focus");
        }

        /// <summary>
        /// Clicks an item of the open pop-up menu by its label (a submenu's item by the path to it,
        /// each submenu opened on the way as the pointer does), which the menu then activates.
        /// </summary>
        public void AccountsPopupItem(params string[] labels)
        {
            WaitForPopup();
            for (int i = 1; i < labels.Length; i++)
            {
                string[] submenu = labels.Take(i).ToArray();
                OnGtk(() =>
                {
                    MenuItem item = Reachable(PopupMenuItem(submenu));
                    ((MenuShell)item.Parent).SelectItem(item);
                });
                WaitFor(() => PopupMenuItem(submenu).Submenu is Menu { Toplevel: { Visible: true } }, "the submenu " + string.Join(" > ", submenu));
            }
            Post(() =>
            {
                MenuItem item = Reachable(PopupMenuItem(labels));
                ((MenuShell)item.Parent).ActivateItem(item, true);
            });
        }

        /// <summary>Toggles the check box of the row (first column's text) in a dialog's list, as a click on it does.</summary>
        public void AccountsToggleRow(string window, string text) => OnGtk(() =>
        {
            TreeView view = Descendants(Window(window)).OfType<TreeView>().First();
            CellRendererToggle toggle = view.Columns.SelectMany(c => c.CellRenderers).OfType<CellRendererToggle>().First();
            string found = null;
            view.Model.Foreach((m, path, iter) =>
            {
                if (Convert.ToString(m.GetValue(iter, 0)) != text)
                    return false;
                found = path.ToString();
                return true;
            });
            GLib.Signal.Emit(toggle, "toggled", found ?? throw new InvalidOperationException("No row " + text + " in " + window));
        });

        /// <summary>Types a file's folder and name into the open file chooser.</summary>
        public void AccountsChooseFile(string window, string folder, string name) => OnGtk(() =>
        {
            var chooser = (FileChooserDialog)Window(window);
            chooser.SetCurrentFolder(folder);
            chooser.CurrentName = name;
        });

        /// <summary>The file the open file chooser has chosen.</summary>
        public string AccountsChosenFile(string window) => OnGtk(() => ((FileChooserDialog)Window(window)).Filename);

        /// <summary>
        /// The widget a label stands beside in a dialog's table (same row, next column), among the
        /// widgets on show; for a box there, its first entry.
        /// </summary>
        private static Widget Beside(string window, string label)
        {
            Label found = Descendants(Window(window)).OfType<Label>().FirstOrDefault(l => l.IsMapped && Plain(l.LabelProp) == label)
                          ?? throw new InvalidOperationException("No label " + label + " on show in " + window);
            Widget cell = found;
            while (!(cell.Parent is Table))
                cell = cell.Parent;
            var table = (Table)cell.Parent;
            var at = (Table.TableChild)table[cell];
            Widget beside = table.Children.First(c => ((Table.TableChild)table[c]).TopAttach == at.TopAttach && ((Table.TableChild)table[c]).LeftAttach == at.RightAttach);
            return beside is Entry || beside is ComboBox || beside is TextView ? beside : Descendants(beside).FirstOrDefault(w => w is Entry || w is ComboBox || w is ToggleButton) ?? beside;
        }

        /// <summary>Types into the entry (or spin button) beside a label in a dialog's table.</summary>
        public void AccountsTypeBeside(string window, string label, string text) => OnGtk(() =>
        {
            Widget target = Beside(window, label);
            if (target is SpinButton spin)
                spin.Value = double.Parse(text, System.Globalization.CultureInfo.InvariantCulture);
            else
                ((Entry)target).Text = text;
        });

        /// <summary>The text of the entry beside a label in a dialog's table.</summary>
        public string AccountsTextBeside(string window, string label) => OnGtk(() => ((Entry)Beside(window, label)).Text);

        /// <summary>The texts of a dialog's visible combo box (by its position among them).</summary>
        public string[] AccountsChoices(string window, int combo) => OnGtk(() =>
            ColumnText(Descendants(Window(window)).OfType<ComboBox>().Where(c => c.Visible).ElementAt(combo)));

        /// <summary>Chooses the entry of a dialog's visible combo box (by its position among them) that has this text.</summary>
        public void AccountsChoose(string window, int combo, string text) => OnGtk(() =>
        {
            ComboBox box = Descendants(Window(window)).OfType<ComboBox>().Where(c => c.Visible).ElementAt(combo);
            int index = Array.IndexOf(ColumnText(box), text);
            if (index < 0)
                throw new InvalidOperationException("No choice " + text + " among " + string.Join(", ", ColumnText(box)));
            box.Active = index;
        });

        /// <summary>A combo box's choices: its text column (a combo box with an entry names it), else the first.</summary>
        private static string[] ColumnText(ComboBox box)
        {
            int column = box is ComboBoxEntry withEntry ? withEntry.TextColumn : 0;
            var texts = new List<string>();
            box.Model.Foreach((m, path, iter) => { texts.Add(Convert.ToString(m.GetValue(iter, column))); return false; });
            return texts.ToArray();
        }

        /// <summary>The text of the system clipboard.</summary>
        public string ClipboardText() => OnGtk(() => Clipboard.Get(Gdk.Atom.Intern("CLIPBOARD", false)).WaitForText());

        private static Notebook DialogNotebook(string window) => Descendants(Window(window)).OfType<Notebook>().First();

        /// <summary>The tab label of the page on show in a dialog's (first) notebook.</summary>
        public string AccountsTab(string window) => OnGtk(() =>
        {
            Notebook book = DialogNotebook(window);
            return Plain(Text(book.GetTabLabel(book.GetNthPage(book.CurrentPage))));
        });

        /// <summary>The tab labels of the pages on offer (visible) in a dialog's (first) notebook.</summary>
        public string[] AccountsTabs(string window) => OnGtk(() =>
        {
            Notebook book = DialogNotebook(window);
            return Enumerable.Range(0, book.NPages).Where(i => book.GetNthPage(i).Visible)
                .Select(i => Plain(Text(book.GetTabLabel(book.GetNthPage(i))))).ToArray();
        });

        /// <summary>Shows a page of a dialog's (first) notebook by its tab label, as a click on the tab does.</summary>
        public void AccountsShowTab(string window, string tab) => OnGtk(() =>
        {
            Notebook book = DialogNotebook(window);
            int page = Enumerable.Range(0, book.NPages).First(i => Plain(Text(book.GetTabLabel(book.GetNthPage(i)))) == tab);
            book.CurrentPage = page;
        });

        /// <summary>Puts the focus on the groups summary (from the left tree), as the user's click on it does.</summary>
        public void AccountsFocusSummary() => Post(() =>
        {
            AccountsTree("_leftTree").GrabFocus();
            AccountsTree("_groupSummaryTree").GrabFocus();
        });

        /// <summary>
        /// The name of the groups summary's one selected row once a new group's licences are due to
        /// be offered (the view does that on the summary's next focus), else null.
        /// </summary>
        public static string AccountsLicencesDueForOnGtk()
        {
            TreeView tree = AccountsTree("_groupSummaryTree");
            TreePath[] rows = tree.Selection.GetSelectedRows(out TreeModel model);
            return AccountsField<bool>("showLicsAfterNewGroup") && rows.Length == 1 && model.GetIter(out TreeIter iter, rows[0]) ? (string)model.GetValue(iter, 0) : null;
        }

        /// <summary>Presses the mouse button on a widget at a public member path of a window (e.g. a clickable banner).</summary>
        public void AccountsPress(string window, string path) => Post(() =>
        {
            var widget = (Widget)Walk(Window(window), path, null, false);
            widget.ProcessEvent(MouseButton(Gdk.EventType.ButtonPress, widget.GdkWindow, 1));
        });
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using com.garmevan.console.common;
using com.garmevan.console.framework;
using Gtk;

namespace tests
{
    /// <summary>
    /// The storage view (018) as a user works it: rows of its side tree are clicked with the mouse
    /// (left to open a node, right for its menu), items of the open pop-up menu picked, rows of its
    /// tables double-clicked. Tree rows are named by their texts from the root down, e.g.
    /// ("Storage Platform", "Archive", "Cold").
    /// </summary>
    public partial class ConsoleDriver
    {
        private const BindingFlags StorageFields = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance;

        private static ViewPlugin StorageView => ViewPlugin.AllViewPlugins.First(v => v.GetType().Name == "StorageView");

        private static T StorageField<T>(string name)
        {
            for (Type type = StorageView.GetType(); type != null; type = type.BaseType)
            {
                FieldInfo field = type.GetField(name, StorageFields | BindingFlags.DeclaredOnly);
                if (field != null)
                    return (T)field.GetValue(StorageView);
            }
            throw new InvalidOperationException("The storage view has no field " + name);
        }

        private static TreeView StorageSideTree => StorageField<TreeView>("sideTree")
            ?? throw new InvalidOperationException("The storage view has not been shown yet");

        /// <summary>Clicks the "Storage Management" view button, unless that view is the one shown.</summary>
        public void StorageShowView() => Post(() =>
        {
            var button = Descendants(MainWindow).OfType<ToggleButton>().First(b => b.GetType().Name == "ViewButton" && Text(b) == "Storage Management");
            if (!button.Active)
                Reachable(button).Click();
        });

        private static string StorageRowText(TreeModel model, TreeIter iter) => Convert.ToString(model.GetValue(iter, 1));

        /// <summary>The texts of a row and its parents, the root's first.</summary>
        private static List<string> StorageRowTexts(TreeModel model, TreeIter iter)
        {
            var texts = new List<string>();
            for (TreeIter i = iter; ; )
            {
                texts.Insert(0, StorageRowText(model, i));
                if (!model.IterParent(out TreeIter parent, i))
                    return texts;
                i = parent;
            }
        }

        private static TreePath StorageRowPath(string[] names)
        {
            TreeModel model = StorageSideTree.Model;
            TreePath found = null;
            model.Foreach((m, path, iter) =>
            {
                if (!StorageRowTexts(m, iter).SequenceEqual(names))
                    return false;
                found = path.Copy();
                return true;
            });
            return found ?? throw new InvalidOperationException("No row " + string.Join(" > ", names) + " among: " + string.Join(", ", StorageTreeOnGtk()));
        }

        /// <summary>Every row of the side tree, as its texts from the root joined by " > ".</summary>
        public string[] StorageTree() => OnGtk(StorageTreeOnGtk);

        private static string[] StorageTreeOnGtk()
        {
            var rows = new List<string>();
            StorageSideTree.Model.Foreach((m, path, iter) =>
            {
                rows.Add(string.Join(" > ", StorageRowTexts(m, iter)));
                return false;
            });
            return rows.ToArray();
        }

        /// <summary>The selected row of the side tree (as in StorageTree), or null.</summary>
        public string StorageSelected() => OnGtk(() =>
        {
            if (!StorageSideTree.Selection.GetSelected(out TreeModel model, out TreeIter iter))
                return null;
            string path = model.GetPath(iter).ToString();
            int index = 0;
            string row = null;
            model.Foreach((m, p, i) => { if (p.ToString() == path) row = StorageTreeOnGtk()[index]; index++; return row != null; });
            return row;
        });

        /// <summary>The type of the node at a row and whether its details were fetched, e.g. "StorageServer fetched".</summary>
        public string StorageNode(params string[] names) => OnGtk(() =>
        {
            StorageSideTree.Model.GetIter(out TreeIter iter, StorageRowPath(names));
            var info = (ServerInfo)StorageSideTree.Model.GetValue(iter, 2);
            return info == null ? null : (int)info.Type + (info.InfoFetched ? " fetched" : "");
        });

        /// <summary>Clicks a row of the side tree with the left mouse button (the row is opened).</summary>
        public void StorageClick(params string[] names) => StorageClickRow(names, 1);

        /// <summary>Clicks a row with the right mouse button, which opens its pop-up menu.</summary>
        public void StorageRightClick(params string[] names) => StorageClickRow(names, 3);

        /// <summary>The row is shown (its parents expanded) first; the press selects it, the release acts.</summary>
        private void StorageClickRow(string[] names, uint button)
        {
            OnGtk(() =>
            {
                TreePath path = StorageRowPath(names);
                StorageSideTree.ExpandToPath(path);
                StorageSideTree.ScrollToCell(path, null, false, 0, 0);
            });
            WaitFor(() => StorageSideTree.GetCellArea(StorageRowPath(names), StorageSideTree.Columns[0]).Height > 0, "row " + string.Join(" > ", names) + " to be shown");
            Post(() =>
            {
                TreeView tree = StorageSideTree;
                TreePath path = StorageRowPath(names);
                tree.Selection.SelectPath(path);
                Gdk.Rectangle cell = tree.GetCellArea(path, tree.Columns[0]);
                tree.ProcessEvent(StorageButtonRelease(tree.BinWindow, cell.X + 5, cell.Y + cell.Height / 2, button));
            });
        }

        /// <summary>Double-clicks the row of the StorageServers table whose address is given.</summary>
        public void StorageTableActivate(string address) => Post(() =>
        {
            TreeView table = StorageField<TreeView>("storageServerView");
            TreePath found = null;
            table.Model.Foreach((m, path, iter) => { if (Convert.ToString(m.GetValue(iter, 2)) == address) found = path.Copy(); return found != null; });
            table.Selection.SelectPath(found ?? throw new InvalidOperationException("No table row " + address));
            table.ActivateRow(found, table.Columns[0]);
        });

        /// <summary>Right-clicks the StorageServers table, which opens its pop-up menu.</summary>
        public void StorageTableRightClick() => Post(() =>
        {
            TreeView table = StorageField<TreeView>("storageServerView");
            table.ProcessEvent(StorageButtonRelease(table.BinWindow, 5, 5, 3));
        });

        /// <summary>The addresses in a table ("StorageServers" or "MirrorServers"), the totals row last ("Total: n").</summary>
        public string[] StorageTableRows(string table) => OnGtk(() =>
        {
            TreeView view = StorageField<TreeView>(table == "StorageServers" ? "storageServerView" : "mirrorServerView");
            var rows = new List<string>();
            view.Model.Foreach((m, path, iter) => { rows.Add(Convert.ToString(m.GetValue(iter, 2))); return false; });
            return rows.ToArray();
        });

        /// <summary>A cell of the StorageServers table (by address, model column).</summary>
        public string StorageTableCell(string address, int column) => OnGtk(() =>
        {
            TreeModel model = StorageField<TreeView>("storageServerView").Model;
            string value = null;
            model.Foreach((m, path, iter) =>
            {
                if (Convert.ToString(m.GetValue(iter, 2)) != address)
                    return false;
                value = Convert.ToString(m.GetValue(iter, column), System.Globalization.CultureInfo.InvariantCulture);
                return true;
            });
            return value;
        });

        /// <summary>The texts shown in the storage or mirror server's summary panel, joined by spaces.</summary>
        public string StorageServerInformation() => OnGtk(() =>
            string.Join(" ", Descendants(StorageField<Widget>("fileServerPanel")).OfType<Label>().Where(l => l.Visible).Select(l => l.Text)));

        /// <summary>The visible columns of the StorageServers table, by title.</summary>
        public string[] StorageTableColumns() => OnGtk(() =>
            StorageField<TreeView>("storageServerView").Columns.Where(c => c.Visible).Select(c => c.Title.Trim()).ToArray());

        /// <summary>Labels of the open pop-up menu's visible items.</summary>
        public string[] StoragePopupItems()
        {
            WaitForPopup();
            return OnGtk(() => StorageOpenPopup().Children.Where(i => i.Visible && !(i is SeparatorMenuItem)).Select(Text).ToArray());
        }

        /// <summary>Whether an item of the open pop-up menu (or of one of its submenus) can be picked.</summary>
        public bool StoragePopupItemSensitive(params string[] path)
        {
            WaitForPopup();
            return OnGtk(() => StoragePopupItem(path).Sensitive);
        }

        private static Menu StorageOpenPopup() =>
            Gtk.Window.ListToplevels().Where(w => w.Visible).SelectMany(w => w.Children).OfType<Menu>().LastOrDefault()
            ?? throw new InvalidOperationException("No pop-up menu is open");


        private static MenuItem StoragePopupItem(string[] path)
        {
            IEnumerable<Widget> items = StorageOpenPopup().Children;
            MenuItem item = null;
            foreach (string label in path)
            {
                item = items.OfType<MenuItem>().FirstOrDefault(i => i.Visible && Text(i) == label)
                       ?? throw new InvalidOperationException("No item '" + label + "' among: " + string.Join(", ", items.OfType<MenuItem>().Where(i => i.Visible).Select(Text)));
                items = (item.Submenu as Menu)?.Children ?? new Widget[0];
            }
            return item;
        }

        /// <summary>Picks an item of the open pop-up menu (a submenu's item by the path to it) while the menu is up, as a click does.</summary>
        public void StoragePickPopup(params string[] path) => AccountsPopupItem(path);

        /// <summary>Closes the open pop-up menu without picking anything.</summary>
        public void StorageClosePopup()
        {
            WaitForPopup();
            OnGtk(() =>
            {
                Menu menu = StorageOpenPopup();
                menu.Deactivate();
                GLib.Signal.Emit(menu, "selection-done");
            });
        }

        /// <summary>
        /// The item of the main menu at a path of labels; where two items have the same label (the
        /// view's two "Advanced" submenus) the visible one.
        /// </summary>
        private static MenuItem StorageMainMenuItem(string[] path)
        {
            IEnumerable<Widget> items = Descendants(MainWindow).OfType<MenuBar>().First().Children;
            MenuItem item = null;
            foreach (string label in path)
            {
                item = items.OfType<MenuItem>().Where(i => Text(i) == label).OrderBy(i => !i.Visible).FirstOrDefault()
                       ?? throw new InvalidOperationException("No menu item '" + label + "' among: " + string.Join(", ", items.OfType<MenuItem>().Select(Text)));
                items = (item.Submenu as Menu)?.Children ?? new Widget[0];
            }
            return item;
        }

        /// <summary>Labels of the visible items of a main menu (e.g. the storage view's "StorageServer" menu).</summary>
        public string[] StorageMenuItems(params string[] path) => OnGtk(() =>
            ((Menu)StorageMainMenuItem(path).Submenu).Children.Where(i => i.Visible && !(i is SeparatorMenuItem)).Select(Text).ToArray());

        public bool StorageMenuSensitive(params string[] path) => OnGtk(() => StorageMainMenuItem(path).Sensitive && StorageMainMenuItem(path).Visible);

        /// <summary>Activates an item of the main menu (it must be shown and enabled); a dialog it opens stays open.</summary>
        public void StorageMenu(params string[] path)
        {
            if (!StorageMenuSensitive(path))
                throw new InvalidOperationException("The menu item " + string.Join(" > ", path) + " is hidden or disabled");
            Post(() => Reachable(StorageMainMenuItem(path)).Activate());
        }

        /// <summary>The label of the storage view's menu, which names the kind of the selected node.</summary>
        public string StorageMenuLabel() => OnGtk(() => Text(Descendants(MainWindow).OfType<MenuBar>().First().Children.OfType<MenuItem>().ElementAt(2)));

        /// <summary>
        /// The entry a label stands for when the label does not name it: in a table the one right of
        /// it or in the row below, else the next one after it.
        /// </summary>
        private static Entry StorageEntryAfter(string window, string label)
        {
            Widget[] widgets = Descendants(Window(window)).ToArray();
            Label found = widgets.OfType<Label>().FirstOrDefault(l => Plain(l.LabelProp) == label)
                          ?? throw new InvalidOperationException("No label '" + label + "' in " + window);
            if (found.Parent is Table table)
            {
                var at = (Table.TableChild)table[found];
                Entry[] entries = table.Children.OfType<Entry>().ToArray();
                return entries.FirstOrDefault(e => ((Table.TableChild)table[e]).TopAttach == at.TopAttach && ((Table.TableChild)table[e]).LeftAttach > at.LeftAttach)
                       ?? entries.First(e => ((Table.TableChild)table[e]).TopAttach == at.BottomAttach);
            }
            return widgets.Skip(Array.IndexOf(widgets, found) + 1).OfType<Entry>().First();
        }

        /// <summary>Types into the entry after a label, key by key as far as the window sees it.</summary>
        public void StorageTypeAfter(string window, string label, string text) => OnGtk(() =>
        {
            Entry entry = StorageEntryAfter(window, label);
            entry.Text = text;
            if (entry.GdkWindow == null)
                return; // on a page not shown yet: no keys reach it
            var key = new Gdk.EventKey(Gdk.EventHelper.New(Gdk.EventType.KeyRelease).Handle);
            var raw = (GdkEventKeyRaw)Marshal.PtrToStructure(key.Handle, typeof(GdkEventKeyRaw));
            raw.window = entry.GdkWindow.Handle;
            raw.keyval = (uint)Gdk.Key.a;
            Marshal.StructureToPtr(raw, key.Handle, false);
            entry.ProcessEvent(key);
        });

        public string StorageTextAfter(string window, string label) => OnGtk(() => StorageEntryAfter(window, label).Text);

        private static Gdk.Event StorageButtonRelease(Gdk.Window window, int x, int y, uint button) =>
            MouseButton(Gdk.EventType.ButtonRelease, window, button, x, y);
    }
}

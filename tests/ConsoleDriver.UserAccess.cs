using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using com.garmevan.console.framework;
using Gtk;

namespace tests
{
    /// <summary>Steps on the view buttons and on the user access view's lists.</summary>
    public partial class ConsoleDriver
    {
        private static IEnumerable<ToggleButton> UserAccessViewButtonsOnGtk() =>
            Descendants(MainWindow).OfType<ToggleButton>().Where(w => w.GetType().Name == "ViewButton" && w.Visible);

        public static string[] UserAccessViewButtonLabelsOnGtk() => UserAccessViewButtonsOnGtk().Select(Text).ToArray();

        /// <summary>The label of the view button that is pressed.</summary>
        public string UserAccessCurrentView() => OnGtk(UserAccessCurrentViewOnGtk);

        public static string UserAccessCurrentViewOnGtk() => UserAccessViewButtonsOnGtk().Where(b => b.Active).Select(Text).FirstOrDefault();

        /// <summary>
        /// Clicks the view button with that label, unless its view is the one shown (a click on that
        /// button would only raise it). The view may open a dialog while it loads.
        /// </summary>
        public void UserAccessShowView(string label) => Post(() =>
        {
            if (UserAccessCurrentViewOnGtk() != label)
                Reachable(UserAccessViewButtonsOnGtk().First(b => Text(b) == label)).Click();
        });

        private static ViewPlugin UserAccessPlugin() =>
            ViewPlugin.AllViewPlugins.Cast<ViewPlugin>().First(p => p.GetType().Name == "UserAccessView");

        private static T UserAccessField<T>(string name) =>
            (T)UserAccessPlugin().GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(UserAccessPlugin());

        private static TreeView UserAccessLeftTree() => UserAccessField<TreeView>("_leftTree");

        /// <summary>The text of the selected node of the user access view's left tree.</summary>
        public static string UserAccessNodeOnGtk() =>
            UserAccessLeftTree().Selection.GetSelected(out TreeModel model, out TreeIter iter) ? Convert.ToString(model.GetValue(iter, 1)) : null;

        /// <summary>The nodes of the user access view's left tree.</summary>
        public string[] UserAccessNodes() => OnGtk(() => UserAccessColumnOf(UserAccessLeftTree().Model, 1));

        /// <summary>Selects a node of the left tree by its text ("Classic Users", "Roles", ...); its list loads.</summary>
        public void UserAccessSelect(string node)
        {
            Post(() =>
            {
                TreeView tree = UserAccessLeftTree();
                tree.Model.Foreach((m, path, iter) =>
                {
                    if (Convert.ToString(m.GetValue(iter, 1)) != node)
                        return false;
                    tree.SetCursor(path, tree.GetColumn(0), false);
                    return true;
                });
            });
            WaitFor(() => UserAccessNodeOnGtk() == node, "the node " + node);
        }

        /// <summary>The list the selected node shows: classic users, tenant users, groups or roles.</summary>
        private static TreeView UserAccessList()
        {
            string node = null;
            if (UserAccessLeftTree().Selection.GetSelected(out TreeModel model, out TreeIter iter))
                node = Convert.ToString(model.GetValue(iter, 1));
            switch (node)
            {
                case "Tenant Users": return UserAccessField<TreeView>("_tenantUsersTreeView");
                case "Access Groups": return UserAccessField<TreeView>("_groupsTreeView");
                case "Roles": return UserAccessField<TreeView>("_rolesTreeView");
                default: return UserAccessField<TreeView>("_classicUsersTreeView");
            }
        }

        /// <summary>The names in the shown list (after its filter), in the order shown.</summary>
        public string[] UserAccessRows() => OnGtk(UserAccessRowsOnGtk);

        public static string[] UserAccessRowsOnGtk() => UserAccessColumnOf(UserAccessList().Model, 1);

        /// <summary>The texts of one column of the shown list for the row with that name.</summary>
        public string UserAccessCell(string name, int column) => OnGtk(() =>
        {
            string found = null;
            UserAccessList().Model.Foreach((m, path, iter) =>
            {
                if (Convert.ToString(m.GetValue(iter, 1)) != name)
                    return false;
                object value = m.GetValue(iter, column);
                found = value is Array items ? string.Join(",", items.Cast<object>()) : Convert.ToString(value);
                return true;
            });
            return found;
        });

        /// <summary>Titles of the columns of the shown list.</summary>
        public string[] UserAccessColumns() => OnGtk(() => UserAccessList().Columns.Where(c => c.Visible).Select(c => c.Title).ToArray());

        /// <summary>Selects the rows of the shown list with these names (and no others), and gives the list the focus.</summary>
        public void UserAccessSelectRows(params string[] names) => OnGtk(() =>
        {
            TreeView list = UserAccessList();
            list.GrabFocus();
            list.Selection.UnselectAll();
            list.Model.Foreach((m, path, iter) =>
            {
                if (names.Contains(Convert.ToString(m.GetValue(iter, 1))))
                    list.Selection.SelectIter(iter);
                return false;
            });
        });

        /// <summary>Right-clicks the row with that name in the shown list with the pointer (see PointerClickRow).</summary>
        public void UserAccessPointerRightClick(string name) => PointerClickRow(UserAccessList, model =>
        {
            TreePath found = null;
            model.Foreach((m, path, iter) => (found = Convert.ToString(m.GetValue(iter, 1)) == name ? path.Copy() : null) != null);
            return found ?? throw new InvalidOperationException("No row " + name);
        }, 3);

        /// <summary>Double-clicks the row with that name in the shown list (its properties dialog opens).</summary>
        public void UserAccessActivate(string name) => Post(() =>
        {
            TreeView list = UserAccessList();
            list.GrabFocus();
            list.Selection.UnselectAll();
            list.Model.Foreach((m, path, iter) =>
            {
                if (Convert.ToString(m.GetValue(iter, 1)) != name)
                    return false;
                list.Selection.SelectIter(iter);
                list.ActivateRow(path, list.Columns[0]);
                return true;
            });
        });

        /// <summary>Types into the filter box above the shown user list.</summary>
        public void UserAccessFilter(string text) => OnGtk(() =>
        {
            Widget box = UserAccessList().Parent.Parent;
            Descendants(box).OfType<Entry>().First().Text = text;
        });

        /// <summary>Selects the rows of a dialog's first list whose column holds one of the texts.</summary>
        public void UserAccessSelectRowsWhere(string window, int column, params string[] texts) => OnGtk(() =>
        {
            TreeView view = Descendants(Window(window)).OfType<TreeView>().First();
            view.Selection.UnselectAll();
            view.Model.Foreach((m, path, iter) =>
            {
                if (texts.Contains(Convert.ToString(m.GetValue(iter, column))))
                    view.Selection.SelectIter(iter);
                return false;
            });
        });

        /// <summary>The texts of one column of a dialog's n-th list.</summary>
        public string[] UserAccessListColumn(string window, int list, int column) =>
            OnGtk(() => UserAccessColumnOf(Descendants(Window(window)).OfType<TreeView>().ElementAt(list).Model, column));

        /// <summary>Ticks (or clears) the rows of a dialog's n-th check list whose full name (column 3) is given.</summary>
        public void UserAccessTick(string window, int list, bool on, params string[] fullNames) => OnGtk(() =>
        {
            TreeModel model = Descendants(Window(window)).OfType<TreeView>().ElementAt(list).Model;
            var store = (ListStore)(model is TreeModelFilter f ? f.ChildModel : model);
            store.Foreach((m, path, iter) =>
            {
                if (fullNames.Contains(Convert.ToString(m.GetValue(iter, 3))))
                    store.SetValue(iter, 0, on);
                return false;
            });
        });

        /// <summary>Ticks (or clears) every row of a dialog's n-th check list.</summary>
        public void UserAccessTickAll(string window, int list, bool on) => OnGtk(() =>
        {
            TreeModel model = Descendants(Window(window)).OfType<TreeView>().ElementAt(list).Model;
            var store = (ListStore)(model is TreeModelFilter f ? f.ChildModel : model);
            store.Foreach((m, path, iter) => { store.SetValue(iter, 0, on); return false; });
        });

        /// <summary>
        /// Activates an item of a view's menu once its action can be used: the view enables the
        /// actions of the selected node when the main loop is idle, and where items of several
        /// action groups share a text (the classic and the tenant "Delete User"), this takes the
        /// one in effect.
        /// </summary>
        public void UserAccessMenu(string menu, string item)
        {
            WaitFor(() => UserAccessMenuItem(menu, item) != null, "the menu item " + menu + " > " + item);
            Post(() => Reachable(UserAccessMenuItem(menu, item)).Activate());
        }

        private static MenuItem UserAccessMenuItem(string menu, string item)
        {
            MenuItem top = Descendants(MainWindow).OfType<MenuBar>().First().Children.OfType<MenuItem>().FirstOrDefault(i => i.Visible && Text(i) == menu);
            return ((top?.Submenu as Menu)?.Children ?? new Widget[0]).OfType<MenuItem>().FirstOrDefault(i => Text(i) == item && i.Sensitive);
        }

        /// <summary>Types into the entry on the same row of a form (a table) as the label with that text.</summary>
        public void UserAccessTypeBeside(string window, string label, string text) => OnGtk(() =>
        {
            Label named = Descendants(Window(window)).OfType<Label>().First(l => Plain(l.LabelProp) == label);
            var table = (Table)named.Parent;
            uint row = ((Table.TableChild)table[named]).TopAttach;
            table.Children.OfType<Entry>().First(e => ((Table.TableChild)table[e]).TopAttach == row).Text = text;
        });

        private static string[] UserAccessColumnOf(TreeModel model, int column)
        {
            var rows = new List<string>();
            model.Foreach((m, path, iter) => { rows.Add(Convert.ToString(m.GetValue(iter, column))); return false; });
            return rows.ToArray();
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using com.garmevan.console.framework;
using Gtk;

namespace tests
{
    /// <summary>Steps on the reports view: its side trees, its panels and the report lists.</summary>
    public partial class ConsoleDriver
    {
        private static ViewPlugin ReportsPlugin() =>
            ViewPlugin.AllViewPlugins.Cast<ViewPlugin>().First(p => p.GetType().Name == "ReportsView");

        private static T ReportsField<T>(string name) =>
            (T)ReportsPlugin().GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(ReportsPlugin());

        private static ToggleButton ReportsViewButton() =>
            Descendants(MainWindow).OfType<ToggleButton>().FirstOrDefault(w => w.GetType().Name == "ViewButton" && w.Visible && Text(w) == "Reports");

        /// <summary>Clicks the Reports view button unless that view is shown (the view may open a dialog while it loads).</summary>
        public void ShowReportsView() => Post(() =>
        {
            if (!ReportsViewButton().Active)
                Reachable(ReportsViewButton()).Click();
        });

        /// <summary>True while the Reports view button is pressed (for WaitFor).</summary>
        public static bool ReportsViewShownOnGtk() => ReportsViewButton()?.Active == true;

        /// <summary>The rows of the reports view's Standard tree, children indented by two spaces.</summary>
        public string[] ReportsStandardRows() => OnGtk(ReportsStandardRowsOnGtk);

        public static string[] ReportsStandardRowsOnGtk()
        {
            TreeView tree = ReportsField<TreeView>("stdTree");
            return tree != null ? TreeRows(tree) : new string[0];
        }

        /// <summary>True when the side panel shows the Enterprise (report server) tree.</summary>
        public bool ReportsEnterpriseShown() => OnGtk(() =>
        {
            TreeView tree = ReportsField<TreeView>("rsTree");
            return tree != null && tree.Parent != null && tree.Visible;
        });

        private static string[] TreeRows(TreeView tree)
        {
            var rows = new List<string>();
            tree.Model.Foreach((m, path, iter) => { rows.Add(new string(' ', 2 * (path.Depth - 1)) + Convert.ToString(m.GetValue(iter, 1))); return false; });
            return rows.ToArray();
        }

        private static TreePath StandardRow(string name)
        {
            TreeView tree = ReportsField<TreeView>("stdTree");
            TreePath found = null;
            tree.Model.Foreach((m, path, iter) =>
            {
                if (Convert.ToString(m.GetValue(iter, 1)) != name)
                    return false;
                found = path.Copy();
                return true;
            });
            return found ?? throw new InvalidOperationException("No row '" + name + "' in the Standard tree");
        }

        /// <summary>Moves to a row of the Standard tree with the keyboard (cursor, then a key release), which shows its panel.</summary>
        public void ReportsSelect(string name) => Post(() =>
        {
            TreeView tree = ReportsField<TreeView>("stdTree");
            tree.SetCursor(StandardRow(name), null, false);
            SendKeyRelease(tree, Gdk.Key.Down);
        });

        /// <summary>Right-clicks a row of the Standard tree with the pointer (see PointerClickRow).</summary>
        public void ReportsPointerRightClick(string name) => PointerClickRow(() => ReportsField<TreeView>("stdTree"), model => StandardRow(name), 3);

        /// <summary>Double-clicks (activates) a row of the Standard tree, which opens its properties.</summary>
        public void ReportsActivate(string name) => Post(() =>
        {
            TreeView tree = ReportsField<TreeView>("stdTree");
            TreePath path = StandardRow(name);
            tree.SetCursor(path, null, false);
            // as the first click of a double click does, the view shows the row's panel first
            SendKeyRelease(tree, Gdk.Key.Down);
            tree.ActivateRow(path, tree.Columns[0]);
        });

        /// <summary>The icon (stock id) of a row of the Standard tree.</summary>
        public string ReportsIcon(string name) => OnGtk(() =>
        {
            TreeView tree = ReportsField<TreeView>("stdTree");
            tree.Model.GetIter(out TreeIter iter, StandardRow(name));
            return Convert.ToString(tree.Model.GetValue(iter, 0));
        });

        /// <summary>The tab label and the label texts of the panel the view shows for the Standard tree.</summary>
        public string ReportsPanel() => OnGtk(ReportsPanelOnGtk);

        public static string ReportsPanelOnGtk()
        {
            Widget panel = ReportsField<Widget>("currentPanel");
            if (panel == null || !panel.Visible || !ReportsField<Notebook>("stdNb").Visible)
                return "";
            string tab = ReportsField<Notebook>("stdNb").GetTabLabelText(ReportsField<VBox>("content"));
            return tab + "\n" + string.Join("\n", Descendants(panel).OfType<Label>().Where(l => l.Visible && l.Text.Trim().Length > 0).Select(l => l.Text));
        }

        /// <summary>Waits until the shown panel's text contains the given text.</summary>
        public void ReportsWaitForPanel(string text) => WaitFor(() => ReportsPanelOnGtk().Contains(text), "'" + text + "' in the reports panel");

        /// <summary>
        /// Types into an entry of a window's page: one the page keeps in a public field (e.g.
        /// "smtpHostTxt"), or the one behind a public text property of the page (e.g. "To").
        /// </summary>
        public void ReportsType(string window, string member, string text) => OnGtk(() =>
        {
            foreach (Widget w in Descendants(Window(window)))
            {
                if (w.GetType().GetField(member, BindingFlags.Public | BindingFlags.Instance)?.GetValue(w) is Entry entry)
                {
                    entry.Text = text;
                    return;
                }
                PropertyInfo property = w.GetType().GetProperty(member, BindingFlags.Public | BindingFlags.Instance);
                if (property != null && property.PropertyType == typeof(string) && property.CanWrite && w is Container)
                {
                    property.SetValue(w, text);
                    return;
                }
            }
            throw new InvalidOperationException("No entry '" + member + "' in " + window);
        });

        /// <summary>Sends a key release to a widget, as the keyboard would.</summary>
        private static void SendKeyRelease(Widget target, Gdk.Key keyValue)
        {
            var key = new Gdk.EventKey(Gdk.EventHelper.New(Gdk.EventType.KeyRelease).Handle);
            var raw = (GdkEventKeyRaw)System.Runtime.InteropServices.Marshal.PtrToStructure(key.Handle, typeof(GdkEventKeyRaw));
            raw.window = target.GdkWindow.Handle;
            raw.keyval = (uint)keyValue;
            System.Runtime.InteropServices.Marshal.StructureToPtr(raw, key.Handle, false);
            target.ProcessEvent(key);
        }
    }
}

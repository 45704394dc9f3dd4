using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Gtk;

namespace tests
{
    /// <summary>Steps on the pages of a group's properties (profiling, licences, features, permissions) and the permissions of several groups.</summary>
    public partial class ConsoleDriver
    {
        /// <summary>Whether the accounts view's left tree shows the platform's collections and groups.</summary>
        public static bool AccountsPagesViewLoadedOnGtk() =>
            AccountsTree("_leftTree")?.Model is TreeModel model && model.GetIterFirst(out TreeIter root) && model.IterHasChild(root);

        /// <summary>Follows a path of fields or properties (private ones too) from a window, e.g. "groupProfilingPage.inclusionsSection".</summary>
        private static object AccountsPagesAt(string window, string path)
        {
            object target = Window(window) ?? throw new InvalidOperationException("No window " + window);
            foreach (string name in path.Split('.'))
            {
                const BindingFlags any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
                Type type = target.GetType();
                FieldInfo field = null;
                PropertyInfo property = null;
                for (Type t = type; t != null && field == null && property == null; t = t.BaseType)
                {
                    field = t.GetField(name, any | BindingFlags.DeclaredOnly);
                    property = field == null ? t.GetProperty(name, any | BindingFlags.DeclaredOnly) : null;
                }
                if (field == null && property == null)
                    throw new InvalidOperationException(type.Name + " has no member " + name);
                target = field != null ? field.GetValue(target) : property.GetValue(target);
            }
            return target;
        }

        /// <summary>The rows of the list at a path of a window: these columns joined by '|', indented by two spaces a level.</summary>
        public string[] AccountsPagesRows(string window, string path, params int[] columns) => OnGtk(() =>
        {
            var rows = new List<string>();
            ((TreeView)AccountsPagesAt(window, path)).Model.Foreach((m, p, iter) =>
            {
                rows.Add(new string(' ', 2 * (p.Depth - 1)) + string.Join("|", columns.Select(c => Convert.ToString(m.GetValue(iter, c), System.Globalization.CultureInfo.InvariantCulture))));
                return false;
            });
            return rows.ToArray();
        });

        /// <summary>Puts the cursor on the row of the list at a path whose column has this text (any level), as a click on it does.</summary>
        public void AccountsPagesSelect(string window, string path, int column, string text) => OnGtk(() =>
        {
            var view = (TreeView)AccountsPagesAt(window, path);
            TreePath found = null;
            view.Model.Foreach((m, p, iter) =>
            {
                if (Convert.ToString(m.GetValue(iter, column)) != text)
                    return false;
                found = p.Copy();
                return true;
            });
            if (found == null)
                throw new InvalidOperationException("No row " + text + " in " + path);
            view.GrabFocus();
            view.ExpandToPath(found);
            view.SetCursor(found, view.Columns[0], false);
        });

        /// <summary>Clicks the button of a window with this label inside the widget at a path; a dialog it opens stays open.</summary>
        public void AccountsPagesClick(string window, string path, string label) => Post(() =>
            Reachable(Descendants((Widget)AccountsPagesAt(window, path)).OfType<Button>().First(b => Text(b) == label)).Click());

        /// <summary>Sets the value of a window's n-th visible spin button.</summary>
        public void AccountsPagesSpin(string window, int spin, double value) => OnGtk(() =>
            Descendants(Window(window)).OfType<SpinButton>().Where(s => s.Visible).ElementAt(spin).Value = value);
    }
}

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using com.garmevan.console.framework;
using Gtk;

namespace tests
{
    /// <summary>Steps on the backup agents view (012) and the agent it has open.</summary>
    public partial class ConsoleDriver
    {
        /// <summary>The loaded view (found by its type's name: the plugin assembly is loaded from its descriptor).</summary>
        private static ViewPlugin AgentsStandAlone() => ViewPlugin.AllViewPlugins.First(p => p.GetType().Name == "BackupAgentsView");

        /// <summary>The accounts view's own agents view, which opens the agent of an account.</summary>
        private static ViewPlugin AgentsView() => (ViewPlugin)AgentsField(ViewPlugin.AllViewPlugins.First(p => p.GetType().Name == "AccountsView"), "_BackupAgentsView");

        private static object AgentsInvoke(string method, params object[] args) =>
            AgentsView().GetType().GetMethod(method, args.Select(a => a.GetType()).ToArray()).Invoke(AgentsView(), args);

        private static object AgentsField(object owner, string name)
        {
            for (Type t = owner.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo field = t.GetField(name, BindingFlags.NonPublic | BindingFlags.Instance);
                if (field != null)
                    return field.GetValue(owner);
            }
            throw new InvalidOperationException(owner.GetType().Name + " has no field " + name);
        }

        private static Notebook AgentsNotebook(bool standAlone = false) => (Notebook)AgentsField(standAlone ? AgentsStandAlone() : AgentsView(), "notebook");

        /// <summary>The names of the view's toolbar items.</summary>
        public string[] AgentsToolbarItems() => OnGtk(() => AgentsStandAlone().getToolbar().Children.OfType<ToolButton>().Where(b => b.Visible).Select(b => b.Label).ToArray());

        private static TreeView AgentsSideTreeView() => (TreeView)AgentsField(AgentsStandAlone(), "sideTree");

        /// <summary>The agents of the view's side tree, each as its host and the port its answer named.</summary>
        public string[] AgentsListed() => OnGtk(() =>
        {
            var rows = new List<string>();
            AgentsSideTreeView().Model.Foreach((m, p, i) =>
            {
                if (p.Depth == 3)
                    rows.Add(m.GetValue(i, 1) + " " + ((Hashtable)m.GetValue(i, 2))["rpcport"]);
                return false;
            });
            return rows.ToArray();
        });

        /// <summary>The port the view's discovery request names for the answers.</summary>
        public int AgentsReplyPort() => OnGtk(() => (int)AgentsField(AgentsStandAlone(), "udpPort"));

        /// <summary>Selects the side tree's row of an agent (host and port as AgentsListed has them), as a click on it does.</summary>
        public void AgentsPick(string agent) => Post(() =>
        {
            TreeView view = Reachable(AgentsSideTreeView());
            TreePath found = null;
            view.Model.Foreach((m, p, i) =>
            {
                if (p.Depth == 3 && m.GetValue(i, 1) + " " + ((Hashtable)m.GetValue(i, 2))["rpcport"] == agent)
                    found = p.Copy();
                return found != null;
            });
            view.ExpandToPath(found);
            view.Selection.UnselectAll();
            view.Selection.SelectPath(found);
        });

        /// <summary>Right-clicks (releases button 3 on) the view's side tree, which pops up its menu.</summary>
        public void AgentsSideTreeMenu() => Post(() =>
        {
            TreeView view = Reachable(AgentsSideTreeView());
            view.ProcessEvent(MouseButton(Gdk.EventType.ButtonRelease, view.BinWindow, 3));
        });

        /// <summary>The visible label texts of the agent tab shown (of the stand-alone view when asked).</summary>
        public string AgentsTabLabels(bool standAlone = false) => OnGtk(() =>
        {
            Notebook book = AgentsNotebook(standAlone);
            return string.Join("\n", Descendants(book.GetNthPage(book.CurrentPage)).OfType<Label>().Where(l => l.Visible).Select(l => l.Text));
        });

        /// <summary>Activates an action of the view's action groups (Backup, Configure, Restore, ...; of the stand-alone view when asked).</summary>
        public void AgentsAction(string name, bool standAlone = false) =>
            Post(() => Reachable((standAlone ? AgentsStandAlone() : AgentsView()).getActionGroups().Select(g => g.GetAction(name)).First(a => a != null)).Activate());

        /// <summary>Types text into the text view with that index among a window's visible text views.</summary>
        public void AgentsTypeText(string window, int index, string text) => OnGtk(() => Descendants(Window(window)).OfType<TextView>().Where(t => t.Visible).ElementAt(index).Buffer.Text = text);

        /// <summary>Ticks or clears a check button of a window.</summary>
        public void AgentsTick(string window, string label, bool active) => OnGtk(() => ((ToggleButton)ButtonIn(window, label)).Active = active);

        /// <summary>Types text into the entry beside a check button, once a user can reach it.</summary>
        public void AgentsTypeBeside(string window, string label, string text) => OnGtk(() =>
            Reachable(((Box)ButtonIn(window, label).Parent).Children.OfType<Entry>().First()).Text = text);

        /// <summary>Shows the page with that tab label in a window's notebook.</summary>
        public void AgentsPage(string window, string tab) => OnGtk(() =>
        {
            Notebook book = Descendants(Window(window)).OfType<Notebook>().First();
            for (int i = 0; i < book.NPages; i++)
                if (Text(book.GetTabLabel(book.GetNthPage(i))) == tab)
                    book.CurrentPage = i;
        });

        /// <summary>The tab labels of a window's notebook, of the pages shown.</summary>
        public string[] AgentsPages(string window) => OnGtk(() =>
        {
            Notebook book = Descendants(Window(window)).OfType<Notebook>().First();
            return Enumerable.Range(0, book.NPages).Select(book.GetNthPage).Where(p => p.Visible).Select(p => Text(book.GetTabLabel(p))).ToArray();
        });

        public bool AgentsVersionOk(string version, string client) => OnGtk(() => (bool)AgentsInvoke("AgentVersionOk", version, client));

        /// <summary>The text of a window's first text view.</summary>
        public string AgentsText(string window) => OnGtk(() => Descendants(Window(window)).OfType<TextView>().First().Buffer.Text);

        /// <summary>A tree of an agent tab: ("backupPanel", "_backupTree"), ("restorePanel", "_leftTree"), ...</summary>
        private static TreeView AgentsTree(string panel, string tree) => (TreeView)AgentsField(AgentsField(AgentsView(), panel), tree);

        /// <summary>Shows the agent tab with that label (Summary, Backup Selection, Restore, Logs).</summary>
        public void AgentsShowTab(string tab) => OnGtk(() =>
        {
            Notebook book = AgentsNotebook();
            for (int i = 0; i < book.NPages; i++)
                if (Text(book.GetTabLabel(book.GetNthPage(i))) == tab)
                    book.CurrentPage = i;
        });

        /// <summary>The text (column 1) of a row of a tree or of a node view; null past the last row.</summary>
        private static string AgentsRowText(TreeView view, TreePath path)
        {
            try
            {
                if (view is NodeView nodes)
                {
                    ITreeNode node = nodes.NodeStore.GetNode(path);
                    return node == null ? null : Convert.ToString(node.GetType().GetProperty("Name").GetValue(node));
                }
                return view.Model.GetIter(out TreeIter iter, path) ? Convert.ToString(view.Model.GetValue(iter, 1)) : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>The row among the first's siblings (the first included) with that text; null when none has it.</summary>
        private static TreePath AgentsFindRow(TreeView view, TreePath first, string text)
        {
            for (TreePath path = first.Copy(); AgentsRowText(view, path) != null; path.Next())
                if (AgentsRowText(view, path) == text)
                    return path;
            return null;
        }

        /// <summary>The rows of a tree, each as its depth in spaces and its text.</summary>
        public string[] AgentsRows(string panel, string tree) => OnGtk(() =>
        {
            TreeView view = AgentsTree(panel, tree);
            var rows = new List<string>();
            void Walk(TreePath first)
            {
                for (TreePath path = first.Copy(); AgentsRowText(view, path) != null; path.Next())
                {
                    rows.Add(new string(' ', path.Depth - 1) + AgentsRowText(view, path));
                    if (view is NodeView nodes ? nodes.NodeStore.GetNode(path).ChildCount == 0 : !view.Model.GetIter(out TreeIter iter, path) || !view.Model.IterHasChild(iter))
                        continue;
                    TreePath child = path.Copy();
                    child.Down();
                    Walk(child);
                }
            }
            Walk(new TreePath("0"));
            return rows.ToArray();
        });

        /// <summary>
        /// Expands a tree down a path of row texts and selects the last row, as clicks would; false
        /// while a row on the way is not listed yet (children are fetched when a row expands).
        /// </summary>
        public bool AgentsOpen(string panel, string tree, params string[] texts) => OnGtk(() =>
        {
            TreeView view = AgentsTree(panel, tree);
            TreePath path = new TreePath("0");
            for (int i = 0; i < texts.Length; i++)
            {
                if (i > 0)
                {
                    view.ExpandRow(path, false);
                    path.Down();
                }
                path = AgentsFindRow(view, path, texts[i]);
                if (path == null)
                    return false;
            }
            view.Selection.UnselectAll();
            view.Selection.SelectPath(path);
            return true;
        });

        /// <summary>Right-clicks (releases button 3 on) a tree, which pops up the menu of its selected row.</summary>
        public void AgentsTreeMenu(string panel, string tree) => Post(() =>
        {
            TreeView view = AgentsTree(panel, tree);
            view.ProcessEvent(MouseButton(Gdk.EventType.ButtonRelease, view.BinWindow, 3));
        });

        /// <summary>
        /// Takes an item of the open pop-up menu, which closes; press for the items that act on a
        /// button press (network volumes, filters) rather than on activation.
        /// </summary>
        public void AgentsMenu(bool press, params string[] path)
        {
            WaitFor(() => Gtk.Window.ListToplevels().Where(w => w.Visible).SelectMany(w => w.Children).OfType<Menu>().Any(), "a pop-up menu");
            Post(() =>
            {
                MenuItem item = Reachable(PopupMenuItem(path));
                item.Realize();
                Gdk.EventButton click = MouseButton(Gdk.EventType.ButtonPress, item.GdkWindow, 1);
                foreach (Menu menu in Gtk.Window.ListToplevels().Where(w => w.Visible).SelectMany(w => w.Children).OfType<Menu>().ToList())
                    menu.Popdown();
                if (!press)
                    item.Activate();
                else
                    GLib.Signal.Emit(item, "button-press-event", click);
            });
        }

        /// <summary>Clicks a row of a list of an agent tab in a column, with a mouse button.</summary>
        public void AgentsClickRow(string panel, string tree, string text, int column, uint button) => Post(() =>
        {
            TreeView view = AgentsTree(panel, tree);
            TreePath path = AgentsFindRow(view, new TreePath("0"), text);
            Gdk.Rectangle cell = view.GetCellArea(path, view.Columns[column]);
            view.ProcessEvent(MouseButton(Gdk.EventType.ButtonPress, view.BinWindow, button, cell.X + cell.Width / 2.0, cell.Y + cell.Height / 2.0));
        });

        /// <summary>Whether an action of the agent's view is visible and sensitive, as "visible,sensitive".</summary>
        public string AgentsActionState(string name) => OnGtk(() =>
        {
            Gtk.Action action = AgentsView().getActionGroups().Select(g => g.GetAction(name)).First(a => a != null);
            return action.IsVisible + "," + action.IsSensitive;
        });

        /// <summary>The text the Logs tab shows for the selected log.</summary>
        public string AgentsLogText() => OnGtk(() => ((TextView)AgentsField(AgentsField(AgentsView(), "logsPanel"), "_textView")).Buffer.Text);
    }
}

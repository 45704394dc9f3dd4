/*
 * Hosts the docked view plugins in one GTK box and lays them out in a tree of split panes. Plugins
 * and their wrapper widgets are kept in two lists sorted by plugin name, and each addition
 * rebuilds the whole tree from those widgets in name order. Showing and hiding toggle a plugin's
 * widget, and hiding also hides the box once no view widget is visible. SaveLayout and LoadLayout
 * store hidden view names and pane positions in AppSettings, matching positions to panes by their
 * order in a depth-first walk.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using com.garmevan.console.common;
using com.garmevan.console.debugview;
using com.garmevan.console.framework;
using com.garmevan.console.guiutil;
using Gtk;

// ReSharper disable once CheckNamespace
namespace com.garmevan.console.mainview
{
    public class ViewPluginContainer : VBox
    {
        /// <summary>
        /// Keyed by plugin name like plugins; the sort order fixes where each view lands in the
        /// pane tree.
        /// </summary>
        private readonly SortedList<string, Container> pluginGui = new SortedList<string, Container>();
        private readonly SortedList<string, ViewPlugin> plugins = new SortedList<string, ViewPlugin>();

        /// <summary>
        /// Root of the current pane tree, or the single view's widget when only one plugin has been
        /// added.
        /// </summary>
        private Container mainGui;

        public int ViewCount => plugins?.Count ?? 0;

        private static Paned NewPaned()
        {
            // Every split uses the same pane type, chosen from the dockViewsVertically setting at
            // the time the split is built.
            return AppSettings.Instance.dockViewsVertically ? (Paned) new A5VPaned() : new A5HPaned();
        }


        /// <summary>
        /// Views are paired in name order with the later one packed first, pairs are nested
        /// left-deep, and an odd last view joins the root. For A, B, C, D this gives ((B|A)|(D|C));
        /// adding E makes it (((B|A)|(D|C))|E).
        /// </summary>
        private void AddPluginToView(ViewPlugin plugin)
        {
            if (mainGui != null)
                Remove(mainGui);

            var newView = ContainerForPlugin(plugin);
            pluginGui[plugin.Name] = newView;

            // Compares plugins, which AddViewPlugin has already grown, so the first view is added
            // directly with no pane.
            if (plugins.Count == 1)
            {
                mainGui = newView;
                Add(newView);
            }
            else
            {
                var containers = new Container[pluginGui.Count];
                pluginGui.Values.CopyTo(containers, 0);
                Paned container = null;
                for (var i = 1; i < containers.Length; i += 2)
                {
                    var child1 = containers[i - 1];
                    var child2 = containers[i];

                    // Each widget may still sit in a pane of the old tree, and GTK will not pack a
                    // widget that already has a parent.
                    child1.Unparent();
                    child2.Unparent();

                    var p = NewPaned();
                    p.Pack1(child2, true, false);
                    p.Pack2(child1, true, false);
                    mainGui = p;
                    if (container != null)
                    {
                        var newPane = NewPaned();
                        newPane.Add1(container);
                        newPane.Add2(p);
                        container = newPane;
                        mainGui = newPane;
                    }
                    else
                    {
                        container = p;
                    }
                }

                if (pluginGui.Count % 2 != 0)
                {
                    var lastItem = containers[containers.Length - 1];
                    lastItem.Unparent();
                    var p = NewPaned();
                    p.Add1(container);
                    p.Add2(lastItem);
                    mainGui = p;
                }

                Add(mainGui);
            }
        }

        /// <summary>
        /// A side panel, if any, is packed at the start without expanding and the main panel at the
        /// end; a toolbar, if any, is placed above them in a SmallToolbarBox.
        /// </summary>
        private static Container ContainerForPlugin(ViewPlugin plugin)
        {
            var container = plugin.getSidePanel();
            if (container != null)
            {
                var containerArea = new HBox();
                if (container is ScrolledWindow scrolledWindow) scrolledWindow.HscrollbarPolicy = PolicyType.Never;
                containerArea.PackStart(container, false, false, 0);
                containerArea.PackEnd(plugin.getMainPanel());
                container = containerArea;
            }
            else
            {
                container = plugin.getMainPanel();
            }

            var toolbar = plugin.getToolbar();
            if (toolbar == null) return container;

            var toolbarBox = new SmallToolbarBox(null, ToolbarOptionsChanged);
            toolbarBox.Add(toolbar);

            var box = new VBox(false, 0);
            box.PackStart(toolbarBox, false, false, 0);
            box.PackStart(container);
            return box;
        }

        /// <summary>
        /// A toolbar option change notifies every plugin in ViewPlugin.AllViewPlugins, not only the
        /// one owning the toolbar.
        /// </summary>
        private static void ToolbarOptionsChanged(object sender, EventArgs e)
        {
            foreach (var plugin in ViewPlugin.AllViewPlugins) plugin.AppOptionsChanged();
        }

        public void AddViewPlugin(ViewPlugin plugin)
        {
            // A name already present is ignored, so adding the same plugin twice does not rebuild
            // the tree.
            if (plugins.ContainsKey(plugin.Name)) return;

            plugins[plugin.Name] = plugin;
            AddPluginToView(plugin);
        }

        public void HideViewPlugin(ViewPlugin plugin)
        {
            if (!pluginGui.ContainsKey(plugin.Name)) return;
            var container = pluginGui[plugin.Name];
            container?.HideAll();
            plugin.OnHide();

            if (pluginGui.Values.Any(c => c.Visible)) return;
            
            Visible = false;
        }

        public void ShowViewPlugin(ViewPlugin plugin)
        {
            if (!pluginGui.ContainsKey(plugin.Name)) return;
            var container = pluginGui[plugin.Name];
            container?.ShowAll();
            Visible = true;
            plugin.OnShow();
        }

        /// <summary>
        /// Collects panes in preorder: a pane, then everything under Child1, then Child2, which is
        /// walked by the loop instead of recursion. For three views the list is [root, (B|A)]; a
        /// child that is not a pane ends that branch.
        /// </summary>
        private static void AddPaneAndChildren(Widget possiblePane, ICollection<Paned> list)
        {
            while (true)
            {
                if (!(possiblePane is Paned pane)) break;

                list.Add(pane);
                AddPaneAndChildren(pane.Child1, list);
                possiblePane = pane.Child2;
            }
        }

        protected Paned[] GetListOfPanes()
        {
            var list = new List<Paned>();
            AddPaneAndChildren(mainGui, list);
            return list.ToArray();
        }

        public void SaveLayout()
        {
            if (pluginGui.Count == 0) return;

            AppSettings.Instance.hiddenDockedViews.Clear();

            foreach (var item in pluginGui)
            {
                // A DebugView counts as hidden by its diagnostics button state rather than by its
                // widget's visibility.
                if (plugins[item.Key] is DebugView view)
                {
                    if (!view.DiagnosticsButtonActive)
                        AppSettings.Instance.hiddenDockedViews.Add(item.Key);
                }
                else if (!item.Value.Visible)
                {
                    AppSettings.Instance.hiddenDockedViews.Add(item.Key);
                }
            }

            var panes = GetListOfPanes();
            // Joins positions with commas, for example "250,400"; with no panes the null seed is
            // stored.
            var sizes = panes.Aggregate((string) null,
                (current, pane) => current == null ? pane.Position.ToString() : $"{current},{pane.Position}");

            AppSettings.Instance.dockSizes = sizes;
        }

        public void LoadLayout()
        {
            var atleastOneView = false;
            foreach (var item in pluginGui)
            {
                var isVisible = !AppSettings.Instance.hiddenDockedViews.Contains(item.Key);
                if (isVisible)
                {
                    // A DebugView not listed as hidden is still hidden here and does not count
                    // toward making the box visible.
                    if (item.Key == "DebugView")
                        item.Value.HideAll();
                    else
                    {
                        plugins[item.Key].OnShow();
                        plugins[item.Key].Showing = true;
                        item.Value.ShowAll();
                        atleastOneView = true;
                    }
                }
                else
                {
                    plugins[item.Key].OnHide();
                    item.Value.HideAll();
                }
            }

            Visible = atleastOneView;

            if (string.IsNullOrEmpty(AppSettings.Instance.dockSizes)) return;

            var sizes = AppSettings.Instance.dockSizes.Split(',');
            var panes = GetListOfPanes();
            // Stops at the shorter of the two lists, so a different number of views loads only the
            // leading positions; empty entries keep the pane's current position.
            for (var i = 0; i < panes.Length && i < sizes.Length; i++)
            {
                var pane = panes[i];
                if (!string.IsNullOrEmpty(sizes[i])) pane.Position = int.Parse(sizes[i]);
            }
        }

        private static void RemoveWidgetFromParent(Widget widget)
        {
            var parent = widget?.Parent as Container;
            parent?.Remove(widget);
        }

        /// <summary>
        /// Detaches every plugin's side panel, main panel and toolbar from its parent and clears
        /// both lists, so the same names can be added again.
        /// </summary>
        public void RemoveAll()
        {
            foreach (var plugin in plugins.Values)
            {
                RemoveWidgetFromParent(plugin.getSidePanel());
                RemoveWidgetFromParent(plugin.getMainPanel());
                RemoveWidgetFromParent(plugin.getToolbar());
            }

            plugins.Clear();
            pluginGui.Clear();
        }
    }
}

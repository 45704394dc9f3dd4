/*
 * Shows a scrollable checklist of names. Each entry in fullNames becomes a row holding a check
 * flag, a display name, an optional description and the full name, in the order of the Column
 * enum. SelectedNames reads back the full names of checked rows, and assigning it rebuilds every
 * row from scratch. Toggle clicks, SelectAll and SelectNone flip the flags in place. Display names
 * come from the callback when one is given; otherwise the full name is shown.
 */
using System;
using System.Collections.Generic;
using Gtk;

namespace com.garmevan.console.guiutil
{
    public class SelectionView : ScrolledWindow
    {
        private readonly IList<string> descriptions;
        private readonly IList<string> fullNames;
        public readonly Gtk.ListStore store;
        public readonly TreeView tree;

        private readonly com.garmevan.console.common.IgnoreCaseComparer ignoreCaseComparer =
            new com.garmevan.console.common.IgnoreCaseComparer();

        private readonly GetDisplayNameCallback onGetDisplayName;

        public SelectionView(IList<string> fullNames, List<string> selectedNames, IList<string> descriptions,
            GetDisplayNameCallback onGetDisplayName, string displayNameTitle, string descriptionTitle)
        {
            this.fullNames = fullNames;
            this.descriptions = descriptions;
            this.onGetDisplayName = onGetDisplayName;

            // Column types must line up with the Column enum: a bool, then three strings.
            store = new ListStore(typeof(bool), typeof(string), typeof(string), typeof(string));

            // Runs FillView before the tree exists, which works because filling only touches
            // store.
            SelectedNames = selectedNames;

            tree = new A5TreeView(store) {EnableSearch = false};

            var selectedRenderer = new CellRendererToggle {Activatable = true};
            selectedRenderer.Toggled += OnSelectedToggled;

            var nameRenderer = new CellRendererText();

            var column = new TreeViewColumn();
            column.PackStart(selectedRenderer, false);
            column.SetAttributes(selectedRenderer, "active", (int) Column.Selected);
            column.PackStart(nameRenderer, true);
            column.SetAttributes(nameRenderer, "text", (int) Column.DisplayName);
            column.SortColumnId = (int) Column.DisplayName;
            column.Title = displayNameTitle;
            tree.AppendColumn(column);

            // Without a description title or list, only the name column exists and the headers are
            // hidden.
            if (string.IsNullOrEmpty(descriptionTitle) || descriptions == null)
            {
                tree.HeadersVisible = false;
            }
            else
            {
                tree.AppendColumn(descriptionTitle, new CellRendererText(), "text", (int) Column.Description);
            }

            SetPolicy(PolicyType.Automatic, PolicyType.Automatic);
            ShadowType = ShadowType.EtchedIn;
            Add(tree);
        }

        /// <summary>
        /// Returns full names, not display names, in row order. An empty store yields an empty
        /// list.
        /// </summary>
        public List<string> SelectedNames
        {
            get
            {
                var result = new List<string>();

                TreeIter iter;
                if (store.GetIterFirst(out iter))
                {
                    do
                    {
                        if ((bool) store.GetValue(iter, (int) Column.Selected))
                        {
                            result.Add((string) store.GetValue(iter, (int) Column.FullName));
                        }
                    } while (store.IterNext(ref iter));
                }
                return result;
            }
            set { FillView(value); }
        }

        public void SelectAll()
        {
            SetSelectionForAll(true);
        }

        public void SelectNone()
        {
            SetSelectionForAll(false);
        }

        protected virtual string DoGetDisplayName(string fullName)
        {
            if (onGetDisplayName == null)
            {
                return fullName;
            }
            return onGetDisplayName(fullName);
        }

        protected void FillView(List<string> selectedNames)
        {
            store.Clear();

            if (selectedNames != null)
            {
                // The passed list is sorted in place so each row can be looked up with
                // BinarySearch using ignoreCaseComparer. For fullNames [x, y, z] and selection [z,
                // x], the list becomes [x, z], and rows x and z start checked.
                selectedNames.Sort();
            }

            // descriptions is indexed in step with fullNames, so when given it needs at least as
            // many entries.
            for (var i = 0; i < fullNames.Count; ++i)
            {
                var fullName = fullNames[i];
                string description = null;
                if (descriptions != null)
                {
                    description = descriptions[i];
                }

                var isChecked = selectedNames != null && (selectedNames.BinarySearch(fullName, ignoreCaseComparer) >= 0);
                store.AppendValues(isChecked, DoGetDisplayName(fullName), description, fullName);
            }
        }

        protected void OnSelectedToggled(object sender, ToggledArgs args)
        {
            TreeIter iter;
            TreePath path;

            // args.Path is a path in the tree's current model. If that model is a TreeModelFilter
            // over store, the path is mapped to the matching store row before toggling.
            var filter = tree.Model as TreeModelFilter;
            path = filter != null
                ? filter.ConvertPathToChildPath(new TreePath(args.Path))
                : new TreePath(args.Path);
                /* args.Path - original path from the un-filtered store */


            if (store.GetIter(out iter, path))
            {
                // Flipping the stored flag redraws the toggle through its "active" attribute
                // binding.
                var current = (bool) store.GetValue(iter, (int) Column.Selected);
                store.SetValue(iter, (int) Column.Selected, !current);
            }
        }

        /// <summary>
        /// Walks every row once. On an empty store GetIterFirst fails and nothing happens.
        /// </summary>
        protected void SetSelectionForAll(bool selected)
        {
            TreeIter iter;
            if (store.GetIterFirst(out iter))
            {
                do
                {
                    store.SetValue(iter, (int) Column.Selected, selected);
                } while (store.IterNext(ref iter));
            }
        }

        public enum Column
        {
            Selected,
            DisplayName,
            Description,
            FullName
        }

        public delegate string GetDisplayNameCallback(string fullName);
    }
}

using System;
using Gtk;
using com.garmevan.console.common;

namespace com.garmevan.console.guiutil
{
    /// <summary>
    /// Delegate type for specifying method to call in the CLient when 
    /// Restore Defaults is clicked.
    /// </summary>
    public delegate void RestoreDefaults();

    /// <summary>
    /// Dialog to allow 'record change' of TreeViewColumn.Visible flag 
    /// needed for both the Job log and Job File List. Extends on SaveLayoutDialog
    /// for some common fucntions.
    /// </summary>
    public class TreeViewColumnDialog : SaveLayoutDialog, IWindowLayout
    {
        /// <summary>
        /// The tree view whose columns are listed and toggled directly.
        /// </summary>
        private readonly TreeView _passedTreeView;

        private readonly TreeStore _store;

        /// <summary>
        /// Accept custom TreeViewColumns names & sort order.
        /// </summary>
        public TreeViewColumnDialog(string title, Window parent, TreeView treeView) : base(title, parent,
            new object[] {Stock.Close, ResponseType.Close})
        {
            // default to Ok
            DefaultResponse = ResponseType.Ok;

            _passedTreeView = treeView;

            // Columns: 0 title, 1 visible flag, 2 the TreeViewColumn it controls, or null for rows
            // added with AddRow.
            _store = new TreeStore(typeof(string), typeof(bool), typeof(TreeViewColumn));

            TreeView columnList = new A5TreeView(_store) {EnableSearch = false};

            columnList.AppendColumn(_("Column"), new CellRendererText(), "text", 0).SortColumnId = 0;

            var crtVisible = new CellRendererToggle {Activatable = true};
            crtVisible.Toggled += OnCrtToggled;

            columnList.AppendColumn(_("Visible"), crtVisible, "active", 1).SortColumnId = 1;

            var sw = new ScrolledWindow {columnList};
            VBox.PackStart(sw, true, true, 10);

            CreateRows();

            // Restore defaults Button added at 0, to-the-left of Close
            Button defaults = new Button("Restore Defaults");
            defaults.Clicked += OnRestoreDefaultsClicked;

            ActionArea.PackStart(defaults, true, true, 10);
            ActionArea.ReorderChild(defaults, 0);

            if (!AppSettings.IsLayoutStored(this))
                SetDefaultSize(300, 300);
        }

        ///<summary>
        /// This method supports the IWindowLayout interface. The ScreenID returned
        /// is used as the main key to uniquely identify and store/retrieve from 
        /// config stored on disk.
        /// </summary>
        public string GetWindowID()
        {
            // The key includes the column count, so the same dialog title over tables with
            // different column counts stores separate layouts.
            return string.Format("{0}, {1} columns", Title, _passedTreeView.Columns.Length);
        }


        /// <summary>
        /// Event passes back to caller from END user pressing Restore Defaults.
        /// </summary>
        public event RestoreDefaults OnRestoreDefaults;

        /// <summary>
        /// Return a localized version of the given key.
        /// </summary>
        /// <returns></returns>
        protected new static string _(string key)
        {
            return ResMan.GetString(key);
        }

        private void OnCrtToggled(object o, ToggledArgs args)
        {
            // The toggle flips the store value and the live column together; rows without a column
            // only change the stored flag.
            if (_store.GetIter(out var iter, new TreePath(args.Path)))
            {
                var visible = (bool) _store.GetValue(iter, 1);
                _store.SetValue(iter, 1, !visible);

                var column = (TreeViewColumn) _store.GetValue(iter, 2);
                if (column != null)
                    column.Visible = !visible;
            }
        }

        public bool CustomFields { get; set; }


        #region create rows

        private void CreateRows()
        {
            _store.Clear();

            foreach (var column in _passedTreeView.Columns)
                if (column.Title != string.Empty)
                    _store.AppendValues(column.Title, column.Visible, column);
        }

        #endregion create rows


        #region  ListStore Functions

        ///<summary>
        /// Add a new row to a visible choice of TreeColumns to display (Title, Visible)
        ///</summary>
        public void AddRow(string title, bool value)
        {
            _store.AppendValues(title, value, null);
        }

        ///<summary>
        /// Return the current value of the specified column value (bool).
        ///</summary>
        public bool GetValue(string title)
        {
            // With an empty store the iterator is invalid and GetValue on it fails; callers should
            // have rows before asking.
            _store.GetIterFirst(out var iter);
            do
            {
                if ((string) _store.GetValue(iter, 0) == title)
                    return (bool) _store.GetValue(iter, 1);
            } while (_store.IterNext(ref iter));

            // An unknown title reads as not visible.
            return false;
        }

        #endregion ListStore Functions


        #region Dialog Events

        ///<summary>
        /// Lets the caller restore its default columns, then rebuilds the rows.
        ///</summary>
        private void OnRestoreDefaultsClicked(object sender, EventArgs e)
        {
            // Rows are rebuilt only when a handler exists, since without one the columns did not
            // change.
            if (OnRestoreDefaults != null)
            {
                OnRestoreDefaults();
                CreateRows();
            }
        }

        #endregion Dialog Events
    }
}

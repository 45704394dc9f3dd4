/*
 * Builds a dialog where the user types a search term and picks one row from a caller-supplied
 * ListStore. With accounts set, radio buttons first choose between collections and accounts. The
 * caller's OnSearch handler is wired to both the Search button and the Enter key. SearchText,
 * GroupSearch and ListView expose the entry, radio and list state. SelectObjectOptions separately
 * carries optional header text and a selection mode, defaulting to multiple.
 */
using System;
using Gtk;
using com.garmevan.console.common;

namespace com.garmevan.console.guiutil
{
    public class SearchObjectDialog : OkCancelHelpDialog, IWindowLayout
    {
        private ListStore _model;
        private TreeView _listView;
        private Entry _entSearch;
        private Button _btnSearch;
        private TreeViewColumn textColumn;
        private RadioButton groupRadioBtn;

        public SearchObjectDialog(string title, Window parent, ListStore model, EventHandler OnSearch, bool accounts = false) 
        : base(title, parent)
        {
            SetupComponents(OnSearch, accounts);
            SetupTree(model);
        }

        public TreeView ListView
        {
            get { return _listView; }
        }

        /// <summary>
        /// Only valid for dialogs built with accounts true, because groupRadioBtn is created only
        /// in that branch.
        /// </summary>
        public bool GroupSearch
        {
            get
            {
                return groupRadioBtn.Active;
            }
        }

        public string GetWindowID()
        {
            return Title;
        }

        void SetupComponents(EventHandler OnSearch, bool accounts)
        {
            //------- search
            if (accounts)
            {
                var searchRadioBox = new HBox(false, 1);
                searchRadioBox.PackStart(new Label("Search for:"), false, false, 10);
                groupRadioBtn = new RadioButton("Collections");
                groupRadioBtn.Clicked += GroupRadioBtnOnClicked;
                searchRadioBox.PackStart(groupRadioBtn, false, false, 1);
                // Joining groupRadioBtn's group makes the pair mutually exclusive, so Collections
                // stays active by default and matches the column's initial title.
                RadioButton acctRadioBtn = new RadioButton(groupRadioBtn, "Accounts");
                acctRadioBtn.Active = false;
                searchRadioBox.PackStart(acctRadioBtn, false, false, 1);
                ((Box)VBox).PackStart(searchRadioBox, false, false, 10);
            }
            HBox hbSearch = new HBox();
            _entSearch = new Entry();
            _entSearch.SetSizeRequest(150,-1);
            // Thresholds differ: three characters, as in "abc", enable the button, but Enter
            // starts a search only from four characters on.
            _entSearch.KeyReleaseEvent += (o, args) =>
                                         {
                                             _btnSearch.Sensitive = _entSearch.Text.Length > 2;
                                             if (_entSearch.Text.Length > 3 && args.Event.Key == Gdk.Key.Return)
                                                 OnSearch(o, args);
                                         };
            hbSearch.PackStart(_entSearch);
            _btnSearch = new Button();
            _btnSearch.Label = "Search";
            // Bound to Pressed, so the search starts when the button goes down rather than on
            // release.
            _btnSearch.Pressed += OnSearch;
            _btnSearch.Sensitive = false;
            hbSearch.PackEnd(_btnSearch, false, false, 1);
            hbSearch.BorderWidth = 10;
            ((Box)VBox).PackStart(hbSearch, false, false, 0);
            // OK starts disabled; nothing in this class enables it again.
            m_okBtn.Sensitive = false;
        }

        /// <summary>
        /// Hooked only to the Collections button and reads its Active state, so the column title
        /// follows whichever radio is selected.
        /// </summary>
        private void GroupRadioBtnOnClicked(object sender, EventArgs e)
        {
            if (groupRadioBtn.Active)
            {
                textColumn.Title = "Collections";
            }
            else
            { 
                textColumn.Title = "Accounts";            
            }

        }

        public string SearchText { 
            get{ return _entSearch.Text; }
            set{ _entSearch.Text = value; }
        }

        protected void SetupTree(ListStore model)
        {
            _model = model;
            // Turning off the tree's built-in type-ahead keeps typing for the search in the entry.
            _listView = new A5TreeView(_model) { EnableSearch = false };
            _listView.Selection.Mode = SelectionMode.Single;
            _listView.HeightRequest = 150;

            var textRenderer = new CellRendererText();
            // Sorting and display both use model column 0, so clicking the header sorts by the
            // shown text.
            textColumn = new TreeViewColumn
                             {
                                 Title = "Collections",
                                 SortColumnId = 0
                             };
            textColumn.PackStart(textRenderer, true);
            textColumn.SetAttributes(textRenderer, "text", 0);
            _listView.AppendColumn(textColumn);
            // Activating a row responds Ok directly, even while the OK button is still
            // insensitive.
            _listView.RowActivated += (o, args) =>
            {
                Respond(ResponseType.Ok);
            };

            var sw = new ScrolledWindow() { BorderWidth = 5 };
            sw.SetPolicy(PolicyType.Automatic, PolicyType.Automatic);
            sw.ShadowType = ShadowType.EtchedIn;
            sw.Add(_listView);
            ((Box) VBox).PackEnd(sw, true, true, 0);

            m_okBtn.Show();
            m_cancelBtn.Show();
            m_helpBtn.Show();

            sw.ShowAll();
        }

    }

    
    public class SelectObjectOptions
    {
        public string HeaderImage { get; set; }
        public string HeaderTitle { get; set; }
        public string HeaderBody { get; set; }

        /// <summary>
        /// True as soon as any one of the three header values is non-null.
        /// </summary>
        public bool HasHeader()
        {
            return HeaderImage != null || HeaderTitle != null || HeaderBody != null;
        }
        public Gtk.SelectionMode SelectionMode { get; set; } = Gtk.SelectionMode.Multiple;
    }
}

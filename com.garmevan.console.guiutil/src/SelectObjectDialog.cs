/*
 * Builds a modal picker around a tree view. The constructor fills in default options and adds an
 * optional header of image, bold title and body text. It then adds a scrolling tree over the
 * caller's model and columns, with the selection mode taken from the options. Every text cell is
 * routed through a data function that paints alternating row backgrounds, and the window title
 * doubles as the layout identifier.
 */
using System;
using System.IO;
using com.garmevan.console.common;
using Gdk;
using Gtk;
using Pango;

namespace com.garmevan.console.guiutil
{
    public class SelectObjectDialog : OkCancelHelpDialog, IWindowLayout
    {
        private TreeViewColumn[] _columns;
        private TreeModel _model;
        private TreeView _treeView;

        /// <summary>
        /// The dialog with the treeview which let the user select device/device groups, etc
        /// </summary>
        /// <param name="title"></param>
        /// <param name="parent"></param>
        /// <param name="columns">columns for tree view</param>
        /// <param name="model">The view to be displayed</param>
        /// <param name="options">Additional optional parameters</param>
        public SelectObjectDialog(string title, Gtk.Window parent, TreeViewColumn[] columns, TreeModel model, SelectObjectOptions options = null) : base(title, parent)
        {
            // A null options argument is replaced, so the header and tree setup can read it
            // without null checks.
            options = options ?? new SelectObjectOptions(); //Default selection options, i.e. none at all
            SetupHeader(options);
            SetupTree(columns, model, options.SelectionMode);
        }

        public TreeView treeView
        {
            get { return _treeView; }
        }

        #region IWindowLayout Members

        public string GetWindowID()
        {
            return Title;
        }

        #endregion IWindowLayout Members

        private void SetupHeader(SelectObjectOptions options)
        {
            if (!options.HasHeader())
            {
                return;
            }

            var hbox = new HBox();

            if (options.HeaderImage != null)
            {
                var imageBox = new HBox(false, 0)
                {
                    BorderWidth = 20
                };

                // The image name is resolved against the images folder beside the executable and
                // read synchronously, so a missing file throws out of the constructor. The pixbuf
                // is created at 74 by 47 pixels.
                string imgPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "images", options.HeaderImage);
                var pixbufNative = new Pixbuf(File.ReadAllBytes(imgPath), 74, 47);
                var pixbuf = new Gtk.Image
                {
                    Pixbuf = pixbufNative
                };
                imageBox.PackStart(pixbuf, false, false, 0);
                hbox.PackStart(imageBox);
            }

            // Title and body share one vertical box, title first, both left aligned through Xalign
            // 0. Either one may be absent.
            if (options.HeaderTitle != null || options.HeaderBody != null)
            {
                var vbox = new VBox();

                if (options.HeaderTitle != null)
                {
                    var label = new Label(options.HeaderTitle) { Xalign = 0 };
                    label.ModifyFont(FontDescription.FromString("bold"));
                    vbox.PackStart(label);
                }

                if (options.HeaderBody != null)
                {
                    var label = new Label(options.HeaderBody) { Xalign = 0 };
                    vbox.PackStart(label);
                }
                hbox.PackStart(vbox, false, false, 0);
            }
            hbox.BorderWidth = 10;
            VBox.PackStart(hbox, false, false, 0);
        }

        /// <summary>
        /// Virtual so derived dialogs can lay out the tree differently. The column array must be
        /// non-null because it is iterated directly.
        /// </summary>
        protected virtual void SetupTree(TreeViewColumn[] columns, TreeModel model, SelectionMode selectionMode)
        {
            _columns = columns;
            _model = model;

            // Interactive search is turned off. The 150 pixel height is only a requested size; the
            // scrolled window takes care of extra rows.
            _treeView = new A5TreeView(_model) { EnableSearch = false };
            _treeView.Selection.Mode = selectionMode;
            _treeView.HeightRequest = 150; /* Set preferred height. */

            foreach (var column in _columns) /* Set header columns. */
            {
                _treeView.AppendColumn(column);
            }

            var sw = new ScrolledWindow { BorderWidth = 5 };
            sw.SetPolicy(PolicyType.Automatic, PolicyType.Automatic);
            sw.ShadowType = ShadowType.EtchedIn;
            sw.Add(_treeView);

            var cellFunc = new TreeCellDataFunc(OnGroupSummaryTreeCellDraw);

            // Only CellRendererText cells receive the alternating-row function; toggles, pixbufs
            // and other renderers keep their own drawing.
            foreach (var column in _treeView.Columns)
            {
                var renderers = column.CellRenderers;

                foreach (var renderer in renderers)
                {
                    if (renderer is CellRendererText)
                    {
                        column.SetCellDataFunc(renderer, cellFunc);
                    }
                }
            }

            VBox.PackStart(sw, true, true, 0);
            // The inherited OK, Cancel and Help buttons are shown one by one here, together with
            // the scrolled tree, rather than through a ShowAll on the whole dialog.
            m_okBtn.Show();
            m_cancelBtn.Show();
            m_helpBtn.Show();
            sw.ShowAll();
        }

        private void OnGroupSummaryTreeCellDraw(TreeViewColumn sender, CellRenderer c, TreeModel m, TreeIter i)
        {
            TreeModelHelpers.PaintAlternatingRows(c, m, i);
        }
    }
}

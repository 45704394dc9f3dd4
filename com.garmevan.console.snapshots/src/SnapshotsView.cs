/*
 * Builds and drives a GTK panel that queues account snapshot folders for upload and lists the
 * outcome of each upload. Folders arrive by drag and drop or through the Browse dialog.
 * ProcessFiles scans them on a worker thread through ExtractSnapshot, then adds each new snapshot
 * that has files to the _snapshots queue and the folder tree on the GTK thread. Start hands the
 * queue to SnapshotsImporter, whose per-snapshot completion callback moves rows from the folder
 * tree to the results tree. Status and label text are kept in fields such as _status,
 * _snapshotsInfo and the button captions, and are written to the widgets only when
 * UpdateImportProcess runs. Store changes asked for by worker threads go through OnGtkThread,
 * which blocks until the GTK main loop has run them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using com.garmevan.console.common;
using com.garmevan.console.guiutil;
using Gdk;
using Gtk;
using GLib;
using NLog;
using Action = System.Action;
using Window = Gtk.Window;
using Image = Gtk.Image;

namespace com.garmevan.console.snapshots
{
    /// <summary>
    /// Exposes the finished layout through Container, and runs closeParentWindow when the view
    /// closes itself.
    /// </summary>
    public class SnapshotsView
    {
        /// <summary>
        /// Built from the empty uiXml and checked by Utils.ValidateUIManager in CreateUiWidgets; no
        /// menus or actions are added to it.
        /// </summary>
        private UIManager _uim;
        private readonly Gdk.Color _white = new Color(255, 255, 255);
        private readonly Gdk.Color _orange = new Gdk.Color(229, 103, 0);
        private readonly Window _parent;
        private static readonly string uiXml = "<ui></ui>";
        private Table _container;
        private TreeStore _snapshotFolderStore;
        private TreeStore _importResultsStore;
        private Button _startButton;
        private Button _cancelButton;
        private Label _foldersLabel;
        private Label _statusLabel;
        private Label _snapshotsCompletedLabel;
        private Image _retryImage;
        /// <summary>
        /// Pixbufs loaded by CreateIconSets and keyed by ImageStock name. CreateUiWidgets and
        /// CreateSnapshotFolderTree index it directly, so it has to be filled first.
        /// </summary>
        private Dictionary<string, Pixbuf> _images;
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        private A5TreeView _importResultsTree;
        private TreeView _snapshotFolderTree;
        private static readonly int TreeWidth = 740;
        private static readonly int TreeHeight = 150;
        /// <summary>
        /// Button captions computed by UpdateButtonText and applied to the buttons only in
        /// UpdateImportProcess.
        /// </summary>
        private string _startButtonText;
        private string _cancelButtonText;
        /// <summary>
        /// Text for the folders label, set by the scan, by the count and by upload progress;
        /// UpdateImportProcess shows it inside bold markup.
        /// </summary>
        private string _snapshotsInfo;
        /// <summary>
        /// Last accepted status. SetNewStatus and PauseImport replace it, and UpdateStatusMessage
        /// draws it.
        /// </summary>
        private StatusUpdate _status;
        /// <summary>
        /// Running counts. Total rises for each folder found directly under an account folder, and
        /// Queued rises for each snapshot given an Id. Both drop when a row is removed by hand, and
        /// ClearImportResults replaces the whole object.
        /// </summary>
        private Totals _totals = new Totals();
        /// <summary>
        /// Guards the paired changes to _snapshots and the folder store in AddSnapshotToFoldersTree
        /// and RemoveFromFoldersTree.
        /// </summary>
        private readonly object _foldersSyncLock;
        private bool _importPaused;
        private readonly Action _closeParentWindow;
        /// <summary>
        /// Copied from the last status in UpdateStatusMessage and applied to _retryImage in
        /// UpdateImportProcess.
        /// </summary>
        private bool _retryVisible;
        internal readonly SnapshotsImporter Importer = new SnapshotsImporter();
        /// <summary>
        /// Queue of snapshots waiting for upload or being uploaded, keyed by account GUID and raw
        /// snapshot date; folder tree rows are mapped back to their entries through the same key.
        /// </summary>
        private readonly Dictionary<SnapshotKey, SnapshotImport> _snapshots = new Dictionary<SnapshotKey, SnapshotImport>();
        /// <summary>
        /// Default base colour of a fresh style, used for odd-numbered or unnumbered rows of the
        /// results tree.
        /// </summary>
        private readonly Gdk.Color _normalBackGroundColor = new Gtk.Style().Base(StateType.Normal);
        /// <summary>
        /// Holds one ImportResult per finished snapshot. Error detail rows live only in the results
        /// store, so counts made from this set count each snapshot once.
        /// </summary>
        private readonly HashSet<ImportResult> _results = new HashSet<ImportResult>();
        /// <summary>
        /// Icons are loaded before the widgets that index _images are built. The parent window is
        /// made a drop target in addition to the folder tree, and importer status events are fed to
        /// SetNewStatus.
        /// </summary>
        public SnapshotsView(Window parent, Action closeParentWindow)
        {
            _closeParentWindow = closeParentWindow;
            // Sets the lock object; the field is readonly, so this is its only assignment.
            Interlocked.CompareExchange(ref _foldersSyncLock, new object(), null);
            _parent = parent;
            CreateIconSets();
            CreateUiWidgets();
            SetupDragDrop(_parent);
            Importer.StatusUpdate += SetNewStatus;
        }

        public Table Container => _container;
        internal bool ImportRunning { get; private set; }
        /// <summary>
        /// Set by the two tree builders to undo their columns. CloseWindow calls both, so it must
        /// not run before CreateUiWidgets has built the trees.
        /// </summary>
        private System.Action RemoveSnapshotFoldersTreeColumns { get; set; }
        private System.Action RemoveResultsTreeColumns { get; set; }

        private object FoldersSyncLock => _foldersSyncLock;

        /// <summary>
        /// Status events come from the importer and from the scan thread, so this only stores the
        /// update; it is shown when UpdateImportProcess next runs. Updates marked OnlyWhileRunning
        /// are dropped while no import runs, and an equal status is kept unless ForceUpdate is set.
        /// </summary>
        private void SetNewStatus(object sender, StatusUpdate update)
        {
            if (update.OnlyWhileRunning && !ImportRunning)
            {
                return;
            }
            if (_status != update || update.ForceUpdate)
            {
                if (!string.IsNullOrEmpty(update.Message))
                {
                    logger.Debug(update.Message);
                }
                _status = update;
            }
        }

        /// <summary>
        /// Sets the status label markup from _status and caches whether the retry animation should
        /// show. _status must already be set, which the forced empty status stored at the end of
        /// CreateUiWidgets ensures.
        /// </summary>
        private void UpdateStatusMessage()
        {
            logger.Debug("Status: {0}", _status.Message);
            _statusLabel.ModifyFg(StateType.Active, _orange);
            _statusLabel.Markup = Bold(_status.Message);
            _retryVisible = _status.ShowRetryImage;
        }

        /// <summary>
        /// Refresh pass that copies the cached state into the widgets. Start is enabled only when
        /// snapshots are queued, and an empty queue also ends the running state. While an import
        /// runs, the progress column of each unfinished snapshot is recalculated.
        /// </summary>
        internal void UpdateImportProcess()
        {
            var snapshotMessagesExist = _snapshots.Any();
            _startButton.Sensitive = snapshotMessagesExist;
            if (!snapshotMessagesExist)
            {
                ImportRunning = false;
            }
            _retryImage.Visible = _retryVisible;
            _startButton.Label = _startButtonText;
            _cancelButton.Label = _cancelButtonText;
            _snapshotsCompletedLabel.Markup = UpdateCompletedImportsDisplay();
            UpdateStatusMessage();
            UpdateSnapshotCount();
            _foldersLabel.Markup = Bold(_snapshotsInfo);
            if (ImportRunning)
            {
                _snapshots.Values.Where(import => !import.IsComplete)
                    .ForEach(UpdateFileUploadProgress);
            }
        }

        /// <summary>
        /// Works out progress as a whole percent of bytes sent and writes it to column 2 of the
        /// snapshot's row; for example, 512 of 2048 bytes gives 0.25 * 100 = 25. A zero TotalSize
        /// gives 0 instead of dividing by zero, and a snapshot with no row is skipped.
        /// </summary>
        internal void UpdateFileUploadProgress(SnapshotImport import)
        {
            var percent = import.TotalSize > 0 ? (int) (((float) import.TotalSent/import.TotalSize)*100) : 0;
            var iter = GetSnapshotFromFolderStore(import);
            if (!iter.Equals(default(TreeIter)))
            {
                _snapshotFolderStore.SetValue(iter, 2, percent);
            }
        }

        /// <summary>
        /// Lays the panel out on a 4 by 4 table. The drop hint and Browse button take columns 0-2
        /// of row 0, and the folder tree with its label line takes columns 2-4 of row 0. Start, the
        /// completed label with the results tree, and Close fill rows 1 to 3. A GException from the
        /// UI manager or from widget creation is logged, and the rest of the layout is skipped.
        /// </summary>
        private void CreateUiWidgets()
        {
            _uim = new UIManager();
            try
            {
                _uim.AddUiFromString(uiXml);
                Utils.ValidateUIManager(_uim);
                _container = new Table(4, 4, false);
                var dropLabel = new Label(Properties.Resources.DropFolders);
                var arrow = new Image(_images[ImageStock.ArrowIcon.Name]);
                var browseButton = new Button(Properties.Resources.Browse);
                browseButton.Clicked += BrowseClicked;
                browseButton.SetSizeRequest(70, 27);
                var hBox = new HBox();
                hBox.PackStart(browseButton, false, false, 0);
                hBox.PackStart(arrow, false, false, 0);
                var hHolder = new Alignment(0.5f, 0.5f, 0, 0) {hBox};
                var vBox = new VBox();
                vBox.PackStart(dropLabel, false, false, 5);
                vBox.PackStart(hHolder, false, false, 5);
                var vHolder = new Alignment(0.5f, 0.5f, 0, 0) {vBox};

                _container.Attach(vHolder, 0, 2, 0, 1);
                var snapshotFolderTree = CreateSnapshotFolderTree();
                var containerBox = new VBox();
                containerBox.ModifyBase(StateType.Active, _white);
                containerBox.PackStart(snapshotFolderTree, true, true, 0);
                _foldersLabel = new Label {Justify = Justification.Left, UseMarkup = true};
                _foldersLabel.SetAlignment(0f, 0f);

                _statusLabel = new Label {Justify = Justification.Right, UseMarkup = true};
                _statusLabel.ModifyFg(StateType.Active, _orange);

                hBox = new HBox();
                // The retry image is an animation loaded from the images folder beside the
                // executable, and stays hidden until a status asks for it.
                var retrypixbuf = new PixbufAnimation(Path.Combine(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "images"), ImageStock.Retry.Filename));

                _retryImage = new Image(retrypixbuf) { Visible = false };
                hBox.PackStart(_foldersLabel, false, false, 0);
                hBox.PackEnd(_retryImage, false, false, 0);
                hBox.PackEnd(_statusLabel, false, false, 5);
                containerBox.PackEnd(hBox);

                _container.Attach(containerBox, 2, 4, 0, 1, AttachOptions.Fill, AttachOptions.Fill, 5, 5);

                _startButton = new Button(Properties.Resources.StartImport);
                _startButton.SetSizeRequest(100, 27);
                // Start stays disabled until UpdateImportProcess finds queued snapshots.
                _startButton.Sensitive = false;
                _startButton.Clicked += StartClicked;
                var startHolder = new Alignment(0.5f, 0, 0, 0) {_startButton};
                _container.Attach(startHolder, 2, 4, 1, 2, AttachOptions.Fill, AttachOptions.Fill, 5, 5);

                _snapshotsCompletedLabel = new Label
                                               {Justify = Justification.Left, UseMarkup = true};
                var snapshotsLabelholder = new Alignment(0, 0, 0, 0) { _snapshotsCompletedLabel };

                vBox = new VBox();
                vBox.PackStart(snapshotsLabelholder, false, false, 2);
                var snapshotResultsTree = CreateSnapshotResultsTree();
                vBox.PackStart(snapshotResultsTree, false, false, 0);
                _container.Attach(vBox, 2, 4, 2, 3, AttachOptions.Fill, AttachOptions.Fill,
                    5, 5);
                _cancelButton = new Button(Properties.Resources.Close);
                _cancelButton.Clicked += CancelClicked;
                _cancelButton.SetSizeRequest(70, 27);
                var cancelHolder = new Alignment(1f, 0, 0, 0) {_cancelButton};
                _container.Attach(cancelHolder, 3, 4, 3, 4, AttachOptions.Fill, AttachOptions.Fill, 5, 5);
                _container.Show();
                // Stores an empty, forced status so that _status is set before the first
                // UpdateStatusMessage.
                SetNewStatus(this, new StatusUpdate(string.Empty, false, false, true));

            }
            catch (GException ex)
            {
                logger.ErrorException(string.Format(Properties.Resources.ErrorMessage, ex.Message), ex);
            }
        }

        /// <summary>
        /// Asks before discarding queued snapshots, and closes the parent window if the user goes
        /// ahead.
        /// </summary>
        private void CancelClicked(object sender, EventArgs e)
        {
             CancelImports(true);
        }

        /// <summary>
        /// Returns true when the view was closed and false when the user chose to keep going. With
        /// nothing queued it closes at once. Otherwise the question depends on whether an upload
        /// runs, and only an Ok answer while running, or a Cancel answer while idle, goes on to
        /// cancel the importer and empty the queue.
        /// </summary>
        internal bool CancelImports(bool closeParent)
        {
            if (!_snapshots.Any())
            {
                CloseWindow(closeParent);
                return true;
            }
            string message;
            string secondary;
            string[] responses;
            var noAction = true;
            if (ImportRunning)
            {
                secondary = Properties.Resources.StopUploadAndClose;
                message = Properties.Resources.CancelAllImports;
                responses = new[]
                                    {
                                        Properties.Resources.StopAndClose,
                                        Properties.Resources.ResumeImport
                                    };
                noAction = DialogUtils.ShowDialog(_parent, message, MessageType.Question,
                    responses, secondary) != ResponseType.Ok;

            } else
            {
                secondary = Properties.Resources.DontUploadAndClose;
                message = Properties.Resources.NoSnapshotsUploaded;
                responses = new[]
                                    {
                                        Properties.Resources.Back,
                                        Properties.Resources.Close
                                    };
                noAction = DialogUtils.ShowDialog(_parent, message, MessageType.Question,
                    responses, secondary) != ResponseType.Cancel;
            }
            if (noAction)
            {
                return false;
            }
            // Resets the Start caption so the next refresh shows Start again.
            _startButtonText = Properties.Resources.StartImport;
            Importer.Cancel();
            ImportRunning = false;
            _snapshots.Clear();
            CloseWindow(closeParent);
            return true;
        }

        /// <summary>
        /// Removes the columns of both trees through the delegates saved when they were built, and
        /// runs the parent's close action only when closeParent is true.
        /// </summary>
        private void CloseWindow(bool closeParent = true)
        {
            RemoveSnapshotFoldersTreeColumns();
            RemoveResultsTreeColumns();
            if (closeParent)
            {
                _closeParentWindow();
            }
        }

        /// <summary>
        /// Builds the queue tree. The store columns are: 0 the Id shown as the position, 1 "account
        /// name (GUID)", 2 the upload percent, 3 whether the remove icon shows, 4 the snapshot date
        /// in local time used as progress text, and 5 the raw date folder name used to rebuild the
        /// SnapshotKey. The tree sits in a scrolled window inside a Fixed and a Frame, and accepts
        /// drops as the window does.
        /// </summary>
        private Frame CreateSnapshotFolderTree()
        {
            // Create a model and set it.
            _snapshotFolderStore = new TreeStore(typeof(int), typeof(string), typeof(int), typeof(bool), typeof(string), typeof(string));
            _snapshotFolderTree = new TreeView(_snapshotFolderStore);
            
            var indexCell = new CellRendererText {Xalign = 0f, Width = 20};
            // The attribute names (text, value, visible) come from resources; each one binds a
            // renderer property to a store column.
            var orderColumn = new TreeViewColumn(string.Empty, indexCell, Properties.Resources.text, 0);
            _snapshotFolderTree.AppendColumn(orderColumn);
            
            var folderCell = new CellRendererText {Width = 380};
            var folderColumn = new TreeViewColumn(string.Empty, folderCell, Properties.Resources.text, 1) { Resizable = true };
            _snapshotFolderTree.AppendColumn(folderColumn);

            var folderProgressCell = new CellRendererProgress {Width = 280, Text = string.Empty, Xalign = 0f};
            var progressColumn = new TreeViewColumn(string.Empty, folderProgressCell, Properties.Resources.value, 2) ;
            // The progress bar also shows column 4, the local snapshot date, as its text.
            progressColumn.AddAttribute(folderProgressCell, Properties.Resources.text, 4);
            _snapshotFolderTree.AppendColumn(progressColumn);

            var removePixBuf = new CellRendererPixbuf
                                   {
                                       Pixbuf = _images[ImageStock.RemoveSnapshot.Name],
                                       Xalign = 0f, Width = 20
                                   };
            var removeColumn = new TreeViewColumn(string.Empty, removePixBuf, Properties.Resources.visible, 3);
            _snapshotFolderTree.AppendColumn(removeColumn);

            //save these in order to remove them when switching views
            RemoveSnapshotFoldersTreeColumns = () =>
            {
                _snapshotFolderTree.RemoveColumn(orderColumn);
                _snapshotFolderTree.RemoveColumn(progressColumn);
                _snapshotFolderTree.RemoveColumn(removeColumn);
                _snapshotFolderTree.ButtonPressEvent -= _snapshotFolderTree_ButtonPressEvent;
            };

            _snapshotFolderTree.SetSizeRequest(TreeWidth, TreeHeight);
            _snapshotFolderTree.BorderWidth = 1;
            _snapshotFolderTree.ResizeMode = ResizeMode.Immediate;
            _snapshotFolderTree.HeadersVisible = false;
            _snapshotFolderTree.ModifyBase(StateType.Active, _snapshotFolderTree.Style.White);
            _snapshotFolderTree.ModifyBg(StateType.Active, _snapshotFolderTree.Style.White);
            // Prelight rows are painted orange, so the row under the pointer stands out.
            _snapshotFolderTree.ModifyBase(StateType.Prelight, _orange);
            _snapshotFolderTree.ModifyBg(StateType.Prelight, _orange);
            _snapshotFolderTree.ButtonPressEvent += _snapshotFolderTree_ButtonPressEvent;
            _snapshotFolderTree.Show();
            SetupDragDrop(_snapshotFolderTree);
            var scrolledWindow = new ScrolledWindow {_snapshotFolderTree};
            scrolledWindow.ShadowType = ShadowType.None;
            scrolledWindow.ModifyBg(StateType.Active, _white);
            var layout = new Fixed(){scrolledWindow};
            var order = new Frame(){layout};
            order.ModifyBg(StateType.Active, _white);
            return order;
        }

        /// <summary>
        /// ConnectBefore runs this ahead of the tree view's own click handling. A click on the
        /// remove icon drops that snapshot from the queue unless it is uploading, lowers Total and
        /// Queued by one, and renumbers the remaining rows.
        /// </summary>
        [ConnectBefore]
        private void _snapshotFolderTree_ButtonPressEvent(object sender, ButtonPressEventArgs args)
        {
            TreePath path;
            TreeViewColumn column;
            // Clicks outside any row are ignored.
            if (!_snapshotFolderTree.GetPathAtPos((int)args.Event.X, (int)args.Event.Y, out path, out column))
            {
                return;
            }
            //obviously looking for the pixbuf column but not sure how else to getting it before that
            if (!column.CellRenderers.Any(r => r is CellRendererPixbuf))
            {
                return;
            }
            TreeIter iter;
            _snapshotFolderStore.GetIter(out iter, path);
            // The key is rebuilt from the GUID inside the name text and the raw date in column 5,
            // matching how AddSnapshotToFoldersTree keyed the entry.
            var guid = GetSnapshotGuid(_snapshotFolderStore.GetValue(iter, 1).ToString());
            var date = _snapshotFolderStore.GetValue(iter, 5).ToString();
            var key = new SnapshotKey(guid,date);
            var import = _snapshots[key];
            if (import == null || _snapshots[key].IsRunning)
            {
                return;
            }
            _totals.Total--;
            _totals.Queued--;
            RemoveFromFoldersTree(import);
            UpdateSnapshotCount();
        }

        /// <summary>
        /// Makes a widget a target for folders dragged from a file manager, and gives it focus
        /// while a drag hovers over it.
        /// </summary>
        private void SetupDragDrop(Widget control)
        {
            // GTK's own drag and drop: a file manager drops folders as a list of file URIs.
            Gtk.Drag.DestSet(control, DestDefaults.All, new[] { new TargetEntry("text/uri-list", 0, 0) }, DragAction.Copy);
            control.DragMotion += (sender, e) =>
                                     {
                                         control.HasFocus = true;
                                     };
            control.DragLeave += (sender, e) =>
                                    {
                                        control.HasFocus = false;
                                    };
            control.DragDataReceived += (sender, e) =>
                                       {
                                           // The dropped folders are scanned as the ones picked with Browse.
                                           ProcessFiles(Encoding.UTF8.GetString(e.SelectionData.Data)
                                               .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                                               .Select(uri => new Uri(uri).LocalPath).ToArray());
                                       };
            control.DragDrop += (sender, e) =>
                              {
                              };
            control.DragDataGet += (sender, e) =>
                                 {
                                 };
            control.DragEnd += (sender, e) =>
                             {
                             };
        }

        /// <summary>
        /// Builds the results tree over a one-column store of ImportResult objects, with each
        /// visible column filling its cell from that object through a cell data function. Snapshot
        /// results are top-level rows and their error messages are child rows.
        /// </summary>
        private Frame CreateSnapshotResultsTree()
        {
            _importResultsStore = new TreeStore(typeof (ImportResult));
            _importResultsTree = new A5TreeView(_importResultsStore){RulesHint = true};

            var indexCellTxt = new CellRendererText {Width = 22};
            CellRenderer indexCell = indexCellTxt;
            indexCell.Xalign = 0f;
            var indexColumn = new TreeViewColumn
                                  {
                                      Title = Properties.Resources.No,
                                      MinWidth = 30,
                                      MaxWidth = 30
                                  };
            indexColumn.PackStart(indexCell, true);

            CellRenderer accountCell = new CellRendererText();
            var accountColumn = new TreeViewColumn
                                    {
                                        Title = Properties.Resources.Account, Resizable = true

                                    };
            accountColumn.PackStart(accountCell, true);


            CellRenderer guidCell = new CellRendererText { Width = 210 };
            var guidColumn = new TreeViewColumn
                                 {
                                     Title = Properties.Resources.GUID, 
                                     MinWidth = 210, 
                                     MaxWidth = 210
                                 };
            
            guidColumn.PackStart(guidCell, true);

            CellRenderer dateCell = new CellRendererText { Width = 120 };
            var dateColumn = new TreeViewColumn
                                 {
                                     Title = Properties.Resources.BackupDate,
                                     MinWidth = 120,
                                     MaxWidth = 120
                                 };
            dateColumn.PackStart(dateCell, true);


            CellRenderer resultCell = new CellRendererText { Width = 60 };
            var resultColumn = new TreeViewColumn
                                   {
                                       Title = Properties.Resources.Result,
                                       MinWidth = 60,
                                       MaxWidth = 60
                                   };
            resultColumn.PackStart(resultCell, true);

            indexColumn.SetCellDataFunc(indexCell, RenderIndex);
            accountColumn.SetCellDataFunc(accountCell, RenderAccount);
            guidColumn.SetCellDataFunc(guidCell, RenderGuid);
            dateColumn.SetCellDataFunc(dateCell, RenderDate);
            resultColumn.SetCellDataFunc(resultCell, RenderResult);

            _importResultsTree.AppendColumn(indexColumn);
            _importResultsTree.AppendColumn(accountColumn);
            _importResultsTree.AppendColumn(guidColumn);
            _importResultsTree.AppendColumn(dateColumn);
            _importResultsTree.AppendColumn(resultColumn);
            // Expander arrows for error rows appear in the number column.
            _importResultsTree.ExpanderColumn = indexColumn;

            RemoveResultsTreeColumns = () =>
                                           {
                                               _importResultsTree.RemoveColumn(indexColumn);
                                               _importResultsTree.RemoveColumn(accountColumn);
                                               _importResultsTree.RemoveColumn(guidColumn);
                                               _importResultsTree.RemoveColumn(dateColumn);
                                               _importResultsTree.RemoveColumn(resultColumn);
                                           };
            _importResultsTree.BorderWidth = 1;
            _importResultsTree.SetSizeRequest(TreeWidth, TreeHeight);
            _importResultsTree.ModifyBase(StateType.Active, _importResultsTree.Style.White);
            _importResultsTree.ModifyBg(StateType.Active, _importResultsTree.Style.White);
            _importResultsTree.ShowAll();
            var scrollWindow = new ScrolledWindow {_importResultsTree};
            scrollWindow.ShadowType = ShadowType.None;
            var resultsFrame= new Frame{scrollWindow};
            return resultsFrame;
        }

        /// <summary>
        /// Error child rows leave the number blank but still pass the parent's Id for shading, so
        /// they share their parent's stripe.
        /// </summary>
        private void RenderIndex(TreeViewColumn treeColumn, CellRenderer cell, TreeModel treeModel, TreeIter iter)
        {
            var textCell = cell as CellRendererText;
            var importResult = (ImportResult)treeModel.GetValue(iter, 0);
            if (importResult == null)
            {
                return;
            }
            textCell.Text = importResult.IsErrorMessage ? string.Empty : importResult.Id;
            ColourCell(importResult.Id, textCell);
        }

        /// <summary>
        /// Shades rows whose Id is an even number: "4" gets the grid line colour, while "3" and a
        /// blank Id get the default base. Every render function calls this so that all cells of a
        /// row match.
        /// </summary>
        private void ColourCell(string id, CellRenderer cell)
        {
            if (!string.IsNullOrWhiteSpace(id) && int.Parse(id) % 2 == 0)
            {
                cell.CellBackground = AppSettings.Instance.gridLinesColor;
            } else
            {
                cell.CellBackgroundGdk = _normalBackGroundColor;
            }
        }

        /// <summary>
        /// Text colour is orange while Result is empty or blank, red for an error, and black
        /// otherwise; RenderGuid and RenderDate use the same rule.
        /// </summary>
        private void RenderAccount(TreeViewColumn treeColumn, CellRenderer cell, TreeModel treeModel, TreeIter iter)
        {
            var textCell = cell as CellRendererText;
            var importResult = (ImportResult) treeModel.GetValue(iter, 0);
            if (importResult == null)
            {
                return;
            }
            textCell.Text = importResult.GroupAccountName;
            textCell.Foreground = string.IsNullOrWhiteSpace(importResult.Result) ? Properties.Resources.Orange :
                importResult.HasError ? Properties.Resources.Red : Properties.Resources.Black;
            ColourCell(importResult.Id,textCell);
        }

        private void RenderGuid(TreeViewColumn treeColumn, CellRenderer cell, TreeModel treeModel, TreeIter iter)
        {
            var textCell = cell as CellRendererText;
            var importResult = (ImportResult)treeModel.GetValue(iter, 0);
            if (importResult == null)
            {
                return;
            }
            textCell.Text = importResult.AccountGuid;
            textCell.Foreground = string.IsNullOrWhiteSpace(importResult.Result)? Properties.Resources.Orange : 
                importResult.HasError ? Properties.Resources.Red : Properties.Resources.Black;
            ColourCell(importResult.Id, textCell);
        }

        private void RenderDate(TreeViewColumn treeColumn, CellRenderer cell, TreeModel treeModel, TreeIter iter)
        {
            var textCell = cell as CellRendererText;
            var importResult = (ImportResult)treeModel.GetValue(iter, 0);
            if (importResult == null)
            {
                return;
            }
            textCell.Text = importResult.BackupDate;
            textCell.Foreground = string.IsNullOrWhiteSpace(importResult.Result) ? Properties.Resources.Orange :
                importResult.HasError ? Properties.Resources.Red : Properties.Resources.Black;
            ColourCell(importResult.Id, textCell);
        }

        /// <summary>
        /// The result cell itself is only ever red or black, chosen by HasError.
        /// </summary>
        private void RenderResult(TreeViewColumn treeColumn, CellRenderer cell, TreeModel treeModel, TreeIter iter)
        {
            var importResult = (ImportResult)treeModel.GetValue(iter, 0);
            if (importResult == null)
            {
                return;
            }
            var textCell = cell as CellRendererText;
            textCell.Text = importResult.Result;
            textCell.Foreground = importResult.HasError ? Properties.Resources.Red: Properties.Resources.Black;
            ColourCell(importResult.Id, textCell);
        }

        /// <summary>
        /// Opens a folder chooser and scans the chosen folder only when the Accept response was
        /// returned; the dialog is destroyed either way.
        /// </summary>
        private void BrowseClicked(object sender, EventArgs e)
        {
            int response = 0;
            string[] selectedFiles=null;
            var fcd = new FileChooserDialog(Properties.Resources.SelectSnapshotFolder,
                                                  _parent, FileChooserAction.SelectFolder, new object[]
                                                                                               {
                                                                                                   Properties.Resources.Cancel,
                                                                                                   ResponseType.Cancel,
                                                                                                   Properties.Resources.Open,
                                                                                                   ResponseType.Accept
                                                                                               });

            // The name must be read before Destroy, while the dialog still exists. The chooser
            // picks one folder (no multiple selection), and GTK#'s Filenames frees its list's names
            // twice, so the one Filename is taken.
            response = fcd.Run();
            selectedFiles = new[] { fcd.Filename };
            fcd.Destroy();
            if (response == (int)ResponseType.Accept)
            {
                ProcessFiles(selectedFiles);
            }
        }
        
        /// <summary>
        /// Returns the scan task without waiting for it, so Browse and drops return at once.
        /// </summary>
        private Task ProcessFiles(string[] fileNames)
        {
            // Scanning runs on a worker thread; the stores and the queue are changed on the GTK
            // thread. On-screen labels are refreshed later by UpdateImportProcess.
            return Task.Run(() =>
                                {
                                    _snapshotsInfo = string.Empty;
                                    // Starting a new batch while idle, after the last batch
                                    // finished, first clears the previous results and counts.
                                    if (!ImportRunning && Importer.IsSnapshotBatchComplete)
                                    {
                                        OnGtkThread(ClearImportResults);
                                    }
                                    var snapshots = ParseFoldersForSnapshots(fileNames);
                                    // NoSnapshotsFound is shown only when no snapshot folder was
                                    // counted and the server was reachable.
                                    var message = _totals.Total > 0 || Importer.NoServerConnection
                                                      ? string.Empty
                                                      : Properties.Resources.NoSnapshotsFound;
                                    SetNewStatus(this, new StatusUpdate(message, false, false));
                                    OnGtkThread(() =>
                                    {
                                        // Snapshots already queued under the same key, and
                                        // snapshots without files, are skipped, so dropping a
                                        // folder twice queues it once. Each kept snapshot gets the
                                        // next Queued number as its Id: with 2 already queued, the
                                        // next one becomes 3.
                                        snapshots.Where(i => !_snapshots.Any(kv => kv.Key.Equals(i.Key)) && i.Files.Any()).ForEach(i =>
                                                                  {
                                                                      i.Id = (++_totals.Queued).ToString();
                                                                      i.CompleteAction = ImportComplete;
                                                                      AddSnapshotToFoldersTree(i);
                                                                      // Marks the batch as open, so UpdateSnapshotCount
                                                                      // shows a count rather than ImportComplete.
                                                                      Importer.IsSnapshotBatchComplete = false;
                                                                  });
                                        UpdateButtonText();
                                        UpdateSnapshotCount();
                                    });
                                });
        }

        /// <summary>
        /// Chooses the folders label text. While running, it shows upload progress. For an open
        /// batch, it shows queued plus finished snapshots: 3 queued and 1 result give 4 with the
        /// plural word, 1 gives the singular and 0 an empty label. For a finished batch, it shows
        /// ImportComplete.
        /// </summary>
        private void UpdateSnapshotCount()
        {
            if (ImportRunning)
            {
                UpdateFoldersLabel(_totals);
                return;
            }
            if (!Importer.IsSnapshotBatchComplete)
            {
                int totalCount = _totals.Queued + _results.Count;
                string text = totalCount > 0 ? string.Format(Properties.Resources.SnapshotsFound, 
                            totalCount, totalCount > 1 ? Properties.Resources.Snapshots: Properties.Resources.Snapshot) : string.Empty;
                _snapshotsInfo = text;
                return;
            }
            _snapshotsInfo = Properties.Resources.ImportComplete;
        }

        /// <summary>
        /// Runs only through OnGtkThread, since it empties the results store; it also resets every
        /// count.
        /// </summary>
        private void ClearImportResults()
        {
            _results.Clear();
            _importResultsStore.Clear();
            _totals = new Totals();
        }
        
        private void StartClicked(object sender, EventArgs e)
        {
            ToggleStart();
        }

        /// <summary>
        /// When idle, Start begins uploading the whole queue and marks it running; while running,
        /// the same button pauses or resumes.
        /// </summary>
        private void ToggleStart()
        {
            if (!ImportRunning)
            {
                // Only the completed count restarts; Total and Queued keep counting the batch.
                _totals.Complete = 0;
                ImportRunning = !ImportRunning;
                StartUpload(_snapshots);
                UpdateFoldersLabel(_totals);
                // Clears the pause flag on the operation just returned by Importer.Import.
                _importOperation.Paused = false;
            }
            else
            {
                PauseImport();
            }
            UpdateButtonText();
        }

        /// <summary>
        /// The Start caption is StartImport while idle, PauseImport while running and ResumeImport
        /// while paused. The other button reads Cancel while snapshots are queued and Close once
        /// the queue is empty.
        /// </summary>
        private void UpdateButtonText()
        {
            _startButtonText = ImportRunning
                                   ? (_importPaused
                                          ? Properties.Resources.ResumeImport
                                          : Properties.Resources.PauseImport)
                                   : Properties.Resources.StartImport;
            _cancelButtonText = _snapshots.Any() ? Properties.Resources.Cancel : Properties.Resources.Close;
        }

        /// <summary>
        /// Each call flips the paused state on the importer and here, and writes the status
        /// directly, skipping the filters in SetNewStatus. The Paused text shows while paused, and
        /// an empty status shows after resuming.
        /// </summary>
        private void PauseImport()
        {
            SnapshotsImporter.Pause(_importOperation);
            _importPaused = !_importPaused;
            _status = new StatusUpdate(Bold(_importPaused? Properties.Resources.Paused: string.Empty), true);
        }

        private FileUploadOperationState _importOperation;
        /// <summary>
        /// Any exception from Importer.Import is shown in a dialog instead of reaching the button
        /// handler.
        /// </summary>
        private void StartUpload(IDictionary<SnapshotKey, SnapshotImport> snapshots)
        {
            try
            {
                _importOperation = Importer.Import(snapshots);
            } catch(Exception ex)
            {
                DialogUtils.ShowException(null,ex,"Something unexpected happened while Importing");
            }
        }

        private void ImportComplete(SnapshotImport i)
        {
            // Reindexing is skipped here so that the remaining rows keep their numbers while the
            // upload moves on. The importer calls this from its own thread.
            OnGtkThread(() =>
            {
                // RemoveFromFoldersTree also takes the entry out of _snapshots, which
                // CheckIfAllUploadsAreComplete then tests, so it has to come first.
                RemoveFromFoldersTree(i, false);
                UpdateSnapshotCount();
                AddResultToTreeStore(i);
                CheckIfAllUploadsAreComplete();
            });
        }

        /// <summary>
        /// Runs a change of the lists or the queue, asked for by a worker thread (the scan, the
        /// importer), on the GTK thread, which draws and refreshes them, and waits for it.
        /// </summary>
        private static void OnGtkThread(Action change)
        {
            // Blocks the calling thread until the GTK main loop has run change. An exception from
            // change is rethrown on the calling thread with its original stack trace. Because this
            // waits on the main loop, it must not be called from the GTK thread itself.
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                Gtk.Application.Invoke((sender, e) =>
                {
                    try
                    {
                        change();
                    }
                    catch (Exception x)
                    {
                        error = x;
                    }
                    finally
                    {
                        done.Set();
                    }
                });
                done.Wait();
            }
            if (error != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
            }
        }

        /// <summary>
        /// Adds the finished snapshot's rows to the results. If a top-level result for the same
        /// account GUID and backup date exists and has failed, it is taken out of the store and out
        /// of _results first; a successful earlier result stays next to the new one.
        /// </summary>
        private void AddResultToTreeStore(SnapshotImport import)
        {
            //check if this is a re-upload of a failed snapshot
            var snapshot = GetSnapshotFromResultsStore(import);
            if (!snapshot.Equals(default(TreeIter)))
            {
                var parent = (ImportResult) _importResultsStore.GetValue(snapshot, 0);
                if (parent.HasError)
                {
                    //collapse and remove - we will replace the failed snapshot with the new upload
                    var p = _importResultsStore.GetPath(snapshot);
                    _importResultsTree.CollapseRow(p);
                    _importResultsStore.Remove(ref snapshot);
                    _results.Remove(parent);
                }
            }
            AddResultAndErrorRows(import);
        }

        /// <summary>
        /// Adds the snapshot's result row, then one child row for each semicolon-separated message
        /// in Error, so "a;b" gives two children. Empty pieces are dropped, and the parent is
        /// expanded for each child.
        /// </summary>
        private void AddResultAndErrorRows(SnapshotImport import)
        {
            var row = new ImportResult(import);
            _results.Add(row);
            TreeIter iter = _importResultsStore.AppendValues(row);
            import.Error.Split(new[] {Properties.Resources.SemiColon}, StringSplitOptions.RemoveEmptyEntries).ForEach(
                (error) =>
                    {
                        _importResultsStore.AppendValues(iter, new ImportResult(import.Id, error));
                        _importResultsTree.ExpandRow(_importResultsStore.GetPath(iter), true);
                    });
            _importResultsTree.ExpanderColumn.Expand = true;
        }

        /// <summary>
        /// While a snapshot uploads, the label shows its Id against the Queued count; otherwise the
        /// label is empty.
        /// </summary>
        private void UpdateFoldersLabel(Totals totals)
        {
            _snapshotsInfo = Importer.CurrentSnapshotBeingUploaded != null
                                 ? Bold(string.Format(Properties.Resources.UploadingSnapshotNumber,
                                           Importer.CurrentSnapshotBeingUploaded.Id, totals.Queued))
                                 : string.Empty;

        }

        /// <summary>
        /// Wraps text in Pango bold markup for the labels that use markup; the text is inserted as
        /// it is.
        /// </summary>
        private static string Bold(string text)
        {
            return "<b>" + text + "</b>";
        }

        /// <summary>
        /// Entries leave _snapshots as they finish, so this succeeds once the last one is removed
        /// (All is true for an empty set) or once every remaining entry reports complete. It then
        /// empties the queue, ends the running state and shows UploadComplete.
        /// </summary>
        private void CheckIfAllUploadsAreComplete()
        {
            if (_snapshots.Values.All(s => s.IsComplete))
            {
                _snapshots.Clear();
                ImportRunning = false;
                _snapshotsInfo = Bold(Properties.Resources.UploadComplete);
                UpdateButtonText();
            }
        }

        /// <summary>
        /// Builds the completed label from _results. For example, 3 successes and no failures give
        /// only the successful part, and trailing spaces and semicolons left by the formats are
        /// trimmed. With no results it returns empty bold markup.
        /// </summary>
        private string UpdateCompletedImportsDisplay()
        {
            var results = CalculateTotalsFromResults(_results);
            var display = new StringBuilder();
            if(results.Successful > 0)
            {
                display.Append(string.Format(Properties.Resources.TotalSuccessful, results.Successful));
            }
            if (results.Failed > 0)
            {
                display.Append(string.Format(Properties.Resources.TotalFailed, results.Failed));
            }
            return Bold(display.ToString().TrimEnd(new []{' ', ';'}));
        }

        /// <summary>
        /// Counts each result as complete, and also as either failed or successful.
        /// </summary>
        private static Totals CalculateTotalsFromResults(HashSet<ImportResult> results)
        {
            var totals = new Totals();
            results.ForEach(r =>
                                {
                                    totals.Complete++;
                                    if(r.HasError)
                                    {
                                        totals.Failed++;
                                    } else
                                    {
                                        totals.Successful++;
                                    }
                                });
            return totals;
        }

        /// <summary>
        /// Searches the top-level rows one by one for the row whose column 0, as text, equals
        /// snapshot.Id. It returns the default TreeIter when the store is empty or no row matches,
        /// and callers compare against that.
        /// </summary>
        private TreeIter GetSnapshotFromFolderStore(SnapshotImport snapshot)
        {
                TreeIter iter;
            if (!_snapshotFolderStore.GetIterFirst(out iter))
            {
                return default(TreeIter);
            }
            while (_snapshotFolderStore.GetValue(iter, 0)?.ToString() != snapshot.Id)
            {
                if (!_snapshotFolderStore.IterNext(ref iter))
                {
                    return default(TreeIter);
                }
            }
            return iter;
        }

        /// <summary>
        /// Searches the top-level result rows one by one for a row whose account GUID and custom
        /// backup date match the snapshot's key; an empty store or no match gives the default
        /// TreeIter. The loop also stops on a row that holds no ImportResult.
        /// </summary>
        private TreeIter GetSnapshotFromResultsStore(SnapshotImport snapshot)
        {
            TreeIter iter;
            _importResultsStore.GetIterFirst(out iter);
            ImportResult result = null;
            while (!iter.Equals(default(TreeIter)) &&
                   (result = _importResultsStore.GetValue(iter, 0) as ImportResult) != null &&
                   !snapshot.Key.Equals(result.AccountGuid, result.CustomBackupDate))
            {
                if (!_importResultsStore.IterNext(ref iter))
                {
                    return default(TreeIter);
                }
            }
            return iter;
        }

        /// <summary>
        /// Removes a snapshot's row and its queue entry under FoldersSyncLock, then refreshes the
        /// button captions. When reindex is set, the remaining rows are renumbered; ImportComplete
        /// passes false.
        /// </summary>
        private void RemoveFromFoldersTree(SnapshotImport import, bool reindex=true)
        {
            lock (FoldersSyncLock)
            {
                var iter = GetSnapshotFromFolderStore(import);
                _snapshotFolderStore.Remove(ref iter);
                _snapshots.Remove(import.Key);
                if (reindex)
                {
                    ReIndexSnapshots();
                }
                UpdateButtonText();
            }
        }

        /// <summary>
        /// Queues a snapshot and appends its row under FoldersSyncLock. _snapshots.Add throws on a
        /// key that is already present, which ProcessFiles filters out beforehand.
        /// </summary>
        private void AddSnapshotToFoldersTree(SnapshotImport i)
        {
            lock(FoldersSyncLock)
            {
                // HideRemove hides this row's remove icon. It wraps the store change in
                // OnGtkThread, so it must be called from a thread other than the GTK thread.
                i.HideRemove = () => OnGtkThread(() => _snapshotFolderStore.SetValue(GetSnapshotFromFolderStore(i),3,false));
                _snapshots.Add(i.Key, i);
                // The folder name is read as UTC in CustomDateString format and shown in local
                // time in column 4, while column 5 keeps the name unchanged for the key.
                var dt = DateTime.ParseExact(i.SnapshotDate,
                                             Properties.Resources.CustomDateString,
                                             CultureInfo.InvariantCulture,
                                             DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
                dt = dt.ToLocalTime();
                var date = dt.ToString(CultureInfo.InvariantCulture);
                _snapshotFolderStore.AppendValues(i.Id,string.Format("{0} ({1})",i.GroupAccountName, i.AccountGuid), 0, true, date ,i.SnapshotDate);
                ReIndexSnapshots();
            }
        }

        /// <summary>
        /// Renumbers the top-level rows by walking paths 0, 1, 2 and so on. A running snapshot
        /// keeps its Id, and the rows after it count on from there; complete rows keep theirs, and
        /// other rows take the current offset. With no upload running, three rows become 1, 2 and
        /// 3; if the first row is running as 5, the next two become 6 and 7.
        /// </summary>
        private void ReIndexSnapshots()
        {
            int i = 0;
            var offset = 1;
            TreeIter iter;
            while (_snapshotFolderStore.GetIter(out iter, new TreePath(i.ToString())))
            {
                i++;
                var guid = GetSnapshotGuid(_snapshotFolderStore.GetValue(iter, 1).ToString());
                var date = _snapshotFolderStore.GetValue(iter, 5).ToString();
                var snap = _snapshots[new SnapshotKey(guid, date)];
                if (snap.IsRunning)
                {
                    offset = int.Parse(snap.Id);
                }
                else if (!snap.IsComplete)
                {
                    snap.Id = offset.ToString();
                    _snapshotFolderStore.SetValue(iter, 0, offset);
                }
                offset++;
            }
        }

        /// <summary>
        /// Takes the GUID back out of the column 1 text written as "name (GUID)": it splits on the
        /// SpaceBracket resource, takes the second piece and drops its last character, the closing
        /// bracket. Text without the separator is returned whole.
        /// </summary>
        private string GetSnapshotGuid(string snapshotText)
        {
            if(!snapshotText.Contains(Properties.Resources.SpaceBracket))
            {
                return snapshotText;
            }
            var guid = snapshotText.Split(new [] { Properties.Resources.SpaceBracket }, StringSplitOptions.RemoveEmptyEntries)[1];
            return guid.Substring(0, guid.Length - 1);
        }

        /// <summary>
        /// Scans each dropped or chosen folder with no account yet, and collects the valid
        /// snapshots found beneath them.
        /// </summary>
        private IList<SnapshotImport> ParseFoldersForSnapshots(IEnumerable<string> folders)
        {
            Guid account = new Guid();
            var snapshots = new List<SnapshotImport>();
            folders.ForEach(folder => ExtractSnapshot(folder, null, account, snapshots, false));
            return snapshots;
        }

        /// <summary>
        /// Walks one folder and recurses into its subfolders. With no import yet, a folder named by
        /// a GUID starts an account import whose subfolders are read as dates, and a folder not
        /// named by a GUID is searched further in the same way. Under an account, each subfolder
        /// counts toward Total; one whose name parses as CustomDateString is checked by the
        /// importer and, if valid, becomes a snapshot that collects files from itself and its
        /// subfolders. For example, root/GUID/date/data yields one snapshot holding the files of
        /// date and data.
        /// </summary>
        private void ExtractSnapshot(string folder, SnapshotImport import,
                                          Guid account, ICollection<SnapshotImport> snapshots, bool lookForDate)
        {
            try
            {
                var searchForDate = false;
                if (import == null)
                {
                    logger.Info("Looking for snapshots in {0}", folder);
                    SetNewStatus(this, new StatusUpdate(Properties.Resources.LookingForSnapshots, false, true));
                    if (Guid.TryParse(Path.GetFileName(folder), out account))
                    {
                        import = new SnapshotImport {RootFolder = folder, AccountGuid = account.ToString()};
                        searchForDate = true;
                    }
                } else if (lookForDate)
                {
                    _totals.Total++;
                    var name = Path.GetFileName(folder);
                    DateTime snapDate;
                    if (DateTime.TryParseExact(name, Properties.Resources.CustomDateString, CultureInfo.InvariantCulture,
                                               DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                                               out snapDate))
                    {
                        SetNewStatus(this, new StatusUpdate(Properties.Resources.EvaluatingSnapshotFiles, false, true));
                        import.BackupsDone = Importer.GetBackupsAlreadyDone(import.AccountGuid).value.FirstOrDefault();
                        var snap = new SnapshotImport(import)
                                       {
                                           SnapshotDate = name,
                                       };
                        // A snapshot the importer rejects is not queued, but goes straight into
                        // the results tree.
                        if (Importer.ValidateSnapshot(snap, snapDate))
                        {
                            snap.GetSnapshotFiles(folder, account);
                            snapshots.Add(snap);
                            import = snap;
                        } else
                        {
                            OnGtkThread(() => AddResultToTreeStore(snap));
                        }
                    }
                } else
                {
                    import?.GetSnapshotFiles(folder, account);
                }
                // Every subfolder is searched. searchForDate is true only for the children of an
                // account folder, so deeper folders add files instead.
                Directory.EnumerateDirectories(folder).ToArray()
                    .ForEach(f => ExtractSnapshot(Path.Combine(folder, f), import, account, snapshots, searchForDate));
            }
            catch (Exception ex)
            {
                // A failing folder is logged and ends only that branch of the walk; the rest of
                // the scan goes on.
                logger.WarnException(ex.Message,ex);
            }
        }
        
        /// <summary>
        /// Loads the arrow, remove and retry icons from the images folder beside the executable,
        /// keyed by name; an image that fails to load is left out of _images.
        /// </summary>
        private void CreateIconSets()
        {
            var imagesConst = new[]
            {
                ImageStock.ArrowIcon,
                ImageStock.RemoveSnapshot,
                ImageStock.Retry
            };
            var imagesPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "images");
            _images = new Dictionary<string, Pixbuf>();
            foreach (var imageType in imagesConst)
            {
                try
                {
                    var image = new Pixbuf(File.ReadAllBytes(Path.Combine(imagesPath, imageType.Filename)));
                    _images.Add(imageType.Name, image);
                }
                catch (Exception)
                {
                }

            }
        }
    }
}

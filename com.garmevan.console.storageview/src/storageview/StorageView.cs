/*
 * Builds and drives a notebook view of storage servers: an activation page for account servers,
 * sortable grids of storage and mirror servers, and a summary page holding name-server and
 * file-server panels. getMainPanel builds the notebook on its first call and returns that same
 * notebook afterwards. When the inherited selection changes, SelectedServerChanged hides the
 * panels, shows the ones suited to the selected node's type, fires framework events and restores
 * the remembered page number, which OnNoteBookSwitchPage keeps current. Cell data callbacks format
 * grid cells at draw time, drawing totals rows in grey and turning byte counts into readable
 * sizes. Activating a storage-server row selects and expands the matching node in the side tree.
 */
using System;

using Gtk;

using com.garmevan.console.framework;
using com.garmevan.console.guiutil;
using com.garmevan.console.common;
using com.garmevan.console.storagebase;
using Label = Gtk.Label;
using Widget = Gtk.Widget;

namespace com.garmevan.console.storageview
{
    /// <summary>
    /// Works on inherited state: the side tree store and its root row, the storage and mirror
    /// server stores, the remembered page number, the selected node currentInfo and the framework
    /// context m_context.
    /// </summary>
    public class StorageView : StoragePlatformBase
    {

        #region Private Fields

        /// <summary>
        /// Notebook pages, kept so the Show methods can show and hide them as the selection
        /// changes.
        /// </summary>
        Widget accountServersPage;
        Widget summaryPage;
        Widget storageServerPage;
        Widget mirrorServerPage;
        /// <summary>
        /// Panels inside the summary page; their scrolled windows are shown or hidden separately so
        /// that only one of the two appears for a node.
        /// </summary>
        FileServerPanel fileServerPanel;
        NameServerPanel nameServerPanel;
        ScrolledWindow fsScrolledWindow;
        TreeView storageServerView;
        TreeView mirrorServerView;
        ScrolledWindow ssScrolledWindow;
        ScrolledWindow msScrolledWindow;
        ScrolledWindow nsScrolledWindow;
        /// <summary>
        /// cellCol3 is the saving-percentage column and cellCol4 the all-backups protected-data
        /// column; both are kept so their visibility can be toggled, and OnSizeTreeCellDraw
        /// identifies cellCol3 by reference.
        /// </summary>
        TreeViewColumn cellCol3;
        TreeViewColumn cellCol4;
        /// <summary>
        /// Shows the account server's activation info when an account server is selected.
        /// </summary>
        ActivationDisplay activationFrame;
        #endregion

        #region StoragePlatformBase Members

        /// <summary>
        /// SelectedServerChanged checks m_mainPanel for null to learn whether the notebook has been
        /// built yet.
        /// </summary>
        public override Container getMainPanel()
        {
            if (m_mainPanel == null)
            {
                m_mainPanel = CreateMainPanel();
            }
            return m_mainPanel;
        }

        Container CreateMainPanel()
        {
            // Pages are appended in this order, giving index 0 account servers, 1 storage servers,
            // 2 mirror servers and 3 summary; OnNoteBookSwitchPage depends on index 2.
            Notebook nb = new Notebook();
            accountServersPage = CreateAccountServersPanel();
            nb.AppendPage(accountServersPage, new Label("Summary"));
            storageServerPage = CreateStorageServersPanel(DoesAccountServerSupportStoragePools());
            nb.AppendPage(storageServerPage, new Label("StorageServers"));
            mirrorServerPage = CreateMirrorServersPanel();
            nb.AppendPage(mirrorServerPage, new Label("MirrorServers"));
            summaryPage = CreateSummaryPanel();
            nb.AppendPage(summaryPage, new Label("Summary"));
            // ShowAll makes every child visible, so the two summary panels are hidden after it;
            // their fields are set by CreateSummaryPanel, which must run before this point.
            nb.ShowAll();
            nsScrolledWindow.Hide();
            fsScrolledWindow.Hide();

            // The side tree's root row is expanded only on the first build.
            if (!autoloaded)
            {
                ExpandTreeRow(store.GetPath(rootIter));
                autoloaded = true;
            }
            // The handler is attached after the pages are built, so page changes during
            // construction never reach it; after a refresh the notebook returns to the remembered
            // page.
            nb.SwitchPage += OnNoteBookSwitchPage;
            Refreshed += (sender, e) => { nb.CurrentPage = currentPageNumber; };
            return nb;
        }

        private void OnNoteBookSwitchPage(object o, SwitchPageArgs args)
        {
            // Remembers the shown page so SelectedServerChanged and the Refreshed handler can
            // return to it.
            currentPageNumber = (int)args.PageNum;

            // Page 2 is the mirror servers page in the order built above; mirror servers load
            // only when their store has no first row, so a filled store is not reloaded.
            if (args.PageNum == 2 && !mirrorServerStore.GetIterFirst(out TreeIter _))
            {
                LoadMirrorServers();
            }
        }

        Widget CreateAccountServersPanel()
        {
            // The activation display is packed without expanding or filling, then wrapped in a
            // scrollable viewport.
            HBox hbox = new HBox();
            VBox topPanel = new VBox();

            activationFrame = new ActivationDisplay();
            topPanel.PackStart(activationFrame, false, false, 0);
            hbox.PackStart(topPanel, false, false, 0);

            ScrolledWindow w = CreateScrolledWindow(hbox);
            return w;
        }

        Widget CreateSummaryPanel()
        {
            // Both panels are stacked here; which one is visible is decided for each selected
            // node.
            VBox settingsPanel = new VBox();
            settingsPanel.PackStart(CreateNameServerPanel());
            settingsPanel.PackStart(CreateFileServerPanel());
            return settingsPanel;
        }

        /// <summary>
        /// Builds the storage server grid; showPoolColumn adds a Storage Pool column for model
        /// column 21, and when it is false that column is left out.
        /// </summary>
        Widget CreateStorageServersPanel(bool showPoolColumn)
        {
            VBox vbox = new VBox();

            this.storageServerView = new A5TreeView(StorageServerStore);

            storageServerView.EnableSearch = false;

            // rendererText1 and rendererText2 are each shared by several columns; GTK applies each
            // column's text attribute before calling its data function, so the cell text always
            // comes from that column's own model index.
            var rendererText1 = new Gtk.CellRendererText();
            TreeViewColumn col;
            // Address also uses OnSizeTreeCellDraw: an address does not parse as a number, so it
            // is left-aligned and, on normal rows, drawn black.
            col = new TreeViewColumn(" Address  ", rendererText1, "text", 2)
            {
                Resizable = true,
                Alignment = 0.0f,
                SortColumnId = 2
            };
            col.SetCellDataFunc(rendererText1, OnSizeTreeCellDraw);
            storageServerView.AppendColumn(col);

            var rendererText2 = new Gtk.CellRendererText();
            col = new TreeViewColumn("  Online  ", rendererText2, "text", 3)
            {
                Resizable = true,
                Alignment = 0.5f
            };
            col.SetCellDataFunc(rendererText2, OnOnlineTreeCellDraw);
            col.SortColumnId = 3;
            storageServerView.AppendColumn(col);

            // This right alignment is overridden for each cell by OnSizeTreeCellDraw, which sets
            // Xalign on every draw.
            rendererText1.Xalign = 1.0f;
            col = new TreeViewColumn("  Disk Size  ", rendererText1, "text", 4)
            {
                Alignment = 0.5f
            };
            col.SetCellDataFunc(rendererText1, OnSizeTreeCellDraw);
            col.Resizable = true;
            col.SortColumnId = 4;
            storageServerView.AppendColumn(col);


            col = new TreeViewColumn("  Free Space  ", rendererText1, "text", 5);
            col.SetCellDataFunc(rendererText1, OnSizeTreeCellDraw);
            col.Resizable = true;
            col.Alignment = 0.5f;
            col.SortColumnId = 5;
            storageServerView.AppendColumn(col);

            // The usage bar takes its value from model column 6 through DiskSpace rather than
            // through an attribute.
            CellRendererProgress pRenderer = new CellRendererProgress();
            col = new TreeViewColumn("  Disk Usage  ", pRenderer);
            col.SetCellDataFunc(pRenderer, DiskSpace);
            col.Reorderable = true;
            col.Resizable = true;
            col.Alignment = 0.5f;
            col.MinWidth = 100;
            col.SortColumnId = 6;
            storageServerView.AppendColumn(col);


            col = new TreeViewColumn("  On Disk  ", rendererText1, "text", 9)
            {
                Resizable = true,
                Alignment = 0.5f
            }; 
            col.SetCellDataFunc(rendererText1, OnSizeTreeCellDraw);
            col.SortColumnId = 9;
            storageServerView.AppendColumn(col);


            col = new TreeViewColumn("  Data Protected\n  (last backup) ", rendererText1, "text", 11)
            {
                Resizable = true,
                Alignment = 0.5f
            }; 
            col.SetCellDataFunc(rendererText1, OnSizeTreeCellDraw);
            col.SortColumnId = 11;
            storageServerView.AppendColumn(col);

            // Visibility of this column is set in HideUnknownFields.
            cellCol4 = new TreeViewColumn("  Data Protected\n  (all backups) ", rendererText1, "text", 12)
            {
                Resizable = true,
                Alignment = 0.5f
            }; 
            cellCol4.SetCellDataFunc(rendererText1, OnSizeTreeCellDraw);
            cellCol4.SortColumnId = 12;
            storageServerView.AppendColumn(cellCol4);

            // Percentage column: its visibility follows the display-percentages setting, it has no
            // sort id, and OnSizeTreeCellDraw replaces its text with the decimal from model column
            // 17.
            cellCol3 = new TreeViewColumn("  Saving  %", rendererText1, "text", 17)
            {
                Resizable = true,
                Alignment = 0.5f,
                Visible = AppSettings.Instance.displayStoragePercentages
            };
            cellCol3.SetCellDataFunc(rendererText1, OnSizeTreeCellDraw);
            storageServerView.AppendColumn(cellCol3);

            col = new TreeViewColumn("  Saving  ", rendererText1, "text", 18)
            {
                Resizable = true,
                Alignment = 0.5f
            };
            col.SetCellDataFunc(rendererText1, OnSizeTreeCellDraw);
            col.SortColumnId = 18;
            storageServerView.AppendColumn(col);

            // AppendColumn with attributes creates and returns the column, so it can be styled
            // afterwards.
            col = storageServerView.AppendColumn("  Server Locked  ", rendererText2, "text", 19);
            col.Alignment = 0.5f;
            col.SortColumnId = 19;
            col.SetCellDataFunc(rendererText2, OnTrueFalseCellDraw);

            col = new TreeViewColumn(" Version  ", rendererText1, "text", 20)
            {
                Resizable = true,
                Alignment = 0.0f,
                SortColumnId = 20
            };

            col.SetCellDataFunc(rendererText1, OnSizeTreeCellDraw);
            storageServerView.AppendColumn(col);

            if (showPoolColumn)
            {

                col = storageServerView.AppendColumn("  Storage Pool  ", rendererText2, "text", 21);
                col.Resizable = true;
                col.Alignment = 0.5f;
                col.SortColumnId = 21;
                col.SetCellDataFunc(rendererText2, OnSizeTreeCellDraw);
            }

            col = storageServerView.AppendColumn("  MirrorServer  ", rendererText2, "text", 22);
            col.Resizable = true;
            col.Alignment = 0.5f;
            col.SortColumnId = 22;
            col.SetCellDataFunc(rendererText2, OnSizeTreeCellDraw);

            var cellText3 = new Gtk.CellRendererText();
            // Untitled, fixed-size column with a header that cannot be clicked; it shows model
            // column 23 with no data function.
            var col_3 = new TreeViewColumn("", cellText3, "text", 23)
            {
                Resizable = false,
                Clickable = false
            };
            storageServerView.AppendColumn(col_3);
            // Activating a row jumps to that server in the side tree; releasing the right mouse
            // button opens the popup menu.
            storageServerView.RowActivated += new RowActivatedHandler(OnStorageServerActivated);
            storageServerView.ButtonReleaseEvent += OnStorageTreeButtonRelease;
            ssScrolledWindow = new ScrolledWindow()
            {
                ShadowType = ShadowType.In
            };
            ssScrolledWindow.SetPolicy(PolicyType.Automatic, PolicyType.Automatic);
            ssScrolledWindow.Add(storageServerView);
            vbox.PackStart(ssScrolledWindow);

            return vbox;
        }

        /// <summary>
        /// Finds the side tree node whose ServerInfo.IpPort equals the activated row's address
        /// text, expands the tree down to it and selects it, then loads it through ExpandTreeRow.
        /// Any exception ends the handler silently.
        /// </summary>
        void OnStorageServerActivated(object o, RowActivatedArgs args)
        {
            try
            {
                storageServerView.Selection.GetSelected(out TreeModel model, out TreeIter iter);
                // An empty iterator means no row is selected.
                if (iter.Equals(TreeIter.Zero))
                {
                    return;
                }

                string server = (string)model.GetValue(iter, 2);
                TreePath found = null;
                if (store != null)
                {
                    store.Foreach(delegate (TreeModel m, TreePath p, TreeIter i)
                    {
                        ServerInfo info = (ServerInfo)m.GetValue(i, 2);
                        if (info != null && info.IpPort == server)
                        {
                            TreePath path = m.GetPath(i);
                            sideTree.ExpandToPath(path);
                            sideTree.Selection.SelectIter(i);
                            found = path;
                            // Returning true stops Foreach at the first match, so if addresses
                            // repeat, only the first node in tree order is selected.
                            return true;
                        }
                        return false;
                    }
                    );
                }
                // The selected node is loaded and shown as a click on it would, once the walk is
                // over (loading may add child rows).
                if (found != null)
                {
                    ExpandTreeRow(found);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The mirror grid follows the storage grid's layout but uses model columns 2 to 10: On
        /// Disk 7, Version 8, StorageServer 9 and an untitled column 10.
        /// </summary>
        Widget CreateMirrorServersPanel()
        {
            VBox vbox = new VBox();

            mirrorServerView = new A5TreeView(MirrorServerStore);

            mirrorServerView.EnableSearch = false;

            var rendererText1 = new Gtk.CellRendererText();
            TreeViewColumn col;
            col = new TreeViewColumn(" Address  ", rendererText1, "text", 2)
            {
                Resizable = true,
                Alignment = 0.0f,
                SortColumnId = 2
            };
            col.SetCellDataFunc(rendererText1, OnSizeTreeCellDraw);
            mirrorServerView.AppendColumn(col);

            var rendererText2 = new Gtk.CellRendererText();
            col = new TreeViewColumn("  Online  ", rendererText2, "text", 3)
            {
                Resizable = true,
                Alignment = 0.5f
            };
            col.SetCellDataFunc(rendererText2, OnOnlineTreeCellDraw);
            col.SortColumnId = 3;
            mirrorServerView.AppendColumn(col);

            rendererText1.Xalign = 1.0f;
            col = new TreeViewColumn("  Disk Size  ", rendererText1, "text", 4)
            {
                Alignment = 0.5f
            };
            col.SetCellDataFunc(rendererText1, OnSizeTreeCellDraw);
            col.Resizable = true;
            col.SortColumnId = 4;
            mirrorServerView.AppendColumn(col);


            col = new TreeViewColumn("  Free Space  ", rendererText1, "text", 5);
            col.SetCellDataFunc(rendererText1, OnSizeTreeCellDraw);
            col.Resizable = true;
            col.Alignment = 0.5f;
            col.SortColumnId = 5;
            mirrorServerView.AppendColumn(col);

            CellRendererProgress pRenderer = new CellRendererProgress();
            col = new TreeViewColumn("  Disk Usage  ", pRenderer);
            col.SetCellDataFunc(pRenderer, DiskSpace);
            col.Reorderable = true;
            col.Resizable = true;
            col.Alignment = 0.5f;
            col.MinWidth = 100;
            col.SortColumnId = 6;
            mirrorServerView.AppendColumn(col);


            col = new TreeViewColumn("  On Disk  ", rendererText1, "text", 7)
            {
                Resizable = true,
                Alignment = 0.5f
            };
            col.SetCellDataFunc(rendererText1, OnSizeTreeCellDraw);
            col.SortColumnId = 7;
            mirrorServerView.AppendColumn(col);
            
            col = new TreeViewColumn(" Version  ", rendererText1, "text", 8)
            {
                Resizable = true,
                Alignment = 0.0f,
                SortColumnId = 8
            };

            col.SetCellDataFunc(rendererText1, OnSizeTreeCellDraw);
            mirrorServerView.AppendColumn(col);


            col = new TreeViewColumn("  StorageServer  ", rendererText1, "text", 9)
            {
                Resizable = true,
                Alignment = 0.5f
            };
            col.SetCellDataFunc(rendererText1, OnSizeTreeCellDraw);
            col.SortColumnId = 9;
            mirrorServerView.AppendColumn(col);
            
            var cellText3 = new Gtk.CellRendererText();
            var col_3 = new TreeViewColumn("", cellText3, "text", 10)
            {
                Resizable = false,
                Clickable = false
            };
            mirrorServerView.AppendColumn(col_3);
            msScrolledWindow = new ScrolledWindow()
            {
                ShadowType = ShadowType.In
            };
            msScrolledWindow.SetPolicy(PolicyType.Automatic, PolicyType.Automatic);
            msScrolledWindow.Add(mirrorServerView);
            vbox.PackStart(msScrolledWindow);

            return vbox;
        }

        /// <summary>
        /// The all-backups protected-size column is shown only when ShowProtectedSizeAll is true.
        /// </summary>
        protected override void HideUnknownFields()
        {
            cellCol4.Visible = ShowProtectedSizeAll;
        }

        private void OnStorageTreeButtonRelease(object o, ButtonReleaseEventArgs args)
        {
            // Check to see if the button pressed was the right mouse button
            // If it was then activate pop-up context menu
            if (args.Event.Button == 3)
            {
                // The menu is looked up in the UI manager by path; if none is found, nothing pops
                // up.
                Menu menu = (Menu)uim.GetWidget("/StorageInfoPopup");
                menu?.Popup(null, null, null, 0, args.Event.Time);
            }
        }

        /// <summary>
        /// A negative usage value in model column 6 hides the bar, so -1 gives an empty cell while
        /// 42 draws a bar at 42; GTK's progress renderer reads Value as a percentage from 0 to 100.
        /// </summary>
        static void DiskSpace(TreeViewColumn tree_column, CellRenderer cell, TreeModel tree_model, TreeIter iter)
        {
            int diskSpace = (int)tree_model.GetValue(iter, 6);
            cell.Visible = diskSpace >= 0;
            if (diskSpace >= 0)
            {
                ((CellRendererProgress)cell).Value = diskSpace;
            }
        }

        /// <summary>
        /// Formats a text cell at draw time. Text already holds the model value for the column, so
        /// it is parsed here: a whole number such as 1048576 is replaced by
        /// ByteFormatter.BytesToString's text, and anything else stays as it is and is
        /// left-aligned. Totals rows get a grey background, white text and a blank percentage cell;
        /// other rows get a white background, a byte-based colour from BytesToColor, and black for
        /// text that is not a number.
        /// </summary>
        void OnSizeTreeCellDraw(TreeViewColumn sender, CellRenderer cell, TreeModel m, TreeIter iter)
        {
            if (!(cell is CellRendererText t))
            {
                return;
            }
            t.Xalign = 1.0f;
            if (IsTotalsRow(m, iter))
            {
                t.CellBackground = "#7F7F7F";
                t.Foreground = "#FFFFFF";
                // Clearing the percentage text first makes the parse below fail, so the totals
                // cell stays empty and left-aligned.
                if (sender == cellCol3)
                {
                    t.Text = string.Empty;
                }

                if (long.TryParse(t.Text, out long lVal))
                {
                    t.Text = ByteFormatter.BytesToString(lVal);
                    t.Xalign = 1.0f;
                }
                else
                {
                    t.Xalign = 0.0f;
                }
            }
            else
            {
                t.CellBackground = "#FFFFFF";
                if (sender == cellCol3)
                {
                    // The percentage comes from the model rather than from the cell text; for
                    // example 12.5 becomes "12.50%", using the current culture's separators.
                    var percentValue = (decimal)m.GetValue(iter, 17);
                    t.Foreground = "#000000";
                    t.Text = percentValue.ToString("N2") + "%";
                }
                else
                {
                    if (long.TryParse(t.Text, out long lVal))
                    {
                        t.Text = ByteFormatter.BytesToString(lVal);
                        t.Foreground = ByteFormatter.BytesToColor(lVal);
                    }
                    else
                    {
                        t.Foreground = "#000000";
                        t.Xalign = 0.0f;
                    }
                }
            }

            t.Yalign = sender.Title == "  StorageServers  " ? 0.0f : 0.5f;
        }


        /// <summary>
        /// Only totals rows are changed, to a grey, empty cell; other rows keep the model text.
        /// </summary>
        static void OnTrueFalseCellDraw(TreeViewColumn sender, CellRenderer cell, TreeModel m, TreeIter iter)
        {
            if (!(cell is CellRendererText t))
            {
                return;
            }

            if (IsTotalsRow(m, iter))
            {
                t.CellBackground = "#7F7F7F";
                t.Text = string.Empty;
            }
        }

        /// <summary>
        /// Only the exact text FALSE counts as offline and gets a red background; any other text,
        /// an empty one included, is shown as Online.
        /// </summary>
        void OnOnlineTreeCellDraw(TreeViewColumn sender, CellRenderer cell, TreeModel m, TreeIter iter)
        {
            if (!(cell is CellRendererText t))
            {
                return;
            }

            if (IsTotalsRow(m, iter))
            {
                t.CellBackground = "#7F7F7F";
                t.Text = string.Empty;
                return;
            }

            if (t.Text == "FALSE")
            {
                t.Text = "Offline";
                cell.CellBackground = "#FF0000";
            }
            else
            {
                t.Text = "Online";
                cell.CellBackground = "#FFFFFF";
            }
        }

        /// <summary>
        /// Places a widget that does not scroll by itself in a Viewport, paints the viewport's base
        /// and background with the default style's normal base colour, and puts it in a
        /// ScrolledWindow.
        /// </summary>
        static ScrolledWindow CreateScrolledWindow(Widget scrollee)
        {

            Viewport view = new Viewport()
            {
                ShadowType = ShadowType.None
            };
            view.Add(scrollee);
            view.ModifyBase(StateType.Normal, Widget.DefaultStyle.Base(StateType.Normal));
            view.ModifyBg(StateType.Normal, Widget.DefaultStyle.Base(StateType.Normal));
            ScrolledWindow retVal = new ScrolledWindow();
            retVal.Add(view);
            return retVal;
        }

        Widget CreateNameServerPanel()
        {
            nameServerPanel = new NameServerPanel();
            nsScrolledWindow = CreateScrolledWindow(nameServerPanel);
            return nsScrolledWindow;
        }

        Widget CreateFileServerPanel()
        {
            fileServerPanel = new FileServerPanel();
            fsScrolledWindow = CreateScrolledWindow(fileServerPanel);
            return fsScrolledWindow;
        }

        #endregion

        #region Private Methods
        /// <summary>
        /// The methods below each show one page and hide the others; mirrorServerPage is
        /// null-checked, while the other pages are used directly.
        /// </summary>
        private void ShowAccountServersSummary()
        {
            accountServersPage.Show();
            summaryPage.Hide();
            mirrorServerPage?.Hide();
            storageServerPage.Hide();
            fsScrolledWindow.Hide();
        }

        /// <summary>
        /// Name-server nodes show the summary page with only the name-server panel; info is cast
        /// with as, so a node of another class is passed on as null.
        /// </summary>
        void ShowAccountServerSummary(ServerInfo info)
        {
            accountServersPage.Hide();
            summaryPage.Show();
            mirrorServerPage?.Hide();
            storageServerPage.Hide();
            AccountServerInfo asinfo = info as AccountServerInfo;
            nsScrolledWindow.ShowAll();
            nameServerPanel.Show(asinfo);
            fsScrolledWindow.Hide();
        }
        
        /// <summary>
        /// File and mirror server nodes show the file-server panel. For a mirror server,
        /// IsMirrorUser is checked first and leads to ShowUnavailable(false); failing that,
        /// HideLogs leads to ShowUnavailable(true); in all other cases ShowUnavailable is not
        /// called.
        /// </summary>
        void ShowFileServerSummary(ServerInfo info)
        {
            accountServersPage.Hide();
            summaryPage.Show();
            mirrorServerPage?.Hide();
            storageServerPage.Hide();
            StorageServerInfo osinfo = info as StorageServerInfo;
            fsScrolledWindow.ShowAll();
            fileServerPanel.Show(osinfo);
            if (info.Type == NodeType.MIRROR_SERVER && info.IsMirrorUser == true)
            {
                fileServerPanel.ServerInfoFrame.ShowUnavailable(false);
            }
            else if (info.Type == NodeType.MIRROR_SERVER && info.HideLogs == true)
            {
                fileServerPanel.ServerInfoFrame.ShowUnavailable(true);
            }
            nsScrolledWindow.Hide();
        }

        /// <summary>
        /// Tape servers reuse the file-server panel, passing it a TapeServerInfo.
        /// </summary>
        void ShowTapeServerSummary(ServerInfo info)
        {
            accountServersPage.Hide();
            summaryPage.Show();
            mirrorServerPage?.Hide();
            storageServerPage.Hide();
            TapeServerInfo tsinfo = info as TapeServerInfo;
            fileServerPanel.Show(tsinfo);
            fsScrolledWindow.ShowAll();
            nsScrolledWindow.Hide();
        }

        private void ShowStorageServers()
        {
            accountServersPage.Hide();
            storageServerPage.Show();
            Version serverVersion = new Version(AccountServerManager.Instance.ActiveServer.Version);
            if (mirrorServerPage != null && serverVersion > new Version("7.13.0.0"))
            {
                mirrorServerPage.Show();
            }
        }

        /// <summary>
        /// Hides the summary, storage and, on newer servers, mirror pages. Hiding the shown page
        /// can make the notebook switch pages and run OnNoteBookSwitchPage, so currentPageNumber is
        /// saved first and put back afterwards.
        /// </summary>
        private void HideAllPanels()
        {
            int page = currentPageNumber;
            summaryPage.Hide();
            storageServerPage.Hide();
            Version serverVersion = new Version(AccountServerManager.Instance.ActiveServer.Version);
            if (mirrorServerPage != null && serverVersion > new Version("7.13.0.0"))
            {
                mirrorServerPage.Hide();
            }
            currentPageNumber = page;
        }

        #endregion

        #region Public Methods
        /// <summary>
        /// Runs when the selected node changes: hides the pages, shows those suited to
        /// currentInfo.Type, fires QueryReport for file, mirror and name-server nodes and
        /// ServerSelectionChanged for every node, then reselects the remembered page if the
        /// notebook exists.
        /// </summary>
        protected override void SelectedServerChanged()
        {
            HideAllPanels();
            // This check stands apart from the chain below; ACCOUNTSERVER matches none of that
            // chain's branches.
            if (currentInfo.Type == NodeType.ACCOUNTSERVER)
            {
                activationFrame.Show(_accountServerInfo.ActivationInfo);
                ShowAccountServersSummary();
            }
            if (currentInfo.Type == NodeType.STORAGE_SERVER)
            {
                ShowStorageServers();
            }
            else if (currentInfo.Type == NodeType.HYBRID_NAMESERVER ||
                currentInfo.Type == NodeType.NAMESERVER ||
                currentInfo.Type == NodeType.STANDALONE_NAMESERVER)
            {
                ShowAccountServerSummary(currentInfo);
            }
            else if (currentInfo.Type == NodeType.FILESERVER ||
                currentInfo.Type == NodeType.MIRROR_SERVER)
            {
                ShowFileServerSummary(currentInfo);
            }
            else if (currentInfo.Type == NodeType.FC ||
                     currentInfo.Type == NodeType.S3GATEWAY ||
                     currentInfo.Type == NodeType.STORAGE_POOL)
            {
                // FC, S3 gateway and storage pool nodes share the storage server grid.
                ShowStorageServers();
            }
            else if (currentInfo.Type == NodeType.TAPESERVER)
            {
                ShowTapeServerSummary(currentInfo);
            }
            if (currentInfo.Type == NodeType.FILESERVER ||
                currentInfo.Type == NodeType.MIRROR_SERVER ||
                currentInfo.Type == NodeType.HYBRID_NAMESERVER ||
                currentInfo.Type == NodeType.STANDALONE_NAMESERVER ||
                currentInfo.Type == NodeType.NAMESERVER)
            {
                m_context.FireFrameworkEvent(new FrameworkEventArgs(currentInfo, FrameworkEventId.QueryReport));
            }

            m_context.FireFrameworkEvent(new FrameworkEventArgs(currentInfo, FrameworkEventId.ServerSelectionChanged));
            // Before the notebook is built there is no page to restore; without this return, the
            // getMainPanel call below would build it.
            if (m_mainPanel == null)
            {
                return;
            }

            if (!(getMainPanel() is Notebook nb))
            {
                throw new InvalidOperationException("Could not find a MainPanel in StorageView");
            }
            // Returns the notebook to the page remembered before the panels were hidden.
            nb.CurrentPage = currentPageNumber;
        }

        /// <summary>
        /// Applies the base handling, then sets the percentage column's visibility from the current
        /// setting.
        /// </summary>
        protected override void OnShowPercentages(object sender, EventArgs args)
        {
            base.OnShowPercentages(sender, args);
            cellCol3.Visible = AppSettings.Instance.displayStoragePercentages;
        }
        #endregion
    }
}

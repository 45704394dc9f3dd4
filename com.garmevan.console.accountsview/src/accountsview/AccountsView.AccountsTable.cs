/*
 * Builds the group-specific accounts table with its Accounts, Licencing and Certificate notebook
 * tabs, keeps totals rows in the group-specific and group-summary stores, shows the selected
 * group's certificate and turns agent info strings into key/value dictionaries.
 * createGroupSpecificGui binds each column to a store column index through SortColumnId and, for
 * some columns, a "text" or "model" attribute. It then installs one cell data function on every
 * column. The two totals routines share one rule: IsTotalsRow picks out the totals row, which is
 * never summed into itself. Shared state sits in fields such as _currentGroupsStore,
 * _groupSpecificTree and _certificateDisplay, and columns must all be appended before the closing
 * loop of the GUI builder runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.RegularExpressions;
using Gdk;
using Gtk;
using com.garmevan.console.backupagentsview;
using com.garmevan.console.common;
using com.garmevan.console.framework;
using com.garmevan.console.guiutil;
using NLog;
using Window = Gtk.Window;

namespace com.garmevan.console.accountsview

{
	public partial class AccountsView : ViewPlugin
	{
        /// <summary>
        /// Shows the certificate of the group selected in the groups store, or the display's
        /// no-data state when that group has none; with no group selected it leaves the display as
        /// it is.
        /// </summary>
        private void ShowGroupCert()
        {
            TreeIter iter;
            if (getSelectedGroupIter(out iter))
            {
                // Column 11 of the groups store holds the certificate object; a null entry or one
                // whose Loaded flag is false falls through to ShowNoData.
                CertificateInformation cert = (CertificateInformation)_currentGroupsStore.GetValue(iter, 11);
                if (cert != null && cert.Loaded)
                {
                    _certificateDisplay.Show(cert);
                }
                else
                {
                    _certificateDisplay.ShowNoData();
                }
            }
        }
        /// <summary>
        /// Builds the account tree and the notebook around it. Each column's SortColumnId names the
        /// store column it sorts on, which is not always the column it displays, so keep both
        /// numbers in step with the store layout when adding or moving columns.
        /// </summary>
        private void createGroupSpecificGui()
        {
            _groupSpecificTree = new A5TreeView();
            _groupSpecificTree.EnableSearch = true;
            _groupSpecificTree.HeadersClickable = true;

            //rubber banding available since gtk+ 2.10
            _groupSpecificTree.RubberBanding = true;
           

            // Activating a row, by double-click or Enter, opens the limit change through
            // OnChangeLimit.
            _groupSpecificTree.RowActivated += OnChangeLimit;

            _groupSpecificTree.FocusInEvent += this.OnGroupSpecificTreeFocused;
            _groupSpecificTree.Selection.Changed += new EventHandler(OnGroupSpecificSelectionChanged);

            // Multiple selection is what makes the rubber banding set above useful and lets button
            // handlers act on several accounts at once.
            _groupSpecificTree.Selection.Mode = Gtk.SelectionMode.Multiple;


            _groupSpecificTree.ButtonReleaseEvent += new ButtonReleaseEventHandler(OnGroupSpecificTreeButtonRelease);



            // This column packs two pixbuf renderers side by side, icon1 before icon2, and sorts
            // on store column 9.
            _groupSpecificTreeMachineImageCol = new GroupSpecificTwinIconColumn(GroupSpecificDefaultCols.typeImage);

            CellRendererPixbuf icon1 = new CellRendererPixbuf();
            _groupSpecificTreeMachineImageCol.icon1 = icon1;
            _groupSpecificTreeMachineImageCol.PackStart(icon1, false);

            CellRendererPixbuf icon2 = new CellRendererPixbuf();
            _groupSpecificTreeMachineImageCol.icon2 = icon2;
            _groupSpecificTreeMachineImageCol.PackStart(icon2, false);
            _groupSpecificTreeMachineImageCol.SortColumnId = 9;
            _groupSpecificTree.AppendColumn(_groupSpecificTreeMachineImageCol);

            // Bound directly to text in store column 0, so the account name needs no conversion in
            // the cell data function.
            this._groupSpecificTreeAccNameCol = new GroupSpecificDefaultColumn(GroupSpecificDefaultCols.user, _("Account_Name"),
            new CellRendererText(), "text", 0);

            _groupSpecificTree.AppendColumn(_groupSpecificTreeAccNameCol);
            _groupSpecificTreeAccNameCol.SortColumnId = 0;

            CellRendererText celltext = new CellRendererText();
            celltext.Xalign = 1f;
            this._groupSpecificTreeLimitCol = new GroupSpecificDefaultColumn(GroupSpecificDefaultCols.limit, _("Size"),
                celltext, "text", 1);
            _groupSpecificTree.AppendColumn(_groupSpecificTreeLimitCol);
            _groupSpecificTreeLimitCol.SortColumnId = 1;

            this._groupSpecificTreeActiveCol = new GroupSpecificDefaultColumn(GroupSpecificDefaultCols.enabled, _("Active"),
                new CellRendererText(), "text", 2);

            _groupSpecificTree.AppendColumn(_groupSpecificTreeActiveCol);
            _groupSpecificTreeActiveCol.SortColumnId = 2;

            this._groupSpecificTreeTypeCol = new GroupSpecificDefaultColumn(GroupSpecificDefaultCols.type,
                    _("Type"), new CellRendererText(), "text", 3);

            _groupSpecificTree.AppendColumn(_groupSpecificTreeTypeCol);
            _groupSpecificTreeTypeCol.SortColumnId = 3;

            celltext = new CellRendererText();
            celltext.Xalign = 1f;
            // No attribute is passed here, so what this column shows depends on the cell data
            // function installed at the end of this method, while sorting still uses store column
            // 4. FilesSelected, Files/Folders Protected, Overlimit, CreateDate, LastBackupDate,
            // DataSelected, Acc_Usage, Last Archive and Last Search Date are built the same way.
            this._groupSpecificTreeOnDiskCol = new GroupSpecificDefaultColumn(GroupSpecificDefaultCols.OnDisk,
                  _("On_Disk"), celltext);

            _groupSpecificTree.AppendColumn(_groupSpecificTreeOnDiskCol);
            _groupSpecificTreeOnDiskCol.SortColumnId = 4;


            celltext = new CellRendererText();
            celltext.Xalign = 1f;
            this._groupSpecificTreeArcCountCol = new GroupSpecificDefaultColumn(GroupSpecificDefaultCols.arcCount,
                _("Archives"), celltext, "text", 5);

            _groupSpecificTree.AppendColumn(_groupSpecificTreeArcCountCol);
            _groupSpecificTreeArcCountCol.SortColumnId = 5;


            celltext = new CellRendererText();
            celltext.Xalign = 1f;
            this._groupSpecificTreeFilesSelectedCol = new GroupSpecificDefaultColumn(GroupSpecificDefaultCols.filesSelected,
                    _("Files_Selected"), celltext);

            _groupSpecificTree.AppendColumn(_groupSpecificTreeFilesSelectedCol);
            _groupSpecificTreeFilesSelectedCol.SortColumnId = 6;

            this._groupSpecificTreeMirrorEnabledCol = new GroupSpecificDefaultColumn(GroupSpecificDefaultCols.mirrorEnabled,
                    _("Mirror_Enabled"), new CellRendererText(), "text", 7);

            _groupSpecificTree.AppendColumn(_groupSpecificTreeMirrorEnabledCol);
            _groupSpecificTreeMirrorEnabledCol.SortColumnId = 7;

            celltext = new CellRendererText();
            celltext.Xalign = 1f;
            this._groupSpecificTreeFilesProtectedCol = new GroupSpecificDefaultColumn(GroupSpecificDefaultCols.fileFolderCount,
                _("Files_Folders_Protected"), celltext);

            _groupSpecificTree.AppendColumn(_groupSpecificTreeFilesProtectedCol);
            _groupSpecificTreeFilesProtectedCol.SortColumnId = 8;

            // plugins
            CellRendererCombo pluginsCell = new CellRendererCombo() { TextColumn = 0, HasEntry = false };
            this._groupSpecificTreePluginsCol = new GroupSpecificDefaultColumn(
                GroupSpecificDefaultCols.plugins, _("Plugins"), pluginsCell, "model", 19);
            this._groupSpecificTreePluginsCol.SortColumnId = 19;
            // The sort indicator arrow is turned off for this column, though clicking its header
            // still sorts on column 19.
            this._groupSpecificTreePluginsCol.SortIndicator = false;
            this._groupSpecificTreePluginsCol.Resizable = true;
            _groupSpecificTree.AppendColumn(_groupSpecificTreePluginsCol);

            celltext = new CellRendererText();
            celltext.Xalign = 1f;
            this._groupSpecificTreeOverlimitCol = new GroupSpecificDefaultColumn(GroupSpecificDefaultCols.overLimit,
                    _("Overlimit"), celltext);

            _groupSpecificTree.AppendColumn(_groupSpecificTreeOverlimitCol);
            _groupSpecificTreeOverlimitCol.SortColumnId = 10;

            this._groupSpecificTreeFileServerCol = new GroupSpecificDefaultColumn(GroupSpecificDefaultCols.fsIP,
                    _("FileServer"), new CellRendererText(), "text", 11);

            _groupSpecificTree.AppendColumn(_groupSpecificTreeFileServerCol);
            _groupSpecificTreeFileServerCol.SortColumnId = 11;

            this._groupSpecificTreeLastIPCol = new GroupSpecificDefaultColumn(GroupSpecificDefaultCols.lastIP,
                _("LastIP"), new CellRendererText(), "text", 12);

            _groupSpecificTree.AppendColumn(_groupSpecificTreeLastIPCol);
            _groupSpecificTreeLastIPCol.SortColumnId = 12;


            this._groupSpecificTreeCreateDateCol = new GroupSpecificDefaultColumn(GroupSpecificDefaultCols.createDate, _("CreateDate"),
                    new CellRendererText());

            _groupSpecificTree.AppendColumn(_groupSpecificTreeCreateDateCol);
            _groupSpecificTreeCreateDateCol.SortColumnId = 13;

            this._groupSpecificTreeLastBackupDateCol = new GroupSpecificDefaultColumn(GroupSpecificDefaultCols.lastBackupDate,
                    _("LastBackupDate"), new CellRendererText());

            _groupSpecificTree.AppendColumn(_groupSpecificTreeLastBackupDateCol);
            _groupSpecificTreeLastBackupDateCol.SortColumnId = 14;

            celltext = new CellRendererText();
            celltext.Xalign = 1f;
            this._groupSpecificTreeDataSelectedCol = new GroupSpecificDefaultColumn(GroupSpecificDefaultCols.dataSelected,
                    _("Data_Selected"), celltext);

            _groupSpecificTree.AppendColumn(_groupSpecificTreeDataSelectedCol);
            _groupSpecificTreeDataSelectedCol.SortColumnId = 15;

            celltext = new CellRendererText();
            celltext.Xalign = 1f;
            this._groupSpecificTreeDataProtectedCol = new GroupSpecificDefaultColumn(GroupSpecificDefaultCols.dataProtected,
                    _("Data_Protected"), celltext, "text", 16);

            _groupSpecificTree.AppendColumn(_groupSpecificTreeDataProtectedCol);
            _groupSpecificTreeDataProtectedCol.SortColumnId = 16;

            celltext = new CellRendererText();
            celltext.Xalign = 1f;
            this._groupSpecificTreeDataProtectedAllCol = new GroupSpecificDefaultColumn(GroupSpecificDefaultCols.dataProtectedAll,
                    _("Data_ProtectedAll"), celltext, "text", 29);

            _groupSpecificTree.AppendColumn(_groupSpecificTreeDataProtectedAllCol);
            _groupSpecificTreeDataProtectedAllCol.SortColumnId = 29;


            // The right-aligned renderer made for the previous column is passed again, so both
            // columns draw through the same renderer object; Max Version and the hidden archive
            // columns below reuse earlier renderers in the same way.
            this._groupSpecificTreeDataProtectedDupCol = new GroupSpecificDefaultColumn(GroupSpecificDefaultCols.dataProtectedDup,
                   "Restorable\nData", celltext, "text", 30);

            _groupSpecificTree.AppendColumn(_groupSpecificTreeDataProtectedDupCol);
            _groupSpecificTreeDataProtectedDupCol.SortColumnId = 30;

            celltext = new CellRendererText { Xalign = 1f };
            _groupSpecificTreeSavingLocalSizeCol = new GroupSpecificDefaultColumn(GroupSpecificDefaultCols.savingLocalSize,
                _("SavingSize"), celltext, "text", 31) { SortColumnId = 31 };

            _groupSpecificTree.AppendColumn(_groupSpecificTreeSavingLocalSizeCol);

            celltext = new CellRendererText { Xalign = 1f };
            this._groupSpecificTreeSavingLocalPercCol = new GroupSpecificDefaultColumn(GroupSpecificDefaultCols.savingLocalPerc,
                    _("SavingPerc"), celltext, "text", 32);
            _groupSpecificTreeSavingLocalPercCol.SortColumnId = 32;

            _groupSpecificTree.AppendColumn(_groupSpecificTreeSavingLocalPercCol);

            celltext = new CellRendererText();
            celltext.Xalign = 1f;
            this._groupSpecificTreeAccUsageCol = new GroupSpecificDefaultColumn(GroupSpecificDefaultCols.AccUsage,
                   _("Acc_Usage"), celltext);
            _groupSpecificTreeAccUsageCol.SortColumnId = 22;

            _groupSpecificTree.AppendColumn(_groupSpecificTreeAccUsageCol);


            this._groupSpecificTreeVersionCol = new GroupSpecificDefaultColumn(GroupSpecificDefaultCols.version,
                   "Client Version", new CellRendererText(), "text", 23);

            _groupSpecificTree.AppendColumn(_groupSpecificTreeVersionCol);
            _groupSpecificTreeVersionCol.SortColumnId = 23;

            this._groupSpecificTreeMaxVersionCol = new GroupSpecificDefaultColumn(GroupSpecificDefaultCols.maxVersion,
                 "Max Version", celltext, "text", 42);
            // Created hidden, so it exists for sorting and for the column chooser but takes no
            // space by default.
            _groupSpecificTreeMaxVersionCol.Visible = false;

            _groupSpecificTree.AppendColumn(_groupSpecificTreeMaxVersionCol);
            _groupSpecificTreeMaxVersionCol.SortColumnId = 42;

            this._groupSpecificTreeOSCol = new GroupSpecificDefaultColumn(GroupSpecificDefaultCols.os,
                   "OS", new CellRendererText(), "text", 24);

            _groupSpecificTree.AppendColumn(_groupSpecificTreeOSCol);
            _groupSpecificTreeOSCol.SortColumnId = 24;

            this._groupSpecificTreeJavaCol = new GroupSpecificDefaultColumn(GroupSpecificDefaultCols.java,
                   "Java Version", new CellRendererText(), "text", 25);

            _groupSpecificTree.AppendColumn(_groupSpecificTreeJavaCol);
            _groupSpecificTreeJavaCol.SortColumnId = 25;

            this._groupSpecificTreeBrandCol = new GroupSpecificDefaultColumn(GroupSpecificDefaultCols.brand,
                   "Brand", new CellRendererText(), "text", 26);

            _groupSpecificTree.AppendColumn(_groupSpecificTreeBrandCol);
            _groupSpecificTreeBrandCol.SortColumnId = 26;


            this._groupSpecificTreeAccGuidCol = new GroupSpecificDefaultColumn(GroupSpecificDefaultCols.guid,
                        "GUID", new CellRendererText(), "text", 27);

            _groupSpecificTree.AppendColumn(_groupSpecificTreeAccGuidCol);
            _groupSpecificTreeAccGuidCol.SortColumnId = 27;

            this._groupSpecificTreefsIpOverrideCol = new GroupSpecificDefaultColumn(GroupSpecificDefaultCols.fsIpOverride,
                        "StorageServer\nIP Override", new CellRendererText(), "text", 28);

            _groupSpecificTree.AppendColumn(_groupSpecificTreefsIpOverrideCol);
            _groupSpecificTreefsIpOverrideCol.SortColumnId = 28;

            celltext = new CellRendererText { Xalign = 1f };
            // On Disk Footprint, Archived, Archived Files and Last Archive start hidden; only
            // their Visible flag differs from the shown columns.
            _groupSpecificTreeOnDiskFootprintCol = new GroupSpecificDefaultColumn(GroupSpecificDefaultCols.onDiskFootprint,
                        "On Disk\nFootprint", celltext, "text", 36) { Visible = false };

            _groupSpecificTree.AppendColumn(_groupSpecificTreeOnDiskFootprintCol);
            _groupSpecificTreeOnDiskFootprintCol.SortColumnId = 36;

            _groupSpecificTreeArchiveSizeCol = new GroupSpecificDefaultColumn(GroupSpecificDefaultCols.archiveSize,
                        "Archived", celltext, "text", 37) { Visible = false };

            _groupSpecificTree.AppendColumn(_groupSpecificTreeArchiveSizeCol);
            _groupSpecificTreeArchiveSizeCol.SortColumnId = 37;


            _groupSpecificTreeArchiveCountCol = new GroupSpecificDefaultColumn(GroupSpecificDefaultCols.archiveCount,
                        "Archived Files", celltext, "text", 38) { Visible = false };

            _groupSpecificTree.AppendColumn(_groupSpecificTreeArchiveCountCol);
            _groupSpecificTreeArchiveCountCol.SortColumnId = 38;


            _groupSpecificTreeLastArchiveDateCol = new GroupSpecificDefaultColumn(GroupSpecificDefaultCols.lastArchiveDate,
                        "Last Archive", new CellRendererText()) { Visible = false };

            _groupSpecificTree.AppendColumn(_groupSpecificTreeLastArchiveDateCol);
            _groupSpecificTreeLastArchiveDateCol.SortColumnId = 39;

            // The backup status column is appended only when showBackupStatus is set. It displays
            // column 35 but sorts on column 34, which the totals routine fills with -1 under the
            // same flag.
            if (showBackupStatus)
            {
                _groupSpecificTreeStatusMessageCol = new GroupSpecificDefaultColumn(GroupSpecificDefaultCols.lastBackupStatus,
                       "Last Backup\nStatus", new CellRendererText(), "text", 35);

                _groupSpecificTree.AppendColumn(_groupSpecificTreeStatusMessageCol);
                _groupSpecificTreeStatusMessageCol.SortColumnId = 34;
            }



            this._groupSpecificTreeLastSearchDate = new GroupSpecificDefaultColumn(GroupSpecificDefaultCols.lastSearchDate,
                        "Last Search\nDate", new CellRendererText());
            _groupSpecificTreeLastSearchDate.Resizable = true;
            _groupSpecificTreeLastSearchDate.Visible = false;

            _groupSpecificTree.AppendColumn(_groupSpecificTreeLastSearchDate);
            _groupSpecificTreeLastSearchDate.SortColumnId = 40;


            celltext = new CellRendererText();
            celltext.Xalign = 1f;
            this._groupSpecificTreeSearchIndexedPerc = new GroupSpecificDefaultColumn(GroupSpecificDefaultCols.searchIndexedPerc,
                        "Search\nIndexed", celltext, "text", 41);
            _groupSpecificTreeSearchIndexedPerc.Resizable = true;
            _groupSpecificTreeSearchIndexedPerc.Visible = false;

            _groupSpecificTree.AppendColumn(_groupSpecificTreeSearchIndexedPerc);
            _groupSpecificTreeSearchIndexedPerc.SortColumnId = 41;

            _groupSpecificTreeDecomissionedCol = new GroupSpecificDefaultColumn(GroupSpecificDefaultCols.decomissioned,
                        "Decomissioned", new CellRendererText(), "text", 44) { Visible = false };

            _groupSpecificTree.AppendColumn(_groupSpecificTreeDecomissionedCol);
            _groupSpecificTreeDecomissionedCol.SortColumnId =44;

            _groupSpecificTreeLocaleCol = new GroupSpecificDefaultColumn(GroupSpecificDefaultCols.locale,
                        "Locale", new CellRendererText(), "text", 45) { Visible = false };

            _groupSpecificTree.AppendColumn(_groupSpecificTreeLocaleCol);
            _groupSpecificTreeLocaleCol.SortColumnId = 45;

            // Pages are appended in the order Accounts, Licencing, Certificate, so they sit at
            // indices 0, 1 and 2 when OnGroupNoteBookSwitchPage runs.
            _noteBookGroupSpecific = new Notebook();
            _noteBookGroupSpecific.SwitchPage += this.OnGroupNoteBookSwitchPage;

            ScrolledWindow scrolledGroupWindow = new ScrolledWindow();
            scrolledGroupWindow.ShadowType = ShadowType.EtchedIn;
            scrolledGroupWindow.SetPolicy(PolicyType.Automatic, PolicyType.Automatic);
            scrolledGroupWindow.Add(_groupSpecificTree);

            // The second label text is drawn in red; it starts empty and is filled in elsewhere.
            _usersTabLabel = new TabLabelDouble("Accounts", String.Empty);
            _usersTabLabel.Text2.ModifyFg(Gtk.StateType.Normal, new Gdk.Color(255,0,0));
            _noteBookGroupSpecific.AppendPage(scrolledGroupWindow, _usersTabLabel);

            // Created before any tab is built because the same instance is packed into the
            // Certificate tab below and later filled by ShowGroupCert.
            _certificateDisplay = new CertificateDisplay(true);

            #region "Licence tab"

            // Must run before _licencesGroupTree is added to the scrolled window on the following
            // lines.
            createLicencesGroupTree();
            ScrolledWindow scrolledLicWindow = new ScrolledWindow();
            scrolledLicWindow.ShadowType = ShadowType.EtchedIn;
            scrolledLicWindow.SetPolicy(PolicyType.Automatic, PolicyType.Automatic);
            scrolledLicWindow.Add(_licencesGroupTree);

            VBox licenceVBox = new VBox(false, 5);
            licenceVBox.PackStart(scrolledLicWindow, true, true, 0);

            _noteBookGroupSpecific.AppendPage(licenceVBox, new Label("Licencing"));


            #endregion

            #region "Certificate tab"
            // The display sits in an HBox that does not expand, so it keeps its natural size
            // instead of stretching across the tab.
            certificateVBox = new VBox(false, 5);
            HBox displayHBox = new HBox(false, 0);
            displayHBox.PackStart(_certificateDisplay, false , false, 0);
            certificateVBox.PackStart(displayHBox, false, false, 0);
            _noteBookGroupSpecific.AppendPage(certificateVBox, new Label("Certificate"));
            #endregion

            //Do not customize items after this line

            TreeCellDataFunc renderer = new TreeCellDataFunc(OnGroupSpecficTreeCellDraw);
            // Every column present at this point gets the same cell data function on its first
            // renderer and becomes reorderable; a column appended after this loop would get
            // neither, which is why customization must stop above. In the twin icon column only
            // icon1 is the first renderer.
            foreach (TreeViewColumn col in _groupSpecificTree.Columns)
            {
                col.SetCellDataFunc(col.CellRenderers[0], renderer);
                col.Reorderable = true;
            }

            // Runs after every column exists, so permission-based visibility can reach all of
            // them.
            UpdateGUIVisibleForPermissions();

        }

        /// <summary>
        /// Any change in the account selection, including a rubber-band drag, refreshes which
        /// buttons are enabled.
        /// </summary>
        void OnGroupSpecificSelectionChanged(object sender, EventArgs e)
        {
            UpdateButtonSensitivities();
        }

        /// <summary>
        /// Reads the left tree's selected node, steps up to its parent and reloads the groups for
        /// that parent. It then walks _currentGroupsStore comparing column 17 with groupPath and
        /// moves the summary cursor to the first match. When the parent iterator equals
        /// TreeIter.Zero it logs and returns without loading anything.
        /// </summary>
        void SelectInGroupSummaryStore(string groupPath)
        {
            TreeIter it;
            _leftTree.Selection.GetSelected(out it);
            TreeIter parentIter;
            _leftTree.Model.IterParent(out parentIter, it);
            if (parentIter.Equals(TreeIter.Zero))
            {
                Logger.Debug("parentIter is zero");
                return;
            }

            loadGroups(parentIter);
            _currentGroupsStore.GetIterFirst(out it);

            do
            {
                string path = (string)this._currentGroupsStore.GetValue(it, 17);
                if (path == groupPath)
                {
                    // SetCursor with start editing false selects and focuses the matching row on
                    // column 0 without opening an editor; the break stops at the first row whose
                    // path matches.
                    _groupSummaryTree.SetCursor(_currentGroupsStore.GetPath(it), _groupSummaryTree.GetColumn(0), false);
                    break;          
                }



            } while (_currentGroupsStore.IterNext(ref it));
        }
        /// <summary>
        /// Keeps the totals row of an account store. If the first row is the totals row, it is
        /// removed and TotalsRowIter is reset, and nothing is summed in that call. Otherwise every
        /// non-totals row is summed into the row that TotalsRowIter already points to; this method
        /// never appends that row itself.
        /// </summary>
        private void CalcGroupSpecificSummaryRow(CustomFieldTreeStore store)
        {
            TreeIter it;
            TreeModel tm = store;



            // An empty store has no first iterator, so the method does nothing.
            if (store.GetIterFirst(out it))
            {

                //remove totals row to be updated
                if (IsTotalsRow(tm, it) && store != null)
                {

                    // Removing by ref moves it off the deleted row, and TotalsRowIter is cleared
                    // so later code does not write through an iterator to a row that is gone.
                    store.Remove(ref it);
                    store.TotalsRowIter = TreeIter.Zero;//set current iter to null
                }
                else
                {
                    // Columns 1 and 5 are read as int and the rest as long. Each unboxing cast
                    // needs the stored value to have exactly that type, or it throws
                    // InvalidCastException.
                    int sumLimits = 0;
                    int sumArchiveCount = 0;
                    long sumFilesSelected = 0;
                    long sumOnDisk = 0;
                    long sumFileFolderCount = 0;
                    long sumOverLimit = 0;
                    long sumDataSelected = 0;
                    long sumDataProtected = 0;
                    long sumDataProtectedAll = 0;
                    long sumDataProtectedDup = 0;
                    long sumSavingSize = 0;
                    long sumOnDiskFootprint = 0;
                    long sumArchivedSize = 0;
                    long sumArchivedCount = 0;
                    long sumArchivedFiles = 0;

                    do
                    {
                        // A totals row that is not first would otherwise be counted in its own
                        // sums.
                        if (!IsTotalsRow(tm, it))//make sure the totals row doesn't get added in
                        {
                            sumLimits += (int)tm.GetValue(it, 1);
                            sumArchiveCount += (int)tm.GetValue(it, 5);
                            sumFilesSelected += (long)tm.GetValue(it, 6);
                            sumFileFolderCount += (long)tm.GetValue(it, 8);
                            sumOnDisk += (long)tm.GetValue(it, 4);
                            sumOverLimit += (long)tm.GetValue(it, 21);
                            sumDataSelected += (long)tm.GetValue(it, 10);
                            sumDataProtected += (long)tm.GetValue(it, 15);
                            sumDataProtectedAll += (long)tm.GetValue(it, 16);
                            sumDataProtectedDup += (long)tm.GetValue(it, 29);
                            sumSavingSize += (long)tm.GetValue(it, 30);
                            sumOnDiskFootprint += (long)tm.GetValue(it, 31);
                            sumArchivedSize += (long)tm.GetValue(it, 36);
                            sumArchivedCount += (long)tm.GetValue(it, 37);
                            sumArchivedFiles += (long)tm.GetValue(it, 38);

                        }

                    } while (tm.IterNext(ref it));//get next row

                    // Precondition: TotalsRowIter must point at a live row in this store, because
                    // every SetValue below writes through it.
                    it = store.TotalsRowIter;

                    // The totals row gets an empty list model so the Plugins combo has something
                    // to bind to but offers no entries.
                    store.SetValue(it, 19, new ListStore(typeof(string)));
                    store.SetValue(it, 1, sumLimits);
                    // Casting to object sends the long through the object overload of SetValue, so
                    // it is stored as a boxed long rather than turned into a float or double by
                    // overload resolution.
                    store.SetValue(it, 4, (object)sumOnDisk);
                    store.SetValue(it, 5, sumArchiveCount);
                    store.SetValue(it, 6, (object)sumFilesSelected);
                    store.SetValue(it, 8, (object)sumFileFolderCount);
                    store.SetValue(it, 10, (object)sumDataSelected);
                    store.SetValue(it, 15, (object)sumDataProtected);
                    store.SetValue(it, 16, (object)sumDataProtectedAll);
                    store.SetValue(it, 29, (object)sumDataProtectedDup);
                    store.SetValue(it, 30, (object)sumSavingSize);
                    store.SetValue(it, 31, (object)sumOnDiskFootprint);
                    // Usage is DataProtectedAll over the summed limits converted by 1048576, as a
                    // percentage. For example, limits of 100 and 200 give 300, and 150 × 1048576
                    // protected bytes give 150 / 300 × 100 = 50. With a zero limit total the float
                    // division yields Infinity, or NaN when DataProtectedAll is also zero.
                    store.SetValue(it, 22, (float)sumDataProtectedAll / ((float)sumLimits * 1048576) * 100);
                    if (showBackupStatus)
                    {
                        // -1 is written to column 34, the sort column of the status column, only
                        // when that column exists.
                        store.SetValue(it, 34, -1);
                    }
                    store.SetValue(it, 36, (object)sumArchivedSize);
                    store.SetValue(it, 37, (object)sumArchivedCount);
                    store.SetValue(it, 38, (object)sumArchivedFiles);
                }

            }
        }

        /// <summary>
        /// Same totals rule for the group summary tree. A leading totals row is removed and the
        /// method returns. Otherwise top-level rows are summed and the result goes into the last
        /// totals row met during the walk, or into a new node appended at the end when none was
        /// found. Because IterNext moves only between siblings, child rows are never summed.
        /// </summary>
        internal static void CalcGroupSummaryRow(TreeStore store)
        {
            TreeIter it;
            TreeModel tm = store;

            if (store.GetIterFirst(out it))
            {
                if (IsTotalsRow(tm, it))
                {
                    store.Remove(ref it);
                }
                else
                {
                    int sumUsers = 0;
                    int sumUsersUsed = 0;
                    int sumFileServer = 0;
                    int sumOnDisk = 0;
                    // Starts as an empty iterator and stays equal to TreeIter.Zero unless the walk
                    // meets a totals row.
                    TreeIter ti = new TreeIter();
                    do
                    {
                        if (!IsTotalsRow(tm, it) )//make sure the totals row doesn't get added in
                        {

                            sumUsers += (int)tm.GetValue(it, 1);
                            sumUsersUsed += (int)tm.GetValue(it, 2);
                            sumFileServer += (int)tm.GetValue(it, 3);
                            int parsedNum;
                            // Column 4 holds text, so values are parsed and any row that does not
                            // parse adds nothing. For example "10", "abc" and "5" give 15, written
                            // back as the string "15".
                            if (int.TryParse((string)tm.GetValue(it, 4), out parsedNum))
                            {
                                sumOnDisk += parsedNum;
                            }                        
                        }
                        else
                        {
                            ti = it;
                        }
                    } while (tm.IterNext(ref it));

                    if(ti.Equals(TreeIter.Zero))
                    {
                        // AppendNode adds the totals row at the top level after the last existing
                        // row.
                        ti = store.AppendNode();
                    }
                    store.SetValue(ti, 1, sumUsers);
                    store.SetValue(ti, 2, sumUsersUsed);
                    store.SetValue(ti, 3, sumFileServer);
                    store.SetValue(ti, 4, sumOnDisk.ToString());
                }
            }
        }

	   /// <summary>
	   /// Turns an account info string into a dictionary in one of two ways. Strings starting with
	   /// "gen=" are split as semicolon CSV into name/value pairs; anything else is scanned with
	   /// regular expressions for version, vmversion, os and brandname. A key is present only when
	   /// its source was found, so callers must allow for missing keys and for an empty dictionary.
	   /// </summary>
	   private static Dictionary<string, string> ParseInfoString(string infoString, AccountServerInfo nsi)
        {
            try
            {
                if (infoString.StartsWith("gen="))
                {

                    // The "version" entry is derived from the first comma-separated item of
                    // "licences", taking the part after its first '='. A value such as "x=5,y=6"
                    // gives "5", while an item with no '=' throws and ends in the catch below.
                    Dictionary<string, string> iCollection = Conversion.ToNameValueList(CSV.CSVtoList<string>(infoString, ';'));
                    if (iCollection.ContainsKey("licences"))
                        iCollection["version"] = iCollection["licences"].Split(',')[0].Split('=')[1];
                    if (!iCollection.ContainsKey("brandname") && iCollection.ContainsKey("brandid"))
                    {
                        // Only the part of brandid before its first '=' is kept as the key into
                        // nsi.Brands.
                        string brandid = iCollection["brandid"];
                        brandid = brandid.Split('=')[0]; //remove the length
                        Dictionary<string, string> brands = nsi.Brands;
                        // The raw id is stored first because TryGetValue overwrites brandid even
                        // when it fails, so brandname falls back to the id and is replaced only on
                        // a successful lookup.
                        iCollection["brandname"] = brandid;
                        if (brands.TryGetValue(brandid, out brandid))
                        {
                            iCollection["brandname"] = brandid;
                        }
                    }
                    return iCollection;

                }
                else
                {
                    Dictionary<string, string> version = new Dictionary<string, string>();
                    // Captures the non-space text right after "Version=V" as "version".
                    Regex re = new Regex("Version=V(\\S*)");
                    Match m = re.Match(infoString);
                    if (m.Success)
                    {
                        // Groups["1"] addresses numbered group 1 by name, and Captures[0] is its
                        // single capture.
                        Group g = m.Groups["1"];
                        version["version"] = g.Captures[0].Value;
                    }
                    // The greedy .* runs to the last digit that is followed by a double quote, so
                    // with several quoted fields later in the line the captured vmversion can
                    // stretch across them.
                    re = new Regex("version=\"(.*\\d)\"");
                    m = re.Match(infoString);
                    if (m.Success)
                    {
                        Group g = m.Groups["1"];
                        version["vmversion"] = g.Captures[0].Value;
                    }
                    // Captures the quoted os value up to the first closing double quote after it.
                    re = new Regex("os=\"(.[^\"]*)\"");
                    m = re.Match(infoString);
                    if (m.Success)
                    {
                        Group g = m.Groups["1"];
                        version["os"] = g.Captures[0].Value;
                    }

                    // Greedy as well: brandname is everything after "Title=" up to the last
                    // whitespace followed by V and a digit.
                    re = new Regex("Title=(.*)\\sV\\d");
                    m = re.Match(infoString);
                    if (m.Success)
                    {
                        Group g = m.Groups["1"];
                        version["brandname"] = g.Captures[0].Value;
                    }
                    return version;
                }
            }
            catch (Exception e)
            {
                // Any exception, such as a null infoString failing at StartsWith or a malformed
                // licences value, is logged and turned into a null result, so callers must handle
                // null as well as missing keys.
                Logger.ErrorException(
                    "Could not parse account info string: " + e.Message, e);
                return null;
            }
        }

    }

	    
		
		
	}

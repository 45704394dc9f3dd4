/*
 * Builds the accounts view's side and main panels and wraps the XML-RPC calls this view makes to
 * the active account server. The side panel is a navigation tree with one root row for the active
 * server's root group. The main panel is a notebook holding a group summary table and, for admins
 * or group admins, a licencing table, packed beside the group-specific notebook and the backup
 * agents panel. createMainPanel must call createGroupSummaryTree before
 * loadGroupSummaryTreeColumns, because the loader moves and hides the column fields the builder
 * assigns, in the order saved in AppSettings. Each RPC helper builds a new client from the active
 * server's URL and credentials on every call.
 */
using GLib;
using Gtk;
using NLog;
using System;
using com.garmevan.console.common;
using com.garmevan.console.framework;
using com.garmevan.console.backupagentsview;
using com.garmevan.console.guiutil;
using com.garmevan.rpc;
using com.garmevan.console.reportsview;

namespace com.garmevan.console.accountsview
{
    public partial class AccountsView : ViewPlugin
    {
        /// <summary>
        /// Rebuilds the saved column order left to right: each recognised setting's column is moved
        /// to just after the column placed before it, then shown or hidden. previousColIndex counts
        /// the columns placed so far, so Columns[previousColIndex] is the last one placed. Example
        /// with settings [limit, groupName]: first pass, prevCol is null and limit moves to the
        /// front, and the index becomes 0. Second pass, prevCol is Columns[0], which is limit, so
        /// groupName lands second.
        /// </summary>
        private void loadGroupSummaryTreeColumns()
        {
            int previousColIndex = -1;
            foreach (TreeSetting ts in AppSettings.Instance.groupSummaryTree)
            {
                try
                {
                    // Names that are not members of the enum are skipped before the counter
                    // advances, so stale or unknown entries leave no gap in the placed order.
                    if (!Enum.IsDefined(typeof(GroupSummaryDefaultCols), ts.ColName))
                        continue;
                    // Both IsDefined and Parse match the name case-sensitively, so a name that
                    // passes the check always parses.
                    int enum_i = (int)Enum.Parse(typeof(GroupSummaryDefaultCols), ts.ColName);
                    // Columns is read after the earlier moves, so this index refers to the current
                    // order, not the order in which the columns were appended. A null prevCol
                    // makes GTK's MoveColumnAfter place the column first.
                    TreeViewColumn prevCol = previousColIndex == -1 ? null : _groupSummaryTree.Columns[previousColIndex];
                    switch (enum_i)
                    {
                        case (int)GroupSummaryDefaultCols.groupName:
                            _groupSummaryTree.MoveColumnAfter(_groupSummaryTreeGroupNameCol, prevCol);
                            _groupSummaryTreeGroupNameCol.Visible = ts.Visible;
                            break;
                        case (int)GroupSummaryDefaultCols.limit:
                            _groupSummaryTree.MoveColumnAfter(_groupSummaryTreeMaxLimitCol, prevCol);
                            _groupSummaryTreeMaxLimitCol.Visible = ts.Visible;
                            break;
                        case (int)GroupSummaryDefaultCols.maxUsers:
                            _groupSummaryTree.MoveColumnAfter(_groupSummaryTreeMaxUsersCol, prevCol);
                            _groupSummaryTreeMaxUsersCol.Visible = ts.Visible;
                            break;
                        case (int)GroupSummaryDefaultCols.monthEnds:
                            _groupSummaryTree.MoveColumnAfter(_groupSummaryTreeMonthEndsCol, prevCol);
                            _groupSummaryTreeMonthEndsCol.Visible = ts.Visible;
                            break;
                        case (int)GroupSummaryDefaultCols.overSpill:
                            _groupSummaryTree.MoveColumnAfter(_groupSummaryTreeOverSpillCol, prevCol);
                            _groupSummaryTreeOverSpillCol.Visible = ts.Visible;
                            break;
                        case (int)GroupSummaryDefaultCols.expiryDate:
                            _groupSummaryTree.MoveColumnAfter(_groupSummaryTreeDisabledDateCol, prevCol);
                            _groupSummaryTreeDisabledDateCol.Visible = ts.Visible;
                            break;
                        case (int)GroupSummaryDefaultCols.mirrorEnabled:
                            _groupSummaryTree.MoveColumnAfter(_groupSummaryTreeMirrorEnabledCol, prevCol);
                            _groupSummaryTreeMirrorEnabledCol.Visible = ts.Visible;
                            break;
                        case (int)GroupSummaryDefaultCols.enabled:
                            _groupSummaryTree.MoveColumnAfter(_groupSummaryTreeGroupEnabled, prevCol);
                            _groupSummaryTreeGroupEnabled.Visible = ts.Visible;
                            break;
                        case (int)GroupSummaryDefaultCols.type:
                            _groupSummaryTree.MoveColumnAfter(_groupSummaryTreeTypeCol, prevCol);
                            _groupSummaryTreeTypeCol.Visible = ts.Visible;
                            break;
                        case (int)GroupSummaryDefaultCols.updates:
                            _groupSummaryTree.MoveColumnAfter(_groupSummaryTreeUpdateCol, prevCol);
                            _groupSummaryTreeUpdateCol.Visible = ts.Visible;
                            break;
                        case (int)GroupSummaryDefaultCols.profiling:
                            _groupSummaryTree.MoveColumnAfter(_groupSummaryTreeProfiling, prevCol);
                            _groupSummaryTreeProfiling.Visible = ts.Visible;
                            break;
                        case (int)GroupSummaryDefaultCols.hsmEnabled:
                            _groupSummaryTree.MoveColumnAfter(_groupSummaryTreeHSMEnabled, prevCol);
                            _groupSummaryTreeHSMEnabled.Visible = ts.Visible;
                            break;
                        case (int)GroupSummaryDefaultCols.defAccSize:
                            _groupSummaryTree.MoveColumnAfter(_groupSummaryTreeDefAccSizeCol, prevCol);
                            _groupSummaryTreeDefAccSizeCol.Visible = ts.Visible;
                            break;
                        case (int)GroupSummaryDefaultCols.maxVersion:
                            _groupSummaryTree.MoveColumnAfter(_groupSummaryTreeMaxVersion, prevCol);
                            _groupSummaryTreeMaxVersion.Visible = ts.Visible;
                            break;
                        case (int)GroupSummaryDefaultCols.groupLevel:
                            _groupSummaryTree.MoveColumnAfter(_groupSummaryTreeGroupLevel, prevCol);
                            _groupSummaryTreeGroupLevel.Visible = ts.Visible;
                            break;
                    }
                    // The counter is skipped if anything above throws, so the next column is
                    // placed after the last one that actually moved.
                    ++previousColIndex;
                }
                catch (Exception e)
                {
                    // A bad entry is logged and the loop carries on, so one broken setting does
                    // not stop the remaining columns from being placed.
                    Logger.ErrorException("Error AppSettings groupSummaryTree: " + e.Message, e);
                }
            }
        }

        private Container createSidePanel()
        {
            // The store has twelve columns. The root row below fills them in order: stock icon id,
            // display name, hierarchy level, a bool, an int, the group path (read as index 5 by
            // the switch-page handler), the group id, then a string, two ints, a certificate, and
            // the friendly company path.
            _leftTreeStore = new Gtk.TreeStore(typeof(string), typeof(string), typeof(int), typeof(bool),
                typeof(int), typeof(string), typeof(int), typeof(string),
                typeof(int), typeof(int), typeof(CertificateInformation), typeof(string));

            _leftTree = new A5TreeView(_leftTreeStore);
            // Type-ahead starts on the name column, but TreeSearchFunc replaces the comparison and
            // prefers the friendly company path.
            _leftTree.SearchColumn = 1;
            _leftTree.EnableSearch = true;            
            // OnLeftTreeCompare orders rows whenever the store is sorted by its default sort
            // function.
            _leftTreeStore.DefaultSortFunc = OnLeftTreeCompare;

            CellRendererPixbuf iconCellRend = new CellRendererPixbuf
            {
                Xalign = 0.0f
            };
            CellRendererText nameCellRend = new CellRendererText
            {
                Xpad = 10
            };
            _leftTree.SearchEqualFunc += TreeSearchFunc;
            TreeViewColumn col = new TreeViewColumn();
            col.PackStart(iconCellRend, false);
            col.PackStart(nameCellRend, true);
            col.SetAttributes(iconCellRend, "stock_id", 0);
            col.SetAttributes(nameCellRend, "text", 1);
            // The data function runs after the attribute mappings on every draw. This lets
            // OnLeftTreeDraw recolour the text and replace the name taken from column 1.
            col.SetCellDataFunc(nameCellRend, OnLeftTreeDraw);
            _leftTree.AppendColumn(col);

            AccountServerInfo acct = AccountServerManager.Instance.ActiveServer;
            // A server without a root group id gives the root row id 0.
            int rootGroupId = acct.RootGroupId.HasValue ? acct.RootGroupId.Value : 0;
            // With no root group name, the root row shows "Storage Platform" and uses "\\" as its
            // path. Otherwise the root group name serves as both label and path.
            _groupRootIter = _leftTreeStore.AppendValues(
                                         ImageStock.Groups.Name,
                                         acct.RootGroup == null ? "Storage Platform" : acct.RootGroup,
                                         (int)Level.Root, true, 1,
                                         acct.RootGroup == null ? "\\" : acct.RootGroup, rootGroupId,
                                         "", 0, 0, null, GetFriendlyRootCompanyPath(acct));

            // Called only after the root row exists, since the licencing tab's visibility may
            // depend on the left tree's contents.
            UpdateLicencingTabVisibility();

            _leftTree.HeadersVisible = false;
            // The field holds the exact delegate instance attached to Selection.Changed.
            leftTreeSelectionChangedHandler = new EventHandler(OnLeftTreeSelectionChanged);
            _leftTree.Selection.Changed += leftTreeSelectionChangedHandler;
            _leftTree.ButtonPressEvent += OnLeftTreeButtonPress;
            _leftTree.ButtonReleaseEvent += OnLeftTreeButtonRelease;
            _leftTree.RowActivated += OnLeftTreeRowActivated;
            _leftTree.RowCollapsed += OnLeftTreeRowCollapsed;
            _leftTree.FocusInEvent += OnLeftTreeFocused;
            ScrolledWindow swin = new ScrolledWindow
            {
                ShadowType = ShadowType.EtchedIn
            };
            swin.SetPolicy(PolicyType.Automatic, PolicyType.Automatic);
            swin.Add(_leftTree);
            swin.ShowAll();
            return swin;
        }

        /// <summary>
        /// GTK's search-equal callback is inverted: false means the row matches. A row matches when
        /// its friendly company path, or its name if the path is null, starts with the typed key,
        /// ignoring case. For example, the key "acm" matches "Acme/Sales". Rows with no text never
        /// match.
        /// </summary>
        private bool TreeSearchFunc(Gtk.TreeModel model, int column, string key, Gtk.TreeIter iter) {
            string path = (string)model.GetValue(iter, (int)LeftTreePrivateColumns.FriendlyCompanyPath);
            string val = (string)model.GetValue(iter, 1);
            string text = path == null ? val : path;
            if (text != null && text.StartsWith(key, StringComparison.OrdinalIgnoreCase)) {
                return false;
            }
            return true;
        }

        void OnLeftTreeDraw(TreeViewColumn tree_column, CellRenderer cell, TreeModel tree_model, TreeIter iter)
        {
            CellRendererText ctl = cell as CellRendererText;
            if (ctl != null)
            {
                Level hierLvl = (Level)tree_model.GetValue(iter, (int)LeftTreeColumn.Hierarchy);
                // Only rows at the Groups level can be greyed. For them, the bool in the
                // DisabledStatus column being true selects the normal colour, and false selects
                // the insensitive colour. Rows at every other level always use the normal colour.
                bool enabled = hierLvl != Level.Groups || (bool)tree_model.GetValue(iter, (int)LeftTreeColumn.DisabledStatus);
                ctl.ForegroundGdk = enabled ? _NormalTextColor : _InsensitiveGroupTextColor;
                // Column 0 holds the row's stock icon name. Comparing it to "Reseller" or
                // "Company" picks out those kinds of rows, which, like the root, show their
                // friendly company path instead of the plain name.
                string name = (string)tree_model.GetValue(iter, 0);
                if (hierLvl == Level.Root || (name != null && (name == "Reseller" || name == "Company")))
                {
                    string displayName = (string)tree_model.GetValue(iter, (int)LeftTreePrivateColumns.FriendlyCompanyPath);
                    // If no friendly path is stored, the name from column 1 set by the attribute
                    // mapping stays in place.
                    if (displayName != null)
                    {
                        ctl.Text = displayName;
                    }
                }
            }//end if CellRendererText
        }

        private void OnLeftTreeFocused(object sender, EventArgs e)
        { //then make sure no button selected
            // Clearing the group-specific selection here keeps the button states in step with the
            // tree that now has focus.
            _groupSpecificTree.Selection.UnselectAll();
            UpdateButtonVisibilities();
        }

        private Container createMainPanel()
        {
            // wrap everything up -- this container will be returned
            _mainContainer = new HBox();

            // The summary tree must exist before it is wrapped in its scrolled window and before
            // its columns are reordered further down.
            createGroupSummaryTree();

            _groupSummaryTreeSW = new ScrolledWindow
            {
                ShadowType = ShadowType.EtchedIn
            };
            _groupSummaryTreeSW.SetPolicy(PolicyType.Automatic, PolicyType.Automatic);
            _groupSummaryTreeSW.Add(_groupSummaryTree);
            _groupSummaryTreeSW.ShowAll();

            _noteBookGroupSummary = new Notebook();
            _noteBookGroupSummary.SwitchPage += OnGroupSummaryNoteBookSwitchPage;
            // The Groups page is page 0, which OnGroupSummaryNoteBookSwitchPage relies on.
            _noteBookGroupSummary.AppendPage(_groupSummaryTreeSW, new Label("Groups"));

            // Must run before the packing below, which adds _noteBookGroupSpecific and
            // _backupAgentsViewPanel to the container.
            createGroupSpecificGui();

            // The Licencing page, page 1, exists only for admins and group admins. For other users
            // the notebook has a single page, so the page-1 branch of the switch handler is never
            // reached.
            if (AccountServerManager.ActiveUserIsAdmin || AccountServerManager.ActiveUserIsGroupAdmin)
            {
                createLicencesTree();
                _licencesTreeSW = new ScrolledWindow
                {
                    ShadowType = ShadowType.EtchedIn
                };
                _licencesTreeSW.SetPolicy(PolicyType.Automatic, PolicyType.Automatic);
                _licencesTreeSW.Add(_licencesTree);
                _licencesTreeSW.ShowAll();
                _noteBookGroupSummary.AppendPage(_licencesTreeSW, new Label("Licencing"));
            }

            _noteBookGroupSummary.Hide(); // could be hidden when we come to the page
            // end note-book pages

            if (AppSettings.Instance.groupSpecificTree.Count == 0) // set the defaults
                storeGroupSpecificDefaultColumns();
            // Column settings are applied only after all columns are created, because the loaders
            // position the column fields directly.
            loadGroupSpecificTreeColumns();
            if (AppSettings.Instance.groupSummaryTree.Count == 0)
                storeGroupSummaryDefaultColumns();
            loadGroupSummaryTreeColumns();

            VBox outerVBox = new VBox();
            HBox hbox = new HBox();
            Tooltips _tips = new Tooltips();

            outerVBox.PackStart(hbox, false, false, 0);

            // set container attributes
            _mainContainer.PackStart(_noteBookGroupSummary);
            // The summary and group-specific notebooks are packed from the start, and the backup
            // agents panel from the end of the same horizontal box.
            _mainContainer.PackStart(_noteBookGroupSpecific);
            _mainContainer.PackEnd(_backupAgentsViewPanel);
            _mainContainer.Show();

            // outer container attributes
            outerVBox.PackStart(_mainContainer, true, true, 0);
            outerVBox.ShowAll();

            return outerVBox;
        }

        /// <summary>
        /// Does nothing unless a left-tree row is selected. Switching to page 0 reloads that row's
        /// groups. Switching to page 1 shows every licence for the root row, or the licences of the
        /// group whose path is in column 5 for any other row.
        /// </summary>
        private void OnGroupSummaryNoteBookSwitchPage(object o, SwitchPageArgs args) {
            TreeModel model;
            TreeIter iter;
            if (_leftTree.Selection.GetSelected(out model, out iter)) {
                if (args.PageNum == 0) //group page
                    loadGroups(iter);
                else if (args.PageNum == 1) { //licence page
                    if ((Level)model.GetValue(iter, (int)LeftTreeColumn.Hierarchy) == Level.Root)
                        _licencesTree.Model = getLicences(false, null);
                    else {
                        _licencesTree.Model = getGroupLicences((string)model.GetValue(iter, 5), false);
                    }
                }
            }
        }




        /// <summary>
        /// The store has 26 columns, with column 9 a DateTime, column 11 a CertificateInformation
        /// and the rest strings, ints and bools. The summary tree's columns map onto these indexes,
        /// and OnTreeDefaultCompare serves as the fallback order.
        /// </summary>
        private TreeStore createGroupSummaryStore()
        {
            TreeStore tmpStore = new Gtk.TreeStore(
                typeof(string), typeof(int), typeof(int), typeof(int),
                typeof(string), typeof(bool), typeof(bool), typeof(bool),
                typeof(int), typeof(DateTime), typeof(string),
                typeof(CertificateInformation), typeof(bool), typeof(bool),
                typeof(string), typeof(int), typeof(bool),
                typeof(string), typeof(string), typeof(bool), typeof(bool), typeof(string),
                typeof(int), typeof(string), typeof(string), typeof(string))
            {
                DefaultSortFunc = OnTreeDefaultCompare
            };

            // The group name column gets its own comparer. Every other column except 10 and 11
            // uses the generic one.
            tmpStore.SetSortFunc(0, OnGroupCompanyCompare);
            // The test i < 10 || i > 11 leaves columns 10 and 11, the string and certificate pair,
            // without a sort function, so their headers never sort by them.
            for (int i = 1; i < tmpStore.NColumns; i++)
                if (i < 10 || i > 11)
                    tmpStore.SetSortFunc(i, OnTreeDefaultCompare);

            // default
            tmpStore.SetSortColumnId(0, SortType.Ascending);

            return tmpStore;
        }



        /// <summary>
        /// Creates the fifteen summary columns in a fixed initial order and stores each in a field
        /// so loadGroupSummaryTreeColumns can move and hide them. Selection allows several rows at
        /// once.
        /// </summary>
        private void createGroupSummaryTree()
        {
            _currentGroupsStore = createGroupSummaryStore();
            _groupSummaryTree = new A5TreeView(_currentGroupsStore)
            {
                EnableSearch = true
            };
            _groupSummaryTree.Selection.Mode = SelectionMode.Multiple;
            _groupSummaryTree.FocusInEvent += OnGroupSummaryTreeFocused;
            _groupSummaryTree.RowActivated += onGroupSummaryTreeActivated;

            CellRendererPixbuf iconCellRend = new CellRendererPixbuf
            {
                Xalign = 0.0f
            };
            CellRendererText nameCellRend = new CellRendererText
            {
                Xpad = 10
            };
            _groupSummaryTreeGroupNameCol = new GroupSummaryDefaultColumn(GroupSummaryDefaultCols.groupName, _("Group_Name"));
            _groupSummaryTreeGroupNameCol.PackStart(iconCellRend, false);
            _groupSummaryTreeGroupNameCol.PackStart(nameCellRend, true);
            // The group name column draws its icon from the stock id in store column 14 and its
            // text from column 0.
            _groupSummaryTreeGroupNameCol.SetAttributes(iconCellRend, "stock_id", 14);
            _groupSummaryTreeGroupNameCol.SetAttributes(nameCellRend, "text", 0);
            // Where a sort id is given as an enum value, clicking that header sorts on the store
            // column whose index equals that value. Elsewhere the store index is written directly.
            _groupSummaryTreeGroupNameCol.SortColumnId = (int)GroupSummaryDefaultCols.groupName;
            _groupSummaryTree.AppendColumn(_groupSummaryTreeGroupNameCol);

            _groupSummaryTreeMaxLimitCol = new GroupSummaryDefaultColumn(GroupSummaryDefaultCols.limit, _("Max_Limit"), new CellRendererText(), "text", 1);
            _groupSummaryTree.AppendColumn(_groupSummaryTreeMaxLimitCol);
            _groupSummaryTreeMaxLimitCol.SortColumnId = (int)GroupSummaryDefaultCols.limit;
            // Numeric columns are right-aligned by setting the first renderer's Xalign to 1.0.
            _groupSummaryTreeMaxLimitCol.CellRenderers[0].Xalign = 1.0f;

            _groupSummaryTreeMaxUsersCol = new GroupSummaryDefaultColumn(GroupSummaryDefaultCols.maxUsers, _("Max_Users"), new CellRendererText(), "text", 2);
            _groupSummaryTree.AppendColumn(_groupSummaryTreeMaxUsersCol);
            _groupSummaryTreeMaxUsersCol.SortColumnId = (int)GroupSummaryDefaultCols.maxUsers;
            _groupSummaryTreeMaxUsersCol.CellRenderers[0].Xalign = 1.0f;

            _groupSummaryTreeDefAccSizeCol = new GroupSummaryDefaultColumn(GroupSummaryDefaultCols.defAccSize, _("Def_Account_Size"), new CellRendererText(), "text", 3);
            _groupSummaryTree.AppendColumn(_groupSummaryTreeDefAccSizeCol);
            _groupSummaryTreeDefAccSizeCol.SortColumnId = 3;
            _groupSummaryTreeDefAccSizeCol.CellRenderers[0].Xalign = 1.0f;

            _groupSummaryTreeMonthEndsCol = new GroupSummaryDefaultColumn(GroupSummaryDefaultCols.monthEnds, _("Month_Ends"), new CellRendererText(), "text", 4);
            _groupSummaryTree.AppendColumn(_groupSummaryTreeMonthEndsCol);
            _groupSummaryTreeMonthEndsCol.SortColumnId = 4;
            _groupSummaryTreeMonthEndsCol.CellRenderers[0].Xalign = 1.0f;

            _groupSummaryTreeGroupEnabled = new GroupSummaryDefaultColumn(GroupSummaryDefaultCols.enabled, _("Group_Enabled"), new CellRendererText(), "text", 5);
            _groupSummaryTree.AppendColumn(_groupSummaryTreeGroupEnabled);
            _groupSummaryTreeGroupEnabled.SortColumnId = 5;

            _groupSummaryTreeMirrorEnabledCol = new GroupSummaryDefaultColumn(GroupSummaryDefaultCols.mirrorEnabled, _("Mirror_Enabled"), new CellRendererText(), "text", 6);
            _groupSummaryTree.AppendColumn(_groupSummaryTreeMirrorEnabledCol);
            _groupSummaryTreeMirrorEnabledCol.SortColumnId = 6;

            _groupSummaryTreeHSMEnabled = new GroupSummaryDefaultColumn(GroupSummaryDefaultCols.hsmEnabled, _("HSM_Enabled"), new CellRendererText(), "text", 7);
            _groupSummaryTree.AppendColumn(_groupSummaryTreeHSMEnabled);
            _groupSummaryTreeHSMEnabled.SortColumnId = 7;

            _groupSummaryTreeUpdateCol = new GroupSummaryDefaultColumn(GroupSummaryDefaultCols.updates, _("Client_Updates"), new CellRendererText(), "text", 8);
            _groupSummaryTree.AppendColumn(_groupSummaryTreeUpdateCol);
            _groupSummaryTreeUpdateCol.SortColumnId = (int)GroupSummaryDefaultCols.updates;

            // Max Version and Group Level show store columns 23 and 24.
            _groupSummaryTreeMaxVersion = new GroupSummaryDefaultColumn(GroupSummaryDefaultCols.maxVersion, "Max Version", new CellRendererText(), "text", 23);
            _groupSummaryTree.AppendColumn(_groupSummaryTreeMaxVersion);
            _groupSummaryTreeMaxVersion.SortColumnId = 23;

            _groupSummaryTreeGroupLevel = new GroupSummaryDefaultColumn(GroupSummaryDefaultCols.groupLevel, "Group Level", new CellRendererText(), "text", 24);
            _groupSummaryTree.AppendColumn(_groupSummaryTreeGroupLevel);
            _groupSummaryTreeGroupLevel.SortColumnId = 24;

            // Expiry Date has no attribute mapping, so its text comes only from
            // OnGroupSummaryTreeCellDraw. It sorts on column 9, the DateTime.
            _groupSummaryTreeDisabledDateCol = new GroupSummaryDefaultColumn(GroupSummaryDefaultCols.expiryDate, "Expiry Date", new CellRendererText());
            _groupSummaryTree.AppendColumn(_groupSummaryTreeDisabledDateCol);
            _groupSummaryTreeDisabledDateCol.SortColumnId = 9;

            _groupSummaryTreeProfiling = new GroupSummaryDefaultColumn(GroupSummaryDefaultCols.profiling, _("Profiling"), new CellRendererText(), "text", 12);
            _groupSummaryTree.AppendColumn(_groupSummaryTreeProfiling);
            _groupSummaryTreeProfiling.SortColumnId = 12;

            _groupSummaryTreeTypeCol = new GroupSummaryDefaultColumn(GroupSummaryDefaultCols.type, _("TypeReg"), new CellRendererText(), "text", 13);
            _groupSummaryTree.AppendColumn(_groupSummaryTreeTypeCol);
            _groupSummaryTreeTypeCol.SortColumnId = 13;

            _groupSummaryTreeOverSpillCol = new GroupSummaryDefaultColumn(GroupSummaryDefaultCols.overSpill, _("Over_Spill"), new CellRendererText(), "text", 15);
            _groupSummaryTree.AppendColumn(_groupSummaryTreeOverSpillCol);
            _groupSummaryTreeOverSpillCol.SortColumnId = 15;
            _groupSummaryTreeOverSpillCol.CellRenderers[0].Xalign = 1.0f;

            TreeCellDataFunc dataDelegate = OnGroupSummaryTreeCellDraw;
            // Runs after every column is appended, so each text renderer gets
            // OnGroupSummaryTreeCellDraw, each icon renderer gets OnGroupSummaryTreePixbufDraw,
            // and every column can be dragged into a new order.
            foreach (TreeViewColumn col in _groupSummaryTree.Columns)
            {
                foreach (CellRenderer rend in col.CellRenderers)
                {
                    if (rend is CellRendererText)
                        col.SetCellDataFunc(rend, dataDelegate);
                    if (rend is CellRendererPixbuf)
                        col.SetCellDataFunc(rend, OnGroupSummaryTreePixbufDraw);
                }
                col.Reorderable = true;
            }
        }

        private void OnGroupSummaryTreeFocused(object sender, EventArgs e)
        {
            UpdateButtonVisibilities();
            // The flag is cleared before the dialog opens, so the properties dialog opens at the
            // Licences page once per time the flag is set.
            if (showLicsAfterNewGroup) {
                showLicsAfterNewGroup = false;
                DoGroupProperties(Enums.GroupDialoguePages.Licences);
            }
        }

        private void OnGroupSpecificTreeFocused(object sender, EventArgs e)
        {
            UpdateButtonVisibilities();
        }

        private void createLicencesTree()
        {
	  // The one-column store is what the tree shows until OnGroupSummaryNoteBookSwitchPage assigns
	  // the result of getLicences or getGroupLicences. The columns read indexes 1 to 4 of that
	  // model.
	  _licencesTree = new A5TreeView(new TreeStore(typeof(string)));
            _licencesTree.AppendColumn(_("Licence"), new CellRendererText(), "text", 1).SortColumnId = 1;
            _licencesTree.EnableSearch = false;
            // Total, Assigned and Remaining have no attribute mapping. Their text comes only from
            // their data functions.
            TreeViewColumn totalLicsCol = _licencesTree.AppendColumn(_("Total"), new CellRendererText());
            totalLicsCol.SortColumnId = 2;
            totalLicsCol.SetCellDataFunc(totalLicsCol.CellRenderers[0], OnTotalLicsDraw);
            TreeViewColumn assignedLicsCol = _licencesTree.AppendColumn(_("Assigned"), new CellRendererText());
            assignedLicsCol.SortColumnId = 3;
            assignedLicsCol.SetCellDataFunc(assignedLicsCol.CellRenderers[0], OnAssignedLicsDraw);
            TreeViewColumn remainingLicsCol = _licencesTree.AppendColumn(_("Remaining"), new CellRendererText());
            remainingLicsCol.SortColumnId = 4;
            remainingLicsCol.SetCellDataFunc(remainingLicsCol.CellRenderers[0], OnRemainingLicsDraw);
        }

        /// <summary>
        /// The layout matches the licences tree, but it is bound to _spLicencesStore, which must
        /// already exist when this runs.
        /// </summary>
        private void createLicencesGroupTree()
        {
            _licencesGroupTree = new A5TreeView(_spLicencesStore)
            {
                EnableSearch = false
            };
            _licencesGroupTree.AppendColumn(_("Licence"), new CellRendererText(), "text", 1).SortColumnId = 1;

            TreeViewColumn totalLicsCol = _licencesGroupTree.AppendColumn(_("Total"), new CellRendererText());
            totalLicsCol.SortColumnId = 2;
            totalLicsCol.SetCellDataFunc(totalLicsCol.CellRenderers[0], OnTotalLicsDraw);
            TreeViewColumn assignedLicsCol = _licencesGroupTree.AppendColumn(_("Assigned"), new CellRendererText());
            assignedLicsCol.SortColumnId = 3;
            assignedLicsCol.SetCellDataFunc(assignedLicsCol.CellRenderers[0], OnAssignedLicsDraw);
            TreeViewColumn remainingLicsCol = _licencesGroupTree.AppendColumn(_("Remaining"), new CellRendererText());
            remainingLicsCol.SortColumnId = 4;
            remainingLicsCol.SetCellDataFunc(remainingLicsCol.CellRenderers[0], OnRemainingLicsDraw);
        }

        /// <summary>
        /// A new client is built on each call from the active server's URL, user name and password.
        /// </summary>
        private static NSServiceXmlRPC GetNSServiceXmlRPC()
        {
            AccountServerInfo acct = AccountServerManager.Instance.ActiveServer;
            return new NSServiceXmlRPC(acct.Url, acct.UserName, acct.Password, false);
        }

        private static NSGroupXmlRpc GetNSGroupXmlRpc()
        {
            AccountServerInfo acct = AccountServerManager.Instance.ActiveServer;
            return new NSGroupXmlRpc(acct.Url, acct.UserName, acct.Password);
        }

        private string[] fetchFileServers()
        {
	  NSServiceXmlRPC srv = GetNSServiceXmlRPC();
            // Calling End straight after Begin blocks until the reply arrives, with no wait
            // indicator.
            IAsyncResult result = srv.BeginRefreshFileServers(null, null);
            string[] servers = srv.EndRefreshServers(result);
            return servers;
        }

        private string[] fetchFileServersForGroup(int groupId)
        {
	  NSServiceXmlRPC srv = GetNSServiceXmlRPC();
            // Passes a filter string such as "groupId=42" for group 42, so only that group's file
            // servers are returned.
            IAsyncResult result = srv.BeginRefreshFileServers(string.Format("groupId={0}", groupId), null, null);
            string[] servers = srv.EndRefreshServers(result);
            return servers;
        }

        private CookComputing.XmlRpc.XmlRpcStruct[] fetchGroupSettings(string groupPathOrGuid) {
            NSServiceXmlRPC srv = GetNSServiceXmlRPC();
            return srv.getGroupsSettings(new string[] { groupPathOrGuid });
        }

        private CookComputing.XmlRpc.XmlRpcStruct[] fetchGroupsInfo(string parentGroupPath) {
            NSServiceXmlRPC srv = GetNSServiceXmlRPC();
            return srv.getGroupsInfo(parentGroupPath);
        }

        private static void modifyPermissionsForBackupGroups(string[] groupNames, CookComputing.XmlRpc.XmlRpcStruct[] permissions) {
            NSServiceXmlRPC srv = GetNSServiceXmlRPC();
            srv.ModifyPermissionsForBackupGroups(groupNames, permissions);
        }

        private CookComputing.XmlRpc.XmlRpcStruct[] getBackupGroupsPermissions(string[] groupNames) {
            // The callback lets AccountUtils show a WaitVisually indicator over the main window
            // while the request is pending.
            return AccountUtils.GetBackupGroupsPermissions(groupNames, (res) => new WaitVisually(res, MainWindow));
        }

        private static void moveUsersAccount(string newFS, string[] users, string poolPassword)
        {
	  NSServiceXmlRPC srv = GetNSServiceXmlRPC();
            // A null or empty pool password selects MoveUsers. Any other value is sent through
            // MoveUsers2.
            if (String.IsNullOrEmpty(poolPassword))
                srv.MoveUsers(newFS, users);
            else
                srv.MoveUsers2(newFS, users, poolPassword);
        }

        //moves user to new group
        //returns xmlRpcStruct with status, moveLicences, otherData. It can also modify users being passed in
        private static CookComputing.XmlRpc.XmlRpcStruct[] moveUsersToGroup(string oldGroup, string newGroup, string[] users, bool moveLicences)
        {
	  // The caller decides with moveLicences whether licences follow the users to the new group.
	  NSServiceXmlRPC srv = GetNSServiceXmlRPC();
            return srv.MoveUsersToGroupWithPlugins(oldGroup, newGroup, users, moveLicences);
        }

        private static void overrideUserPassword(string groupName, string user, string newPass)
        {
	  NSGroupXmlRpc server = GetNSGroupXmlRpc();
            server.overrideUserPassword(groupName, user, newPass, string.Empty);
        }

        private static void renameAccount(string accountGuid, string newName)
        {
	  NSGroupXmlRpc server = GetNSGroupXmlRpc();
            server.renameAccount(accountGuid, newName, string.Empty);
        }

        private static void renameGroupOrCollection(string fullPath, string newName)
        {
	  NSGroupXmlRpc server = GetNSGroupXmlRpc();
            server.renameGroup(fullPath, newName, string.Empty);
        }

        private CookComputing.XmlRpc.XmlRpcStruct fetchGroupDetails(string groupName)
        {
	  NSGroupXmlRpc srv = GetNSGroupXmlRpc();
            // The WaitVisually indicator is created with the pending result and the main window
            // before End is called, so End is reached only after that constructor returns.
            IAsyncResult result = srv.BeginGetGroupSettings(groupName, string.Empty);
            new WaitVisually(result, MainWindow);
            return srv.EndGetGroupSettings(result);
        }
    }
}

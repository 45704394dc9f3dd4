/*
 * A GTK vertical box that lists ReportRequest objects in a multi-select tree view, with the
 * columns chosen by the active user's role. Each request sits whole in a one-column ListStore,
 * which feeds a TreeModelFilter (driven by FilterType and FilterCategory), which in turn feeds a
 * TreeModelSort whose per-column comparers read the same objects. Cell data functions render each
 * column's text from the object. Callers add, update and remove rows on the store by Id or Uid,
 * and must call Refilter after changing the filter properties. Column order and visibility are
 * saved to and restored from AppSettings, and the customize dialog can restore the defaults.
 */
using System;
using com.garmevan.console.common;
using com.garmevan.console.guiutil;
using Gtk;
using ReportServerInterop;

namespace com.garmevan.console.reportsview
{
    public class EnterpriseReportList : VBox
    {
        private readonly TreeViewColumn categoryCol;
        private readonly TreeViewColumn deliveryCol;
        private readonly TreeViewColumn descriptionCol;
        /// <summary>
        /// Wraps the store. The sorter wraps this filter and the tree shows the sorter, so iters
        /// taken from the tree's selection belong to the sorter, not to the store.
        /// </summary>
        private readonly TreeModelFilter filter;
        private readonly TreeViewColumn frequencyCol;
        /// <summary>
        /// Created only for admins and null otherwise, like usernameCol and permissionsCol below,
        /// which depend on other roles.
        /// </summary>
        private readonly TreeViewColumn idCol;
        private readonly TreeViewColumn nameCol;
        private readonly TreeViewColumn paramsCol;
        private readonly TreeViewColumn scheduleCol;
        private readonly TreeModelSort sorter;
        private readonly ListStore store;
        private readonly TreeViewColumn templateCol;
        private readonly TreeView tree;
        private readonly TreeViewColumn usernameCol;
        private readonly TreeViewColumn permissionsCol;
        /// <summary>
        /// Read by FilterReportRequests on every visibility check. Changing it has no effect until
        /// Refilter is called.
        /// </summary>
        private ReportFilter filterType;

        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        public EnterpriseReportList() : base(false, 0)
        {
            // The store has a single column of type ReportRequest, so every read and write in this
            // class uses column index 0.
            var value = new[] {typeof (ReportRequest)};
            store = new ListStore(value);

            filter = new TreeModelFilter(store, null)
            {
                VisibleFunc = FilterReportRequests
            };

            // Sorting is layered over the filter, so it only orders rows that are already visible.
            sorter = new TreeModelSort(filter);

            tree = new A5TreeView(sorter)
            {
                EnableSearch = false,
                HeadersClickable = true
            };

            tree.Selection.Mode = SelectionMode.Multiple;

            // Sets the base and background colours for the hover (Prelight) state.
            tree.ModifyBase(StateType.Prelight, Style.White);
            tree.ModifyBg(StateType.Prelight, Style.White);

            //If active user is a standard, we don't show Id. If admin, show Id column
            if(AccountServerManager.ActiveUserIsAdmin)
            {
                // Each column follows the same three steps. AddTreeViewColumn sets the column's
                // SortColumnId to the enum's int value, and SetSortFunc registers the comparer
                // under that same id, so clicking the header uses this comparer. A different id in
                // either place would leave the header without a sort function.
                idCol = AddTreeViewColumn(ReportRequestColumn.Id, OnRenderId);
                sorter.SetSortFunc((int) ReportRequestColumn.Id, OnSortById);
                tree.AppendColumn(idCol);
            }

            categoryCol = AddTreeViewColumn(ReportRequestColumn.Category, OnRenderCategory);
            sorter.SetSortFunc((int) ReportRequestColumn.Category, OnSortByCategory);
            tree.AppendColumn(categoryCol);

            templateCol = AddTreeViewColumn(ReportRequestColumn.Template, OnRenderTemplate);
            sorter.SetSortFunc((int) ReportRequestColumn.Template, OnSortByTemplate);
            tree.AppendColumn(templateCol);

            nameCol = AddTreeViewColumn(ReportRequestColumn.Name, OnRenderName);
            sorter.SetSortFunc((int) ReportRequestColumn.Name, OnSortByName);
            tree.AppendColumn(nameCol);

            descriptionCol = AddTreeViewColumn(ReportRequestColumn.Description, OnRenderDescription);
            sorter.SetSortFunc((int) ReportRequestColumn.Description, OnSortByDescription);
            tree.AppendColumn(descriptionCol);

            frequencyCol = AddTreeViewColumn(ReportRequestColumn.Frequency, OnRenderFrequency);
            sorter.SetSortFunc((int) ReportRequestColumn.Frequency, OnSortByFrequency);
            tree.AppendColumn(frequencyCol);

            scheduleCol = AddTreeViewColumn(ReportRequestColumn.Schedule, OnRenderSchedule);
            sorter.SetSortFunc((int) ReportRequestColumn.Schedule, OnSortBySchedule);
            tree.AppendColumn(scheduleCol);

            paramsCol = AddTreeViewColumn(ReportRequestColumn.Parameters, OnRenderParams);
            sorter.SetSortFunc((int) ReportRequestColumn.Parameters, OnSortByParameters);
            tree.AppendColumn(paramsCol);

            deliveryCol = AddTreeViewColumn(ReportRequestColumn.Delivery, OnRenderDelivery);
            sorter.SetSortFunc((int) ReportRequestColumn.Delivery, OnSortByDelivery);
            tree.AppendColumn(deliveryCol);

            
            //If active user is admin or group admin we show Owner column
            if(AccountServerManager.ActiveUserIsAdmin || AccountServerManager.ActiveUserIsGroupAdmin)
            {
                // Shown to admins and group admins. For everyone else, usernameCol stays null.
                usernameCol = AddTreeViewColumn(ReportRequestColumn.Owner, OnRenderUsername);
                sorter.SetSortFunc((int) ReportRequestColumn.Owner, OnSortByUsername);
                tree.AppendColumn(usernameCol);
            }

            //If active user is readonly group admin we show permissions column
            if (AccountServerManager.ActiveUserIsReadonlyGroupAdmin)
            {
            // Only readonly group admins get this column. For everyone else, permissionsCol stays
            // null, which is why LoadSettings null-checks it.
            permissionsCol = AddTreeViewColumn(ReportRequestColumn.Permissions, OnRenderPermissions);
            sorter.SetSortFunc((int) ReportRequestColumn.Permissions, OnSortByPermissions);
            tree.AppendColumn(permissionsCol);
            }

            var scrollWin = new ScrolledWindow
            {
                ShadowType = ShadowType.None
            };

            // On both axes, scrollbars appear only when the content overflows.
            scrollWin.SetPolicy(PolicyType.Automatic, PolicyType.Automatic);

            scrollWin.Add(tree);
            scrollWin.ShowAll();

            // The scrolled window expands and fills all the space in the box.
            PackStart(scrollWin, true, true, 0);
            ShowAll();
        }

        #region Custom Properties

        public TreeView Tree => tree;

        public ListStore Store => store;

        /// <summary>
        /// Setting this does not refilter. Call Refilter afterwards.
        /// </summary>
        public ReportFilter FilterType
        {
            get => filterType;
            set => filterType = value;
        }
        /// <summary>
        /// Compared with each request's Category when FilterType is FilterByCategory.
        /// </summary>
        public string FilterCategory { get; set; }
        public string FilterTemplate { get; set; }

        #endregion

        #region Methods

        #region Columns

        /// <summary>
        /// Uses the enum member's name as the resource key. For example, ReportRequestColumn.Name
        /// looks up the key "Name" in ResMan. The same member names serve as keys in the saved
        /// column settings.
        /// </summary>
        private static string GetNameForColumn(ReportRequestColumn columnEnum)
        {
            var name = Enum.GetName(columnEnum.GetType(), columnEnum);

            return ResMan.GetString(name);
        }

        /// <summary>
        /// Builds a clickable, resizable, reorderable text column but does not append it. The
        /// caller appends it to the tree after registering the matching sort function.
        /// </summary>
        private static TreeViewColumn AddTreeViewColumn(ReportRequestColumn columnEnum,TreeCellDataFunc func)
        {
            var cell = new CellRendererText();

            TreeViewColumn col = new ReportRequestTreeViewColumn(columnEnum, GetNameForColumn(columnEnum), cell);

            col.SetCellDataFunc(cell, func);
            col.Resizable = true;
            col.Reorderable = true;
            col.SortColumnId = (int)columnEnum;
            col.Clickable = true;

            return col;
        }

        #endregion

        #region List interaction

        /// <summary>
        /// Re-runs FilterReportRequests on every store row so that changes to FilterType or
        /// FilterCategory take effect.
        /// </summary>
        public void Refilter() => filter.Refilter();

        /// <summary>
        /// Appends to the end of the store. The order on screen comes from the sorter, not from
        /// insertion order.
        /// </summary>
        public void AddReportRequest(ReportRequest request)
        {
            store.AppendValues(request);
        }

        /// <summary>
        /// Scans the store linearly and removes only the first row whose request has the same Id.
        /// Returns false for an empty store or when nothing matches.
        /// </summary>
        public bool RemoveReportRequest(ReportRequest request)
        {
            store.GetIterFirst(out var iter);

            if (iter.Equals(TreeIter.Zero))
            {
                return false;
            }

            do
            {
                if (store.GetValue(iter, 0) is ReportRequest req && req.Id == request.Id)
                {
                    return store.Remove(ref iter);
                }
            } while (store.IterNext(ref iter));

            return false;
        }

        /// <summary>
        /// For each Uid, rescans from the first row and removes only the first matching row. A Uid
        /// with no match is skipped. Returns false as soon as the store is empty at the start of a
        /// pass, even if earlier Uids were removed. For example, with two rows and Uids [a, b, c],
        /// where a and b match, the third pass finds the store empty and returns false. The finally
        /// block thaws the tree on every exit, including that early return.
        /// </summary>
        public bool RemoveReportRequests(string[] requestUids)
        {
            try
            {
                tree.FreezeChildNotify(); //To limit trigging of the re-rendering of elements
                //looping trought the report request uids
                for (var i = 0; i < requestUids.Length; i++)
                {
                    store.GetIterFirst(out var iter);

                    //is there any iter
                    if(iter.Equals(TreeIter.Zero)) { return false;}

                    do
                    {
                        // A continue inside do-while jumps to the IterNext condition, so rows that
                        // don't match still advance the scan.
                        if (!(store.GetValue(iter, 0) is ReportRequest req && req.Uid.Equals(requestUids[i]))) continue;
                       
                        // Remove moves the iter on to the next row, or invalidates it after the
                        // last row, so the break is needed to stop the scan from using that iter.
                        store.Remove(ref iter);
                        break;
                    }
                    while (store.IterNext(ref iter));     
                }
            }
            finally
            {
                tree.ThawChildNotify();
            }

            return true;
        }

        /// <summary>
        /// Finds the first row whose request has the same Id and replaces the object stored there.
        /// Does nothing if the store is empty or no Id matches.
        /// </summary>
        public void UpdateReportRequest(ReportRequest request)
        {
            store.GetIterFirst(out var iter);

            if (iter.Equals(TreeIter.Zero))
            {
                return;
            }

            do
            {
                if (store.GetValue(iter, 0) is ReportRequest req && req.Id == request.Id)
                {
                    UpdateReportRequest(iter, request);
                    return;
                }
            } while (store.IterNext(ref iter));
        }

        /// <summary>
        /// The iter must come from the store itself, not from the filter or sorter models.
        /// Replacing the value makes the filter and sorter re-evaluate that row.
        /// </summary>
        public void UpdateReportRequest(TreeIter iter, ReportRequest request)
        {
            if (iter.Equals(TreeIter.Zero))
            {
                return;
            }

            tree.FreezeChildNotify(); //To limit trigging of the re-rendering of elements
            try
            {
                store.SetValue(iter, 0, request);
            }
            finally 
            {
                tree.ThawChildNotify();
            }
        }

        public void Clear() => store.Clear();

        /// <summary>
        /// Reads column 0 through whichever model the iter belongs to. For selection iters, pass
        /// the tree's model (the sorter). Returns null if the value is not a ReportRequest.
        /// </summary>
        public ReportRequest GetRequestForIter(TreeModel model, TreeIter iter) => model.GetValue(iter, 0) as ReportRequest;

        /// <summary>
        /// Visibility callback for the filter. FilterByAll shows every row. FilterByCategory shows
        /// only rows whose Category exactly equals FilterCategory, using case-sensitive
        /// String.Equals, and hides rows that hold no ReportRequest. Any other filter value hides
        /// every row.
        /// </summary>
        private bool FilterReportRequests(TreeModel model, TreeIter iter)
        {
            switch (filterType)
            {
                case ReportFilter.FilterByAll:
                    return true;
                case ReportFilter.FilterByCategory:
                    if (model.GetValue(iter, 0) is not ReportRequest req) return false;
                    return req.Category.Equals(FilterCategory);
            }

            return false;
        }

        /// <summary>
        /// Checks every store row, ignoring the current filter, for a request whose Category equals
        /// filterCat. Returns false for an empty store.
        /// </summary>
        public bool HasCategory(string filterCat)
        {
            store.GetIterFirst(out var iter);

            if (iter.Equals(TreeIter.Zero))
            {
                return false;
            }

            do
            {
                var req = store.GetValue(iter, 0) as ReportRequest;
                if (req.Category.Equals(filterCat)) return true;
            } while (store.IterNext(ref iter));

            return false;
        }

        #endregion

        #region Column Render-methods

        /// <summary>
        /// Every render function follows this pattern: it reads the row's ReportRequest and sets
        /// the cell text. If the renderer is not a text renderer or the row holds no request, the
        /// cell is left untouched.
        /// </summary>
        private static void OnRenderId(TreeViewColumn column, CellRenderer cell, TreeModel model, TreeIter iter)
        {
            if (cell is CellRendererText crt && model.GetValue(iter, 0) is ReportRequest req)
            {
                crt.Text = req.Id.ToString();
            }
        }

        private static void OnRenderUid(TreeViewColumn column, CellRenderer cell, TreeModel model, TreeIter iter)
        {
            if (cell is CellRendererText crt && model.GetValue(iter, 0) is ReportRequest req)
            {
                crt.Text = req.Uid;
            }
        }

        private static void OnRenderCategory(TreeViewColumn column, CellRenderer cell, TreeModel model, TreeIter iter)
        {
            if (cell is CellRendererText crt && model.GetValue(iter, 0) is ReportRequest req)
            {
                crt.Text = req.Category;
            }
        }

        private static void OnRenderTemplate(TreeViewColumn column, CellRenderer cell, TreeModel model, TreeIter iter)
        {
            if (cell is CellRendererText crt && model.GetValue(iter, 0) is ReportRequest req)
            {
                crt.Text = req.Template;
            }
        }

        private static void OnRenderName(TreeViewColumn column, CellRenderer cell, TreeModel model, TreeIter iter)
        {
            if (cell is CellRendererText crt && model.GetValue(iter, 0) is ReportRequest req)
            {
                crt.Text = req.Name;
            }
        }

        private static void OnRenderDescription(TreeViewColumn column, CellRenderer cell, TreeModel model, TreeIter iter)
        {
            if (cell is CellRendererText crt && model.GetValue(iter, 0) is ReportRequest req)
            {
                crt.Text = req.Description;
            }
        }

        /// <summary>
        /// Shows the raw enum member name of the schedule's frequency, not a localized string.
        /// </summary>
        private static void OnRenderFrequency(TreeViewColumn column, CellRenderer cell, TreeModel model, TreeIter iter)
        {
            if (cell is CellRendererText crt && model.GetValue(iter, 0) is ReportRequest req)
            {
                crt.Text = Enum.GetName(typeof (ReportFrequencyEnum), req.Schedule.Frequency);
            }
        }

        private static void OnRenderSchedule(TreeViewColumn column, CellRenderer cell, TreeModel model, TreeIter iter)
        {
            if (cell is CellRendererText crt && model.GetValue(iter, 0) is ReportRequest req)
            {
                crt.Text = ReportUtils.ScheduleText(req.Schedule);
            }
        }

        private static void OnRenderParams(TreeViewColumn column, CellRenderer cell, TreeModel model, TreeIter iter)
        {
            if (cell is CellRendererText crt && model.GetValue(iter, 0) is ReportRequest req)
            {
                // An empty parameter list shows an empty string, and ReportUtils is not called.
                crt.Text = req.Params.Count > 0 ? ReportUtils.ParamsDisplayText(req.Params) : string.Empty;
            }
        }

        private static void OnRenderDelivery(TreeViewColumn column, CellRenderer cell, TreeModel model, TreeIter iter)
        {
            if (cell is CellRendererText crt && model.GetValue(iter, 0) is ReportRequest req)
            {
                crt.Text = ReportUtils.DeliveryText(req.Delivery);
            }
        }

        private static void OnRenderUsername(TreeViewColumn column, CellRenderer cell, TreeModel model, TreeIter iter)
        {
            if (cell is CellRendererText crt && model.GetValue(iter, 0) is ReportRequest req)
            {
                crt.Text = req.Username;
            }
        }

        private static AccountServerInfo GetActiveServerInfo()
        {
            return AccountServerManager.Instance.ActiveServer;
        }

        /// <summary>
        /// Returns "Read Only" when the active user is a readonly group admin and the request
        /// belongs to a different user name. Otherwise returns "Edit". The role is re-checked on
        /// every call rather than taken from construction time.
        /// </summary>
        private static string GetPermissionsCellText(ReportRequest request)
        {
            return AccountServerManager.ActiveUserIsReadonlyGroupAdmin &&
                   GetActiveServerInfo().UserName != request.Username
                ? "Read Only"
                : "Edit";
        }

        private static void OnRenderPermissions(TreeViewColumn column, CellRenderer cell, TreeModel model, TreeIter iter)
        {
            if (cell is CellRendererText crt && model.GetValue(iter, 0) is ReportRequest req)
            {
                crt.Text = GetPermissionsCellText(req);
            }
        }

        #endregion

        #region Column Sorters

        /// <summary>
        /// Every comparer returns 0 (equal) when either row holds no ReportRequest, so such rows
        /// are never reordered against others.
        /// </summary>
        private static int OnSortById(TreeModel model, TreeIter a, TreeIter b)
        {
            if (!(model.GetValue(a, 0) is ReportRequest reqA) || !(model.GetValue(b, 0) is ReportRequest reqB)) return 0;

            return reqA.Id.CompareTo(reqB.Id);
        }

        private static int OnSortByUid(TreeModel model, TreeIter a, TreeIter b)
        {
            if (!(model.GetValue(a, 0) is ReportRequest reqA) || !(model.GetValue(b, 0) is ReportRequest reqB)) return 0;

            return reqA.Uid.CompareTo(reqB.Uid);
        }

        private static int OnSortByCategory(TreeModel model, TreeIter a, TreeIter b)
        {
            if (!(model.GetValue(a, 0) is ReportRequest reqA) || !(model.GetValue(b, 0) is ReportRequest reqB)) return 0;

            return reqA.Category.CompareTo(reqB.Category);
        }

        private static int OnSortByTemplate(TreeModel model, TreeIter a, TreeIter b)
        {
            if (!(model.GetValue(a, 0) is ReportRequest reqA) || !(model.GetValue(b, 0) is ReportRequest reqB)) return 0;

            return reqA.Template.CompareTo(reqB.Template);
        }

        private static int OnSortByName(TreeModel model, TreeIter a, TreeIter b)
        {
            if (!(model.GetValue(a, 0) is ReportRequest reqA) || !(model.GetValue(b, 0) is ReportRequest reqB)) return 0;

            return reqA.Name.CompareTo(reqB.Name);
        }

        private static int OnSortByDescription(TreeModel model, TreeIter a, TreeIter b)
        {
            if (!(model.GetValue(a, 0) is ReportRequest reqA) || !(model.GetValue(b, 0) is ReportRequest reqB)) return 0;

            return reqA.Description.CompareTo(reqB.Description);
        }

        /// <summary>
        /// Orders alphabetically by the displayed member name, not by the enum's numeric value.
        /// </summary>
        private static int OnSortByFrequency(TreeModel model, TreeIter a, TreeIter b)
        {
            if (!(model.GetValue(a, 0) is ReportRequest reqA) || !(model.GetValue(b, 0) is ReportRequest reqB)) return 0;

            var freqA = Enum.GetName(typeof(ReportFrequencyEnum), reqA.Schedule.Frequency);
            var freqB = Enum.GetName(typeof(ReportFrequencyEnum), reqB.Schedule.Frequency);

            return freqA.CompareTo(freqB);
        }

        private static int OnSortBySchedule(TreeModel model, TreeIter a, TreeIter b)
        {
            if (!(model.GetValue(a, 0) is ReportRequest reqA) || !(model.GetValue(b, 0) is ReportRequest reqB)) return 0;

            return reqA.Schedule.CompareTo(reqB.Schedule);
        }

        /// <summary>
        /// Unlike OnRenderParams, this calls ParamsDisplayText even for empty parameter lists.
        /// </summary>
        private static int OnSortByParameters(TreeModel model, TreeIter a, TreeIter b)
        {
            if (!(model.GetValue(a, 0) is ReportRequest reqA) || !(model.GetValue(b, 0) is ReportRequest reqB)) return 0;

            return ReportUtils.ParamsDisplayText(reqA.Params).CompareTo(
                ReportUtils.ParamsDisplayText(reqB.Params));
        }

        private static int OnSortByDelivery(TreeModel model, TreeIter a, TreeIter b)
        {
            if (!(model.GetValue(a, 0) is ReportRequest reqA) || !(model.GetValue(b, 0) is ReportRequest reqB)) return 0;

            return ReportUtils.DeliveryText(reqA.Delivery).CompareTo(ReportUtils.DeliveryText(reqB.Delivery));
        }

        private static int OnSortByUsername(TreeModel model, TreeIter a, TreeIter b)
        {
            if (!(model.GetValue(a, 0) is ReportRequest reqA) || !(model.GetValue(b, 0) is ReportRequest reqB)) return 0;

            return reqA.Username.CompareTo(reqB.Username);
        }

        /// <summary>
        /// Compares the two possible strings, so "Edit" rows sort before "Read Only" rows in
        /// ascending order.
        /// </summary>
        private static int OnSortByPermissions(TreeModel model, TreeIter a, TreeIter b)
        {
            if (!(model.GetValue(a, 0) is ReportRequest reqA) || !(model.GetValue(b, 0) is ReportRequest reqB)) return 0;

            return GetPermissionsCellText(reqA).CompareTo(GetPermissionsCellText(reqB));
        }

        #endregion

        #region Settings

        /// <summary>
        /// Replaces the saved list with the tree's current columns in on-screen order, keyed by
        /// enum name with their visibility. Only columns created for this user are present, and any
        /// column that is not a ReportRequestTreeViewColumn is skipped.
        /// </summary>
        public void SaveSettings()
        {
            AppSettings.Instance.reportRequestColumns.Clear();

            foreach (var col in tree.Columns)
            {
                if (col is not ReportRequestTreeViewColumn realCol) continue;
                var name = Enum.GetName(realCol.ColumnId.GetType(), realCol.ColumnId);
                AppSettings.Instance.reportRequestColumns.Add(new TreeSetting(name, realCol.Visible));
            }
        }

        /// <summary>
        /// Writes one entry for every enum value in declaration order, all visible except Id. For
        /// non-admins, the Id and Owner entries are left out.
        /// </summary>
        private static void StoreDefaultSettings()
        {
            AppSettings.Instance.reportRequestColumns.Clear();

            var cols = (ReportRequestColumn[]) Enum.GetValues(typeof(ReportRequestColumn));

            var isAdmin = AccountServerManager.ActiveUserIsAdmin;

            foreach (var col in cols)
            {
                if (!isAdmin && (col == ReportRequestColumn.Id || col == ReportRequestColumn.Owner))
                {
                    continue;
                }

                var visible = true;

                switch (col)
                {
                    case ReportRequestColumn.Id:
                        visible = false;
                        break;
                }

                var name = Enum.GetName(col.GetType(), col);
                AppSettings.Instance.reportRequestColumns.Add(new TreeSetting(name, visible));
            }
        }

        /// <summary>
        /// Rebuilds the saved order from front to back by moving each applied column right after
        /// the column now at position itr - 1. For example, saved [Name, Category] first moves Name
        /// to the front, then moves Category after tree.Columns[0], which is now Name. Names not in
        /// the enum are skipped without advancing itr. For non-admins, Id and Owner entries are
        /// skipped too, so a group admin's existing Owner column keeps its current place and
        /// visibility. Any exception stops the remaining entries and prints a message to the
        /// console, but columns already moved stay moved.
        /// </summary>
        public void LoadSettings()
        {
            var isAdmin = AccountServerManager.ActiveUserIsAdmin;

            var itr = -1;

            try
            {
                

                foreach (TreeSetting col in AppSettings.Instance.reportRequestColumns)
                {
                    if (!Enum.IsDefined(typeof (ReportRequestColumn), col.ColName)) continue;

                    var columnEnum = (ReportRequestColumn) Enum.Parse(typeof (ReportRequestColumn), col.ColName);

                    if (!isAdmin)
                    {
                        switch (columnEnum)
                        {
                            case ReportRequestColumn.Id:
                                continue;

                            case ReportRequestColumn.Owner:
                                continue;
                        }
                    }

                    itr++;

                    // A null anchor moves the column to the first position.
                    var after = itr == 0 ? null : tree.Columns[itr - 1];

                    switch (columnEnum)
                    {
                        case ReportRequestColumn.Id:
                            tree.MoveColumnAfter(idCol, after);
                            idCol.Visible = col.Visible;
                            break;

                        case ReportRequestColumn.Category:
                            tree.MoveColumnAfter(categoryCol, after);
                            categoryCol.Visible = col.Visible;
                            break;

                        case ReportRequestColumn.Template:
                            tree.MoveColumnAfter(templateCol, after);
                            templateCol.Visible = col.Visible;
                            break;
                        
                        case ReportRequestColumn.Name:
                            tree.MoveColumnAfter(nameCol, after);
                            nameCol.Visible = col.Visible;
                            break;

                        case ReportRequestColumn.Description:
                            tree.MoveColumnAfter(descriptionCol, after);
                            descriptionCol.Visible = col.Visible;
                            break;

                        case ReportRequestColumn.Frequency:
                            tree.MoveColumnAfter(frequencyCol, after);
                            frequencyCol.Visible = col.Visible;
                            break;

                        case ReportRequestColumn.Schedule:
                            tree.MoveColumnAfter(scheduleCol, after);
                            scheduleCol.Visible = col.Visible;
                            break;

                        case ReportRequestColumn.Parameters:
                            tree.MoveColumnAfter(paramsCol, after);
                            paramsCol.Visible = col.Visible;
                            break;

                        case ReportRequestColumn.Delivery:
                            tree.MoveColumnAfter(deliveryCol, after);
                            deliveryCol.Visible = col.Visible;
                            break;

                        case ReportRequestColumn.Owner:
                            tree.MoveColumnAfter(usernameCol, after);
                            usernameCol.Visible = col.Visible;
                            break;

                        case ReportRequestColumn.Permissions:
                            if (permissionsCol != null)
                            {
                                tree.MoveColumnAfter(permissionsCol, after);
                                permissionsCol.Visible = col.Visible;
                            }
                            break;
                    }
                }
            }
            catch (Exception)
            {
                Console.WriteLine("Failed to load report request columns from settings file");
            }
        }

        #endregion

        /// <summary>
        /// Opens the column dialog over the tree's top-level window. Run blocks until the dialog
        /// closes, then the dialog is destroyed and disposed.
        /// </summary>
        public void CustomizeColumns()
        {
            using (var dlg = new TreeViewColumnDialog(ResMan.GetString("ListCustomizeColumnsColumn"), tree.Toplevel as Window, tree))
            {
                dlg.OnRestoreDefaults += OnRestoreDefaults;
                dlg.Run();
                dlg.Destroy();
            }
        }

        /// <summary>
        /// The order matters. The defaults must be written to AppSettings before LoadSettings reads
        /// them back into the tree. Nothing is saved here, so SaveSettings must be called to
        /// capture the result.
        /// </summary>
        private void OnRestoreDefaults()
        {
            StoreDefaultSettings();
            LoadSettings();
        }

        #endregion
    }
}

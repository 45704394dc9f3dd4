/*
 * Builds and sorts the per-group account table of the accounts view. showAccounts finds the group
 * selected in the left tree, stepping up to the parent when an agent row is selected. It reuses
 * the CustomFieldTreeStore cached for that group path in _accountStores, or else fetches account
 * detail structs over XML-RPC. It then builds a store with 46 fixed columns plus one string column
 * per custom field, fills one row per account and asks before loading further pages. The
 * comparison delegates here order rows in the left tree, the group stores and the groups summary
 * store, and onSortColumnChanged saves the chosen sort column and order in AppSettings so that
 * stores built later start with them. CreateIconSets registers the stock icons from image files.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Gtk;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Linq;
using com.garmevan.console.reportsview;
using com.garmevan.console.common;
using com.garmevan.console.backupagentsview;
using com.garmevan.console.guiutil;
using com.garmevan.console.framework;
using static com.garmevan.console.accountsview.AccountsView;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using System.Security.Cryptography.X509Certificates;
using CookComputing.XmlRpc;

namespace com.garmevan.console.accountsview
{
	///<summary> The "Accounts" view plugin.</summary>

	public partial class AccountsView : ViewPlugin
	{
        /// <summary>
        /// Handler attached to the SortColumnChanged event of each group store. It reads the
        /// store's current sort column and order. It copies them into AppSettings and sets
        /// sortOrderChanged only when either value differs from the saved one, so a repeated event
        /// with the same settings marks no change. A sender that is not a TreeStore is ignored.
        /// </summary>
        public void onSortColumnChanged(object sender, EventArgs e)
        {
            int columnId;
            SortType order;
            TreeStore model = sender as TreeStore;
            if(model == null)
                return;
            model.GetSortColumnId(out columnId, out order);
            if (AppSettings.Instance.sortColumnID != columnId || AppSettings.Instance.sortOrder != order)
            {
                sortOrderChanged = true;
                AppSettings.Instance.sortColumnID = columnId;
                AppSettings.Instance.sortOrder = order;
            }
        }

        /// <summary>
        /// Shows the account table for the group selected in the left tree. showAccountsBusy is set
        /// on entry and reset in the finally block, so a call made while a build is still running
        /// returns at once and leaves the first build to finish.
        /// </summary>
        private void showAccounts()
        {
            if (showAccountsBusy)
                // Someone call again. Wait for processing to finish.
                return;

            try
            {
                showAccountsBusy = true;

                // Disable indirect events
                _groupSpecificTree.Model = null;

                TreeIter groupIter;
                TreeModel tmpModel;

                // Find the iter within model a for the current selected account
                _leftTree.Selection.GetSelected(out tmpModel, out groupIter);

                // If an agent is selected use its parent group instead
                object node = tmpModel.GetValue(groupIter, TreeViewColumnsEnum.Level.ToInt());
                // Agent rows sit one level below their group, so IterParent moves the iter up to
                // the group row, whose name and path are read next.
                if (Level.Agent == (Level)node)
                {
                    _leftTree.Model.IterParent(out groupIter, groupIter);
                }

                string groupName = (string)_leftTreeStore.GetValue(groupIter, TreeViewColumnsEnum.GroupName.ToInt());

                string groupPath = (string)_leftTreeStore.GetValue(groupIter, TreeViewColumnsEnum.GroupPath.ToInt());

                // The group path is the key into _accountStores. Before the first visit the entry
                // is empty and the cast yields null. Sync and SelectInGroupSummaryStore run before
                // the cache check on both paths.
                CustomFieldTreeStore groupStore = (CustomFieldTreeStore)_accountStores[groupPath];
                _customFieldColumns.Sync(_groupSpecificTree, groupStore);
                SelectInGroupSummaryStore(groupPath);

                // Check whether we have a filled account tree in store already
                if (_accountStores[groupPath] != null)
                {
                    // A cached store is shown as it is, without fetching again, so the account
                    // data stays as it was loaded for as long as the entry remains in
                    // _accountStores.
                    _groupSpecificTree.Model = (TreeModel)_accountStores[groupPath];
                    _currentAccountsModel = groupStore;
                    CalcGroupSpecificSummaryRow((CustomFieldTreeStore)groupStore);
                }
                else
                {
                    // Specify a set of columns to use for storing data
                    // - too bad GTK# doesn't implement generic, typing would be so much easier ;)

                    Type[] initialTypes = new Type[] 
                    {	typeof(string),     /* 0 user_name*/
				        typeof(int),		/* 1 acc_limit*/
				        typeof(bool),		/* 2 enabled*/
				        typeof(bool),		/* 3 paying*/
				        typeof(long),		/* 4 on_disk*/
				        typeof(int),		/* 5 arc_count*/
				        typeof(long),		/* 6 files_selected*/
				        typeof(bool),		/* 7 mirroring_enabled*/
				        typeof(long),		/* 8 filefoldercount*/
				        typeof(int[]),		/* 9 licences*/
				        typeof(long),			/* 10 overlimit*/
				        typeof(string),		/* 11 fsIP*/
				        typeof(string),		/* 12 lastIP*/
				        typeof(DateTime),		/* 13 create date*/
				        typeof(DateTime),		/* 14 last backup date*/
				        typeof(long),			/* 15 data_selected*/
				        typeof(long),			/* 16 data_protected*/
				        typeof(string),		/* 17 MAC Address*/
				        typeof(int),			/* 18 Second Parent Column 5*/
				        typeof(ListStore),		/* 19 plugin List*/
				        typeof(bool),			/* 20 has_storage*/
                        typeof(long),           /* 21  backup size*/
                        typeof(float),           /* 22 percent of available space used */
                        typeof(string),           /* 23 VersionState*/
                        typeof(string),           /* 24 OSState*/
                        typeof(string),           /* 25 VMwareVersion*/
                        typeof(string),           /* 26 Brand name*/
                        typeof(string),           /* 27 Client Guid*/
                        typeof(bool),             /* 28 fsIpOverride*/
                        typeof(long),             /* 29 dataprotectedAll*/
                        typeof(long),            /* 30 dataprotectedDup*/
                        typeof(long),            /* 31 SaveLocal Size*/
                        typeof(decimal),         /* 32 SaveLocal Percentage*/
                        typeof(UInt32),         /* 33 Row Index / Original sorting*/
                        typeof(int),             /* 34 LastBackupStatus*/
                        typeof(string),          /* 35 LastBackupMessage*/
                        typeof(long),           /* 36 OnDiskFootprint*/
                        typeof(long),           /* 37 ArchiveSize*/
                        typeof(long),           /* 38 ArchiveCount*/
                        typeof(DateTime),        /* 39 LastArchiveDate */
                        typeof(DateTime),        /* 40 LastSearchDate */
                        typeof(int),             /* 41 SearchIndexPerc */
                        typeof(string),          /* 42 MaxClientVersion */
                        typeof(int),             /* 43 Mirror Priority */
                        typeof(string),             /* 44 Decommissioned */
                        typeof(string),          /* 45 Locale */
                    };

                    // First batch of account structs for the group, fetched with an empty filter
                    // string. When the active server has a page size, the loop below decides from
                    // this batch's length whether more pages exist.
                    XmlRpcStruct[] fullUserDetails = fetchAllUsersDetails(groupPath, string.Empty);

                    // If no accounts was returned create list without columns
                    if (fullUserDetails.Length == 0)
                    {
                        //Create new tree view model
                        _groupSpecificTree.Model = new CustomFieldTreeStore(initialTypes);
                        //Set tree store sorting event handler
                        ((CustomFieldTreeStore)_groupSpecificTree.Model).SortColumnChanged += onSortColumnChanged;
                        // An empty group still gets a store with only the fixed columns, cached
                        // under its path, so later visits skip the fetch. This branch neither
                        // touches the custom field columns already in the tree nor sets sort
                        // functions.
                        _currentAccountsModel = _groupSpecificTree.Model;

                        _accountStores[groupPath] = _groupSpecificTree.Model;
                        return;
                    }

                    // Regather the custom columns, get any additional columns and setup the sort functions.
                    var customFieldColumns = _customFieldColumns.CreateColumns(fullUserDetails, initialTypes.Length, groupName, OnGroupSpecficTreeCellDraw);
                    Type customFieldColumnType = typeof(string);
                    var customFieldTypes = Enumerable.ToArray(Enumerable.Repeat(customFieldColumnType, customFieldColumns.Count));

                    // Remove old custom field columns
                    foreach (var column in _groupSpecificTree.Columns.Where(col => col is CustomFieldTreeColumn).ToList())
                    {
                        _groupSpecificTree.RemoveColumn(column);
                    }
                    // Add custom field columns.
                    foreach (var column in customFieldColumns)
                    {
                        _groupSpecificTree.AppendColumn(column);
                    }

                    // Fixed types first, then custom types. For example, with 3 custom fields the
                    // store has 49 columns: 0–45 fixed and 46–48 strings.
                    Type[] storeColumnTypes = new Type[initialTypes.Length + customFieldColumns.Count];
                    initialTypes.CopyTo(storeColumnTypes, 0);
                    customFieldTypes.CopyTo(storeColumnTypes, initialTypes.Length);

                    // Created new CustomFieldTreeStore
                    CustomFieldTreeStore store = new CustomFieldTreeStore(storeColumnTypes);
                    //Set tree store sorting event handler
                    store.SortColumnChanged += onSortColumnChanged;
                    // Assign custom columns to store.
                    store.Columns.AddRange(customFieldColumns);
                    // Every column, including the custom ones, sorts through OnTreeDefaultCompare,
                    // which picks its comparison from the store's current sort column.
                    store.DefaultSortFunc = OnTreeDefaultCompare;
                    for (int id = 0; id < store.NColumns; id++)
                    {
                        store.SetSortFunc(id, OnTreeDefaultCompare);
                    }
                    _groupSpecificTree.Model = store;
                    _currentAccountsModel = store;

                    // Keeps the custom columns of the last built store for code outside this
                    // method.
                    _currentCustomFieldTreeColumns = customFieldColumns;

                    // DefaultPageSize of the active server decides below whether more pages are
                    // requested.
                    AccountServerInfo si = AccountServerManager.Instance.ActiveServer;
                    // store account rows
                    uint accountRowIdx = 0;
                    int pageIdx = 1;
                    bool multiPage = false;
                    do
                    {
                        foreach (var userDetail in fullUserDetails)
                        {
                            ++accountRowIdx;

                            // Required keys are cast directly. A missing key or a value of another
                            // type makes these value-type casts throw, which ends the build, and
                            // finally still resets showAccountsBusy.
                            int limit = (int)userDetail["limit"];
                            bool enabled = (bool)userDetail["enabled"];
                            bool paying = (bool)userDetail["paying"];
                            int[] lics = userDetail["licences"] as int[];

                            ListStore subStore = new PluginsListStore();

                            // overlimit arrives as a string and is parsed with the current
                            // culture, whereas the optional size fields below pass
                            // InvariantCulture.
                            long overlimit = Convert.ToInt64((string)userDetail["overlimit"]);

                            string fsIP = (string)userDetail["fsIP"];
                            bool fsIPOverride = (bool)userDetail["fsIpOverride"];
                            string lastIP = (string)userDetail["lastIP"];

                            DateTime createDate = (DateTime)userDetail["createDate"];

                            // Each optional key gets a default that is used when the struct lacks
                            // it: an empty string, 0, or -1 for lastBackupStatus.
                            string clientGuid = string.Empty;
                            if (userDetail.ContainsKey("guid"))
                                clientGuid = (string)userDetail["guid"];

                            int lastBackupStatus = -1;
                            if (userDetail.ContainsKey("lastBackupStatus"))
                            {
                                lastBackupStatus = (int)userDetail["lastBackupStatus"];
                            }
                            string lastBackupMessage = string.Empty;
                            if (userDetail.ContainsKey("lastBackupMessage"))
                            {
                                lastBackupMessage = (string)userDetail["lastBackupMessage"];
                            }

                            long onDiskFootprint = 0;
                            if (userDetail.ContainsKey("onDiskFootprint"))
                            {
                                onDiskFootprint = Convert.ToInt64((string)userDetail["onDiskFootprint"], CultureInfo.InvariantCulture);
                            }

                            long archiveSize = 0;
                            if (userDetail.ContainsKey("archiveSize"))
                            {
                                archiveSize = Convert.ToInt64((string)userDetail["archiveSize"], CultureInfo.InvariantCulture);
                            }

                            long archiveCount = 0;
                            if (userDetail.ContainsKey("archiveCount"))
                            {
                                archiveCount = Convert.ToInt64((string)userDetail["archiveCount"], CultureInfo.InvariantCulture);
                            }

                            // The two archive and search dates are declared as object so that
                            // either a DateTime or the empty-string default can be passed to
                            // SetValue.
                            object lastArchiveDate = string.Empty;
                            if (userDetail.ContainsKey("lastArchiveDate"))
                            {
                                lastArchiveDate = (DateTime)userDetail["lastArchiveDate"];
                            }

                            object lastSearchDate = string.Empty;
                            if (userDetail.ContainsKey("lastSearchDate"))
                            {
                                lastSearchDate = (DateTime)userDetail["lastSearchDate"];
                            }

                            int searchIndexedPerc = 0;
                            if (userDetail.ContainsKey("searchIndexedPerc"))
                            {
                                searchIndexedPerc = (int)userDetail["searchIndexedPerc"];
                            }

                            string clientVersion = string.Empty;
                            if (userDetail.ContainsKey("clientVersion"))
                            {
                                clientVersion = (string)userDetail["clientVersion"];
                            }

                            object clientMaxVersion = string.Empty;
                            if (userDetail.ContainsKey("clientMaxVersion"))
                            {
                                clientMaxVersion = (string)userDetail["clientMaxVersion"];
                            }

                            int mirrorPriority = 0;
                            if (userDetail.ContainsKey("mirrorPriority"))
                            {
                                mirrorPriority = (int)userDetail["mirrorPriority"];
                            }
                            string decommissioned = string.Empty;
                            if (userDetail.ContainsKey("decommissioned"))
                            {
                                decommissioned = userDetail["decommissioned"].ToString();
                            }
                            string locale = string.Empty;
                            if (userDetail.ContainsKey("locale"))
                            {
                                locale = userDetail["locale"].ToString();
                            }

                            // Storage statistics default to zero, mirroringEnabled to true and the
                            // last backup date to an empty string. These defaults are written for
                            // every account whose hasStorage flag is false.
                            long onDisk = 0;
                            long backupSize = 0;
                            int arcCount = 0;

                            long filesSelected = 0;
                            bool mirroringEnabled = true;
                            long filefoldercount = 0;
                            long data_selected = 0;
                            long data_protected = 0;
                            object lastBackupDate = string.Empty;

                            long data_protectedAll = 0;
                            long data_protectedDup = 0;
                            long savingLocalSize = 0;
                            decimal savingLocalPerc = 0;

                            bool hasStorage = false;

                            string osState = String.Empty;
                            string vmwareVersion = String.Empty;
                            string brandName = String.Empty;

                            // Only accounts with storage carry these statistics. Inside this block
                            // every key is read without a presence check except dataprotectedDup.
                            // lastBackupDate and cbriefsize are also tested for null values before
                            // their conversion.
                            if ((bool)userDetail["hasStorage"])
                            {
                                hasStorage = true;
                                onDisk = Convert.ToInt64((string)userDetail["ondisk"]);
                                arcCount = (int)userDetail["arccount"];
                                filesSelected = Convert.ToInt64((string)userDetail["filesselected"]);
                                mirroringEnabled = (bool)userDetail["mirroringenabled"];
                                filefoldercount = Convert.ToInt64((string)userDetail["filefoldercount"]);
                                var lastBackupValue = userDetail["lastBackupDate"];
                                if (lastBackupValue != null)
                                {
                                    lastBackupDate = (DateTime)lastBackupValue;
                                }
                                data_selected = Convert.ToInt64((string)userDetail["dataselected"], CultureInfo.InvariantCulture);
                                data_protected = Convert.ToInt64((string)userDetail["dataprotected"], CultureInfo.InvariantCulture);
                                data_protectedAll = Convert.ToInt64((string)userDetail["dataprotectedAll"], CultureInfo.InvariantCulture);
                                if (userDetail.ContainsKey("dataprotectedDup"))
                                    data_protectedDup = Convert.ToInt64((string)userDetail["dataprotectedDup"], CultureInfo.InvariantCulture);
                                savingLocalSize = Convert.ToInt64((string)userDetail["savingLocalSize"], CultureInfo.InvariantCulture);
                                savingLocalPerc = Convert.ToDecimal((string)userDetail["savingLocalPerc"], CultureInfo.InvariantCulture);
                                var backupSizeValue = userDetail["cbriefsize"];
                                if (backupSizeValue != null)
                                {
                                    backupSize = Convert.ToInt64((string)backupSizeValue);
                                }

                                // infostring is parsed into key/value pairs using the active
                                // server info. A version from the clientVersion key wins; when
                                // that is empty and infostring has no version entry, TryGetValue
                                // leaves clientVersion null. The os, vmversion and brandname
                                // entries are reset to empty strings on a miss, because
                                // TryGetValue sets its out value to null.
                                string infoString = userDetail["infostring"] as string;
                                if (infoString != null)
                                {
                                    Dictionary<string, string> infoStringMap = ParseInfoString(infoString, si);
                                    if (string.IsNullOrEmpty(clientVersion))
                                    {
                                        infoStringMap.TryGetValue("version", out clientVersion);
                                    }

                                    if (!infoStringMap.TryGetValue("os", out osState))
                                    {
                                        osState = string.Empty;
                                    }

                                    if (!infoStringMap.TryGetValue("vmversion", out vmwareVersion))
                                    {
                                        vmwareVersion = string.Empty;
                                    }

                                    if (!infoStringMap.TryGetValue("brandname", out brandName))
                                    {
                                        brandName = string.Empty;
                                    }
                                }
                            }

                            // AppendValues fills columns 0–16 by position, so the argument order
                            // must follow initialTypes. All later columns are set by index on the
                            // returned iter.
                            TreeIter treeIter = store.AppendValues(
                                (string)userDetail["user"],
                                limit,
                                enabled,
                                paying,
                                onDisk,
                                arcCount,
                                filesSelected,
                                mirroringEnabled,
                                filefoldercount,
                                lics,
                                overlimit,
                                fsIP,
                                lastIP,
                                createDate,
                                lastBackupDate,
                                data_selected,
                                data_protected
                                );

                            store.SetValue(treeIter, TreeViewColumnsEnum.HasStorage.ToInt(), hasStorage);
                            // The long values are boxed to object before they reach SetValue.
                            store.SetValue(treeIter, (int)TreeViewColumnsEnum.BackupSize, (object)backupSize);
                            // limit is multiplied by 1048576L in long arithmetic, so large limits
                            // do not overflow int. Example: limit 1024 and data_protected
                            // 536870912 give 536870912 / 1073741824 × 100 = 50.
                            store.SetValue(treeIter, (int)TreeViewColumnsEnum.OnPercentage, ((float)data_protected / (float)(limit * 1048576L)) * 100f);
                            store.SetValue(treeIter, (int)TreeViewColumnsEnum.Version, clientVersion);
                            store.SetValue(treeIter, (int)TreeViewColumnsEnum.OS, osState);
                            store.SetValue(treeIter, (int)TreeViewColumnsEnum.VMwareVersion, vmwareVersion);
                            store.SetValue(treeIter, (int)TreeViewColumnsEnum.BrandName, brandName);
                            store.SetValue(treeIter, (int)TreeViewColumnsEnum.Guid, clientGuid);
                            store.SetValue(treeIter, (int)TreeViewColumnsEnum.FsIpOverride, fsIPOverride);
                            store.SetValue(treeIter, (int)TreeViewColumnsEnum.dataprotectedAll, (object)data_protectedAll);
                            store.SetValue(treeIter, (int)TreeViewColumnsEnum.DataprotectedDup, (object)data_protectedDup);
                            store.SetValue(treeIter, (int)TreeViewColumnsEnum.SavingLocalSize, (object)savingLocalSize);
                            store.SetValue(treeIter, (int)TreeViewColumnsEnum.SavingLocalPerc, savingLocalPerc);
                            store.SetValue(treeIter, (int)TreeViewColumnsEnum.RowId, accountRowIdx);
                            // The backup status and message are written only when showBackupStatus
                            // is set; otherwise those columns keep the store's default values.
                            if (showBackupStatus)
                            {
                                store.SetValue(treeIter, (int)TreeViewColumnsEnum.LastBackupStatus, lastBackupStatus);
                                store.SetValue(treeIter, (int)TreeViewColumnsEnum.LastBackupMessage, lastBackupMessage);
                            }
                            store.SetValue(treeIter, (int)TreeViewColumnsEnum.SavingLocalPerc, savingLocalPerc);
                            store.SetValue(treeIter, (int)TreeViewColumnsEnum.OnDiskFootprint, (object)onDiskFootprint);
                            store.SetValue(treeIter, (int)TreeViewColumnsEnum.ArchiveSize, (object)archiveSize);
                            store.SetValue(treeIter, (int)TreeViewColumnsEnum.ArchiveCount, (object)archiveCount);
                            store.SetValue(treeIter, (int)TreeViewColumnsEnum.LastArchiveDate, lastArchiveDate);
                            store.SetValue(treeIter, (int)TreeViewColumnsEnum.LastSearchDate, lastSearchDate);
                            store.SetValue(treeIter, (int)TreeViewColumnsEnum.SearchIndexPerc, searchIndexedPerc);
                            store.SetValue(treeIter, (int)TreeViewColumnsEnum.MaxVersion, clientMaxVersion);
                            store.SetValue(treeIter, (int)TreeViewColumnsEnum.MirrorPriority, mirrorPriority);
                            store.SetValue(treeIter, (int)TreeViewColumnsEnum.Decommissioned, decommissioned);
                            store.SetValue(treeIter, (int)TreeViewColumnsEnum.Locale, locale);

                            // The row's licence column holds its own PluginsListStore. It lists,
                            // as display strings, only the licence constants that
                            // PluginDefinitions.IsNonClient accepts. A null licence array leaves
                            // that list empty.
                            if (lics != null)
                            {
                                foreach (int lic in lics)
                                {
                                    if (PluginDefinitions.IsNonClient(lic))
                                    {
                                        subStore.AppendValues(PluginDefinitions.PluginConstToString(lic));
                                    }
                                }
                            }

                            store.SetValue(treeIter, TreeViewColumnsEnum.Licenses.ToInt(), subStore);

                            // Custom fields arrive as an array of structs with name and value.
                            // Each name is matched to a column by a case-sensitive,
                            // culture-sensitive string.Compare, and its value goes to that
                            // column's SortColumnId index. Fields with no matching column are
                            // skipped.
                            System.Array customFieldsStructs = userDetail["custom"] as System.Array;
                            if (customFieldsStructs != null)
                            {
                                foreach (CookComputing.XmlRpc.XmlRpcStruct customField in customFieldsStructs)
                                {
                                    foreach (var column in customFieldColumns)
                                    {
                                        string fieldName = (string)customField["name"];
                                        if (string.Compare(fieldName, column.Name) == 0)
                                        {
                                            store.SetValue(treeIter, column.SortColumnId, customField["value"]);
                                            break;
                                        }
                                    }
                                }
                            }
                        }

                        // A batch at least DefaultPageSize long is taken to mean more rows may
                        // exist. The user is asked only the first time, and after one yes
                        // multiPage skips further prompts. Paging stops at a shorter batch, at a
                        // null result, when the user declines, or when DefaultPageSize is 0.
                        // Example: with page size 500 and batches of 500, 500 and 120 there is one
                        // prompt, three pages and rows 1–620.
                        if (si.DefaultPageSize > 0 && fullUserDetails.Length >= si.DefaultPageSize)
                        {
                            if (multiPage || ResponseType.Yes == DialogUtils.ConfirmDialog(MainWindow, string.Format("Only the first {0} records were loaded, do you want to load the rest?", fullUserDetails.Length)))
                            {
                                multiPage = true;
                                ++pageIdx;
                                fullUserDetails = fetchAllUsersDetailsPaged(groupPath, string.Empty, pageIdx, si.DefaultPageSize);
                                if (fullUserDetails == null)
                                    break;
                            }
                            else
                            {
                                break;
                            }
                        }
                        else
                            break;
                    }
                    while (true);

                    // Save allocated tree 
                    _accountStores[groupPath] = store;

                    // Get sort type and set it to the store
                    if (AppSettings.Instance.sortColumnID != -2)
                        store.SetSortColumnId(AppSettings.Instance.sortColumnID, AppSettings.Instance.sortOrder);

                    // The summary row is computed once, after all pages have been added.
                    CalcGroupSpecificSummaryRow(store);
                }
            }
            finally
            {
                showAccountsBusy = false;
            }
        }

        /// <summary>Looks for an agent account in the model and returns an iter to it.</summary>
        /// <param name = "model">model to iter.</param>
        /// <param name = "account">account name to look for.</param>
        /// <returns>iter to matching agent account, or iterator to the head of the model if there is no match.</returns>
        private static TreeIter FindAgentIterFor(TreeModel model, string account)
        {
            // Only top-level rows are visited, since IterNext moves between siblings and never
            // into children. Names are matched with a case-sensitive, ordinal Equals.
            TreeIter agentIter;

            if (model.GetIterFirst(out agentIter))
            {
                do
                {
                    string agent = model.GetValue(agentIter, TreeViewColumnsEnum.Name.ToInt()) as string;
                    if (agent != null && agent.Equals(account)) //string.Equals fails to compile in mono/gmcs
                        break;
                } while (model.IterNext(ref agentIter));
            }

            return agentIter;
        }

        /// <summary>
        /// Left-tree ordering: each row is keyed by its BusinessName, or by its Name when
        /// BusinessName is null. A row with neither is placed after the other row, and unlike the
        /// sort functions below this ignores the sort order. Keys are compared as strings by
        /// NaturalStringComparer.
        /// </summary>
        private int OnLeftTreeCompare(TreeModel model, TreeIter a, TreeIter b)
        {
            var group_a = model.GetValue(a, TreeViewColumnsEnum.BusinessName.ToInt());
            var user_a = model.GetValue(a, TreeViewColumnsEnum.Name.ToInt());
            var value_a = group_a ?? user_a;
            if (value_a == null)
            {
                return 1;
            }

            var group_b = model.GetValue(b, TreeViewColumnsEnum.BusinessName.ToInt());
            var user_b = model.GetValue(b, TreeViewColumnsEnum.Name.ToInt());
            var value_b = group_b ?? user_b;
            if (value_b == null)
            {
                return -1;
            }

            return NaturalStringComparer.Compare(value_a.ToString(), value_b.ToString());
        }

        /// <summary>Implements the 'sort' criteria for nodes in the group-specific tree.</summary>
        private int OnTreeDefaultCompare(TreeModel model, TreeIter a, TreeIter b)
        {
            int sortColumnId;
            SortType type;

            ((TreeStore)model).GetSortColumnId(out sortColumnId, out type);

            object valueA = model.GetValue(a, TreeViewColumnsEnum.Name.ToInt());
            // Rows without a name go last. The sign depends on the order so they stay at the end
            // whichever way the column is sorted.
            if (valueA == null)
            {
                return type == SortType.Ascending ? 1 : -1;
            }

            object valueB = model.GetValue(b, TreeViewColumnsEnum.Name.ToInt());
            if (valueB == null)
            {
                return type == SortType.Ascending ? -1 : 1;
            }

            // Negative sort ids and the Name column compare the names read above. Any other column
            // first tries a type-specific comparer and otherwise falls back to its own raw values.
            if (sortColumnId >= 0)
            {
                if (sortColumnId != (int)TreeViewColumnsEnum.Name)
                {
                    // The comparer is chosen by store. Group account stores get the backup-date,
                    // create-date and ServerComp comparers, and the groups summary store gets the
                    // expiry-date comparer. Other columns fall through to the plain comparison.
                    if (model is CustomFieldTreeStore)
                    {
                        switch ((TreeViewColumnsEnum)sortColumnId)
                        {
                            case TreeViewColumnsEnum.LastBackupDate:
                                return OnTreeLastBackupDateCompare(model, a, b);
                            case TreeViewColumnsEnum.CreateDate:
                                return OnTreeCreateDateCompare(model, a, b);
                            case TreeViewColumnsEnum.ServerComp:
                                return OnTreeServerCompCompare(model, a, b);
                            default:
                                break;
                        }
                    }
                    else if (model == _currentGroupsStore)
                    {
                        switch ((TreeViewColumnsEnum)sortColumnId)
                        {
                            case TreeViewColumnsEnum.ExpiryDate:
                                return OnTreeExpiryDateCompare(model, a, b);
                            default:
                                break;
                        }
                    }

                    // In the fallback, values of any type, including numbers and dates without
                    // their own comparer, are compared through their ToString text.
                    valueA = model.GetValue(a, sortColumnId);
                    valueB = model.GetValue(b, sortColumnId);
                }
            }

            if (valueA == null)
            {
                return type == SortType.Ascending ? 1 : -1;
            }
            else if (valueB == null)
            {
                return type == SortType.Ascending ? -1 : 1;
            }

            return NaturalStringComparer.Compare(valueA.ToString(), valueB.ToString());
        }

        /// <summary>
        /// Ordering for the company column: keyed by BusinessName, or by Name when it is null, as
        /// in OnLeftTreeCompare. Null keys follow the sort order as in OnTreeDefaultCompare. The
        /// sort column itself is read only for its order.
        /// </summary>
        private int OnGroupCompanyCompare(TreeModel model, TreeIter a, TreeIter b)
        {
            int sortColumnId;
            SortType type;

            ((TreeStore)model).GetSortColumnId(out sortColumnId, out type);

            object valueA = model.GetValue(a, (int)TreeViewColumnsEnum.BusinessName);
            if (valueA == null)
            {
                valueA = model.GetValue(a, (int)TreeViewColumnsEnum.Name);
            }

            if (valueA == null)
            {
                return type == SortType.Ascending ? 1 : -1;
            }

            object valueB = model.GetValue(b, (int)TreeViewColumnsEnum.BusinessName);
            if (valueB == null)
            {
                valueB = model.GetValue(b, (int)TreeViewColumnsEnum.Name);
            }

            if (valueB == null)
            {
                return type == SortType.Ascending ? -1 : 1;
            }

            return NaturalStringComparer.Compare(valueA.ToString(), valueB.ToString());
        }
        #region Icons
        /// <summary>
        /// Registers one IconSet per listed ImageStock under its Name, loading the image from its
        /// Filename in getImageDir(). AddDefault makes these ids available to stock lookups across
        /// the application. A missing or unreadable file throws from File.ReadAllBytes, and the
        /// icons after it in the list are not registered.
        /// </summary>
        void CreateIconSets()
        {
            ImageStock[] enumValues = new ImageStock[]
                {
                    ImageStock.UserDelete,
                    ImageStock.UserEnable,
                    ImageStock.UserLimit,
                    ImageStock.UserUpgrade,
                    ImageStock.UserDowngrade,
                    ImageStock.UserDisable,
                    ImageStock.UserAllocateLic,
                    ImageStock.UserColumns,
                    ImageStock.UserFilterLic,
                    ImageStock.UserColor,
                    ImageStock.Group,
                    ImageStock.Groups,
                    ImageStock.Computer,
                    ImageStock.Server,
                    ImageStock.GroupNew,
                    ImageStock.GroupDelete,
                    ImageStock.Refresh,
                    ImageStock.Configure,
                    ImageStock.GroupDisabled,
                    ImageStock.ServerCert,
                    ImageStock.Keys,
                    ImageStock.ComputerX,
                    ImageStock.ServerX,
                    ImageStock.Deploy,
                    ImageStock.GroupExport,
                    ImageStock.GroupCollection,
                    ImageStock.GroupMove,
                    ImageStock.UserAccessRight,
                    ImageStock.Reports,
                    ImageStock.Rename,
                    ImageStock.InstantData,
                    ImageStock.ServerWaring,
                    ImageStock.DlClient,
                    ImageStock.SeClient,
                    ImageStock.EseClient,
                    ImageStock.CbClient,
                    ImageStock.InstantDataShare,
                    ImageStock.BackupStatusUnknown,
                    ImageStock.BackupStatusSuccessful,
                    ImageStock.BackupStatusCompleteWarnings,
                    ImageStock.BackupStatusCompletedErrors,
                    ImageStock.BackupStatusFailed,
                    ImageStock.UploadSnapshotsAction,
                    ImageStock.UploadSnapshotsMenu,
                    ImageStock.RemoteClient,
                    ImageStock.Backup,
                    ImageStock.Update
                    ,ImageStock.Search
                    ,ImageStock.GroupTypeRoot
                    ,ImageStock.GroupTypeMarketplace
                    ,ImageStock.GroupTypeReseller
                    ,ImageStock.GroupTypeCompany
                    ,ImageStock.GroupTypeBaseProduct
                    ,ImageStock.GroupTypeBlank
                    ,ImageStock.GroupTypeRootDisabled
                    ,ImageStock.GroupTypeMarketplaceDisabled
                    ,ImageStock.GroupTypeResellerDisabled
                    ,ImageStock.GroupTypeCompanyDisabled
                    ,ImageStock.GroupTypeBaseProductDisabled
                    ,ImageStock.GroupTypeBlankDisabled
                };

            string dir = getImageDir();

            IconFactory factory = new IconFactory();
            foreach (var img in enumValues)
            {
                string fileName = Path.Combine(dir, img.Filename);
                // The Pixbuf is built from the file's bytes, and the image format is detected from
                // their content.
                Gdk.Pixbuf pbuf = new Gdk.Pixbuf(File.ReadAllBytes(fileName));
                IconSet iconSet = new IconSet(pbuf);
                factory.Add(img.Name, iconSet);
            }

            factory.AddDefault();
        }
        #endregion

        #region MenuOptions
        #region Main Menu Options

        private static void OnMainMenuDummy(object sender, EventArgs e)
        {
        }

        #endregion Main Menu Options

        #endregion MenuOptions
    }
}

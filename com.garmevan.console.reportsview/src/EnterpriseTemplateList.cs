/*
 * Shows report templates in a grid that can be filtered, sorted and rearranged by column. Each
 * template sits in its own row of a single-column ListStore. A TreeModelFilter decides which rows
 * are visible from FilterType and FilterCategory, and a TreeModelSort on top of the filter feeds
 * the tree view, where a header click picks a per-column comparer. Add, remove and update calls
 * act on the underlying store, while cell renderers and comparers read the ReportTemplate out of
 * whichever model GTK hands them. Column order and visibility round-trip through AppSettings:
 * SaveSettings records the layout, LoadSettings reapplies it, and restoring defaults rewrites the
 * settings before reloading them.
 */
using System;
using Gtk;

using com.garmevan.console.guiutil;
using com.garmevan.console.common;
using ReportServerInterop;

namespace com.garmevan.console.reportsview
{
	public class EnterpriseTemplateList : VBox
	{
		/// <summary>
		/// The column fields are kept so LoadSettings can move and hide each column by its enum
		/// value; reportFileCol and adminCol stay null when the active user is not an admin.
		/// </summary>
		private readonly TreeViewColumn adminCol;
		private readonly TreeViewColumn categoryCol;
		private readonly TreeViewColumn descriptionCol;
		private readonly TreeModelFilter filter;
		/// <summary>
		/// FilterReportTemplates reads this on every visibility check, but setting it does not
		/// re-run the filter, so callers must call Refilter afterwards.
		/// </summary>
		private ReportFilter filterType;
		private readonly TreeViewColumn nameCol;
		private readonly TreeViewColumn paramsCol;
		private readonly TreeViewColumn reportFileCol;

		private readonly TreeModelSort sorter;
		private readonly ListStore store;
		private readonly TreeView tree;

		public EnterpriseTemplateList()
			: base(false, 0)
		{
			// The store holds one column of ReportTemplate objects, and every reader in this class
			// uses column index 0.
			store = new ListStore(typeof (ReportTemplate));
			filter = new TreeModelFilter(store, null)
			         	{
			         		VisibleFunc = FilterReportTemplates
			         	}; // anonymous creation for setting filter function
			// Sorting wraps the filter, so only visible rows are sorted and the view receives rows
			// that are both filtered and sorted.
			sorter = new TreeModelSort(filter);

			tree = new A5TreeView(sorter)
			       	{ EnableSearch = false, HeadersClickable = true, };

			//prepare to add columns
			categoryCol = AddTreeViewColumn(ReportTemplateColumn.Category, OnRenderCategory);
			// The sort id registered here equals the SortColumnId that AddTreeViewColumn gives the
			// column, and that shared id is what links a header click to this comparer.
			sorter.SetSortFunc((int) ReportTemplateColumn.Category, OnSortByCategory);
			tree.AppendColumn(categoryCol);

			nameCol = AddTreeViewColumn(ReportTemplateColumn.Name, OnRenderName);
			sorter.SetSortFunc((int) ReportTemplateColumn.Name, OnSortByName);
			tree.AppendColumn(nameCol);

			descriptionCol = AddTreeViewColumn(ReportTemplateColumn.Description, OnRenderDescription);
			sorter.SetSortFunc((int) ReportTemplateColumn.Description, OnSortByDescription);
			tree.AppendColumn(descriptionCol);

			paramsCol = AddTreeViewColumn(ReportTemplateColumn.Parameters, OnRenderParams);
			sorter.SetSortFunc((int) ReportTemplateColumn.Parameters, OnSortByParameters);
			tree.AppendColumn(paramsCol);

			// The report file and admin columns exist only for admins; LoadSettings and
			// StoreDefaultSettings skip these two entries for non-admins, so the null fields are
			// never touched.
			if (AccountServerManager.ActiveUserIsAdmin)
			{
				reportFileCol = AddTreeViewColumn(ReportTemplateColumn.ReportFile, OnRenderReportFile);
				sorter.SetSortFunc((int) ReportTemplateColumn.ReportFile, OnSortByReportFile);
				tree.AppendColumn(reportFileCol);
				
				adminCol = AddTreeViewColumn(ReportTemplateColumn.Admin, OnRenderAdmin);
				sorter.SetSortFunc((int) ReportTemplateColumn.Admin, OnSortByAdmin);
				tree.AppendColumn(adminCol);
			} 

			ScrolledWindow swin = new ScrolledWindow();
			swin.SetPolicy(PolicyType.Automatic, PolicyType.Automatic);
			swin.ShadowType = ShadowType.None;
			swin.Add(tree);
			((Widget) swin).ShowAll();
			PackStart(swin, true, true, 0);

			((Widget) this).ShowAll();
		}

		public TreeView Tree
		{
			get { return tree; }
		}

		public ListStore Store
		{
			get { return store; }
		}

		public ReportFilter FilterType
		{
			get { return filterType; }
			set { filterType = value; }
		}

		/// <summary>
		/// When FilterType is FilterByCategory, each template's Category is compared against this
		/// value.
		/// </summary>
		public string FilterCategory { get; set; }

		public string FilterTemplate { get; set; }

		/// <summary>
		/// The enum member's name is used as the resource key for the column title.
		/// </summary>
		private static string GetNameForColumn(ReportTemplateColumn columnEnum)
		{
			return ResMan.GetString(Enum.GetName(columnEnum.GetType(), columnEnum));
		}

		/// <summary>
		/// Builds a column but does not append it; the caller registers the matching sort function
		/// and appends it. Each column gets its own text renderer, which func fills per row.
		/// </summary>
		private static TreeViewColumn AddTreeViewColumn(ReportTemplateColumn columnEnum, TreeCellDataFunc func)
		{
			CellRendererText cell = new CellRendererText();
			TreeViewColumn col = new ReportTemplateTreeViewColumn(columnEnum, GetNameForColumn(columnEnum), cell);
			col.SetCellDataFunc(cell, func);
			col.Resizable = true;
			col.Reorderable = true;
			col.SortColumnId = (int) columnEnum;
			col.Clickable = true;
			return col;
		}

		/// <summary>
		/// Needed after FilterType or FilterCategory changes, because the filter re-evaluates rows
		/// only when asked or when the store changes.
		/// </summary>
		public void Refilter()
		{
			filter.Refilter();
		}

		public void AddReportTemplate(ReportTemplate template)
		{
			store.AppendValues(template);
		}

		/// <summary>
		/// Walks the store, not the sorted view, and removes only the first row whose template has
		/// an equal Name, so matching is by name and not by reference. Returns false for an empty
		/// store or when nothing matches.
		/// </summary>
		public bool RemoveReportTemplate(ReportTemplate template)
		{
			TreeIter iter;
			store.GetIterFirst(out iter);
			// GetIterFirst leaves a zero iterator when the store is empty, and this check keeps
			// the loop from reading it.
			if (iter.Equals(TreeIter.Zero)) return false;
			do
			{
				var t = store.GetValue(iter, 0) as ReportTemplate;
				if (t != null && t.Name == template.Name)
				{
					return store.Remove(ref iter);
				}
			} while (store.IterNext(ref iter));
			return false;
		}

		/// <summary>
		/// Replaces the first row whose template Name matches; when no row matches, the store is
		/// left unchanged.
		/// </summary>
		public void UpdateReportTemplate(ReportTemplate template)
		{
			TreeIter iter;
			store.GetIterFirst(out iter);
			if (iter.Equals(TreeIter.Zero)) return;

			do
			{
				var t = store.GetValue(iter, 0) as ReportTemplate;
				if (t != null && t.Name == template.Name)
				{
					UpdateReportTemplate(iter, template);
					return;
				}
			} while (store.IterNext(ref iter));
		}

		/// <summary>
		/// The iterator must come from the store itself, not from the filter or sort model, because
		/// SetValue is called on the store. A zero iterator is ignored.
		/// </summary>
		public void UpdateReportTemplate(TreeIter iter, ReportTemplate template)
		{
			if (iter.Equals(TreeIter.Zero)) return;
			// Child notifications are frozen around the change and thawed in finally, so they are
			// restored even if SetValue throws.
			tree.FreezeChildNotify();
			try
			{
				store.SetValue(iter, 0, template);
			}
			finally
			{
				tree.ThawChildNotify();
			}
		}

		public void Clear()
		{
			store.Clear();
		}

		/// <summary>
		/// Reads column 0 from the model that is passed in, so it works with store, filter or sort
		/// iterators as long as the model and iterator belong together. Returns null when the value
		/// is not a ReportTemplate.
		/// </summary>
		public ReportTemplate GetTemplateForIter(TreeModel model, TreeIter iter)
		{
			return model.GetValue(iter, 0) as ReportTemplate;
		}

		/// <summary>
		/// FilterByAll shows every row. FilterByCategory shows a row only when its Category equals
		/// FilterCategory and hides rows that hold no template. Any other filter value hides every
		/// row.
		/// </summary>
		private bool FilterReportTemplates(TreeModel model, TreeIter iter)
		{
			switch (filterType)
			{
				case ReportFilter.FilterByAll:
					return true;
				case ReportFilter.FilterByCategory:
					var template = model.GetValue(iter, 0) as ReportTemplate;
					if (template == null) return false;
					if (template.Category.Equals(FilterCategory))
						return true;
					return false;
				default:
					return false;
			}
		}

		/// <summary>
		/// Each render callback reads the row's template and writes one property into the text
		/// renderer; for a row without a template, the renderer's text is left as it was.
		/// </summary>
		private static void OnRenderCategory(TreeViewColumn column, CellRenderer cell, TreeModel model, TreeIter iter)
		{
			
			var cellText = cell as CellRendererText;
			var template = model.GetValue(iter, 0) as ReportTemplate;
			if (cellText != null && template != null)
				cellText.Text = template.Category;
		}

		private static void OnRenderName(TreeViewColumn column, CellRenderer cell, TreeModel model, TreeIter iter)
		{
			var cellText = cell as CellRendererText;
			var template = model.GetValue(iter, 0) as ReportTemplate;
			if (cellText != null && template != null)
				cellText.Text = template.Name;
		}

		private static void OnRenderDescription(TreeViewColumn column, CellRenderer cell, TreeModel model, TreeIter iter)
		{
			var cellText = cell as CellRendererText;
			var template = model.GetValue(iter, 0) as ReportTemplate;
			if (cellText != null && template != null)
				cellText.Text = template.Desc;
		}
		
		/// <summary>
		/// An empty parameter list shows an empty cell instead of calling ParamsDisplayText.
		/// </summary>
		private static void OnRenderParams(TreeViewColumn column, CellRenderer cell, TreeModel model, TreeIter iter)
		{
			var cellText = cell as CellRendererText;
			var template = model.GetValue(iter, 0) as ReportTemplate;
			if (cellText != null && template != null)
				cellText.Text = (template.Params.Count > 0) ? ReportUtils.ParamsDisplayText(template.Params) : string.Empty;
		}

		private static void OnRenderReportFile(TreeViewColumn column, CellRenderer cell, TreeModel model, TreeIter iter)
		{
			
			var cellText = cell as CellRendererText;
			var template = model.GetValue(iter, 0) as ReportTemplate;
			if (cellText != null && template != null)
				cellText.Text = template.ReportFilename;
		}

		private static void OnRenderAdmin(TreeViewColumn column, CellRenderer cell, TreeModel model, TreeIter iter)
		{
			var cellText = cell as CellRendererText;
			var template = model.GetValue(iter, 0) as ReportTemplate;
			if (cellText != null && template != null)
				cellText.Text = template.Admin.ToString();
		}

		/// <summary>
		/// Each comparer returns 0 when either row lacks a template, treating the two rows as
		/// equal. Otherwise it compares the strings with CompareTo.
		/// </summary>
		private static int OnSortByCategory(TreeModel model, TreeIter a, TreeIter b)
		{
			var templateA = model.GetValue(a, 0) as ReportTemplate;
			var templateB = model.GetValue(b, 0) as ReportTemplate;
			if (templateA == null || templateB == null) return 0;
			return templateA.Category.CompareTo(templateB.Category);
		}

		private static int OnSortByName(TreeModel model, TreeIter a, TreeIter b)
		{
			var templateA = model.GetValue(a, 0) as ReportTemplate;
			var templateB = model.GetValue(b, 0) as ReportTemplate;
			if (templateA == null || templateB == null) return 0;
			return templateA.Name.CompareTo(templateB.Name);
		}
		
		private static int OnSortByDescription(TreeModel model, TreeIter a, TreeIter b)
		{
			var templateA = model.GetValue(a, 0) as ReportTemplate;
			var templateB = model.GetValue(b, 0) as ReportTemplate;
			if (templateA == null || templateB == null) return 0;
			return templateA.Desc.CompareTo(templateB.Desc);
		}
		
		private static int OnSortByParameters(TreeModel model, TreeIter a, TreeIter b)
		{
			var templateA = model.GetValue(a, 0) as ReportTemplate;
			var templateB = model.GetValue(b, 0) as ReportTemplate;
			if (templateA == null || templateB == null) return 0;
			// Parameters are ordered by their display text rather than by the parameter objects
			// themselves.
			return ReportUtils.ParamsDisplayText(templateA.Params).CompareTo(ReportUtils.ParamsDisplayText(templateB.Params));
		}

		private static int OnSortByReportFile(TreeModel model, TreeIter a, TreeIter b)
		{
			var templateA = model.GetValue(a, 0) as ReportTemplate;
			var templateB = model.GetValue(b, 0) as ReportTemplate;
			if (templateA == null || templateB == null) return 0;
			return templateA.ReportFilename.CompareTo(templateB.ReportFilename);
		}
		
		private static int OnSortByAdmin(TreeModel model, TreeIter a, TreeIter b)
		{
			var templateA = model.GetValue(a, 0) as ReportTemplate;
			var templateB = model.GetValue(b, 0) as ReportTemplate;
			if (templateA == null || templateB == null) return 0;
			// Admin values are compared through their ToString text, so the ordering is textual.
			return templateA.Admin.ToString().CompareTo(templateB.Admin.ToString());
		}

		/// <summary>
		/// Rewrites the stored column list in the tree's current display order, which includes any
		/// drag reordering, along with each column's visibility. Columns that are not
		/// ReportTemplateTreeViewColumn are skipped.
		/// </summary>
		public void SaveSettings()
		{
			AppSettings.Instance.reportTemplateColumns.Clear();
			foreach (TreeViewColumn col in tree.Columns)
			{
				var column = col as ReportTemplateTreeViewColumn;
				if (column != null)
				{
					var colName = Enum.GetName(column.ColumnId.GetType(), column.ColumnId);
					AppSettings.Instance.reportTemplateColumns.Add(new TreeSetting(colName, column.Visible));
				}
			}
		}

		/// <summary>
		/// The default layout is every enum member in declaration order, all visible, minus the two
		/// admin-only columns for non-admins. This only writes the settings; LoadSettings must run
		/// to apply them.
		/// </summary>
		private static void StoreDefaultSettings()
		{
			AppSettings.Instance.reportTemplateColumns.Clear();
			var columns = (ReportTemplateColumn[])Enum.GetValues(typeof(ReportTemplateColumn));
			var uIsAdmin = AccountServerManager.ActiveUserIsAdmin;
			foreach (var columnEnum in columns)
			{
				if (!uIsAdmin && (columnEnum == ReportTemplateColumn.ReportFile || columnEnum == ReportTemplateColumn.Admin)) continue;
				AppSettings.Instance.reportTemplateColumns.Add(new TreeSetting(Enum.GetName(columnEnum.GetType(), columnEnum), true));
			}
		}

		/// <summary>
		/// Applies stored entries in order, moving each accepted column right after the column
		/// placed by the previous entry, so the stored order becomes the display order. Example:
		/// for entries Name then Category, index 0 moves Name to the front (its previous column is
		/// null), and index 1 moves Category after tree.Columns[0], which is now Name. Names
		/// missing from the enum, and the admin-only entries for non-admins, are skipped without
		/// advancing index.
		/// </summary>
		public void LoadSettings()
		{
			var uIsAdmin = AccountServerManager.ActiveUserIsAdmin;
			int index = -1;
			foreach (TreeSetting setting in AppSettings.Instance.reportTemplateColumns)
			{
				if (Enum.IsDefined(typeof(ReportTemplateColumn), setting.ColName))
				{
					var colEnumVal = (int)Enum.Parse(typeof(ReportTemplateColumn), setting.ColName);
					if (!uIsAdmin && (colEnumVal == (int)ReportTemplateColumn.ReportFile || colEnumVal == (int)ReportTemplateColumn.Admin)) continue;
					index++;
					// Reads the previous column from the live tree, so it relies on the earlier
					// moves in this loop having already taken effect.
					TreeViewColumn prevCol = (index == 0) ? null : tree.Columns[index - 1];
					switch (colEnumVal)
					{
						case (int)ReportTemplateColumn.Category:
							tree.MoveColumnAfter(categoryCol, prevCol);
							categoryCol.Visible = setting.Visible;
							break;
						case (int)ReportTemplateColumn.Name:
							tree.MoveColumnAfter(nameCol, prevCol);
							nameCol.Visible = setting.Visible;
							break;
						case (int)ReportTemplateColumn.Description:
							tree.MoveColumnAfter(descriptionCol, prevCol);
							descriptionCol.Visible = setting.Visible;
							break;
						case (int)ReportTemplateColumn.Parameters:
							tree.MoveColumnAfter(paramsCol, prevCol);
							paramsCol.Visible = setting.Visible;
							break;
						
						case (int)ReportTemplateColumn.ReportFile:
							tree.MoveColumnAfter(reportFileCol, prevCol);
							reportFileCol.Visible = setting.Visible;
							break;
						case (int)ReportTemplateColumn.Admin:
							tree.MoveColumnAfter(adminCol, prevCol);
							adminCol.Visible = setting.Visible;
							break;
					} 
				}
			}
		}

		/// <summary>
		/// Runs the dialog modally and destroys it once Run returns. Restoring defaults from inside
		/// the dialog rewrites the settings and reapplies them to this tree at once.
		/// </summary>
		public void CustomizeColumns()
		{
			using (TreeViewColumnDialog dialog = new TreeViewColumnDialog(ResMan.GetString("ListCustomizeColumnsColumn"), ((Widget)tree).Toplevel as Window, tree))
			{
				dialog.OnRestoreDefaults += OnRestoreDefaults;
				dialog.Run();
				dialog.Destroy();
			}
		}

		private void OnRestoreDefaults()
		{
			StoreDefaultSettings();
			LoadSettings();
		}
	}

	/// <summary>
	/// A column that remembers which ReportTemplateColumn it shows, so SaveSettings can map a
	/// column back to its enum name after the user reorders columns.
	/// </summary>
	public class ReportTemplateTreeViewColumn : TreeViewColumn
	{
		private readonly ReportTemplateColumn columnId;

		public ReportTemplateTreeViewColumn(ReportTemplateColumn columnId, string title, CellRenderer cell)
			: base(title, cell)
		{
			this.columnId = columnId;
		}

		public ReportTemplateColumn ColumnId
		{
			get { return columnId; }
		}
	}
}

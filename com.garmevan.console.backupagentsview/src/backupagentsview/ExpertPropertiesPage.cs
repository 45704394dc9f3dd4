/*
 * Expert property page that lists an agent's raw settings as name/value rows, hiding each key that
 * the shared SettingsFilter lists or that CheckStartsWith accepts. Edits, removals and file loads
 * touch only the tree store and set the changed flag. ValidateProperties then syncs settings.Props
 * from the store and detaches the FilterAdded handler that the constructor attached. The view
 * shows a TreeModelSort over the store, so handlers read the selection through the sorter and then
 * find the real store row by name. Save As writes the store rows to a name=value text file, and
 * Load From replaces them from one.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;

using Gtk;

using com.garmevan.console.backupagentsview;
using com.garmevan.console.common;
using com.garmevan.console.guiutil;

namespace backupagentsview
{
	public class ExpertPropertiesPage : PropertiesPage
	{
		private readonly string account;
		private readonly string group;
		/// <summary>
		/// Live settings object: rows are read from its Props, and they are written back to it only
		/// when changed is set.
		/// </summary>
		private readonly AgentSettings settings;

		private Button addPropertyBtn;

		/// <summary>
		/// Set by add, edit, remove and a successful load; while it is false, ValidateProperties
		/// leaves Props untouched.
		/// </summary>
		private bool changed;

		private Button editPropertyBtn;

		private Frame frame;

		private Button loadFromBtn;

		private Button refreshPropertyBtn;

		private Button removePropertyBtn;

		private Button saveAsBtn;

		private TreeModelSort sorter;

		private TreeStore store;

		private TreeView tree;

		public ExpertPropertiesPage(AgentSettings settings, string group, string account, bool readOnly)
		{
			this.settings = settings;
			this.group = group;
			this.account = account;
			
			VBox box = new VBox(false, 0);
			box.BorderWidth = 10;
			box.Spacing = 5;
			
			Label lbl = new WrapLabel("Editing the following properties requires expert understanding of the properties " +
				"for the backup client. Please use this functionality with caution.");
			lbl.Justify = Justification.Fill;
			lbl.Sensitive = !readOnly;
			
			box.PackStart(lbl, false, true, 0);
			BuildFrame(readOnly);
			box.PackStart(frame, true, true, 0);
			PackStart(box, true, true, 0);
			SettingsFilter sf = SettingsFilter.GetInstance();
			// Adding a filter entry rebuilds the list so that newly filtered keys vanish from it.
			// The handler stays attached until ValidateProperties removes it.
			sf.FilterAdded += OnFilterSettingAdded;
			InitializeTree();
		}

		public override void ValidateProperties()
		{
			if (changed)
			{
				// A shown key that the list no longer holds (removed, or missing from a loaded
				// file) is dropped from the settings too.
				SettingsFilter filter = SettingsFilter.GetInstance();
				var listed = new System.Collections.Generic.List<string>();
				store.Foreach((model, path, row) => { listed.Add(model.GetValue(row, 0) as String); return false; });
				// Keys are copied into an ArrayList first, because removing from Props while
				// enumerating its own key collection would invalidate the enumeration. Filtered
				// keys never appear in the list, so they are kept here.
				foreach (string key in new System.Collections.ArrayList(settings.Props.Keys))
					if (!listed.Contains(key) && !filter.SettingsList.Contains(key) && !filter.CheckStartsWith(key))
						settings.Props.Remove(key);
				TreeIter iter;
				if (store.GetIterFirst(out iter))
				{
					do
					{
						String name = store.GetValue(iter, 0) as String;
						if (name != null)
						{
							String val = store.GetValue(iter, 1) as String;
							// A null from the indexer is taken as an absent key and added;
							// otherwise the stored value is overwritten.
							if (settings.Props[name] == null)
								settings.Props.Add(name, val);
							else
								settings.Props[name] = val;
						}
					}
					while (store.IterNext(ref iter));
				}
			}

			SettingsFilter sf = SettingsFilter.GetInstance();
			sf.FilterAdded -= OnFilterSettingAdded;
		}

		private void BuildFrame(bool readOnly)
		{
			frame = new Frame(" Backup Agent Properties ");
			HBox box = new HBox(false, 5);
			box.BorderWidth = 5;

			store = new TreeStore(typeof (String), typeof (String));
			// The view sorts through this wrapper, so iterators from the selection belong to the
			// sorter, not to the store.
			sorter = new TreeModelSort(store);
			sorter.DefaultSortFunc = OnSortByName;
			tree = new A5TreeView(sorter);
			CellRendererText cell = new CellRendererText();
			TreeViewColumn column = new SortableTreeViewColumn(ExpertColumn.Name, "Name", cell, "text", 0);
			column.SetCellDataFunc(cell, OnRenderName);
			column.Resizable = true;
			column.Reorderable = true;
			column.SortColumnId = 0;
			column.Clickable = true;
			sorter.SetSortFunc(0, OnSortByName);
			tree.AppendColumn(column);
			cell = new CellRendererText();
			// The value cell is mapped to column 0 here, but OnRenderValue sets its text from
			// column 1 at render time.
			column = new SortableTreeViewColumn(ExpertColumn.Value, "Value", cell, "text", 0);
			column.SetCellDataFunc(cell, OnRenderValue);
			column.Resizable = true;
			column.Reorderable = true;
			column.SortColumnId = 1;
			column.Clickable = true;
			sorter.SetSortFunc(1, OnSortByValue);
			tree.AppendColumn(column);

			ScrolledWindow win = new ScrolledWindow();
			win.ShadowType = ShadowType.EtchedIn;
			win.SetPolicy(PolicyType.Automatic, PolicyType.Automatic);
			win.Add(tree);
			win.ShowAll();
			box.PackStart(win, true, true, 0);

			VBox btnBox = new VBox(false, 5);
			addPropertyBtn = new Button("Add property");
			// A read-only page still allows Refresh and Save As; only the controls that change
			// rows are disabled.
			addPropertyBtn.Sensitive = !readOnly;
			addPropertyBtn.Clicked += OnAddPropertyBtnClicked;
			btnBox.PackStart(addPropertyBtn);
			editPropertyBtn = new Button("Edit property");
			editPropertyBtn.Sensitive = !readOnly;
			editPropertyBtn.Clicked += OnEditPropertyBtnClicked;
			btnBox.PackStart(editPropertyBtn);
			removePropertyBtn = new Button("Remove property");
			removePropertyBtn.Sensitive = !readOnly;
			removePropertyBtn.Clicked += OnRemovePropertyBtnClicked;
			btnBox.PackStart(removePropertyBtn);
			refreshPropertyBtn = new Button("Refresh");
			refreshPropertyBtn.Clicked += OnRefreshPropertyBtnClicked;
			btnBox.PackStart(refreshPropertyBtn);
			Label lbl = new Label(" ");
			btnBox.PackStart(lbl);
			saveAsBtn = new Button("Save As...");
			saveAsBtn.Clicked += OnSaveAsBtnClicked;
			btnBox.PackStart(saveAsBtn);
			loadFromBtn = new Button("Load From...");
			loadFromBtn.Sensitive = !readOnly;
			loadFromBtn.Clicked += OnLoadFromBtnClicked;
			btnBox.PackStart(loadFromBtn);

			Alignment a = new Alignment(0, 0, 0, 0);
			a.Add(btnBox);
			box.PackStart(a, false, false, 0);

			frame.Add(box);
		}

		private void OnFilterSettingAdded()
		{
			InitializeTree();
		}

		private static void OnRenderName(TreeViewColumn column, CellRenderer cell, TreeModel model, TreeIter iter)
		{
			CellRendererText renderer = cell as CellRendererText;
			if (renderer != null)
			{
				String val = model.GetValue(iter, 0) as String;
				renderer.Text = val;
			}
		}

		/// <summary>
		/// Rows with a null name sort before named rows, and two named rows are ordered by
		/// NaturalStringComparer.
		/// </summary>
		private static int OnSortByName(TreeModel model, TreeIter a, TreeIter b)
		{
			String valA = model.GetValue(a, 0) as String;
			String valB = model.GetValue(b, 0) as String;
			if (valA != null)
			{
				if (valB != null)
					return NaturalStringComparer.Compare(valA, valB);
				return 1;
			}
			if (valB != null)
				return -1;
			return 0;
		}

		private static void OnRenderValue(TreeViewColumn column, CellRenderer cell, TreeModel model, TreeIter iter)
		{
			CellRendererText renderer = cell as CellRendererText;
			if (renderer != null)
			{
				String val = model.GetValue(iter, 1) as String;
				renderer.Text = val;
			}
		}

		/// <summary>
		/// Uses culture-sensitive String.CompareTo on the values.
		/// </summary>
		private static int OnSortByValue(TreeModel model, TreeIter a, TreeIter b)
		{
			String valA = model.GetValue(a, 1) as String;
			String valB = model.GetValue(b, 1) as String;
			if (valA != null)
				return valA.CompareTo(valB);
			return 0;
		}

		private void OnAddPropertyBtnClicked(object sender, EventArgs e)
		{
			using (PropertyDialog dialog = new PropertyDialog(Toplevel as Window))
			{
				try
				{
					ResponseType response = (ResponseType) dialog.Run();
					if (response == ResponseType.Ok)
					{
						// There is no duplicate check: a repeated name adds a second row, and
						// ValidateProperties then stores the value of the later row.
						store.AppendValues(dialog.PropertyName, dialog.PropertyValue);
						changed = true;
					}
				}
				finally
				{
					dialog.Destroy();
				}
			}
		}

		private void OnEditPropertyBtnClicked(object sender, EventArgs e)
		{
			TreeModel model;
			TreeIter iter;
			tree.Selection.GetSelected(out model, out iter);
			// TreeIter.Zero means no row is selected, in which case nothing happens.
			if (!iter.Equals(TreeIter.Zero))
			{
				String name = sorter.GetValue(iter, 0) as String;
				String val = sorter.GetValue(iter, 1) as String;
				using (PropertyDialog dialog = new PropertyDialog(Toplevel as Window, name, val))
				{
					try
					{
						ResponseType response = (ResponseType) dialog.Run();
						if (response == ResponseType.Ok)
						{
							// The selected iterator belongs to the sorter, so the matching store
							// row is found by scanning for the original name. Only the value
							// column changes, and only the first match is updated.
							TreeIter tstIter;
							store.GetIterFirst(out tstIter);
							if (tstIter.Equals(TreeIter.Zero))
								return;
							do
							{
								String tstName = store.GetValue(tstIter, 0) as String;
								if ((name != null) && name.Equals(tstName))
								{
									store.SetValue(tstIter, 1, dialog.PropertyValue);
									changed = true;
									break;
								}
							}
							while (store.IterNext(ref tstIter));
						}
					}
					finally
					{
						dialog.Destroy();
					}
				}
			}
		}

		private void OnRemovePropertyBtnClicked(object sender, EventArgs e)
		{
			TreeModel model;
			TreeIter iter;
			tree.Selection.GetSelected(out model, out iter);
			if (!iter.Equals(TreeIter.Zero))
			{
				// The selection returned the sorter as model, so reading the name through it is
				// valid.
				String name = model.GetValue(iter, 0) as String;
				ResponseType response = DialogUtils.ConfirmDialog(Toplevel as Window,
				                                                  String.Format(
				                                                  	"Are you sure you wish to remove the property '{0}'?",
				                                                  	name));
				if (response == ResponseType.Yes)
				{
					TreeIter tstIter;
					store.GetIterFirst(out tstIter);
					if (tstIter.Equals(TreeIter.Zero))
						return;
					do
					{
						// As in editing, the store row is found by name, and only the first match
						// is removed.
						String tstName = store.GetValue(tstIter, 0) as String;
						if ((name != null) && name.Equals(tstName))
						{
							store.Remove(ref tstIter);
							changed = true;
							break;
						}
					}
					while (store.IterNext(ref tstIter));
				}
			}
		}

		private void OnRefreshPropertyBtnClicked(object sender, EventArgs e)
		{
			// Rebuilds from settings.Props, discarding any rows edited in the store but not yet
			// written back by ValidateProperties.
			InitializeTree();
		}

		[SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope")]
		private void OnSaveAsBtnClicked(object sender, EventArgs e)
		{
			using (FileChooserDialog fileDialog = new FileChooserDialog("Save Properties File As", Toplevel as Window,
			                                                            FileChooserAction.Save))
			{
				try
				{
					fileDialog.AddButton(Stock.Save, ResponseType.Ok);
					fileDialog.AddButton(Stock.Cancel, ResponseType.Cancel);
					fileDialog.CurrentName = BuildFileNameForAgent();
					// Loops so the chooser can run again. Declining to overwrite, or any response
					// other than Ok and Cancel, shows it again; a finished or failed save, or
					// Cancel, ends the loop.
					for (;;)
					{
						int response = fileDialog.Run();
						if (response == (int) ResponseType.Ok)
						{
							if (File.Exists(fileDialog.Filename))
							{
								ResponseType r2 =
									DialogUtils.ConfirmDialog(Toplevel as Window,
									                          "This folder already contains a file named '" +
									                          System.IO.Path.GetFileName(fileDialog.Filename) +
									                          "'. Would you like to replace the file?");
								if (r2 == ResponseType.No)
								{
									continue;
								}
							}
							try
							{
								SavePropertiesFileAs(fileDialog.Filename);
							}
							catch (Exception ex)
							{
								// A write failure is reported, and then the loop ends just as
								// after a successful save.
								DialogUtils.ShowErrorDialog(Toplevel as Window, ex.Message);
							}
							break;
						}
						if (response != (int) ResponseType.Cancel)
						{
							continue;
						}
						break;
					}
				}
				finally
				{
					fileDialog.Destroy();
				}
			}
		}

		[SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope")]
		private void OnLoadFromBtnClicked(object sender, EventArgs e)
		{
			using (FileChooserDialog fileDialog = new FileChooserDialog("Load Properties From File", Toplevel as Window,
			                                                            FileChooserAction.Open))
			{
				try
				{
					fileDialog.AddButton(Stock.Open, ResponseType.Ok);
					fileDialog.AddButton(Stock.Cancel, ResponseType.Cancel);
					fileDialog.CurrentName = BuildFileNameForAgent();
					int response = fileDialog.Run();
					if (response == (int) ResponseType.Ok)
					{
						LoadPropertiesFromFile(fileDialog.Filename);
					}
				}
				finally
				{
					fileDialog.Destroy();
				}
			}
		}

		private string BuildFileNameForAgent()
		{
			// Example: a friendly name "srv/1" with group "g" and account "acct" gives "srv
			// 1_g_acct_a5backup.properties", because '/' is an invalid file-name character and
			// becomes a space. Only the server part is cleaned.
			String server = FriendlyNames.FindFriendlyName(AccountServerManager.Instance.ActiveServer.UniqueName);
			String fname = server;
			Char[] invalidChars = System.IO.Path.GetInvalidFileNameChars();
			foreach (char c in invalidChars)
			{
				fname = fname.Replace(c, ' ');
			}
			return String.Format("{0}_{1}_{2}_a5backup.properties", fname, group, account);
		}

		private void InitializeTree()
		{
			try
			{
				// Child notifications are frozen around the rebuild, and Clear runs first so that
				// a refresh never duplicates rows.
				tree.FreezeChildNotify();
				SettingsFilter sf = SettingsFilter.GetInstance();
				store.Clear();
				foreach (string key in settings.Props.Keys)
				{
					if ((sf.SettingsList.Contains(key) || sf.CheckStartsWith(key)))
					{
						continue;
					}
					store.AppendValues(key, settings.Props[key]);
				}
			}
			finally
			{
				tree.ThawChildNotify();
			}
		}

		private void SavePropertiesFileAs(string filename)
		{
			TextWriter w = new StreamWriter(filename);
			try
			{
				TreeIter iter;
				if (store.GetIterFirst(out iter))
				{
					do
					{
						String key = store.GetValue(iter, 0) as String;
						String val = store.GetValue(iter, 1) as String;
						// A null value is written as an empty string, so that row becomes "key="
						// in the file.
						w.WriteLine("{0}={1}", key, val ?? string.Empty);
					}
					while (store.IterNext(ref iter));
				}
			}
			finally
			{
				w.Close();
			}
		}

		private void LoadPropertiesFromFile(string filename)
		{
			try
			{
				TextReader r = new StreamReader(filename);
				Hashtable props = new Hashtable();
				try
				{
					String str;
					while ((str = r.ReadLine()) != null)
					{
						int index = str.IndexOf('=');
						// Lines without '=', or starting with it, are skipped; "a=b=c" loads as
						// name "a" with value "b=c".
						if (index > 0)
						{
							String name = str.Substring(0, index);
							String val = str.Substring(index + 1);
							// Hashtable.Add throws on a repeated name, which the outer catch
							// reports as a load failure with the store untouched.
							props.Add(name, val);
						}
					}
				}
				finally
				{
					r.Close();
				}
				if (props.Count > 0)
				{
					// The store is replaced only when at least one property was read; an empty
					// file leaves the rows as they were.
					store.Clear();

					foreach (string key in props.Keys)
					{
						store.AppendValues(key, props[key]);
					}
					changed = true;
				}
				else
				{
					DialogUtils.ShowErrorDialog(Toplevel as Window, "No properties were found in the file.");
				}
			}
			catch (Exception ex)
			{
				DialogUtils.ShowErrorDialog(Toplevel as Window, "The properties file could not load.\n" + ex.Message);
			}
		}
	}
}

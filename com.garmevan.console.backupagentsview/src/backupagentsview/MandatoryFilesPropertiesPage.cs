/*
 * Shows and edits a list of file paths kept in the agent settings under keys made of
 * "mandatory.file." and a number. The constructor builds the widgets with BuildFrame and then
 * calls Initialize, which fills the one-column store from the matching settings keys. The add,
 * edit and remove handlers change only the store and set the changed flag. ValidateProperties then
 * rewrites the settings from the store. BuildFrame also registers the key prefix with the shared
 * SettingsFilter instance.
 */
using System;

using Gtk;

namespace backupagentsview {
	
	
	public class MandatoryFilesPropertiesPage : com.garmevan.console.guiutil.PropertiesPage {

		private ListStore store;
		private Button addFileBtn;
		private Button removeBtn;
		private Button editBtn;
		private TreeView tree;
		private Frame frame;

		/// <summary>
		/// Set by any add, edit or remove, so ValidateProperties leaves the settings as they were
		/// loaded when the user made no change.
		/// </summary>
		private bool changed = false;
		private const string MANDATORY_FILE_PREFIX = "mandatory.file.";

		private readonly com.garmevan.console.backupagentsview.AgentSettings settings;

		#region Constructors
		public MandatoryFilesPropertiesPage(com.garmevan.console.backupagentsview.AgentSettings settings) {
			this.settings = settings;

			VBox wholePanel = new VBox();
			wholePanel.BorderWidth = 10;
			wholePanel.Spacing = 5;
				Label label = new com.garmevan.console.guiutil.WrapLabel("The following files will be scanned for changes regardless of whether they appear to have changed since the last backup.") {
					Justify = Justification.Fill
				};
				wholePanel.PackStart(label, false, true, 0);

				BuildFrame();
				wholePanel.PackStart(frame, true, true, 0);
			PackStart(wholePanel, true, true, 0);

			// Must run after BuildFrame, because the store it clears and fills is created there.
			Initialize();
		}
		#endregion


		
		#region PropertiesPage - Public Methods
		public override void ValidateProperties() {
			// at this point we should write the info back
			if (changed) {

				// first get rid of old keys
	            string[] keys = new string[settings.Props.Count];
	            settings.Props.Keys.CopyTo(keys, 0);
	            foreach (object keyObject in keys) {
	                string key = keyObject as string;
	                if (key != null && key.StartsWith(MANDATORY_FILE_PREFIX)) {
						settings.Props.Remove(key);
	                }
	            }

				// Rows are renumbered from 1 in store order, so three rows become
				// mandatory.file.1, .2 and .3, and gaps left by earlier removals disappear.
				int counter = 0;
				foreach (object[] item in store) {
					counter++;
					settings.Props.Add(MANDATORY_FILE_PREFIX+counter, item[0]);
				}
			}
		}
		#endregion


		#region Private Methods
		private void BuildFrame() {
			frame = new Frame(" Mandatory Files ") {
				BorderWidth = 5
			};

			HBox whole = new HBox(false, 5);
			whole.BorderWidth = 5;
				store = new ListStore(typeof(string));
				tree = new com.garmevan.console.guiutil.A5TreeView(store);
					tree.HeadersVisible = false;

					// Binds the text to column 0 (ExpertColumn.Name), which is the store's only
					// column.
					TreeViewColumn nameColumn = new TreeViewColumn("Name", new CellRendererText(), "text", (int) ExpertColumn.Name);
					tree.AppendColumn(nameColumn);

				ScrolledWindow sw = new ScrolledWindow() {
					ShadowType = ShadowType.EtchedIn
				};
				sw.SetPolicy(PolicyType.Automatic, PolicyType.Automatic);
				sw.Add(tree);
				sw.ShowAll();

				whole.PackStart(sw, true, true, 0);

				VBox buttons = new VBox(false, 5);
					addFileBtn = new Button("Add file");
					addFileBtn.Clicked += new EventHandler(OnAddFileBtnClicked);
					buttons.PackStart(addFileBtn);

					editBtn = new Button("Edit");
					editBtn.Clicked += new EventHandler(OnEditBtnClicked);
					buttons.PackStart(editBtn);

					removeBtn = new Button("Remove");
					removeBtn.Clicked += new EventHandler(OnRemoveBtnClicked);
					buttons.PackStart(removeBtn);
					
				Alignment align = new Alignment(0,0,0,0);
				align.Add(buttons);
				whole.PackStart(align, false, false, 0);
			frame.Add(whole);

			com.garmevan.console.backupagentsview.SettingsFilter filter = com.garmevan.console.backupagentsview.SettingsFilter.GetInstance();
			// The prefix registration is wrapped in suspend and resume calls on the filter.
			filter.SuspendNotification();
			filter.AddSetting(MANDATORY_FILE_PREFIX);
			filter.ResumeNotification();
		}

		private void OnAddFileBtnClicked(object sender, EventArgs e) {
			using (com.garmevan.console.guiutil.FileDialog fileChooser = new com.garmevan.console.guiutil.FileDialog(this.Toplevel as Window)) {
				try {
					ResponseType result = (ResponseType) fileChooser.Run();
					if (result == ResponseType.Ok) {
						// The chosen path is trimmed of surrounding whitespace; any response other
						// than Ok leaves both the store and the changed flag untouched.
						store.AppendValues(fileChooser.Filename.Text.Trim());
						changed = true;
					}
				} finally {
					fileChooser.Destroy();
				}
			}
		}

		private void OnEditBtnClicked(object sender, EventArgs e) {
			TreeModel model;
			TreeIter iter;
			tree.Selection.GetSelected(out model, out iter);
			// With no row selected, iter stays equal to TreeIter.Zero and there is nothing to
			// edit.
			if (iter.Equals(TreeIter.Zero)) {
				return;
			}
			string oldValue = store.GetValue(iter, 0) as string;

			// The dialog opens with the selected row's current path.
			using (com.garmevan.console.guiutil.FileDialog fileChooser = new com.garmevan.console.guiutil.FileDialog(this.Toplevel as Window, oldValue)) {
				try {
					ResponseType result = (ResponseType) fileChooser.Run();
					if (result == ResponseType.Ok) {
						store.SetValue(iter, 0, fileChooser.Filename.Text.Trim());
						changed = true;
					}
				} finally {
					fileChooser.Destroy();
				}
			}
		}

		private void OnRemoveBtnClicked(object sender, EventArgs e) {
			TreeModel model;
			TreeIter iter;
			tree.Selection.GetSelected(out model, out iter);
			// The row is removed only when one is selected; otherwise the click does nothing.
			if (iter.Equals(TreeIter.Zero) == false) {
				store.Remove(ref iter);
				changed = true;
			}
		}

		private void Initialize() {
			store.Clear();
			// Rows appear in the order Props.Keys enumerates them, which need not match the
			// numeric suffixes.
			foreach (string key in settings.Props.Keys) {
				if (key.StartsWith(MANDATORY_FILE_PREFIX)) {
					string value = settings.Props[key] as string;
					store.AppendValues(value);
				}
			}
		}
		#endregion
		
	}




    /// <summary>
    /// Column indices for tree models: Name is 0 and Value is 1; this page uses only Name.
    /// </summary>
    public enum ExpertColumn {
        Name, Value
    }
}

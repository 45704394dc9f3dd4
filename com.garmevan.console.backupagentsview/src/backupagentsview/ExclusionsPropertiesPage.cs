/*
 * Property page that edits a list of file and folder exclusions held as "file=name" or
 * "folder=name" strings. The constructor parses the caller's list into a two-column store of type
 * label and name. The add, edit and remove buttons change only the store. ValidateProperties
 * writes the store back into the same list object, so the caller sees the result through the
 * reference it passed in.
 */
using System;

using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

using Gtk;

using com.garmevan.console.guiutil;

namespace backupagentsview
{
	public class ExclusionsPropertiesPage : PropertiesPage
	{
		private Button addFileBtn;

		private Button addFolderBtn;

		private Button editBtn;

		private Frame frame;

		/// <summary>
		/// Owned by the caller; Initialize reads it once and ValidateProperties clears and refills
		/// it.
		/// </summary>
		private readonly IList exclSettings;

		private Button removeBtn;

		private ListStore store;

		private TreeView tree;

		public ExclusionsPropertiesPage(IList exclSettings)
		{
			this.exclSettings = exclSettings;
			
			VBox box = new VBox();
			box.BorderWidth = 10;
			box.Spacing = 5;
			
			Label lbl = new WrapLabel("File and Folder Exclusions can be specified. These files and folders excluded from " +
			    "the backup selection, no matter where they are located on the available drives or volumes. Note: these " +
			    "entries are case sensitive; you have to ensure that you specify exact matches.");
			lbl.Justify = Justification.Fill;
			
			box.PackStart(lbl, false, true, 0);
			BuildFrame();
			box.PackStart(frame, true, true, 0);
			PackStart(box, true, true, 0);
			
			Initialize();
		}

		public override void ValidateProperties()
		{
			// Rebuilds the list from scratch, so rows removed from the store disappear from it. A
			// row whose type is "File" becomes "file=name" and every other typed row becomes
			// "folder=name".
			exclSettings.Clear();
			foreach (object[] row in store)
			{
				String type = row[0] as String;
				if (type != null)
				{
					String name = row[1] as String;
					if (type.Equals("File"))
						exclSettings.Add("file=" + name);
					else
						exclSettings.Add("folder=" + name);
				}
			}
		}

		private void BuildFrame()
		{
			frame = new Frame(" Excluded Folders and Files ");
			frame.BorderWidth = 5;
			HBox box = new HBox(false, 5);
			box.BorderWidth = 5;

			// Column 0 holds the type label "File" or "Folder" and column 1 the path or name. The
			// view reads the store directly, so selection iterators are valid on it.
			store = new ListStore(typeof (String), typeof (String));
			tree = new A5TreeView(store);
			TreeViewColumn column = new TreeViewColumn("Type", new CellRendererText(), "text", 0);
			tree.AppendColumn(column);
			column = new TreeViewColumn("Name", new CellRendererText(), "text", 1);
			tree.AppendColumn(column);

			ScrolledWindow win = new ScrolledWindow();
			win.ShadowType = ShadowType.EtchedIn;
			win.SetPolicy(PolicyType.Automatic, PolicyType.Automatic);
			win.Add(tree);
			win.ShowAll();
			box.PackStart(win, true, true, 0);

			VBox btnBox = new VBox(false, 5);
			addFolderBtn = new Button("Add folder");
			addFolderBtn.Clicked += OnAddFolderBtnClicked;
			btnBox.PackStart(addFolderBtn);
			addFileBtn = new Button("Add file");
			addFileBtn.Clicked += OnAddFileBtnClicked;
			btnBox.PackStart(addFileBtn);
			editBtn = new Button("Edit");
			editBtn.Clicked += OnEditBtnClicked;
			btnBox.PackStart(editBtn);
			removeBtn = new Button("Remove");
			removeBtn.Clicked += OnRemoveBtnClicked;
			btnBox.PackStart(removeBtn);

			Alignment a = new Alignment(0, 0, 0, 0);
			a.Add(btnBox);
			box.PackStart(a, false, false, 0);

			frame.Add(box);
		}

		private void OnAddFolderBtnClicked(object sender, EventArgs e)
		{
			using (FolderDialog dialog = new FolderDialog(Toplevel as Window))
			{
				try
				{
					ResponseType response = (ResponseType) dialog.Run();
					if (response == ResponseType.Ok)
					{
						// Only an Ok response adds a row, and the entered name is trimmed; Destroy
						// in finally closes the dialog on every path.
						store.AppendValues("Folder", dialog.FolderName.Text.Trim());
					}
				}
				finally
				{
					dialog.Destroy();
				}
			}
		}

		private void OnAddFileBtnClicked(object sender, EventArgs e)
		{
			using (FileDialog dialog = new FileDialog(Toplevel as Window))
			{
				try
				{
					ResponseType response = (ResponseType) dialog.Run();
					if (response == ResponseType.Ok)
					{
						store.AppendValues("File", dialog.Filename.Text.Trim());
					}
				}
				finally
				{
					dialog.Destroy();
				}
			}
		}

		private void OnEditBtnClicked(object sender, EventArgs e)
		{
			TreeModel model;
			TreeIter iter;
			tree.Selection.GetSelected(out model, out iter);
			// The tree's model is the store itself, so the selected iterator is used on it
			// directly.
			String type = store.GetValue(iter, 0) as String;
			if (type != null)
			{
				String name = store.GetValue(iter, 1) as String;
				// Editing changes only column 1: the row keeps its type, and the dialog opens
				// prefilled with the current name.
				if (type.Equals("File"))
				{
					using (FileDialog dialog = new FileDialog(Toplevel as Gtk.Window, name))
					{
						try
						{
							ResponseType response = (ResponseType) dialog.Run();
							if (response == ResponseType.Ok)
								store.SetValue(iter, 1, dialog.Filename.Text.Trim());
						}
						finally
						{
							dialog.Destroy();
						}
					}
				}
				else if (type.Equals("Folder"))
				{
					using (FolderDialog dialog = new FolderDialog(Toplevel as Gtk.Window, name))
					{
						try
						{
							ResponseType response = (ResponseType) dialog.Run();
							if (response == ResponseType.Ok)
								store.SetValue(iter, 1, dialog.FolderName.Text.Trim());
						}
						finally
						{
							dialog.Destroy();
						}
					}
				}
			}
		}

		private void OnRemoveBtnClicked(object sender, EventArgs e)
		{
			TreeModel model;
			TreeIter iter;
			tree.Selection.GetSelected(out model, out iter);
			// Removes the selected row from the store only; the exclusion list changes when
			// ValidateProperties runs.
			store.Remove(ref iter);
		}

		private void Initialize()
		{
			foreach (string str in exclSettings)
			{
				// Splits at the first '=': "folder=/tmp/a=b" gives name "folder" and value
				// "/tmp/a=b", shown as a Folder row. Any prefix other than "file" is treated as a
				// folder.
				int index = str.IndexOf('=');
				String name = str.Substring(0, index);
				String val = str.Substring(index + 1);
				if (name.Equals("file"))
					store.AppendValues("File", val);
				else
					store.AppendValues("Folder", val);
			}
		}
	}
}

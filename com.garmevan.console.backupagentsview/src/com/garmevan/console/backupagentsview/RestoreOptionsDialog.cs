/*
 * Builds a properties dialog for restore options of the current backup agent, with one page of
 * radio buttons, a folder entry and check boxes. The dialog's properties read and write those
 * widgets directly. The OK button is enabled only when the original location is chosen or the
 * trimmed folder text is longer than one character, and this check runs whenever the folder text
 * changes or a radio button is clicked. Browse asks the agent over RPC for its filesystem roots,
 * shows them in a folder picker, and writes the chosen folder into the entry.
 */
using Gtk;
using System;
using System.Collections;
using com.garmevan.console.guiutil;

namespace com.garmevan.console.backupagentsview {
	public class RestoreOptionsDialog : PropertiesDialog {
		private readonly RestorePage restorePage;

		public RestoreOptionsDialog(string title, Window parent, BackupAgentsView view)
			: base(title, parent) {
			// The page constructor sets okBtn.Sensitive, so okBtn must already exist from the base
			// constructor when this line runs; the SE flag decides whether the permissions check
			// box is shown.
			restorePage = new RestorePage(this, view, false, 5, view.CurrentAgent.SE);
			notebook.AppendPage(restorePage, new Label("Restore"));
			Setup();
		}

		public bool CompressionOn {
			get => restorePage.compressionOnCb.Active;
			set => restorePage.compressionOnCb.Active = value;
		}

		public bool RestoreDirect {
			get => restorePage.restoreDirectCb.Active;
			set => restorePage.restoreDirectCb.Active = value;
		}

		public bool OverwriteFiles {
			get => restorePage.overwriteCb.Active;
			set => restorePage.overwriteCb.Active = value;
		}

		public bool RestorePermissions {
			get => restorePage.permissionsCb.Active;
			set => restorePage.permissionsCb.Active = value;
		}

		public bool RecreateDirs {
			get => restorePage.recreateDirCb.Active;
			set => restorePage.recreateDirCb.Active = value;
		}

		public bool RestoreToOriginalDir {
			get => restorePage.originalTb.Active;
			set => restorePage.originalTb.Active = value;
		}

		public string CustomDir {
			get => restorePage.folder.Text;
			set => restorePage.folder.Text = value;
		}

		/// <summary>
		/// Nothing is stored here; callers read the chosen values through the properties above,
		/// which go straight to the widgets.
		/// </summary>
		public override bool SaveProperties() {
			return true;
		}

		private class RestorePage : PropertiesPage {
			public readonly CheckButton compressionOnCb;
			public readonly RadioButton customTb;
			public readonly Button fChooser;
			public readonly Entry folder;
			public readonly RadioButton originalTb;
			public readonly CheckButton overwriteCb;
			public readonly CheckButton permissionsCb;
			public readonly CheckButton recreateDirCb;
			public readonly CheckButton restoreDirectCb;
			public readonly BackupAgentsView view;
			public readonly RestoreOptionsDialog page;

			public RestorePage(RestoreOptionsDialog page, BackupAgentsView view, bool homogeneous, int spacing, bool SE)
				: base(homogeneous, spacing) {
				this.page = page;
				this.view = view;

				#region Restore to

				var frame = new Frame("Restore files to:") { BorderWidth = 5 };

				var vbox = new VBox { BorderWidth = 5 };

				originalTb = new RadioButton("Original location");
				// Custom folder is the default choice, and the entry starts empty, so the OK
				// button starts disabled.
				customTb = new RadioButton(originalTb, "Folder:") { Active = true };
				originalTb.Clicked += radioItemClicked;
				customTb.Clicked += radioItemClicked;

				vbox.Add(originalTb);

				folder = new Entry();
				folder.Changed += OnFolderChanged;

				var hb = new HBox();

				hb.PackStart(customTb, false, false, 5);
				hb.PackStart(folder, true, true, 5);

				fChooser = new Button("Browse");
				fChooser.Clicked += fChooser_Clicked;

				var vb2 = new VBox { BorderWidth = 10 };
				vb2.Add(fChooser);
				hb.PackEnd(vb2, false, false, 0);

				vbox.PackEnd(hb, false, false, 5);

				frame.Add(vbox);

				Add(frame);

				#endregion

				#region Options

				frame = new Frame("Options") { BorderWidth = 5 };

				vbox = new VBox { BorderWidth = 5 };
				recreateDirCb = new CheckButton("Recreate directory structure");
				overwriteCb = new CheckButton("Overwrite files");
				compressionOnCb = new CheckButton("Use compression (faster over the Internet)");
				permissionsCb = new CheckButton("Restore file and folder permissions");
				restoreDirectCb = new CheckButton("Restore directly to target location");

				vbox.Add(recreateDirCb);
				vbox.Add(overwriteCb);
				vbox.Add(compressionOnCb);
				// permissionsCb is always created, so RestorePermissions still reads and writes it
				// even when it is not shown.
				if (SE)
					vbox.Add(permissionsCb);

				vbox.Add(restoreDirectCb);

				frame.Add(vbox);

				page.okBtn.Sensitive = originalTb.Active;

				Add(frame);

				#endregion
			}

			private void OnFolderChanged(object sender, EventArgs e) {
				// Length is checked after trimming, so "/" or " x " (length 1) keeps OK disabled,
				// while "/a" enables it.
				page.okBtn.Sensitive = originalTb.Active || (customTb.Active && folder.Text.Trim().Length > 1);
			}

			private void radioItemClicked(object sender, EventArgs e) {
				folder.Sensitive = customTb.Active;
				fChooser.Sensitive = customTb.Active;
				page.okBtn.Sensitive = originalTb.Active || (customTb.Active && folder.Text.Trim().Length > 1);
			}

			private void fChooser_Clicked(object sender, EventArgs e) {
				var rpc = view.CurrentAgent.getAgentRpc();
				// The End call follows at once, so the handler waits for the roots; if it throws,
				// an error dialog is shown and the picker never opens.
				var a = rpc.BeginGetFilesystemRoots(null, null);
				IList roots;
				try {
					roots = rpc.EndGetFilesystemRoots(a);
				}
				catch (Exception ex) {
					DialogUtils.ShowErrorDialog((Window)Toplevel, ex.Message);
					return;
				}

				var dlg = new OkCancelHelpDialog("Please select restore directory on remote machine", (Window)Toplevel);
				dlg.SetDefaultSize(400, 300);

				var panel = new BackupPanel(view);
				dlg.VBox.PackStart(panel.createBackupPanel(true));
				foreach (Hashtable ht in roots)
					ht["attribs"] = "D"; //since they're roots they'll appear as folders
				panel.updateBackupStreeStore(roots);

				// NoShowAll keeps the hidden help button from reappearing if ShowAll is later
				// called on the dialog.
				dlg.HelpButton.Visible = false;
				dlg.HelpButton.NoShowAll = true;
				// Only an OK response copies the selected folder into the entry, which fires
				// OnFolderChanged and rechecks the OK button; the dialog is destroyed whatever the
				// response.
				if (dlg.Run() == (int)ResponseType.Ok)
					folder.Text = panel.CurrentFolder();

				dlg.Destroy();
			}
		}
	}
}

/*
 * Builds a page for editing a storage server's HSM settings: an enable toggle, a three-way export
 * format choice, export and import folder entries and a tape server address. The constructor lays
 * out the widgets, loads the current values from info, and runs hsmEnabledToggled once so that
 * sensitivity matches the loaded state before any handler is attached. UpdateChanges later reads
 * the widgets back, writes each differing value into info and appends that property's name to the
 * caller's list.
 */
using System;
using Gtk;
using com.garmevan.console.common;
using System.Collections.Generic;

namespace com.garmevan.console.storageview
{
	public class FileServerHsmPage : FileServerPropertiesPage
	{
		readonly FileServerPropertiesDialog parent;

		/// <summary>
		/// HSM enabled toggle
		/// </summary>
		CheckButton hsmEnabled;

		/// <summary>
		/// Entry for the HSM import directory
		/// </summary>
		Entry hsmImportDir;

		/// <summary>
		/// Entry for the HSM export directory
		/// </summary>
		Entry hsmExportDir;

		/// <summary>
		/// Entry for the Tape server adress
		/// </summary>
		Entry hsmTapeServer;

		/// <summary>
		/// Radio button for selecting type of HSM as Directory
		/// </summary>
		RadioButton hsmFormatDir;
		
		/// <summary>
		/// Radio button for selecting type of HSM as Tar file
		/// </summary>
		RadioButton hsmFormatTar;
		
		/// <summary>
		/// Radio button for selecting type of HSM as Tape
		/// </summary>
		RadioButton hsmFormatTape;
		
		public FileServerHsmPage(FileServerPropertiesDialog parent, StorageServerInfo info) : base (info)
		{
			this.parent = parent;
			VBox vbox = new VBox(false, 5);

			//HSM enabled check box
			this.hsmEnabled = new CheckButton("Enable HSM on this StorageServer");
			vbox.PackStart(this.hsmEnabled, false, true, 0);

			//Format selector
			HBox hbox = new HBox(false, 0);
			Label label = new Label("HSM Format:");
			label.SetAlignment(0, 0.1f);
			hbox.PackStart(label, false, true, 0);
			VBox radioVBox = new VBox(false, 5);
			this.hsmFormatDir = new RadioButton("Directory");
			// Tar and Tape join the Directory button's group, so only one of the three can be
			// active at a time.
			this.hsmFormatTar = new RadioButton(this.hsmFormatDir, "Tar File");
			this.hsmFormatTape = new RadioButton(this.hsmFormatDir, "Tape Server");
			// These strings must match the ones UpdateChanges writes; a stored format matching
			// none of them is reported as changed on the first UpdateChanges, because that method
			// always picks one of the three.
			this.hsmFormatDir.Active = info.HsmExportFormat == "Directory";
			this.hsmFormatTar.Active = info.HsmExportFormat == "TarFile";
			this.hsmFormatTape.Active = info.HsmExportFormat == "TapeServer";
			radioVBox.PackStart(this.hsmFormatDir, false, false, 0);
			radioVBox.PackStart(this.hsmFormatTar, false, false, 0);
			radioVBox.PackStart(this.hsmFormatTape, false, false, 0);
			hbox.PackStart(radioVBox, true, true, 10);
			vbox.PackStart(hbox, false, false, 0);

			//HSM Folders
			Frame folderFrame = new Frame(" HSM folders ");
			// CreateFoldersTable must run before the settings are loaded below, because it creates
			// the export and import entries whose Text is set there.
			folderFrame.Add(this.CreateFoldersTable());
			vbox.PackStart(folderFrame, false, true, 0);

			//Tape Server Frame
			folderFrame = new Frame(" Tape Server ");
			Table table = new Table(3, 2, false);
			table.BorderWidth = 5;
			table.RowSpacing = 5;
			table.ColumnSpacing = 5;
			label = new Label("TapeServer IP/Host:Port:");
			label.SetAlignment(0, 1);
			table.Attach (label, 0, 1, 0, 1);
			label = new Label(" ");
			label.SetAlignment(0, 1);
			table.Attach (label, 1, 2, 0, 1);
			this.hsmTapeServer = new Entry();
			this.hsmTapeServer.Sensitive = this.hsmEnabled.Active;
			table.Attach(this.hsmTapeServer, 0, 2, 1, 2);

			folderFrame.Add(table);
			vbox.PackStart(folderFrame, false, true, 0);

			//Set current settings
			this.hsmImportDir.Text = info.HsmImportFolder;
			this.hsmExportDir.Text = info.HsmExportFolder;
			this.hsmTapeServer.Text = info.HsmTapeServer;
			this.hsmEnabled.Active = info.HsmEnabled;
			// Called directly with null arguments, which the handler ignores, because the handlers
			// are only attached below; setting the values above therefore fires no handler.
			this.hsmEnabledToggled(null, null);
			
			//hook upstuff
			this.hsmEnabled.Toggled += new EventHandler(hsmEnabledToggled);
			// The radio buttons share this handler so that switching format re-checks whether the
			// tape server entry may be edited.
			this.hsmFormatDir.Toggled += new EventHandler(hsmEnabledToggled);
			this.hsmFormatTar.Toggled += new EventHandler(hsmEnabledToggled);
			this.hsmFormatTape.Toggled += new EventHandler(hsmEnabledToggled);

			this.PackStart(vbox);
		}
		
		/// <summary>
		/// Greys out every HSM control when the toggle is off; the tape server entry also needs the
		/// Tape Server format, so enabled with Tar File leaves it insensitive.
		/// </summary>
		void hsmEnabledToggled(object sender, EventArgs e)
		{
			this.hsmImportDir.Sensitive = this.hsmEnabled.Active;
			this.hsmExportDir.Sensitive = this.hsmEnabled.Active;
			this.hsmFormatDir.Sensitive = this.hsmEnabled.Active;
			this.hsmFormatTar.Sensitive = this.hsmEnabled.Active;
			this.hsmFormatTape.Sensitive = this.hsmEnabled.Active;
			this.hsmTapeServer.Sensitive = this.hsmEnabled.Active && this.hsmFormatTape.Active;
		}

		#region FileServerPropertiesPage override
		/// <summary>
		/// Overwrites info in place for each value that differs from its widget and appends that
		/// property's name to changedKeys; an unchanged page adds nothing.
		/// </summary>
		public override void UpdateChanges(IList<string> changedKeys, bool test)
		{
			if (this.hsmEnabled.Active != info.HsmEnabled)
			{
				info.HsmEnabled = this.hsmEnabled.Active;
				changedKeys.Add("HsmEnabled");
			}

			// Directory is the fallback, chosen whenever neither the Tar nor the Tape button is
			// active.
			string format = "Directory";
			if (this.hsmFormatTar.Active)
			{
				format = "TarFile";
			}
			else if (this.hsmFormatTape.Active)
			{
				format = "TapeServer";
			}
			
			if (info.HsmExportFormat != format)
			{
				info.HsmExportFormat = format;
				changedKeys.Add("HsmExportFormat");
			}

			if (this.hsmExportDir.Text != info.HsmExportFolder)
			{
				info.HsmExportFolder = this.hsmExportDir.Text;
				changedKeys.Add("HsmExportFolder");
			}

			if (this.hsmImportDir.Text != info.HsmImportFolder)
			{
				info.HsmImportFolder = this.hsmImportDir.Text;
				changedKeys.Add("HsmImportFolder");
			}

			if (this.hsmTapeServer.Text != info.HsmTapeServer)
			{
				info.HsmTapeServer = this.hsmTapeServer.Text;
				changedKeys.Add("HsmTapeServer");
			}
		}
		#endregion

		/// <summary>
		/// Four rows: a caption and a full-width entry for export, then the same pair for import;
		/// the " " label fills the caption's second column so that each entry spans both columns.
		/// </summary>
		Widget CreateFoldersTable ()
		{

			#region Folders
			Table table = new Table(4, 2, false);
			table.BorderWidth = 5;
			table.RowSpacing = 5;
			table.ColumnSpacing = 5;
			Label label = new Label("HSM Export directory on StorageServer machine:");
			label.SetAlignment(0, 1);
			table.Attach (label, 0, 1, 0, 1);
			label = new Label(" ");
			label.SetAlignment(0, 1);
			table.Attach (label, 1, 2, 0, 1);

			//export dir
			this.hsmExportDir = new Entry();
			table.Attach(this.hsmExportDir, 0, 2, 1, 2);

			//import dir
			label = new Label("HSM Import directory on StorageServer machine:");
			label.SetAlignment(0, 1);
			table.Attach (label, 0, 1, 2, 3);
			label = new Label(" ");
			label.SetAlignment(0, 1);
			table.Attach (label, 1, 2, 2, 3);

			//import dir
			this.hsmImportDir = new Entry();
			table.Attach(this.hsmImportDir, 0, 2, 3, 4);

			#endregion

			return table;
		}
	}
}

/*
 * A modal OK/Cancel dialog that can ask for an optional, masked encryption key and shows a
 * StorageServer location that the user can copy to the clipboard. Callers set and read the public
 * edtEncryption and edtLocation fields directly. The constructor leaves edtLocation empty, so the
 * caller fills it after construction and before running the dialog. Cancel is the default
 * response, so pressing Enter without choosing a button does not confirm the import.
 */
using System;
using Gtk;
using com.garmevan.console.guiutil;
using com.garmevan.console.common;
namespace com.garmevan.console.accountsview
{
	
	
	internal class BackupSnapshotImportDialog : SaveLayoutDialog
	{
		
		public BackupSnapshotImportDialog(string title, bool askForKey, string serverIp, Window parent)
			: base(title, parent, new object[] {Stock.Ok, ResponseType.Ok, Stock.Cancel, ResponseType.Cancel})
		{	
			this.DefaultResponse = Gtk.ResponseType.Cancel;				
			HBox h = new HBox();
			Table table = new Table(3, 3, false);
			table.RowSpacing = 4;
			table.ColumnSpacing = 4;
			table.BorderWidth = 10;
			h.PackStart(table, true, true, 0);
			Label label = new Label("Backup Account Encryption key:");
			label.Xalign = 0;
			// Created even when askForKey is false, so callers can read edtEncryption without a
			// null check; in that case it is never attached to the table and the user cannot type
			// into it.
			edtEncryption = new Entry();
			if ( askForKey ){
				// Hides the typed characters, as for a password field.
				edtEncryption.Visibility = false;
				table.Attach(label, 0, 1, 0, 1);
				table.Attach(edtEncryption, 1, 2, 0,1);
				label = new Label("(optional)");
				label.Xalign = 0;
				table.Attach(label, 2, 3, 0, 1);
			}
			label = new Label("Put the Backup Snapshot in the following location on StorageServer at " + serverIp + @":");
			label.Xalign = 0;
			table.Attach(label, 0, 3, 1, 2);
			edtLocation = new Entry();
			Button copyBtn = new Button(Gtk.Stock.Copy);
			copyBtn.Clicked += OnCopyBtn;
			HBox locationBox = new HBox(false, 0);
			locationBox.PackStart(edtLocation, true, true, 0);
			locationBox.PackEnd(copyBtn, false, false, 0);
			table.Attach(locationBox, 0, 3, 2, 3);
			this.VBox.PackStart(h, false, false, 0);

			// Sets the 700-pixel default width only when no saved layout exists, so a layout the
			// user saved earlier is kept.
			if (!AppSettings.IsLayoutStored(this))
				SetDefaultSize(700, 0);
		}
		
		private void OnCopyBtn(object sender, EventArgs e)
		{
			// Copies the entry's current text, including any edits the user made to it.
			Utils.CopyStringToClipboard(edtLocation.Text);
		}
		
		public Entry edtEncryption;
		public Entry edtLocation;
	}
}

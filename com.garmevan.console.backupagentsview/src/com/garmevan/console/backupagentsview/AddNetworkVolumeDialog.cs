using System;
using Gtk;
using com.garmevan.console.guiutil;

namespace com.garmevan.console.backupagentsview
{
	/// <summary>Dialog for adding a network volume.</summary>
	public class AddNetworkVolumeDialog : SaveLayoutDialog
	{
		/// <summary>The dialog's entry for network path.</summary>
		private readonly Entry _pathEntry;
		
		/// <summary>Constructor</summary>
		/// <param name="title">Dialog title</param>
		/// <param name="parent">Parent window</param>
		public AddNetworkVolumeDialog(string title, Window parent): base(title, parent, Gtk.Stock.Cancel, Gtk.ResponseType.Cancel)
		{
			// Main HBox containing the icon and a table for the inputs
			HBox hbox = new HBox(false, 8);
			hbox.BorderWidth = 8;
			VBox.Add(hbox);

			// Icon
			Gtk.Image image = new Gtk.Image(Stock.DialogQuestion, IconSize.Dialog);
			hbox.PackStart(image, false, false, 0);

			// Table containing the 'inputs' widgets
			Gtk.Table table = new Gtk.Table(2, 2, false);
			table.RowSpacing = 4;
			table.ColumnSpacing = 4;
			hbox.PackStart(table, true, true, 0);

			// Entry to add a network volume
			Label label = new Gtk.Label("Network volume in UNC format (ex. \\\\server\\share):");
			label.Xalign = 0f;

			table.Attach(label, 0, 1, 0, 1, AttachOptions.Shrink, AttachOptions.Fill, 0, 5);

			_pathEntry = new Gtk.Entry();
			_pathEntry.Xalign = 0;
			_pathEntry.ActivatesDefault = true;
			Focus = _pathEntry;
			table.Attach(_pathEntry, 1, 2, 0, 1);
			label.MnemonicWidget = _pathEntry;

			// OK is added to the action area by hand rather than as a response button, so a click
			// only runs OnButtonOKClicked, which responds Ok only when the path passes validation.
			Button okButton = new Button(Gtk.Stock.Ok);
			okButton.CanDefault = true;

			ActionArea.Add(okButton);
			((ButtonBox)ActionArea).ReorderChild(okButton, 0);
			// Catch the OK button click
			
			okButton.Clicked += OnButtonOKClicked;
			
			// Made the default so that Enter in the path entry (ActivatesDefault) goes through the
			// same validation as clicking OK.
			Default = okButton;
		}
		
		/// <summary>Gets the network path.</summary>
		public string VolumeName 
		{
			get 
			{
				// Adds a trailing backslash and lowercases, e.g. \\Server\Share becomes
				// \\server\share\.
				String vol = _pathEntry.Text;
				// The network path must end with a backslash
				if(vol[vol.Length-1]!='\\')
					vol+='\\';
				return vol.ToLower();
			}
		}
		
		///<summary>Verify that the network path is valid before returning OK.</summary>
		///<param name="src"> The Dialog</param>
		///<param name="args"> Click arguments.</param>
		private void OnButtonOKClicked(object src, EventArgs args)
		{
			// Validate path input before returning from the dialog
			if(_pathEntry.Text.StartsWith("\\\\") && _pathEntry.Text.Length>3 && _pathEntry.Text.IndexOf('\\',2)>-1)
			{
				// Accepted paths start with two backslashes and hold another backslash after them:
				// \\srv\share passes, \\srv does not.
				Respond(ResponseType.Ok);
			}
			else
			{
				DialogUtils.ShowErrorDialog(this, "Invalid UNC path");
			}
		}
	}
}

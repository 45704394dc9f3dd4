/*
 * A save-layout dialog with one labeled entry for a file name, titled for adding or, when given an
 * initial name, for editing. OK and Cancel respond Ok and Cancel; callers read the result from the
 * Filename entry after running the dialog.
 */
using System;
using Gtk;

namespace com.garmevan.console.guiutil
{
	/// <summary>
	/// Summary description for FileDialog.
	/// </summary>
	public class FileDialog : SaveLayoutDialog
	{		
		private Button cancelBtn;
		private Entry filename;
		private Button okBtn;
		
		public FileDialog(Window parent)
			: base("Add file", parent)
		{
			InitDialog();				
			ShowAll();
		}
		
		public FileDialog(Window parent, string filename)
			: base("Edit filename", parent)
		{
			InitDialog();	
			Filename.Text = filename;			
			ShowAll();
		}
		public Entry Filename {
			get {
				return this.filename;
			}
		}
		private void InitDialog()
		{
			Table table = new Table(1, 2,false);
			table.BorderWidth=5;
			table.RowSpacing=5;
			
			Label name = new Label("File name:");
			table.Attach( name, 0, 1, 0, 1);
			
			filename = new Entry();
			table.Attach( filename, 1, 2, 0, 1);
			VBox.PackStart(table);

			okBtn = new Button("OK");
			okBtn.Clicked+=OkBtnClicked;
			// PackEnd places the first button at the far end, so Cancel, packed next, sits to the
			// left of OK.
			ActionArea.PackEnd(okBtn);
			
			cancelBtn = new Button("Cancel");
			cancelBtn.Clicked+=OnCancelBtnClicked;
			ActionArea.PackEnd(cancelBtn);
		}
		
		private void OkBtnClicked(object sender, EventArgs e)
		{
			Respond(ResponseType.Ok);
		}
		
		private void OnCancelBtnClicked(object sender, EventArgs e)
		{
			Respond(ResponseType.Cancel);
		}
		
	}
}

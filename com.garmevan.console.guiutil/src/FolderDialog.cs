/*
 * A save-layout dialog with one labeled entry for a folder name, titled for adding or, when given
 * an initial name, for editing. OK and Cancel respond Ok and Cancel; callers read the result from
 * the FolderName entry after running the dialog.
 */
using System;
using Gtk;

namespace com.garmevan.console.guiutil
{
	/// <summary>
	/// Summary description for FolderDialog.
	/// </summary>
	public class FolderDialog : SaveLayoutDialog
	{		
		private Button cancelBtn;
		private Entry folderName;
		private Button okBtn;
		
		public FolderDialog(Window parent)
			: base("Add folder", parent)
		{
			InitDialog();				
			ShowAll();
		}
		
		public FolderDialog(Window parent, string folderName)
			: base("Edit folder name", parent)
		{
			InitDialog();	
			FolderName.Text = folderName;			
			ShowAll();
		}
		public Entry FolderName {
			get {
				return this.folderName;
			}
		}
		private void InitDialog()
		{
			Table table = new Table(1, 2,false);
			table.BorderWidth=5;
			table.RowSpacing=5;
			
			Label name = new Label("Folder name:");
			table.Attach( name, 0, 1, 0, 1);
			
			folderName = new Entry();
			table.Attach( folderName, 1, 2, 0, 1);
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

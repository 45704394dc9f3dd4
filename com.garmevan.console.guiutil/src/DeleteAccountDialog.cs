/*
 * Shows a confirmation dialog with a caller-supplied message, a delete button, Cancel and an
 * optional check box, whose state DeleteDataOnMS reports after the dialog closes. The first
 * action-area child gets the default and the focus.
 */
using Gtk;
using Gdk;
using Window = Gtk.Window;

namespace com.garmevan.console.guiutil
{
	public class DeleteAccountDialog : SaveLayoutDialog
	{
		private CheckButton delMS;
		
		public DeleteAccountDialog(string title, Window owner, string labelTxt, bool showCheckbox, string deleteBtnTxt) : 
		base (title, owner, deleteBtnTxt, ResponseType.Ok, Stock.Cancel, ResponseType.Cancel)
		{		
			uint top = 0;
			uint bottom = 1;
			Table pTable = new Table (2, 1, false){
				RowSpacing = 5, 
				ColumnSpacing = 5,
				BorderWidth = 10
			};

			Label CDPwd = new Label (labelTxt);
			CDPwd.SetAlignment (0f, 1f);
			pTable.Attach (CDPwd, 0, 1, top, bottom);

			delMS = new CheckButton ("Also delete immediately on MirrorServer");
			// When showCheckbox is false the check box is never shown, so DeleteDataOnMS returns
			// its unchecked default.
			if (showCheckbox)
				pTable.Attach (delMS, 0, 1, bottom, bottom + 1);
			
			VBox.PackStart (pTable, false, false, 0);

			TypeHint = WindowTypeHint.Menu;
			
			Default = ActionArea.Children [0];
			DefaultResponse = ResponseType.Cancel;
			Focus = ActionArea.Children [0];
		}
		public bool DeleteDataOnMS { get { return delMS.Active; } }

	}
}

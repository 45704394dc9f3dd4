/*
 * Dialog asking for a target group from a fixed list, plus whether allocated licences should move
 * with it. The combo's text can't be typed, so a choice always comes from groupList, and the first
 * entry is preselected when the list is not empty. OK is enabled or disabled from the combo's
 * Changed event, and the default response is Cancel.
 */
using com.garmevan.console.guiutil;
using Gtk;
using System;

namespace com.garmevan.console.accountsview
{
	internal class GroupSelectDialog : SaveLayoutDialog
	{
		public ComboBoxEntry cmbGroup;
		public CheckButton cbMoveLicences;
		
		public GroupSelectDialog(string title, Window parent, string[] groupList)
			: base(title, parent, new object[]
			{
				Gtk.Stock.Ok, ResponseType.Ok,
				Gtk.Stock.Cancel, ResponseType.Cancel
			})
		{
			this.DefaultResponse = ResponseType.Cancel;
			
			HBox hbox;

            hbox = new HBox { BorderWidth = 10 };
            VBox.PackStart(hbox, false, false, 0);

			Label label;
			label = new Label("Select Target Group: ");
			hbox.PackStart(label, false, false, 0);
			
			this.cmbGroup = new ComboBoxEntry(groupList);
			this.cmbGroup.Entry.IsEditable = false;

            TreeIter tIter;
            // An empty groupList yields no first row, so nothing is selected and Active stays -1.
            if( this.cmbGroup.Model.GetIterFirst(out tIter))
			{
			    this.cmbGroup.SetActiveIter(tIter);
			}
			this.cmbGroup.Changed += this.ComboChanged;
            hbox.PackStart(this.cmbGroup, true, true, 0);

            hbox = new HBox { BorderWidth = 10 };
            VBox.PackStart(hbox, false, false, 0);

			this.cbMoveLicences = new CheckButton("Move the allocated licences");
            hbox.PackStart(this.cbMoveLicences, true, true, 0);
		}
		
		private void ComboChanged(object sender, EventArgs e)
		{
			// Active is -1 when no row is selected, which greys out OK.
			SetResponseSensitive(ResponseType.Ok, (this.cmbGroup.Active > -1));
		}
	}
}

/*
 * Shows a dialog with non-editable Name and Role combo boxes over caller-supplied models, for
 * creating or editing an assignment. Apply is enabled only while both combos have a selection; in
 * edit mode the name is locked and Apply starts enabled.
 */
using System;
using Gtk;
using com.garmevan.console.common;
using com.garmevan.console.guiutil;

namespace com.garmevan.console.accountsview
{
	public class AssignPermissionsDialog : SaveLayoutDialog
	{
		public ComboBoxEntry cmbName;
		public ComboBoxEntry cmbRole;

		public AssignPermissionsDialog(string title, Window parent, TreeModel namesStore, TreeModel rolesStore, bool edit):
			base(title, parent,
			edit? "_OK": "_Create", ResponseType.Apply,
			edit? Stock.Cancel: Stock.Close, ResponseType.Cancel)
		{
			this.TransientFor = parent;
			this.DefaultResponse = ResponseType.Apply;

			// The second action-area child becomes the dialog's default widget.
			Gtk.Widget okButton = this.ActionArea.Children[1];
			okButton.CanDefault = true;
			this.Default = okButton;

			if (!edit)
			{
				SetResponseSensitive(ResponseType.Apply, false);
			}

			Table table = new Table(2, 2, false) { BorderWidth = 5 };

			Label lblName = new Label("Name");
			Label lblRole = new Label("Role");
			table.Attach(lblName, 0, 1, 0, 1);
			table.Attach(lblRole, 1, 2, 0, 1);
			table.RowSpacing = 3;

			cmbName = new ComboBoxEntry(namesStore, 0);
			cmbName.Entry.IsEditable = false;
			cmbName.Changed += ComboChanged;

			cmbRole = ComboBoxEntry.NewText();
			cmbRole.Entry.IsEditable = false;
			cmbRole.Model = rolesStore;
			cmbRole.Changed += ComboChanged;

			table.Attach(cmbName, 0, 1, 1, 2);
			table.Attach(cmbRole, 1, 2, 1, 2);

			this.VBox.PackStart(table, false, false, 0);

			if (!AppSettings.IsLayoutStored(this))
			{
				// Width 300 with height 0 lets the height follow the content; a stored layout is
				// used instead when one exists.
				this.SetDefaultSize(300, 0);
			}

			if (edit)
			{
				cmbName.Sensitive = false;
			}

			// Initial focus goes to the first action-area child.
			Gtk.Widget cancelButton = this.ActionArea.Children[0];
			cancelButton.CanFocus = true;
			this.Focus = cancelButton;
		}

		void ComboChanged(object sender, EventArgs e)
		{
			// Active is -1 while a combo has no selection, so Apply needs both a name and a role.
			SetResponseSensitive(ResponseType.Apply, cmbName.Active > -1 && cmbRole.Active > -1);
		}
	}
}

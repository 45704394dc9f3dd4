/*
 * Builds a dialog on OkCancelHelpDialog with a combo box for picking a filter, an entry for
 * editing its definition, and a Delete button in the action area. The widgets are public fields
 * and the dialog attaches no handlers to them, so the caller must wire up and read them itself.
 */
using Gtk;

using com.garmevan.console.guiutil;

namespace com.garmevan.console.backupagentsview
{
	public class EditFilterDialog : OkCancelHelpDialog
	{
		public Button btnDelete;
		public Entry entFilter;
		public ComboBox entFilterName;

		public EditFilterDialog(string title, Window parent) : base(title, parent)
		{
			/*
			 * Add a delete button.
			 */

			btnDelete = new Button("Delete");
			ActionArea.PackStart(btnDelete);

			/*
			 * Main dialog area
			 */

			Table table = new Table(2, 2, false);
			table.BorderWidth = 5;
			table.RowSpacing = 5;

			/* Filter type combo box */

			Label label = new Label("Select filter:");
			label.SetAlignment(0, 0.5f);
			// A text-only combo box, so the caller adds and reads its items as plain strings.
			entFilterName = ComboBox.NewText();

			/* Filter definition entry box */

			Label label2 = new Label("Edit filter:");
			label2.SetAlignment(0, 0.5f);
			entFilter = new Entry();

			/* Build the dialog */

			table.Attach(label, 0, 1, 0, 1);
			table.Attach(entFilterName, 1, 2, 0, 1);
			table.Attach(label2, 0, 1, 1, 2);
			table.Attach(entFilter, 1, 2, 1, 2);

			VBox.PackStart(table);
		}
	}
}

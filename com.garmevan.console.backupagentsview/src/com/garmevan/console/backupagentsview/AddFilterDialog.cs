/*
 * Asks for a filter name and a filter string in two labelled entries laid out in a 2x2 table, and
 * keeps OK disabled until both entries hold text; both entries are public fields.
 */
using System;
using Gtk;
using com.garmevan.console.guiutil;
using com.garmevan.console.common;

namespace com.garmevan.console.backupagentsview
{
	/// <summary>
	/// Dialog for adding a named filter.
	/// </summary>
	public class AddFilterDialog : OkCancelHelpDialog
	{
		public Entry entFilter;
		public Entry entFilterName;

		public AddFilterDialog(string title, Window parent): base(title, parent)
		{
			// Create a 2x2 table
			Table table = new Table(2, 2, false);
			table.RowSpacing = 5;
			table.BorderWidth = 5;
			
			//first row - label and text
			Label l = new Gtk.Label("Filter name:");
			l.SetAlignment(0,0.5f);
			
			entFilterName = new Entry();
			entFilterName.Changed += OnInputsChanged;
			
			Label l1 = new Gtk.Label("Filter:");
			l1.SetAlignment(0,0.5f);
			entFilter = new Entry();
			entFilter.Changed += OnInputsChanged;
			
			table.Attach(l, 0,1,0,1);
			table.Attach(entFilterName, 1,2,0,1);
			table.Attach(l1, 0,1,1,2);
			table.Attach(entFilter, 1,2,1,2);
			VBox.PackStart(table);
			// Both entries start empty, so OK starts disabled, and every Changed event on either
			// entry runs the check again.
			m_okBtn.Sensitive=false;
		}


		void OnInputsChanged(object sender, EventArgs e) {
			// Whitespace counts as text, so a name of a single space is enough to enable OK.
			m_okBtn.Sensitive= ((entFilter.Text != string.Empty) && (entFilterName.Text != string.Empty));
		}
	}
}

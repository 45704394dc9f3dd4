/*
 * A save-layout dialog that collects a search string, a choice between filtering and highlighting,
 * and an ignore-case flag, all exposed as public widgets for the caller to read after an Ok or
 * Cancel response.
 */
using Gtk;

namespace com.garmevan.console.guiutil
{
	public class FilterTextDialog : SaveLayoutDialog
	{
		public CheckButton chkIgnoreCase;
		public Entry entText;
		public RadioButton radioFilter, radioHighlight;
		
		public FilterTextDialog(string title, Window parent)
			: base(title, parent)
		{		
			AddButton( Stock.Ok, ResponseType.Ok);
			AddButton( Stock.Cancel, ResponseType.Cancel);
			Table table = new Table(4, 0, false);
			table.RowSpacing=3;
			VBox.PackStart(table);
			
			Label lblText = new Label("Search Text:");
			lblText.Xalign=0;
			lblText.Yalign=1;
			table.Attach(lblText, 0, 1, 0, 1);
			
			entText = new Entry();
			table.Attach(entText,0,1,1,2);

			HBox hboxFilterHighlight = new HBox(false, 5);
			radioFilter = new RadioButton("Filter");
			hboxFilterHighlight.PackStart(radioFilter);
			// Joined to radioFilter's group, so the two are mutually exclusive and Filter starts
			// selected.
			radioHighlight = new RadioButton(radioFilter, "Highlight");
			hboxFilterHighlight.PackEnd(radioHighlight);			
			table.Attach(hboxFilterHighlight, 0,1,2,3);
			
			chkIgnoreCase = new CheckButton("Ignore case");
			table.Attach(chkIgnoreCase, 0,1,3,4);
						
			table.BorderWidth=5;
			ShowAll();
		}
	}
}

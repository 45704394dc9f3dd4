/*
 * A save-layout dialog with a Create button answering Apply and a Close button answering Cancel,
 * whose second action-area child becomes the default widget.
 */
using Gtk;
using Container=Gtk.Container;

namespace com.garmevan.console.guiutil
{
	public class CreateObjectDialog : SaveLayoutDialog
	{
		public CreateObjectDialog(string title, Window parent)
			: base(title, parent, "Create", ResponseType.Apply, Stock.Close, ResponseType.Cancel)
		{
			TransientFor = parent;
			DefaultResponse=ResponseType.Apply;
			var btn = ActionArea.Children[1];
			btn.CanDefault=true;
			Default=btn;
		}
	}
}

/*
 * A server-info dialog for the account server that adds a wrapped red warning label, whose markup
 * comes from a resource string, as the first row of its content box.
 */
using Gtk;
using Gdk;
using com.garmevan.console.common;

namespace com.garmevan.console.guiutil
{
	public class OverrideServerIpDialog : ServerInfoDialog
	{		
		public OverrideServerIpDialog(Gtk.Window owner)
			: base("Change StorageServer address on AccountServer", owner, NodeType.AccountServer, false, false, false)					
		{
			var warnLabel=new WrapLabel{Markup=ResMan.GetString("OverrideServerIpWarning")};
			var c=new Gdk.Color(255, 0, 0);
			warnLabel.ModifyFg(StateType.Normal, c);
			warnLabel.Xalign=0.0f;
			warnLabel.Yalign=0.5f;
			var hbox=new HBox(false,0){BorderWidth=10};
			hbox.PackStart(warnLabel);
			VBox.PackStart(hbox, false, false, 0);
			// Moved to index 0 so the warning appears above the fields added by the base dialog.
			VBox.ReorderChild(hbox,0);
		}
			
	}
}

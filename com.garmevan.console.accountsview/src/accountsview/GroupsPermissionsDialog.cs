/*
 * Properties dialog with a single Permissions tab; the page is appended before base.Setup runs,
 * and SaveProperties reports success without saving anything here.
 */
using Gtk;
using com.garmevan.console.guiutil;

namespace com.garmevan.console.accountsview
{
	public class GroupsPermissionsDialog : PropertiesDialog
	{

        public PermissionsPage permissionsPage;

        public GroupsPermissionsDialog(string title, Gtk.Window owner) : base(title,owner)
		{
            this.permissionsPage = new PermissionsPage {BorderWidth = 5};
            notebook.AppendPage(this.permissionsPage, new Label("Permissions"));

            base.Setup();
        }

		public override bool SaveProperties()
		{
			return true;
		}
	}
}

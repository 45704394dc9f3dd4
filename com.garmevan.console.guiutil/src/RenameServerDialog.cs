/*
 * Reuses the server info dialog for renaming by disabling the address, plus the port and password
 * fields when the base dialog created them.
 */
namespace com.garmevan.console.guiutil
{
    public class RenameServerDialog : ServerInfoDialog
    {
        public RenameServerDialog(string title, Gtk.Window owner, common.NodeType type)
            : base(title, owner, type, false, false, false, false, true, false)
        {
            hostAddress.Sensitive = false;
            if (portEntry != null) { portEntry.Sensitive = false; }
            if (passwordEntry != null) { passwordEntry.Sensitive = false; }
        }
    }
}

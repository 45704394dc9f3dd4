/*
 * Assembles the options dialog from three notebook pages for connection, display and fixed views;
 * only the connection page takes part in saving.
 */
using com.garmevan.console.guiutil;
using Gtk;
using Window = Gtk.Window;

namespace com.garmevan.console.mainview
{
    public class AppOptionsDialog : PropertiesDialog
    {
        public ConnectionSettingsPage connectionSettingsPage;
        public DisplaySettingsPage displaySettingsPage;
        public ViewsPage viewsPage;

        public AppOptionsDialog(string title, Window owner) : base(title, owner)
        {
            connectionSettingsPage = new ConnectionSettingsPage();
            displaySettingsPage = new DisplaySettingsPage();
            viewsPage = new ViewsPage();

            notebook.AppendPage(connectionSettingsPage, new Label(@"Connection"));
            notebook.AppendPage(displaySettingsPage, new Label(@"Display"));
            notebook.AppendPage(viewsPage, new Label(@"Fixed Views"));

            TypeHint = Gdk.WindowTypeHint.Menu;

            Setup();
        }

        /// <summary>
        /// Only the connection page is asked, and its answer alone decides whether saving succeeds.
        /// </summary>
        public override bool SaveProperties()
        {
            return connectionSettingsPage.SaveProperties();
        }
    }
}

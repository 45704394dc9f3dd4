/*
 * Delegate type for handlers that receive a GladeDialogMediator as sender.
 */
using Gtk;

namespace com.garmevan.console.accountsview.glade
{
    public delegate void BeforeDestroyHandler(GladeDialogMediator sender);
}

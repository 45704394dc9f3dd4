/*
 * Wraps a modal run with layout persistence. Run restores the stored layout, shows everything and
 * waits for a response, then saves the layout whatever the response was.
 */
using com.garmevan.console.common;
using Gtk;

namespace com.garmevan.console.guiutil
{
    public class SaveLayoutDialog : BaseDialog
    {
        public SaveLayoutDialog(string title, Window parent) : base(title, parent)
        {
        }

        public SaveLayoutDialog(string title, Window parent, params object[] buttonData) :
            base(title, parent, buttonData)
        {
        }

        public int Run()
        {
            AppSettings.RestoreLayout(this);
            ShowAll();
            int result = base.Run();
            AppSettings.SaveLayout(this);
            return result;
        }
    }
}

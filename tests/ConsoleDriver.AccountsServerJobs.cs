using System;
using System.Linq;
using Gtk;

namespace tests
{
    /// <summary>Steps for the account jobs that run on the storage servers (the accounts view's Advanced menu).</summary>
    public partial class ConsoleDriver
    {
        /// <summary>Activates an item of the menu bar once a user can reach it (the view puts its menu there with the selection).</summary>
        public void ServerJobsMenu(params string[] path)
        {
            string why = null;
            try
            {
                WaitFor(() =>
                {
                    try
                    {
                        Reachable(MenuItemAt(path));
                        return true;
                    }
                    catch (InvalidOperationException e)
                    {
                        why = e.Message;
                        return false;
                    }
                }, "the menu item " + string.Join(" > ", path));
            }
            catch (TimeoutException e)
            {
                throw new TimeoutException(e.Message + " (" + why + ")", e);
            }
            Menu(path);
        }

        /// <summary>Whether the accounts view is on show and done with its first showing (which selects the root of its tree).</summary>
        public bool ServerJobsViewReady() => OnGtk(() => AccountsView().Showing && AccountsField<bool>("_autoloaded"));

        /// <summary>Chooses the first entry of a dialog's first combo box, as a user's pick from its list does.</summary>
        public string ServerJobsChooseFirst(string window) => OnGtk(() =>
        {
            ComboBox box = Descendants(Window(window)).OfType<ComboBox>().First(c => c.Visible);
            box.Active = 0;
            return box is ComboBoxEntry entry ? entry.Entry.Text : box.ActiveText;
        });

        /// <summary>Whether a window with that title shows a button with that label.</summary>
        public bool ServerJobsHasButton(string window, string button) =>
            OnGtk(() => Window(window) != null && Descendants(Window(window)).OfType<Button>().Any(b => Text(b) == button));
    }
}

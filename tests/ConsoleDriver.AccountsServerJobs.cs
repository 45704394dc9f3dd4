using System;
using System.Linq;
using Gtk;

namespace tests
{
    /// <summary>Steps for the account jobs that run on the storage servers (the accounts view's Advanced menu).</summary>
    public partial class ConsoleDriver
    {
        /// <summary>Whether the accounts view is on show and done with its first showing (which selects the root of its tree).</summary>
        public bool ServerJobsViewReady() => OnGtk(() => AccountsView().Showing && AccountsField<bool>("_autoloaded"));

        /// <summary>Chooses the first entry of a dialog's first combo box from the box's list, as a user does.</summary>
        public string ServerJobsChooseFirst(string window)
        {
            Func<ComboBox> box = () => Descendants(Window(window)).OfType<ComboBox>().First(c => c.Visible);
            ChooseInList(box, combo => 0);
            return OnGtk(() => box() is ComboBoxEntry entry ? entry.Entry.Text : box().ActiveText);
        }

        /// <summary>Whether a window with that title shows a button with that label.</summary>
        public bool ServerJobsHasButton(string window, string button) =>
            OnGtk(() => Window(window) != null && Descendants(Window(window)).OfType<Button>().Any(b => Text(b) == button));
    }
}

/*
 * OK/Cancel dialog with one entry for an integer priority, read and written through Priority. Each
 * insertion is checked against the whole text, and when the result is not an integer one character
 * before the cursor position is removed, except that a lone "-" is kept so a negative number can
 * be typed.
 */
using System;
using System.Runtime.CompilerServices;
using Gtk;


namespace com.garmevan.console.guiutil
{
    public class MirrorPriorityDialog : SaveLayoutDialog
    {
        private readonly Entry _priority;

        public int Priority
        {
            // Convert.ToInt32 throws FormatException on empty text or a lone "-", and
            // OverflowException outside the int range.
            get { return Convert.ToInt32(_priority.Text); }
            set { _priority.Text = value.ToString("######0"); }
        }

        private void _priority_TextInserted(object o, TextInsertedArgs args)
        {
            // The handler detaches itself while editing Text so its own change does not re-enter
            // it.
            TextInsertedHandler Delegate = _priority_TextInserted;
            _priority.TextInserted -= Delegate;
            var flag = false;
            try
            {
                // TryParse checks the text after insertion: "12" plus "a" gives "12a", which
                // fails, so a character is removed; "-5" parses and stays.
                flag = int.TryParse(_priority.Text, out var result);
                if (!flag && !_priority.Text.Equals("-"))
                {
                    _priority.Text = _priority.Text.Remove(args.Position - 1, 1);
                    _priority.Position--;
                }
            }
            finally
            {
                _priority.TextInserted += Delegate;
            }
        }

        public MirrorPriorityDialog(string title, Gtk.Window owner) : base(title, owner, new object[4]
        {
            Stock.Ok,
            ResponseType.Ok,
            Stock.Cancel,
            ResponseType.Cancel
        })
        {
            var table = new Table(2u, 1u, false)
            {
                RowSpacing = 5u,
                ColumnSpacing = 5u
            };
            table.BorderWidth = 20u;
            var table2 = table;
            var label = new Label("Enter a new priority (100 max):")
            {
                Xalign = 0f,
                Yalign = 1f
            };
            table2.Attach(label, 0u, 1u, 0u, 1u);
            _priority = new Entry(int.MaxValue)
            {
                ActivatesDefault = true
            };
            _priority.TextInserted += _priority_TextInserted;
            table2.Attach(_priority, 0u, 1u, 1u, 2u);
            label.MnemonicWidget = _priority;
            base.VBox.PackStart(table2, false, false, 20u);
            base.TypeHint = Gdk.WindowTypeHint.Menu;
            Default = ActionArea.Children[1];
            base.DefaultResponse = ResponseType.Ok;
        }
    }
}

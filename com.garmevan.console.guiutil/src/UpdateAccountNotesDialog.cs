/*
 * Shows an OK/Cancel dialog for editing an account note in a scrollable multi-line text view. The
 * caller sets Notes to fill the buffer and reads Notes after OK to get the trimmed text. OK is the
 * default response.
 */
using System;
using Gtk;
using Label = Gtk.Label;

namespace com.garmevan.console.guiutil
{
    public class UpdateAccountNotesDialog : SaveLayoutDialog
    {
        TextView _notes;

        public UpdateAccountNotesDialog(string title, Window owner)
            : base(title, owner, Stock.Ok, ResponseType.Ok, Stock.Cancel, ResponseType.Cancel)
        {
            Table table = new Table(2, 1, false) { RowSpacing = 5, ColumnSpacing = 5 };
            table.BorderWidth = 10;

            Label label = new Label("Note:");
            label.SetAlignment(0, 1);

            table.Attach(label, 0, 1, 0, 1);

            // The text view sits inside a ScrolledWindow, so notes longer than the 300 by 100 size
            // request scroll instead of growing the dialog.
            _notes = new TextView() { LeftMargin = 5, RightMargin = 5 };

            ScrolledWindow scrolledWindow = new ScrolledWindow();
            scrolledWindow.Add(_notes);
            _notes.SetSizeRequest(300, 100);
            _notes.KeyReleaseEvent += OnKeyRelease;
            
            table.Attach(scrolledWindow, 0, 1, 1, 2);

            label.MnemonicWidget = _notes;

            VBox.PackStart(table, false, false, 0);

            TypeHint = Gdk.WindowTypeHint.Menu;

            // Makes the second child of the action area the default widget; which button that is
            // depends on how the base class packs them.
            Default = ActionArea.Children[1];
            DefaultResponse = ResponseType.Ok;
        }

        void OnKeyRelease(object o, KeyReleaseEventArgs args)
        {
        }

        public string Notes
        {
            // Trim removes leading and trailing whitespace, including newlines; for example,
            // "note\n\n" becomes "note".
            get => _notes.Buffer.Text.Trim();
            set => _notes.Buffer.Text = value;
        }

        /// <summary>
        /// Removes every occurrence of each listed character; for example, "a|b?c" becomes "abc".
        /// </summary>
        string FilterChars(String s)
        {
            s = s.Replace("*", "");
            s = s.Replace("/", "");
            s = s.Replace(@"\", "");
            s = s.Replace("<", "");
            s = s.Replace(">", "");
            s = s.Replace("|", "");
            s = s.Replace("'", "");
            s = s.Replace("\"", "");
            s = s.Replace("?", "");
            s = s.Replace(":", "");
            s = s.Replace("+", "");

            return s;
        }
    }
}

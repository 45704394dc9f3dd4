/*
 * Shows a one-field dialog for renaming an account. The caller sets AccountName to the current
 * name, which records it as the old name and disables OK. After that, each edit strips a fixed set
 * of characters and re-enables OK only when the text length is in range and the trimmed text
 * differs from the old name, ignoring case. Reading AccountName returns the trimmed text.
 */
using System;
using Gtk;
using Label = Gtk.Label;

namespace com.garmevan.console.guiutil
{
    public class RenameAccountDialog : SaveLayoutDialog
    {
        readonly Entry _accountName;
        /// <summary>
        /// Stays null until AccountName is set, so before that the equality test never matches and
        /// any text of valid length enables OK.
        /// </summary>
        private string oldName;
        public RenameAccountDialog(string title, Window owner)
            : base(title, owner, Stock.Ok, ResponseType.Ok, Stock.Cancel, ResponseType.Cancel)
        {
            Table table = new Table(2, 1, false) { RowSpacing = 5, ColumnSpacing = 5 };
            table.BorderWidth = 10;

            Label label = new Label("Account Name:");
            label.SetAlignment(0, 1);

            table.Attach(label, 0, 1, 0, 1);

            // ActivatesDefault lets Enter in the entry trigger the dialog's default widget, chosen
            // below.
            _accountName = new Entry(250) { ActivatesDefault = true };
            _accountName.SetSizeRequest(300, -1);
            _accountName.Changed += OnChanged;
            _accountName.KeyReleaseEvent += OnKeyRelease;
            table.Attach(_accountName, 0, 1, 1, 2);

            label.MnemonicWidget = _accountName;

            VBox.PackStart(table, false, false, 0);

            TypeHint = Gdk.WindowTypeHint.Menu;

            Default = ActionArea.Children[1];
            DefaultResponse = ResponseType.Ok;
        }

        void OnKeyRelease(object o, KeyReleaseEventArgs args)
        {
            // Enables OK for lengths 3 through 250 of the untrimmed text when the trimmed text is
            // not the old name. For example, with old name "Sales", typing "sales " leaves OK off.
            SetResponseSensitive(ResponseType.Ok, ((_accountName.Text.Length < 251) &&
                                 (_accountName.Text.Length > 2)) && !String.Equals(_accountName.Text.Trim(), oldName, StringComparison.OrdinalIgnoreCase));
        }

        public string AccountName
        {
            get => _accountName.Text.Trim();
            set
            {
                _accountName.Text = value;
                oldName = value;
                // Disables OK right after loading, so the unchanged name cannot be submitted.
                SetResponseSensitive(ResponseType.Ok, false);
            }
        }

        void OnChanged(object sender, EventArgs e)
        {
            // Replacing Text raises Changed again; on that second pass nothing is stripped, so the
            // inequality check ends the cycle.
            var filteredText = FilterChars(_accountName.Text);

            if (filteredText != _accountName.Text)
            {
                _accountName.Text = filteredText;
            }

            // Here the lower bound is 4 characters, so "abc" keeps OK disabled after a change.
            SetResponseSensitive(ResponseType.Ok, ((_accountName.Text.Length < 251) &&
                                 (_accountName.Text.Length > 3)) && !String.Equals(_accountName.Text.Trim(), oldName, StringComparison.OrdinalIgnoreCase));

        }

        /// <summary>
        /// Removes every occurrence of each listed character. For example, "a/b:c+d" becomes
        /// "abcd".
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

/*
 * Collects a mirror account name and a password typed twice. One dialog serves both creating an
 * account and, through the second constructor, editing one whose name is then fixed. Change
 * handlers strip underscores from the name and enable OK only while the two trimmed password
 * fields match. OK re-checks that the name and both passwords are non-empty and equal before
 * responding Ok, and Cancel responds Cancel. Callers read the trimmed values through the
 * properties afterwards.
 */
using System;
using Gtk;
using Object = System.Object;
using com.garmevan.console.common;
using com.garmevan.console.guiutil;

namespace com.garmevan.console.storageview
{
    /// <summary>
    /// A dialog box that is used to enter the creation details for a new mirror account as well as
    /// to edit the mirror account details.
    /// </summary>
    public class MirrorFromDialog : SaveLayoutDialog
    {
        private const string CREATE_LABEL_STR = "Enter new mirror account details below.";
        private const string EDIT_LABEL_STR = "Modify the mirror account details below.";

        private readonly Button _okBtn;

        private readonly Label headerLbl;
        private readonly Entry mirrorName;
        private readonly Entry mirrorPassword;
        private readonly Entry mirrorPasswordAgain;

        public MirrorFromDialog(Window parent) : base("Mirror Account", parent)
        {
            var vbox = new VBox(false, 5)
                {
                    BorderWidth = 5
                };

            headerLbl = new WrapLabel(CREATE_LABEL_STR);
            vbox.PackStart(headerLbl, false, false, 0);

            // Three rows of label and entry (name, password, password again): column 0 holds the
            // right-aligned labels, column 1 the entries.
            var table2 = new Table(3, 2, false) { RowSpacing = 4, ColumnSpacing = 4 };

            vbox.PackStart(table2, true, true, 0);

            var nameLabel = new Label("Mirror Account Name: ");
            nameLabel.SetAlignment(1f, 0.5f);
            table2.Attach(nameLabel, 0, 1, 0, 1);

            mirrorName = new Entry();
            mirrorName.Changed += mirrorName_Changed;
            // ActivatesDefault lets Enter in any entry press the default OK button, which still
            // runs every check in OnOkButtonClicked.
            mirrorName.ActivatesDefault = true;
            table2.Attach(mirrorName, 1, 2, 0, 1);

            var passwordLabel = new Label("Password: ");
            passwordLabel.SetAlignment(1f, 0.5f);
            table2.Attach(passwordLabel, 0, 1, 1, 2);

            mirrorPassword = new Entry();
            mirrorPassword.Changed += mirrorPassword_Changed;
            mirrorPassword.Visibility = false;
            mirrorPassword.ActivatesDefault = true;
            table2.Attach(mirrorPassword, 1, 2, 1, 2);

            var passwordAgainLabel = new Label("Verify password: ");
            passwordAgainLabel.SetAlignment(1f, 0.5f);
            table2.Attach(passwordAgainLabel, 0, 1, 2, 3);

            mirrorPasswordAgain = new Entry();
            // Both password entries share one handler, so editing either one re-evaluates the
            // match.
            mirrorPasswordAgain.Changed += mirrorPassword_Changed;
            mirrorPasswordAgain.Visibility = false;
            mirrorPasswordAgain.ActivatesDefault = true;
            table2.Attach(mirrorPasswordAgain, 1, 2, 2, 3);

            VBox.PackStart(vbox);

            _okBtn = new Button(Stock.Ok);
            _okBtn.Clicked += OnOkButtonClicked;
            _okBtn.CanDefault = true;
            var cancelBtn = new Button(Stock.Cancel);
            cancelBtn.Clicked += OnCancelButtonClicked;

            ActionArea.PackStart(_okBtn);
            ActionArea.PackStart(cancelBtn);

            DefaultResponse = ResponseType.Ok;
            Default = _okBtn;
            // OK starts disabled. The match handler runs only on edits, so OK stays off until a
            // password field changes.
            _okBtn.Sensitive = false;
        }

        public MirrorFromDialog(Window parent, ServerInfo info) : this(parent)
        {
            // Edit mode: the name comes from info.ServerName and cannot be changed, while the
            // passwords start empty.
            headerLbl.Text = EDIT_LABEL_STR;
            mirrorName.Text = info.ServerName;
            mirrorName.Sensitive = false;
        }

        public string MirrorName
        {
            // Getters trim, so leading and trailing spaces never reach the caller.
            get { return mirrorName.Text.Trim(); }
            set { mirrorName.Text = value; }
        }

        public string MirrorPassword
        {
            get { return mirrorPassword.Text.Trim(); }
            set { mirrorPassword.Text = value; }
        }

        public string MirrorPasswordAgain
        {
            get { return mirrorPasswordAgain.Text.Trim(); }
            set { mirrorPasswordAgain.Text = value; }
        }

        private void mirrorName_Changed(Object sender, EventArgs e)
        {
            // Any underscore is reported and stripped. Setting the text fires Changed again, but
            // the new text has none, so this stops after one round; pasting a_b leaves ab.
            if (MirrorName.Contains("_"))
            {
                DialogUtils.ShowErrorDialog(this, "The account name may not contain any _ characters");
                MirrorName = MirrorName.Replace("_", string.Empty);
            }
        }

        private void mirrorPassword_Changed(Object sender, EventArgs e)
        {
            // Uses string.Compare on the trimmed texts. Two empty fields also match and enable OK,
            // and the click handler then rejects them.
            if (string.Compare(MirrorPasswordAgain, MirrorPassword) == 0) _okBtn.Sensitive = true;
            else _okBtn.Sensitive = false;
        }

        private void OnOkButtonClicked(object sender, EventArgs e)
        {
            var passwordEntryText = mirrorPassword.Text.Trim();
            var passwordEntryAgainText = mirrorPasswordAgain.Text.Trim();

            // Checks run in order: name present, both passwords present, passwords equal. The
            // first failure shows an error and keeps the dialog open.
            if (mirrorName.Text.Trim().Equals(string.Empty))
            {
                DialogUtils.ShowErrorDialog(this, "Please enter a mirror account name.");
                return;
            }

            if (passwordEntryText.Equals(string.Empty) || passwordEntryAgainText.Equals(string.Empty))
            {
                DialogUtils.ShowErrorDialog(this, "Please enter the password twice to confirm.");
                return;
            }
            if (!passwordEntryText.Equals(passwordEntryAgainText))
            {
                DialogUtils.ShowErrorDialog(this, "The passwords do not match.");
                return;
            }

            Respond((int) ResponseType.Ok);
        }

        private void OnCancelButtonClicked(object sender, EventArgs e)
        {
            Respond((int) ResponseType.Cancel);
        }
    }
}

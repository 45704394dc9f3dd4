/*
 * A dialog that asks for a secret twice. Its wording is built from keyWord; for example,
 * "password" gives the labels "Password: " and "Re-enter password: ". A key-release check enables
 * OK only while both entries are equal and have a valid length. The OK handler then checks the
 * trimmed values again, either showing an error and staying open or responding Ok. Callers read
 * Password or PasswordAgain after an Ok response.
 */
using System;
using Gtk;
using Gdk;
using Char = System.Char;

namespace com.garmevan.console.guiutil
{
	public class ChangePasswordDialog: SaveLayoutDialog
	{
        readonly string _keyWord;
        readonly Label headerLbl;
		readonly Entry password, passwordAgain;
        readonly Button okBtn;

		public ChangePasswordDialog(Gtk.Window parent, string title, string keyWord):
			base("", parent, Gtk.ButtonsType.OkCancel)
		{
            Title = title;
            _keyWord = keyWord;
            VBox pvbox = new VBox(false, 5);
            pvbox.BorderWidth = 5;
            headerLbl = new WrapLabel("Please enter the new " + _keyWord + " twice.");
            pvbox.PackStart(headerLbl, false, false, 0);
            Table pTbl = new Table(2, 2, false);
            pTbl.RowSpacing = 5;
            pTbl.ColumnSpacing = 5;
            pvbox.PackStart(pTbl, true, true, 0);
            // Capitalizes only the first letter for the field label. keyWord must not be empty, or
            // _keyWord[0] throws IndexOutOfRangeException.
            char firstChar = Char.ToUpper(_keyWord[0]);
            string heading = _keyWord;
            heading = heading.Remove(0, 1);
            heading = heading.Insert(0, firstChar.ToString());
            Label label = new Label(heading + ": ");
            label.SetAlignment(1, 0.5f);
            pTbl.Attach(label, 0, 1, 0, 1);
            password = new Gtk.Entry();
            password.Visibility = false;
            password.ActivatesDefault = true;
            // Both entries share one handler, so typing in either one updates the OK button.
            password.KeyReleaseEvent += OnKeyReleaseEvent;
            pTbl.Attach(password, 1, 2, 0, 1);
            label = new Label("Re-enter " + _keyWord + ": ");
            label.SetAlignment(1, 0.5f);
            pTbl.Attach(label, 0, 1, 1, 2);
            passwordAgain = new Gtk.Entry();
            passwordAgain.Visibility = false;
            passwordAgain.ActivatesDefault = true;
            passwordAgain.KeyReleaseEvent += OnKeyReleaseEvent;
            pTbl.Attach(passwordAgain, 1, 2, 1, 2);

            VBox.BorderWidth = 5;
            VBox.PackStart(pvbox);

            okBtn = new Button(Stock.Ok);
            okBtn.Clicked += OnOkButtonClicked;
            okBtn.CanDefault = true;
            // OK starts disabled because both entries are empty.
            okBtn.Sensitive = false;
            Button cancelBtn = new Button(Stock.Cancel);
            cancelBtn.Clicked += OnCancelButtonClicked;
            ActionArea.PackStart(okBtn);
            ActionArea.PackStart(cancelBtn);
            DefaultResponse = Gtk.ResponseType.Ok;
            Default = okBtn;
            TypeHint = WindowTypeHint.Menu;
        }
        void OnKeyReleaseEvent(object o, Gtk.KeyReleaseEventArgs args)
        {
            // The allowed length is 4 to 250 characters inclusive, and the two raw texts must
            // match exactly. For example, "abc" typed twice keeps OK disabled, while "abcd" typed
            // twice enables it.
            okBtn.Sensitive =
                password.Text.Length < 251 &&
                password.Text.Length > 3 &&
                passwordAgain.Text.Length < 251 &&
                passwordAgain.Text.Length > 3 &&
                password.Text.Equals(passwordAgain.Text);
        }
        public string Password
        {
            // Trim removes leading and trailing whitespace, so " abcd " reads as "abcd".
            get { return password.Text.Trim(); }
            set { password.Text = value; }
        }
        public string PasswordAgain
        {
            get { return passwordAgain.Text.Trim(); }
            set { passwordAgain.Text = value; }
        }
        void OnOkButtonClicked(object sender, EventArgs e)
        {
            string pwVal = password.Text.Trim();
            string pwagainVal = passwordAgain.Text.Trim();
            // Input of only spaces, such as "    ", passes the length check but trims to empty, so
            // it gets this error.
            if (pwVal.Equals(string.Empty) ||
                pwagainVal.Equals(string.Empty))
            {
                DialogUtils.ShowErrorDialog(this,
                    "Please enter the " + _keyWord + " twice to confirm.");
                return;
            }
            if (!pwVal.Equals(pwagainVal))
            {
                DialogUtils.ShowErrorDialog(this,
                    "The " + _keyWord + "s do not match.");
                return;
            }
            // The dialog responds only after both checks pass. After an error it stays open for
            // another try.
            Respond(Gtk.ResponseType.Ok);
        }
        void OnCancelButtonClicked(object sender, EventArgs e)
        {
            Respond(Gtk.ResponseType.Cancel);
        }
    }
}

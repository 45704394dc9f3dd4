/*
 * Builds a dialog with a wrapped explanatory label, a one-row table pairing a right-aligned
 * caption with a masked entry, and OK and Cancel buttons in the action area. OK checks the trimmed
 * entry text: blank input shows an error dialog, and anything else responds Ok. Cancel responds
 * Cancel, and callers read Password afterwards.
 */
using System;
using Gtk;
using Object = System.Object;
using com.garmevan.console.common;
using com.garmevan.console.guiutil;

namespace com.garmevan.console.storageview
{
    /// <summary>
    /// A modal prompt for the platform password. OK is accepted only with non-blank input.
    /// </summary>
    public class AuthorizationDialog : SaveLayoutDialog
    {
        readonly Entry password;

        public AuthorizationDialog(Window parent)
            : base("Authorization Required", parent)
        {
            // authenticating user
            VBox vbox = new VBox(false, 5) { BorderWidth = 8 };
            Label label = new WrapLabel("Please enter the password for the NAccountServer below.");
            vbox.PackStart(label, false, false, 0);

            Table table = new Table(1, 2, false) { RowSpacing = 5, ColumnSpacing = 5 };

            vbox.PackStart(table, true, true, 0);

            label = new Label("Storage Platform password: ");
            // An x-alignment of 1.0 right-aligns the caption so it sits against the entry in the
            // next column.
            label.SetAlignment(1.0f, 0.5f);
            table.Attach(label, 0, 1, 0, 1);

            // With Visibility set to false, typed characters are masked.
            password = new Entry { Visibility = false };
            table.Attach(password, 1, 2, 0, 1);

            // This VBox is the dialog's own content area, not the local vbox, which is packed into
            // it next.
            VBox.BorderWidth = 5;
            VBox.PackStart(vbox);
            Button okButton = new Button(Stock.Ok);

            okButton.Clicked += OnOkButtonClicked;

            Button cancelButton = new Button(Stock.Cancel);

            cancelButton.Clicked += OnCancelButtonClicked;

            ActionArea.PackStart(okButton);
            ActionArea.PackStart(cancelButton);
        }

        public string Password
        {
            // Leading and trailing spaces are trimmed, so a password that relies on them cannot be
            // entered exactly.
            get { return password.Text.Trim(); }
        }

        private void OnOkButtonClicked(Object sender, EventArgs e)
        {
            // verify non-empty
            if (password.Text.Trim().Equals(String.Empty))
            {
                // Returning without Respond keeps the dialog open for another try; for example,
                // input of three spaces trims to empty and ends up here.
                DialogUtils.ShowErrorDialog(this, "Please enter the password for the Storage Platform.");
                return;
            }
            // Respond emits the dialog's response signal carrying Ok.
            Respond(ResponseType.Ok);
        }

        private void OnCancelButtonClicked(Object sender, EventArgs e)
        {
            Respond(ResponseType.Cancel);
        }
    }
}

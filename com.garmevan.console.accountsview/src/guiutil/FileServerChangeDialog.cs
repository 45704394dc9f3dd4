/*
 * Shows a modal dialog with a one-column list of accounts and a red warning above it, and below it
 * a combo of storage servers and an optional masked pool password. Execute builds the list model,
 * creates the dialog, fills the combo through AddFileServers and runs it. It reads FileServer and
 * PoolPassword only when the response is Ok. The dialog is destroyed before Execute returns,
 * whatever the outcome.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using com.garmevan.console.common;
using com.garmevan.console.guiutil;


namespace com.garmevan.console.guiutil
{
    public class FileServerChangeDialog : guiutil.SelectObjectDialog
    {
        private readonly Gtk.ComboBox _combo;
        private readonly Gtk.Entry _passwordEntry;

        FileServerChangeDialog(string title, Gtk.Window parent, Gtk.TreeViewColumn[] columns, Gtk.TreeModel model, guiutil.SelectObjectOptions options = null)
            : base(title, parent, columns, model, options)
        {
            TypeHint = Gdk.WindowTypeHint.Utility;

            var passwordFrame = new Gtk.Frame("Storage Pool Password (optional)") { BorderWidth = 10 };
            _passwordEntry = new Gtk.Entry { Visibility = false };
            var vbox = new Gtk.VBox();
            vbox.PackStart(_passwordEntry);
            vbox.BorderWidth = 5;
            passwordFrame.Add(vbox);
            // PackEnd stacks children from the bottom, so the password frame packed first sits
            // lowest and the server frame packed next appears above it.
            VBox.PackEnd(passwordFrame);

            var fileServerFrame = new Gtk.Frame("New StorageServer") { BorderWidth = 10 };
            _combo = Gtk.ComboBox.NewText();
            vbox = new Gtk.VBox();
            vbox.PackStart(_combo);
            vbox.BorderWidth = 5;
            fileServerFrame.Add(vbox);
            VBox.WidthRequest = 300;
            VBox.PackEnd(fileServerFrame);
        }

        public string FileServer { get { return _combo.ActiveText; } }

        public void AddFileServers(IList<string> fileServers)
        {
            foreach (var fileServer in fileServers)
                _combo.AppendText(fileServer);
            // Selects the first server so FileServer returns a name even if the user never touches
            // the combo.
            _combo.Active = 0;
        }

        public string PoolPassword { get { return _passwordEntry.Text; } }

        protected override void SetupTree(Gtk.TreeViewColumn[] columns, Gtk.TreeModel model, Gtk.SelectionMode selectionMode)
        {
            var warningInformation = new WrapLabel
            {
                Xpad = 10,
                Ypad = 5,
                Markup = "<b>Warning:\n" +
                         "Moving user data is a critical process. Please read the relevant chapter in the User Manual..</b>\n"
            };
            var red = new Gdk.Color(255, 0, 0);
            warningInformation.ModifyFg(Gtk.StateType.Normal, red);
            // Packing the label into VBox before calling the base puts the warning ahead of
            // anything the base implementation adds there.
            VBox.PackStart(warningInformation);
            base.SetupTree(columns, model, selectionMode);
        }

        public static Tuple<string, string> Execute(IList<string> users, IList<string> fileServers, Gtk.Window parent)
        {
            var userColumn = new Gtk.TreeViewColumn("Accounts", new Gtk.CellRendererText(), "text", 0);
            var model = new Gtk.ListStore(typeof(string));
            foreach (var user in users)
                model.AppendValues(user);

            var dialog = new FileServerChangeDialog("Change StorageServer for Accounts", parent, new[] { userColumn }, model);
            dialog.AddFileServers(fileServers);
            try
            {
                // Any response other than Ok, including closing the window, gives null. Otherwise
                // the pair holds the chosen server name and the password text, which may be empty.
                return (dialog.Run() == (int)Gtk.ResponseType.Ok)
                  ? Tuple.Create(dialog.FileServer, dialog.PoolPassword)
                  : null;
            }
            finally
            {
                // Runs even if Run throws, so the window is never left open.
                dialog.Destroy();
            }
        }
    }
}

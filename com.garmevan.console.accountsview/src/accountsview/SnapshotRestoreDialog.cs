/*
 * Shows a modal choice of a backup to export, an optional encryption key and a snapshot location
 * on a storage server. OK stays disabled until a backup is picked and the location text is long
 * enough, and the location can be copied to the clipboard.
 */
using System;
using com.garmevan.console.common;
using Gtk;
using com.garmevan.console.guiutil;

namespace com.garmevan.console.accountsview
{
    class SnapshotRestoreDialog : SaveLayoutDialog
    {
        public ComboBoxEntry cmbBackups;
        public Entry edtEncryption;
        public Entry edtLocation;

        public SnapshotRestoreDialog(string title, bool askForKey, string serverIp, Gtk.Window parent, string[] backups)
            : base(title, parent, Stock.Ok, ResponseType.Ok, Stock.Cancel, ResponseType.Cancel)
        {
            // OK starts disabled; OnChanged is the only place that enables it.
            base.SetResponseSensitive(ResponseType.Ok, false);
            // Makes Cancel the default response, so an accidental Enter does not confirm.
            DefaultResponse = ResponseType.Cancel;

            var hbox = new HBox();
            var table = new Table(5, 3, false) {RowSpacing = 4, ColumnSpacing = 4, BorderWidth = 10};
            hbox.PackStart(table);
            //backups
            var label = new Gtk.Label("Backup to export:");
            label.SetAlignment(0, .5f);
            cmbBackups = new ComboBoxEntry(backups);
            // With editing off, only entries from the list can be picked.
            cmbBackups.Entry.IsEditable = false;
            cmbBackups.Changed += OnChanged;
            table.Attach(label, 0, 1, 0, 1);
            table.Attach(cmbBackups, 1, 2, 0, 1);

            //encryption
            edtEncryption = new Entry();
            // When no key is asked for, the entry is still created but never shown, so its Text
            // stays empty for callers.
            if (askForKey)
            {
                label = new Gtk.Label("Encryption key:");
                label.SetAlignment(0, .5f);
                edtEncryption.Changed += OnChanged;
                // Masks the typed key characters.
                edtEncryption.Visibility = false;
                table.Attach(label, 0, 1, 1, 2);
                table.Attach(edtEncryption, 1, 2, 1, 2);
                // The key is not checked by OnChanged, so leaving it empty does not block OK.
                label = new Gtk.Label("(optional)");
                label.SetAlignment(0, .5f);
                table.Attach(label, 2, 3, 1, 2);
            }

            //snapshot location
            label =new Gtk.Label("The Restore Snapshot location on StorageServer at "+serverIp+":");
            label.SetAlignment(0, .5f);
            table.Attach(label, 0, 3, 2, 3);
            edtLocation = new Entry();
            edtLocation.Changed += OnChanged;
            var button = new Button(Stock.Copy);
            button.Clicked += OnCopyBtn;
            HBox box = new HBox(false, 0);
            box.PackStart(edtLocation, true, true, 0);
            box.PackEnd(button, false, false, 0);
            table.Attach(box, 0, 3, 3,4);
            VBox.PackStart(hbox, false, false, 0);
            // Uses a default width of 500 only when no layout was saved; a height of 0 leaves the
            // height to the content.
            if (!AppSettings.IsLayoutStored(this))
            {
                SetDefaultSize(500, 0);
            }
        }

        void OnCopyBtn(object sender, EventArgs e)
        {
            Utils.CopyStringToClipboard(edtLocation.Text);
        }

        void OnChanged(object sender, EventArgs e)
        {
            // For example, with the first backup picked (Active 0), the location "abc" (length 3)
            // keeps OK disabled, while "abcd" enables it.
            base.SetResponseSensitive(ResponseType.Ok, cmbBackups.Active>-1 && edtLocation.Text.Length>3);
        }
    }
}

/*
 * Shows a modal "Welcome back" dialog with a Continue button before reconnecting. It shows the
 * email address, platform address and tenant name, plus a "Don't show this message again" check
 * box whose state HideImsPrompt exposes. The value rows sit in a small table with captions on the
 * left and bold values on the right. RunDialog runs the dialog, destroys it and returns the
 * response code.
 */
using System;
using System.IO;
using Gdk;
using Gtk;
using Pango;

namespace com.garmevan.console.guiutil
{
    public class TenantReconnectDialog : Dialog
    {
        private readonly HBox hbox;
        private CheckButton HideImsDialog { get; set; }

        public bool HideImsPrompt => HideImsDialog.Active;

        public TenantReconnectDialog(string emailAddress, string tenantName, string platformAddress, Gtk.Window parent) : base("Reconnect to Storage Platform", parent,
            DialogFlags.Modal, new object[] { "Continue", ResponseType.Ok })
        {
            var fixed1 = new Fixed { HeightRequest = 0, WidthRequest = 250 };
            VBox.PackStart(fixed1);

            hbox = new HBox(false, 20) { BorderWidth = 20 };
            VBox.PackStart(hbox, true, true, 0);

            var imagefile = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "images", "connect_storage_platform.png");
            // Reads the image file into bytes, then decodes it and scales it to 102 by 102.
            var pixbuf = new Pixbuf(File.ReadAllBytes(imagefile), 102, 102);
            var keyImage = new Gtk.Image { Pixbuf = pixbuf };
            hbox.PackStart(keyImage, false, false, 0);

            var vbox = new VBox();
            var label = new Label("<b><big>Welcome back!</big></b>" + Environment.NewLine) { Xalign = 0, UseMarkup = true };
            var label2 = new EscapedMnuemonicLabel($"You will be logging in as <b>{emailAddress}</b>{Environment.NewLine}") { UseMarkup = true };
            
            vbox.PackStart(label);
            vbox.PackStart(label2);

            // Declared as 2 by 2. The blank label below is attached in a third row, which
            // Table.Attach adds by growing the table, leaving a gap above the check box.
            var table = new Table(2, 2, false) { RowSpacing = 0};
            uint top = 0;
            uint bot = 1;

            var label3 = new EscapedMnuemonicLabel("Platform:") { Xalign = 0 };
            table.Attach(label3, 0, 1, top, bot);

            label3 = new EscapedMnuemonicLabel(platformAddress) { Xalign = 0 };
            // Applies a bold font to the value label.
            label3.ModifyFont(FontDescription.FromString("bold"));
            table.Attach(label3, 1, 2, top, bot);

            top++;
            bot++;

            label3 = new EscapedMnuemonicLabel("Tenant:") { Xalign = 0 };
            table.Attach(label3, 0, 1, top, bot);

            label3 = new EscapedMnuemonicLabel(tenantName) { Xalign = 0 };
            label3.ModifyFont(FontDescription.FromString("bold"));
            table.Attach(label3, 1, 2, top, bot);
            top++;
            bot++;

            var blank = new Label("");
            table.Attach(blank, 1, 2, top, bot);

            HideImsDialog = new CheckButton("Don't show this message again");

            vbox.PackStart(table);
            vbox.PackStart(HideImsDialog);

            hbox.PackStart(vbox);

            ShowAll();
        }
        
        public int RunDialog()
        {
            var response = Run();
            // Destroys the dialog before returning, so each instance can run only once.
            Destroy();

            return response;
        }
    }
}

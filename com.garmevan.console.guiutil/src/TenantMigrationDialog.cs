/*
 * Shows a modal dialog with a single Continue button (Ok). It tells the user they will be
 * redirected to the given domain to authenticate, showing a key image and the email address in
 * bold markup. RunDialog runs it, destroys it and returns the response code.
 */
using System;
using System.IO;
using Gdk;
using Gtk;

namespace com.garmevan.console.guiutil
{
    public class TenantMigrationDialog : Dialog
    {
        private readonly HBox hbox;

        public TenantMigrationDialog(string emailAddress, string domain, Gtk.Window parent) : base("Account Authentication", parent,
            DialogFlags.Modal, new object[] {"Continue", ResponseType.Ok})
        {

            // A zero-height Fixed with a width request of 250 sets a minimum width for the dialog
            // content.
            var fixed1 = new Fixed {HeightRequest = 0, WidthRequest = 250};
            VBox.PackStart(fixed1);

            hbox = new HBox(false, 20) {BorderWidth = 20};
            VBox.PackStart(hbox, true, true, 0);

            var imagesdir = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "images/");

            // Loads password.png from the images folder under the application base directory,
            // scaled to 109 by 102.
            var imagepath = imagesdir + "password.png";
            var pixbuf = new Pixbuf(imagepath, 109, 102);
            var keyImage = new Gtk.Image {Pixbuf = pixbuf};
            hbox.PackStart(keyImage, false, false, 0);

            var vbox = new VBox();
            var label = new Label("<b><big>Authenticate your account</big></b>" + Environment.NewLine) {Xalign = 0, UseMarkup = true};
            var label2 = new Label($"We will now redirect you to {domain} to{Environment.NewLine}authenticate your user account.{Environment.NewLine}") {Xalign = 0};


            vbox.PackStart(label);
            vbox.PackStart(label2);

            Label label3 = new Label($"You will be logging in as <b>{emailAddress}</b>") {UseMarkup = true};
            vbox.PackStart(label3);

            hbox.PackStart(vbox);

            ShowAll();
        }
        
        public int RunDialog()
        {
            var response = Run();
            // Destroys the dialog before returning, so each instance can run only once. The
            // response is the integer form of ResponseType, for example Ok for Continue.
            Destroy();

            return response;
        }
    }
}

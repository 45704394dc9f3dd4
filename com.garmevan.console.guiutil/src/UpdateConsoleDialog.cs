/*
 * Builds an upgrade prompt with an Install update button that responds Ok and a Cancel button. The
 * message depends on whether the update is required. An update icon sits beside the current and
 * new version numbers. The constructor hands the button pairs from GetButtonData to the base
 * dialog, then BuildDialog lays out the content.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Gdk;
using Gtk;
using com.garmevan.console.common;
using Color = Gdk.Color;
using Image = Gtk.Image;
using Window = Gtk.Window;


namespace com.garmevan.console.guiutil
{
    public class UpdateConsoleDialog : BaseDialog
    {
        private readonly Window parent;
        private readonly bool needsUpdate;
        
        /// <summary>
        /// mustUpdate only changes the message text; both buttons are shown either way.
        /// </summary>
        public UpdateConsoleDialog(Window parent, string updateVersion, bool mustUpdate) : 
            base("Upgrade SP Console", parent, GetButtonData(new[] {"Install update", "Cancel"}))
        {
            this.parent = parent;
            this.needsUpdate = mustUpdate;
            BuildDialog(updateVersion);
        }

        private void BuildDialog(string updateVersion)
        {
            string text = needsUpdate
                ? "Your SP Console needs to be updated in order to connect to this Platform." +
                  Environment.NewLine + "Please click Install Update to continue."
                : "An update has been downloaded. Would you like to upgrade the SP Console now?";

            var label = new Label
            {
                Text = text
            };
            label.SetAlignment(0f, 0f);

            var image = LoadImage(ImageStock.Update);

            var hboxupdate = new HBox(false, 5);
            hboxupdate.BorderWidth = 5;

            hboxupdate.PackStart(image, false, false, 3);

            var currentVersion = new Label
            {
                Text = "Current version: " + Utils.GetVersion()
            };

            var newVersion = new Label
            {
                Text = "New version: " + updateVersion
            };
            newVersion.SetAlignment(0f, 0f);

            var vboxversions = new VBox();
            vboxversions.PackStart(currentVersion, false, true, 2);
            vboxversions.PackStart(newVersion, false, true, 2);


            // The parent's GdkWindow is read here, so the parent must already be realized.
            parent.GdkWindow.GetSize(out int parentWidth, out int parentHeight);

            Resizable = true;
            WindowPosition = WindowPosition.Center;

            hboxupdate.PackStart(vboxversions, false, false, 3);

            var hbox = new HBox();
            var vbox = new VBox();
            
            vbox.PackStart(label, false, true, 5);
            vbox.PackStart(hboxupdate, false, true, 5);
            
            hbox.PackStart(vbox, true, true, 20);
            
            VBox.PackStart(hbox, true, true, 20);
            VBox.ShowAll();
            VBox.BorderWidth = 5;
            HasSeparator = true;

            SetDefaultSize(400, 120);
        }

        private Image LoadImage(ImageStock imageStock)
        {
            // The icon file is named by the ImageStock and read from the images folder under the
            // base directory. File.ReadAllBytes throws if it is missing.
            var imageLoc = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "images", imageStock.Filename);
            var pixbuf = new Pixbuf(File.ReadAllBytes(imageLoc));
            IconSet iconSet = new IconSet(pixbuf);
            var iconImage = new Image(iconSet, IconSize.Dnd);
            return iconImage;
        }

        /// <summary>
        /// Returns label and response pairs in order. For example, {"Install update", "Cancel"}
        /// becomes ["Install update", Ok, "Cancel", Cancel]. An empty array throws, and any length
        /// other than two keeps only the first pair.
        /// </summary>
        private static object[] GetButtonData(string[] customButtons)
        {
            var lBa = new List<object>(4);

            if (customButtons.Length < 1)
                throw new InvalidDataException();

            lBa.Add(customButtons[0]);
            lBa.Add(ResponseType.Ok);

            if (customButtons.Length == 2)
            {
                lBa.Add(customButtons[1]);
                lBa.Add(ResponseType.Cancel);
            }

            return lBa.ToArray();
        }

    }

}

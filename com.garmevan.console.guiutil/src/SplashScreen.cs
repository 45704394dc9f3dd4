/*
 * Shows a centered, undecorated popup window with an image and a status label placed at the same
 * spot of a 300 by 240 fixed layout, so the text sits over the image. LoadingText replaces that
 * text while the application starts.
 */
using System;
using com.garmevan.console.common;
using System.Text;
using Gtk;
using Gdk;

namespace com.garmevan.console.guiutil
{
    public class SplashScreen : Gtk.Window
    {
        readonly Gtk.Image image;
        readonly VBox vbox;
        Label label;

        public SplashScreen(string applicationName, string imageFilename)
            : base(Gtk.WindowType.Popup)
        {
            this.Title = applicationName;
            this.DefaultSize = new Size(300, 240);
            this.SetPosition(WindowPosition.Center);

            vbox = new VBox(false, 0);
            this.Add(vbox);

            // A failed image load is reported on the console, and the constructor carries on
            // without an image.
            try
            {
                image = new Gtk.Image(imageFilename);
            }
            catch
            {
                Console.WriteLine("Error: Image file not found.");
            }
            Fixed fixedlayout = new Fixed();
            fixedlayout.SetSizeRequest(300, 240);
            fixedlayout.Put(image, 0, 0);

            label = new Label("Loading...");
            // Any exception while reading or applying the colour is swallowed, leaving the label
            // in the theme's default colour.
            try
            {
                Gdk.Color c = new Gdk.Color();
                Gdk.Color.Parse(ResMan.GetString("SplashTextColor"), ref c);
                label.ModifyFg(StateType.Normal, c);
            }
            catch (Exception) { }
            label.SetSizeRequest(300, 240);
            fixedlayout.Put(label, 0, 0);

            vbox.PackStart(fixedlayout, false, false, 0);

            this.ShowAll();
            Utils.ProccesPendingsEvents();
        }

        public string LoadingText
        {
            set { label.Text = value; }
        }
    }
}

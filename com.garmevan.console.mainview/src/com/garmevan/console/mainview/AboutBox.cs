/*
 * Builds a dialog with an OK button that shows the splash image with the running version laid over
 * it. Its key handlers track whether Ctrl is held, so that releasing B while Ctrl is down copies
 * the active server's bearer token to the clipboard and shows it in the label.
 */
using System;
using com.garmevan.console.common;
using com.garmevan.console.guiutil;
using Gtk;
using Window = Gtk.Window;

namespace com.garmevan.console.mainview
{
    public class AboutBox : SaveLayoutDialog
    {
        /// <summary>
        /// Set by a Ctrl press and cleared by its release; OnKeyReleased reads it to recognize
        /// Ctrl+B.
        /// </summary>
        bool controlKeyPressed;
        /// <summary>
        /// Kept as a field so OnKeyReleased can replace its text; it stays null if the layout setup
        /// throws before the label is created.
        /// </summary>
        Label label;

        public AboutBox(string title, Window parent) : base(title, parent, Stock.Ok, ResponseType.Ok)
        {
            var asm = System.Reflection.Assembly.GetEntryAssembly();
            var ver = System.Diagnostics.FileVersionInfo.GetVersionInfo(asm.Location);
            // Prefers the file version of the entry assembly and falls back to the assembly
            // version when that is empty.
            string ConsoleVersion = ver.FileVersion;
            if( string.IsNullOrEmpty(ConsoleVersion) )
                ConsoleVersion = asm.GetName().Version.ToString();

            VBox vbox = new VBox();

            var imagesDirectory = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "images/"); //NON-NLS
            string imagePath = imagesDirectory + "splash.gif"; //NON-NLS

            // Image
            Image image = new Image(imagePath);
            KeyReleaseEvent += OnKeyReleased;
            KeyPressEvent += OnKeyPressed;

            try
            {
                Alignment align = new Alignment(0.5f, 0.5f, 0, 0);
                Fixed fixedLayout = new Fixed();
                // Image and label are both put at 0,0, and the label gets the same 300x240 size as
                // the layout, so the version text is drawn over the image.
                fixedLayout.SetSizeRequest(300, 240);

                fixedLayout.Put(image, 0, 0);
                fixedLayout.ModifyBg(StateType.Normal, new Gdk.Color(255, 255, 255));

                label = new Label("Version: " + ConsoleVersion);
                // Styling is optional: if the color resource cannot be read or parsed, the label
                // keeps its default color and font.
                try
                {
                    Gdk.Color clr = new Gdk.Color();
                    Gdk.Color.Parse(ResMan.GetString(@"SplashTextColor"), ref clr);
                    label.ModifyFg(StateType.Normal, clr);
                    Pango.FontDescription pf = new Pango.FontDescription
                        {
                            // in Pango units, 1024 to a point
                            Size = (int)(10 * Pango.Scale.PangoScale),
                            Weight = Pango.Weight.Normal
                        };

                    label.ModifyFont(pf);
                }
                catch( Exception )
                {
                    // OK
                }
                label.SetSizeRequest(300, 240);

                fixedLayout.Put(label, 0, 0);

                align.Add(fixedLayout);
                vbox.PackStart(align, true, true, 0);

                // VBox here is the dialog's own content box, unlike the local vbox packed into it.
                VBox.PackStart(vbox, true, true, 0);
            }
            catch( Exception )
            {
                // Any failure while building the layout lands here, and the dialog then opens
                // without the image and version.
                Console.WriteLine(@"Error: Image file not found.");
            }

            VBox.ShowAll();

            // The default size applies only when no saved layout exists for this dialog, so a
            // stored size is not overridden.
            if( !AppSettings.IsLayoutStored(this) )
                SetDefaultSize(340, 350);

            DefaultResponse = ResponseType.Ok;
        }

        void OnKeyPressed(object o, KeyPressEventArgs args)
        {
            // Returning true marks the key as handled by default; only the modifier keys are
            // passed on with false.
            args.RetVal = true;

            switch( args.Event.Key )
            {
                case Gdk.Key.Control_L:
                case Gdk.Key.Control_R:
                    controlKeyPressed = true;
                    args.RetVal = false;
                    break;

                case Gdk.Key.Alt_L:
                case Gdk.Key.Alt_R:
                    args.RetVal = false;
                    break;
            }
        }

        void OnKeyReleased(object o, KeyReleaseEventArgs args)
        {
            args.RetVal = true;

            switch( args.Event.Key )
            {
                case Gdk.Key.Control_L:
                case Gdk.Key.Control_R:
                    controlKeyPressed = false;
                    args.RetVal = false;
                    break;

                case Gdk.Key.Alt_L:
                case Gdk.Key.Alt_R:
                    args.RetVal = false;
                    break;

                // Acts only while Ctrl is held and the active server has a bearer token; B is
                // passed on with false in every case.
                case Gdk.Key.b:
                case Gdk.Key.B:
                    if( controlKeyPressed )
                    {
                        AccountServerInfo asi = AccountServerManager.Instance.ActiveServer;
                        if( ( asi != null ) && asi.HasBearerToken )
                        {
                            Utils.CopyStringToClipboard(asi.BearerToken);
                            if( label != null )
                                label.Text = asi.BearerToken;
                        }
                    }
                    args.RetVal = false;
                    break;

                default:
                    break;
            }
        }
    }
}

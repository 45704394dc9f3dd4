/*
 * A modal, fixed-size dialog tells the user that sign-in is pending in the browser. It shows an
 * image beside a bold heading and an instruction line, with a single Cancel button. The caller
 * blocks in ShowDialog until the dialog yields Ok, Cancel or a window-close response. Other code
 * can end that wait early by calling CancelDialog, which emits Cancel. The dialog destroys itself
 * before ShowDialog returns.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Gdk;
using ThreadState = System.Threading.ThreadState;
using Gtk;
using Window = Gtk.Window;
using Image = Gtk.Image;

namespace com.garmevan.console.guiutil
{
    public class CancelWindow : Dialog
    {
        private readonly HBox hbox;

        public CancelWindow(Window parent)
            : base("Tenant Account Authentication", parent, DialogFlags.Modal, Stock.Cancel, ResponseType.Cancel)
        {
            SetPosition(WindowPosition.Center);
            Parent = parent;

            TransientFor = parent;
            WindowPosition = WindowPosition.CenterOnParent;
            Resizable = false;

            // The empty Fixed has zero height, so it only sets a minimum width of 237 for the
            // content area.
            var fix1 = new Fixed
            {
                HeightRequest = 0,
                WidthRequest = 237
            };
            VBox.PackStart(fix1);


            hbox = new HBox(false, 20) {BorderWidth = 15};
            VBox.PackStart(hbox, true, true, 0);

            
            var imageLoc = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "images/");
            var clientWaitingImageUrl = imageLoc + "tenant_waiting.png";

            // The image file is read from the images folder under the base directory while the
            // dialog is being built, and it is scaled to 133 by 24 pixels.
            var pixbuf = new Pixbuf(clientWaitingImageUrl, 133, 24);
             
            var image = new Image
            {
                Pixbuf = pixbuf
            };
            
            hbox.PackStart(image, false, false, 0);

                
            var vbox = new VBox();


            var waiting = new Label("Waiting on Tenant authentication")
            {
                Xalign = 0f
            };
            waiting.ModifyFont(Pango.FontDescription.FromString("bold"));
            vbox.PackStart(waiting, false, false, 0);


            var instructions = new Label("Provide your Tenant credentials in the browser login.");
            vbox.PackStart(instructions, false, false, 10);

            hbox.PackEnd(vbox, true, true, 0);

            ShowAll();
        }

        public void CancelDialog()
        {
            // Emitting Cancel makes the pending Run call inside ShowDialog return Cancel, which
            // ends its loop.
            Respond(ResponseType.Cancel);
        }

        public Gtk.ResponseType ShowDialog()
        {
            var complete = new List<ResponseType>{ResponseType.Ok, ResponseType.Cancel,ResponseType.DeleteEvent};
            
            Modal = true;

            ResponseType response = ResponseType.None;

            // Run returns on any response, including None or other codes. The loop keeps the
            // dialog up until one of the three listed responses arrives.
            while (!complete.Contains(response))
            {
                response = (ResponseType) Run();
            }
            
            // The dialog is destroyed before the response is handed back, so an instance cannot be
            // run a second time.
            Destroy();
            return response;
        }
    }

}

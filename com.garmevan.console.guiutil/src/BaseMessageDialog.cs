/*
 * Builds message dialogs on BaseDialog. Each dialog has an icon chosen from the MessageType,
 * placed beside either formatted text or a box the caller supplies. Every constructor first turns
 * a ButtonsType, or a custom label array, into a flat list of label and ResponseType pairs through
 * GetButtonData, and the base constructor receives that list. The title is the MessageType name
 * unless the caller gives one. Text constructors go through DoSetup, which also keeps the final
 * message for AddTelemetryProperties. Box constructors go through DoSetupBox and leave messageText
 * unset.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Gtk;
using com.garmevan.console.common;
using Object = System.Object;

namespace com.garmevan.console.guiutil
{
    public class BaseMessageDialog : BaseDialog
    {
        private Gtk.Window parent;
        private string messageText;

        /// <summary>
        /// Chains with useMarkup true and autoSize false, so format is parsed as Pango markup and
        /// must escape characters such as &lt; and &amp;.
        /// </summary>
        public BaseMessageDialog(Gtk.Window parent, MessageType type, Gtk.ButtonsType bt,
            string format, params Object[] args) : this(parent, type, bt, true, format, false, args)
        {
            this.parent = parent;
        }

        public BaseMessageDialog(Gtk.Window parent, MessageType type, Gtk.ButtonsType bt, bool useMarkup,
            string format, bool autoSize = false, params Object[] args) : base(Enum.GetName(typeof(MessageType), type),
                parent, GetButtonData(bt))
        {
            // parent is stored before DoSetup runs, because the autoSize branch reads
            // parent.GdkWindow.
            this.parent = parent;
            DoSetup(type, useMarkup, format, args, autoSize);
        }

        /// <summary>
        /// Here DoSetup runs with autoSize false, so the parent field is not read. The first custom
        /// label answers ResponseType.Ok and the second answers Cancel.
        /// </summary>
        public BaseMessageDialog(Gtk.Window parent, string title, MessageType type, string[] customButtons, // length must be 1 or 2
            bool useMarkup, string format, params Object[] args) : base(title, parent, GetButtonData(customButtons))
        {
            DoSetup(type, useMarkup, format, args);
        }

        public BaseMessageDialog(Gtk.Window parent, MessageType type, Gtk.ButtonsType bt,
            Gtk.Box msgBox, bool addImage = true) : base(Enum.GetName(typeof(MessageType), type),
                parent, GetButtonData(bt))
        {
            DoSetupBox(type, msgBox, addImage);
        }

        public BaseMessageDialog(Gtk.Window parent, string title, MessageType type, string[] customButtons, // length must be 1 or 2
            Gtk.Box msgBox, bool addImage = true) : base(title, parent, GetButtonData(customButtons))
        {
            DoSetupBox(type, msgBox, addImage);
        }

        /// <summary>
        /// messageText stays null for dialogs built from a Gtk.Box, since only DoSetup assigns it.
        /// </summary>
        protected override void AddTelemetryProperties(IDictionary<string, string> properties)
        {
            base.AddTelemetryProperties(properties);
            properties.Add("Message", messageText);
        }

        private void DoSetup(MessageType type, bool useMarkup, string format,
            Object[] args, bool autoSize = false)
        {
            HBox iconHB = new HBox(false, 5);
            iconHB.BorderWidth = 5;

            // Any type other than Info, Question or Warning, Error included, keeps the error icon.
            String image = Gtk.Stock.DialogError;

            switch (type)
            {
                case Gtk.MessageType.Info:
                    image = Gtk.Stock.DialogInfo;
                    break;
                case Gtk.MessageType.Question:
                    image = Gtk.Stock.DialogQuestion;
                    break;
                case Gtk.MessageType.Warning:
                    image = Gtk.Stock.DialogWarning;
                    break;
            }

            Gtk.Image icon = new Gtk.Image(image, IconSize.Dialog);

            iconHB.PackStart(icon, false, false, 3);

            Label label = new Label();
            // String.Format runs only when args are given. This lets a message without args
            // contain braces. For example, "Saved {0}" with args ["a.txt"] becomes "Saved a.txt",
            // while "a{b" with no args stays as written.
            messageText = (args.Length > 0) ?
                String.Format(format, args) : format;
            if (useMarkup)
                label.Markup = messageText;
            else label.Text = messageText;
            // With autoSize the label has no width limit and the dialog is resizable and centered.
            // Otherwise the text wraps at a 350-pixel width in a dialog of fixed size.
            if(autoSize)
			{
                int width, height;
                parent.GdkWindow.GetSize(out width, out height);
                this.Resizable = true;
                WindowPosition = Gtk.WindowPosition.Center;
            }
            else
			{
                label.WidthRequest = 350;
                label.Wrap = true;
                Resizable = false;
            }
            iconHB.PackStart(label, false, true, 0);

            iconHB.ShowAll();
            // VBox is the dialog's content area, above the button row.
            VBox.Add(iconHB);
            this.HasSeparator = false;
        }

        private void DoSetupBox(MessageType type, Gtk.Box msgBox, bool addImage = true)
        {
            HBox iconHB = new HBox(false, 5);
            iconHB.BorderWidth = 5;

            if (addImage)
			{
                String image = Gtk.Stock.DialogError;

                switch (type)
                {
                    case Gtk.MessageType.Info:
                        image = Gtk.Stock.DialogInfo;
                        break;
                    case Gtk.MessageType.Question:
                        image = Gtk.Stock.DialogQuestion;
                        break;
                    case Gtk.MessageType.Warning:
                        image = Gtk.Stock.DialogWarning;
                        break;
                }

                Gtk.Image icon = new Gtk.Image(image, IconSize.Dialog);
                iconHB.PackStart(icon, false, false, 3);
            }

            // The caller's box gets the default packing, so it expands to fill the space beside
            // the icon.
            iconHB.PackStart(msgBox);

            iconHB.ShowAll();
            VBox.Add(iconHB);
            HasSeparator = false;
            SetDefaultSize(350, 120);
        }

        /// <summary>
        /// Adds buttons after construction, for a dialog made with ButtonsType.None: pairs of a
        /// label or stock id and its ResponseType, in the order they appear.
        /// </summary>
        public void AddButtons(params object[] data)
        {
            // The loop stops at the last complete pair, so an odd trailing item is ignored. A
            // wrong type in any slot throws InvalidCastException.
            for (int i = 0; i + 1 < data.Length; i += 2)
            {
                AddButton((string)data[i], (ResponseType)data[i + 1]);
            }
        }

        /// <summary>
        /// Returns stock ids and ResponseTypes in alternating order. For example, OkCancel gives
        /// [Ok, ResponseType.Ok, Cancel, ResponseType.Cancel]. None and unknown values give an
        /// empty array, and buttons can then be added later with AddButtons.
        /// </summary>
        private static Object[] GetButtonData(Gtk.ButtonsType bt)
        {
            List<Object> buttons = new List<Object>(4);
            switch(bt)
            {
                case Gtk.ButtonsType.Ok:
                    buttons.Add(Gtk.Stock.Ok);
                    buttons.Add(Gtk.ResponseType.Ok);
                    break;
                case Gtk.ButtonsType.OkCancel:
                    buttons.Add(Gtk.Stock.Ok);
                    buttons.Add(Gtk.ResponseType.Ok);
                    buttons.Add(Gtk.Stock.Cancel);
                    buttons.Add(Gtk.ResponseType.Cancel);
                    break;
                case Gtk.ButtonsType.Close:
                    buttons.Add(Gtk.Stock.Close);
                    buttons.Add(Gtk.ResponseType.Close);
                    break;
                case Gtk.ButtonsType.Cancel:
                    buttons.Add(Gtk.Stock.Cancel);
                    buttons.Add(Gtk.ResponseType.Cancel);
                    break;
                case Gtk.ButtonsType.YesNo:
                    buttons.Add(Gtk.Stock.Yes);
                    buttons.Add(Gtk.ResponseType.Yes);
                    buttons.Add(Gtk.Stock.No);
                    buttons.Add(Gtk.ResponseType.No);
                    break;
                case Gtk.ButtonsType.None:
                    break;
                default:
                    break;
            }

            return buttons.ToArray();
        }

        private static Object[] GetButtonData(string[] customButtons)
        {
            List<Object> buttons = new List<Object>(4);
            // An empty array throws InvalidDataException. When three or more labels are given,
            // only the first is used, because the second button is added only for a length of
            // exactly 2.
            if (customButtons.Length < 1)
                throw new InvalidDataException();

            buttons.Add(customButtons[0]);
            buttons.Add(Gtk.ResponseType.Ok);

            if (customButtons.Length == 2)
			{
                buttons.Add(customButtons[1]);
                buttons.Add(Gtk.ResponseType.Cancel);
            }

            return buttons.ToArray();
        }
    }
}

/*
 * Builds a properties page with a framed, scrollable text box for a group message, placed between
 * two wrapped explanatory labels. After each user edit, the text is cut back to 250 characters.
 * ValidateProperties is empty, so this page never raises a validation error.
 */
using System;
using Gtk;

namespace com.garmevan.console.accountsview
{
    public class GroupMessagesPage : guiutil.PropertiesPage
    {

        public TextView messageText;

        /// <summary>
        /// The default layout is not homogeneous and uses 5 pixels of spacing.
        /// </summary>
        public GroupMessagesPage()
			: this(false, 5)
		{
		}

		public GroupMessagesPage(bool homogeneous, int spacing)
			: base(homogeneous, spacing)
		{
			var page = new VBox(false, 5)
				{
					BorderWidth = 5
				};

            Label messageLabel = new guiutil.WrapLabel(_("HTML_Backup_Message"));
            messageLabel.SetAlignment(0, 1);

            messageText = new TextView();
            // UserActionEnded fires once a whole user edit is finished, such as a paste, so the
            // length cap runs after the complete edit and not on each inserted character.
            messageText.Buffer.UserActionEnded += messageTextChanged;
            var sw = new ScrolledWindow();
            sw.Add(messageText);
            messageText.PopulatePopup += PopulatePopupHandler;

            Label label6 = new guiutil.WrapLabel(_("Def_group_message"));
            label6.SetAlignment(0, 1);
            
            var textBoxBorder = new Frame ();
            textBoxBorder.Add (sw);

			page.PackStart(messageLabel, false, false, 0);
            page.PackStart(textBoxBorder, true, true, 0);
            page.PackStart(label6, false, false, 0);            
            
			this.PackStart(page);
        }
        private void messageTextChanged(object sender, EventArgs e)
        {
            // Text over 250 characters is truncated. For example, pasting 300 characters leaves
            // only the first 250.
            if (messageText.Buffer.CharCount > 250)
                messageText.Buffer.Text = messageText.Buffer.Text.Substring(0, 250);
        }

        public override void ValidateProperties()
        {
             
        }
    }
}

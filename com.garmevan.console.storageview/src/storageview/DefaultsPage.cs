/*
 * Builds a settings page with a multi-line editor for the default group message and a single-line
 * entry for the client banner address, both filled from the server info passed in. When
 * UpdateChanges runs, it compares the trimmed widget text with the stored values. It adds
 * "GroupMessage" and "AdvertURL" to changedKeys for each value that differs, and writes the new
 * values back only when test is false. The Test URL button opens the trimmed address in a browser
 * and reports any failure in an error dialog.
 */
using Gtk;
using com.garmevan.console.common;
using com.garmevan.console.guiutil;
using System;
using System.Collections.Generic;

namespace com.garmevan.console.storageview 
{

    /// <summary>
    /// Represents the defaults page, which allows changing of the default group message and client banner URL.
    /// </summary>
	public class DefaultsPage : NameServerPropertiesPage {

		const string DEFAULT_MESSAGE_LABEL_STR = "This default message will be displayed after each backup to all groups using a group message of \"default\". HTML format may be used.";

		readonly TextView defaultMessage;

		readonly Entry defaultUrl;

		public DefaultsPage (AccountServerInfo info) : base(info)
		{
			VBox		y = new VBox ( false, 5), page1 = y;
			VBox		z = new VBox ( false, 5) { BorderWidth = 12} , part1 = z;
			Label l = new Label( "<b>Default Message</b>") { UseMarkup = true };
			l.SetAlignment(0, 0);

			part1.PackStart (l, false, false, 0);
			Label l1 = new WrapLabel (DEFAULT_MESSAGE_LABEL_STR);
			part1.PackStart (l1, false, false, 5);

			// A null GroupMessage is shown as empty text.
			TextBuffer tb = new TextBuffer (new TextTagTable ()) {Text = info.GroupMessage ?? String.Empty};
			defaultMessage = new TextView () {Buffer = tb};
			ScrolledWindow scroll = new ScrolledWindow ();
			scroll.SetPolicy (PolicyType.Automatic, PolicyType.Automatic);
			scroll.ShadowType = ShadowType.In;
			scroll.Add (defaultMessage);
			part1.PackStart (scroll, true, true, 0);
			page1.PackStart (part1, false, false, 0);

			l = new Label ( "<b>Client Banner</b>") { UseMarkup = true };
			l.SetAlignment(0, 0);
			VBox	a = new VBox ( false, 5) { BorderWidth = 12} , part2 = a;
			part2.PackStart (l, false, false, 0);
			l1 = new Label ( "Default client banner URL:");
			l1.SetAlignment(0, 0.3F);
			part2.PackStart (l1, false, false, 5);
			// Only the address entry is disabled for read-only info; the message editor and the
			// Test URL button stay usable.
			defaultUrl = new Entry () {Text = info.AdvertUrl, Sensitive = !info.IsReadOnly};
			part2.PackStart (defaultUrl, false, false, 0);
			HButtonBox bbox = new HButtonBox () { Layout = ButtonBoxStyle.Start } , hbox1 = bbox;
			Button testUrl = new Button("Test URL");
			testUrl.Clicked += OnTestUrlButtonClicked;
			hbox1.Add (testUrl);

			part2.PackStart (hbox1, false, false, 5);
			page1.PackStart (part2, false, false, 0);

			Add (page1);
		}

		/// <summary>
		/// Validates the status of properties on this page.
		/// </summary>
		/// <remarks>
		/// Throws an exception if an invalid property is found.
		/// </remarks>
        public override void ValidateProperties()
        {
        }

        /// <summary>
        /// Applies changes on this tab to the save queue.
        /// </summary>
        public override void UpdateChanges(IList<string> changedKeys, bool test) {

            // The trimmed text is compared with the stored value as it is, so a stored "hi " that
            // is left untouched still counts as changed to "hi".
            if (!defaultMessage.Buffer.Text.Trim().Equals(info.GroupMessage))
            {
                if (!test)
                    info.GroupMessage = defaultMessage.Buffer.Text.Trim();
                changedKeys.Add("GroupMessage");
            }

            if (!defaultUrl.Text.Trim ().Equals (info.AdvertUrl))
            {
                if (!test)
                    info.AdvertUrl = defaultUrl.Text.Trim();
                // The key spelling "AdvertURL" differs from the property name AdvertUrl; whatever
                // consumes changedKeys sees this string.
                changedKeys.Add("AdvertURL");
            }
		}

		void OnTestUrlButtonClicked (object sender, EventArgs e)
		{
			try
			{
				Utils.OpenInBrowser (defaultUrl.Text.Trim ());
			}
			catch (Exception exc)
			{
				// The dialog quotes the untrimmed entry text and puts the exception message on the
				// next line; a toplevel that is not a Window gives a null parent.
				DialogUtils.ShowErrorDialog (Toplevel as Window, 
					$"Could not open url {@"'" + defaultUrl.Text + "'"}\n" + exc.Message);
			}
		}
	}

}

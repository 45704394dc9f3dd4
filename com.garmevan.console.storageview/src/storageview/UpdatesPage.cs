/*
 * Builds a GTK settings page for Storage Platform updates and Backup Client auto-updates, and
 * writes the user's edits back to the AccountServerInfo handed to the base page. The constructor
 * fills each widget from that info object and nests the boxes into the page. UpdateChanges
 * compares each widget with the matching info property and adds a key name to changedKeys for
 * every difference. It writes the new value into info only when test is false, so the same call
 * works as a dry run that just reports what would change. ValidateProperties is empty, so this
 * page never rejects input.
 */
using System;
using System.Collections.Generic;
using Gtk;
using com.garmevan.console.common;

namespace com.garmevan.console.storageview
{
    public class UpdatesPage : NameServerPropertiesPage
    {
		const string DEFAULT_MESSAGE_LABEL_STR = "Note: Installation of the latest Storage Platform must be triggered manually. ";

		readonly Label spUpdateLabel;

		readonly CheckButton dlClientUpdatesChk;

		readonly CheckButton autoUpdateChk;
		readonly Label autoUpdateLabel;

		readonly Entry fileSearchPathEntry;

        readonly CheckButton enablePlatformUpdates;
        readonly ComboBox platformUpdateType;
        readonly ComboBox platformUpdateAction;
        readonly CheckButton downloadConsoleInstaller;
        readonly Label emailAddressLabel;
        readonly Entry updateNotificationEmail;

        /// <summary>
        /// Lays out two groups: the platform section (upage) and the client section (dpage), which
        /// is nested at the bottom of upage. upage is then wrapped in an HBox with 10 pixels of
        /// padding and packed into the page itself.
        /// </summary>
        public UpdatesPage(NameServerPropertiesDialog parent, AccountServerInfo info) : base(info)
        {
            VBox upage = new VBox(false, 5);

            enablePlatformUpdates = new CheckButton("Automatically download updates");
            VBox platformUpdatesBox = new VBox(false, 5);
            // The handler captures platformUpdatesBox, so every later toggle greys out or
            // re-enables the whole group of platform options to match the checkbox.
            enablePlatformUpdates.Toggled += (sender, e) => {
                platformUpdatesBox.Sensitive = enablePlatformUpdates.Active;
            };
            Label whichVersion = new Label("Which version:");
            whichVersion.SetAlignment(0.2f, 0.5f);
            // The combo index is cast straight from the enum, so enum values must match the order
            // of the descriptions.
            platformUpdateType = new ComboBox(EnumExtensions.GetDescriptions<UpdateReleaseType>()) { Active = (int)info.PlatformUpdateType };
            HBox whichVersionBox = new HBox();
            whichVersionBox.PackStart(whichVersion, false, false, 20);
            whichVersionBox.PackStart(platformUpdateType, false, false, 2);

            platformUpdateAction = new ComboBox(EnumExtensions.GetDescriptions<UpdateAction>()) { Active = (int)info.PlatformUpdateAction };
            HBox updateActionBox = new HBox();
            updateActionBox.PackEnd(platformUpdateAction, false, false, 0);

            // Setting Active here raises Toggled and sets the sensitivity of the update options
            // box.
            enablePlatformUpdates.Active = info.PlatformUpdateEnabled;

            downloadConsoleInstaller = new CheckButton("Download Console Installer");
            downloadConsoleInstaller.Active = info.DownloadConsoleInstaller;
            emailAddressLabel = new Label("Send update notifications to:");
            emailAddressLabel.SetAlignment(0.02f, 0.5f);
            updateNotificationEmail = new Entry { Text = info.PlatformUpdateEmailAddress, WidthRequest = 300 };
            HBox emailBox = new HBox();
            emailBox.PackStart(updateNotificationEmail, true, true, 2);
            VBox emailAddressBox = new VBox();
            emailAddressBox.PackStart(emailAddressLabel, false, false, 0);
            emailAddressBox.PackStart(emailBox, false, false, 2);

            // Only the version row and the email block go into the group whose sensitivity follows
            // the checkbox.
            platformUpdatesBox.PackStart(whichVersionBox, false, false, 2);

            platformUpdatesBox.PackStart(emailAddressBox, false, true, 2);

            spUpdateLabel = new Label("<b>Storage Platform updates</b>") { UseMarkup = true };
            spUpdateLabel.SetAlignment(0.015f, 0f);
            upage.PackStart(spUpdateLabel, false, false, 0);
            upage.PackStart(enablePlatformUpdates, false, false, 0);
            upage.PackStart(platformUpdatesBox, false, false, 0);
            // Toggle only raises Toggled and leaves Active as it is, so the handler runs once more
            // with the stored state. This matters when PlatformUpdateEnabled is false: assigning
            // false to a checkbox that is already false raises no signal, and without this call
            // the options would stay enabled while the box is unchecked.
            enablePlatformUpdates.Toggle();

            VBox dpage = new VBox(false, 5);

            // An empty label used as a spacer between the platform and client sections.
            Label whitespace = new Label();
            dpage.PackStart(whitespace, false, false, 0);

            Label l = new Label("<b>Client Updates</b>") { UseMarkup = true };
			l.SetAlignment (0.01F, 0);
			dpage.PackStart (l, false, false, 1);

            autoUpdateChk = new CheckButton( "Send auto updates to Backup Client");
			autoUpdateChk.Active = info.AutoUpdateBackupClient;
			dpage.PackStart (autoUpdateChk, false, false, 0);

			autoUpdateLabel = new Label ("Client Auto Updates location:");
			autoUpdateLabel.SetAlignment(0.02F, 0.5F);
			fileSearchPathEntry = new Entry { Text = info.UpdateSearchPath, WidthRequest = 300 };
			HBox fileSearchBox = new HBox ();
			fileSearchBox.PackStart (fileSearchPathEntry, false, false, 2);
			VBox emailFileBox = new VBox ();
			emailFileBox.PackStart (autoUpdateLabel, false, false, 0);
			emailFileBox.PackStart (fileSearchBox, false, false, 2);
			dpage.PackStart (emailFileBox, false, false, 2);
			upage.PackStart (dpage, false, false, 5);
			HBox page1 = new HBox();
			page1.PackStart(upage, false, false, 10);
			PackStart(page1, false, false, 10);

        }

        public override void ValidateProperties()
        {
        }

        /// <summary>
        /// Each setting follows the same pattern: compare, assign only when test is false, then
        /// record the key. The key strings are what callers receive, and the release type is
        /// reported as PlatformUpdateReleaseType rather than under its property name.
        /// </summary>
        public override void UpdateChanges(IList<string> changedKeys, bool test)
        {
            if (enablePlatformUpdates.Active != info.PlatformUpdateEnabled)
            {
                if (!test)
                {
                    info.PlatformUpdateEnabled = enablePlatformUpdates.Active;
                }

                changedKeys.Add("PlatformUpdateEnabled");
            }

            UpdateReleaseType releaseType;
            // The release type is compared by description, but the saved value is cast from the
            // combo index.
            XmlElementExtenions.TryParseFromDescription(platformUpdateType.ActiveText, out releaseType);
            if (releaseType != info.PlatformUpdateType)
            {
                if (!test)
                {
                    info.PlatformUpdateType = (UpdateReleaseType)platformUpdateType.Active;
                }

                changedKeys.Add("PlatformUpdateReleaseType");
            }

            UpdateAction action;

            // The action is parsed from the shown text as an enum name, while the saved value is
            // cast from the combo index.
            Enum.TryParse(platformUpdateAction.ActiveText, out action);
            if (action != info.PlatformUpdateAction)
            {
                if (!test)
                {
                    info.PlatformUpdateAction = (UpdateAction)platformUpdateAction.Active;
                }

                changedKeys.Add("PlatformUpdateAction");
            }

            if (downloadConsoleInstaller.Active != info.DownloadConsoleInstaller)
            {
                if (!test)
                {
                    info.DownloadConsoleInstaller = downloadConsoleInstaller.Active;
                }

                changedKeys.Add("DownloadConsoleInstaller");
            }

            // The email is compared and saved without trimming, unlike the search path.
            if (updateNotificationEmail.Text != info.PlatformUpdateEmailAddress)
            {
                if (!test)
                    info.PlatformUpdateEmailAddress = updateNotificationEmail.Text;

                changedKeys.Add("PlatformUpdateEmailAddress");
            }

            // The client auto-update checkbox is compared directly with the stored flag; there is
            // no normalisation, as there is for the path.
            if (autoUpdateChk.Active != info.AutoUpdateBackupClient)
            {
                if (!test)
                    info.AutoUpdateBackupClient = autoUpdateChk.Active;
                changedKeys.Add("AutoUpdateBackupClient");
            }

            // The path is trimmed before comparing, so whitespace alone is not a change.
            if (!fileSearchPathEntry.Text.Trim().Equals(info.UpdateSearchPath))
            {
                if (!test)
                    info.UpdateSearchPath = fileSearchPathEntry.Text.Trim();
                changedKeys.Add("UpdateSearchPath");
            }
        }
    }

}

/*
 * Shows a radio-button choice about whether the backup account password is remembered, and maps it
 * to the integer setting "security.last_level" in the shared AgentSettings. The constructor builds
 * the panel, which reads the stored value to preselect a button. ValidateProperties later writes
 * the choice back, 0 for the first button and 1 for the second.
 */
using Gtk;


using com.garmevan.console.guiutil;
using com.garmevan.console.backupagentsview;

namespace backupagentsview
{
    /// <summary>
    /// Summary description for AccountPropertiesPage.
    /// </summary>
    public class AccountPropertiesPage : PropertiesPage
    {
        /// <summary>
        /// Settings store shared with the caller; it is read while the panel is built and written
        /// in ValidateProperties.
        /// </summary>
        private readonly AgentSettings settings;
        private RadioButton backupRestoreRd, restoreRd;
        public AccountPropertiesPage(AgentSettings settings)
        {
            this.settings = settings;
            Container panel = this.buildPanel();
            HBox hb = new HBox();
            hb.PackStart(panel, true, true, 0);
            this.PackStart(hb, false, false, 0);
        }
        public override void ValidateProperties()
        {
            // -1 means that neither button is active, and in that case nothing is written.
            int val = -1;
            if (this.backupRestoreRd.Active)
            {
                val = 0;
            }
            else if (this.restoreRd.Active)
            {
                val = 1;
            }
            if (val > -1)
            {
                this.settings.setInt("security.last_level", val);
            }
        }
        private Container buildPanel()
        {
            SettingsFilter sf = SettingsFilter.GetInstance();
            sf.SuspendNotification();
            Frame fr = new Frame(" Security Settings ");
            fr.BorderWidth = 10;
            VBox vbox = new VBox();
            vbox.BorderWidth = 10;
            vbox.Spacing = 10;
            Label l;
            l = new WrapLabel("Specify whether the Backup Client should remember the backup account password during the backup or restore procedures.");
            vbox.PackStart(l);
            this.backupRestoreRd = new RadioButton("Remember password for backup and restore");
            vbox.PackStart(this.backupRestoreRd);
            // Passing the first button puts both buttons in one radio group, so choosing one
            // clears the other.
            this.restoreRd = new RadioButton(this.backupRestoreRd, "Prompt for password on restore");
            vbox.PackStart(this.restoreRd);
            // fill
            sf.AddSetting("security.last_level");
            // A missing key reads as 0. Any value other than 0 or 1 leaves the radio group's
            // default selection in place.
            int selValue = this.settings.getInt("security.last_level", 0);
            if (selValue > -1)
            {
                if (selValue == 0)
                {
                    this.backupRestoreRd.Active = true;
                }
                else if (selValue == 1)
                {
                    this.restoreRd.Active = true;
                }
            }
            sf.ResumeNotification();
            fr.Add(vbox);
            return fr;
        }
    }
}

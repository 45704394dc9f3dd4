/*
 * Lets the user schedule an integrity check (none, once after the next backup, or after each
 * backup) and choose its depth and whether to apply fixes. Clicking a schedule radio button reruns
 * SetComponentState. That method greys out the settings when no check is scheduled and switches
 * Apply Fixes on for the after-each-backup schedule. Callers read and set every option through the
 * properties, and pressing OK asks for confirmation only when a check is scheduled with fixes on.
 */
using System;

namespace com.garmevan.console.guiutil
{
    public class SanityCheckDialog : OkCancelHelpDialog
    {
        readonly Gtk.HBox applyFixes;
        readonly Gtk.RadioButton radio0;
        readonly Gtk.RadioButton radio2;
        readonly Gtk.RadioButton radio3;

        readonly Gtk.CheckButton cbFix;

        readonly Gtk.RadioButton rbQuick;
        readonly Gtk.RadioButton rbFull;
        readonly Gtk.RadioButton rbStandard;

        readonly Gtk.Frame settingsFrame;

        public SanityCheckDialog(string title, Gtk.Window parent)
          : base(title, parent)
        {
            TypeHint = Gdk.WindowTypeHint.Utility;
            WidthRequest = 300;
            var schedLayout = new Gtk.Table(3, 2, false) { BorderWidth = 10, ColumnSpacing = 10, RowSpacing = 10 };

            // No Integrity Check starts selected and has no property of its own: it is the case
            // where optionOnceOff and optionDaily are both false.
            radio0 = new Gtk.RadioButton("No Integrity Check") { Active = true };
            radio0.Clicked += OnOptionChanged;
            schedLayout.Attach(radio0, 0, 1, 0, 1);

            radio2 = new Gtk.RadioButton(radio0, "Once after next backup");
            radio2.Clicked += OnOptionChanged;
            schedLayout.Attach(radio2, 0, 1, 1, 2);

            radio3 = new Gtk.RadioButton(radio0, "After each backup");
            radio3.Clicked += OnOptionChanged;
            schedLayout.Attach(radio3, 0, 1, 2, 3);

            Gtk.Frame scheduleFrame = new Gtk.Frame("Schedule");
            scheduleFrame.Add(schedLayout);

            var settingsLayout = new Gtk.Table(1, 4, false) { BorderWidth = 10, ColumnSpacing = 10, RowSpacing = 10 };

            Gtk.HBox hbox = new Gtk.HBox();
            // Quick likewise has no property and is in effect when settingFull and settingStandard
            // are both false.
            rbQuick = new Gtk.RadioButton("Quick (indexes)") { Active = true };
            hbox.PackStart(rbQuick, false, true, 0);
            settingsLayout.Attach(hbox, 0, 1, 0, 1);

            hbox = new Gtk.HBox();
            rbStandard = new Gtk.RadioButton(rbQuick, "Standard (CRC's)");
            hbox.PackStart(rbStandard, false, true, 0);
            settingsLayout.Attach(hbox, 0, 1, 1, 2);

            hbox = new Gtk.HBox();
            rbFull = new Gtk.RadioButton(rbQuick, "Full (decompress, apply patches)");
            hbox.PackStart(rbFull, false, true, 0);
            settingsLayout.Attach(hbox, 0, 1, 2, 3);

            applyFixes = new Gtk.HBox();
            cbFix = new Gtk.CheckButton("Apply Fixes");
            applyFixes.PackStart(cbFix, false, true, 0);
            settingsLayout.Attach(applyFixes, 0, 1, 3, 4);

            settingsFrame = new Gtk.Frame("Settings");
            settingsFrame.Add(settingsLayout);
            VBox.PackStart(scheduleFrame, false, false, 5);
            // The constructor never calls SetComponentState, so the settings frame stays sensitive
            // until a schedule radio is clicked or a caller invokes it after setting the
            // properties.
            VBox.PackStart(settingsFrame, false, false, 5);
        }

        public bool optionOnceOff
        {
            get { return radio2.Active; }
            set { radio2.Active = value; }
        }

        public bool optionDaily
        {
            get { return radio3.Active; }
            set { radio3.Active = value; }
        }

        public bool settingFix
        {
            get { return cbFix.Active; }
            set { cbFix.Active = value; }
        }

        public bool settingFull
        {
            get { return rbFull.Active; }
            set { rbFull.Active = value; }
        }

        public bool settingStandard
        {
            get { return rbStandard.Active; }
            set { rbStandard.Active = value; }
        }

        private void OnOptionChanged(object sender, EventArgs e)
        {
            SetComponentState();
        }

        public void SetComponentState()
        {
            // This line only ever turns Apply Fixes on. For example, clicking After each backup
            // with it off turns it on, and clicking back to Once after next backup leaves it on.
            if (!cbFix.Active) cbFix.Active = radio3.Active;
            // The settings are greyed out while no check is scheduled, because they would have
            // nothing to apply to.
            settingsFrame.Sensitive = !radio0.Active;
        }

        protected override void OnOkButtonClicked(object sender, EventArgs e)
        {
            // With no check scheduled the fix box is ignored, so no confirmation is asked.
            if (!radio0.Active && cbFix.Active)
            {
                if (DialogUtils.ConfirmDialog(this, "You have selected Integrity Check Fixing. Are you sure you want to continue?")
                  == Gtk.ResponseType.No) return;
            }
            Respond(Gtk.ResponseType.Ok);
        }
    }
}

/*
 * Collects the options for starting an integrity check: a depth chosen from three radio buttons,
 * an Apply Fixes check box, and a target of StorageServer or MirrorServer. Callers set or read the
 * depth through checkBase and checkPatch, fixes through fix, and the target through RunOnMirror or
 * the public cbRunOnMirror field. When fixes are on, pressing Start asks for confirmation first.
 */
using System;

namespace com.garmevan.console.guiutil
{
    public class InitSanityCheckDialog : OkCancelHelpDialog
    {
        readonly Gtk.RadioButton setting1;
        readonly Gtk.RadioButton setting2;
        readonly Gtk.RadioButton setting3;
        readonly Gtk.CheckButton setting4;
        readonly Gtk.Frame settingsFrame;

        public readonly Gtk.RadioButton cbRunOnMirror;
        readonly Gtk.RadioButton cbRunOnSS;

        public InitSanityCheckDialog(string title, Gtk.Window parent) : base(title, parent)
        {
            WidthRequest = 300;
            TypeHint = Gdk.WindowTypeHint.Utility;
            m_okBtn.Label = "_Start";
            var layout = new Gtk.Table(1, 4, false) { BorderWidth = 5, ColumnSpacing = 10, RowSpacing = 5 };

            Gtk.HBox hbox = new Gtk.HBox();
            // Quick starts selected and has no property of its own, so it is the level in effect
            // when checkBase and checkPatch are both false.
            setting1 = new Gtk.RadioButton("Quick (indexes)") { Active = true };
            hbox.PackStart(setting1, false, true, 0);
            layout.Attach(hbox, 0, 1, 0, 1);

            hbox = new Gtk.HBox();
            // Passing setting1 puts this button in the same group, so choosing one level clears
            // the other two.
            setting2 = new Gtk.RadioButton(setting1, "Standard (CRCs)");
            hbox.PackStart(setting2, false, true, 0);
            layout.Attach(hbox, 0, 1, 1, 2);

            hbox = new Gtk.HBox();
            setting3 = new Gtk.RadioButton(setting1, "Full (decompress, apply patches)");
            hbox.PackStart(setting3, false, true, 0);
            layout.Attach(hbox, 0, 1, 2, 3);

            hbox = new Gtk.HBox();
            setting4 = new Gtk.CheckButton("Apply Fixes");
            hbox.PackStart(setting4, false, true, 0);
            layout.Attach(hbox, 0, 1, 3, 4);

            settingsFrame = new Gtk.Frame(" Settings ");
            settingsFrame.Add(layout);
            settingsFrame.BorderWidth = 5;
            VBox.PackStart(settingsFrame, false, false, 5);

            // The settingsFrame field is reused below, so after construction it refers to the
            // Target frame rather than the Settings frame.
            layout = new Gtk.Table(1, 2, false) { BorderWidth = 5, ColumnSpacing = 10, RowSpacing = 5 };


            // As the first button of its group, StorageServer is the selected target until
            // RunOnMirror is set to true.
            cbRunOnSS = new Gtk.RadioButton("StorageServer");
            hbox = new Gtk.HBox();
            hbox.PackStart(cbRunOnSS, false, true, 0);
            layout.Attach(hbox, 0, 1, 0, 1);

            // Joining cbRunOnSS's group makes the two targets exclusive, so RunOnMirror false
            // means StorageServer.
            cbRunOnMirror = new Gtk.RadioButton(cbRunOnSS, "MirrorServer");
            hbox = new Gtk.HBox();
            hbox.PackStart(cbRunOnMirror, false, true, 0);
            layout.Attach(hbox, 0, 1, 1, 2);

            settingsFrame = new Gtk.Frame(" Target ");
            settingsFrame.Add(layout);
            settingsFrame.BorderWidth = 5;
            VBox.PackStart(settingsFrame, false, false, 5);
        }

        public bool fix 
        { 
            get => setting4.Active; 
            set => setting4.Active = value; 
        }
        
        public bool RunOnMirror 
        { 
            get => cbRunOnMirror.Active; 
            set => cbRunOnMirror.Active = value; 
        }

        public  bool checkPatch 
        { 
            get => setting3.Active; 
            set => setting3.Active = value; 
        }

        public bool checkBase 
        { 
            get => setting2.Active; 
            set => setting2.Active = value; 
        }



        protected override void OnOkButtonClicked(object sender, EventArgs e)
        {
            if (setting4.Active)
            {
                // Answering No returns without responding, which leaves this dialog open for
                // changes. Any other answer falls through to Ok.
                if (DialogUtils.ConfirmDialog(this, "You have selected Integrity Check Fixing. Are you sure you want to continue?") == Gtk.ResponseType.No) return;
            }
            Respond(Gtk.ResponseType.Ok);
        }
    }
}

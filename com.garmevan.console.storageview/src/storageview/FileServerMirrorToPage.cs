/*
 * Builds the mirroring tab of a storage-server properties dialog as a GTK widget tree, filling it
 * from the StorageServerInfo held by the base class and writing edits back to it. The constructor
 * builds three frames (target, schedule, catch-up) through helper methods that assign the widget
 * fields every later callback reads. The enable checkbox, the radio buttons and the spinners drive
 * widget sensitivity and a live schedule summary. ValidateProperties checks the entered text;
 * UpdateChanges compares each field with info, records the changed key names and assigns them only
 * when test is false.
 */
using System;

using Gtk;
using com.garmevan.console.common;
using com.garmevan.console.guiutil;

namespace com.garmevan.console.storageview
{
    /// <summary>
    /// This class is the Mirroring page of the File Server Properties Dialog.
    /// </summary>
    public class FileServerMirrorToPage : FileServerPropertiesPage
    {
        private readonly Frame mirrorCatchupFrame;
        private readonly Frame mirrorScheduleFrame;
        private readonly Frame mirrorToFrame;
        /// <summary>
        /// Owning dialog; the Add Mirror and catch-up Start buttons hand their work to it.
        /// </summary>
        private readonly FileServerPropertiesDialog parent;

        private SpinButton everyMinutes;
        private SpinButton fromSpn;
        private Label lblh00;
        private Label lblStopAt;
        private Entry mirrorCatchupDestDir;
        private RadioButton mirrorDaily;
        private RadioButton mirrorEvery;
        private Entry mirrorPassword;
        private Entry mirrorServerIpPort;
        private RadioButton mirrorUseMasterAccount;
        private RadioButton mirrorUseMirrorAccount;
        private Button mirrorStartBtn;
        public CheckButton mirrorEnabled;
        private Entry mirrorUsername;
        private Label mirrorWindowLbl;
        private CheckButton stopAtChk;
        private SpinButton toSpn;
        /// <summary>
        /// Created only when the info has no mirror IP at construction time, otherwise null, hence
        /// the null checks in InfoChanged.
        /// </summary>
        private Button addMirror;

        /// <summary>
        /// Reloads the target fields (IP, account choice, name, password) from info; the schedule
        /// and the enabled state are not reloaded here. The enable checkbox and the catch-up
        /// directory become sensitive only once a mirror IP exists.
        /// </summary>
        public void InfoChanged()
        {
            mirrorEnabled.Sensitive = !String.IsNullOrEmpty(info.MirrorIp);
            mirrorEnabled.Sensitive = mirrorEnabled.Sensitive;
            mirrorCatchupDestDir.Sensitive = mirrorEnabled.Sensitive;

            if (addMirror != null)
                addMirror.Visible = !String.IsNullOrEmpty(info.MirrorIp);

            mirrorServerIpPort.Text = info.MirrorIp;
            // Null or any name other than "admin" (case-insensitive) selects the mirror-account
            // radio, and "admin" selects the master password; UpdateChanges writes "admin" back
            // when master is chosen, so the two stay consistent.
            if (info.MirrorName == null || !info.MirrorName.ToLower().Equals("admin"))
                mirrorUseMirrorAccount.Active = true;
            else
                mirrorUseMasterAccount.Active = true;
            if (addMirror != null)
                addMirror.Sensitive = String.IsNullOrEmpty(info.MirrorIp);
            mirrorUsername.Text = info.MirrorName;
            mirrorPassword.Text = info.MirrorPassword;

            // Called directly so the entries' sensitivity matches the radio just set even if no
            // Toggled event fired.
            OnmirrorUseMasterAccountActivated(null, null);
        }

        /// <summary>
        /// Step order matters: each Create...Table call assigns fields used further down, such as
        /// mirrorCatchupDestDir before it is gated and the frames before OnMirrorStoreChanged reads
        /// them.
        /// </summary>
        public FileServerMirrorToPage(FileServerPropertiesDialog parent, StorageServerInfo info)
            : base(info)
        {
            this.parent = parent;
            var vbox = new VBox(false, 5);
            var hbox = new HBox(false, 0);

            // Main mirror enabled button
            mirrorEnabled = new CheckButton("Mirror this StorageServer");
            // Mirroring can be switched on only once a mirror target is known; without one the Add
            // Mirror button is offered instead.
            mirrorEnabled.Sensitive = !String.IsNullOrEmpty(info.MirrorIp);
            mirrorEnabled.Active = info.MirroringEnabled;
            mirrorEnabled.Toggled += OnMirrorStoreChanged;
            hbox.PackStart(mirrorEnabled, false, false, 0);

            if (String.IsNullOrEmpty(info.MirrorIp))
            {
                addMirror = new Button("Add Mirror");
                addMirror.Clicked += OnAddMirror;
                hbox.PackEnd(addMirror, false, false, 0);
            }

            vbox.PackStart(hbox, false, false, 0);

            // Main mirroring target frame. 
            mirrorToFrame = new Frame(" Target ");
            Widget mirrortotable = CreateMirrorToTable();
            mirrorToFrame.Add(mirrortotable);

            var maincontentbox = new HBox(false, 5);

            // Mirror schedule frame
            mirrorScheduleFrame = new Frame(" Mirror Schedule ");
            Widget mirrorscheduletable = CreateMirrorScheduleTable();
            mirrorScheduleFrame.Add(mirrorscheduletable);
            maincontentbox.PackEnd(mirrorScheduleFrame);

            // Catch-up mirror frame. 
            mirrorCatchupFrame = new Frame(" Create Catch-up ");
            Widget mirrorcatchuptable = CreateMirrorCatchupTable();
            // The catch-up entry is gated by the mirror IP only; OnMirrorStoreChanged never
            // touches the catch-up frame.
            mirrorCatchupDestDir.Sensitive = !String.IsNullOrEmpty(info.MirrorIp);
            mirrorCatchupFrame.Add(mirrorcatchuptable);

            vbox.PackStart(mirrorToFrame, false, false, 0);
            vbox.PackStart(maincontentbox, false, false, 0);
            vbox.PackStart(mirrorCatchupFrame, false, false, 0);

            PackStart(vbox, true, true, 0);
            // Applies the initial frame sensitivity from the checkbox state, because setting
            // Active above happened before the page was assembled and no handler has run for it.
            OnMirrorStoreChanged(null, null);
        }

        #region Callbacks

        private void OnAddMirror(object sender, EventArgs e)
        {
            parent.AddMirrorServer();
        }

        /// <summary>
        /// Five rows: IP/port, the two account radios, then username and password. The IP entry is
        /// never sensitive, so the target changes only through info and InfoChanged.
        /// </summary>
        private Widget CreateMirrorToTable()
        {
            var table = new Table(5, 2, false)
            {
                BorderWidth = 5,
                RowSpacing = 5,
                ColumnSpacing = 5
            };

            var mirrorserveripportLabel = new Label("MirrorServer IP/Host:Port:");
            mirrorserveripportLabel.SetAlignment(0.0f, 0.5f);
            table.Attach(mirrorserveripportLabel, 0, 1, 0, 1);
            mirrorServerIpPort = new Entry() {Text = info.MirrorIp, Sensitive = false};
            table.Attach(mirrorServerIpPort, 1, 2, 0, 1);

            mirrorUseMasterAccount = new RadioButton("Use Master password (default)");
            table.Attach(mirrorUseMasterAccount, 0, 1, 1, 2);
            // Joined to the first radio's group, so exactly one of the two is active.
            mirrorUseMirrorAccount = new RadioButton(mirrorUseMasterAccount, "Use Mirror Account details:");
            table.Attach(mirrorUseMirrorAccount, 0, 1, 2, 3);

            if (info.MirrorName == null || !info.MirrorName.ToLower().Equals("admin"))
                mirrorUseMirrorAccount.Active = true;
            else
                mirrorUseMasterAccount.Active = true;

            var mirrorusernameLabel = new Label("Mirror Account:");
            mirrorusernameLabel.SetAlignment(1.0f, 0.5f);
            table.Attach(mirrorusernameLabel, 0, 1, 3, 4);
            // Entries start editable only when the mirror-account radio is the active one.
            mirrorUsername = new Entry()
            {
                Visibility = true,
                Sensitive = mirrorUseMirrorAccount.Active,
                Text = info.MirrorName
            };
            table.Attach(mirrorUsername, 1, 2, 3, 4);

            var mirrorpasswordLabel = new Label("Mirror Password:");
            mirrorpasswordLabel.SetAlignment(1.0f, 0.5f);
            table.Attach(mirrorpasswordLabel, 0, 1, 4, 5);
            mirrorPassword = new Entry()
            {
                Visibility = false,
                Sensitive = mirrorUseMirrorAccount.Active,
                Text = info.MirrorPassword
            };
            table.Attach(mirrorPassword, 1, 2, 4, 5);
            
            // Hooked after the initial Active choice so building the table does not run it;
            // switching a radio group toggles both buttons, so this one handler covers both
            // directions.
            mirrorUseMasterAccount.Toggled += OnmirrorUseMasterAccountActivated;
                         
            return table;
        }

        private void OnmirrorUseMasterAccountActivated(object sender, EventArgs e)
        {
            mirrorUsername.Sensitive = mirrorUseMirrorAccount.Active;
            mirrorPassword.Sensitive = mirrorUseMirrorAccount.Active;
        }

        /// <summary>
        /// The stored schedule is "from:to:minutes", e.g. "2:6:30" restores start 2h00, stop at
        /// 6h00, every 30 minutes. Null or "none" leaves the defaults: daily mirror at 0h00 with no
        /// stop time.
        /// </summary>
        private Widget CreateMirrorScheduleTable()
        {
            var table = new Table(4, 1, true)
            {
                BorderWidth = 5,
                RowSpacing = 5,
                ColumnSpacing = 5
            };

            // Split schedule string back up into fields
            string schd = info.MirrorSchedule ?? "none";

            string[] sched = schd.Split(new[] { ':' });

            var dailyHbox = new HBox(false, 4);
            mirrorDaily = new RadioButton("Daily mirror");
            dailyHbox.PackStart(mirrorDaily);
            table.Attach(dailyHbox, 0, 1, 0, 1);

            var everyHbox = new HBox(false, 4);
            mirrorEvery = new RadioButton(mirrorDaily, "Every") {WidthRequest = 60};
            everyHbox.PackStart(mirrorEvery);
            everyMinutes = new SpinButton(0, 720, 1);
            everyHbox.PackStart(everyMinutes);
            everyHbox.PackStart(new Label("minutes"));
            var everyHboxAlignment = new Alignment(0f, 0f, 0f, 0f);
            everyHboxAlignment.Add(everyHbox);
            table.Attach(everyHboxAlignment, 0, 1, 1, 2);

            var stopartHbox = new HBox(false, 4);
            var startatLabel = new Label("Start at:") {WidthRequest = 60};
            stopartHbox.PackStart(startatLabel);
            fromSpn = new SpinButton(0, 23, 1);
            stopartHbox.PackStart(fromSpn);
            var h00Label = new Label("h00 ");
            h00Label.SetAlignment(0.0f, 0.5f);
            stopartHbox.PackStart(h00Label);
            stopAtChk = new CheckButton();
            stopartHbox.PackStart(stopAtChk);
            lblStopAt = new Label("Stop at: ");
            stopartHbox.PackStart(lblStopAt);
            toSpn = new SpinButton(0, 23, 1);
            stopartHbox.PackStart(toSpn);
            lblh00 = new Label("h00");
            lblh00.SetAlignment(0.0f, 0.5f);
            stopartHbox.PackStart(lblh00);
            var stopartHboxAlignment = new Alignment(0f, 0f, 0f, 0f);
            stopartHboxAlignment.Add(stopartHbox);
            table.Attach(stopartHboxAlignment, 0, 1, 2, 3);

            var windowHbox = new HBox(false, 4);
            mirrorWindowLbl = new Label(string.Empty);
            mirrorWindowLbl.SetAlignment(0.0f, 0.0f);
            windowHbox.PackStart(mirrorWindowLbl);
            table.Attach(windowHbox, 0, 1, 3, 4);

            // Handlers are wired before the stored values are applied, so setting the spinners
            // below already refreshes the summary.
            mirrorDaily.Toggled += OnMirrorSheduleChanged;
            mirrorEvery.Toggled += OnMirrorSheduleChanged;
            fromSpn.Changed += OnSpinnerValueChanged;
            stopAtChk.Toggled += OnMirrorSheduleChanged;
            toSpn.Changed += OnSpinnerValueChanged;
            everyMinutes.Changed += OnSpinnerValueChanged;

            if (sched.Length != 0 && !sched[0].Equals("none"))
            {
                double val;
                // A field that does not parse leaves that spinner at its current value.
                if (double.TryParse(sched[0], out val))
                    fromSpn.Value = val;
                if (sched.Length > 1)
                {
                    if (double.TryParse(sched[1], out val))
                        toSpn.Value = val;
                    // The stop checkbox is ticked only when the two hours differ, so "3:3:0" reads
                    // back as daily at 3h00 with no stop.
                    stopAtChk.Active = fromSpn.Value != toSpn.Value;
                    // A third field of "0" or no third field keeps daily mode; any other value
                    // selects the interval radio.
                    if (sched.Length > 2 && !sched[2].Equals("0"))
                    {
                        if (double.TryParse(sched[2], out val))
                            everyMinutes.Value = val;
                        mirrorEvery.Active = true;
                    }
                }
            }

            // Ensures sensitivity and summary are set even when no stored value changed a widget.
            OnMirrorSheduleChanged(null, null);
            return table;
        }

        /// <summary>
        /// The Start button begins insensitive and is enabled by OnMirrorCatchupDestDirChanged once
        /// the directory is non-blank.
        /// </summary>
        private Widget CreateMirrorCatchupTable()
        {
            var table = new Table(3, 2, false)
            {
                BorderWidth = 5,
                RowSpacing = 5,
                ColumnSpacing = 5
            };

            var dircatchupmirrorstoreLabel = new Label("Destination directory on StorageServer machine:");
            dircatchupmirrorstoreLabel.SetAlignment(0.0f,1.0f);
            table.Attach(dircatchupmirrorstoreLabel, 0, 1, 0, 1);
            var dircatchupmirrorstore2Label = new Label(" ");
            dircatchupmirrorstore2Label.SetAlignment(0.0f, 1.0f);
            table.Attach(dircatchupmirrorstore2Label, 1, 2, 0, 1);

            mirrorCatchupDestDir = new Entry();
            mirrorCatchupDestDir.Changed += OnMirrorCatchupDestDirChanged;
            table.Attach(mirrorCatchupDestDir, 0, 2, 1, 2);

            var buttonbox = new HButtonBox
            {
                Layout = ButtonBoxStyle.Start,
                Spacing = 5
            };
            mirrorStartBtn = new Button("Start");
            mirrorStartBtn.Clicked += OnMirrorCatchupStart;
            mirrorStartBtn.Sensitive = false;
            buttonbox.PackStart(mirrorStartBtn);
            table.Attach(buttonbox, 0, 2, 2, 3);

            return table;
        }

        public override void ValidateProperties()
        {
            if (mirrorEnabled.Active)
            {
                int port;
                if (mirrorServerIpPort.Text == String.Empty || mirrorServerIpPort.Text.Split(new [] { ':' }).Length != 2 ||
                    !int.TryParse(mirrorServerIpPort.Text.Split(new[] { ':' })[1], out port))
                {
                    throw new PropertyException("MirrorServer IP and Port must be in the format xxx.xxx.xxx.xxx:port");
                }
                // Credentials are required only for the mirror-account choice; the master choice
                // needs none.
                if (mirrorUseMirrorAccount.Active)
                    if (mirrorUsername.Text == String.Empty || mirrorPassword.Text == String.Empty)
                        throw new PropertyException("MirrorServer Username and Password must by configured");
            }
        }

        /// <summary>
        /// With test true, the changed keys are collected but info is left untouched; the username
        /// and password entries are still rewritten for the master choice below.
        /// </summary>
        public override void UpdateChanges(System.Collections.Generic.IList<string> changedKeys, bool test)
        {
            // Trimming before the comparison means whitespace-only differences are not reported as
            // changes.
            if (!mirrorServerIpPort.Text.Trim().Equals(info.MirrorIp))
            {
                if (!test) info.MirrorIp = mirrorServerIpPort.Text.Trim();
                changedKeys.Add("MirrorIP");
            }
            if (mirrorEnabled.Active != info.MirroringEnabled)
            {
                if (!test) info.MirroringEnabled = mirrorEnabled.Active;
                changedKeys.Add("MirroringEnabled");
            }

            // Do master or mirror account actual radio conversions. 
            if (mirrorUseMasterAccount.Active)
            {
                // Choosing the master password is stored as the name "admin" with an empty
                // password, which CreateMirrorToTable and InfoChanged read back as the master
                // choice.
                mirrorUsername.Text = "admin";
                mirrorPassword.Text = string.Empty;
            }

            if (!mirrorUsername.Text.Trim().Equals(info.MirrorName))
            {
                if (!test)
                    info.MirrorName = mirrorUsername.Text.Trim();
                changedKeys.Add("MirrorName");
            }
            if (!mirrorPassword.Text.Trim().Equals(info.MirrorPassword))
            {
                if (!test)
                    info.MirrorPassword = mirrorPassword.Text.Trim();
                changedKeys.Add("MirrorPassword");
            }
            string schd;
            // Encodes the schedule that CreateMirrorScheduleTable parses: daily without stop at
            // 3h00 gives "3:3:0"; daily 22h00 to 4h00 gives "22:4:0"; every 30 minutes from 1h00
            // to 5h00 gives "1:5:30"; every 30 minutes without stop gives "0:0:30".
            if (mirrorDaily.Active) // Daily mirror
            {
                if (stopAtChk.Active)
                    schd = fromSpn.ValueAsInt + ":" + toSpn.ValueAsInt + ":0";
                else
                    schd = fromSpn.ValueAsInt + ":" + fromSpn.ValueAsInt + ":0";
            }
            else // Interval mirror
            {
                if (stopAtChk.Active) // Start and stop at..
                    schd = fromSpn.ValueAsInt + ":" + toSpn.ValueAsInt + ":" + everyMinutes.Text.Trim();
                else
                    schd = "0:0:" + everyMinutes.Text.Trim();
            }
            // A null stored schedule differs from any built string, so it is always reported as
            // changed.
            if (!schd.Equals(info.MirrorSchedule))
            {
                if (!test) info.MirrorSchedule = schd;
                changedKeys.Add("MirrorSchedule");
            }
        }

        /// <summary>
        /// Gates the target and schedule frames on the enable checkbox; the catch-up frame is left
        /// as it is.
        /// </summary>
        public void OnMirrorStoreChanged(object sender, EventArgs e)
        {
            mirrorScheduleFrame.Sensitive = mirrorEnabled.Active;
            mirrorToFrame.Sensitive = mirrorEnabled.Active;
        }

        /// <summary>
        /// Runs for both schedule radios and the stop checkbox; the minutes spinner follows
        /// interval mode, and the stop hour and its labels follow the checkbox.
        /// </summary>
        private void OnMirrorSheduleChanged(object sender, EventArgs e)
        {
            everyMinutes.Sensitive = mirrorEvery.Active;
            toSpn.Sensitive = stopAtChk.Active;
            lblStopAt.Sensitive = stopAtChk.Active;
            lblh00.Sensitive = stopAtChk.Active;
            updateMirrorSummary();
        }

        /// <summary>
        /// Interval mode with "0" minutes falls through to the daily wording. The window length
        /// wraps past midnight: 1h00 to 5h00 is 4h, and 22h00 to 4h00 is 24 - 22 + 4 = 6h. Equal
        /// hours are described as having no window.
        /// </summary>
        private void updateMirrorSummary()
        {
            if (mirrorEvery.Active && !everyMinutes.Text.Equals("0"))
            {
                if (stopAtChk.Active && fromSpn.Text != toSpn.Text)
                {
                    double window;
                    if (fromSpn.Value < toSpn.Value)
                        window = toSpn.Value - fromSpn.Value;
                    else
                        window = 24 - fromSpn.Value + toSpn.Value;
                    mirrorWindowLbl.Text = string.Format("Mirror Summary: Every {0} minutes " +
                                "between {1}h00 and {2}h00 ({3}h window)",
                                everyMinutes.Text, fromSpn.ValueAsInt, toSpn.ValueAsInt, window);
                }
                else
                    mirrorWindowLbl.Text = string.Format("Mirror Summary: Every {0} minutes", everyMinutes.ValueAsInt);
            }
            else
            {
                if (stopAtChk.Active && fromSpn.Text != toSpn.Text)
                {
                    double window;
                    if (fromSpn.Value < toSpn.Value)
                        window = toSpn.Value - fromSpn.Value;
                    else
                        window = 24 - fromSpn.Value + toSpn.Value;
                    mirrorWindowLbl.Text = string.Format("Mirror Summary: Once-off daily mirror " +
                                                         "from {0}h00 to {1}h00 ({2}h window)",
                                fromSpn.ValueAsInt, toSpn.ValueAsInt, window);
                }
                else
                    mirrorWindowLbl.Text = string.Format("Mirror Summary: Once-off daily mirror at {0}h00", fromSpn.ValueAsInt);
            }
        }

        /// <summary>
        /// Spinner edits change only the summary, not the sensitivity.
        /// </summary>
        private void OnSpinnerValueChanged(object sender, EventArgs e)
        {
            updateMirrorSummary();
        }

        private void OnMirrorCatchupDestDirChanged(object sender, EventArgs e)
        {
            // Whitespace-only input keeps Start disabled.
            mirrorStartBtn.Sensitive = !mirrorCatchupDestDir.Text.Trim().Equals(String.Empty);
        }

        private void OnMirrorCatchupStart(object sender, EventArgs e)
        {
            // The trimmed directory is handed to the owning dialog, which performs the catch-up.
            parent.MirrorToCatchup(mirrorCatchupDestDir.Text.Trim());
        }

        #endregion
    }
}

/*
 * Builds a backup retention settings page. It has a time-zone picker, and checkbox plus count
 * (1–999) rows for keeping all backups for N days and for daily, monthly and yearly backups.
 * Monthly backups can follow a rank-and-weekday or a day-of-month schedule, and an advanced panel
 * holds an HSM checkbox. Public properties turn widget state into values, mapping combo indices
 * through lists built from enums. Toggle handlers cascade: daily gates monthly, and monthly
 * together with daily gates yearly. Changing the monthly schedule rewrites the yearly label, and
 * UpdateSensitivities can reapply all of these rules at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using com.garmevan.console.guiutil;
using Gdk;
using Gtk;
using com.garmevan.console.common;
using com.garmevan.console.common.Enums;
using DayOfWeek = System.DayOfWeek;
using com.garmevan.console.common.DAL;

namespace com.garmevan.console.accountsview {
    public class GroupRetentionPage : PropertiesPage {
        public Gtk.EventBox switchEventClickable;
          public Gtk.Table switchTable;

        private Gtk.CheckButton chkAllBackups;
        private Gtk.SpinButton allBackupsValue;

        private Gtk.CheckButton chkDailyBackups;
        private Gtk.SpinButton dailyBackupsValue;

        private Gtk.Label changingMonthly;

        private Gtk.CheckButton chkMonthlyBackups;
        private Gtk.SpinButton monthlyBackupsValue;

        /// <summary>
        /// Ordered as GetEnumValues returns them, so combo index i always corresponds to
        /// monthlyRanks[i].
        /// </summary>
        private readonly List<MonthlyBackupRankEnum> monthlyRanks = typeof(MonthlyBackupRankEnum).GetEnumValues().Cast<MonthlyBackupRankEnum>().ToList();
        /// <summary>
        /// GetEnumValues yields Sunday first, so Sunday is moved to the end. Index 0 is Monday and
        /// index 6 is Sunday, which gives a Monday-first week in the combo.
        /// </summary>
        private readonly List<DayOfWeek> dayOfWeek = typeof(DayOfWeek).GetEnumValues().Cast<DayOfWeek>().Where(x => x != DayOfWeek.Sunday).Concat(new[] { DayOfWeek.Sunday }).ToList();
        /// <summary>
        /// Ordinal labels for the day-of-month combo. Index 0 is "1st", which is why
        /// MonthlyBackupDayOfMonth adds and subtracts 1.
        /// </summary>
        private string[] dayOfMonth = new[] { "1st", "2nd", "3rd", "4th", "5th", "6th", "7th", "8th", "9th", "10th", "11th", "12th", "13th", "14th", "15th", "16th", "17th", "18th", "19th", "20th", "21st", "22nd", "23rd", "24th", "25th", "26th", "27th", "28th", "29th", "30th", "31st" };

        private Gtk.RadioButton monthlyRankButton;
        private Gtk.ComboBox monthlyRankRank;
        private Gtk.ComboBox monthlyRankDay;

        /// <summary>
        /// Holds the same entries as timeZonesComboBox in the same order, so a combo index can be
        /// used directly on this array.
        /// </summary>
        string[] timeZonesArray;
        private Gtk.ComboBox timeZonesComboBox;

        private Gtk.RadioButton monthlyDayButton;
        private Gtk.ComboBox monthlyDayDay;

        private bool modified;

        /// <summary>
        /// When getting the time zone selection you receive the selection as it exists in the list of choices.
        /// When setting the time zone selection, you can pass it one of those same values.
        /// In addition to that, you can pass it an value that will create a new selection option and set it if that selection does not already exist.
        /// </summary>
        public string TimeZoneSelection {
            get {
                // With no selection, Active is -1 and this array access throws.
                return this.timeZonesArray[this.timeZonesComboBox.Active];
            }
            set {
                // Uses an exact, case-sensitive string match against the existing entries.
                var itemIndex = this.timeZonesArray.ToList().IndexOf(value);

                // -1 meant the above index of operation didn't find the item
                if (itemIndex == -1) {
                    // An unknown value is added at the end of both the combo and the array, which
                    // keeps their indices aligned, and is then selected. For example, with
                    // ["UTC","A"], setting "B" inserts it at index 2 and makes index 2 active.
                    this.timeZonesComboBox.InsertText(this.timeZonesArray.Length, value);
                    this.timeZonesArray = this.timeZonesArray.Append(value);
                    this.timeZonesComboBox.Active = this.timeZonesArray.Length - 1;
                    return;
                }

                this.timeZonesComboBox.Active = itemIndex;
            }
        }
        
        public void addTimezones(string[] timeZones)
        {
            // "UTC" is always placed ahead of the given names. Each call appends after the
            // existing entries, and duplicates are not filtered out.
            timeZones = new string[] { "UTC" }.Append(timeZones);
            foreach (string timezone in timeZones)
            {
                // Inserting at the current array length puts the entry at the end of the combo,
                // matching its position in the array.
                this.timeZonesComboBox.InsertText(this.timeZonesArray.Length, timezone);
                this.timeZonesArray = this.timeZonesArray.Append(timezone);
            }
        }

        public int TimeZonesCount
        {
            get { return this.timeZonesArray.Length; }
        }

        public bool AllBackupsEnabled
        {
            get { return this.chkAllBackups.Active; }
            set { this.chkAllBackups.Active = value; }
        }

        public int AllBackupsDayCount
        {
            // The spin button stores a double, so the cast truncates. The widget is built with a
            // 1–999 range and a step of 1.
            get { return (int)this.allBackupsValue.Value; }
            set { this.allBackupsValue.Value = value; }
        }

        public bool DailyBackupsEnabled
        {
            get { return this.chkDailyBackups.Active; }
            set { this.chkDailyBackups.Active = value; }
        }

        public int DailyBackupCount
        {
            get { return (int)this.dailyBackupsValue.Value; }
            set { this.dailyBackupsValue.Value = value; }
        }

        public bool MonthlyBackupsEnabled
        {
            get { return this.chkMonthlyBackups.Active; }
            set { this.chkMonthlyBackups.Active = value; }
        }

        public int MonthlyBackupCount
        {
            get { return (int)this.monthlyBackupsValue.Value; }
            set { this.monthlyBackupsValue.Value = value; }
        }

        public MonthlyBackupModeEnum MonthlyBackupMode
        {
            // The mode comes from whichever of the two grouped radio buttons is on. The throw
            // covers the case where neither is active.
            get
            {
                if (this.monthlyRankButton.Active)
                    return MonthlyBackupModeEnum.RankDayOfWeek;
                if (this.monthlyDayButton.Active)
                    return MonthlyBackupModeEnum.DayOfMonth;
                throw new Exception("Monthly Rank or Day should be active");
            }
            set
            {
                // Both radio buttons share one group, so activating one turns the other off.
                switch (value)
                {
                    case MonthlyBackupModeEnum.RankDayOfWeek:
                        this.monthlyRankButton.Active = true;
                        break;
                    case MonthlyBackupModeEnum.DayOfMonth:
                        this.monthlyDayButton.Active = true;
                        break;
                    default:
                        throw new Exception("Unknown MonthlyBackupMode " + value);
                }
            }
        }

        public MonthlyBackupRankEnum MonthlyBackupRank
        {
            // Combo index 0 maps to the first enum value. Setting a value missing from the list
            // gives IndexOf -1, which leaves the combo with no active item.
            get { return this.monthlyRanks[this.monthlyRankRank.Active]; }
            set { this.monthlyRankRank.Active = this.monthlyRanks.IndexOf(value); }
        }        

        public DayOfWeek MonthlyBackupRankDayOfWeek
        {
            // For example, Active 6 returns Sunday, and setting Monday selects index 0.
            get { return this.dayOfWeek[this.monthlyRankDay.Active]; }
            set { this.monthlyRankDay.Active = this.dayOfWeek.IndexOf(value); }
        }

        public int MonthlyBackupDayOfMonth
        {
            // For example, Active 0 ("1st") returns 1, and setting 15 selects index 14 ("15th").
            get { return this.monthlyDayDay.Active + 1; }
            set { this.monthlyDayDay.Active = value - 1; }
        }

        public bool YearlyBackupsEnabled
        {
            get { return this.chkYearlyBackups.Active; }
            set { this.chkYearlyBackups.Active = value; }
        }

        public int YearlyBackupCount
        {
            get { return (int)this.yearlyBackupsValue.Value; }
            set { this.yearlyBackupsValue.Value = value; }
        }

        public MonthsOfTheYearEnum YearlyBackupMonth
        {
            // Maps the month combo index through monthOfYear, which follows the enum's order.
            get { return this.monthOfYear[this.yearlyMonth.Active]; }
            set { this.yearlyMonth.Active = this.monthOfYear.IndexOf(value); }
        }

        private Gtk.CheckButton chkYearlyBackups;
        private Gtk.SpinButton yearlyBackupsValue;
        private Gtk.ComboBox yearlyMonth;
        private readonly List<MonthsOfTheYearEnum> monthOfYear = typeof(MonthsOfTheYearEnum).GetEnumValues().Cast<MonthsOfTheYearEnum>().ToList();

        private Gtk.CheckButton chkHSM;

        readonly WrapLabel lblWarn1;
        readonly WrapLabel lblWarn2;
        WrapLabel lblSummary;

        public bool HsmEnabled {
            get { return this.chkHSM.Active;}
            set { this.chkHSM.Active = value; }
        }
        Gtk.VBox boxAdvanced;

        public bool AdvancedVisible {
            get { return this.boxAdvanced.Visible; }
            set { this.boxAdvanced.Visible = value; }
        }
        Gtk.Button btnAdvance;
        /// <summary>
        /// When true, the roll-up banner is not built, and ValidateProperties rejects an unselected
        /// time zone.
        /// </summary>
        bool retentionAlreadyEnabled = false;
        public GroupRetentionPage(bool retentionEnabled) : this(false, 5, retentionEnabled) {
        }

        public GroupRetentionPage(bool homogeneous, int spacing, bool retentionEnabled) : base(homogeneous, spacing) {
            retentionAlreadyEnabled = retentionEnabled;
            var mainBox = new Gtk.VBox(false, 5) { BorderWidth = 2 };

            // Orange background with white text, used for the roll-up banner.
            Gdk.Color backgroundColor = new Gdk.Color(255, 153, 0);
            Gdk.Color foreGroundColor = new Gdk.Color(255, 255, 255);

            if (!this.retentionAlreadyEnabled)
            {
                // Only this call fills switchTable and switchEventClickable, so those public
                // fields stay null when retention was already enabled.
                mainBox.PackStart(CreateSwitchToRollupHBox(backgroundColor, foreGroundColor, "", "Switch to roll-up"), false, false, 0);
            }

            var timeZonesHBox = new Gtk.HBox(false, 0);
            timeZonesHBox.PackStart(new Gtk.Label("Time zone") {Xalign = 0, Xpad = 5});

            // The combo starts empty and is filled later by addTimezones or the TimeZoneSelection
            // setter.
            this.timeZonesArray = new string[0];

            this.timeZonesComboBox = new Gtk.ComboBox(this.timeZonesArray);
            var comboBoxBorder = ComboBoxAddBorder(this.timeZonesComboBox);

            timeZonesHBox.PackStart(comboBoxBorder, true, false, 0);

            mainBox.PackStart(timeZonesHBox, false, false, 0);

            var allBackupsHbox = new Gtk.HBox(false, 1);

            this.chkAllBackups = new Gtk.CheckButton();
            this.chkAllBackups.Toggled += this.ChkAllBackupsOnToggled;
            allBackupsHbox.PackStart(this.chkAllBackups, false, false, 0);
            allBackupsHbox.PackStart(new Gtk.Label() { Markup = "Keep <b>all backups</b> for at least" }, false, false, 0);
            // Arguments are minimum 1, maximum 999 and step 1. The daily, monthly and yearly
            // counts below use the same values.
            this.allBackupsValue = new SpinButton(1, 999, 1);
            allBackupsHbox.PackStart(this.allBackupsValue, false, false, 5);
            allBackupsHbox.PackStart(new Gtk.Label("day(s)"), false, false, 0);

            mainBox.PackStart(allBackupsHbox, false, false, 10);

            mainBox.PackStart(new Gtk.Label("Keep at least this number of backups:") { Xalign = 0, Xpad = 5 }, false, false, 0);

            var dailyBackupsVbox = new Gtk.HBox(false, 1);

            this.chkDailyBackups = new Gtk.CheckButton();
            this.chkDailyBackups.Toggled += this.ChkDailyBackupsOnToggled;
            dailyBackupsVbox.PackStart(this.chkDailyBackups, false, false, 0);
            this.dailyBackupsValue = new SpinButton(1, 999, 1);
            dailyBackupsVbox.PackStart(this.dailyBackupsValue, false, false, 5);
            dailyBackupsVbox.PackStart(new WrapLabel() { Markup = "<b>daily</b> backup(s)", Ypad = 4 });

            mainBox.PackStart(dailyBackupsVbox, false, false, 10);

            // In this 2x2 grid, row 0 holds the monthly checkbox and count plus the
            // rank-and-weekday option. Row 1, column 1 holds the day-of-month option.
            var monthlyBackupsTable = new Gtk.Table(2, 2, true) { RowSpacing = 15 };
            var monthlyBackupsVbox = new Gtk.HBox(false, 1);

            this.chkMonthlyBackups = new Gtk.CheckButton();
            this.chkMonthlyBackups.Toggled += this.ChkMonthlyBackupsOnToggled;
            monthlyBackupsVbox.PackStart(this.chkMonthlyBackups, false, false, 0);
            this.monthlyBackupsValue = new SpinButton(1, 999, 1);
            monthlyBackupsVbox.PackStart(this.monthlyBackupsValue, false, false, 5);
            monthlyBackupsVbox.PackStart(new WrapLabel() { Markup = "<b>monthly</b> backup(s) made on", Ypad = 4 });

            monthlyBackupsTable.Attach(monthlyBackupsVbox, 0, 1, 0, 1);

            var monthlyBackupsRankTable = new Gtk.Table(1, 3, true);
            var monthlyBackupsRankVbox = new Gtk.HBox();

            // This button starts a new radio group. As the first member it begins active, so
            // rank-and-weekday is the default monthly mode.
            this.monthlyRankButton = new RadioButton((string)null);
            this.monthlyRankButton.Toggled += this.SetStateOnButtonOnActivated;

            monthlyBackupsRankVbox.PackStart(this.monthlyRankButton, false, false, 0);
            // Active is set before the Changed handler is attached, so the initial selection does
            // not call SetMonthlyText.
            this.monthlyRankRank = new ComboBox(this.monthlyRanks.Select(item => item.ToString()).ToArray()) { Active = 0 };
            this.monthlyRankRank.Changed += this.ComboBoxOnChanged;
            monthlyBackupsRankVbox.PackStart(ComboBoxAddBorder(this.monthlyRankRank), true, true, 0);

            monthlyBackupsRankTable.Attach(monthlyBackupsRankVbox, 0, 1, 0, 1);

            this.monthlyRankDay = new ComboBox(this.dayOfWeek.Select(item => item.ToString()).ToArray()) { Active = 0 };
            this.monthlyRankDay.Changed += this.ComboBoxOnChanged;
            monthlyBackupsRankTable.Attach(ComboBoxAddBorder(this.monthlyRankDay), 1, 2, 0, 1);
            monthlyBackupsTable.Attach(monthlyBackupsRankTable, 1, 2, 0, 1);

            var monthlyBackupsDayTable = new Gtk.Table(1, 3, true);
            var monthlyBackupsDayVbox = new Gtk.HBox();

            // Joins the group of monthlyRankButton, so exactly one of the two is on. It needs no
            // Toggled handler, because the rank button's Toggled fires whenever it turns on or
            // off.
            this.monthlyDayButton = new RadioButton(this.monthlyRankButton, (string)null);

            monthlyBackupsDayVbox.PackStart(this.monthlyDayButton, false, false, 0);
            this.monthlyDayDay = new ComboBox(this.dayOfMonth) { Active = 0 };
            this.monthlyDayDay.Changed += this.ComboBoxOnChanged;
            monthlyBackupsDayVbox.PackStart(ComboBoxAddBorder(this.monthlyDayDay), true, true, 0);
            monthlyBackupsDayTable.Attach(monthlyBackupsDayVbox, 0, 1, 0, 1);
            monthlyBackupsDayTable.Attach(new WrapLabel("day") { Ypad = 4, Xpad = 5 }, 1, 2, 0, 1);
            monthlyBackupsTable.Attach(monthlyBackupsDayTable, 1, 2, 1, 2);

            mainBox.PackStart(monthlyBackupsTable, false, false, 0);

            var yearlyBackupsHbox = new Gtk.HBox(false, 0);

            this.chkYearlyBackups = new Gtk.CheckButton();
            this.chkYearlyBackups.Toggled += this.ChkYearlyBackupsOnToggled;
            yearlyBackupsHbox.PackStart(this.chkYearlyBackups, false, false, 0);
            this.yearlyBackupsValue = new SpinButton(1, 999, 1);
            yearlyBackupsHbox.PackStart(this.yearlyBackupsValue, false, false, 5);
            // Uses the same text as SetMonthlyText, computed here because the label must exist
            // before any handler rewrites it. With the defaults this shows the first rank followed
            // by Monday.
            this.changingMonthly = new Gtk.Label() { Markup = "<b>yearly</b> backup(s) made on <b>" + (this.monthlyDayButton.Active ? this.dayOfMonth[this.monthlyDayDay.Active] + " day" : this.monthlyRanks[this.monthlyRankRank.Active] + " " + this.dayOfWeek[this.monthlyRankDay.Active]) + "</b> of" };
            yearlyBackupsHbox.PackStart(this.changingMonthly, false, false, 0);
            this.yearlyMonth = new ComboBox(this.monthOfYear.Select(item => item.ToString()).ToArray()) { Active = 0 };
            yearlyBackupsHbox.PackStart(ComboBoxAddBorder(this.yearlyMonth), false, false, 5);
            mainBox.PackStart(yearlyBackupsHbox, false, false, 10);
            mainBox.PackStart(new WrapLabel(string.Empty), false, true, 0);

            // The button label tracks whether boxAdvanced is visible, as switched by
            // OnAdvanceClicked.
            btnAdvance = new Button() { Label = "Show Advanced Options" };
            btnAdvance.Clicked += OnAdvanceClicked;
            Gtk.HBox advanceBox = new Gtk.HBox(false, 0);
            advanceBox.PackEnd(btnAdvance,false,false,0);
            mainBox.PackStart(advanceBox, false, false, 0);

            this.boxAdvanced = new Gtk.VBox(false, 5) { Spacing = 5 };
            // The HSM checkbox and its note sit in boxAdvanced, so they appear and disappear with
            // the advanced panel.
            this.chkHSM = new Gtk.CheckButton(_("Hierarchical Storage Management (HSM)"));
            this.boxAdvanced.PackStart(this.chkHSM, false, true, 0);
            this.boxAdvanced.PackStart(new WrapLabel("Note: Only monthly backup(s) will be pushed to HSM"));
            mainBox.PackStart(new WrapLabel(string.Empty), false, true, 0);
            mainBox.PackStart(boxAdvanced, false, true, 0);
            // An expanding empty label takes the leftover vertical space, which keeps the rows
            // above packed at the top.
            mainBox.PackStart(new Gtk.Label(string.Empty), true, true, 0);
            
            this.PackStart(mainBox);
        }

        private Gtk.HBox CreateSwitchToRollupHBox(Gdk.Color backgroundColor, Gdk.Color foreGroundColor,string descriptionText,string buttonText)
        {
            var returnHBox = new Gtk.HBox(false, 0);
            // A homogeneous grid of 3 rows by 40 columns. The description fills columns 1–21 of
            // the middle row and the link text fills columns 30–37. imageEventBox covers the whole
            // grid to give one continuous orange backdrop.
            switchTable = new Gtk.Table(3, 40, true) { BorderWidth = 0, ColumnSpacing = 0, RowSpacing = 0 + 0, HeightRequest = 50 };
            this.switchEventClickable = new Gtk.EventBox() { HeightRequest = 10 };
            var imageEventBox = new Gtk.EventBox() { HeightRequest = 10 };
            var yellowBox = new Gtk.EventBox() { HeightRequest = 10 };
            // The texts are inserted into Pango markup, bold for the description and bold and
            // underlined for the link text.
            Gtk.Label descriptionLbl = new Gtk.Label() { Markup = "<b>" + descriptionText + "</b>", Xalign = 0 };
            Gtk.Label buttonLbl = new Gtk.Label() { Markup = "<b><u>" + buttonText + "</u></b>", Xalign = 0 };


            yellowBox.ModifyBg(StateType.Normal, backgroundColor);
            switchEventClickable.ModifyBg(StateType.Normal, backgroundColor);
            imageEventBox.ModifyBg(StateType.Normal, backgroundColor);
            descriptionLbl.ModifyFg(StateType.Normal, foreGroundColor);
            buttonLbl.ModifyFg(StateType.Normal, foreGroundColor);

            yellowBox.Add(descriptionLbl);
            switchEventClickable.Add(buttonLbl);

            switchTable.Attach(yellowBox, 1, 21, 1, 2);
            switchTable.Attach(switchEventClickable, 30, 37, 1, 2);
            switchTable.Attach(imageEventBox, 0, 40, 0, 3);
            returnHBox.PackStart(switchTable, true, true, 0);
            return returnHBox;
        }

        /// <summary>
        /// Puts the combo in a shadowless frame inside an event box with a light gray (240,240,240)
        /// background. The caller packs the returned event box.
        /// </summary>
        private EventBox ComboBoxAddBorder(ComboBox comboBox) {
            var boxBorder = new EventBox();
            boxBorder.ModifyBg(StateType.Normal, new Gdk.Color(240, 240, 240));

            var frameBorder = new Frame() { BorderWidth = 0, ShadowType = ShadowType.None };

            frameBorder.Add(comboBox);
            boxBorder.Add(frameBorder);

            return boxBorder;
        }

        public void UpdateSensitivities() {
            // Order matters here. Daily may uncheck monthly, monthly may then uncheck yearly, and
            // only afterwards are the yearly widgets greyed out to match.
            this.UpdateFromDaily();
            this.UpdateFromMonthly();
            this.UpdateFromYearly();
            this.UpdateFromAllBackups();
        }

        private void ChkYearlyBackupsOnToggled(object sender, EventArgs e) {
            this.UpdateFromYearly();
        }

        private void UpdateFromYearly() {
            this.yearlyBackupsValue.Sensitive = this.chkYearlyBackups.Active;
            this.yearlyMonth.Sensitive = this.chkYearlyBackups.Active;
        }

        private void ChkMonthlyBackupsOnToggled(object sender, EventArgs e) {
            this.UpdateFromMonthly();
        }

        private void UpdateFromMonthly() {
            // Monthly controls need both checkboxes on. For example, with daily off and monthly
            // on, every monthly control is disabled.
            var enabled = this.chkMonthlyBackups.Active && this.chkDailyBackups.Active;

            this.monthlyBackupsValue.Sensitive = enabled;
            this.monthlyDayButton.Sensitive = enabled;
            this.monthlyDayDay.Sensitive = enabled;
            this.monthlyRankButton.Sensitive = enabled;
            this.monthlyRankDay.Sensitive = enabled;
            this.monthlyRankRank.Sensitive = enabled;

            // Yearly can only be unchecked here, never checked. Turning it off fires
            // ChkYearlyBackupsOnToggled, which greys out the yearly count and month.
            this.chkYearlyBackups.Active = this.chkYearlyBackups.Active && enabled;
            this.chkYearlyBackups.Sensitive = enabled;
        }

        private void ChkDailyBackupsOnToggled(object sender, EventArgs e) {
            this.UpdateFromDaily();
        }

        private void UpdateFromDaily() {
            this.dailyBackupsValue.Sensitive = this.chkDailyBackups.Active;
            // Unchecking daily unchecks monthly, and that fires ChkMonthlyBackupsOnToggled, which
            // in turn clears and disables yearly.
            this.chkMonthlyBackups.Active = this.chkMonthlyBackups.Active && this.chkDailyBackups.Active;
            this.chkMonthlyBackups.Sensitive = this.chkDailyBackups.Active;
        }

        private void ChkAllBackupsOnToggled(object sender, EventArgs e) {
            this.UpdateFromAllBackups();
        }

        private void UpdateFromAllBackups() {
            this.allBackupsValue.Sensitive = this.chkAllBackups.Active;
        }

        private void ComboBoxOnChanged(object sender, EventArgs e) {
            SetMonthlyText();
        }

        /// <summary>
        /// Runs when the rank button turns on and also when it turns off, so switching to either
        /// monthly mode refreshes the yearly label.
        /// </summary>
        private void SetStateOnButtonOnActivated(object sender, EventArgs e) {
            SetMonthlyText();
        }
        void OnAdvanceClicked(object sender, EventArgs e)
        {
            boxAdvanced.Visible = !boxAdvanced.Visible;
            if (boxAdvanced.Visible)
            {
                btnAdvance.Label = "Hide Advanced Options";
            }
            else
            {
                btnAdvance.Label = "Show Advanced Options";
            }
        }

        public override void ValidateProperties() {
            // Rejects an index past the end of timeZonesArray. No selection (-1) is rejected only
            // when retention was already enabled; otherwise an empty selection passes.
            if (this.timeZonesComboBox.Active > this.timeZonesArray.Length - 1 || (this.retentionAlreadyEnabled && this.timeZonesComboBox.Active == -1)) {
                throw new PropertyException("The time zone selection is invalid.");
            }
        }

        public void SetMonthlyText(){
            // In day-of-month mode with Active 2, this shows "3rd day". In rank mode it shows the
            // rank name followed by the weekday, for example "<rank> Monday".
            this.changingMonthly.Markup = "<b>yearly</b> backup(s) made on <b>" + (this.monthlyDayButton.Active ? this.dayOfMonth[this.monthlyDayDay.Active] + " day" : this.monthlyRanks[this.monthlyRankRank.Active] + " " + this.dayOfWeek[this.monthlyRankDay.Active]) + "</b> of";
        }
    }
}

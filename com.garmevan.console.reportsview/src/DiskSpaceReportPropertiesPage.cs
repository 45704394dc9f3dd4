/*
 * Shows and edits a disk-space report schedule with four choices: a chosen day of the month, the
 * last day of the month, every day, or DAILY_OVER_THRESHOLD with a percentage value.
 * BuildScheduleTable creates the radio group and spins. UpdateUI loads the stored schedule into
 * them, ScheduleChanged compares them with a schedule, and ConfigureSchedule writes the choice
 * back. Two toggle handlers keep the day spin, its warning and the percentage spin enabled only
 * while their option is selected.
 */
using System;
using Gdk;
using Gtk;

namespace com.garmevan.console.reportsview
{
  public class DiskSpaceReportPropertiesPage : ReportPropertiesPage
  {
    private Gtk.RadioButton           dailyChk;
    private Gtk.RadioButton           dailyOverThresholdChk;
    private Gtk.RadioButton           dayChk;
    private Gtk.SpinButton            daySpn;
    private Gtk.RadioButton           lastDayChk;
    private Gtk.SpinButton            percentageSpn;
    /// <summary>
    /// Schedule of the report, refreshed from Info each time UpdateUI runs.
    /// </summary>
    private DiskSpaceSchedule         schedule = null;
    private Gtk.Label                 scheduleWarningLbl;

    public DiskSpaceReportPropertiesPage(ReportPropertiesDialog parent, ReportInfo info) : base(parent, info)
    {
      this.schedule = (DiskSpaceSchedule) info.Schedule;
      // UpdateUI uses the widgets built by BuildScheduleTable, so they must exist before this
      // call.
      this.UpdateUI();
    }

    /// <summary>
    /// Compares only the fields the selected option uses: the day for day of month, the percentage
    /// for the threshold option, and the frequency alone for last day and daily. Example: stored
    /// DAILY_OVER_THRESHOLD with Value 80 against the spin at 90 gives true.
    /// </summary>
    public override bool ScheduleChanged(ReportInfo reportInfo)
    {
      DiskSpaceSchedule schedule = (DiskSpaceSchedule) reportInfo.Schedule;
      bool changed = false;
      if (this.dayChk.Active)
      {
        if (schedule.Frequency != StdReportFrequency.DAY_OF_MONTH || schedule.SendDay != this.daySpn.ValueAsInt)
          changed = true;
      }
      else if (this.lastDayChk.Active)
      {
        if (schedule.Frequency != StdReportFrequency.LAST_DAY_OF_MONTH)
          changed = true;
      }
      else if (this.dailyChk.Active)
      {
        if (schedule.Frequency != StdReportFrequency.DAILY)
          changed = true;
      }
      else if (this.dailyOverThresholdChk.Active && (schedule.Frequency != StdReportFrequency.DAILY_OVER_THRESHOLD || schedule.Value != this.percentageSpn.ValueAsInt))
        changed = true;
      return changed;
    }

    /// <summary>
    /// Updates the schedule in place; SendDay and Value keep their old values when an option that
    /// does not use them is chosen.
    /// </summary>
    public override void ConfigureSchedule(ReportInfo reportInfo)
    {
      DiskSpaceSchedule schedule = (DiskSpaceSchedule) reportInfo.Schedule;
      if (this.dayChk.Active)
      {
        schedule.Frequency = StdReportFrequency.DAY_OF_MONTH;
        schedule.SendDay = this.daySpn.ValueAsInt;
      }
      else if (this.lastDayChk.Active)
      {
        schedule.Frequency = StdReportFrequency.LAST_DAY_OF_MONTH;
      }
      else
      {
        if (this.dailyChk.Active)
        {
          schedule.Frequency = StdReportFrequency.DAILY;
          return;
        }
        // With no radio active, the schedule is left unchanged.
        if (!this.dailyOverThresholdChk.Active)
          return;
        schedule.Frequency = StdReportFrequency.DAILY_OVER_THRESHOLD;
        schedule.Value = this.percentageSpn.ValueAsInt;
      }
    }

    protected override Table BuildScheduleTable()
    {
      // Layout: row 0 holds the day radio and spin in a nested table, row 1 the warning across all
      // columns, rows 2 and 3 the last-day and daily radios, and row 4 the threshold radio,
      // percentage spin and % label.
      Table table1 = new Table(5U, 5U, false);
      table1.ColumnSpacing = 10U;
      table1.RowSpacing = 5U;
      table1.BorderWidth = 10U;
      Table table2 = new Table(1U, 2U, false);
      this.dayChk = new RadioButton(garmevan.console.guiutil.PropertiesPage._("StdDayOfMonthLabel"));
      // Entering or leaving the day option always toggles dayChk itself, so one handler on it is
      // enough for the day controls.
      this.dayChk.Toggled += new EventHandler(this.OnDayToggled);
      table2.Attach((Widget) this.dayChk, 0U, 1U, 0U, 1U);
      this.daySpn = new SpinButton(1.0, 31.0, 1.0);
      table2.Attach((Widget) this.daySpn, 1U, 2U, 0U, 1U);
      table1.Attach((Widget) table2, 0U, 1U, 0U, 1U, AttachOptions.Fill, AttachOptions.Fill, 0U, 0U);
      Alignment child = new Alignment(0.0f, 0.0f, 1f, 0.4f);
      child.LeftPadding = 21U;
      this.scheduleWarningLbl = new Gtk.Label(garmevan.console.guiutil.PropertiesPage._("StdSelectedDayWarning"));
      this.scheduleWarningLbl.ModifyFg(StateType.Normal, new Gdk.Color(byte.MaxValue, (byte) 0, (byte) 0));
      child.Add((Widget) this.scheduleWarningLbl);
      table1.Attach((Widget) child, 0U, 5U, 1U, 2U);
      this.lastDayChk = new RadioButton(this.dayChk, garmevan.console.guiutil.PropertiesPage._("StdLastDayOfMonthLabel"));
      table1.Attach((Widget) this.lastDayChk, 0U, 3U, 2U, 3U);
      this.dailyChk = new RadioButton(this.lastDayChk, garmevan.console.guiutil.PropertiesPage._("StdDailyLabel"));
      table1.Attach((Widget) this.dailyChk, 0U, 3U, 3U, 4U);
      this.dailyOverThresholdChk = new RadioButton(this.dailyChk, garmevan.console.guiutil.PropertiesPage._("StdDiskSpaceLabel"));
      // Likewise, the threshold radio toggles itself whenever it is selected or deselected.
      this.dailyOverThresholdChk.Toggled += new EventHandler(this.OnThresholdToggled);
      table1.Attach((Widget) this.dailyOverThresholdChk, 0U, 3U, 4U, 5U);
      // Range is 1 to 100, and the spin starts at 90 until UpdateUI loads a stored value.
      this.percentageSpn = new SpinButton(1.0, 100.0, 1.0);
      this.percentageSpn.Value = 90.0;
      table1.Attach((Widget) this.percentageSpn, 3U, 4U, 4U, 5U);
      Gtk.Label label = new Gtk.Label("%");
      label.SetAlignment(0.0f, 0.5f);
      table1.Attach((Widget) label, 4U, 5U, 4U, 5U);
      return table1;
    }

    /// <summary>
    /// Loads the stored schedule into the widgets and sets which controls are enabled, deciding
    /// from the stored frequency rather than from the radios.
    /// </summary>
    private void UpdateUI()
    {
      this.UpdateHeaderUI();
      this.schedule = (DiskSpaceSchedule) this.Info.Schedule;
      // A SendDay of 0 shows as 25.
      this.daySpn.Value = (double) ((int) this.schedule.SendDay == 0 ? 25 : (int) this.schedule.SendDay);
      switch (this.schedule.Frequency)
      {
        case StdReportFrequency.DAY_OF_MONTH:
          this.dayChk.Active = true;
          break;
        case StdReportFrequency.LAST_DAY_OF_MONTH:
          this.lastDayChk.Active = true;
          break;
        case StdReportFrequency.DAILY:
          this.dailyChk.Active = true;
          break;
        case StdReportFrequency.DAILY_OVER_THRESHOLD:
          this.dailyOverThresholdChk.Active = true;
          // The percentage is loaded only for this frequency; a stored Value of 0 shows as 90, any
          // other value as stored.
          this.percentageSpn.Value = (double) ((int) this.schedule.Value == 0 ? 90 : (int) this.schedule.Value);
          break;
      }
      // The day spin and warning are enabled for DAY_OF_MONTH and DISABLED, and disabled for every
      // other frequency.
      if (this.schedule.Frequency == StdReportFrequency.DAY_OF_MONTH || this.schedule.Frequency == StdReportFrequency.DISABLED)
      {
        this.scheduleWarningLbl.Sensitive = true;
        this.daySpn.Sensitive = true;
      }
      else
      {
        this.scheduleWarningLbl.Sensitive = false;
        this.daySpn.Sensitive = false;
      }
      this.percentageSpn.Sensitive = this.schedule.Frequency == StdReportFrequency.DAILY_OVER_THRESHOLD;
    }

    private void OnDayToggled(object sender, EventArgs e)
    {
      this.scheduleWarningLbl.Sensitive = this.dayChk.Active;
      this.daySpn.Sensitive = this.dayChk.Active;
    }

    private void OnThresholdToggled(object sender, EventArgs e)
    {
      this.percentageSpn.Sensitive = this.dailyOverThresholdChk.Active;
    }
  }
}

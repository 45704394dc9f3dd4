/*
 * Shows and edits a report's basic send schedule: a chosen day of the month, the last day of the
 * month, or every day, each optionally at an hour. BuildScheduleTable creates the radio group,
 * spin buttons and labels. UpdateUI then loads the stored schedule into those widgets, so they
 * must exist before it runs. ScheduleChanged compares the widgets with a schedule, and
 * ConfigureSchedule writes the selected option back into it. Two handlers keep the three hour
 * spins in step and grey out the controls of the options that are not selected.
 */
using System;
using Gdk;
using Gtk;

namespace com.garmevan.console.reportsview
{
  public class BasicReportPropertiesPage : ReportPropertiesPage
  {
    private Gtk.Label                 atLbl;
    private Gtk.Label                 atLbl2;
    private Gtk.Label                 atLbl3;
    private Gtk.RadioButton           dailyChk;
    private Gtk.RadioButton           dayChk;
    private Gtk.SpinButton            daySpn;
    private Gtk.SpinButton            hourSpn;
    private Gtk.SpinButton            hourSpn2;
    private Gtk.SpinButton            hourSpn3;
    private Gtk.Label                 hrLbl;
    private Gtk.Label                 hrLbl2;
    private Gtk.Label                 hrLbl3;
    private Gtk.RadioButton           lastDayChk;
    /// <summary>
    /// Cast of the report's schedule, refreshed from Info each time UpdateUI runs.
    /// </summary>
    private BasicSchedule             schedule = null;
    private Gtk.Label                 scheduleWarningLbl;

    public BasicReportPropertiesPage(ReportPropertiesDialog parent, ReportInfo info) : base(parent, info)
    {
      this.schedule = (BasicSchedule)info.Schedule;
      // UpdateUI dereferences daySpn, the radios and the hour spins, so BuildScheduleTable must
      // already have created them by this point; otherwise a NullReferenceException is thrown.
      this.UpdateUI();
    }

    /// <summary>
    /// Reports whether the selected option differs from the given schedule, comparing only the
    /// fields that option uses. Example: stored DAY_OF_MONTH, day 15, hour 8 against widgets
    /// showing day 15, hour 9 gives true; with hour 8 it gives false.
    /// </summary>
    public override bool ScheduleChanged(ReportInfo reportInfo)
    {
      BasicSchedule schedule = (BasicSchedule)reportInfo.Schedule;
      bool changed = false;
      if (this.dayChk.Active)
      {
        // A stored Hour below 0 is left out of the comparison, so for a day-of-month schedule
        // without an hour only the frequency and day decide; the hour spin itself cannot hold a
        // negative value because its range is 0 to 23.
        if (schedule.Frequency != StdReportFrequency.DAY_OF_MONTH || schedule.SendDay != this.daySpn.ValueAsInt || (schedule.Hour > -1 && schedule.Hour != this.hourSpn.ValueAsInt))
          changed = true;
      }
      else if (this.lastDayChk.Active)
      {
        if (schedule.Frequency != StdReportFrequency.LAST_DAY_OF_MONTH || schedule.Hour != this.hourSpn2.ValueAsInt)
          changed = true;
      }
      else if (this.dailyChk.Active && (schedule.Frequency != StdReportFrequency.DAILY || schedule.Hour != this.hourSpn3.ValueAsInt))
        changed = true;
      return changed;
    }

    /// <summary>
    /// Writes the selected option into the given schedule object in place; fields the option does
    /// not use, such as SendDay for the last-day or daily options, keep their previous values.
    /// </summary>
    public override void ConfigureSchedule(ReportInfo reportInfo)
    {
      BasicSchedule schedule = (BasicSchedule)reportInfo.Schedule;
      if (this.dayChk.Active)
      {
        schedule.Frequency = StdReportFrequency.DAY_OF_MONTH;
        schedule.SendDay = this.daySpn.ValueAsInt;
        schedule.Hour = this.hourSpn.ValueAsInt;
      }
      else if (this.lastDayChk.Active)
      {
        schedule.Frequency = StdReportFrequency.LAST_DAY_OF_MONTH;
        schedule.Hour = this.hourSpn2.ValueAsInt;
      }
      else
      {
        // With no radio active, the schedule is left untouched.
        if (!this.dailyChk.Active)
          return;
        schedule.Frequency = StdReportFrequency.DAILY;
        schedule.Hour = this.hourSpn3.ValueAsInt;
      }
    }

    protected override Table BuildScheduleTable()
    {
      BasicSchedule basicSchedule = (BasicSchedule)this.info.Schedule;
      // Rows are filled top to bottom: day-of-month row, its warning, last-day row, daily row.
      Table table = new Table(1U, 5U, false);
      table.ColumnSpacing = 1U;
      table.RowSpacing = 10U;
      table.BorderWidth = 5U;
      HBox container1 = new HBox(false, 1);
      HBox container2 = new HBox(false, 1);
      HBox container3 = new HBox(false, 1);
      this.dayChk = new RadioButton(garmevan.console.guiutil.PropertiesPage._("StdDayOfMonthLabel"));
      this.dayChk.Toggled += new EventHandler(this.OnDayToggled);
      container1.PackStart((Widget) this.dayChk, false, false, 0U);
      // Day range is 1 to 31; UpdateUI shows a stored day of 0 as 25.
      this.daySpn = new SpinButton(1.0, 31.0, 1.0);
      container1.PackStart((Widget) this.daySpn, false, false, 1U);
      this.atLbl = new Gtk.Label(garmevan.console.guiutil.PropertiesPage._("StdAtLabel"));
      this.atLbl2 = new Gtk.Label(garmevan.console.guiutil.PropertiesPage._("StdAtLabel"));
      this.atLbl3 = new Gtk.Label(garmevan.console.guiutil.PropertiesPage._("StdAtLabel"));
      this.hourSpn = new SpinButton(0.0, 23.0, 1.0);
      this.hourSpn2 = new SpinButton(0.0, 23.0, 1.0);
      this.hourSpn3 = new SpinButton(0.0, 23.0, 1.0);
      // All three hour spins share one handler, so an hour entered for one option carries over to
      // the others.
      this.hourSpn.ValueChanged += new EventHandler(this.OnHourChanged);
      this.hourSpn2.ValueChanged += new EventHandler(this.OnHourChanged);
      this.hourSpn3.ValueChanged += new EventHandler(this.OnHourChanged);
      // Wrap lets the hour roll from 23 to 0 and back when stepping.
      this.hourSpn.Wrap = true;
      this.hourSpn2.Wrap = true;
      this.hourSpn3.Wrap = true;
      this.hrLbl = new Gtk.Label(garmevan.console.guiutil.PropertiesPage._("Stdh00Label"));
      this.hrLbl2 = new Gtk.Label(garmevan.console.guiutil.PropertiesPage._("Stdh00Label"));
      this.hrLbl3 = new Gtk.Label(garmevan.console.guiutil.PropertiesPage._("Stdh00Label"));
      // The alignment indents the warning so it sits under the day-of-month row; the foreground
      // colour below paints it red.
      Alignment child = new Alignment(0.0f, 0.0f, 1f, 0.4f);
      child.LeftPadding = 21U;
      this.scheduleWarningLbl = new Gtk.Label(garmevan.console.guiutil.PropertiesPage._("StdSelectedDayWarning"));
      this.scheduleWarningLbl.ModifyFg(StateType.Normal, new Gdk.Color(byte.MaxValue, (byte) 0, (byte) 0));
      child.Add((Widget) this.scheduleWarningLbl);
      table.Attach((Widget) child, 0U, 1U, 1U, 2U);
      // Joining dayChk's group makes the three options mutually exclusive.
      this.lastDayChk = new RadioButton(this.dayChk, garmevan.console.guiutil.PropertiesPage._("StdLastDayOfMonthLabel"));
      container2.PackStart((Widget) this.lastDayChk, false, false, 0U);
      this.dailyChk = new RadioButton(this.lastDayChk, garmevan.console.guiutil.PropertiesPage._("StdDailyLabel"));
      // Toggled is wired only on dayChk and dailyChk: with three radios, every change of selection
      // activates or deactivates one of those two, so OnDayToggled still runs when the user moves
      // to or from the last-day option.
      this.dailyChk.Toggled += new EventHandler(this.OnDayToggled);
      container3.PackStart((Widget) this.dailyChk, false, false, 0U);
      // The hour widgets are created in every case and are still read by ScheduleChanged and
      // ConfigureSchedule, but they are shown only when the schedule includes hours.
      if (basicSchedule.IncludeHours)
      {
        container1.PackStart((Widget) this.atLbl, false, false, 1U);
        container1.PackStart((Widget) this.hourSpn, false, false, 1U);
        container1.PackStart((Widget) this.hrLbl, false, false, 1U);
        container2.PackStart((Widget) this.atLbl2, false, false, 1U);
        container2.PackStart((Widget) this.hourSpn2, false, false, 1U);
        container2.PackStart((Widget) this.hrLbl2, false, false, 1U);
        container3.PackStart((Widget) this.atLbl3, false, false, 1U);
        container3.PackStart((Widget) this.hourSpn3, false, false, 1U);
        container3.PackStart((Widget) this.hrLbl3, false, false, 1U);
      }
      table.Attach((Widget) container1, 0U, 1U, 0U, 1U);
      table.Attach((Widget) container2, 0U, 1U, 2U, 3U);
      table.Attach((Widget) container3, 0U, 1U, 3U, 4U);
      return table;
    }

    /// <summary>
    /// Copies the report's stored schedule into the widgets, then recomputes which controls are
    /// enabled.
    /// </summary>
    protected virtual void UpdateUI()
    {
      this.UpdateHeaderUI();
      this.schedule = (BasicSchedule) this.Info.Schedule;
      // A SendDay of 0 shows as 25; any other value shows as stored, e.g. 10 shows 10.
      this.daySpn.Value = (double) ((int) this.schedule.SendDay == 0 ? 25 : (int) this.schedule.SendDay);
      // Frequencies other than the three listed select no radio here, so the group keeps whichever
      // radio is already active.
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
      }
      // Enables the day spin and warning for DAY_OF_MONTH or DISABLED; the OnDayToggled call at
      // the end then sets them again from the radio that is actually active.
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
      // The single stored Hour is shown in all three spins; a value outside 0 to 23 is held within
      // the spin's range.
      this.hourSpn.Value = (double) this.schedule.Hour;
      this.hourSpn2.Value = (double) this.schedule.Hour;
      this.hourSpn3.Value = (double) this.schedule.Hour;
      this.OnDayToggled((object) null, (EventArgs) null);
    }

    /// <summary>
    /// Copies the changed spin's value into all three hour spins. Setting a spin to the value it
    /// already holds raises no further ValueChanged, so the chain settles after one round.
    /// </summary>
    private void OnHourChanged(object sender, EventArgs e)
    {
      this.hourSpn.Value = ((SpinButton) sender).Value;
      this.hourSpn2.Value = ((SpinButton) sender).Value;
      this.hourSpn3.Value = ((SpinButton) sender).Value;
    }

    /// <summary>
    /// Enables only the controls of the active option: day spin, warning and first hour row for day
    /// of month, second hour row for last day, third for daily. The at and hour labels follow their
    /// spin's state.
    /// </summary>
    private void OnDayToggled(object sender, EventArgs e)
    {
      this.scheduleWarningLbl.Sensitive = this.dayChk.Active;
      this.daySpn.Sensitive = this.dayChk.Active;
      this.hourSpn.Sensitive = this.dayChk.Active;
      this.hourSpn2.Sensitive = this.lastDayChk.Active;
      this.hourSpn3.Sensitive = this.dailyChk.Active;
      this.atLbl.Sensitive = this.hourSpn.Sensitive;
      this.atLbl2.Sensitive = this.hourSpn2.Sensitive;
      this.atLbl3.Sensitive = this.hourSpn3.Sensitive;
      this.hrLbl.Sensitive = this.hourSpn.Sensitive;
      this.hrLbl2.Sensitive = this.hourSpn2.Sensitive;
      this.hrLbl3.Sensitive = this.hourSpn3.Sensitive;
    }
  }
}

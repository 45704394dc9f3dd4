/*
 * Shows and edits an expiry report schedule: a DaysBefore count for the schedule's resource and
 * whether to send once or daily. BuildScheduleTable creates the count spin, a resource label and
 * the two radios. UpdateUI loads the stored schedule into them, ScheduleChanged compares them with
 * a schedule, and ConfigureSchedule writes them back.
 */
using Gtk;

namespace com.garmevan.console.reportsview
{
  public class ExpiryReportPropertiesPage : ReportPropertiesPage
  {
    private Gtk.RadioButton           dailyChk;
    private Gtk.SpinButton            daySpn;
    private Gtk.RadioButton           onceChk;
    private Gtk.Label                 resourceLbl;
    private ExpirySchedule            schedule = null;

    public ExpiryReportPropertiesPage(ReportPropertiesDialog parent, ReportInfo info) : base(parent, info)
    {
      this.schedule = (ExpirySchedule) info.Schedule;
      // UpdateUI uses the widgets built by BuildScheduleTable, so they must exist before this
      // call.
      this.UpdateUI();
    }

    /// <summary>
    /// The day count is compared whatever the frequency; the frequency is compared against the
    /// selected radio. Example: stored ONCE with 7 days against widgets at ONCE and 10 days gives
    /// true.
    /// </summary>
    public override bool ScheduleChanged(ReportInfo reportInfo)
    {
      ExpirySchedule schedule = (ExpirySchedule) reportInfo.Schedule;
      bool changed = false;
      if (schedule.DaysBefore != this.daySpn.ValueAsInt)
        changed = true;
      if (this.onceChk.Active)
      {
        if (schedule.Frequency != StdReportFrequency.ONCE)
          changed = true;
      }
      else if (this.dailyChk.Active && schedule.Frequency != StdReportFrequency.DAILY)
        changed = true;
      return changed;
    }

    public override void ConfigureSchedule(ReportInfo reportInfo)
    {
      ExpirySchedule schedule = (ExpirySchedule) reportInfo.Schedule;
      // DaysBefore is written in every case; Frequency is written only when a radio is active.
      schedule.DaysBefore = this.daySpn.ValueAsInt;
      if (this.onceChk.Active)
        schedule.Frequency = StdReportFrequency.ONCE;
      else if (this.dailyChk.Active)
        schedule.Frequency = StdReportFrequency.DAILY;
    }

    protected override Table BuildScheduleTable()
    {
      Table table = new Table(4U, 3U, false);
      table.ColumnSpacing = 10U;
      table.RowSpacing = 5U;
      table.BorderWidth = 10U;
      // Range is 1 to 31, so a stored DaysBefore outside it is held within that range when loaded.
      this.daySpn = new SpinButton(1.0, 31.0, 1.0);
      table.Attach((Widget) this.daySpn, 0U, 1U, 0U, 1U);
      this.resourceLbl = new Gtk.Label();
      table.Attach((Widget) this.resourceLbl, 1U, 2U, 0U, 1U);
      Gtk.Label label = new Gtk.Label(garmevan.console.guiutil.PropertiesPage._("StdFrequencyLabel"));
      label.SetAlignment(0.0f, 1f);
      table.Attach((Widget) label, 0U, 2U, 1U, 2U);
      this.dailyChk = new RadioButton(garmevan.console.guiutil.PropertiesPage._("StdDailyLabel"));
      table.Attach((Widget) this.dailyChk, 0U, 2U, 2U, 3U);
      // onceChk joins dailyChk's group, making the two choices exclusive.
      this.onceChk = new RadioButton(this.dailyChk, garmevan.console.guiutil.PropertiesPage._("StdOnceLabel"));
      table.Attach((Widget) this.onceChk, 0U, 2U, 3U, 4U);
      return table;
    }

    private void UpdateUI()
    {
      this.UpdateHeaderUI();
      this.schedule = (ExpirySchedule) this.Info.Schedule;
      this.daySpn.Value = (double) this.schedule.DaysBefore;
      // The label text comes from a localized format string filled with the schedule's Resource.
      this.resourceLbl.Text = string.Format(garmevan.console.guiutil.PropertiesPage._("StdDaysBeforeLabel"), (object) this.schedule.Resource);
      // Any other frequency selects no radio and leaves the group as it is.
      switch (this.schedule.Frequency)
      {
        case StdReportFrequency.DAILY:
          this.dailyChk.Active = true;
          break;
        case StdReportFrequency.ONCE:
          this.onceChk.Active = true;
          break;
      }
    }
  }
}

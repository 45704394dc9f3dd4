/*
 * A yearly schedule panel that shows only an empty label; its sync and apply overrides do nothing,
 * so the schedule is left unchanged.
 */
using Gtk;
using ReportServerInterop;

namespace com.garmevan.console.reportsview
{
    public class YearlyFrequencyPanel : SchedulePanel
    {
        public YearlyFrequencyPanel()
        {
            PackStart(new Label(string.Empty));
        }

        protected override void SyncCustomParameters()
        {
        }

        public override void SetCustomParameters(ReportSchedule customSchedule)
        {
        }
    }
}

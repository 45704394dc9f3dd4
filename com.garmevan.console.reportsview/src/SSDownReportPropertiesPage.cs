/*
 * A properties page for a report with a fixed daily schedule, built like the mirror page except
 * that its message is a WrapLabel aligned left. A refresh updates only the header. ScheduleChanged
 * is true when Hour is not -1 or the frequency is not daily. ConfigureSchedule then restores daily
 * with Hour -1.
 */
using Gtk;
using com.garmevan.console.guiutil;

namespace com.garmevan.console.reportsview {
	public class SSDownReportPropertiesPage : BasicReportPropertiesPage {
		public SSDownReportPropertiesPage (ReportPropertiesDialog parent, ReportInfo info)
			: base(parent, info) {
		}

		protected override Table BuildScheduleTable () {
			var scheduleTable = new Table(rows: 1u, columns: 1u, homogeneous: true) { BorderWidth = 5, WidthRequest = 300 };
			var messageLbl = new WrapLabel(_("SSDown_Shedule_Message")) {
				Xalign = 0.0f,
				Yalign = 0.5f
			};
			scheduleTable.Attach(messageLbl,
				left_attach: 0, right_attach: 1,
				top_attach: 0, bottom_attach: 1);
			return scheduleTable;
		}

		protected override void UpdateUI () {
			UpdateHeaderUI();
		}

		public override bool ScheduleChanged (ReportInfo reportInfo) {
			bool changed = false;
			// This assumes Schedule is a BasicSchedule; any other schedule type makes this cast
			// throw.
			if (((BasicSchedule)reportInfo.Schedule).Hour != -1) {
				changed = true;
			}
			if (!reportInfo.Schedule.Frequency.Equals(StdReportFrequency.DAILY)) {
				changed = true;
			}
			return changed;
		}

		public override void ConfigureSchedule (ReportInfo reportInfo) {
			reportInfo.Schedule.Frequency = StdReportFrequency.DAILY;
			((BasicSchedule)reportInfo.Schedule).Hour = -1;
		}
	}

}

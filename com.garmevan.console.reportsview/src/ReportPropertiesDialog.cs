/*
 * A dialog holding one report properties page, made by ReportPropertiesPage.CreatePage, in a tab
 * named after the report. SaveProperties copies the trimmed To, From and Subject, plus the
 * schedule state, from the page into the shared ReportInfo. It sets infoChanged on any difference.
 * It returns false if an enabled report has an empty To or From address.
 */
using System;
using Gtk;
using com.garmevan.console.guiutil;

namespace com.garmevan.console.reportsview {
	public class ReportPropertiesDialog : PropertiesDialog {
		#region Variables
		private TreeIter currentIter;
		private readonly ReportInfo info;
		private readonly ReportPropertiesPage page;
		public SaveReportInfoEventHandler SaveReportInfoEvent;
		public SendReportEventHandler SendReportEvent;
		#endregion

		#region Constructors
		public ReportPropertiesDialog (string title, Window owner, ReportInfo info)
			: base(title, owner) {
			this.info = info;
			page = ReportPropertiesPage.CreatePage(this, info);
			page.BorderWidth = 5;
			notebook.AppendPage(page, new Label(info.Name));
			Setup();
		}
		#endregion

		#region Properties
		public TreeIter CurrentIter {
			get { return currentIter; }
		}

		#endregion

		public override bool SaveProperties () {
			string to = page.To.Trim();
			if (page.Enabled && to.Equals(string.Empty)) {
				DialogUtils.ShowErrorDialog(Toplevel as Window, ResMan.GetString("EmailToWarning"));
				return false;
			}

			// To is stored before From is checked, so a false return at the From check still
			// leaves the new To in info.
			if (!to.Equals(info.To)) {
				info.To = to;
				infoChanged = true;
			}

			string from = page.From.Trim();
			if (page.Enabled && from.Equals(string.Empty)) {
				DialogUtils.ShowErrorDialog(Toplevel as Window, ResMan.GetString("EmailFromWarning"));
				return false;
			}
			if (!from.Equals(info.From)) {
				info.From = from;
				infoChanged = true;
			}

			string subject = page.Subject.Trim();
			if (!subject.Equals(info.Subject)) {
				info.Subject = subject;
				infoChanged = true;
			}
			// Disabling sets DISABLED. Enabling lets the page configure the schedule. A report
			// that stays enabled is reconfigured only if the page reports a change. For example, a
			// stored Hour of 3 on the mirror page is reset to daily with -1.
			bool active = page.Enabled;
			if (active != info.Enabled) {
				if (!active) {
					info.Schedule.Frequency = StdReportFrequency.DISABLED;
				} else {
					page.ConfigureSchedule(info);
				}
				infoChanged = true;
			} else if (active) {
				if (page.ScheduleChanged(info)) {
					page.ConfigureSchedule(info);
					infoChanged = true;
				}
			}
			return true;
		}

		public void SetCurrentIter (TreeIter iter) {
			currentIter = iter;
		}
	}

}

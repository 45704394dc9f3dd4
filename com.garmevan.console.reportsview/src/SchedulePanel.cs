/*
 * Gtk panels that show and edit the frequency-specific part of a report schedule, with subclasses
 * for once, hourly, daily and weekly frequencies. Assigning Schedule stores the schedule and
 * pushes its values into the widgets through SyncCustomParameters. SetCustomParameters works the
 * other way, writing the widget state into a schedule object that the caller passes in, which need
 * not be the stored one. The once and hourly panels show only an empty label and change nothing in
 * either direction.
 */
using System;
using Gtk;
using CookComputing.XmlRpc;

namespace com.garmevan.console.reportsview
{
	using guiutil;

	public abstract class SchedulePanel : VBox
	{
		protected ReportServerInterop.ReportSchedule schedule;

		public ReportServerInterop.ReportSchedule Schedule
		{
			get {return schedule;}
			// SyncCustomParameters runs on every assignment, including null. The subclasses' 'as'
			// casts turn null or a schedule of the wrong type into a no-op, which leaves the
			// widgets as they were.
			set 
			{
				schedule = value;
				SyncCustomParameters();
			}
		}

		protected abstract void SyncCustomParameters();

		/// <summary>
		/// This writes into customSchedule, not into Schedule, so the caller chooses which object
		/// receives the edits. Subclasses ignore a schedule of the wrong type.
		/// </summary>
		public abstract void SetCustomParameters(ReportServerInterop.ReportSchedule customSchedule);
	}

	public class OnceFrequencyPanel : SchedulePanel
	{
		public OnceFrequencyPanel()
		{
			Label onceFreqLbl = new Label(string.Empty);			
			PackStart(onceFreqLbl);
		}

		protected override void SyncCustomParameters()
		{
		}

		public override void SetCustomParameters(ReportServerInterop.ReportSchedule customSchedule)
		{

		}
	}

	public class HourlyFrequencyPanel : SchedulePanel
	{
		public HourlyFrequencyPanel()
		{
			Label onceFreqLbl = new Label(string.Empty);			
			PackStart(onceFreqLbl);
		}

		protected override void SyncCustomParameters()
		{
		}

		public override void SetCustomParameters(ReportServerInterop.ReportSchedule customSchedule)
		{
		}
	}

	public class DailyFrequencyPanel : SchedulePanel
	{
		private readonly RadioButton dailyChk;
		private readonly RadioButton weekdayChk;
		private readonly RadioButton weekendDayChk;

		public DailyFrequencyPanel()
		{
			VBox vbox = new VBox(false, 5);

			dailyChk = new RadioButton(ResMan.GetString("EntDaily"));
			vbox.PackStart (dailyChk);

			// Passing the previous button puts all three buttons into one radio group, so
			// activating one deactivates the others.
			weekdayChk = new RadioButton(dailyChk, ResMan.GetString("EntWeekdaysOnly"));
			vbox.PackStart (weekdayChk);

			weekendDayChk = new RadioButton(weekdayChk, ResMan.GetString("EntWeekendDaysOnly"));
			vbox.PackStart (weekendDayChk);

			this.PackStart(vbox);
		}

		protected override void SyncCustomParameters()
		{
			ReportServerInterop.DailySchedule daily = this.schedule as ReportServerInterop.DailySchedule;
			if (daily != null)
			{
				// A DailyFrequency value outside these three cases leaves the current radio
				// selection unchanged.
				switch (daily.DailyFrequency)
				{
					case ReportServerInterop.ReportDailyFrequencyEnum.Daily:
						dailyChk.Active = true;
						break;
					case ReportServerInterop.ReportDailyFrequencyEnum.Weekdays:
						weekdayChk.Active = true;
						break;
					case ReportServerInterop.ReportDailyFrequencyEnum.WeekendDays:
						weekendDayChk.Active = true;
						break;
				}
			}
		}

		public override void SetCustomParameters(ReportServerInterop.ReportSchedule customSchedule)
		{
			ReportServerInterop.DailySchedule daily = customSchedule as ReportServerInterop.DailySchedule;

			if (daily != null)
			{
				// The first active button in this order decides the value. If none of the three is
				// active, DailyFrequency keeps whatever it already held.
				if (dailyChk.Active)
					daily.DailyFrequency = ReportServerInterop.ReportDailyFrequencyEnum.Daily;
				else if (weekdayChk.Active)
					daily.DailyFrequency = ReportServerInterop.ReportDailyFrequencyEnum.Weekdays;
				else if (weekendDayChk.Active)
					daily.DailyFrequency = ReportServerInterop.ReportDailyFrequencyEnum.WeekendDays;
			}
		}
	}

	public class WeeklyFrequencyPanel : SchedulePanel
	{
		private readonly CheckButton fridayChk;
		private readonly CheckButton mondayChk;
		private readonly CheckButton saturdayChk;
		private readonly CheckButton sundayChk;
		private readonly CheckButton thursdayChk;
		private readonly CheckButton tuesdayChk;
		private readonly CheckButton wednesdayChk;

		public WeeklyFrequencyPanel()
		{
			// A 3x3 grid filled row by row starting with Monday, so Sunday sits alone in the first
			// column of the third row.
			Table daysTbl = new Table(3, 3, false);
			daysTbl.BorderWidth = 5;
			daysTbl.RowSpacing = 5;
			daysTbl.ColumnSpacing = 5;
			
			// The labels are the DayOfWeek enum names and are not passed through ResMan, unlike
			// the daily panel's labels.
			mondayChk = new CheckButton(DayOfWeek.Monday.ToString());
			daysTbl.Attach (mondayChk, 0, 1, 0, 1);
			tuesdayChk = new CheckButton(DayOfWeek.Tuesday.ToString());
			daysTbl.Attach (tuesdayChk, 1, 2, 0, 1);
			wednesdayChk = new CheckButton(DayOfWeek.Wednesday.ToString());
			daysTbl.Attach (wednesdayChk, 2, 3, 0, 1);

			thursdayChk = new CheckButton(DayOfWeek.Thursday.ToString());
			daysTbl.Attach (thursdayChk, 0, 1, 1, 2);
			fridayChk = new CheckButton(DayOfWeek.Friday.ToString());
			daysTbl.Attach (fridayChk, 1, 2, 1, 2);
			saturdayChk = new CheckButton(DayOfWeek.Saturday.ToString());
			daysTbl.Attach (saturdayChk, 2, 3, 1, 2);

			sundayChk = new CheckButton(DayOfWeek.Sunday.ToString());
			daysTbl.Attach (sundayChk, 0, 1, 2, 3);
			
			this.PackStart(daysTbl, true, true, 0);			
		}

		/// <summary>
		/// Returns false only when none of the seven day boxes is ticked, and true as soon as any
		/// one is.
		/// </summary>
		public bool DayOfWeekChecked()
		{
			if (mondayChk.Active)
				return true;
			if (tuesdayChk.Active)
				return true;
			if (wednesdayChk.Active)
				return true;
			if (thursdayChk.Active)
				return true;
			if (fridayChk.Active)
				return true;
			if (saturdayChk.Active)
				return true;
			if (sundayChk.Active)
				return true;
			return false;
		}

		protected override void SyncCustomParameters()
		{
			ReportServerInterop.WeeklySchedule weekly = this.schedule as ReportServerInterop.WeeklySchedule;
			if (weekly != null)
			{
				// Each box is set to match the schedule, so nothing carries over from an
				// earlier schedule.
				mondayChk.Active = (weekly.DaysSelected & ReportServerInterop.DayOfWeekEnum.Monday) == ReportServerInterop.DayOfWeekEnum.Monday;
				tuesdayChk.Active = (weekly.DaysSelected & ReportServerInterop.DayOfWeekEnum.Tuesday) == ReportServerInterop.DayOfWeekEnum.Tuesday;
				wednesdayChk.Active = (weekly.DaysSelected & ReportServerInterop.DayOfWeekEnum.Wednesday) == ReportServerInterop.DayOfWeekEnum.Wednesday;
				thursdayChk.Active = (weekly.DaysSelected & ReportServerInterop.DayOfWeekEnum.Thursday) == ReportServerInterop.DayOfWeekEnum.Thursday;
				fridayChk.Active = (weekly.DaysSelected & ReportServerInterop.DayOfWeekEnum.Friday) == ReportServerInterop.DayOfWeekEnum.Friday;
				saturdayChk.Active = (weekly.DaysSelected & ReportServerInterop.DayOfWeekEnum.Saturday) == ReportServerInterop.DayOfWeekEnum.Saturday;
				sundayChk.Active = (weekly.DaysSelected & ReportServerInterop.DayOfWeekEnum.Sunday) == ReportServerInterop.DayOfWeekEnum.Sunday;
			}
		}

		public override void SetCustomParameters(ReportServerInterop.ReportSchedule customSchedule)
		{
			ReportServerInterop.WeeklySchedule weekly = customSchedule as ReportServerInterop.WeeklySchedule;
			if (weekly != null)
			{
				// The seven day bits are cleared first, then checked days are OR-ed in, so
				// unchecked days are removed from customSchedule.
				weekly.DaysSelected &= ~(ReportServerInterop.DayOfWeekEnum.Monday | ReportServerInterop.DayOfWeekEnum.Tuesday | ReportServerInterop.DayOfWeekEnum.Wednesday | ReportServerInterop.DayOfWeekEnum.Thursday | ReportServerInterop.DayOfWeekEnum.Friday | ReportServerInterop.DayOfWeekEnum.Saturday | ReportServerInterop.DayOfWeekEnum.Sunday);
				// For example, with Monday and Friday ticked, a schedule that had Tuesday set ends
				// with Monday | Friday. Any bits outside the seven days are kept through the clear
				// above.
				if (mondayChk.Active)
					weekly.DaysSelected |= ReportServerInterop.DayOfWeekEnum.Monday;
				if (tuesdayChk.Active)
					weekly.DaysSelected |= ReportServerInterop.DayOfWeekEnum.Tuesday;
				if (wednesdayChk.Active)
					weekly.DaysSelected |= ReportServerInterop.DayOfWeekEnum.Wednesday;
				if (thursdayChk.Active)
					weekly.DaysSelected |= ReportServerInterop.DayOfWeekEnum.Thursday;
				if (fridayChk.Active)
					weekly.DaysSelected |= ReportServerInterop.DayOfWeekEnum.Friday;
				if (saturdayChk.Active)
					weekly.DaysSelected |= ReportServerInterop.DayOfWeekEnum.Saturday;
				if (sundayChk.Active)
					weekly.DaysSelected |= ReportServerInterop.DayOfWeekEnum.Sunday;
			}
		}
	}
}

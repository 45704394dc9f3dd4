/*
 * Builds localized display strings for report deliveries, report parameters and schedules.
 * Delivery and parameter collections are walked by index, and each element's text is joined with
 * separators. Schedules are dispatched on their runtime type to per-type overloads. Those
 * overloads fill a resource format string with the local start time, any day selection and a
 * date-range summary. Every resource lookup goes through _, which forwards the key to
 * ResMan.GetString.
 */
using System;
using System.IO;

using Gtk;
using CookComputing.XmlRpc;

namespace com.garmevan.console.reportsview
{
	using guiutil;

	public class ReportUtils
	{
		/// <summary>
		/// The text is empty when DeliveryType and the runtime class disagree, for example when the
		/// tag says Email but instr is not an EmailReportDelivery. It is also empty for any
		/// delivery type other than Email and FTP. Otherwise resource labels are placed around the
		/// addresses, giving "&lt;from label&gt; From &lt;to label&gt; To".
		/// </summary>
		public static string DeliveryText(ReportServerInterop.DeliveryInstruction instr)
		{
			switch (instr.DeliveryType)
			{
				case ReportServerInterop.ReportDeliveryEnum.Email:
					ReportServerInterop.EmailReportDelivery emailDeliver = instr as ReportServerInterop.EmailReportDelivery;
					if (emailDeliver == null)
						return string.Empty;
					return string.Format("{0} {1} {2} {3}", _("Email_from"), emailDeliver.From, _("Email_to"), emailDeliver.To);
				case ReportServerInterop.ReportDeliveryEnum.FTP:
					ReportServerInterop.FTPReportDelivery ftpDeliver = instr as ReportServerInterop.FTPReportDelivery;
					if (ftpDeliver == null)
						return string.Empty;
					return string.Format("{0} {1}", _("FTP_to"), ftpDeliver.TargetLocation);
				default:
					return string.Empty;

			}
		}

		/// <summary>
		/// Writes "; " after every index except the last, and this depends only on the position in
		/// the collection. Two instructions whose texts are A and B give "A; B", and an empty
		/// collection gives an empty string.
		/// </summary>
		public static string DeliveryText(ReportServerInterop.ReportDelivery delivery)
		{
			StringWriter buf = new StringWriter();
			for (int i = 0; i < delivery.Count; i++)
			{
				ReportServerInterop.DeliveryInstruction instr = delivery[i] as ReportServerInterop.DeliveryInstruction;
				if (instr != null)
					buf.Write(ReportUtils.DeliveryText(instr));

				if (i < delivery.Count - 1)
					buf.Write("; ");
		
			}
			return buf.ToString();
		}

		/// <summary>
		/// Each parameter is written as Name, or as Name=Value when Value is non-null and
		/// non-empty. Entries are joined by ';' with no space, so a=1 followed by b with an empty
		/// value gives "a=1;b". Elements that are not ReportParam write nothing, not even a
		/// separator.
		/// </summary>
		public static string ParamsDisplayText(ReportServerInterop.ReportParams reportParams)
		{
			StringWriter buf = new StringWriter();
			for (int i = 0; i < reportParams.Count; i++)
			{
				ReportServerInterop.ReportParam param = reportParams[i] as ReportServerInterop.ReportParam;
				if (param != null)
				{
					buf.Write(param.Name);
					if (param.Value != null && !param.Value.Equals(string.Empty))
					{
						buf.Write('=');					
						buf.Write(param.Value);
					}

					if (i + 1 < reportParams.Count)
						buf.Write(';');
				}
			}
			return buf.ToString();
		}

		/// <summary>
		/// A positive Occurrences count takes precedence, and the start date is shown with it
		/// whatever Indefinite and EndDate hold. Otherwise a schedule that is not indefinite shows
		/// its start and end dates, and an indefinite one shows only its start date. Dates use the
		/// custom pattern d/M/yyyy, so day and month have no leading zeros.
		/// </summary>
		public static string ScheduleDateDisplayText(ReportServerInterop.ReportSchedule schedule)
		{
			if (schedule.Occurrences > 0)
				return string.Format(_("DateDisplayOccurrences"),
					schedule.Occurrences,
					schedule.StartDate.ToString("d/M/yyyy"));
			else if (!schedule.Indefinite)
				return string.Format(_("DateDisplayEndDate"), 
					schedule.StartDate.ToString("d/M/yyyy"),
					schedule.EndDate.ToString("d/M/yyyy"));
			else
				return string.Format(_("DateDisplayIndefinite"),
					schedule.StartDate.ToString("d/M/yyyy"));
		}

		/// <summary>
		/// The i-th value of DayOfWeekEnum is paired with the i-th value of System.DayOfWeek.
		/// Enum.GetValues gives both arrays in ascending numeric order, so the names are right only
		/// when the two enums list their days in the same order. Day names come from InvariantInfo,
		/// so they do not follow the UI culture. Selected names are joined with ", ".
		/// </summary>
		private static string ScheduleDaysDisplayText(ReportServerInterop.WeeklySchedule schedule)
		{
			StringWriter text = new StringWriter();
			ReportServerInterop.DayOfWeekEnum daysSelected = schedule.DaysSelected;
			System.Globalization.DateTimeFormatInfo fmt = System.Globalization.DateTimeFormatInfo.InvariantInfo;
			bool anyDaysSelected = false;
			Array r1 = Enum.GetValues(typeof(DayOfWeek));
			Array r2 = Enum.GetValues(typeof(ReportServerInterop.DayOfWeekEnum));
			int i = 0;
			foreach (ReportServerInterop.DayOfWeekEnum value in r2)
			{
				// A DayOfWeekEnum member with value 0 would always pass this test, because
				// anything AND 0 equals 0.
				if ((daysSelected & value) == value)
				{
					if (anyDaysSelected)
						text.Write(", ");

					text.Write(fmt.GetDayName((DayOfWeek)r1.GetValue(i)));
					anyDaysSelected = true;
				}
				// i advances for every enum value, selected or not, which keeps r1 aligned with
				// r2.
				i++;
			}
			return text.ToString();
		}

		/// <summary>
		/// FirstDayOfMonth takes precedence over LastDayOfMonth, which takes precedence over
		/// DaysOfMonth. The day strings are joined with ", " exactly as stored, so {"1","15"} gives
		/// "1, 15". With neither flag set and a null or empty DaysOfMonth, the result is empty.
		/// </summary>
		private static string ScheduleDaysDisplayText(ReportServerInterop.MonthlySchedule schedule)
		{
			if (schedule.FirstDayOfMonth)
				return string.Format(_("FirstDay"));
			else if (schedule.LastDayOfMonth)
				return string.Format(_("LastDay"));
			else if (schedule.DaysOfMonth != null && schedule.DaysOfMonth.Length > 0)
			{
				StringWriter buf = new StringWriter();
				for (int i = 0; i < schedule.DaysOfMonth.Length; i++)
				{
					string day = schedule.DaysOfMonth[i];					
					buf.Write(day);
					if (schedule.DaysOfMonth.Length > (i + 1))
						buf.Write(", ");
				}
				return buf.ToString();
			}
			else
				return string.Empty;
		}

		/// <summary>
		/// The 'as' casts give each call a more specific compile-time type, so overload resolution
		/// picks the matching per-type method instead of calling this one again. Tests run top to
		/// bottom and the first match wins. A null schedule or an unlisted type gives an empty
		/// string.
		/// </summary>
		public static string ScheduleText(ReportServerInterop.ReportSchedule schedule)
		{
			if (schedule is ReportServerInterop.NowSchedule)
				return ScheduleText(schedule as ReportServerInterop.NowSchedule);
			else if (schedule is ReportServerInterop.OnceSchedule)
				return ScheduleText(schedule as ReportServerInterop.OnceSchedule);
			else if (schedule is ReportServerInterop.HourlySchedule)
				return ScheduleText(schedule as ReportServerInterop.HourlySchedule);
			else if (schedule is ReportServerInterop.DailySchedule)
				return ScheduleText(schedule as ReportServerInterop.DailySchedule);
			else  if (schedule is ReportServerInterop.WeeklySchedule)
				return ScheduleText(schedule as ReportServerInterop.WeeklySchedule);
			if (schedule is ReportServerInterop.MonthlySchedule)
				return ScheduleText(schedule as ReportServerInterop.MonthlySchedule);
			else if (schedule is ReportServerInterop.YearlySchedule)
				return ScheduleText(schedule as ReportServerInterop.YearlySchedule);
			else
				return string.Empty;
		}

		public static string ScheduleText(ReportServerInterop.NowSchedule schedule)
		{
			// This returns a literal, not a resource lookup, so it is the same in every UI
			// language.
			return "Now";
		}

		public static string ScheduleText(ReportServerInterop.OnceSchedule schedule)
		{
			// StartTime is converted to local time and shown as 24-hour HH:mm, while StartDate is
			// formatted without any time-zone conversion.
			return string.Format(_("OnceScheduleText"),
					schedule.StartTime.ToLocalTime().ToString("HH:mm"),
					schedule.StartDate.ToString("d/M/yyyy"));
		}

		public static string ScheduleText(ReportServerInterop.HourlySchedule schedule)
		{
			// Both ends of the hourly window are converted to local time, and they are followed by
			// the shared date-range summary.
			return string.Format(_("HourlyScheduleText"),
				schedule.StartTime.ToLocalTime().ToString("HH:mm"),
				schedule.EndTime.ToLocalTime().ToString("HH:mm"),
				ScheduleDateDisplayText(schedule));
		}

		public static string ScheduleText(ReportServerInterop.DailySchedule schedule)
		{
			return string.Format(_("DailyScheduleText"),
				schedule.StartTime.ToLocalTime().ToString("HH:mm"),
				ScheduleDateDisplayText(schedule));
		}

		public static string ScheduleText(ReportServerInterop.WeeklySchedule schedule)
		{
			return string.Format(_("WeeklyScheduleText"),
				schedule.StartTime.ToLocalTime().ToString("HH:mm"),
				ScheduleDaysDisplayText(schedule),
				ScheduleDateDisplayText(schedule));
		}

		public static string ScheduleText(ReportServerInterop.MonthlySchedule schedule)
		{
			return string.Format(_("MonthlyScheduleText"),
				schedule.StartTime.ToLocalTime().ToString("HH:mm"),
				ScheduleDaysDisplayText(schedule),
				ScheduleDateDisplayText(schedule));
		}

		public static string ScheduleText(ReportServerInterop.YearlySchedule schedule)
		{
			// No arguments are passed, so the resource text comes back with no schedule details
			// filled in.
			return string.Format(_("YearlyScheduleText"));
		}
		/// <summary>
		/// Gets Res.Str value of key
		/// </summary>
		/// <param name="key"></param>
		/// <returns>Res.Str string</returns>
		public static string _(string key)
		{
			return com.garmevan.console.guiutil.ResMan.GetString(key);
		}
	}
}

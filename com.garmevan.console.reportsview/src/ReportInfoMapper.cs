using System;
using System.Collections;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using CookComputing.XmlRpc;

namespace com.garmevan.console.reportsview {
	/// <summary>
	/// Maps key-value pair from a variable string to properties of a ReportInfo instance
	/// and vice-versa.
	/// </summary>
	public class ReportInfoMapper {
		#region Constants
		public const string DAILY = "Daily";
		public const string DISABLED = "DISABLED";
		public const string LAST_DAY_OF_MONTH = "LastDayOfMonth";
		public const string NONE = "None";
		public const string ONCE = "Once";
		public const string THRESHOLD = "THRESHOLD";
		#endregion

		#region Variables
		private static readonly Hashtable mappers = new Hashtable();
		/// <summary>
		/// Splits on commas that lie outside double quotes, so quoted values such as Subject and
		/// FilesToAdd may contain commas.
		/// </summary>
		private static readonly Regex regex = new Regex(",(?=(?:[^\"]*\"[^\"]*\")*(?![^\"]*\"))");
		private static readonly char[] seps = { '=' };
		private static readonly char[] trimchar = { '"' };
		#endregion

		#region Constructor
		static ReportInfoMapper() {
			mappers.Add("MailTo", new ReportInfoMapping(OnMailTo));
			mappers.Add("Subject", new ReportInfoMapping(OnSubject));
			mappers.Add("Body", new ReportInfoMapping(OnBody));
			mappers.Add("From", new ReportInfoMapping(OnFrom));
			mappers.Add("SendDay", new ReportInfoMapping(OnSendDay));
			mappers.Add("LastSent", new ReportInfoMapping(OnLastSent));
			mappers.Add("ReportFile", new ReportInfoMapping(OnReportFile));
			mappers.Add("FilesToAdd", new ReportInfoMapping(OnFilesToAdd));
			mappers.Add("Hour", new ReportInfoMapping(OnHour));
			mappers.Add("ExpiryWarningSent", new ReportInfoMapping(OnExpiryWarningSent));
			mappers.Add("ExpiryDays", new ReportInfoMapping(OnExpiryDays));
		}
		#endregion

		#region Methods
		/// <summary>
		/// Maps information in the given text to the properties of the ReportInfo i.e. to
		/// and from email address, from and the subject
		/// </summary>
		/// <param name="var">The text to map from</param>
		/// <param name="info">The ReportInfo instance to set properties of</param>
		public static void MapToInfo (string var, ReportInfo info) {
			string[] values = regex.Split(var);
			foreach (String value in values) {
				// Surrounding quotes are trimmed before splitting on '='; a value that itself
				// contains '=' ends up split into further elements.
				string[] keyVal = value.Trim(trimchar).Split(seps);
				string key = keyVal[0];
				// A key with no value or an empty value is skipped, so the matching property keeps
				// its default.
				if (keyVal.Length == 1 || keyVal[1].Equals(string.Empty)) {
					continue;
				}
				// Keys not in the table are ignored without error.
				var mapping = (ReportInfoMapping)mappers[key];
				if (mapping != null) {
					mapping.Invoke(keyVal, info);
				}
			}
		}

		private static void OnMailTo (string[] var, ReportInfo info) {
			info.To = var[1];
		}

		private static void OnSubject (string[] var, ReportInfo info) {
			info.Subject = var[1];
		}

		private static void OnBody (string[] var, ReportInfo info) {
			info.Body = var[1];
		}

		private static void OnFrom (string[] var, ReportInfo info) {
			info.From = var[1];
		}

		private static void OnSendDay (string[] var, ReportInfo info) {
			if (var[1].Equals(DISABLED)) {
				info.Schedule.Frequency = StdReportFrequency.DISABLED;
				return;
			}
			// "Daily:N" carries a send day after the colon; a non-numeric N makes Int32.Parse
			// throw.
			if (var[1].StartsWith(DAILY)) {
				info.Schedule.Frequency = StdReportFrequency.DAILY;
				if (var[1].IndexOf(":") > -1) {
					var keyVal = var[1].Split(':');
					((BasicSchedule)info.Schedule).SendDay = Int32.Parse(keyVal[1]);
				}
				return;
			}
			//send as soon as possible
			if (var[1].Equals(ONCE)) {
				info.Schedule.Frequency = StdReportFrequency.ONCE;
				return;
			}
			//send on last day of month
			if (var[1].Equals(LAST_DAY_OF_MONTH)) {
				info.Schedule.Frequency = StdReportFrequency.LAST_DAY_OF_MONTH;
				return;
			}
			//over threshold
			if (var[1].Equals(THRESHOLD)) {
				// The threshold is read from a third '='-separated part, as in
				// SendDay=THRESHOLD=80; the cast throws for schedules that are not
				// DiskSpaceSchedule.
				info.Schedule.Frequency = StdReportFrequency.DAILY_OVER_THRESHOLD;
				((DiskSpaceSchedule)info.Schedule).Value = Int32.Parse(var[2]);
				return;
			}
			// Any other text is taken as a day of the month; unparsable text leaves sendday at 0.
			info.Schedule.Frequency = StdReportFrequency.DAY_OF_MONTH;
			int sendday;
			Int32.TryParse(var[1], out sendday);
			((BasicSchedule)info.Schedule).SendDay = sendday;
		}

		private static void OnLastSent (string[] var, ReportInfo info) {
			// LastSent is stored as an OLE Automation date, e.g. 2.0 is midnight two days after 30
			// Dec 1899, written with a '.' whatever the culture.
			double d = Double.Parse(var[1], CultureInfo.InvariantCulture);
			info.LastSent = DateTime.FromOADate(d);
		}

		private static void OnReportFile (string[] var, ReportInfo info) {
			info.Attachment = var[1];
		}

		private static void OnFilesToAdd (string[] var, ReportInfo info) {
			if (var[1].Equals(NONE)) {
				// no initialization needed since that's the default
				return;
			}
			// The whole quoted list is kept as one entry; it is not split into separate file names
			// here.
			info.AdditionalFiles = new [] { var[1] };
		}

		private static void OnHour (string[] var, ReportInfo info){
			// The stored hour is UTC and is converted to local time for display, using today's
			// date for the offset; -1 means no hour and is kept as is.
			int hour = Int32.Parse(var[1]);
				if (hour > -1){
				DateTime now = DateTime.UtcNow;
				now = now.Date;
				now = now.AddHours(hour);
				now = now.ToLocalTime();
				hour = now.Hour;
				}
			((BasicSchedule)info.Schedule).Hour = hour;
		}

		private static void OnExpiryWarningSent (string[] var, ReportInfo info) {
			info.ExpiryWarningSent = Boolean.Parse(var[1]);
		}

		private static void OnExpiryDays (string[] var, ReportInfo info) {
			((ExpirySchedule)info.Schedule).DaysBefore = Int32.Parse(var[1]);
		}
		/// <summary>
		/// Maps the given ReportInfo instance to an XmlRpcStruct. This method is used
		/// when calling the report server's SetConfig method.
		/// </summary>
		/// <param name="info">The report info.</param>
		/// <returns></returns>
		public static XmlRpcStruct MapToXmlRpcStruct (ReportInfo info) {
			var builder = new StringBuilder(256);
			// Field order and the quoting of Subject, Body and FilesToAdd must match what
			// MapToInfo's regex expects; From is unquoted, so a comma in it would split the value
			// when read back.
			builder.Append("MailTo").Append('=').Append(info.To);
			builder.Append(",\"").Append("Subject").Append('=').Append(info.Subject).Append('"');
			builder.Append(",\"").Append("Body").Append('=').Append(info.Body).Append('"');
			builder.Append(',').Append("From").Append('=').Append(info.From);
			builder.Append(',');
			AppendScheduleInfo(info, builder);
			builder.Append(',').Append("LastSent").Append('=');
			// An unsent report writes "LastSent=" with no value, which MapToInfo skips.
			if (!info.LastSent.Equals(DateTime.MinValue)) {
				builder.Append(info.LastSent.ToOADate().ToString(CultureInfo.InvariantCulture));
			}
			builder.Append(',').Append("ReportFile").Append('=').Append(
				(info.Attachment == null || info.Attachment.Equals(string.Empty))
					? NONE
					: info.Attachment);
			if (info.AdditionalFiles.Length != 0) {
				builder.Append(",\"");
				builder.Append("FilesToAdd").Append('=');
				var first = true;
				foreach (string s in info.AdditionalFiles) {
					if (first) {
						first = false;
					} else {
						builder.Append(',');
					}
					builder.Append(s);
				}
				builder.Append('"');
			} else {
				builder.Append(',').Append("FilesToAdd").Append('=').Append(NONE);
			}
			var basicSchedule = info.Schedule as BasicSchedule;
			if (basicSchedule != null) {
				int hour = basicSchedule.Hour;
				if (hour > -1) {
					// Reverses OnHour: the local hour is converted back to UTC before saving.
					DateTime now = DateTime.Now;
					now = now.Date;
					now = now.AddHours(hour);
					now = now.ToUniversalTime();
					hour = now.Hour;
				}
				builder.Append(',').Append("Hour").Append('=').Append(hour);
			}
			var expirySchedule = info.Schedule as ExpirySchedule;
			if (expirySchedule != null) {
				builder.Append(',').Append("ExpiryWarningSent").Append('=').Append(info.ExpiryWarningSent);
			}
			// The struct holds one member, keyed by the report key, whose value is the whole
			// settings string.
			var rpcStruct = new XmlRpcStruct { { info.Key, builder.ToString() } };
			return rpcStruct;
		}

		private static void AppendScheduleInfo (ReportInfo info, StringBuilder builder) {
			switch (info.Schedule.Frequency) {
				case StdReportFrequency.DISABLED:
					builder.Append("SendDay").Append('=').Append(DISABLED);
					break;
				case StdReportFrequency.DAILY:
					builder.Append("SendDay").Append('=').Append(DAILY);
					// The mirror report's daily send carries the ":1" suffix.
					if (info.Key.Equals("SmtpMirrorDoneReport")) {
						builder.Append(":1");
					}
					break;
				case StdReportFrequency.ONCE:
					builder.Append("SendDay").Append('=').Append(ONCE);
					break;
				case StdReportFrequency.LAST_DAY_OF_MONTH:
					builder.Append("SendDay").Append('=').Append(LAST_DAY_OF_MONTH);
					break;
				case StdReportFrequency.DAILY_OVER_THRESHOLD:
					builder.Append("SendDay").Append('=').Append(THRESHOLD);
					// Written as SendDay=THRESHOLD=value to match the three-part read in
					// OnSendDay.
					builder.Append('=').Append(((DiskSpaceSchedule)info.Schedule).Value);
					break;
				case StdReportFrequency.DAY_OF_MONTH:
					builder.Append("SendDay").Append('=').Append(((BasicSchedule)info.Schedule).SendDay);
					break;
			}
			var eSchedule = info.Schedule as ExpirySchedule;
			if (eSchedule != null) {
				builder.Append(',').Append("ExpiryDays").Append('=').Append(eSchedule.DaysBefore);
			}
		}

		#endregion
	}
}

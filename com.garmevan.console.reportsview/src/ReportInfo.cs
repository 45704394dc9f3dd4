using System;

namespace com.garmevan.console.reportsview {
	/// <summary>
	/// Represents all the information required when sending a report using smtp (email)
	/// </summary>
	public class ReportInfo {
		#region Variables
		/// <summary>
		/// Left null by the constructor; Enabled and the mapper dereference it, so callers (see
		/// ReportInfoFactory) must assign a schedule before use.
		/// </summary>
		private StdReportSchedule schedule;
		private string[] additionalFiles = new string[0];
		/// <summary>
		/// DateTime.MinValue marks "never sent"; MapToXmlRpcStruct writes an empty LastSent value
		/// in that case instead of an OLE date.
		/// </summary>
		private DateTime lastSent = DateTime.MinValue;
		#endregion

		#region Constructors
		public ReportInfo(string key, string name) {
			Key = key;
			Name = name;
		}
		#endregion

		#region Properties
		/// <summary>
		/// Gets or sets the report key.
		/// </summary>
		/// <value>The key.</value>
		public string Key { get; set; }

		/// <summary>
		/// Gets or sets the report name.
		/// </summary>
		/// <value>The name.</value>
		public string Name { get; set; }

		/// <summary>
		/// Gets or sets the description.
		/// </summary>
		/// <value>The description.</value>
		public string Description { get; set; }

		/// <summary>
		/// Gets or sets to.
		/// </summary>
		/// <value>To.</value>
		public string To { get; set; }

		/// <summary>
		/// Gets or sets from.
		/// </summary>
		/// <value>From.</value>
		public string From { get; set; }

		/// <summary>
		/// Gets or sets the subject line.
		/// </summary>
		/// <value>The subject.</value>
		public string Subject { get; set; }

		/// <summary>
		/// Gets or sets the attachment.
		/// </summary>
		/// <value>The attachment.</value>
		public string Attachment { get; set; }

		/// <summary>
		/// Gets or sets the additional files.
		/// </summary>
		/// <value>The additional files.</value>
		public string[] AdditionalFiles {
			get { return additionalFiles; }
			set { additionalFiles = value; }
		}

		/// <summary>
		/// Gets or sets the body (the actual message).
		/// </summary>
		/// <value>The body.</value>
		public string Body { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether [expiry warning sent].
		/// </summary>
		/// <value><c>true</c> if [expiry warning sent]; otherwise, <c>false</c>.</value>
		public bool ExpiryWarningSent { get; set; }

		/// <summary>
		/// Gets or sets the last sent date-time value.
		/// </summary>
		/// <value>The last sent.</value>
		public DateTime LastSent {
			get { return lastSent; }
			set { lastSent = value; }
		}

		public StdReportSchedule Schedule {
			get { return schedule; }
			set { schedule = value; }
		}

		/// <summary>
		/// Gets a value indicating whether this <see cref="ReportInfo"/> is enabled.
		/// </summary>
		/// <value><c>true</c> if enabled; otherwise, <c>false</c>.</value>
		public bool Enabled {
			get {
				// Any frequency other than DISABLED counts as enabled, including ONCE and
				// DAILY_OVER_THRESHOLD.
				if (schedule.Frequency != StdReportFrequency.DISABLED) {
					return true;
				}
				return false;
			}
		}

		/// <summary>
		/// Gets or sets the parent - the owner.
		/// </summary>
		/// <value>The parent.</value>
		public ReportsNode Parent { get; set; }

		#endregion

		#region Methods
		/// <summary>
		/// Checks if the given file names differ from the current ones.
		/// </summary>
		/// <param name="files">The files</param>
		/// <returns></returns>
		public bool AdditionalFilesDiffer (string[] files) {
			// Compared as sets of equal size: order is ignored, but duplicates can hide a
			// difference, e.g. {"a","a"} against {"a","b"} reports no change.
			if (files.Length != additionalFiles.Length) {
				return true;
			}
			foreach (string file in files) {
				if (Array.IndexOf(additionalFiles, file) == -1) {
					return true;
				}
			}
			return false;
		}
		/// <summary>
		/// Parses the given text and returns all file names in an array
		/// </summary>
		/// <param name="txt">The text to parse</param>
		/// <returns></returns>
		public static string[] ParseAdditionalFiles (string txt) {
			// Null input throws here; only an exact empty string yields an empty array.
			if (txt.Equals(string.Empty)) {
				return new string[0];
			}
			// Newlines, commas and semicolons all separate names; pieces are not trimmed and empty
			// pieces are kept, so "a;;b" gives three entries.
			string[] files = txt.Split('\n', ',', ';');
			return files;
		}
		#endregion

	}

}

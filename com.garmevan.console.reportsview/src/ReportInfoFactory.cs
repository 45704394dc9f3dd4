/*
 * Builds a ReportInfo for a report key, with the same key, the given name and a matching schedule
 * object: disk-space, expiry or basic. The constructor leaves Schedule null, and
 * ReportInfoMapper.MapToInfo writes into it. So a ReportInfo must come from here before mapping.
 * The mapper also casts Schedule to a specific type, so a mismatched type throws when mapped.
 */
using System;

namespace com.garmevan.console.reportsview {
	/// <summary>
	/// Creates instances of ReportInfo
	/// </summary>
	public class ReportInfoFactory {
		public static ReportInfo CreateInfo (string key, string name) {

			// Keys match exactly and are case-sensitive, so a key spelled "SmtpLicenseReport" with
			// an s falls to the ArgumentException.
			switch (key) {
				case "SmtpLicenceReport":
					return CreateLicenseReportInfo(name);
				case "SmtpSSDiskSpaceReport":
					return CreateFSDiskSpaceInfo(name);
				case "SmtpSSDownReport":
					return CreateFSDownInfo(name);
				case "SmtpGroupExpiryReport":
					return CreateGroupExpiryInfo(name);
				case "SmtpSPExpiryReport":
					return CreateSPExpiryInfo(name);
				// This key also makes AppendScheduleInfo add ":1" after a daily SendDay.
				case "SmtpMirrorDoneReport":
					return CreateMirrorDoneInfo(name);
				case "SmtpOverviewReport":
					return CreateOverviewInfo(name);
				case "SmtpSPUpdateAvailableReport":
					return CreateSPUpdateAvailableReportInfo(name);
				default:
					throw new ArgumentException("Report " + key + " unknown", "key");
			}
		}

		private static ReportInfo CreateSPUpdateAvailableReportInfo(string name) {
			var info = new ReportInfo("SmtpSPUpdateAvailableReport", name) { Schedule = new BasicSchedule() };
			return info;
		}

		private static ReportInfo CreateLicenseReportInfo (string name) {
			var info = new ReportInfo("SmtpLicenceReport", name) { Schedule = new BasicSchedule() };
			return info;
		}

		private static ReportInfo CreateFSDownInfo (string name) {
			var info = new ReportInfo("SmtpSSDownReport", name) { Schedule = new BasicSchedule() };
			return info;
		}

		private static ReportInfo CreateFSDiskSpaceInfo (string name) {
			// Must be a DiskSpaceSchedule, because a THRESHOLD SendDay makes OnSendDay cast to it
			// to store the threshold value.
			var info = new ReportInfo("SmtpSSDiskSpaceReport", name) { Schedule = new DiskSpaceSchedule() };
			return info;
		}

		private static ReportInfo CreateGroupExpiryInfo (string name) {
			// An ExpirySchedule is needed for OnExpiryDays, and so that MapToXmlRpcStruct writes
			// ExpiryDays and ExpiryWarningSent.
			var info = new ReportInfo("SmtpGroupExpiryReport", name) { Schedule = new ExpirySchedule("group") };
			return info;
		}

		private static ReportInfo CreateSPExpiryInfo (string name) {
			var info = new ReportInfo("SmtpSPExpiryReport", name) { Schedule = new ExpirySchedule("Storage Platform") };
			return info;
		}

		private static ReportInfo CreateMirrorDoneInfo (string name) {
			var info = new ReportInfo("SmtpMirrorDoneReport", name) { Schedule = new BasicSchedule() };
			return info;
		}

		private static ReportInfo CreateOverviewInfo (string name) {
			var info = new ReportInfo("SmtpOverviewReport", name) { Schedule = new BasicSchedule(true) };
			return info;
		}
	}
}

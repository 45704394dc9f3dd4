/*
 * Turns a snapshot import, or a bare error message, into a read-only result row. The first
 * constructor copies identity fields, reformats the date and picks a success or failure label from
 * the import's Error. The second builds an error row whose message sits in GroupAccountName and
 * whose AccountGuid stays null, which is what IsErrorMessage tests.
 */
using System;

namespace com.garmevan.console.snapshots
{
	class ImportResult : IIdentifiable
	{
		public ImportResult(SnapshotImport import)
		{
			Id = import.Id;
			AccountGuid = import.AccountGuid;
			CustomBackupDate = import.SnapshotDate;
			// SnapshotDate must match the CustomDateString resource exactly or ParseExact throws
			// FormatException; the text is read as UTC, converted to local time and written in the
			// invariant culture's general format.
			BackupDate = DateTime.ParseExact(import.SnapshotDate, Properties.Resources.CustomDateString, System.Globalization.CultureInfo.InvariantCulture,
				System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal)
				.ToLocalTime().ToString(System.Globalization.CultureInfo.InvariantCulture);
			GroupAccountName = import.GroupAccountName ?? Properties.Resources.Unknown;
			HasError = !string.IsNullOrWhiteSpace(import.Error);
			Result = HasError ? Properties.Resources.Failed : Properties.Resources.Successful;
		}

		public ImportResult(string id, string error)
		{
			GroupAccountName = error;
			HasError = true;
			Id = id;
		}

		public string Id { get; private set; }
		public string AccountGuid { get; private set; }
		public string GroupAccountName { get; private set; }
		public string Result { get; private set; }
		public string BackupDate { get; private set; }
		public string CustomBackupDate { get;  }
		public bool HasError { get; private set; }
		public bool IsErrorMessage => string.IsNullOrWhiteSpace(AccountGuid);
	}
}

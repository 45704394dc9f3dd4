/*
 * Gathers key names as string constants, each equal to its own identifier, so code can refer to
 * these keys without repeating literal strings.
 */
namespace com.garmevan.console.reportsview
{
	public class ReportInfoKeys
	{
		public const string Body = "Body";
		public const string ExpiryDays = "ExpiryDays";
		public const string ExpiryWarningSent = "ExpiryWarningSent";
		public const string FilesToAdd = "FilesToAdd";
		public const string From = "From";
		public const string Hour = "Hour";
		public const string LastSent = "LastSent";
		public const string MailTo = "MailTo";
		public const string ReportFile = "ReportFile";
		public const string SendDay = "SendDay";
		public const string Subject = "Subject";
	}
}

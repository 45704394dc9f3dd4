using System.Collections;

namespace com.garmevan.console.backupagentsview
{
	/// <summary>
	/// System-wide settings.
	/// </summary>
	public class SystemSettings : SettingsWrapper
	{
		//exclude date is in YYYY-MM-DD format
		public const string EXCLUDE_DATE_STR = "excludedate";
		public const string EXCLUDE_FILETYPES_STR = "filetypes";
		
		/// <summary>
		/// Keeps a reference to props rather than copying it.
		/// </summary>
		public SystemSettings(Hashtable props) : base(props) {}
	}
}

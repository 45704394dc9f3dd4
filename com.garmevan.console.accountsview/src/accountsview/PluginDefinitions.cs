/*
 * Builds a table that maps integer plugin ids to Backup_Express entries, the alias for
 * AccountsView.Licence, and answers questions about ids. IsSEPlugin and PluginConstToString look
 * ids up in that table; an id that is not there gives false or the text for csUnknown. The IsDL,
 * IsSE, IsESE, IsSearch, IsCapita and IsNonClient checks compare the id with fixed values or a
 * range and do not use the table, so they give results even for ids that were never registered.
 */
using System.Collections.Generic;

using Backup_Express = com.garmevan.console.accountsview.AccountsView.Licence;
using ResString = com.garmevan.console.guiutil.ResMan;

namespace com.garmevan.console.accountsview
{
	public partial class AccountsView
	{
		/// <summary>
		/// Contains the allowable agents and their name mapping.
		/// Used when constructing the License combobox
		/// </summary>
		internal partial class PluginDefinitions
		{
			/// <summary>
			/// Translates a resource key through ResString, the alias for ResMan, so entries store
			/// keys rather than display text.
			/// </summary>
			private static string _(string key)
			{
				return ResString.GetString(key);
			}

			/// <summary>
			/// Runs once, before any static member is first used, so _licences is filled before any
			/// lookup reads it.
			/// </summary>
			static PluginDefinitions()
			{
				_licences = new Dictionary<int, Backup_Express>();

				// register entries
				Register(new Backup_Express(0, "Desktop_and_Laptop"));
				Register(new Backup_Express(1, "Server_Edition"));
				Register(new Backup_Express(2, "Web_Access"));
				Register(new Backup_Express(3, "Ent_Server_Edition"));
				Register(new Backup_Express(4, "O365"));
				// From this entry on, many registrations pass a third argument of true; the code
				// here does not show what it sets.
				Register(new Backup_Express(7, "MS_SQL_Server", true));
				Register(new Backup_Express(8, "MS_Exchange_Server", true));
				Register(new Backup_Express(9, "Lotus_Domino_5", true));
				Register(new Backup_Express(10, "Briefcase", true));
				Register(new Backup_Express(11, "SecurID", true));
				Register(new Backup_Express(12, "Open_File_Manager"));
				Register(new Backup_Express(13, "Backup_Express", true));
				Register(new Backup_Express(15, "Sybase", true));
				Register(new Backup_Express(16, "Oracle_9i", true));
				Register(new Backup_Express(18, "Groupwise", true));
				Register(new Backup_Express(19, "Email_Notification", true));
				Register(new Backup_Express(20, "Script", true));
				Register(new Backup_Express(21, "Oracle_8i", true));
				Register(new Backup_Express(22, "Exchange_SMR", true));
				Register(new Backup_Express(23, "Novell", true));
				Register(new Backup_Express(24, "Lotus_Domino_6.5", true));
				Register(new Backup_Express(25, "System_State_Backup", true));
				Register(new Backup_Express(28, "Sims", true));
				Register(new Backup_Express(29, "VSS_Database", true));
				// Both this id and 92 use the name key SharePoint, so they resolve to the same
				// display text.
				Register(new Backup_Express(30, "SharePoint", true));
				Register(new Backup_Express(31, "Exchange_SIR", true));
				Register(new Backup_Express(32, "VMWare5", true));
				Register(new Backup_Express(33, "VMWare20", true));
				Register(new Backup_Express(34, "VMWare50", true));
				Register(new Backup_Express(35, "VMWareUl", true));
				Register(new Backup_Express(36, "System_State_WBadmin", true));
				Register(new Backup_Express(37, "Exchange_SIREE", true));
				Register(new Backup_Express(38, "Oracle_10g", true));
				Register(new Backup_Express(70, "LiveRestore", true));
				// Many keys from here on contain spaces instead of underscores and go to the
				// resource lookup exactly as written.
				Register(new Backup_Express(71, "Windows Image Backup"));
				Register(new Backup_Express(72, "Enterprise SQL"));
				Register(new Backup_Express(73, "Enterprise Hyper-V"));
				Register(new Backup_Express(74, "Enterprise Exchange"));
				Register(new Backup_Express(75, "InstantData"));
				Register(new Backup_Express(76, "Enterprise Script"));
				Register(new Backup_Express(77, "Capita"));
				Register(new Backup_Express(78, "Enterprise Email"));
				Register(new Backup_Express(79, "Full System Recovery"));
				Register(new Backup_Express(80, "Local Copy"));
				Register(new Backup_Express(82, "Archiving"));
				Register(new Backup_Express(83, "Remote Tunnel"));
				Register(new Backup_Express(84, "Transfer de-duplication"));
				Register(new Backup_Express(85, "Streaming Backup"));
				Register(new Backup_Express(86, "Snapshot Backup"));
				Register(new Backup_Express(87, "Enterprise System State"));
				Register(new Backup_Express(88, "Oracle RMAN"));
				Register(new Backup_Express(89, "Enterprise UNC", true));
				Register(new Backup_Express(90, "Search"));
				Register(new Backup_Express(91, "OneDrive"));
				Register(new Backup_Express(92, "SharePoint"));
				Register(new Backup_Express(93, "Insight"));
				Register(new Backup_Express(94, "Mail"));
				Register(new Backup_Express(95, "LVM"));
				Register(new Backup_Express(96, "Changed Block Tracking (VSS)"));
				Register(new Backup_Express(97, "Local Files"));
				Register(new Backup_Express(99, "Mobile Access"));
				Register(new Backup_Express(100, "UNC", true));
				Register(new Backup_Express(101, "Signing", true));
				Register(new Backup_Express(103, "Calendars"));
				Register(new Backup_Express(104, "Contacts"));
				Register(new Backup_Express(107, "Teams"));
				// Ids are not registered in ascending order (107 comes before 105, and 108 comes
				// after 119), but lookups go by id key, so the order does not affect them.
				Register(new Backup_Express(105, "Google Drive"));
				Register(new Backup_Express(106, "Gmail"));
				Register(new Backup_Express(110, "Google Classroom"));
				Register(new Backup_Express(113, "Google App Scripts"));
				Register(new Backup_Express(114, "Google Docs"));
				Register(new Backup_Express(115, "Google Slides"));
				Register(new Backup_Express(116, "Google Sheets"));
				Register(new Backup_Express(117, "Google Drawings"));
				Register(new Backup_Express(118, "Google Forms"));
				Register(new Backup_Express(119, "Google Jamboard"));
				Register(new Backup_Express(108, "Xero"));
				Register(new Backup_Express(120, "Azure Kubernetes Service"));
				Register(new Backup_Express(122, "Content Scanning"));
				Register(new Backup_Express(124, "OneNote"));
				Register(new Backup_Express(127, "Elastic Kubernetes Service"));
				Register(new Backup_Express(131, "Class Notebook"));
				Register(new Backup_Express(133, "Archive Mailbox"));
				Register(new Backup_Express(125, "Salesforce"));
				Register(new Backup_Express(142, "QuickBooks"));
				Register(new Backup_Express(144, "Pipedrive"));
				// Id 1000 falls outside the range that IsNonClient tests, so IsNonClient(1000) is
				// false even though the id is registered.
				Register(new Backup_Express(1000, "Workspace"));
			}

			public static bool IsDL(int pluginId)
			{
				return (pluginId == 0);
			}

			public static bool IsSE(int pluginId)
			{
				return (pluginId == 1);
			}

			public static bool IsESE(int pluginId)
			{
				return (pluginId == 3);
			}

			public static bool IsSearch(int pluginId)
			{
				return (pluginId == 90);
			}

			public static bool IsCapita(int pluginId)
			{
				return pluginId == 77;
			}

			public static bool IsNonClient(int PluginConst)
			{
				// The range is inclusive: 7 and 255 give true, while 4, 256 and 1000 give false.
				// Registration does not matter here.
				return ((PluginConst >= 7) && (PluginConst <= 255));
			}

			public static bool IsSEPlugin(int PluginConst)
			{
				Backup_Express be;
				// An id that is not in the table gives false, not an exception.
				if (_licences.TryGetValue(PluginConst, out be)) {
					return (be.SEPlugin);
				}
				return false;
			}

			public static string PluginConstToString(int PluginConst)
			{
				Backup_Express be;
				if (_licences.TryGetValue(PluginConst, out be)) {
					return _(be.NameKey);
				}
				// An id that is not registered gives the translated text for csUnknown, so callers
				// always get a string.
				return _(csUnknown);
			}

		}
	}
}

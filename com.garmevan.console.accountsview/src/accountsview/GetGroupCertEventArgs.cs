/*
 * Carries a group name and GUID for an event; both values can be changed after construction.
 */
using System;

namespace com.garmevan.console.accountsview
{
	class GetGroupCertEventArgs : EventArgs
	{
		public GetGroupCertEventArgs (string groupName, string groupGuid)
		{
			GroupName = groupName;
			GroupGuid = groupGuid;
		}
		public string GroupName { get; set; }
		public string GroupGuid { get; set; }
	}
}

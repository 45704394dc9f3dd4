/*
 * Holds the OData accounts answer: a context string plus the matching accounts, each with its list
 * of backup times.
 */
using System;

namespace com.garmevan.REST.Structs
{
	public class BackupInfo
	{
		public string context;
		public Values[] value;
	}
	public class Values
	{
		public string LastBackupDate;
		public string AccountName;
		public string BackupGroup;
		public string Guid;
		public Backups[] Backups;
	}
	public class Backups
	{
		public DateTime BackupTime;
	}
}

/*
 * Holds one server's report entries and its SMTP notification settings. Report names and report
 * info sit in hashtables keyed by report key. The SMTP fields are plain properties, and the port
 * defaults to "25". ReportsNodeKeys names the fields in the comma-separated settings string that
 * ReportsNodeMapper reads and writes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using CookComputing.XmlRpc;


namespace com.garmevan.console.reportsview
{
	public class ReportsNodeKeys
	{
		public const string Host = "Host";
		public const string LoginType = "LoginType";
		public const string Password = "Password";
		public const string Port = "Port";
		public const string TestToAddress = "TestToAddress";
		public const string User = "User";
		public const string Security = "Security";
	}
	
	public class ReportsNode
	{
		/// <summary>
		/// Holds ReportInfo objects, keyed by each one's Key.
		/// </summary>
		private Hashtable infoCollection = new Hashtable();
		/// <summary>
		/// Maps each report key to its display name.
		/// </summary>
		private Hashtable reportNames = new Hashtable();
		
		private string smtpHost;
		private string smtpPort = "25";

        public bool InfoFetched { get; set; }
		
		public string Name { get; set; }
		
		public string SmtpHost {
			get { return smtpHost; }
			set { smtpHost = value; }
		}
		
		public string SmtpPort {
			get { return smtpPort; }
			set { smtpPort = value; }
		}
		
		public string Username { get; set; }
		
		public string Password { get; set; }
		
		public bool Authenticate { get; set; }
		
		public bool UseSSL { get; set; }

		public string[] ReportKeys {
			get { 
				// The keys are copied into a new array, so changing the array does not touch the
				// table. The order follows Hashtable enumeration.
				string[] reportKeys = new string[reportNames.Keys.Count];
				reportNames.Keys.CopyTo(reportKeys, 0);
				return reportKeys;
			}
		}
		
		/// <summary>
		/// This returns the live table itself, so callers can change the node's contents.
		/// </summary>
		public Hashtable ReportInfoCollection {
			get { return infoCollection; }
		}
		
		public Hashtable ReportNames {
			get { return reportNames; }
		}
		
		public bool SmtpSettingsExist {
			get { 
                // The port defaults to "25", so on a fresh node this result depends only on
                // whether a host has been set.
                if (smtpHost != null && !smtpHost.Equals(string.Empty) && smtpPort != null && !smtpPort.Equals(string.Empty))
                {
                    return true;
                }
                else
                {
                    return false;
                }
			}
		}
		
		public void AddReportName(string key, string name)
		{
			// Hashtable.Add throws on a key that is already present. The mapper checks ReportNames
			// first to avoid this.
			reportNames.Add(key, name);
		}
		
		public void RemoveReportName(string key)
		{
			// Removing a key that is not present does nothing.
			reportNames.Remove(key);
		}
		
		public void AddReportInfo(ReportInfo info)
		{
			// A duplicate info.Key throws, as in AddReportName.
			infoCollection.Add(info.Key, info);
		}
	}
}

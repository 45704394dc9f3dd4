/*
 * Converts between a node's XML-RPC variables and a ReportsNode. MapToInfo looks up each incoming
 * key in a static table of handlers and skips keys without one. The handlers split their string on
 * commas that lie outside double quotes, then split each piece on '='. MapToXmlRpcStruct goes the
 * other way and rebuilds only the SMTPsettings string.
 */
using System;
using System.Collections;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using CookComputing.XmlRpc;


namespace com.garmevan.console.reportsview
{
	/*
	 * Maps var as read from WIZServer into a ReportsNode object.
	 * For reference, this is what the server spits out:
	 * 
	 *   *  SMTPNotifications = <K1>"MSSQL-DB Report"=MSSQL-DB Report<K2>"vbox-reports"=vbox-reports
	 *   *  SMTPsettings = Host=,Port=25,User=,Password=,Security=NONE,LoginType=NONE,TestToAddress="" 
	 */
	public class ReportsNodeMapper 
	{
		private delegate void ReportsNodeMapping(string var, ReportsNode node);
		
		private static readonly Hashtable mappers;
		/// <summary>
		/// The regex matches a comma only when an even number of quotes follows it up to the end of
		/// the string, meaning the comma is outside any quoted part. For example, a="x,y",b=1
		/// splits into a="x,y" and b=1.
		/// </summary>
		private static readonly Regex regex = new Regex(",(?=(?:[^\"]*\"[^\"]*\")*(?![^\"]*\"))");
		private static readonly char[] seps = new char[]{'='};
		private static readonly char[] trimchar = new char[]{'\"'};
		
		static ReportsNodeMapper()
		{
			mappers = new Hashtable();
			mappers.Add("SMTPNotifications", new ReportsNodeMapping(OnSmtpNotifications));
			mappers.Add("SMTPsettings", new ReportsNodeMapping(OnSmtpSettings));
		}
		
		/// <summary>
		/// A value on a mapped key is cast to string, so the handler always gets text.
		/// </summary>
		public static void MapToInfo(XmlRpcStruct vars, ReportsNode node)
		{
			foreach(string key in vars.Keys)
			{
				ReportsNodeMapping mapping = (ReportsNodeMapping) mappers[key];
				if (mapping != null)
				{
					string val = (string) vars[key];
					mapping(val, node);
				}
			}
		}
		
		private static void OnSmtpNotifications(string var, ReportsNode node)
		{
			// An empty value, sent when no reports are configured, names no reports.
			if (var.Length == 0)
				return;
			string[] colArray = regex.Split(var);
			foreach(string item in colArray)
			{
				// Splitting on every '=' gives the name as part 0 and the key as part 1. Any
				// further parts are ignored.
				string[] info = item.Trim(trimchar).Split(seps);
				string value = info[0]; // report name
				string key = info[1]; // report key
				// A key that is already present is skipped, so a repeated key keeps its first name
				// and AddReportName never throws here.
				if (node.ReportNames[key] == null)
				{
					node.AddReportName(key, value);
				}
			}
		}
		
		private static void OnSmtpSettings(string var, ReportsNode node)
		{
            string[] colArray = regex.Split(var);
            foreach (string item in colArray)
            {
                // Trimming removes quotes only at the item's ends, so for TestToAddress="" the
                // value keeps one quote. Only the first '=' separates, so a value may hold '='.
                string[] info = item.Trim(trimchar).Split(seps, 2);
                    string key = info[0];
                    string value = info[1];
                    // Keys that match none of these branches, such as TestToAddress, are ignored.
                    // Each recognised key overwrites the node's current value.
                    if (key.Equals(ReportsNodeKeys.Host))
                    {
                        node.SmtpHost = value;
                    }
                    else if (key.Equals(ReportsNodeKeys.Port))
                    {
                        node.SmtpPort = value;
                    }
                    else if (key.Equals(ReportsNodeKeys.User))
                    {
                        node.Username = value;
                    }
                    else if (key.Equals(ReportsNodeKeys.Password))
                    {
                        node.Password = value;
                    }
                    else if (key.Equals(ReportsNodeKeys.LoginType))
                    {
                        // "LOGIN" sets Authenticate; any other type clears it.
                        node.Authenticate = value.Equals("LOGIN");
                    }
                    else if (key.Equals(ReportsNodeKeys.Security))
                    {
                        // "TLS" sets UseSSL, and any other value, such as "NONE", clears it.
                        node.UseSSL = value.Equals("TLS");
                    }
            }
		}
		
		/// <summary>
		/// The output uses the same order and key names as the server string. For example, host
		/// "mail" with other fields at their defaults gives
		/// Host=mail,Port=25,Security=NONE,LoginType=NONE,User=,Password=,TestToAddress=
		/// </summary>
		public static XmlRpcStruct MapToXmlRpcStruct(ReportsNode node)
		{
			StringBuilder sb = new StringBuilder(256);
			// A null property appends nothing, so it is written as an empty value.
			sb.Append(ReportsNodeKeys.Host).Append('=').Append(node.SmtpHost).Append(',');
			sb.Append(ReportsNodeKeys.Port).Append('=').Append(node.SmtpPort).Append(',');
			sb.Append(ReportsNodeKeys.Security).Append('=').Append(node.UseSSL ? "TLS" : "NONE").Append(',');
			sb.Append(ReportsNodeKeys.LoginType).Append('=').Append(node.Authenticate ? "LOGIN" : "NONE").Append(',');
			sb.Append(ReportsNodeKeys.User).Append('=').Append(node.Username).Append(',');
			sb.Append(ReportsNodeKeys.Password).Append('=').Append(node.Password).Append(',');
			// TestToAddress is always written empty, because the node stores no test address.
			sb.Append(ReportsNodeKeys.TestToAddress).Append('=');
			
			XmlRpcStruct xmlRpcStruct = new XmlRpcStruct();
			xmlRpcStruct.Add("SMTPsettings", sb.ToString());
			
			return xmlRpcStruct;
		}
	}
}

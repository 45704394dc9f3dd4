using com.garmevan.console.common;
using System;
using System.Collections.Generic;
using System.Text;

namespace com.garmevan.REST {
	public static class ReportHelper {
		//lock to allow only one call at a time
		private static object _showReportLock= new object();






		public static void ShowReport(AccountServerInfo accountServerInfo, string reportName)
		{
			ShowReport(accountServerInfo, reportName, null);
		}
		public static void ShowReport(AccountServerInfo accountServerInfo, string reportName, string queryStringPreamble)
		{
			// Serializes report opening so that concurrent calls each get their own once-off
			// session in turn.
			lock (_showReportLock)
			{
				// Report opening requires an account server that supports tenants.
				if (!accountServerInfo.IsTenantsSupported)
				{
					throw new System.NotSupportedException("Please upgrade your Storage Platform to the latest version.");
				}


				// We will now send a session key to the REST service side before showing the report
				var reportUrl = accountServerInfo.ReportBaseUrl + reportName;

				var queryString = new System.Text.StringBuilder();
				queryString.Append("?");
				if (!string.IsNullOrEmpty(queryStringPreamble))
				{
					queryString.Append(queryStringPreamble);
					// Adds the separator so that Session is joined as a separate parameter after
					// the preamble.
					if (!queryStringPreamble.EndsWith("&")) queryString.Append("&");
				}

				var sysService = new AsSystemServiceApi(accountServerInfo);
				// Get a new onceoff session to create our report with
				var dto = sysService.GetOnceOffSession(new Dictionary<string, string>());
				queryString.Append("Session=");
				queryString.Append(Uri.EscapeDataString(dto.Session));
				Utils.OpenInBrowser(reportUrl + queryString);
			}
		}
	}
}

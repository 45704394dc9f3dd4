/*
 * Loads a report template by name from the report endpoint and checks report parameters.
 * GetReportTemplate expects exactly one matching report and builds the template from its XML
 * configuration. ValidateParams pulls the group path and account name out of the parameters. When
 * the group path is not a GUID, it asks the group service over XML-RPC which of the listed users
 * belong to that group.
 */
using System.Collections.Generic;
using com.garmevan.console.common;
using System;
using com.garmevan.rpc;
using ReportServerInterop;
using System.Linq;
using com.garmevan.REST.Structs;
using System.Net.Http;

namespace com.garmevan.REST
{
	public class AsReportApi : Base
	{
		public AsReportApi(ServerInfo accountServer)
			: base(accountServer) { }
		protected override string ApiRoot { get { return @"api/Report/reports"; } }


		/// <summary>
		/// Returns the template of the named report.
		/// </summary>
		/// <param name="reportName"></param>
		/// <returns></returns>
		public ReportTemplate GetReportTemplate(string reportName)
		{
			var url = RequestUri + "?$filter=Name eq '" + reportName?.Replace("'", "''") + "'";
			var reportDtos = DoApiCall<dtoReport[]>(url);

			// Zero matches and several matches both end in "Report not found".
			if (reportDtos.Length == 1)
			{
				// Parameters are parsed from the report's Configuration XML and copied one by one
				// into the template. Name takes the requested name, not the server's.
				var parameters = ReportParams.ParseFromXml(reportDtos[0].Configuration);
				var reportTemplate = new ReportTemplate
				{
					Category = reportDtos[0].Category,
					Desc = reportDtos[0].Description,
					Name = reportName
				};

				foreach (ReportParam parameter in parameters)
					reportTemplate.AddParam(parameter);

				return reportTemplate;
			}

			throw new ApplicationException("Report not found");
		}

		/// <summary>
		/// Validates report parameters - only groupPath and accountName will be validated.
		/// </summary>
		/// <param name="parameters"></param>
		public void ValidateParams(ReportParams parameters)
		{
			if(parameters == null || parameters.Count == 0)
				return;

			string groupPath = null;
			string accountName = null;
			bool checkAccountName =false;
			foreach (ReportParam parameter in parameters)
			{
				// GROUPNAME and GROUPPATH both feed groupPath, so when both appear the later one
				// wins.
				switch (parameter.Alias)
				{
					case "GROUPNAME":
					case "GROUPPATH":
						groupPath = parameter.Value;
						break;
					case "ACCOUNTNAME":
						accountName = parameter.Value;
						checkAccountName = true;
						break;
				}
			}

			var AccountUsers = new List<string>();
			// A blank account name sends an empty user list, yet checkAccountName stays true if
			// the alias was present.
			if (!string.IsNullOrWhiteSpace(accountName))
			{
				AccountUsers.Add(accountName);
			}
				

			
			Guid guid;
			// Group paths that parse as a GUID skip the check entirely.
			if (groupPath != null && !(Guid.TryParse(groupPath, out guid)))
			{
				var o_nsgroup = new NSGroupXmlRpc(this.Server.UserName, this.Server.Password);
				o_nsgroup.Url = this.Server.Url;
				var rpc = (NSGroupXmlRpc)o_nsgroup;
				var accountUserCheckResult = rpc.checkUsers(groupPath, AccountUsers.ToArray(), string.Empty);

				Version version = new Version(Server.Version);
				// Throws only on server versions above 22.10, when an account name alias was given
				// and the check returned nothing. For example, 22.10 itself and 22.9 never throw
				// here, while 22.10.1 can.
				if (checkAccountName && version > new Version(22, 10) && accountUserCheckResult.Length < 1)
				{
					throw new Exception("Account Name is not valid");
				}
			}
		}
	}
}

/*
 * Fetches an account's name, group and backup times through the OData Accounts feed. It filters by
 * GUID, expands Backups down to BackupTime only, and returns null on any non-200 response.
 */
using System.Net;
using com.garmevan.console.common;
using System;
using com.garmevan.REST.Structs;
using System.Net.Http;

namespace com.garmevan.REST
{
	public class AsODataAccountsApi : Base
	{
		public AsODataAccountsApi(ServerInfo accountServer)
			: base(accountServer) { }
		protected override string ApiRoot { get { return @"api/odata"; } }

		public BackupInfo GetLastBackupData(string accountGuid)
		{
			var url = RequestUri + "Accounts?$filter=Guid eq '"+accountGuid?.Replace("'", "''")+"'"
			          +"&$select=Guid,AccountName,BackupGroup"
			          +"&$expand=Backups($select=BackupTime)";
			Method = "GET";
			// The GUID is passed on only when the server is an AccountServerInfo with a non-empty
			// proxy URL; otherwise an empty string is sent.
			using (var answer = DoApiCallAndGetResponse(url, accountGuid: string.IsNullOrEmpty((Server as AccountServerInfo)?.ProxyUrl) ? string.Empty : accountGuid))
			{
				return answer.StatusCode == HttpStatusCode.OK
					? Deserialize<BackupInfo>(answer.GetResponseStream(), false)
					: null;
			}
		}
	}
}

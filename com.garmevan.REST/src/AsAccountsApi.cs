/*
 * Looks up backup accounts through OData query strings on the backup accounts endpoint: by GUID
 * for a numeric id, by GUID or name for a group-path-plus-name string, and by substring for search
 * rows. Each path lookup makes two calls: first the account, then its group, reached by swapping
 * accounts for groups in the request URI. Every lookup sets Method before calling.
 * PatchBackupAccount serializes its body before the call.
 */
using com.garmevan.console.common;
using com.garmevan.REST.Structs;
using System;
using System.Net.Http;

namespace com.garmevan.REST
{
	public class AsAccountsApi : Base
	{
		public AsAccountsApi(ServerInfo accountServer)
			: base(accountServer) { }
		protected override string ApiRoot { get { return @"api/backup/accounts"; } }
		public int GetAccountId(string accountGuid)
		{
			Method = "GET";
			// Single quotes are doubled so the value stays inside the OData string literal, e.g.
			// O'Neil becomes O''Neil. A null GUID yields an empty literal.
			string url = RequestUri + "?$filter=Guid eq '" + accountGuid?.Replace("'", "''") + "'&$select=Id";
			dtoBackupAccountId[] answer = DoApiCall<dtoBackupAccountId[]>(url);
			// Zero matches and several matches both end in the exception.
			if (answer.Length == 1)
				return answer[0].Id;
			throw new ApplicationException("Account not found");
		}

		public string GetAccountPath(Guid accountGuid)
		{
			Method = "GET";
			string url = RequestUri + string.Format("?$filter=Guid eq '{0}'&$select=Name,BackupGroupId", accountGuid);
			dtoBackupAccountName[] answer = DoApiCall<dtoBackupAccountName[]>(url);
			if (answer.Length == 1)
			{
				// The groups URI comes from text replacement on the accounts URI, so
				// .../api/backup/accounts/ becomes .../api/backup/groups/.
				url = RequestUri.Replace(@"accounts", @"groups") + string.Format("?$filter=Id eq {0}&$select=GroupPath", answer[0].BackupGroupId);
				dtoBackupGroupPath[] groupAnswer = DoApiCall<dtoBackupGroupPath[]>(url);
				if (groupAnswer.Length == 1)
					return groupAnswer[0].GroupPath + @"\" + answer[0].Name;
			}
			throw new ApplicationException("Account not found");
		}

		public string GetAccountPath(string accountName)
		{
			Method = "GET";
			// The name is quote-escaped like the GUID string in GetAccountId. The Guid overload
			// needs no escaping because a formatted Guid has no quotes.
			string url = RequestUri + "?$filter=Name eq '" + accountName?.Replace("'", "''") + "'&$select=Name,BackupGroupId";
			dtoBackupAccountName[] answer = DoApiCall<dtoBackupAccountName[]>(url);
			if (answer.Length == 1)
			{
				url = RequestUri.Replace(@"accounts", @"groups") + string.Format("?$filter=Id eq {0}&$select=GroupPath", answer[0].BackupGroupId);
				dtoBackupGroupPath[] groupAnswer = DoApiCall<dtoBackupGroupPath[]> (url);
				if (groupAnswer.Length == 1)
					return groupAnswer[0].GroupPath + @"\" + answer[0].Name;
			}
			throw new ApplicationException("Account not found");
		}

		public dtoGroupAccountPath[] AccountSearch(string searchString, int topRows)
		{
			Method = "GET";
			// Rewrites the path to the OData Accounts feed, which returns rows wrapped in an
			// ODataResponse whose Value array is handed back. The invariant conversion keeps $top
			// as plain digits.
			var url = RequestUri.Replace("/backup/accounts", "/odata/Accounts")
					+ "?$select=AccountName,BackupGroup&$orderby=BackupGroup,AccountName&$top="
					+ Conversion.ToInvariantString(topRows)
					+ "&$filter=contains(AccountName,'" + searchString?.Replace("'", "''") + "')";
			var answer = DoApiCall<ODataResponse<dtoGroupAccountPath>>(url);
			return answer.Value;
		}


		protected class dtoBackupAccountId
		{
			public int Id { get; set; }
		}

		protected class dtoBackupAccountName
		{
			public string Name { get; set; }
			public int BackupGroupId { get; set; }
		}

		protected class dtoBackupGroupPath
		{
			public string GroupPath { get; set; }
		}


		public dtoBackupAccountUpdate PatchBackupAccount(int accountId, dtoBackupAccountUpdate settings)
		{
			Method = "PATCH";
			Serialize(settings);
			var url = RequestUri + Conversion.ToInvariantString(accountId);
			return DoApiCall<dtoBackupAccountUpdate>(url);
		}
		/// <summary>
		/// Maps the array that OData collection answers carry under their value field; other
		/// envelope fields are dropped.
		/// </summary>
		public class ODataResponse<T>
		{
			public T[] Value { get; set; }
		}
	}
}

/*
 * Reads and changes backup groups under the backup groups endpoint: storage pools, retention
 * settings, account undelete, path search, and PATCH updates to level and product. Calls that send
 * a body serialize it before DoApiCall. URLs are built by appending the group id to the root.
 */
using System.Collections.Generic;
using System.Net;
using com.garmevan.console.common;
using com.garmevan.REST.Structs;
using System;

namespace com.garmevan.REST
{
	public class AsGroupsApi : Base
	{
		public AsGroupsApi(ServerInfo accountServer)
			: base(accountServer) { }
		protected override string ApiRoot { get { return @"api/backup/groups"; } }

		public IEnumerable<StoragePoolAvailable> GetStoragePoolsForGroup(int groupId)
		{
			string url = RequestUri + groupId + "/pools?$orderby=Name";
			return DoApiCall<IEnumerable<StoragePoolAvailable>>(url);
		}

		public dtoRetentionSettings GetRetentionSettingsForGroup(int groupId)
		{
			Method = "GET";
			string url = RequestUri + groupId + "/retention";
			return DoApiCall<dtoRetentionSettings>(url);
		}

		public bool UnDeleteAccounts(int groupId)
		{
			Method = "PATCH";
			string url = RequestUri + Conversion.ToInvariantString(groupId) + "/undelete/accounts";
			// Only a 200 status counts as success, and the response is disposed once it has been
			// read.
			using (var answer = DoApiCallAndGetResponse(url))
			{
				return answer.StatusCode == HttpStatusCode.OK;
			}
		}

		public dtoGroupPath[] GroupSearch(string searchString, int topRows)
		{
			// A blank or null search returns null without any request, so callers must handle null
			// as well as an empty array.
			if(string.IsNullOrWhiteSpace(searchString))
				return null;
			Method = "GET";
			var url = RequestUri.TrimEnd('/')
					+ "?$select=GroupPath&$orderby=GroupPath&$top="
					+ Conversion.ToInvariantString(topRows)
					+ "&$filter=contains(GroupPath,'" + searchString.Replace("'", "''") + "') and GroupType eq 'AdminGroup'";
			return DoApiCall<dtoGroupPath[]>(url);
		}

		public dtoRetentionSettings PutRetentionSettingsForGroup(string groupId, dtoRetentionSettings settings)
		{
			// groupId is a string here and is appended as given.
			Method = "Put";
			Serialize(settings);
			string url = RequestUri + groupId + "/retention";
			return DoApiCall<dtoRetentionSettings>(url);
		}


		/// <summary>
		/// Updates the group level.
		/// </summary>
		/// <param name="groupId"></param>
		/// <param name="groupLevel">USE NULL TO REMOVE THE LEVEL!</param>
		public void PatchGroupLevel(int groupId, int? groupLevel)
		{
			Method = "PATCH";
			var settings = new dtoBackupGroupUpdate
			{
				LevelId = groupLevel == 0 ? null : groupLevel
			};
			Serialize(settings);
			string url = RequestUri + groupId;
			DoApiCall(url);
		}

		public void PatchBaseProduct(int groupId, int productId)
		{
			Method = "PATCH";
			var settings = new dtoBackupGroupUpdate
			{
				LevelId = 5,
				ProductId = productId
			};
			Serialize(settings);
			string url = RequestUri + groupId;
			DoApiCall(url);
		}
	}
}

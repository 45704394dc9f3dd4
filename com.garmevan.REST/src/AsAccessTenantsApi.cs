/*
 * Fetches the tenant list from the access tenants endpoint and returns it as records that can each
 * hold their own child tenants.
 */
using System.Collections.Generic;
using com.garmevan.console.common;

namespace com.garmevan.REST
{
	public class AsAccessTenantsApi : Base
	{
		public AsAccessTenantsApi(ServerInfo accountServer)
			: base(accountServer) { }
		protected override string ApiRoot {get { return @"api/access/tenants"; } }

		public IEnumerable<DtoTenantGet> GetTenants()
		{
			string url = RequestUri;
			return DoApiCall<IEnumerable<DtoTenantGet>>(url);
		}

		public class DtoTenantGet
		{
			public int Id { get; set; }
			public string Name { get; set; }
			public string BaseUrl { get; set; }
			public bool ImsEnabled { get; set; }
			/// <summary>
			/// Children uses the same type, so the result is a tree whose depth the server decides.
			/// </summary>
			public IEnumerable<DtoTenantGet> Children { get; set; }
		}
	}
}

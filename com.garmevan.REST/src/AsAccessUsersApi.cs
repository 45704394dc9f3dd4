/*
 * Changes a user's tenant with a PUT to the users endpoint. The DTO is serialized as the body, and
 * the content is cleared afterwards even when the call throws.
 */
using com.garmevan.console.common;
using com.garmevan.REST.Structs;
using Newtonsoft.Json;

namespace com.garmevan.REST
{
	public class AsAccessUsersApi : Base
	{
		public AsAccessUsersApi(ServerInfo accountServer)
			: base(accountServer) { }

		protected override string ApiRoot { get { return @"api/access/users"; } }

		public void EditUser(int userId, DtoEditUser dto)
		{
			var url = $"{RequestUri}{userId}";
			Method = "PUT";
			Serialize(dto);
			try
			{
				DoApiCall(url);
			}
			finally
			{
				// This runs in finally so that the serialized body is not left on this instance
				// for a later call.
				ClearContent();
			}
		}
		

		public class DtoEditUser
		{
			public int? TenantId { get; set; }
		}
	}
}

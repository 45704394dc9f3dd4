/*
 * Creates a log session, reads current sessions and touches the session to keep it alive, with
 * ProxyViaAs turned off at construction. Responses are copied into a memory stream before being
 * deserialized.
 */
using com.garmevan.console.common;
using com.garmevan.REST.Structs;
using Newtonsoft.Json;
using System.IO;
using System.Net.Http;

namespace com.garmevan.REST
{
	public class AsSessionApi : Base
	{
		public AsSessionApi(ServerInfo server)
			: base(server) { ProxyViaAs = false; }


		public string CreateLogSession()
		{
			Method = "POST";
			// Builds the URL from the active account server's URL rather than RequestUri. For the
			// two node types listed it adds this server's address as &server=host:port.
			var url = AccountServerManager.Instance.ActiveServer.Url + "/api/logs/session?type=log";

			if (Server.Type == NodeType.ObSPSOP || Server.Type == NodeType.ObSPAdmin)
				url += "&server=" + Server.Ip + ":" + Server.Port;
			using (var answer = DoApiCallAndGetResponse(url))
			{
				HttpSession session;
				using (Stream stream = answer.GetResponseStream())
				using (MemoryStream memStream = new MemoryStream())
				{
					CopyTo(stream, memStream, answer.ContentLength);
					session = Deserialize<HttpSession>(memStream);
				}

				// Yields null when the body deserializes to null.
				return session?.Session;
			}
		}

		public HttpSession GetCurrentSessions()
		{
			Method = "GET";
			var url = RequestUri + "sessions";
			using (var answer = DoApiCallAndGetResponse(url))
			{
				using (Stream stream = answer.GetResponseStream())
				using (MemoryStream memStream = new MemoryStream())
				{
					CopyTo(stream, memStream, answer.ContentLength);
					return Deserialize<HttpSession>(memStream);
				} 
			}
		}
		
		public void TouchSession()
		{
			Method = "PATCH";
			var url = RequestUri + "sessions";
			// A PATCH with no body on the sessions path.
			DoApiCall(url);
		}
	}
}

/*
 * Requests a remote tunnel session for one account by POSTing to the server's session path. It
 * copies the response body into memory and deserializes it into a tunnel session.
 */
using com.garmevan.console.common;
using com.garmevan.REST.Structs;
using System.IO;
using System.Net.Http;

namespace com.garmevan.REST
{
	public class SpServerApi : Base
	{
		public SpServerApi(ServerInfo server) : base(server) { }
		protected override string ApiRoot { get { return @"sys/server"; } }
		
		public HttpTunnelSession GetTunnelSession(string accountGuid)
		{
			Method = "POST";
			// The account GUID is appended to the query as given.
			var url = RequestUri + "session?type=RemoteTunnel&account=" + accountGuid;
			using (var answer = DoApiCallAndGetResponse(url))
			{
				HttpTunnelSession session;
				using (Stream stream = answer.GetResponseStream())
				using (MemoryStream memStream = new MemoryStream())
				{
					CopyTo(stream, memStream, answer.ContentLength);
					session = Deserialize<HttpTunnelSession>(memStream);
				}

				return session;
			}
		}
	}
}

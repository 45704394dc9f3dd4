/*
 * Asks a search portal for a web app URL by POSTing to its webapps endpoint, with the group name
 * and GUID in the query and the session in a header. It returns the response body read as text.
 * Requests use HttpWebRequest with redirects off and certificate checks routed to
 * OpenSSLCerts.IsCertificateValid.
 */
using System.Net;
using System.IO;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json;
using com.garmevan.ssl;
using com.garmevan.console.common;
using System;

namespace com.garmevan.REST
{
	public class WebAppsServiceApi : IWebAppsServiceApi
	{
		private readonly string searchPortalUrl;

		public WebAppsServiceApi(string searchUrl)
		{
			this.searchPortalUrl = searchUrl;
		}

		public string GetSearchPortalUrl(string endpoint, string session, string groupName, string groupGuid)
		{
			// The group name and GUID are inserted into the query as given.
			var url = $"{searchPortalUrl}/api/webapps/{endpoint}" +
				$"?groupName={groupName}" +
				$"&groupGuid={groupGuid}";

			var response = CreateRequestTo(uri: url, method: "POST",
											headers: new Dictionary<string, string>
											{
												{ "session", session }
											}).Result;

			return ReadStream(response.GetResponseStream());
		}

		private string ReadStream(Stream stream)
		{
			using (StreamReader reader = new StreamReader(stream))
			{
				return reader.ReadToEnd();
			}
		}
		private async Task<HttpWebResponse> CreateRequestTo(string uri, string method = "GET", IDictionary<string, string> headers = null, string body = null)
		{
			var request = WebRequest.Create(uri) as HttpWebRequest;
			request.Method = method;
			// With redirects off, a redirect answer comes back as the response instead of being
			// followed.
			request.AllowAutoRedirect = false;
			// Content-Type must go through the property, because HttpWebRequest rejects it in
			// Headers.Add. All other keys go into Headers.
			headers?.ForEach((kv) =>
			{
				switch (kv.Key)
				{
					case "Content-Type":
						request.ContentType = kv.Value;
						break;
					default:
						request.Headers.Add(kv.Key, kv.Value);
						break;
				}
			});
			// A string body is written as a JSON string, quotes included.
			if (body != null)
				Serialize(body, request.GetRequestStream());

			request.ServerCertificateValidationCallback += OpenSSLCerts.IsCertificateValid;

			var response = await request.GetResponseAsync() as HttpWebResponse;
			return response;
		}
		protected void Serialize<T>(T value, Stream stream)
		{
			// Flush moves the output into the stream. The writer is not disposed, so the request
			// stream stays open.
			var streamWriter = new StreamWriter(stream);
			var jsonWriter = new JsonSerializer();
			jsonWriter.Serialize(streamWriter, value);
			streamWriter.Flush();
		}
	}
}

/*
 * Talks to a login endpoint given as a full URL instead of a server. It posts a form-encoded
 * username and password, optionally with tenant and redirect parameters. It also asks which login
 * route applies to a user. Both calls add version=2 to the query and pass false as the third
 * DoApiCall argument. Route answers are mapped from snake_case JSON names and returned through the
 * ILoginRouteResponse interface.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using com.garmevan.console.common;
using Newtonsoft.Json;

namespace com.garmevan.REST
{
	public class AsAuthLoginApi : Base
	{
		string _loginApiUrl;
		public AsAuthLoginApi(System.Uri loginApiUrl)
		{
			_loginApiUrl = loginApiUrl.ToString();
		}
		/// <summary>
		/// Overriding the URL hook makes every request use the stored login URL instead of a
		/// server-based address.
		/// </summary>
		protected override string GetRequestUrl()
		{
			return _loginApiUrl;
		}

		public AuthLoginPostResponse Post(string tenantUrl = null, string redirectUrl = null, string email = null, string password = null)
		{
			Method = "POST";
			using (var stream = new MemoryStream())
			{
				StreamWriter writer = new StreamWriter(stream);
				List<KeyValuePair<string, string>> credentials = new List<KeyValuePair<string, string>>{ new KeyValuePair<string,string>("username", email),
					new KeyValuePair<string,string>("password", password)};
				
				string url = _loginApiUrl + (_loginApiUrl.Contains("?") ? "&" : "?") + "version=2";
				if (!string.IsNullOrWhiteSpace(tenantUrl))
				{
					// Only the redirect URL is URL-encoded here. Both parameters are left out when
					// the tenant is blank.
					url += "&tenant=" + (tenantUrl ?? string.Empty) + "&redirect_uri=" + (WebUtility.UrlEncode(redirectUrl) ?? string.Empty);
				}
				// Form-encodes the pairs into text such as username=a%40b.com&password=x. Flush
				// pushes the writer's buffer into the stream, and resetting the position lets
				// SetContent read from the start.
				writer.WriteAsync(new FormUrlEncodedContent(credentials).ReadAsStringAsync().Result);
				writer.Flush();
				stream.Position = 0;
				SetContent(stream, "application/x-www-form-urlencoded");

				var response = DoApiCall<AuthLoginPostResponse>(url, null, false);
				return response;
			}
		}

		public List<ILoginRouteResponse> GetLoginRoute(string username)
		{
			Method = "GET";

			// Unlike Post, this always starts the query with ?version=2 and encodes the user name.
			string url = _loginApiUrl + "?version=2" + "&user=" + Utils.UrlEncode(username);
			var response = DoApiCall<List<LoginRouteResponse>>(url, null, false);
			return response.Cast<ILoginRouteResponse>().ToList();
		}

		public class LoginRouteResponse : ILoginRouteResponse
		{
			[JsonProperty(PropertyName = "prompt_label")]
			public string PromptLabel { get; set; }

			[JsonProperty(PropertyName = "tenant_base_url")]
			public string TenantBaseUrl { get; set; }

			[JsonProperty(PropertyName = "tenant_name")]
			public string TenantName { get; set; }

			[JsonProperty(PropertyName = "password_required")]
			public bool PasswordRequired { get; set; }

			[JsonProperty(PropertyName = "auth_mode")]
			public string AuthModeValue { get; set; }

			[JsonIgnore]
			public AuthMode AuthMode { get { return AuthModeParser.Parse(AuthModeValue); } }

			[JsonProperty(PropertyName = "auth0_domain")]
			public string Auth0Domain { get; set; }

			[JsonProperty(PropertyName = "auth0_client_id")]
			public string Auth0ClientId { get; set; }

			[JsonProperty(PropertyName = "auth0_audience")]
			public string Auth0Audience { get; set; }
		}
	}
}

/*
 * Exchanges a once-off session id for an auth token with a GET. It uses the token URL given at
 * construction, which the override returns in place of a server-based address.
 */
using com.garmevan.console.common;
using System;
using System.Net.Http;

namespace com.garmevan.REST
{
	public class AsAuthTokenApi : Base
	{
		private string _tokenApiUrl;
		public AsAuthTokenApi(string tokenApiUrl)
		{
			_tokenApiUrl = tokenApiUrl;
		}
		protected override string GetRequestUrl()
		{
			return _tokenApiUrl;
		}
		public AuthTokenGetResponse GetTokenFromOnceOffSession(string onceOffSessionId)
		{
			Method = "GET";
			var response = DoApiCall<AuthTokenGetResponse>(RequestUri + "?onceoff-session-id=" + Uri.EscapeDataString(onceOffSessionId));
			return response;
		}
	}
}

using Newtonsoft.Json;

namespace com.garmevan.REST
{
    /// <summary>
    /// Answer of a password sign-in posted to a login route.
    /// </summary>
    public class AuthLoginPostResponse
    {
        [JsonProperty(PropertyName = "access_token")]
        public string AccessToken { get; set; }

        [JsonProperty(PropertyName = "redirect_uri")]
        public string RedirectUri { get; set; }
    }
}

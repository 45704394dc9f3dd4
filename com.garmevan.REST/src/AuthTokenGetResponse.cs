using Newtonsoft.Json;

namespace com.garmevan.REST
{
    /// <summary>
    /// Answer of auth/token: the bearer token exchanged for a once-off session.
    /// </summary>
    public class AuthTokenGetResponse
    {
        [JsonProperty(PropertyName = "access_token")]
        public string AccessToken { get; set; }
    }
}

/*
 * Maps the token endpoint's JSON fields access_token, refresh_token and client_id onto properties
 * through Newtonsoft.Json attributes.
 */
using Newtonsoft.Json;

namespace Dalsalix.Zalvalor.Infrastructure
{
    public class TokenResponse
    {
        [JsonProperty("access_token")]
        public string AccessToken { get; set; }
        [JsonProperty("refresh_token")]
        public string RefreshToken { get; set; }
        [JsonProperty("client_id")]
        public string ClientId { get; set; }
    }
}

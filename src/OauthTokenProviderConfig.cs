/*
 * Settings for obtaining OAuth tokens: a config key, credentials, the access and refresh token
 * keys, and the request origin.
 */
namespace Dalsalix.Zalvalor.Infrastructure
{
    public class OauthTokenProviderConfig
    {
        public string ConfigKey { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public string AccessTokenKey { get; set; }
        public string RefreshTokenKey { get; set; }
        public string RequestOrigin { get; set; }
    }
}

/*
 * Fetches access tokens from a token endpoint using stored configurations; Configure must register
 * a configuration before GetAccessToken is called with that configuration's key.
 */
namespace Dalsalix.Zalvalor.Infrastructure
{
    using System.Threading.Tasks;
    using Dalsalix.AppSuite.Logger;

    public interface IOauthTokenProvider
    {
        /// <summary>
        /// Get new access token for anonymous usage for the provided configuration key.
        /// </summary>
        Task<string> GetAccessToken(string configKey);

        /// <summary>
        /// Configure the token provider with tokenEndpoint url, username, password and configkey.
        /// </summary>
        void Configure(OauthTokenProviderConfig config);
    }
}

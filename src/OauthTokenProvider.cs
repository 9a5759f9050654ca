/*
 * Obtains OAuth access tokens from the configured token endpoint and caches them in the key store.
 * Configure saves a credential set as JSON under its ConfigKey and clears any tokens cached for
 * it; GetAccessToken must come after it, since it looks that JSON up by key. A cached access token
 * is returned directly; otherwise a refresh-token response is read from the store or obtained by a
 * password grant, then exchanged through a refresh-token grant for a new access token. Both tokens
 * are cached with expiries one minute shorter than the configured lifetimes.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Dalsalix.Zalvalor.Infrastructure
{
    public class OauthTokenProvider : IOauthTokenProvider
    {
        private readonly IKeyStore keyStore;
        private readonly IAppSettings appSettings;

        public OauthTokenProvider(IAppSettings appSettings, IKeyStore keyStore)
        {
            this.keyStore = keyStore;
            this.appSettings = appSettings;
        }

        /// <summary>
        /// Clearing both token keys means tokens cached under earlier credentials are not reused
        /// once the new configuration is written.
        /// </summary>
        public void Configure(OauthTokenProviderConfig config)
        {
            if (this.keyStore.KeyExists(config.ConfigKey))
                this.keyStore.RemoveKey(config.ConfigKey);

            if (this.keyStore.KeyExists(config.AccessTokenKey))
                this.keyStore.RemoveKey(config.AccessTokenKey);

            if (this.keyStore.KeyExists(config.RefreshTokenKey))
                this.keyStore.RemoveKey(config.RefreshTokenKey);

            string configData = JsonConvert.SerializeObject(config);

            this.keyStore.AddKey(config.ConfigKey, configData);
        }

        public async Task<string> GetAccessToken(string configKey)
        {
            // An unconfigured key yields an empty string rather than an exception.
            if (!this.keyStore.KeyExists(configKey))
                return string.Empty;

            var config = JsonConvert.DeserializeObject<OauthTokenProviderConfig>(this.keyStore.GetValue(configKey));

            if (this.keyStore.KeyExists(config.AccessTokenKey))
                return this.keyStore.GetValue(config.AccessTokenKey);

            var tokenResponse = new TokenResponse();

            // The refresh key holds the whole raw token-endpoint response, so it is deserialized
            // to recover both the refresh token and the client id.
            if (this.keyStore.KeyExists(config.RefreshTokenKey))
                tokenResponse = JsonConvert.DeserializeObject<TokenResponse>(this.keyStore.GetValue(config.RefreshTokenKey));
            else
                tokenResponse = await this.AcquireRefreshToken(config.UserName, config.Password, config.RefreshTokenKey, config.RequestOrigin);

            // The client id sent with the refresh grant comes from the stored or newly received
            // password-grant response, not from the configuration.
            return await this.AcquireAccessToken(config.AccessTokenKey, tokenResponse.RefreshToken, config.RequestOrigin, tokenResponse.ClientId);
        }

        private async Task<string> AcquireAccessToken(string accessTokenKey, string refreshToken, string requestOrigin, string clientId)
        {
            var accessToken = string.Empty;
            var content = new Dictionary<string, string>();
            // Refresh-token grant: the form is URL-encoded and posted with an Origin header taken
            // from the configuration.
            content.Add("grant_type", "refresh_token");
            content.Add("refresh_token", refreshToken);
            content.Add("client_id", clientId);

            var request = new FormUrlEncodedContent(content);

            using (var httpClient = new HttpClient())
            {
                httpClient.DefaultRequestHeaders.Accept.Clear();
                httpClient.DefaultRequestHeaders.Add("Origin", requestOrigin);
                var response = await httpClient.PostAsync(this.appSettings.OauthTokenEndPoint, request);

                // A non-success status throws an HttpRequestException here, so nothing is cached
                // and the exception reaches the caller.
                response.EnsureSuccessStatusCode();

                if (response.IsSuccessStatusCode)
                {
                    var responseText = await response.Content.ReadAsStringAsync();

                    var tokenResponse = JsonConvert.DeserializeObject<TokenResponse>(responseText);

                    // Expiry is one minute under the configured lifetime, in seconds: a setting of
                    // 30 minutes gives (30 - 1) * 60 = 1740 seconds.
                    this.keyStore.AddKeyWithExprity(accessTokenKey, tokenResponse.AccessToken, (this.appSettings.AccessTokenExpireTimeSpanInMinute - 1) * 60L);

                    accessToken = tokenResponse.AccessToken;
                }
            }

            return accessToken;
        }

        private async Task<TokenResponse> AcquireRefreshToken(string userName, string password, string refreshTokenKey, string requestOrigin)
        {
            var tokenResponse = new TokenResponse();

            var content = new Dictionary<string, string>();
            // Password grant: the configured user name and password are exchanged for a response
            // that carries the refresh token and client id.
            content.Add("grant_type", "password");
            content.Add("username", userName);
            content.Add("password", password);

            var request = new FormUrlEncodedContent(content);

            using (var httpClient = new HttpClient())
            {
                httpClient.DefaultRequestHeaders.Accept.Clear();
                httpClient.DefaultRequestHeaders.Add("Origin", requestOrigin);
                var response = await httpClient.PostAsync(this.appSettings.OauthTokenEndPoint, request);

                response.EnsureSuccessStatusCode();

                if (response.IsSuccessStatusCode)
                {
                    var responseText = await response.Content.ReadAsStringAsync();

                    tokenResponse = JsonConvert.DeserializeObject<TokenResponse>(responseText);

                    // The raw response text, not the parsed object, is stored so GetAccessToken
                    // can deserialize it later; a 1440-minute setting gives 1439 * 60 = 86340
                    // seconds.
                    this.keyStore.AddKeyWithExprity(refreshTokenKey, responseText, (long) (this.appSettings.RefreshTokenExpireTimeSpanInMinute - 1 ) * 60);
                }
            }

            return tokenResponse;
        }
    }
}

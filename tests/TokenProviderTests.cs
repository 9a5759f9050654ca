/*
 * Tests that OauthTokenProvider logs in once with a password grant and then serves tokens from the
 * key store. A config registered with Configure names the keys where the access and refresh tokens
 * are kept. GetAccessToken looks them up by ConfigKey and goes to the test token endpoint only
 * when a token is missing. The endpoint counts password and refresh grants so the tests can tell
 * how each token was obtained.
 */
using System;
using Xunit;

namespace Dalsalix.Zalvalor.Infrastructure.Tests
{
    public class TokenProviderTests
    {
        [Fact]
        public void GetAccessToken_LogsInOnceThenUsesTheKeyStore()
        {
            var tokenEndpoint = TestServers.Start();
            var keyStore = new KeyStore(RedisClientProvider.GetRedisClient(RedisClientProvider.KEY_STORAGE));
            var provider = new OauthTokenProvider(AppConfig.AppSettings, keyStore);
            var id = Guid.NewGuid().ToString("n");
            var config = new OauthTokenProviderConfig
            {
                ConfigKey = id + ":config", UserName = "mail-service", Password = "secret", AccessTokenKey = id + ":access",
                RefreshTokenKey = id + ":refresh", RequestOrigin = "http://localhost"
            };
            provider.Configure(config);
            // The counters are read before the calls and compared as differences, since the
            // endpoint may already have served other tests.
            var passwordGrants = tokenEndpoint.PasswordGrants;
            var refreshGrants = tokenEndpoint.RefreshGrants;

            var first = provider.GetAccessToken(config.ConfigKey).Result;
            Assert.False(string.IsNullOrEmpty(first));
            // The first call makes one password grant and one refresh grant.
            Assert.Equal(passwordGrants + 1, tokenEndpoint.PasswordGrants);
            Assert.Equal(refreshGrants + 1, tokenEndpoint.RefreshGrants);

            // While the access key exists the cached token comes back and no new grant is made.
            Assert.Equal(first, provider.GetAccessToken(config.ConfigKey).Result);
            Assert.Equal(refreshGrants + 1, tokenEndpoint.RefreshGrants);

            // Deleting only the access token makes the next call renew with the stored refresh
            // token; no second password login happens.
            keyStore.RemoveKey(config.AccessTokenKey);
            var renewed = provider.GetAccessToken(config.ConfigKey).Result;
            Assert.NotEqual(first, renewed);
            Assert.Equal(passwordGrants + 1, tokenEndpoint.PasswordGrants);
            Assert.Equal(refreshGrants + 2, tokenEndpoint.RefreshGrants);

            // A config key that was never configured yields an empty string, not an exception.
            Assert.Equal(string.Empty, provider.GetAccessToken(id + ":unknown").Result);
        }

        [Fact]
        public void GetAccessToken_RefusedLogin_ThrowsAndCachesNothing()
        {
            TestServers.Start();
            var keyStore = new KeyStore(RedisClientProvider.GetRedisClient(RedisClientProvider.KEY_STORAGE));
            var provider = new OauthTokenProvider(AppConfig.AppSettings, keyStore);
            var id = Guid.NewGuid().ToString("n");
            provider.Configure(new OauthTokenProviderConfig
            {
                ConfigKey = id + ":config", UserName = string.Empty, AccessTokenKey = id + ":access", RefreshTokenKey = id + ":refresh", RequestOrigin = "http://localhost"
            });

            // Reading Result on the failed task wraps the HTTP error in an AggregateException.
            var error = Assert.Throws<AggregateException>(() => provider.GetAccessToken(id + ":config").Result);

            Assert.IsType<System.Net.Http.HttpRequestException>(error.InnerException);
            // A refused login leaves neither token key in the store.
            Assert.False(keyStore.KeyExists(id + ":refresh"));
            Assert.False(keyStore.KeyExists(id + ":access"));
        }
    }
}

/*
 * Tests token and two-factor helpers and the loaded application settings. The access-token tests
 * decode the generated JWT with the Jose library and check its claims against AppSettings. The
 * two-factor tests round-trip the serialized info and sample the random code. The remaining tests
 * pin the hash format and the configured setting values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dalsalix.AppSuite.DataDefination.Core.PrimaryEntities;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Dalsalix.Zalvalor.Infrastructure.Tests
{
    public class TokenTests
    {
        [Fact]
        public void GenerateAccessToken_SignsTheClaimsWithTheSettingsKey()
        {
            var settings = AppConfig.AppSettings;
            var token = new OauthAccessTokenGenerator(settings).GenerateAccessToken(new TokenInfo
            {
                TenantId = "t1", SiteId = "s1", UserId = "u1", UserName = "ann", Roles = new[] { "admin", "appuser" }, Email = "ann@example.org"
            });

            // The signing key is stored Base64Url-encoded and must be decoded to bytes before the
            // HS256 check.
            var payload = JObject.Parse(Jose.JWT.Decode(token, Jose.Base64Url.Decode(settings.TokenSigningKey), Jose.JwsAlgorithm.HS256));

            Assert.Equal(settings.TokenIssuer, (string)payload["iss"]);
            // The audience claim holds every allowed audience as an array.
            Assert.Equal(settings.AllowedAudiences, payload["aud"].ToObject<string[]>());
            Assert.Equal("t1", (string)payload["tenant_id"]);
            Assert.Equal(new[] { "admin", "appuser" }, payload["role"].ToObject<string[]>());
            Assert.Equal("ann@example.org", (string)payload["email"]);
            // The expiry must lie more than nine hours ahead of the current time.
            Assert.True(long.Parse((string)payload["exp"]) > DateTimeOffset.UtcNow.AddHours(9).ToUnixTimeSeconds());
            Assert.Throws<Jose.IntegrityException>(() => Jose.JWT.Decode(token, new byte[32], Jose.JwsAlgorithm.HS256));
        }

        [Fact]
        public void GenerateAccessToken_WithoutEmail_UsesTheServiceAddress()
        {
            var token = new OauthAccessTokenGenerator(AppConfig.AppSettings).GenerateAccessToken(new TokenInfo { Roles = new string[0] });

            // JWT.Payload reads the claims without checking the signature, and a token built
            // without an email still carries a fixed service address.
            Assert.Equal("service@company.example", (string)JObject.Parse(Jose.JWT.Payload(token))["email"]);
        }

        [Fact]
        public void TwoFactorInfo_SerializedComesBackWhole()
        {
            var info = TwoFactorAuthenticationInfo.Create(new User { ItemId = "u1" });

            // Serilize produces a Base64 string, and GetFromBase64String restores the user, code
            // and token from it.
            var copy = TwoFactorAuthenticationInfo.GetFromBase64String(info.Serilize());

            Assert.Equal("u1", copy.UserInfo.ItemId);
            Assert.Equal(info.TwoFactorCode, copy.TwoFactorCode);
            Assert.Equal(info.TwoFactorToken, copy.TwoFactorToken);
            Assert.Equal(32, info.TwoFactorToken.Length);
            // Input that is not valid Base64 throws FormatException.
            Assert.Throws<FormatException>(() => TwoFactorAuthenticationInfo.GetFromBase64String("not base64!"));
        }

        [Fact]
        public void GenerateRandomAccessCode_IsFiveDigitsInRange()
        {
            // 200 samples are parsed as integers, so each code must be numeric.
            var codes = Enumerable.Range(0, 200).Select(_ => int.Parse(TwoFactorAuthenticationInfo.GenerateRandomAccessCode()));

            Assert.All(codes, c => Assert.InRange(c, 11111, 99998));
        }

        [Fact]
        public void GetHash_IsBase64OfSha256()
        {
            Assert.Equal("LPJNul+wow4m6DsqxbninhsWHlwfp0JecwQzYpOLmCQ=", HashHelper.GetHash("hello"));
            // SHA-256 gives 32 bytes, and Base64 of 32 bytes is 11 four-character groups, so 44
            // characters, even for empty input.
            Assert.Equal(44, HashHelper.GetHash(string.Empty).Length);
        }

        [Fact]
        public void AppSettings_ReadsTheAppSettingsAndTheGlobalJson()
        {
            var settings = AppConfig.AppSettings;

            Assert.Equal("ManagementService", settings.ServiceName);
            Assert.Equal("http://localhost:9000/", settings.ApiHost);
            Assert.Equal("INFO", settings.ServiceLogLevel);
            Assert.Equal(30, settings.AccessTokenExpireTimeSpanInMinute);
            // The refresh lifetime is a double, 1440 minutes, while the access lifetime is an int.
            Assert.Equal(1440d, settings.RefreshTokenExpireTimeSpanInMinute);
            Assert.True(settings.AllowInsecureHttpForOauth);
            Assert.Contains("zalvalor-web", settings.AllowedAudiences);
            // Five service host entries are expected from the loaded configuration.
            Assert.Equal(5, settings.ServiceHostSettings.Count());
            Assert.Equal("mongodb://localhost:27017", settings.TenantRegistrationDatabaseConnectionString);
        }
    }
}

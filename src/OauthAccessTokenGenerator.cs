/*
 * Issues HS256-signed JWT access tokens with jose-jwt: the stored signing key is
 * base64url-decoded, claims are built from the configured issuer and audiences plus the caller's
 * TokenInfo, and each token expires ten hours after issue. Settings come either straight through
 * the constructor or from IAppSettings.
 */
using System;
using System.Collections.Generic;
using Jose;

namespace Dalsalix.Zalvalor.Infrastructure
{
    public class OauthAccessTokenGenerator : IOauthAccessTokenGenerator
    {
        private readonly string tokenIssuer;

        private readonly string tokenSigningKey;

        private readonly string[] allowedAudiences;

        #region ctor
        public OauthAccessTokenGenerator(string tokenSigningKey, string tokenIssuer, string[] allowedAudiences)
            {
            this.tokenSigningKey = tokenSigningKey;
            this.tokenIssuer = tokenIssuer;
            this.allowedAudiences = allowedAudiences;
            }

        public OauthAccessTokenGenerator(IAppSettings appSettings)
        {
            tokenSigningKey = appSettings.TokenSigningKey;
            tokenIssuer = appSettings.TokenIssuer;
            allowedAudiences = appSettings.AllowedAudiences;
        }

        #endregion
        private byte[] Base64UrlDecode(string arg)
        {
            string s = arg;
            s = s.Replace('-', '+');
            s = s.Replace('_', '/');
            // Base64url drops padding, so it is restored from the length: 22 characters get "=="
            // and 27 get "="; a remainder of 1 cannot come from valid base64 and is rejected.
            switch (s.Length % 4)
            {
                case 0: break;
                case 2: s += "=="; break;
                case 3: s += "="; break;
                default:
                    throw new Exception("Illegal base64url string!");
            }
            var bytes = Convert.FromBase64String(s);

            return bytes;
        }

        private long ToUnixTime(DateTime dateTime)
        {
            // Local time is converted to UTC before the epoch is subtracted, and the cast drops
            // fractional seconds.
            return (int)(dateTime.ToUniversalTime().Subtract(new DateTime(1970, 1, 1))).TotalSeconds;
        }

        public string GenerateAccessToken(TokenInfo tokenInfo)
        {
            // The key is decoded on every call, so a malformed key shows up as an exception from
            // GenerateAccessToken, not from the constructor.
            byte[] secretKey = Base64UrlDecode(tokenSigningKey);
            DateTime issuedAt = DateTime.Now;
            // exp lands about 36000 seconds after iat; the two DateTime.Now reads can differ
            // slightly.
            DateTime expiredAt = DateTime.Now.AddHours(10);
            var payload = new Dictionary<string, object>
                                             {
                                                 {"iss", tokenIssuer},
                                                 {"aud", allowedAudiences},
                                                 {"sub", tokenInfo.UserId},
                                                 {"iat", ToUnixTime(issuedAt)},
                                                 {"exp", ToUnixTime(expiredAt)},
                                                 {"tenant_id", tokenInfo.TenantId},
                                                 {"site_id", tokenInfo.SiteId},
                                                 {"origin", tokenInfo.Origin},
                                                 {"user_id", tokenInfo.UserId},
                                                 {"display_name", tokenInfo.DisplayName},
                                                 {"site_name", tokenInfo.SiteName},
                                                 {"user_name", tokenInfo.UserName},
                                                 {"email", string.IsNullOrWhiteSpace(tokenInfo.Email) ? "service@company.example" : tokenInfo.Email},
                                                 {"user_loggedin", true},
                                                 {"role", tokenInfo.Roles},
                                                 {"session_id", Guid.NewGuid().ToString()},

                                             };
            string accessToken = JWT.Encode(payload, secretKey, JwsAlgorithm.HS256);
            return accessToken;
        }
    }
}

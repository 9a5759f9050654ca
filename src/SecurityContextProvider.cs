/*
 * Builds a SecurityContext for the current Web API request from the claims on the thread's
 * principal and the request's Authorization header, and turns that context into a SiteToken.
 * GetSecurityContext looks up the current HttpRequestMessage through the Simple Injector
 * container. With no request, or no authenticated ClaimsIdentity, it falls back to
 * SecurityContext.CreateEmpty. CurrentSiteToken calls GetSecurityContext on every read, so each
 * token reflects the request in flight.
 */
using Dalsalix.AppSuite.Common;
using SimpleInjector;
using SimpleInjector.Integration.WebApi;
using System;
using System.Linq;
using System.Net.Http;
using System.Security.Claims;
using System.Threading;


namespace Dalsalix.Zalvalor.Infrastructure
{
    public class SecurityContextProvider : ISecurityContextProvider
    {
        /// <summary>
        /// Used only to look up the current HTTP request message, not to resolve other services.
        /// </summary>
        private readonly Container container;

        public SecurityContextProvider(Container container)
        {
            this.container = container;
        }

        public SiteToken CurrentSiteToken
        {
            get
            {
                var securityContext = this.GetSecurityContext();

                // Both timestamps are the current UTC time, and RequestOrigin is passed in two
                // argument positions.
                return securityContext != null
                    ? SiteToken.CreateNew(securityContext.TenantId,
                        securityContext.RequestOrigin,
                        DateTime.UtcNow,
                        DateTime.UtcNow,
                        securityContext.SiteId,
                        securityContext.Roles,
                        securityContext.RequestOrigin,
                        securityContext.SessionId,
                        securityContext.UserId,
                        securityContext.DisplayName,
                        securityContext.SiteName,
                        securityContext.UserName)
                    : null;
            }
        }

        public SecurityContext GetSecurityContext()
        {
            var request = this.container.GetCurrentHttpRequestMessage();

            if (request != null)
            {
                // The identity is read from Thread.CurrentPrincipal, not from the request, so this
                // relies on the principal being set on the thread that handles the request.
                var securityPrincipal = Thread.CurrentPrincipal.Identity as ClaimsIdentity;

                if (securityPrincipal != null && securityPrincipal.IsAuthenticated)
                {
                    // These claims are required: First throws InvalidOperationException when any
                    // one is missing. An authenticated identity without, say, site_name therefore
                    // makes the whole call throw instead of returning the empty context.
                    var tenantId = securityPrincipal.Claims.First(c => c.Type.Equals("tenant_id")).Value;
                    var siteId = securityPrincipal.Claims.First(c => c.Type.Equals("site_id")).Value;
                    var siteOrigin = securityPrincipal.Claims.First(c => c.Type.Equals("origin")).Value;
                    var sessionId = securityPrincipal.Claims.First(c => c.Type.Equals("session_id")).Value;
                    var userId = securityPrincipal.Claims.First(c => c.Type.Equals("user_id")).Value;
                    var displayName = securityPrincipal.Claims.First(c => c.Type.Equals("display_name")).Value;
                    var siteName = securityPrincipal.Claims.First(c => c.Type.Equals("site_name")).Value;
                    var username = securityPrincipal.Claims.First(c => c.Type.Equals("user_name")).Value;
                    // bool.Parse accepts "true" or "false" in any letter case and throws
                    // FormatException on anything else.
                    var userLoggedIn = bool.Parse(securityPrincipal.Claims.First((c) => c.Type.Equals("user_loggedin")).Value);
                    // Email, language and phone number are optional and become empty strings when
                    // absent; only the email is lowercased.
                    var emailClaim = securityPrincipal.Claims.FirstOrDefault(c => c.Type == ClaimTypes.Email);
                    var email = emailClaim == null ? string.Empty : emailClaim.Value.ToLower();
                    var langClaim = securityPrincipal.Claims.FirstOrDefault(c => c.Type.Equals("language"));
                    var language = langClaim == null ? string.Empty : langClaim.Value;
                    var roles = securityPrincipal.Claims.Where(c => c.Type == ClaimTypes.Role)
                        .Select(c => c.Value)
                        .ToArray();
                    var phoneClaim = securityPrincipal.Claims.FirstOrDefault(c => c.Type.Equals("phone_number"));
                    var phoneNumber = phoneClaim == null ? string.Empty : phoneClaim.Value;
                    // Takes the text after the first space of the first Authorization value, so
                    // "Bearer abc123" yields "abc123". A value with no space makes the [1] index
                    // throw IndexOutOfRangeException.
                    var bearerToken = request.Headers.Contains("Authorization")
                        ? request.Headers.FirstOrDefault(h => h.Key.Equals("Authorization")).Value.First().Split(' ')[1]
                        : string.Empty;

                    return new SecurityContext()
                    {
                        Claims = securityPrincipal.Claims,
                        DisplayName = displayName,
                        IsAuthenticated = true,
                        RequestOrigin = siteOrigin,
                        IsUserAuthenticated = userLoggedIn,
                        OauthBearerToken = bearerToken,
                        Roles = roles.Select(r => r.ToLower()).ToArray(),
                        SiteName = siteName,
                        TenantId = tenantId,
                        UserId = userId,
                        UserName = username,
                        SiteId = siteId,
                        SessionId = sessionId,
                        Email = email,
                        Language = language,
                        PhoneNumber = phoneNumber
                    };
                }
            }

            return SecurityContext.CreateEmpty();
        }
    }
}

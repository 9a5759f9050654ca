/*
 * Carries the caller's identity, tenant, site and contact data as plain settable properties, which
 * are either filled from claims by SecurityContextProvider or given fixed defaults by CreateEmpty.
 */
using System.Collections.Generic;
using System.Security.Claims;

namespace Dalsalix.Zalvalor.Infrastructure
{
    public class SecurityContext
    {
        public string UserName { get; set; }
        public string[] Roles { get; set; }
        public string TenantId { get; set; }
        public string OauthBearerToken { get; set; }
        /// <summary>
        /// The provider sets this to true whenever the thread's claims identity is authenticated.
        /// It does not depend on IsUserAuthenticated, which comes from the user_loggedin claim.
        /// </summary>
        public bool IsAuthenticated { get; set; }
        public bool IsUserAuthenticated { get; set; }
        public IEnumerable<Claim> Claims { get; set; }
        public string DisplayName { get; set; }
        public string UserId { get; set; }
        public string RequestOrigin { get; set; }
        public string SiteName { get; set; }
        public string SiteId { get; set; }
        public string Email { get; set; }
        public string Language { get; set; }
        public string PhoneNumber { get; set; }
        public string SessionId { get; set; }

        /// <summary>
        /// Default for requests with no authenticated identity: strings are empty rather than null
        /// and Roles is an empty array, but Claims stays null and TenantId is "_" rather than
        /// empty.
        /// </summary>
        public static SecurityContext CreateEmpty()
        {
            return new SecurityContext()
            {
                OauthBearerToken = string.Empty,
                Roles = new string[] { },
                TenantId = "_",
                UserName = string.Empty,
                Claims = null,
                IsAuthenticated = false,
                DisplayName = string.Empty,
                UserId = string.Empty,
                IsUserAuthenticated = false,
                RequestOrigin = string.Empty,
                SiteName = string.Empty,
                Email = string.Empty,
                Language = string.Empty,
                PhoneNumber = string.Empty,
                SessionId = string.Empty,
                SiteId = string.Empty
            };
        }
    }
}

/*
 * Plain holder for one user's tenant, site, origin, identity and role values, with no behaviour;
 * Roles stays null until assigned.
 */
using Newtonsoft.Json;
using Dalsalix.AppSuite.Common;

namespace Dalsalix.Zalvalor.Infrastructure
{
    public class TokenInfo
    {
        public string TenantId { get; set; }
        
        public string SiteId { get; set; }

        public string Origin { get; set; }

        public string UserId { get; set; }

        public string DisplayName { get; set; }

        public string SiteName { get; set; }

        public string UserName { get; set; }
        
        public string[] Roles { get; set; }

        public string Email { get; set; }
    }
}

using System.Web.Http;

namespace Dalsalix.Zalvalor.Infrastructure.Tests
{
    /// <summary>
    /// A service's own controller: its actions are resources, and Context shows the request's
    /// security context.
    /// </summary>
    public class SampleController : ApiController
    {
        private readonly ISecurityContextProvider securityContextProvider;

        public SampleController(ISecurityContextProvider securityContextProvider)
        {
            this.securityContextProvider = securityContextProvider;
        }

        [HttpGet]
        public SecurityContext Context()
        {
            var context = securityContextProvider.GetSecurityContext();
            context.Claims = null;
            return context;
        }

        [HttpGet]
        public string SiteTokenTenant()
        {
            return securityContextProvider.CurrentSiteToken.TenantId;
        }
    }
}

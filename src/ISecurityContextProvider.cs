/*
 * Exposes the caller's SecurityContext and the current SiteToken.
 */
namespace Dalsalix.Zalvalor.Infrastructure
{
    using Dalsalix.AppSuite.Common;

    
    public interface ISecurityContextProvider
    {
        SecurityContext GetSecurityContext();
        SiteToken CurrentSiteToken { get; }
    }
}

// Stand-in for the maker's Dalsalix.AppSuite.Common library: the site token handed to legacy
// handlers and the variable-name helper used when logging.
using System;
using System.Linq.Expressions;

namespace Dalsalix.AppSuite.Common
{
    public interface ISiteToken
    {
        string TenantId { get; }
        string SiteId { get; }
        string SiteName { get; }
        string Origin { get; }
        string RequestUri { get; }
        DateTime IssuedUtc { get; }
        DateTime ExpiresUtc { get; }
        string[] Roles { get; }
        string SessionId { get; }
        string UserId { get; }
        string DisplayName { get; }
        string UserName { get; }
    }

    public class SiteToken : ISiteToken
    {
        public string TenantId { get; private set; }
        public string SiteId { get; private set; }
        public string SiteName { get; private set; }
        public string Origin { get; private set; }
        public string RequestUri { get; private set; }
        public DateTime IssuedUtc { get; private set; }
        public DateTime ExpiresUtc { get; private set; }
        public string[] Roles { get; private set; }
        public string SessionId { get; private set; }
        public string UserId { get; private set; }
        public string DisplayName { get; private set; }
        public string UserName { get; private set; }

        public static SiteToken CreateNew(string tenantId, string origin, DateTime issuedUtc, DateTime expiresUtc, string siteId,
            string[] roles, string requestUri, string sessionId, string userId, string displayName, string siteName, string userName)
        {
            return new SiteToken
            {
                TenantId = tenantId, Origin = origin, IssuedUtc = issuedUtc, ExpiresUtc = expiresUtc, SiteId = siteId, Roles = roles,
                RequestUri = requestUri, SessionId = sessionId, UserId = userId, DisplayName = displayName, SiteName = siteName,
                UserName = userName
            };
        }
    }

    public static class ExtensionMethods
    {
        /// <summary>
        /// The name of the variable the lambda reads: command.GetVariableName(() => command) gives "command".
        /// </summary>
        public static string GetVariableName<T>(this T value, Expression<Func<T>> variable)
        {
            return ((MemberExpression)variable.Body).Member.Name;
        }
    }
}

/*
 * Built-in role names as lowercase string constants, so callers compare against one shared
 * spelling.
 */
namespace Dalsalix.Zalvalor.Infrastructure
{
    public class BuiltInRoles
    {
        public const string Admin = "admin";
        public const string Appuser = "appuser";
        public const string Anonymous = "anonymous";
        public const string DataAdmin = "dataadmin";
        public const string TenantAdmin = "tenantadmin";
        public const string TenantManager = "tenantmanager";
    }
}

/*
 * Reads and writes tenant registrations and their sites, looks sites up by id or host name, and
 * provisions each tenant's own database.
 */
namespace Dalsalix.Zalvalor.Infrastructure
{
    using System.Collections.Generic;
    using Dalsalix.AppSuite.DataDefination.Core;
    using Dalsalix.AppSuite.DataDefination.Core.PrimaryEntities;

    public interface ITenantRepository
    {
        Tenant GetTenantByID(string tenantId);

        Site GetSiteByHostName(string hostName);

        Tenant GetTenantByName(string tenantName);

        /// <summary>
        /// Saves the tenant together with its admin site in one call.
        /// </summary>
        void SaveTenant(Tenant tenant, Site adminSite);

        /// <summary>
        /// Sets up the tenant's database seeded with its admin user, the admin role and feature
        /// mappings, mail server configurations and email templates.
        /// </summary>
        void CreateDatabase(string tenantId, User tenantAdmin, RoleFeatureMap adminRoleFeatureMap, UserRoleMap adminUserRoleMap, MailServerConfiguration[] mailServerConfigurations, EmailTemplate[] mailTemplates);

        IEnumerable<Site> GetSitesByTenantId(string tenantId);

        Site GetSiteById(string siteId);

        string GetTenantDatabaseConnectionString(string tenantId);

        IEnumerable<Tenant> GetAllRegisteredTenants();
    }
}

/*
 * Keeps every tenant and site registration in memory, read once from the TenantRegistrations
 * database when the single shared instance is first built through Current. Lookups by id, name or
 * host name search these lists. SaveTenant writes to the database and appends to the lists, so
 * both stay in step. CreateDatabase seeds a new tenant's own database with its admin user, role
 * maps, mail server settings and email templates.
 */
using MongoDB.Bson;
using MongoDB.Driver;
using Dalsalix.AppSuite.DataDefination.Core.PrimaryEntities;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dalsalix.Zalvalor.Infrastructure
{
    public class TenantRepository : ITenantRepository
    {
        public const string TENANT_REGISTRATION_DATABASE_NAME = "TenantRegistrations";

        /// <summary>
        /// Lazy with a factory builds the instance once even under concurrent first access, reading
        /// AppConfig.AppSettings at that moment; the private constructor leaves Current as the only
        /// way in.
        /// </summary>
        private static readonly Lazy<ITenantRepository> lazy = new Lazy<ITenantRepository>(() => new TenantRepository(AppConfig.AppSettings));
        public static ITenantRepository Current => lazy.Value;

        private List<Site> sites;
        private List<Tenant> tenants;
        private readonly IMongoDatabase tenantRegistrationDatabaseContext;

        /// <summary>
        /// All sites and tenants are read once here; registrations made elsewhere later are not seen until the
        /// process restarts.
        /// </summary>
        private TenantRepository(IAppSettings appSettings)
        {
            this.tenantRegistrationDatabaseContext =
                new MongoClient(appSettings.TenantRegistrationDatabaseConnectionString)
                    .GetDatabase(TENANT_REGISTRATION_DATABASE_NAME);

            // A database error here is thrown from lazy.Value and cached by Lazy, so every later
            // Current call throws it again.
            this.LoadExistingSites(tenantRegistrationDatabaseContext);
            this.LoadExistingTenants(tenantRegistrationDatabaseContext);
        }

        private void LoadExistingTenants(IMongoDatabase tenantRegistrationDatabaseContext)
        {
            // The always-true filter matches every document in the collection.
            this.tenants = tenantRegistrationDatabaseContext.GetCollection<Tenant>("Tenants")
                .Find(_ => true).ToList();
        }

        private void LoadExistingSites(IMongoDatabase tenantRegistrationDatabaseContext)
        {
            this.sites = tenantRegistrationDatabaseContext.GetCollection<Site>("Sites")
                .Find(_ => true).ToList();
        }

        public Tenant GetTenantByID(string tenantId)
        {
            // SingleOrDefault gives null when no tenant matches and throws
            // InvalidOperationException when two share the id; the other single-item lookups here
            // behave the same way.
            return this.tenants.SingleOrDefault(t => t.ItemId == tenantId);
        }

        public Site GetSiteByHostName(string hostName)
        {
            // A null HostName is compared as empty, and case is ignored, so a site stored as
            // Shop.Example.COM matches shop.example.com.
            return this.sites.SingleOrDefault(s =>
                (s.HostName ?? String.Empty).Equals(hostName, StringComparison.InvariantCultureIgnoreCase));
        }

        public Tenant GetTenantByName(string tenantName)
        {
            return this.tenants.SingleOrDefault(t => t.TenantName == tenantName);
        }

        /// <summary>
        /// Stores both registrations and adds them to the cached lists, so lookups see them at once.
        /// </summary>
        public void SaveTenant(Tenant tenant, Site adminSite)
        {
            // If the site insert throws, the tenant document is already stored while neither
            // cached list has changed.
            this.tenantRegistrationDatabaseContext.GetCollection<Tenant>("Tenants").InsertOne(tenant);
            this.tenantRegistrationDatabaseContext.GetCollection<Site>("Sites").InsertOne(adminSite);
            this.tenants.Add(tenant);
            this.sites.Add(adminSite);
        }

        public void CreateDatabase(string tenantId, User tenantAdmin, RoleFeatureMap adminRoleFeatureMap,
            UserRoleMap adminUserRoleMap, MailServerConfiguration[] mailServerConfigurations, EmailTemplate[] mailTemplates)
        {
            // The tenant's own database, opened as ZalvalorMongoDbDataContextProvider opens it.
            var tenantDatabase = new ZalvalorMongoDbDataContextProvider(this).GetTenantDataContext(tenantId);
            tenantDatabase.GetCollection<User>("Users").InsertOne(tenantAdmin);
            tenantDatabase.GetCollection<RoleFeatureMap>("RoleFeatureMaps").InsertOne(adminRoleFeatureMap);
            tenantDatabase.GetCollection<UserRoleMap>("UserRoleMaps").InsertOne(adminUserRoleMap);
            tenantDatabase.GetCollection<MailServerConfiguration>("MailServerConfigurations").InsertMany(mailServerConfigurations);
            tenantDatabase.GetCollection<EmailTemplate>("EmailTemplates").InsertMany(mailTemplates);
        }

        public IEnumerable<Site> GetSitesByTenantId(string tenantId)
        {
            // Where is deferred and reads the live list, so sites added later by SaveTenant appear
            // when the result is enumerated.
            return this.sites.Where(s => s.TenantId==tenantId);
        }
        public Site GetSiteById(string siteId)
        {
            return this.sites.SingleOrDefault(s => s.ItemId == siteId);
        }
        public string GetTenantDatabaseConnectionString(string tenantId)
        {
            var tenant = this.tenants.SingleOrDefault(t => t.ItemId == tenantId);

            // An unknown tenant yields an empty string rather than null.
            return tenant != null ? tenant.TenantDatabaseConnectionString : String.Empty;
        }

        public IEnumerable<Tenant> GetAllRegisteredTenants()
        {
            // Returns the cached list itself, not a copy.
            return tenants;
        }
    }
}

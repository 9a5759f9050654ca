/*
 * Resolves a tenant's MongoDB database by asking the tenant repository for its connection string
 * and naming the database after the tenant id; the parameterless overload first takes the tenant
 * id from the current security context.
 */
using System;
using MongoDB.Driver;
using Dalsalix.AppSuite.Common;

namespace Dalsalix.Zalvalor.Infrastructure
{
    /// <summary>
    /// This class creates MongoDB DataContext (Database/IMongoDatabase) for the specific tenant
    /// </summary>
    public class ZalvalorMongoDbDataContextProvider : IZalvalorMongoDbDataContextProvider
    {
        private readonly ITenantRepository tenantRepository;
        private readonly ISecurityContextProvider securityContextProvider;

        /// <summary>
        /// This constructor leaves the security context provider null, so only the tenant-id
        /// overload of GetTenantDataContext can be used; the audit logger builds the provider this
        /// way.
        /// </summary>
        public ZalvalorMongoDbDataContextProvider(ITenantRepository tenantRepository)
        {
            this.tenantRepository = tenantRepository;
        }

        public ZalvalorMongoDbDataContextProvider(ITenantRepository tenantRepository, ISecurityContextProvider securityContextProvider)
        {
            this.tenantRepository = tenantRepository;
            this.securityContextProvider = securityContextProvider;
        }

        public IMongoDatabase GetTenantDataContext(string tenantId)
        {
            var connectionString = tenantRepository.GetTenantDatabaseConnectionString(tenantId);

            if (!string.IsNullOrWhiteSpace(connectionString))
            {
                // A new client is created on each call; for example, tenant acme opens a database
                // named acme on its own connection string.
                var client = new MongoClient(connectionString);
                var database = client.GetDatabase(tenantId);
                return database;
            }

            // A tenant without a connection string fails, rather than sharing one default database
            // with every other such tenant.
            throw new Exception(string.Format("No database is registered for tenant {0}.", tenantId));
        }

        public IMongoDatabase GetTenantDataContext()
        {
            var securityContext = securityContextProvider.GetSecurityContext();

            return GetTenantDataContext(securityContext.TenantId);
        }
    }
}

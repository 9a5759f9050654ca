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
            // The repository decides which server a tenant lives on; the database name is always
            // the tenant id itself.
            var connectionStrings = tenantRepository.GetTenantDatabaseConnectionString(tenantId);

            if (!string.IsNullOrWhiteSpace(connectionStrings))
            {
                var client = new MongoClient(connectionStrings);
                var database = client.GetDatabase(tenantId);
                return database;
            }

            // When no connection string is found, reads and writes go to a local default database
            // instead of failing.
            return new MongoClient("mongodb://localhost:27017").GetDatabase("_");
        }

        /// <summary>
        /// Only usable with the two-argument constructor; otherwise the security context provider
        /// is null.
        /// </summary>
        public IMongoDatabase GetTenantDataContext()
        {
            var securityContext = securityContextProvider.GetSecurityContext();

            return GetTenantDataContext(securityContext.TenantId);
        }
    }
}

/*
 * Gives the MongoDB database for a tenant, either the current tenant or one named by id.
 */
namespace Dalsalix.Zalvalor.Infrastructure
{
    using MongoDB.Driver;

    public interface IZalvalorMongoDbDataContextProvider
    { 
        /// <summary>
        /// Provides the mongodb data context for the current tenant.
        /// </summary>
        IMongoDatabase GetTenantDataContext();

        IMongoDatabase GetTenantDataContext(string tenantId);
    }
}

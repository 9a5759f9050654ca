/*
 * Sets up the shared backing servers once per test process and gives tests a container wired like
 * a service's own. The Lazy behind Start runs the setup only on the first call, so every fixture
 * and test constructor can call Start. The setup starts a MongoDB server on the default port,
 * seeds the registration database with two tenants and three sites, and then starts the
 * outside-services server. Test parallelization is turned off for the assembly because the tests
 * share these servers, fixed ports and static state.
 */
using System;
using System.Net.Http;
using System.Web.Http;
using Dalsalix.AppSuite.DataDefination.Core.PrimaryEntities;
using MongoDB.Driver;
using SimpleInjector;
using SimpleInjector.Integration.WebApi;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dalsalix.Zalvalor.Infrastructure.Tests
{
    /// <summary>
    /// Starts the MongoDB and outside-services stand-ins once for the test process, with the tenant
    /// registrations seeded before TenantRepository.Current first loads them.
    /// </summary>
    public static class TestServers
    {
        public const string TenantId = "tenant-one";

        /// <summary>
        /// Lazy's default thread-safe mode runs the factory once even if several threads ask at the
        /// same time. If the factory throws, the exception is cached and every later Start throws
        /// it again.
        /// </summary>
        private static readonly Lazy<OutsideServices.OutsideServicesServer> started = new Lazy<OutsideServices.OutsideServicesServer>(() =>
        {
            // MongoDB must be running before the seeding below connects to the registration
            // database.
            new MongoServer.InMemoryMongoServer(27017);
            var registrations = new MongoClient(AppConfig.AppSettings.TenantRegistrationDatabaseConnectionString).GetDatabase(TenantRepository.TENANT_REGISTRATION_DATABASE_NAME);
            // tenant-two has no connection string; TenantTests relies on this for the case where a
            // tenant has no database.
            registrations.GetCollection<Tenant>("Tenants").InsertMany(new[]
            {
                new Tenant { ItemId = TenantId, TenantName = "One", TenantDatabaseConnectionString = "mongodb://localhost:27017" },
                new Tenant { ItemId = "tenant-two", TenantName = "Two" }
            });
            registrations.GetCollection<Site>("Sites").InsertMany(new[]
            {
                new Site { ItemId = "site-one", HostName = "one.example.org", TenantId = TenantId },
                new Site { ItemId = "site-admin", HostName = "admin.one.example.org", TenantId = TenantId },
                new Site { ItemId = "site-two", HostName = "two.example.org", TenantId = "tenant-two" }
            });
            // Returned so that Start gives callers the running outside-services server.
            return new OutsideServices.OutsideServicesServer("http://localhost:9001/");
        });

        public static OutsideServices.OutsideServicesServer Start() => started.Value;

        /// <summary>
        /// A container as a service's own holds it: the security context provider resolved through it.
        /// </summary>
        public static Container NewContainer()
        {
            var container = new Container();
            // The security context provider is built with this container, so it can resolve what
            // it needs from the same container. Message tracking lets the current
            // HttpRequestMessage be resolved while a request is handled.
            container.RegisterSingleton<ISecurityContextProvider>(new SecurityContextProvider(container));
            container.EnableHttpRequestMessageTracking(new HttpConfiguration());
            return container;
        }
    }
}

/*
 * Tests TenantRepository.Current and the tenant-scoped data access built on it, using the
 * registrations that TestServers seeds into its MongoDB server. Lookups, saves and database
 * creation go through the repository and are then read back with a separate MongoClient, so the
 * test sees what was actually stored. ZalvalorMongoDbDataContextProvider and SessionRepository run
 * with a fixed security context for tenant one.
 */
using System;
using System.Linq;
using Dalsalix.AppSuite.Common;
using Dalsalix.AppSuite.DataDefination.Core.PrimaryEntities;
using MongoDB.Bson;
using MongoDB.Driver;
using Xunit;

namespace Dalsalix.Zalvalor.Infrastructure.Tests
{
    public class TenantTests
    {
        public TenantTests()
        {
            TestServers.Start();
        }

        [Fact]
        public void Current_LooksUpTheRegisteredTenantsAndSites()
        {
            var repository = TenantRepository.Current;

            Assert.Equal("One", repository.GetTenantByID(TestServers.TenantId).TenantName);
            Assert.Equal("tenant-two", repository.GetTenantByName("Two").ItemId);
            // Tenant names are matched with case: Two is found, two is not.
            Assert.Null(repository.GetTenantByName("two"));
            // Host names are matched without case, so ONE.Example.org finds the site stored as
            // one.example.org.
            Assert.Equal("site-one", repository.GetSiteByHostName("ONE.Example.org").ItemId);
            // Both sites of tenant one are sorted before the comparison, so the repository's order
            // does not matter.
            Assert.Equal(new[] { "site-admin", "site-one" }, repository.GetSitesByTenantId(TestServers.TenantId).Select(s => s.ItemId).OrderBy(i => i));
            Assert.Equal("two.example.org", repository.GetSiteById("site-two").HostName);
            Assert.Equal("mongodb://localhost:27017", repository.GetTenantDatabaseConnectionString(TestServers.TenantId));
            // An unknown tenant gives an empty connection string, not null and not an exception.
            Assert.Equal(string.Empty, repository.GetTenantDatabaseConnectionString("nobody"));
            Assert.Contains(repository.GetAllRegisteredTenants(), t => t.ItemId == "tenant-two");
        }

        [Fact]
        public void SaveTenant_StoresAndIsFoundAtOnce()
        {
            var repository = TenantRepository.Current;

            repository.SaveTenant(new Tenant { ItemId = "tenant-new", TenantName = "New", TenantDatabaseConnectionString = "mongodb://localhost:27017" },
                new Site { ItemId = "site-new", HostName = "new.example.org", TenantId = "tenant-new" });

            // The saved tenant and site can be found through the repository right away. They are
            // also written to the Tenants and Sites collections of the registration database.
            Assert.Equal("New", repository.GetTenantByID("tenant-new").TenantName);
            Assert.Equal("site-new", repository.GetSiteByHostName("new.example.org").ItemId);
            var stored = new MongoClient("mongodb://localhost:27017").GetDatabase(TenantRepository.TENANT_REGISTRATION_DATABASE_NAME);
            Assert.Equal("New", stored.GetCollection<Tenant>("Tenants").Find(t => t.ItemId == "tenant-new").Single().TenantName);
            Assert.Equal("tenant-new", stored.GetCollection<Site>("Sites").Find(s => s.ItemId == "site-new").Single().TenantId);
        }

        [Fact]
        public void CreateDatabase_WritesTheAdminAndTheRestIntoTheTenantsDatabase()
        {
            // Each argument goes to its own collection in the tenant's database: the admin user,
            // the role-feature map, the user-role map, the mail server configurations and the
            // templates.
            TenantRepository.Current.CreateDatabase(TestServers.TenantId, new User { ItemId = "admin" },
                new RoleFeatureMap { ItemId = "rfm", RoleName = "admin", FeatureIds = new[] { "f1" } },
                new UserRoleMap { ItemId = "urm" },
                new[] { new MailServerConfiguration { ItemId = "mail" } },
                new[] { new EmailTemplate { ItemId = "t1" }, new EmailTemplate { ItemId = "t2" } });

            var database = new MongoClient("mongodb://localhost:27017").GetDatabase(TestServers.TenantId);
            Assert.Equal("admin", database.GetCollection<User>("Users").Find(u => u.ItemId == "admin").Single().ItemId);
            Assert.Equal(new[] { "f1" }, database.GetCollection<RoleFeatureMap>("RoleFeatureMaps").Find(m => m.ItemId == "rfm").Single().FeatureIds);
            Assert.Equal("urm", database.GetCollection<UserRoleMap>("UserRoleMaps").Find(m => m.ItemId == "urm").Single().ItemId);
            Assert.Equal("mail", database.GetCollection<MailServerConfiguration>("MailServerConfigurations").Find(m => m.ItemId == "mail").Single().ItemId);
            Assert.Equal(2, database.GetCollection<EmailTemplate>("EmailTemplates").Find(_ => true).ToList().Count);
        }

        /// <summary>
        /// The context of a request signed in to tenant one.
        /// </summary>
        private class TenantOneContextProvider : ISecurityContextProvider
        {
            /// <summary>
            /// Only TenantId is set, so calling GetTenantDataContext() with no argument resolves to
            /// tenant one.
            /// </summary>
            public SecurityContext GetSecurityContext() => new SecurityContext { TenantId = TestServers.TenantId };

            public SiteToken CurrentSiteToken => null;
        }

        [Fact]
        public void GetTenantDataContext_OpensTheTenantsOwnDatabaseAndRefusesATenantWithout()
        {
            var provider = new ZalvalorMongoDbDataContextProvider(TenantRepository.Current, new TenantOneContextProvider());

            // The database name equals the tenant id, whether the id is passed in or taken from
            // the security context.
            Assert.Equal(TestServers.TenantId, provider.GetTenantDataContext(TestServers.TenantId).DatabaseNamespace.DatabaseName);
            Assert.Equal(TestServers.TenantId, provider.GetTenantDataContext().DatabaseNamespace.DatabaseName);
            // Tenant two is registered without a connection string.
            Assert.Equal("No database is registered for tenant tenant-two.", Assert.Throws<Exception>(() => provider.GetTenantDataContext("tenant-two")).Message);
        }

        [Fact]
        public void SessionRepository_FindsTheUsersRefreshTokens()
        {
            var provider = new ZalvalorMongoDbDataContextProvider(TenantRepository.Current, new TenantOneContextProvider());
            var sessions = new SessionRepository(provider);
            var now = System.DateTime.UtcNow;

            // Two tokens for user-a and one for user-b, all in tenant one, each valid from now for
            // one day.
            sessions.AddRefreshToken(TestServers.TenantId, "rt-1", "client", "user-a", "127.0.0.1", now, now.AddDays(1), "a");
            sessions.AddRefreshToken(TestServers.TenantId, "rt-2", "client", "user-a", "127.0.0.1", now, now.AddDays(1), "a");
            sessions.AddRefreshToken(TestServers.TenantId, "rt-3", "client", "user-b", "127.0.0.1", now, now.AddDays(1), "b");

            Assert.Equal(new[] { "rt-1", "rt-2" }, sessions.GetAllRefreshTokens("user-a").OrderBy(t => t));
            // The "except" variant leaves the named token out of the user's list.
            Assert.Equal(new[] { "rt-2" }, sessions.GetAllRefreshTokensForTheUserExcept("user-a", "rt-1"));
            // An unknown user gives an empty list.
            Assert.Empty(sessions.GetAllRefreshTokens("user-c"));
            // Read back as a raw BsonDocument to check the stored field names. A new refresh token
            // is saved with Active set to true.
            var stored = new MongoClient("mongodb://localhost:27017").GetDatabase(TestServers.TenantId).GetCollection<BsonDocument>("Sessions")
                .Find(new BsonDocument("RefreshTokenId", "rt-3")).Single();
            Assert.True(stored["Active"].AsBoolean);
        }
    }
}

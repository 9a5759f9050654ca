/*
 * Checks the feature caches built from the JSON files in the configured app registration
 * directory: granting a feature code by service, controller and action, and rebuilding the caches,
 * which returns one error for each file that fails to parse. The tests write broken JSON into that
 * directory and delete or restore it in a finally block, so later tests see the files as they
 * were.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Dalsalix.Zalvalor.Infrastructure.Tests
{
    public class FeatureTests
    {
        private static readonly string Directory = AppConfig.AppSettings.AppRegistrationRootDirectory;

        [Fact]
        public void IsThereAnyFeatureFor_GrantsOnlyTheMappedAction()
        {
            // As the assertions show, a granted code reads Service-Controller-Action and is
            // matched without regard to case; an unknown code is ignored and an empty list grants
            // nothing.
            var codes = new[] { "unknown-code", "ManagementService-Management-Ping" };

            Assert.True(FeatureServiceCache.IsThereAnyFeatureFor("managementservice", "MANAGEMENT", "ping", codes));
            Assert.False(FeatureServiceCache.IsThereAnyFeatureFor("ManagementService", "Management", "GetResources", codes));
            Assert.False(FeatureServiceCache.IsThereAnyFeatureFor("ManagementService", "Management", "Ping", new string[0]));
        }

        [Fact]
        public void RebuildFeatureServiceCache_ReportsABadFileAndLoadsTheOthers()
        {
            var broken = Path.Combine(Directory, "Broken.json");
            // Truncated JSON, so this file fails to parse while the other files still load.
            File.WriteAllText(broken, "{ \"Id\": ");
            try
            {
                var errors = FeatureServiceCache.RebuildFeatureServiceCache().ToList();

                Assert.Single(errors);
                Assert.True(FeatureServiceCache.IsThereAnyFeatureFor("ManagementService", "Management", "Ping", new[] { "ManagementService-Management-Ping" }));
            }
            finally
            {
                File.Delete(broken);
            }
            // Once the broken file is gone, a rebuild reports no errors.
            Assert.Empty(FeatureServiceCache.RebuildFeatureServiceCache());
        }

        [Fact]
        public void RebuildAppFeatureCache_ReportsABadRegistry()
        {
            var registry = Path.Combine(Directory, "App-Feature-Registry.json");
            var original = File.ReadAllText(registry);
            // The untouched registry must rebuild cleanly before it is broken, so the single error
            // later comes only from the truncated text.
            Assert.Empty(AppFeatureCache.RebuildAppFeatureCache());
            Assert.Equal("management-console", (string)JArray.Parse(original)[0]["Id"]);

            File.WriteAllText(registry, "[ { \"Id\": ");
            try
            {
                Assert.Single(AppFeatureCache.RebuildAppFeatureCache());
            }
            finally
            {
                // The original text is restored even when the assertion fails.
                File.WriteAllText(registry, original);
            }
        }
    }
}

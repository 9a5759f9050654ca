/*
 * Loads the application and feature registry from a JSON file in the configured registration
 * directory into a static list, once on first use of the class and again on each rebuild call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Dalsalix.Zalvalor.Infrastructure
{
    public class AppFeatureCache
    {
        private static IEnumerable<App> _apps;

        static AppFeatureCache()
        {
            RebuildAppFeatureCache();
        }

        public static IEnumerable<string> RebuildAppFeatureCache()
        {
            var errors = new List<string>();
            var directory = AppConfig.AppSettings.AppRegistrationRootDirectory;
            var path = Path.Combine(directory, "App-Feature-Registry.json");
            // The read sits outside the try, so a missing or unreadable file throws to the caller
            // instead of being listed.
            var json = File.ReadAllText(path);

            try
            {
                _apps = JArray.Parse(json).ToObject<IEnumerable<App>>();
            }
            catch (Exception ex)
            {
                // On a parse failure the previous list stays in place, or null before the first
                // success.
                errors.Add(ex.Message);
            }

            return errors;
        }
    }
}

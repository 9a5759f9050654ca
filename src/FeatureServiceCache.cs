/*
 * Loads feature definitions from each top-level .json file in the configured registration
 * directory into one static list. It then answers whether any of a caller's feature codes matches
 * a given service, controller and action. The static constructor fills the list on first use, and
 * RebuildFeatureServiceCache can be called again to reload it. A lookup first resolves codes to
 * features by Id, then compares the three names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Dalsalix.Zalvalor.Infrastructure
{
    public static class FeatureServiceCache
    {
        /// <summary>
        /// Runs once, before the first member is used; the error list it gets back is discarded.
        /// </summary>
        static FeatureServiceCache()
        {
            RebuildFeatureServiceCache();
        }

        private static List<Feature> _features;

        public static IEnumerable<string> RebuildFeatureServiceCache()
        {
            // A fresh list replaces the old one, so a rebuild drops every feature that was loaded
            // before.
            _features = new List<Feature>();
            var buildErrors = new List<string>();

            var featureFileDir = AppConfig.AppSettings.AppRegistrationRootDirectory;
            var featureFiles = Directory.EnumerateFiles(featureFileDir, "*.json", SearchOption.TopDirectoryOnly);

            foreach (var featureFile in featureFiles)
            {
                try
                {
                    // Each file must hold a JSON array of features; a file that can't be read or
                    // parsed adds nothing, and the others still load.
                    var featuresInFile = JArray.Parse(File.ReadAllText(featureFile)).ToObject<IEnumerable<Feature>>();
                    _features.AddRange(featuresInFile);
                }
                catch (Exception ex)
                {
                    buildErrors.Add(ex.Message);
                }
            }

            // One message per file that failed; an empty result means every file loaded.
            return buildErrors;
        }

        /// <summary>
        /// The Id match is case-sensitive and takes the first feature with that Id. Unknown codes
        /// are skipped, and a repeated code yields its feature again.
        /// </summary>
        private static IEnumerable<Feature> GetFeaturesByCodes(IEnumerable<string> featureCodes)
        {
            foreach (var featureCode in featureCodes)
            {
                var featureAccessed = _features.FirstOrDefault(f => f.Id.Equals(featureCode));
                if (featureAccessed != null)
                    yield return featureAccessed;
            }
        }

        /// <summary>
        /// Name comparisons ignore case, so a feature with Billing, Invoice, Get matches billing,
        /// INVOICE, get. An empty code list gives false.
        /// </summary>
        public static bool IsThereAnyFeatureFor(string service, string controller, string action, IEnumerable<string> featureCodesMappedToCurrentRoles)
        {
            var features = GetFeaturesByCodes(featureCodesMappedToCurrentRoles);
            return features.Any(f =>
                f.Service.Equals(service, StringComparison.InvariantCultureIgnoreCase) &&
                f.Controller.Equals(controller, StringComparison.InvariantCultureIgnoreCase) &&
                f.Action.Equals(action, StringComparison.InvariantCultureIgnoreCase)
            );
        }
    }
}

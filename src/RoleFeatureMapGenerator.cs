/*
 * Writes two JSON files describing the public actions of one assembly's Web API controllers. The
 * first is a feature map with one entry per action, each given a new GUID. The second is a role
 * feature map granting one fixed role all of those ids. GenerateFeatureMap builds the list, writes
 * it to the given path, and then passes the same list on, so both files carry matching ids. The
 * ids differ on every run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

using Newtonsoft.Json;
using Dalsalix.AppSuite.DataDefination.Core.PrimaryEntities;

namespace Dalsalix.Zalvalor.Infrastructure
{
    public class RoleFeatureMapGenerator
    {
        public static void GenerateFeatureMap(string serviceName, Assembly targetAssembly, string featureMapPath)
        {
            // With a blank service name or path, nothing is scanned or written.
            if (string.IsNullOrWhiteSpace(serviceName) || string.IsNullOrWhiteSpace(featureMapPath))
            {
                return;
            }

            // Only the given assembly is scanned, and unlike ResourceDiscoverer no controller is
            // skipped.
            var controllers = targetAssembly.GetTypes().Where(t => t.IsPublic && t.IsSubclassOf(typeof(System.Web.Http.ApiController)));
            var maps = new List<FeatureMap>();

            foreach (var controller in controllers)
            {
                var controllerName = controller.Name.Replace("Controller", "");
                var methods = controller.GetMethods(BindingFlags.Public|BindingFlags.Instance | BindingFlags.DeclaredOnly).Where(e => e.IsPublic );

                foreach (var method in methods)
                {
                    var actionName = method.Name;
                    // Each entry gets its own GUID, so overloaded methods become separate entries
                    // with distinct ids.
                    var map = new FeatureMap() { Id = Guid.NewGuid().ToString(), Service = serviceName, Controller = controllerName, Action = actionName };
                    maps.Add(map);
                }
            }

            // WriteAllText below replaces any existing file at the path.
            var json = JsonConvert.SerializeObject(maps, Formatting.Indented);

            var path = string.IsNullOrWhiteSpace(featureMapPath) ? @"C:\ZALVALOR_CONFIGS\SAA_Services_FeatureMaps.json" : featureMapPath;
            File.WriteAllText(path, json);

            // The same list instance is passed, so the role file lists exactly the ids just
            // written.
            GenerateRoleFeatureMap(maps);
        }

        private static void GenerateRoleFeatureMap(IEnumerable<FeatureMap> maps)
        {
            // The projection is lazy but runs over a filled list whose ids are already fixed, so
            // serializing it later yields the same ids.
            var ids  = maps.Select(e => e.Id);

            // Grants the "AppUser" role every feature id, with a fixed creator id. The
            // case-ignored field holds the role name in lowercase.
            var roleFeatureMap = new RoleFeatureMap
                                 {
                                     ItemId = Guid.NewGuid().ToString(),
                                     CreateDate = DateTime.UtcNow,
                                     CreatedBy = "0D71EC9C-BDDC-47F9-829F-C5AE93EAFE02",
                                     Language = "EN",
                                     RoleName = "AppUser",
                                     RoleFeatureMapCaseIgnored = "appuser",
                                     FeatureIds = ids
                                 };
            var json = JsonConvert.SerializeObject(roleFeatureMap, Formatting.Indented);
            // This always goes to a fixed path, independent of featureMapPath, and overwrites the
            // file there.
            File.WriteAllText(@"C:\ZALVALOR_CONFIGS\SAA_Services_RoleFeatureMaps.json", json);
        }
    }
}

/*
 * Lists the public actions of the public Web API controllers in the assemblies loaded in the
 * current app domain, returning them lazily, one Resource per action. The Management controller is
 * skipped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Web.Http;

namespace Dalsalix.Zalvalor.Infrastructure
{
    public static class ResourceDiscoverer
    {
        public static IEnumerable<Resource> GetResources()
        {
            var serviceName = AppConfig.AppSettings.ServiceName;
            // Only assemblies already loaded when enumeration starts are scanned.
            var controllers = AppDomain.CurrentDomain.GetAssemblies().SelectMany(a => a.GetTypes()).Where(t => t.IsPublic && t.IsSubclassOf(typeof(ApiController)));

            foreach (var controller in controllers)
            {
                // Replace removes every occurrence of "Controller", not just the suffix; for
                // example, "OrderController" becomes "Order".
                var controllerName = controller.Name.Replace("Controller", string.Empty);
                // The comparison ignores case, so a controller named "management" is excluded too.
                if (controllerName.Equals("Management", System.StringComparison.InvariantCultureIgnoreCase))
                    continue;
                // DeclaredOnly leaves out inherited methods. Declared property accessors such as
                // get_X are included, and overloads share one id, for example "Svc-Order-Get".
                var methods = controller.GetMethods(BindingFlags.Public|BindingFlags.Instance | BindingFlags.DeclaredOnly).Where(e => e.IsPublic);

                foreach (var method in methods)
                {
                    var actionName = method.Name;
                    var resource = new Resource
                                   {
                                    ResourceId = string.Format("{0}-{1}-{2}", serviceName, controllerName, actionName),
                                    Service = serviceName,
                                    Controller = controllerName,
                                    Action = actionName
                                   };

                    yield return resource;
                }
            }
        }
    }
}

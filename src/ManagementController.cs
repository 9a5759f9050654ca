/*
 * Web API endpoints for service diagnostics: a liveness message, discovered resources, the
 * configured microservice list, and two deliberate error routes that anonymous callers may reach.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using Dalsalix.AppSuite.Common;

#endregion

namespace Dalsalix.Zalvalor.Infrastructure
{
    public class ManagementController : ApiController
    {
        private readonly IAppSettings appSettings;

        public ManagementController(IAppSettings appSettings)
        {
            this.appSettings = appSettings;
        }
        
        [HttpGet]
        public HttpResponseMessage Ping()
        {
            // Example: ServiceName orders and ApiHost localhost:5000 give Service orders is
            // running @ localhost:5000.
            var response = $"Service {appSettings.ServiceName} is running @ {appSettings.ApiHost}";

            return Request.CreateResponse(HttpStatusCode.OK, response);
        }

        [HttpGet]
        public IEnumerable<Resource> GetResources()
        {
            var resources = ResourceDiscoverer.GetResources();

            return resources;
        }

        [HttpGet]
        public HttpResponseMessage GetMicroServices()
        {
            var microServices = appSettings.ServiceHostSettings
                .Where(shs => !string.IsNullOrWhiteSpace(shs.ServiceType) && 
                      shs.ServiceType.Equals("MicroService", StringComparison.InvariantCultureIgnoreCase))
                      .Select(shs => new { shs.ServiceName, Url = $"http://{shs.ConsoleHost}/{shs.ServiceName}" });
         
            var response = Request.CreateResponse(HttpStatusCode.OK, microServices);

            return response;
        }

        [AllowAnonymous]
        [HttpGet]
        public HttpResponseMessage Status404()
        {
            return Request.CreateErrorResponse(HttpStatusCode.NotFound, "Not found");
        }

        [AllowAnonymous]
        [HttpGet]
        public HttpResponseMessage TextException()
        {
            // Always throws, so this route exercises the pipeline's handling of unhandled
            // exceptions.
            throw new Exception("An exception has been thrown intentionally.");
        }
    }
}

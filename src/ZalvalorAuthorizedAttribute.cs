/*
 * Web API authorization filter that hands each access decision to the security service. It reads
 * four resource headers and the route's "api" default, rejects malformed requests itself, then
 * posts the token, HTTP method, area, controller, tenant, site, host and protocol as JSON to
 * ValidateUhasPermission. A 200 reply granting access becomes a GenericPrincipal set on the
 * thread, the request context and HttpContext; every other outcome sets actionContext.Response,
 * which stops the action from running. The logger and IAppSettings come from the request's
 * dependency scope, so both must be registered in the container.
 */
using System.Security.Claims;

namespace Dalsalix.Zalvalor.Infrastructure
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Security.Principal;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Web;
    using System.Web.Http.Controllers;
    using System.Web.Http.Filters;
    using Newtonsoft.Json;
    using Dalsalix.AppSuite.Logger;

    public class ZalvalorAuthorizedAttribute : AuthorizationFilterAttribute
    {
        /// <summary>
        /// Web API reuses filter instances across requests, so this one client is shared and each
        /// call builds its own HttpRequestMessage.
        /// </summary>
        private readonly HttpClient client;
        /// <summary>
        /// When true the filter admits the request even if HasAccess is false, and tells the
        /// security service through the allowAnonymous optional parameter.
        /// </summary>
        private readonly bool allowAnonymous;

        public ZalvalorAuthorizedAttribute(bool allowAnonymous)
        {
            this.client = new HttpClient();
            this.allowAnonymous = allowAnonymous;
        }

        /// <summary>
        /// Only one instance of this filter applies to an action, so an action-level attribute
        /// takes precedence over a controller-level one.
        /// </summary>
        public override bool AllowMultiple { get { return false; } }

        public override async Task OnAuthorizationAsync(HttpActionContext actionContext, CancellationToken cancellationToken)
        {
            // Resolved per request from the dependency scope, because attribute instances are not
            // built by the container.
            var logger = (IECAPLogger)actionContext.Request.GetDependencyScope().GetService(typeof(IECAPLogger));
            var appSettings = (IAppSettings)actionContext.Request.GetDependencyScope().GetService(typeof(IAppSettings));
            var accessToken = string.Empty;
            var apiRequestMethod = string.Empty;
            var routeData = actionContext.Request.GetRouteData();
            // Route defaults, not URL values, carry the "api" key that names the guarded area and
            // controller.
            var routeDataDict = routeData.Route.Defaults;

            IEnumerable<string> protocolHeaders;
            // A header may repeat; the loop takes the first value that is exactly "http" or
            // "https", case-sensitive. If none matches, resourceProtocol keeps the last value seen
            // but hasValidProtocol stays false.
            actionContext.Request.Headers.TryGetValues("ZALVALOR-Resource-Protocol", out protocolHeaders);
            bool hasValidProtocol = false;
            string resourceProtocol = "";
            if (protocolHeaders != null)
                foreach (var protocol in protocolHeaders)
                {
                    resourceProtocol = protocol;
                    if ((protocol.Equals("http") || protocol.Equals("https")))
                    {
                        hasValidProtocol = true;
                        break;
                    }
                }

            IEnumerable<string> tenantHeaders;
            // Tenant, site and host headers count as valid whenever present, even if empty; only
            // their first value is used.
            actionContext.Request.Headers.TryGetValues("ZALVALOR-Tenant-Id", out tenantHeaders);
            string tenantId = "";
            var hasValidTenant = false;
            if (tenantHeaders != null)
                foreach (var tenant in tenantHeaders)
                {
                    tenantId = tenant;
                    hasValidTenant = true;
                    break;
                }

            IEnumerable<string> siteHeaders;
            actionContext.Request.Headers.TryGetValues("ZALVALOR-Site-Id", out siteHeaders);
            string siteId = "";
            var hasValidSite = false;
            if (siteHeaders != null)
                foreach (var site in siteHeaders)
                {
                    siteId = site;
                    hasValidSite = true;
                    break;
                }

            IEnumerable<string> hostHeaders;
            actionContext.Request.Headers.TryGetValues("ZALVALOR-Resource-Host", out hostHeaders);
            bool hasValidHost = false;
            string host = "";
            if (hostHeaders != null)
                foreach (var hostheader in hostHeaders)
                {
                    host = hostheader;
                    hasValidHost = true;
                    break;
                }

            // All four headers and the "api" route default are required; missing any one skips the
            // security call and falls to the 400 branch.
            if (routeDataDict.ContainsKey("api") && (hasValidSite && hasValidTenant) && (hasValidProtocol && hasValidHost))
            {
                logger.LogVerbose("ZalvalorAuthorizedAttribute - GetRouteData");
                IEnumerable<string> tokenHeaders;
                // Without the token header the security service decides on an empty token.
                if (actionContext.Request.Headers.TryGetValues("Authorization-Token", out tokenHeaders))
                    accessToken = tokenHeaders.Single();
                apiRequestMethod = actionContext.Request.Method.ToString();
                // For an "api" default of "Mail_Inbox" this gives area "Mail" and controller
                // "Inbox"; parts after a second underscore are ignored.
                var apiInfo = routeDataDict["api"].ToString().Split('_');
                // "Mail" alone splits into one part and is refused here with 403.
                if (apiInfo.Length < 2)
                {
                    var message = new
                    {
                        status = "error",
                        message = "Invalid route permission"
                    };
                    actionContext.Response = actionContext.Request.CreateResponse(HttpStatusCode.Forbidden, message);
                    logger.LogWarning("ZalvalorAuthorizedAttribute - 'Invalid Route'");
                    return;
                }
                var area = apiInfo[0];
                var controller = apiInfo[1];
                // "_Inbox" or "Mail_" split into two parts, but one is empty, so they are refused
                // here.
                if (string.IsNullOrEmpty(area) || string.IsNullOrEmpty(controller))
                {
                    var message = new
                    {
                        status = "error",
                        message = "Invalid component."
                    };
                    actionContext.Response = actionContext.Request.CreateResponse(HttpStatusCode.Forbidden, message);
                    logger.LogWarning("ZalvalorAuthorizedAttribute - 'Invalid Component'");
                    return;
                }

                IDictionary<string, string> optionalParams = new Dictionary<string, string>();

                // The flag is sent only when true; false is conveyed by its absence.
                if(allowAnonymous)
                    optionalParams.Add("allowAnonymous", allowAnonymous.ToString());

                // These property names form the JSON the security service reads, so renaming one
                // changes the request contract.
                var content = new
                {
                    TokenId = accessToken,
                    HttpMethod = apiRequestMethod,
                    Area = area,
                    Controller = controller,
                    TenantId = tenantId,
                    SiteId = siteId,
                    Host = host,
                    Protocol = resourceProtocol,
                    OptionalParameters = optionalParams
                };

                var json = JsonConvert.SerializeObject(content);
                var payload = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
                var securityRequest = new HttpRequestMessage(HttpMethod.Post, appSettings.SecurityServiceBaseUrl + "/api/Security/Value/ValidateUhasPermission") { Content = payload };
                HttpResponseMessage securityResponse = await this.client.SendAsync(securityRequest);

                // The body is read before the status check, so an error reply must also
                // deserialize as HasAccessQueryResponse for its code and message to be forwarded.
                var reqResult = await securityResponse.Content.ReadAsAsync<HasAccessQueryResponse>();
                if (HttpStatusCode.OK != securityResponse.StatusCode)
                {
                    var message = new
                    {
                        status = reqResult.HttpStatusCode,
                        message = reqResult.ResponseMessage
                    };
                    // The security service's status code is passed through unchanged, so a 401
                    // there becomes a 401 to the caller.
                    actionContext.Response = actionContext.Request.CreateResponse(securityResponse.StatusCode, message);
                    logger.LogInformation("ZalvalorAuthorizedAttribute - StatusCode NOT OK:" + securityResponse.StatusCode);
                    return;
                }

                var uhasPermission = reqResult.PayLoad as IUhasPermission;
                // Access is granted when the filter allows anonymous use or the payload reports
                // HasAccess; the identity is then built from the payload's UserData.
                if (allowAnonymous || uhasPermission.HasAccess == true)
                {
                    // The identity name is the user id and its authentication type is "UHAS"; the
                    // principal gets no roles, so IsInRole is false and authorization data lives
                    // only in the claims.
                    var identity = new GenericIdentity(uhasPermission.UserData.UserId, "UHAS");
                    var claims = uhasPermission.UserData.GetClaims();
                    foreach (var claim in claims)
                    {
                        identity.AddClaim(claim);
                    }
                    var principal = new GenericPrincipal(identity, null);
                    // Setting the principal in all three places lets code reading any of them see
                    // the same user; HttpContext is null when not hosted under System.Web, hence
                    // the check.
                    Thread.CurrentPrincipal = principal;
                    actionContext.RequestContext.Principal = principal;
                    if (HttpContext.Current != null)
                    {
                        HttpContext.Current.User = principal;
                    }

                    logger.LogVerbose("ZalvalorAuthorizedAttribute - HasAccess");
                    // Returning without a Response lets Web API continue to the action.
                    return;
                }
                else
                {
                    var message = new
                    {
                        status = "unauthorized",
                        message = "You are not authorized."
                    };
                    // The security call succeeded but denied access, so the answer is 403 rather
                    // than the reply's own status.
                    actionContext.Response = actionContext.Request.CreateResponse(HttpStatusCode.Forbidden, message);
                    logger.LogInformation("ZalvalorAuthorizedAttribute - 'NoAccess'");
                    return;
                }
            }
            else
            {
                // Reached when the route lacks "api", a tenant, site or host header is missing, or
                // no protocol header value is http or https.
                logger.LogWarning("ZalvalorAuthorizedAttribute - ResourceHeaderValueAreNotValid");
                actionContext.Response = actionContext.Request.CreateResponse(HttpStatusCode.BadRequest, new
                {
                    status = "badrequest",
                    message = "Request is not valid."
                });
                return;
            }
        }
    }
}

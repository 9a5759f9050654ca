/*
 * Wraps each OWIN request to write an audit entry. Before calling the next middleware it
 * classifies the request as a query or command and reads the controller and action names from the
 * URL. Afterwards it gathers identity claims and the response status. The entry is always printed,
 * and it is stored in the tenant's MongoDB database only when it carries a tenant id.
 */
using Microsoft.Owin;
using Owin;
using Dalsalix.AppSuite.Common;
using Dalsalix.AppSuite.DataDefination.Core.PrimaryEntities;
using System;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using MongoDB.Driver;
using Dalsalix.AppSuite.DataDefination.Core;

namespace Dalsalix.Zalvalor.Infrastructure
{
    public class AuditLoggerMiddleware : OwinMiddleware
    {
        public AuditLoggerMiddleware(OwinMiddleware middleWare) : base(middleWare)
        {

        }

        public override async Task Invoke(IOwinContext context)
        {
            // Only GET counts as a query; every other verb, including HEAD or OPTIONS, is logged
            // as a command.
            var eventType = context.Request.Method.Equals("GET", StringComparison.InvariantCultureIgnoreCase) ? "QUERY" : "COMMAND";
            var actionName = AuditLoggerMiddleware.GetActionName(context.Request.Uri.Segments);
            var actionControllerName = AuditLoggerMiddleware.GetControllerName(context.Request.Uri.Segments);
            // The status code is read after this await, so the entry records the result produced
            // downstream.
            await Next.Invoke(context);
            var method = context.Request.Method;

            var emailAddress = string.Empty;
            var roles = new string[0];
            var errorMessage = string.Empty;
            var tenantId = string.Empty;
            var sessionId = string.Empty;
            var useremail = string.Empty;

            // Unauthenticated or non-claims requests keep the empty defaults, including an empty
            // tenant id.
            if (context.Request.User != null)
            {
                var claimsIdentity=context.Request.User.Identity as ClaimsIdentity;

                if (claimsIdentity != null)
                {
                    if (claimsIdentity.IsAuthenticated)
                    {
                        emailAddress = claimsIdentity.Name;
                        roles = claimsIdentity.Claims.Where(c => c.Type == ClaimTypes.Role).Select(c => c.Value).ToArray();
                        tenantId = claimsIdentity.Claims.SingleOrDefault(c => c.Type.Equals("tenant_id")).Value;
                        sessionId = claimsIdentity.Claims.SingleOrDefault(c => c.Type.Equals("session_id")).Value;
                        useremail = claimsIdentity.Claims.SingleOrDefault(c => c.Type == ClaimTypes.Email).Value;
                    }
                }
            }
            var auditLog = AuditLog.CreateNew(emailAddress, eventType, method, actionName, actionControllerName, AppConfig.AppSettings.ServiceName, roles, errorMessage, context.Response.StatusCode,tenantId,sessionId,useremail);
            auditLog.Print();

            if (!string.IsNullOrWhiteSpace(auditLog.TenantId))
            {
                await SaveAuditLog(auditLog);
            }
        }

        private static async Task SaveAuditLog(AuditLog auditLog)
        {
            // A new provider is built for each save from the shared tenant repository, and the
            // entry goes to the AuditLogs collection of that tenant's database.
            var dataContextProvider = new ZalvalorMongoDbDataContextProvider(TenantRepository.Current);
            var dbContext = dataContextProvider.GetTenantDataContext(auditLog.TenantId);
            var collection = dbContext.GetCollection<AuditLog>("AuditLogs");
            await collection.InsertOneAsync(auditLog);
        }

        private static string GetControllerName(String[] segments)
        {
            var controllerName = String.Empty;

            if (segments.Count() >= 2)
            {
                // Example: for /api/orders/list, Uri.Segments is /, api/, orders/, list, so the
                // second to last segment gives orders once the slash is removed; a bare / yields
                // an empty name.
                controllerName = segments[segments.Count() - 2];
            }

            return controllerName.Replace("/", string.Empty);
        }

        private static string GetActionName(String[] segments)
        {
            // The last segment is the action, list in the example above; for the root path it is
            // /, which becomes empty.
            var actionName = segments.Last();

            return actionName.Replace("/", String.Empty);
        }
    }
}

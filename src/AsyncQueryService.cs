/*
 * Runs a query by finding, in the Simple Injector container, the async handler registered for the
 * query's runtime type and result type, and awaiting its HandleAsync. Any failure, including a
 * missing handler registration, is logged with the current user, site and tenant. It is then
 * rethrown, wrapped with the handler name and the query as indented JSON.
 */
using Dalsalix.AppSuite.Common;
using Dalsalix.AppSuite.Logger;
using SimpleInjector;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading.Tasks;

namespace Dalsalix.Zalvalor.Infrastructure
{
    public class AsyncQueryService : IAsyncQueryService
    {
        private readonly Container container;

        public AsyncQueryService(Container container)
        {
            this.container = container;
        }

        public async Task<TResult> ExecuteQueryAsync<TResult>(IQuery<TResult> query)
        {
            // Uses the runtime type, so a GetUser query implementing IQuery<User> resolves
            // IAsyncQueryHandler<GetUser, User>; a null query throws here, outside the try, and is
            // not logged.
            var handlerInterfaceType = typeof(IAsyncQueryHandler<,>).MakeGenericType(query.GetType(), typeof(TResult));
            
            try
            {
                dynamic handler = this.container.GetInstance(handlerInterfaceType);
                // Casting the query to dynamic binds HandleAsync against its runtime type at call
                // time.
                TResult result = await handler.HandleAsync((dynamic)query);

                return result;
            }
            catch (Exception queryEx)
            {
                var securityContext = container.GetInstance<ISecurityContextProvider>().GetSecurityContext();
                var log = new Log
                {
                    CreatedBy = securityContext.UserName,
                    SiteId = securityContext.SiteName,
                    TenantId = securityContext.TenantId,
                };

                var message = $"Exception on executing handler {handlerInterfaceType.Name} with command {Newtonsoft.Json.JsonConvert.SerializeObject(query, Newtonsoft.Json.Formatting.Indented)}";
                ((IECAPLogger)new ZALVALORLogger(log))
                    .CreateExceptionLog(
                        this.GetType(),
                        MethodBase.GetCurrentMethod(),
                        new Dictionary<string, object> { { ExtensionMethods.GetVariableName(query, () => query), query } },
                        queryEx);

                // The original exception stays reachable as InnerException.
                throw new Exception(message, queryEx);
            }
        }
    }
}

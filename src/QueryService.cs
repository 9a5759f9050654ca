/*
 * Runs a query by resolving an IQueryHandler closed over the query's runtime type and its result
 * type, then returns whatever the handler's Handle gives back. When a call fails, it logs the
 * exception with the current user, site and tenant, then throws a new exception that holds the
 * handler name, the query as JSON and the original error.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using SimpleInjector;
using Dalsalix.AppSuite.Common;
using Dalsalix.AppSuite.Logger;

namespace Dalsalix.Zalvalor.Infrastructure
{
    public class QueryService : IQueryService
    {
        private readonly Container container;

        public QueryService(Container container)
        {
            this.container = container;
        }
        public TResult ExecuteQuery<TResult>(IQuery<TResult> query)
        {
            // For a query class Q that implements IQuery<int>, this resolves IQueryHandler<Q,
            // int>.
            var handlerType = typeof(IQueryHandler<,>).MakeGenericType(query.GetType(), typeof(TResult));

            try
            {
                dynamic handler = container.GetInstance(handlerType);
                // The dynamic call binds Handle on the concrete handler, and its result converts
                // to TResult on return.
                return handler.Handle((dynamic)query);
            }
            catch (Exception ex)
            {
                var securityContext = container.GetInstance<ISecurityContextProvider>().GetSecurityContext();
                var log = new Log
                {
                    CreatedBy = securityContext.UserName,
                    SiteId = securityContext.SiteName,
                    TenantId = securityContext.TenantId
                };
                var message = string.Format("Exception on executing handler {0} with command {1}",
                    handlerType.Name, Newtonsoft.Json.JsonConvert.SerializeObject(query, Newtonsoft.Json.Formatting.Indented));
                IECAPLogger logger = new ZALVALORLogger(log);
                logger.CreateExceptionLog(GetType(), MethodInfo.GetCurrentMethod(),
                    new Dictionary<string, object>
                    {
                        {query.GetVariableName(() => query), query}
                    }, ex);
                // The wrapped exception keeps the original as InnerException after the entry has
                // been logged.
                throw new Exception(message, ex);
            }

        }
    }
}

/*
 * Runs a query by building the closed IQueryHandler type from the query's runtime type and the
 * result type, resolving it from the container, giving it the current site token and calling
 * Handle through dynamic dispatch. Resolution and result-contract failures are thrown to the
 * caller; an exception from the handler instead becomes a new result object with StatusCode 1 and
 * the exception chain in Errors.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using FluentValidation.Results;
using Newtonsoft.Json;
using Dalsalix.AppSuite.Common;
using Dalsalix.AppSuite.Logger;
using SimpleInjector;

namespace Dalsalix.Zalvalor.Infrastructure.LegecyServiceProviders
{
    public class QueryService : IQueryService
    {
        private readonly Container container;
        private readonly IECAPLogger zalvalorLogger;

        public QueryService(Container container)
        {
            this.container = container;
            zalvalorLogger = new ZALVALORLogger(new Log());
        }

        public TResult ExecuteQuery<TResult>(IQuery<TResult> query)
        {
            dynamic handler;
            // Uses query.GetType(), so a query of runtime type Q passed as IQuery<R> resolves
            // IQueryHandler<Q, R>.
            var handlerType = typeof(IQueryHandler<,>).MakeGenericType(query.GetType(), typeof(TResult));
            zalvalorLogger.CreateInfoLog(GetType(), MethodInfo.GetCurrentMethod(), new Dictionary<string, object>(){{handlerType.GetVariableName(()=> handlerType),handlerType}});
            zalvalorLogger.CreateInfoLog(GetType(), MethodInfo.GetCurrentMethod(), new Dictionary<string, object>(),
                $"**Inside Query Bus**");

            try
            {
                handler = container.GetInstance(handlerType);
                zalvalorLogger.CreateInfoLog(GetType(), MethodInfo.GetCurrentMethod(), new Dictionary<string, object>(),
                    $"After container resolve");
            }
            catch (Exception ex)
            {
                throw ex;
            }
            
            if (handler == null)
            {
                zalvalorLogger.CreateInfoLog(GetType(), MethodInfo.GetCurrentMethod(), new Dictionary<string, object>(),
                    $"IOC container faield to resolve Handler for Tquery={query.GetType()},Tresult={typeof (TResult)},HandlerType={handlerType.AssemblyQualifiedName}");
                throw new Exception(string.Format("IOC container faield to resolve Handler for Tquery={0},Tresult={1},HandlerType={2}",
                    query.GetType(), typeof (TResult), handlerType.AssemblyQualifiedName));
            }
            
            // The contract is checked by property name, not by interface: any TResult with public
            // StatusCode and Errors properties passes, and one without them fails here before a
            // handler runs.
            var statusProperty = typeof(TResult).GetProperty("StatusCode");
            var errorsProperty = typeof(TResult).GetProperty("Errors");
            if (statusProperty == null || errorsProperty == null)
            {
                zalvalorLogger.CreateInfoLog(GetType(), MethodInfo.GetCurrentMethod(), new Dictionary<string, object>(),
                    $"Class {typeof (TResult).FullName} must implement {typeof (IQueryErrorResult).FullName}");
                throw new Exception(string.Format("Class {0} must implement {1}", typeof (TResult).FullName, typeof (IQueryErrorResult).FullName));
            }
            var securityProvider = container.GetInstance<ISecurityContextProvider>();
            // The token is read from the security context on every query rather than once per
            // service.
            handler.SiteToken = securityProvider.CurrentSiteToken;
            try
            {
                // The dynamic cast makes the call bind to the Handle overload for the runtime
                // query type.
                TResult returnVal = handler.Handle((dynamic)query);
                return returnVal;
            }
            catch (Exception e)
            {
                zalvalorLogger.CreateExceptionLog(GetType(), MethodInfo.GetCurrentMethod(), new Dictionary<string, object>(), e);
                var validationResult = new ValidationResult();
                validationResult.Errors.Add(new ValidationFailure("Exception Object", JsonConvert.SerializeObject(e)));
                // The first failure holds the whole exception as JSON, then one per exception in
                // the InnerException chain numbered from 1: an exception with one inner exception
                // gives three failures, the JSON, level1 with the outer message and level2 with
                // the inner.
                var counter = 0;

                while (e != null)
                {
                    validationResult.Errors.Add(new ValidationFailure(string.Format("Exception at level{0}", ++counter), e.Message));
                    e = e.InnerException;
                }
                // TResult needs a public parameterless constructor, and StatusCode must accept an
                // int for SetValue to succeed.
                var queryResult = Activator.CreateInstance(typeof(TResult));
                statusProperty.SetValue(queryResult, 1);
                errorsProperty.SetValue(queryResult, validationResult);
                zalvalorLogger.CreateInfoLog(GetType(), MethodInfo.GetCurrentMethod(), new Dictionary<string, object>(),
                    $"Succesfull handling of catch");
                return (TResult)queryResult;
            }
        }
    }
}

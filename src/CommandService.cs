/*
 * Sends commands and queries to their handlers, which it gets from the SimpleInjector container.
 * It builds the handler type at runtime from the command's concrete type and its entity type,
 * calls the handler through dynamic dispatch and wraps the ValidationResult it returns in a
 * CommandResponse. A null command gives back a failed response instead of throwing. When a handler
 * fails, it writes an exception log tagged with the current security context, then throws again
 * with the handler name and the command as JSON.
 */
using SimpleInjector;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using FluentValidation.Results;
using Dalsalix.AppSuite.Common;
using Dalsalix.AppSuite.DataDefination.Core;
using Dalsalix.AppSuite.Logger;

namespace Dalsalix.Zalvalor.Infrastructure
{
    public class CommandService : ICommandService
    {
        private readonly Container container;
        /// <summary>
        /// The container is kept so that a handler can be resolved on each call, along with the
        /// security context provider that is used when a call fails.
        /// </summary>
        public CommandService(Container container)
        {
            this.container = container;
        }
        public ICommandResponse Submit<E>(ICommand<E> command) where E : IEntity
        {
            // A null command gives back one ValidationFailure keyed "Exception", so callers get a
            // failed response rather than an exception.
            if (command == null)
                return new CommandResponse(
                    new ValidationResult(new List<ValidationFailure> { new ValidationFailure("Exception", "Command null") }));

            // The runtime type is used, not ICommand<E>: a command class X that implements
            // ICommand<Order> resolves GenericCommandHandler<X, Order>.
            var handlerType = typeof(GenericCommandHandler<,>).MakeGenericType(command.GetType(), typeof(E));

            try
            {
                // Both values are dynamic because the closed handler type is only known at
                // runtime, and the dynamic cast binds Handle against the command's concrete type.
                dynamic handler = container.GetInstance(handlerType);
                ValidationResult validationResult = handler.Handle((dynamic)command);
                return new CommandResponse(validationResult);
            }
            catch (Exception ex)
            {
                // The catch also covers a handler that can't be resolved; each log entry records
                // the user, site and tenant of the current security context.
                var securityContext = container.GetInstance<ISecurityContextProvider>().GetSecurityContext();
                var log = new Log
                {
                    CreatedBy = securityContext.UserName,
                    SiteId = securityContext.SiteName,
                    TenantId = securityContext.TenantId
                };
                // The command is serialized as indented JSON so the thrown message shows the exact
                // input the handler got.
                var message = string.Format("Exception on executing handler {0} with command {1}",
                    handlerType.Name, Newtonsoft.Json.JsonConvert.SerializeObject(command, Newtonsoft.Json.Formatting.Indented));
                IECAPLogger logger = new ZALVALORLogger(log);
                logger.CreateExceptionLog(GetType(), MethodInfo.GetCurrentMethod(),
                    new Dictionary<string, object>
                    {
                        {command.GetVariableName(() => command), command}
                    }, ex);
                // The original exception is kept as InnerException, so callers can still reach the
                // handler's own error.
                throw new Exception(message, ex);
            }

        }
        public async Task<ICommandResponse> SubmitAsync<E>(ICommand<E> command) where E : IEntity
        {
            if (command == null)
                return new CommandResponse(
                    new ValidationResult(new List<ValidationFailure> { new ValidationFailure("Exception", "Command null") }));

            // The async handler type is closed the same way as in Submit, but from
            // GenericAsyncCommandHandler<,>.
            var handlerType = typeof(GenericAsyncCommandHandler<,>).MakeGenericType(command.GetType(), typeof(E));

            try
            {
                dynamic handler = container.GetInstance(handlerType);
                var task = handler.HandleAsync((dynamic)command);
                // The await sits inside the try, so a fault in the awaited handler task reaches
                // the same logging path as a synchronous failure.
                ValidationResult validationResult = await task;
                return new CommandResponse(validationResult);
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
                    handlerType.Name, Newtonsoft.Json.JsonConvert.SerializeObject(command, Newtonsoft.Json.Formatting.Indented));
                IECAPLogger logger = new ZALVALORLogger(log);
                logger.CreateExceptionLog(GetType(), MethodInfo.GetCurrentMethod(),
                    new Dictionary<string, object>
                    {
                        {command.GetVariableName(() => command), command}
                    }, ex);
                throw new Exception(message, ex);
            }
        }
    }
}

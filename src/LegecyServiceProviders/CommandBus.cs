/*
 * Dispatches a command to the handler the SimpleInjector container holds for its type, and turns a
 * null command or any exception from the handler into validation errors on the returned
 * CommandResponse. The site token is read from the security context once, when the bus is built,
 * and assigned to the handler before each call, so every submit through one bus instance carries
 * the same token.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using FluentValidation.Results;
using Dalsalix.AppSuite.Common;
using Dalsalix.AppSuite.Logger;
using SimpleInjector;

namespace Dalsalix.Zalvalor.Infrastructure.LegecyServiceProviders
{
    public class CommandBus : ICommandBus
    {
        private readonly Container container;
        private readonly IECAPLogger zalvalorLogger;
       private readonly ISiteToken siteToken;

        public CommandBus(Container container)
        {
            this.container = container;
	    // The token is captured here, not per submit, so a long-lived bus keeps handing out the
	    // token it saw at construction.
	    var securityContextProvider = this.container.GetInstance<ISecurityContextProvider>();
	    siteToken = securityContextProvider.CurrentSiteToken;
	    zalvalorLogger = new ZALVALORLogger(new Dalsalix.AppSuite.Logger.Log());
        }
        /// <summary>
        /// On every command submit it resolves an appropriate handler and invokes the handle method.
        /// The handler receives the current site token before it is invoked.
        /// Failures are returned as validation errors on the command response.
        /// </summary>
        /// <typeparam name="TCommand">ICommand type for which the handle method will be invoked.</typeparam>
        /// <param name="command">The ICommand object</param>
        public CommandResponse Submit<TCommand>(TCommand command) where TCommand : ICommand
        {
            var commandResponse = new CommandResponse();
            // Resolution runs before the try block, so an exception the container throws here
            // reaches the caller instead of becoming an error on the response.
            var handler = container.GetInstance(typeof(ICommandHandler<TCommand>)) as ICommandHandler<TCommand>;
			zalvalorLogger.CreateInfoLog(this.GetType(), MethodInfo.GetCurrentMethod(), new Dictionary<string, object>(), $"CommandHandler found {handler != null}");
            try
            {
                // If the resolved object is not an ICommandHandler<TCommand>, the as-cast leaves
                // handler null and this assignment throws, which the catch below reports as an
                // "Exception" error.
                handler.SiteToken = siteToken;
				zalvalorLogger.CreateInfoLog(this.GetType(), MethodInfo.GetCurrentMethod(), new Dictionary<string, object>(), $"SiteToken found {handler.SiteToken != null}");
                if (command != null )
                {
                    commandResponse = handler.Handle(command);
                    
                }
                else
                {
                    // This path never calls Handle; the response stays the empty one created
                    // above, with one failure naming the command and handler types.
                    var failure = new List<ValidationFailure>
                                      {
                                          new ValidationFailure("Command object failed to initialized",
                                                                string.Format("Command type {0} is null or failed to inilitize for Handler {1}",
                                                                              typeof(TCommand).Name,
                                                                              handler.GetType().Name))
                                      };
                    commandResponse.Errors = new ValidationResult(failure);
                }
            }
            catch (Exception e)
            {
                zalvalorLogger.CreateExceptionLog(this.GetType(), MethodInfo.GetCurrentMethod(), new Dictionary<string, object>(), e);
                var failure = new List<ValidationFailure>
                {
                    new ValidationFailure("Exception",
                        e.Message)
                };
                // If Handle threw, commandResponse is still the fresh instance from the start, so
                // only this error is returned.
                commandResponse.Errors = new ValidationResult(failure);
            }

            return commandResponse;
        }
    }
}

/*
 * Builds a CommandBus over the SimpleInjector container given at construction; each GetCommandBus
 * call creates a new instance sharing that container.
 */
using Dalsalix.AppSuite.Common;
using SimpleInjector;

namespace Dalsalix.Zalvalor.Infrastructure.LegecyServiceProviders
{
    public class CommandBusProvider
    {
        private readonly Container container;

        public CommandBusProvider(Container container)
        {
            this.container = container;
        }

        public ICommandBus GetCommandBus()
        {
            return new CommandBus(container);
        }
    }
}

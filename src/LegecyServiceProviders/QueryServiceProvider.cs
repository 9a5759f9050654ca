/*
 * Hands out a new QueryService on each call, every one sharing the container given to the
 * provider.
 */
using SimpleInjector;
using Dalsalix.AppSuite.Common;

namespace Dalsalix.Zalvalor.Infrastructure.LegecyServiceProviders
{
    public class QueryServiceProvider
    {
        private readonly Container container;

        public QueryServiceProvider(Container container)
        {
            this.container = container;
        }

        public IQueryService GetQueryService()
        {
            return new QueryService(container);
        }
    }
}

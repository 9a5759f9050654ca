/*
 * Bundles the specification, synchronous domain service and entity mapper for
 * GenericCommandHandler, which copies them in its constructor; if CreateFactory has not run first,
 * the handler keeps nulls.
 */
using Dalsalix.AppSuite.DataDefination.Core;

namespace Dalsalix.Zalvalor.Infrastructure
{
    public abstract class Factory<C, E> where C : ICommand<E> where E : IEntity
    {
        public ISpecification<E> Specification { get; private set; }
        public IDomainService<E> DomainService { get; private set; }
        public IEntityMapper<E, C> EntityMapper { get; private set; }

        public virtual void CreateFactory(ISpecification<E> validator, IDomainService<E> domainService, IEntityMapper<E, C> entityMapper)
        {
            Specification = validator;
            DomainService = domainService;
            EntityMapper = entityMapper;
        }
    }
}

/*
 * Synchronous contract for running domain logic against a single entity.
 */
namespace Dalsalix.Zalvalor.Infrastructure
{
    using Dalsalix.AppSuite.DataDefination.Core;

    public interface IDomainService<E> where E : IEntity
    {
        void Process(E entity);
    }
}

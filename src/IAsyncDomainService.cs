/*
 * Asynchronous contract for running domain logic against a single entity.
 */
namespace Dalsalix.Zalvalor.Infrastructure
{
    using System.Threading.Tasks;
    using Dalsalix.AppSuite.DataDefination.Core;

    public interface IAsyncDomainService<E> where E : IEntity
    {
        Task ProcessAsync(E entity);
    }
}

/*
 * Asynchronous handler that turns a query of one type into a result.
 */
namespace Dalsalix.Zalvalor.Infrastructure
{
    using System.Threading.Tasks;

    public interface IAsyncQueryHandler<TQuery, TResult>
    {
        Task<TResult> HandleAsync(TQuery query);
    }
}

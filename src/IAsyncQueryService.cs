/*
 * Runs a query asynchronously, with the result type fixed by the query's own type parameter.
 */
namespace Dalsalix.Zalvalor.Infrastructure
{
    using System.Threading.Tasks;
    using SimpleInjector;

    public interface IAsyncQueryService
    {
        Task<TResult> ExecuteQueryAsync<TResult>(IQuery<TResult> query);
    }
}

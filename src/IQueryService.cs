/*
 * Runs a query, with the result type taken from the query's type parameter.
 */
namespace Dalsalix.Zalvalor.Infrastructure
{
    public interface IQueryService
    {
        TResult ExecuteQuery<TResult>(IQuery<TResult> query);
    }
}

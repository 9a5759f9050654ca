/*
 * Synchronous handler that turns a query of one type into a result.
 */
namespace Dalsalix.Zalvalor.Infrastructure
{
    public interface IQueryHandler<TQuery, TResult>
    {
        TResult Handle(TQuery query);
    }
}

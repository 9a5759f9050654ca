namespace Dalsalix.Zalvalor.Infrastructure
{
    /// <summary>
    /// A query whose handler answers with TResult.
    /// </summary>
    public interface IQuery<TResult>
    {
    }
}

/*
 * Result of a query, with a total count and error messages. A null message array becomes empty,
 * and StatusCode is 1 when any error exists, else 0.
 */
namespace Dalsalix.Zalvalor.Infrastructure
{
    public class QueryResponse
    {
        public QueryResponse(long totalCount, string[] errorMessages)
        {
            ErrorMessages = errorMessages == null ? new string[0] : errorMessages;
            TotalCount = totalCount;
        }

        public long TotalCount { get; private set; }

        public int StatusCode => ErrorMessages.Length > 0 ? 1 : 0;

        public string[] ErrorMessages { get; private set; }
    }
}

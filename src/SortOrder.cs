/*
 * Sort direction; the signed values let a caller pass it directly wherever 1 or -1 selects the
 * order.
 */
namespace Dalsalix.Zalvalor.Infrastructure
{
    public enum SortOrder
    { 
        Ascending = 1,
        Descending = -1
    }
}

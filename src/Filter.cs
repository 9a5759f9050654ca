/*
 * Pairs a field name with a value to filter by, both as strings.
 */
namespace Dalsalix.Zalvalor.Infrastructure
{
    public class Filter
    {
        public string Field { get; set; }
        public string Value { get; set; }
    }
}

/*
 * Describes one feature map entry: a generated id for one service's controller action.
 */
namespace Dalsalix.Zalvalor.Infrastructure
{
    public class FeatureMap
    {
        public string Id { get; set; }
        
        public string Service { get; set; }
        
        public string Controller { get; set; }
        
        public string Action { get; set; }
    }
}

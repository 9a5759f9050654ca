/*
 * One feature read from the registration JSON files: its Id and the service, controller and action
 * it is matched against.
 */
namespace Dalsalix.Zalvalor.Infrastructure
{
    public class Feature
    {
        public string Id { get; set; }
        public string Service { get; set; }
        public string Controller { get; set; }
        public string Action { get; set; }
    }
}

/*
 * Describes one discovered API action by service, controller, action and a combined id.
 */
namespace Dalsalix.Zalvalor.Infrastructure
{
    public class Resource
    {
        public string ResourceId { get; set; }
        public string Service { get; set; }
        public string Controller { get; set; }
        public string Action { get; set; }
    }
}

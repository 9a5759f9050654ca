/*
 * An HttpResponse that also carries the response as a string.
 */
namespace Dalsalix.Zalvalor.Infrastructure
{
    public class StringResponse : HttpResponse
    {
        public string Response { get; set; }
    }
}

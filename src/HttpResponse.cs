/*
 * Describes an HTTP call's outcome: its status code, reason phrase, requested URI and any error
 * message.
 */
using System.Net;

namespace Dalsalix.Zalvalor.Infrastructure
{
    public class HttpResponse
    {
        public HttpStatusCode HttpStatusCode { get; set; }
        public string ResponsePhrase { get; set; }
        public string RequestUri { get; set; }
        public string ErrorMessage { get; set; }
    }
}

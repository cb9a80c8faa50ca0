// Stand-in for SimpleHttpServer.Models.HttpResponse (outside library, not served): what a route
// answers; the server writes it as an HTTP/1.1 response.
using System.Collections.Generic;

namespace SimpleHttpServer.Models
{
    public class HttpResponse
    {
        /// <summary>Numeric status code as text, e.g. "200".</summary>
        public string StatusCode { get; set; } = "200";

        public string ReasonPhrase { get; set; } = "OK";

        public byte[] Content { get; set; }

        public Dictionary<string, string> Headers { get; set; } = new Dictionary<string, string>();
    }
}

// Stand-in for SimpleHttpServer.Models.Route (outside library, not served): one route of the
// server, matched by HTTP method and a regular expression over the request URL.
using System;

namespace SimpleHttpServer.Models
{
    public class Route
    {
        public string Name { get; set; }

        /// <summary>Matched with Regex.IsMatch against the request target (path and query).</summary>
        public string UrlRegex { get; set; }

        /// <summary>GET, POST, OPTIONS, … compared without regard to case.</summary>
        public string Method { get; set; }

        public Func<HttpRequest, HttpResponse> Callable { get; set; }
    }
}

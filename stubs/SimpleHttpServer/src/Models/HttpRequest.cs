// Stand-in for SimpleHttpServer.Models.HttpRequest (outside library, not served): one parsed request.
using System.Collections.Generic;

namespace SimpleHttpServer.Models
{
    public class HttpRequest
    {
        public string Method { get; set; }

        /// <summary>The request target as sent, e.g. "/v2/1234/playback".</summary>
        public string Url { get; set; }

        /// <summary>The target without its query string.</summary>
        public string Path { get; set; }

        /// <summary>The body decoded as UTF-8; empty when there is none.</summary>
        public string Content { get; set; }

        public Route Route { get; set; }

        public Dictionary<string, string> Headers { get; set; } = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
    }
}

// Stand-in for Algolia's SearchResponse<T> (the Algolia.Search package is not served here): the page
// of hits a search returns, with the facet counts over all hits.
using System.Collections.Generic;

namespace Algolia.Search.Models.Search
{
    public class SearchResponse<T>
    {
        public List<T> Hits { get; set; } = new List<T>();
        public int NbHits { get; set; }
        public int NbPages { get; set; }

        /// <summary>For each facet, the count of hits for each of its values.</summary>
        public Dictionary<string, Dictionary<string, long>> Facets { get; set; } = new Dictionary<string, Dictionary<string, long>>();
    }
}

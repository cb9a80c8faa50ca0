// Stand-in for the maker's motion library search models (the client library is not in this
// repository): the query sent and the hits returned.
using System.Collections.Generic;
using JalvorixTeams.models;

namespace TeamSearch.models
{
    public class SearchFilterInput
    {
        public SearchFilterInput(string query, int page, Dictionary<string, List<string>> filters, List<List<string>> facetFilters,
                                 List<string> facets, bool onlyApproved = true)
        {
            this.query = query;
            this.page = page;
            this.filters = filters;
            this.facetFilters = facetFilters ?? new List<List<string>>();
            this.facets = facets;
            this.onlyApproved = onlyApproved;
        }

        public string query { get; }
        public int page { get; private set; }

        /// <summary>For each facet, the values a hit must have one of.</summary>
        public Dictionary<string, List<string>> filters { get; }

        /// <summary>Groups of facet filters: a hit must match one filter of every group.</summary>
        public List<List<string>> facetFilters { get; }

        /// <summary>The facets to count over the hits ("*" for all).</summary>
        public List<string> facets { get; }

        /// <summary>Whether only assets the team's library approved are searched.</summary>
        public bool onlyApproved { get; }

        public void SetPage(int page)
        {
            this.page = page;
        }
    }

    /// <summary>A motion library asset as the search returns it.</summary>
    public class MotionLibraryAssetHit : RmpMotionAsset
    {
    }
}

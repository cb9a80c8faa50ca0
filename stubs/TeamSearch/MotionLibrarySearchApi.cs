// Stand-in for the maker's hosted motion library search (the client library is not in this
// repository): no search service can be reached in this build, so every search fails as it would with
// no connection, and nothing reaches the network.
using System.Threading.Tasks;
using Algolia.Search.Models.Search;
using JalvorixTeams;
using TeamSearch;
using TeamSearch.models;

namespace TeamSession
{
    public class MotionLibrarySearchApi
    {
        /// <summary>The sorting of the index that searches go to.</summary>
        public LibraryResultsSorting SearchIndex { get; private set; }

        public void SetMotionLibrarySearchIndex(LibraryResultsSorting sorting)
        {
            SearchIndex = sorting;
        }

        public Task<SearchResponse<T>> SearchMotionLibrary<T>(SearchFilterInput searchInput) =>
            Task.FromException<SearchResponse<T>>(new ApiException(ApiException.ApiResult.ServiceUnavailable,
                                                                   "SearchMotionLibrary: the search service is not available in this build."));
    }
}

namespace TeamSearch
{
    /// <summary>The orders results can be sorted in; each is a search index of its own.</summary>
    public enum LibraryResultsSorting
    {
        By_Relevance,
        NameA2Z,
        Newest,
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Algolia.Search.Models.Search;
using Entities.Abstractions.Generics;
using BeldaRel.models;
using JalvorixTeams;
using TeamSearch;
using TeamSearch.models;
using Entities;
using TeamSession;
using JalvorixTeams.models;
using JalvorixTeams.models.auth;

namespace BeldaRel
{
	/// <summary>
	/// The main component that handles all the search logic for motion library (and in the future Jalvorix VR library)
	/// </summary>
	public class MotionLibrarySearch
	{
		#region <-- Start-up -->

		public class LibrarySearchResults
		{
			public readonly SearchResponse<MotionLibraryAssetHit> searchResponse;
			public readonly SearchFilterInput searchFilterInput;
			public readonly LibraryResultsSorting sorting;

			public LibrarySearchResults(SearchResponse<MotionLibraryAssetHit> searchResponse, SearchFilterInput searchFilterInput = null, LibraryResultsSorting sorting = LibraryResultsSorting.By_Relevance)
			{
				this.searchResponse = searchResponse;
				this.searchFilterInput = searchFilterInput;
				this.sorting = sorting;
			}
		}

		public MotionLibrarySearch(AuthEnvironment environment)
		{
			_environment = environment;
		}

		/// <summary>
		/// Facet values with fewer hits than this are left out of the filter UI. For example, a
		/// category with 9 assets is hidden and one with 10 is shown.
		/// </summary>
		private const int MIN_SEARCH_PARAMETER_HITS_FILTER = 10;
		public static readonly string PUBLISHERS_FACET_NAME = "organization";
		public static readonly string PRICE_FACET_NAME = "price_category";
		public static readonly string CATEGORIES_FACET_NAME = "categories";

		// The facets (filters) to show in the client's filter UI , Right now that's the categories filter and the publishers (organization) filter
		private readonly List<string> _searchFacetsToShow = new List<string>()
		{
			"categories",
			"is_looping",
			"actor_gender",
			"organization",
			"price_category",
			"sub_categories"
		};

		// A constant values that describe the price (in the UI) for each of the current price categories
		private readonly Dictionary<string, string> _priceCategoryToDisplayName = new Dictionary<string, string>()
		{
			{"STANDARD", "$3"},
			{"PLUS", "$6"},
			{"PRO", "$20"}
		};
		/// <summary>
		/// This is null until SetOrganizationCache runs, and GetOrganizationName throws before
		/// then.
		/// </summary>
		private Dictionary<string, RmpOrganization> _organizationsCache; 
		
		private readonly AuthEnvironment _environment;

		public readonly Dictionary<string, EventList<IMotionLibrarySearchParameter>>
			currentSearchFacetsDictionary = new Dictionary<string, EventList<IMotionLibrarySearchParameter>>();

		public readonly EventList<MotionLibraryAssetViewData> cachedAllMotionLibraryAssets = new EventList<MotionLibraryAssetViewData>();

		private MotionLibrarySearchApi _motionLibrarySearchApi;
		

		public event EventHandler<string> onSearchRequested; 
		public event EventHandler onSearchResultsReturned;
		
		#endregion

		#region <-- Public API -->

		/// <summary>
		/// (Async) Search the motion library with a specific index and only return the assets that are approved by the current
		/// user's motion library team
		/// 
		/// This is a wrapper method that performs a basic search with sorting and filters and builds the filterInputs required by the 
		/// main search method
		/// </summary>
		/// <param name="textQuery">The textual query to search by</param>
		/// <param name="page">The requested page</param>
		/// <param name="filters">A dictionary between filter facets and the values to filter by for each facet</param>
		/// <param name="sorting">Sorting by </param>
		/// <param name="idsToSearch">If not null, only search the motion library for the following asset IDs</param>
		/// <returns></returns>
		public async Task<LibrarySearchResults> SearchMotionLibrary(string textQuery = "", int page = 0, Dictionary<string, List<string>> filters = null, LibraryResultsSorting sorting = LibraryResultsSorting.By_Relevance, List<string> idsToSearch = null)
		{
			onSearchRequested?.Invoke(this, textQuery);
			// The index is switched before searching because the sorting is chosen by index, not
			// by a query parameter.
			_motionLibrarySearchApi.SetMotionLibrarySearchIndex(sorting);
			
			// The empty facetFilters list lets the id list be appended as one OR group of asset id
			// filters.
			var searchInput = new SearchFilterInput(textQuery, page, filters, new List<List<string>>(), new List<string>() {"*"});
			if (idsToSearch != null)
			{
				searchInput.facetFilters.Add(idsToSearch);
			}
            var result = await SearchMotionLibrary(searchInput, page);
            // An empty id list means "no allowed assets". The response is blanked here because an
            // empty filter group would not restrict the search.
            if (idsToSearch?.Count == 0)
			{
			    result.Hits.Clear();
			    result.NbPages = 0;
			    result.NbHits = 0;
			}
			// The sorting passed in is not echoed here; the result always reports By_Relevance.
			return new LibrarySearchResults(result, searchInput, LibraryResultsSorting.By_Relevance);
		}
		
		private async Task<SearchResponse<MotionLibraryAssetHit>> SearchMotionLibrary(SearchFilterInput searchInput, int requestedPage = 0)
		{
			// Perform the search
			var searchResult = await _motionLibrarySearchApi.SearchMotionLibrary<MotionLibraryAssetHit>(searchInput);

			// if we left the library on a specific page and then entered again and re-searched while on some page then this case will take care of this
			// case: the requested page is greater than the number of pages returned from the search
			// solution: get the last available page for the search input and re-search the library internally with this page
			if (requestedPage >= searchResult.NbPages && searchResult.NbPages > 0)
			{
				searchInput.SetPage(searchResult.NbPages - 1);
				// re-search library (internally) for a valid page result for this specific search
				searchResult = await _motionLibrarySearchApi.SearchMotionLibrary<MotionLibraryAssetHit>(searchInput);
			}

			onSearchResultsReturned?.Invoke(this, EventArgs.Empty);
			
			return searchResult;
		}


		/// <summary>
		/// (Async) Search only the motion library assets published by a specific publisher using the publisher name
		/// </summary>
		/// <param name="publisherId">The publisher ID to search</param>
		/// <param name="sorting">Should the results be sorted</param>
		/// <param name="idsToSearch">If not null, only search the motion library for the following asset IDs</param>
		/// <returns>Searched assets list</returns>
		public async Task<LibrarySearchResults> SearchForSpecificPublisher(string publisherId, LibraryResultsSorting sorting = LibraryResultsSorting.By_Relevance, List<string> idsToSearch = null)
		{
			return await SearchForSpecificFacetParameter(PUBLISHERS_FACET_NAME, publisherId, sorting, idsToSearch);
		}

		/// <summary>
		/// (Async) Search only the motion library assets within a specific category using the category name
		/// </summary>
		/// <param name="categoryName">The category you want to look for in the Algolia index</param>
		/// <param name="sorting">Should the results be sorted</param>
		/// <param name="idsToSearch">If not null, only search the motion library for the following asset IDs</param>
		/// <returns>Searched assets list</returns>
		public async Task<LibrarySearchResults> SearchForSpecificCategory(string categoryName, LibraryResultsSorting sorting = LibraryResultsSorting.By_Relevance, List<string> idsToSearch = null)
		{
			return await SearchForSpecificFacetParameter(CATEGORIES_FACET_NAME, categoryName, sorting, idsToSearch);
		}

		// Helper function
		private async Task<LibrarySearchResults> SearchForSpecificFacetParameter(string facetName, string parameterName, LibraryResultsSorting sorting = LibraryResultsSorting.By_Relevance, List<string> idsToSearch = null)
		{
			var filters = new Dictionary<string, List<string>> {{facetName, new List<string> {parameterName}}};
			
			// A null text query is passed through as is, not replaced by an empty string.
			return await SearchMotionLibrary(null, 0, filters, sorting, idsToSearch);
		}
		

		public void ClearTeam()
		{
			// Until InitializeMotionLibrarySearchApi runs again, searches throw because the API
			// reference is null.
			_motionLibrarySearchApi = null;
		}
		#endregion
		
		#region <-- Cache Caretaker -->

		/// <summary>
		/// Initialize the motion library search Api
		/// </summary>
		internal Task InitializeMotionLibrarySearchApi(IProgress<float> progressor, LibraryResultsSorting sortingType = LibraryResultsSorting.Newest)
		{
			// Create the search api and set it in the assigned sorting type
			if(_motionLibrarySearchApi == null)
				_motionLibrarySearchApi = new MotionLibrarySearchApi();
			
			_motionLibrarySearchApi.SetMotionLibrarySearchIndex(sortingType);

			// Report to progress that we finished this task
			progressor.Report(0.4f);
			return Task.CompletedTask;
			
		}

		/// <summary>
		/// Sets a cache of all the assets within the library
		/// </summary>
		internal async Task SetAllMotionLibraryAssetsCache(IProgress<float> progressor)
		{
			// This cache is filled from one unfiltered search. It only holds the hits returned for
			// page 0.
			var searchInput = new SearchFilterInput("", 0, null, null, new List<string>() { "*" }, false);

			var results = await _motionLibrarySearchApi.SearchMotionLibrary<MotionLibraryAssetHit>(searchInput);

			progressor.Report(0.5f);
			PopulateCurrentSearchFacetsDictionary(results.Facets, currentSearchFacetsDictionary);
			// Items are appended without clearing, so calling this again adds duplicates.
			cachedAllMotionLibraryAssets.AddRange(results.Hits.Select(x => new MotionLibraryAssetViewData(x)));

			progressor.Report(0.6f);
			
		}

		/// <summary>
		/// Updating the search facet cache within the current search facets dictionary
		/// </summary>
		/// <param name="facetsInput"></param>
		/// <param name="eventDictionaryToAddTo"></param>
		private void PopulateCurrentSearchFacetsDictionary(
			Dictionary<string, Dictionary<string, long>> facetsInput,
			Dictionary<string, EventList<IMotionLibrarySearchParameter>> eventDictionaryToAddTo)
		{
			// Clear the Event dictionary before populating it with new facets
			eventDictionaryToAddTo.Clear();

			// For each facet check if it's one of the facets we need to show (Pre defined in the _searchFacetsToShow list)
			foreach (var keyValuePair in facetsInput)
			{
				if (!_searchFacetsToShow.Contains(keyValuePair.Key))
				{
					continue;
				}
				
				// Loop over the actual filter results value for a specific facet (key value pair) and check if it has enough using the MIN_SEARCH_PARAMETER_HITS_FILTER
				// filter
				foreach (var facet in keyValuePair.Value)
				{
					if (facet.Value < MIN_SEARCH_PARAMETER_HITS_FILTER)
					{
						continue;
					}
					
					// Facets that are neither publisher nor price, and price keys that are not
					// mapped, keep an empty display string.
					var displayString = "";
					
					if (keyValuePair.Key == PUBLISHERS_FACET_NAME)
					{
						// Unknown organization ids fall back to the raw id as the display name.
						displayString = GetOrganizationName(facet.Key);
					}

					if (keyValuePair.Key == PRICE_FACET_NAME)
					{
						if (_priceCategoryToDisplayName.ContainsKey(facet.Key))
						{
							displayString = _priceCategoryToDisplayName[facet.Key];
						}
					}
					// A facet key is added only once at least one value passes the hit threshold.
					// Facets with no qualifying values are absent, not empty.
					if(!eventDictionaryToAddTo.ContainsKey(keyValuePair.Key))
					{
						eventDictionaryToAddTo.Add(keyValuePair.Key, new EventList<IMotionLibrarySearchParameter>());
					}
						
					// Parse the facet to an internal display name (organization ID to organization name)
					eventDictionaryToAddTo[keyValuePair.Key].Add(new MotionLibraryFacetParameter(keyValuePair.Key, facet.Key, displayString, facet.Value));
				}
			}
		}

		internal void SetOrganizationCache(Dictionary<string, RmpOrganization> organizationsCache)
		{
			_organizationsCache = organizationsCache;
		}

		internal string GetOrganizationName(string id)
		{
			// The lookup throws if the organization cache was never set.
			if (!_organizationsCache.ContainsKey(id))
			{
				return id;
			}
			return _organizationsCache[id].name;
		}

		/// <summary>
		/// Gets a specific search parameter (Like the category facet parameter of 'Animal', etc.) to use for search requests.
		/// This parameter is cached by [PopulateCurrentSearchFacetsDictionary]
		/// </summary>
		/// <param name="categoryName">Example - The categories search category facet</param>
		/// <param name="parameterName">Example - the 'Animal' facet</param>
		/// <returns></returns>
		internal IMotionLibrarySearchParameter GetSearchParameter(string categoryName, string parameterName)
		{
			// Returns null when the facet was not cached, including when all of its values fell
			// below the hit threshold.
			if (!currentSearchFacetsDictionary.ContainsKey(categoryName))
			{
				return null;
			}

			foreach (var searchParameter in currentSearchFacetsDictionary[categoryName])
			{
				if (searchParameter.GetFilterParameterName().Equals(parameterName))
				{
					return searchParameter;
				}
			}

			return null;
		}

		#endregion
	}
}

/*
 * Fronts the Motion Library for callers by combining a MotionLibrarySearch, a purchase controller
 * created on the first InitializeAndLoad, and an ILibraryAssetDownloader. InitializeAndLoad must
 * finish before GetCartData is used, since that method uses the controller without a null check.
 * The other cart helpers fall back to defaults such as an empty cart, zero items or
 * AssetState.Unknown. Each search first cancels the Download token sources, which the queued
 * thumbnail downloads use. The controller's events are raised again with this manager as sender.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Entities.Abstractions.Generics;
using Entities.Animation;
using Entities.Persistence.Notifications;
using EntityTypes.MotionLibrary;
using BeldaRel.Interfaces;
using BeldaRel.models;
using JalvorixTeams;
using JalvorixTeams.models;
using JalvorixTeams.models.auth;
using JalvorixTeams.models.ValueObjects;
using Serilog;
using TeamSearch;
using static BeldaRel.MotionLibrarySearch;

namespace BeldaRel
{
    public class MotionLibraryManager : IDisposable, IMotionLibraryManager
    {
        private readonly ILogger _logger;
        private readonly Session _session;
        private readonly MotionLibrarySearch _motionLibrarySearch;
        private IMotionLibraryPurchaseController _motionLibraryPurchaseController;
        private readonly ILibraryAssetDownloader _libraryAssetDownloader;

        /// <summary>
        /// Keyed by organization id, refilled from scratch by PopulateOrganizations and handed to
        /// the search object.
        /// </summary>
        private readonly Dictionary<string, RmpOrganization> _organizationsCache = new Dictionary<string, RmpOrganization>();

        public event EventHandler<CartUpdatedEventArgs> onCartUpdated;

        public event EventHandler onTeamLibraryDataUpdated;

        public event EventHandler onSearchResultsReturned;

        public event EventHandler<List<MotionLibraryAssetViewData>> onTeamPurchaseCompleted;

        public event EventHandler onTeamBalanceTopUp;

        public MotionLibraryManager(ILogger logger, Session session, ILibraryAssetDownloader libraryAssetDownloader, AuthEnvironment environment = AuthEnvironment.production)
        {
            _logger = logger.ForContext<MotionLibraryManager>();
            // A null session fails here rather than on the first API call.
            _session = session ?? throw new ArgumentNullException(nameof(session));
            _libraryAssetDownloader = libraryAssetDownloader;
            // The search object is built for the given auth environment, production by default.
            _motionLibrarySearch = new MotionLibrarySearch(environment);
            // Each search request raised by MotionLibrarySearch cancels pending thumbnail
            // downloads; see MotionLibrarySearch_OnSearchRequested.
            _motionLibrarySearch.onSearchRequested += MotionLibrarySearch_OnSearchRequested;
        }

        public void Dispose()
        {
            _motionLibrarySearch.onSearchRequested -= MotionLibrarySearch_OnSearchRequested;

            // The controller exists only after InitializeAndLoad, so there may be nothing to
            // unsubscribe.
            if (_motionLibraryPurchaseController != null)
            {
                _motionLibraryPurchaseController.onCartUpdated -= MotionLibraryPurchaseController_onCartUpdated;
                _motionLibraryPurchaseController.onTeamLibraryDataUpdated -= MotionLibraryPurchaseController_onTeamLibraryDataUpdated;
                _motionLibraryPurchaseController.onTeamPurchaseCompleted -= MotionLibraryPurchaseController_onTeamPurchaseCompleted;
                _motionLibraryPurchaseController.onTeamBalanceTopUp -= MotionLibraryPurchaseController_onTeamBalanceTopUp;
                _motionLibraryPurchaseController.UnsubscribeEvents();
            }
        }

        /// <summary>
        /// Filled by SetAllMotionLibraryAssetsCache during InitializeAndLoad.
        /// </summary>
        public EventList<MotionLibraryAssetViewData> motionLibraryNewestAssets => _motionLibrarySearch.cachedAllMotionLibraryAssets;

        public async Task InitializeAndLoad(TeamId teamId, IProgress<float> progressor)
        {
            // Progress on a first call runs 0.1 here, then 0.2 and 0.3 while the controller and
            // organizations are set up, then whatever the search steps report, then 1. The steps
            // are awaited in order because UpdateTeamCartData needs the controller created by the
            // first step.
            progressor.Report(0.1f);

            // Creates the controller and loads organizations only on the first call; later calls
            // skip both steps.
            await SetMotionLibraryApiInstance(progressor);

            await _motionLibrarySearch.InitializeMotionLibrarySearchApi(progressor, LibraryResultsSorting.Newest);

            await UpdateTeamCartData(teamId, progressor);

            await _motionLibrarySearch.SetAllMotionLibraryAssetsCache(progressor);

            progressor.Report(1f);
        }

        public List<RmpOrganization> GetOrganizations()
        {
            // Returns a new list, so callers can change it without touching the cache.
            return _organizationsCache.Values.ToList();
        }

        public string GetOrganizationName(string id)
        {
            return _motionLibrarySearch.GetOrganizationName(id);
        }

        public async Task PopulateOrganizations(IProgress<float> progressor)
        {

            var results = await _session.moLibApi.ListOrganizations();
            progressor.Report(0.2f);

            _organizationsCache.Clear();
            // mass update cache
            foreach (var result in results)
            {
                // Dictionary.Add throws ArgumentException if the results hold two organizations
                // with the same id.
                _organizationsCache.Add(result.id, result);
            }

            _motionLibrarySearch.SetOrganizationCache(_organizationsCache);
        }

        public void ClearTeam()
        {
            _motionLibrarySearch.ClearTeam();
        }

        public Task<LibrarySearchResults> SearchMotionLibraryAsync(string query = "", int page = 0, Dictionary<string, List<string>> filters = null, LibraryType libraryType = LibraryType.MotionLibrary, LibraryResultsSorting sorting = LibraryResultsSorting.NameA2Z)
        {
            // Cancels the Download-type token sources before searching, the same type
            // AssetDownloader.DownloadAssetAsync queues thumbnails under.
            CancellationTokenSourceProvidersManager.CancelAndDispose(CancellationTokenSourceTypes.Download);

            switch (libraryType)
            {
                case LibraryType.MotionLibrary:
                    return _motionLibrarySearch.SearchMotionLibrary(query, page, filters, sorting);

                case LibraryType.TeamLibrary:
                    // The team search is limited to owned asset ids, each written as
                    // "objectID:<id>".
                    return _motionLibrarySearch.SearchMotionLibrary(query, page, filters, sorting, GetTeamLibraryIds());

                // Unknown library types search the whole Motion Library.
                default:
                    return _motionLibrarySearch.SearchMotionLibrary(query, page, filters, sorting);
            }
        }

        public async Task<LibrarySearchResults> SearchForAllResults(LibraryType libraryType = LibraryType.MotionLibrary, LibraryResultsSorting sorting = LibraryResultsSorting.NameA2Z)
        {
            // Searches with an empty query, the first page and no filters.
            return await SearchMotionLibraryAsync(libraryType: libraryType, sorting: sorting);
        }

        public Dictionary<string, EventList<IMotionLibrarySearchParameter>> GetSearchFacets()
        {
            return _motionLibrarySearch.currentSearchFacetsDictionary;
        }

        public EventList<IMotionLibrarySearchParameter> GetSearchFacet(string facet)
        {
            // A missing facet yields a new empty list that is not stored, so changes to it are not
            // kept.
            if (_motionLibrarySearch.currentSearchFacetsDictionary.ContainsKey(facet))
            {
                return _motionLibrarySearch.currentSearchFacetsDictionary[facet];
            }

            return new EventList<IMotionLibrarySearchParameter>();
        }

        public IMotionLibrarySearchParameter GetSearchParameter(string categoryName, string parameterName)
        {
            return _motionLibrarySearch.GetSearchParameter(categoryName, parameterName);
        }

        public Task<LibrarySearchResults> SearchForSpecificPublisherAsync(string publisherId, LibraryType libraryType = LibraryType.MotionLibrary, LibraryResultsSorting sorting = LibraryResultsSorting.NameA2Z)
        {
            // As in SearchMotionLibraryAsync, Download-type transfers are cancelled first and the
            // team case is limited to owned ids.
            CancellationTokenSourceProvidersManager.CancelAndDispose(CancellationTokenSourceTypes.Download);

            switch (libraryType)
            {
                case LibraryType.MotionLibrary:
                    return _motionLibrarySearch.SearchForSpecificPublisher(publisherId, sorting);

                case LibraryType.TeamLibrary:
                    return _motionLibrarySearch.SearchForSpecificPublisher(publisherId, sorting, GetTeamLibraryIds());

                default:
                    return _motionLibrarySearch.SearchForSpecificPublisher(publisherId, sorting);
            }
        }

        public Task<LibrarySearchResults> SearchForSpecificCategoryAsync(string categoryName, LibraryType libraryType = LibraryType.MotionLibrary, LibraryResultsSorting sorting = LibraryResultsSorting.NameA2Z)
        {
            CancellationTokenSourceProvidersManager.CancelAndDispose(CancellationTokenSourceTypes.Download);

            switch (libraryType)
            {
                case LibraryType.MotionLibrary:
                    return _motionLibrarySearch.SearchForSpecificCategory(categoryName, sorting);

                case LibraryType.TeamLibrary:
                    return _motionLibrarySearch.SearchForSpecificCategory(categoryName, sorting, GetTeamLibraryIds());

                default:
                    return _motionLibrarySearch.SearchForSpecificCategory(categoryName, sorting);
            }
        }

        public EventList<MotionLibraryAssetViewData> GetCartData()
        {
            // Requires InitializeAndLoad to have created the controller.
            return _motionLibraryPurchaseController.UserTeamCartItems;
        }

        public bool IsCartEmpty()
        {
            // With no controller the call yields null, and null != false is true, so the cart
            // counts as empty.
            return _motionLibraryPurchaseController?.IsCartEmpty() != false;
        }

        public int GetCartItemsCount()
        {
            // 0 before initialization.
            return _motionLibraryPurchaseController?.GetCartItemsCount() ?? 0;
        }

        public bool IsAssetInCart(MotionLibraryAssetViewData asset)
        {
            // False before initialization, because GetAssetState then returns Unknown.
            return GetAssetState(asset) == AssetState.Added;
        }

        public async Task<RmpOrder> PurchaseAssetsInCartAsync()
        {
            return await _motionLibraryPurchaseController?.PurchaseAssetsInCartAsync();
        }

        public Task AddAssetToCartAsync(MotionLibraryAssetViewData asset)
        {
            return _motionLibraryPurchaseController?.AddAssetToCartAsync(asset);
        }

        public Task RemoveAssetFromCartAsync(MotionLibraryAssetViewData asset)
        {
            return _motionLibraryPurchaseController?.RemoveAssetFromCartAsync(asset);
        }

        public Task EmptyCart()
        {
            return _motionLibraryPurchaseController?.EmptyCart();
        }

        public async Task<float> GetCurrentFundsInAccountAsync()
        {
            // The controller's value is negated and divided by 100; for example, -2500 becomes 25.
            return await _motionLibraryPurchaseController?.GetCurrentFundsInAccountAsync() * -1 / 100;
        }

        public bool IsAssetPurchased(MotionLibraryAssetViewData asset)
        {
            return GetAssetState(asset) == EntityTypes.MotionLibrary.AssetState.Purchased;
        }

        public bool AreAllCartItemsPurchased()
        {
            return _motionLibraryPurchaseController?.AreAllCartItemsPurchased() ?? false;
        }

        public AssetState GetAssetState(MotionLibraryAssetViewData asset)
        {
            // Unknown when no controller exists; IsAssetInCart and IsAssetPurchased both build on
            // this.
            return _motionLibraryPurchaseController?.GetAssetState(asset) ?? EntityTypes.MotionLibrary.AssetState.Unknown;
        }

        private async Task SetMotionLibraryApiInstance(IProgress<float> progressor)
        {
            if (_motionLibraryPurchaseController != null)
            {
                return;
            }

            _motionLibraryPurchaseController = new MotionLibraryPurchaseController(_logger, _session);
            _motionLibraryPurchaseController.onCartUpdated += MotionLibraryPurchaseController_onCartUpdated;
            _motionLibraryPurchaseController.onTeamLibraryDataUpdated += MotionLibraryPurchaseController_onTeamLibraryDataUpdated;
            _motionLibraryPurchaseController.onTeamPurchaseCompleted += MotionLibraryPurchaseController_onTeamPurchaseCompleted;
            _motionLibraryPurchaseController.onTeamBalanceTopUp += MotionLibraryPurchaseController_onTeamBalanceTopUp;
            // Organizations are loaded only here, so a second InitializeAndLoad does not refresh
            // them.
            await PopulateOrganizations(progressor);
            progressor.Report(0.3f);
        }

        private List<string> GetTeamLibraryIds()
        {
            if (_motionLibraryPurchaseController == null)
            {
                return new List<string>();
            }

            // Example: owned ids "a1" and "b2" become "objectID:a1" and "objectID:b2"; with no
            // controller the list is empty.
            return _motionLibraryPurchaseController.OwnedAssetsIds.Select(x => $"objectID:{x}").ToList();
        }

        private async Task UpdateTeamCartData(TeamId currentTeamId, IProgress<float> updateTeamLibraryDataTask)
        {
            // Requires the controller; InitializeAndLoad calls this only after
            // SetMotionLibraryApiInstance.
            await _motionLibraryPurchaseController.UpdateTeamData(currentTeamId, updateTeamLibraryDataTask);
        }

        public Task<CharacterClip> DownloadMotionLibraryAnimationAsync(AssetId asset_id, bool downloadPreview = false)
        {
            return _libraryAssetDownloader.DownloadMotionLibraryAsset<CharacterClip>(asset_id, downloadPreview);
        }

        public string GetPublisherBanner(string org_id)
        {
            return _libraryAssetDownloader.GetPublisherBanner(org_id);
        }

        public string GetPublisherLogo(string org_id)
        {
            return _libraryAssetDownloader.GetPublisherLogo(org_id);
        }

        public string GetMotionLibraryAssetAnimationPreviewUrl(AssetId asset_id)
        {
            return _libraryAssetDownloader.GetMotionLibraryAssetAnimationPreviewUrl(asset_id);
        }

        public async Task<bool> DownloadAssetFbx(AssetId assetId, string folderPath, string assetName, Action openFolderAction)
        {
            // Asks the controller for the FBX URL, then the downloader fetches it, posts a
            // notification and returns whether it worked.
            var downloadUrl = await _motionLibraryPurchaseController?.GetAssetFbxUrl(assetId);
            return await _libraryAssetDownloader.DownloadMotionLibraryAssetAsync(downloadUrl, folderPath, assetName, openFolderAction);
        }

        public async Task<byte[]> DownloadMotionLibraryAssetThumbnailAsync(MotionLibraryAssetViewData motionLibraryAssetViewData)
        {
            return await _libraryAssetDownloader.DownloadMotionLibraryAssetThumbnailAsync(motionLibraryAssetViewData);
        }

        private static void CancelPendingMotionLibraryThumbnailDownloads()
        {
            CancellationTokenSourceProvidersManager.CancelAndDispose(CancellationTokenSourceTypes.Download);
        }

        private void MotionLibrarySearch_OnSearchRequested(object sender, string searchTerm)
        {
            // Runs for each search request raised by MotionLibrarySearch and cancels downloads
            // started under the Download token type.
            CancelPendingMotionLibraryThumbnailDownloads();
        }

        private void MotionLibraryPurchaseController_onCartUpdated(object sender, CartUpdatedEventArgs cartUpdatedEventArgs)
        {
            // Re-raised with this manager as sender, so subscribers never see the controller.
            onCartUpdated?.Invoke(this, cartUpdatedEventArgs);
        }

        private void MotionLibraryPurchaseController_onTeamLibraryDataUpdated(object sender, EventArgs e)
        {
            onTeamLibraryDataUpdated?.Invoke(this, EventArgs.Empty);
        }

        private void MotionLibraryPurchaseController_onTeamPurchaseCompleted(object sender, List<MotionLibraryAssetViewData> order)
        {
            // Passes the purchased asset list on unchanged.
            onTeamPurchaseCompleted?.Invoke(this, order);
        }

        private void MotionLibraryPurchaseController_onTeamBalanceTopUp(object sender, RmpTopUpResponse e)
        {
            // No need to track values on this event.
            onTeamBalanceTopUp?.Invoke(this, EventArgs.Empty);
        }
    }
}

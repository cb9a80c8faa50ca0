/*
 * Declares the Studio-facing motion library service, grouped as team setup, search, cart and
 * purchases, and downloads. InitializeAndLoad and PopulateOrganizations report progress through an
 * IProgress<float>, and ClearTeam drops the team. Search methods return LibrarySearchResults, and
 * the facet getters expose filter values as IMotionLibrarySearchParameter lists. Cart and
 * ownership queries take the MotionLibraryAssetViewData the views hold. Five events announce cart
 * changes, team data updates, search results, completed purchases and balance top-ups.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Entities.Abstractions.Generics;
using Entities.Animation;
using EntityTypes.MotionLibrary;
using BeldaRel.models;
using JalvorixTeams.models;
using JalvorixTeams.models.ValueObjects;
using TeamSearch;
using static BeldaRel.MotionLibrarySearch;

namespace BeldaRel.Interfaces
{
    /// <summary>The motion library as the Studio uses it: search, the team cart and purchases, downloads.</summary>
    public interface IMotionLibraryManager
    {
        /// <summary>
        /// The cart event carries CartUpdatedEventArgs, and the purchase event carries the
        /// purchased assets as a list; the other three carry no data.
        /// </summary>
        event EventHandler<CartUpdatedEventArgs> onCartUpdated;
        event EventHandler onTeamLibraryDataUpdated;
        event EventHandler onSearchResultsReturned;
        event EventHandler<List<MotionLibraryAssetViewData>> onTeamPurchaseCompleted;
        /// <summary>
        /// Here the top-up event is a plain EventHandler, while IMotionLibraryPurchaseController's
        /// event of the same name carries an RmpTopUpResponse.
        /// </summary>
        event EventHandler onTeamBalanceTopUp;

        /// <summary>
        /// An EventList, the same type the cart and facet getters return.
        /// </summary>
        EventList<MotionLibraryAssetViewData> motionLibraryNewestAssets { get; }

        /// <summary>
        /// Takes the team to load and a progress sink for float progress values.
        /// </summary>
        Task InitializeAndLoad(TeamId teamId, IProgress<float> progressor);
        List<RmpOrganization> GetOrganizations();
        string GetOrganizationName(string id);
        Task PopulateOrganizations(IProgress<float> progressor);
        void ClearTeam();

        /// <summary>
        /// Every parameter has a default: an empty query, page 0, no filters, the whole motion
        /// library and name A to Z sorting. A call with no arguments therefore searches the first
        /// page of the whole store.
        /// </summary>
        Task<LibrarySearchResults> SearchMotionLibraryAsync(string query = "", int page = 0, Dictionary<string, List<string>> filters = null, LibraryType libraryType = LibraryType.MotionLibrary, LibraryResultsSorting sorting = LibraryResultsSorting.NameA2Z);
        Task<LibrarySearchResults> SearchForAllResults(LibraryType libraryType = LibraryType.MotionLibrary, LibraryResultsSorting sorting = LibraryResultsSorting.NameA2Z);
        /// <summary>
        /// Each facet maps to an EventList of parameters, the same list type GetSearchFacet returns
        /// for one facet.
        /// </summary>
        Dictionary<string, EventList<IMotionLibrarySearchParameter>> GetSearchFacets();
        EventList<IMotionLibrarySearchParameter> GetSearchFacet(string facet);
        /// <summary>
        /// Looks a parameter up by two strings, a category name and a parameter name.
        /// </summary>
        IMotionLibrarySearchParameter GetSearchParameter(string categoryName, string parameterName);
        Task<LibrarySearchResults> SearchForSpecificPublisherAsync(string publisherId, LibraryType libraryType = LibraryType.MotionLibrary, LibraryResultsSorting sorting = LibraryResultsSorting.NameA2Z);
        Task<LibrarySearchResults> SearchForSpecificCategoryAsync(string categoryName, LibraryType libraryType = LibraryType.MotionLibrary, LibraryResultsSorting sorting = LibraryResultsSorting.NameA2Z);

        EventList<MotionLibraryAssetViewData> GetCartData();
        bool IsCartEmpty();
        int GetCartItemsCount();
        bool IsAssetInCart(MotionLibraryAssetViewData asset);
        /// <summary>
        /// Returns the resulting RmpOrder asynchronously.
        /// </summary>
        Task<RmpOrder> PurchaseAssetsInCartAsync();
        Task AddAssetToCartAsync(MotionLibraryAssetViewData asset);
        Task RemoveAssetFromCartAsync(MotionLibraryAssetViewData asset);
        Task EmptyCart();
        /// <summary>
        /// Returns a float, whereas IMotionLibraryPurchaseController.GetCurrentFundsInAccountAsync
        /// returns an int.
        /// </summary>
        Task<float> GetCurrentFundsInAccountAsync();
        bool IsAssetPurchased(MotionLibraryAssetViewData asset);
        bool AreAllCartItemsPurchased();
        /// <summary>
        /// AssetState gives one answer per asset, next to the separate IsAssetInCart and
        /// IsAssetPurchased checks.
        /// </summary>
        AssetState GetAssetState(MotionLibraryAssetViewData asset);

        /// <summary>
        /// Returns a CharacterClip, and downloadPreview defaults to false.
        /// </summary>
        Task<CharacterClip> DownloadMotionLibraryAnimationAsync(AssetId asset_id, bool downloadPreview = false);
        string GetPublisherBanner(string org_id);
        string GetPublisherLogo(string org_id);
        string GetMotionLibraryAssetAnimationPreviewUrl(AssetId asset_id);
        /// <summary>
        /// Takes the target folder and file name, plus an Action handed in by the caller; the
        /// result is a bool.
        /// </summary>
        Task<bool> DownloadAssetFbx(AssetId assetId, string folderPath, string assetName, Action openFolderAction);
        Task<byte[]> DownloadMotionLibraryAssetThumbnailAsync(MotionLibraryAssetViewData motionLibraryAssetViewData);
    }
}

/*
 * Declares the team cart and ownership controller. It keeps the cart as an EventList and the owned
 * asset ids as a read-only list. UpdateTeamData loads a team with progress reporting, and
 * UnsubscribeEvents detaches its handlers. Cart edits and purchases are asynchronous, while the
 * count and state queries are synchronous. Its four events mirror those of IMotionLibraryManager,
 * but the top-up event carries an RmpTopUpResponse.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Entities.Abstractions.Generics;
using EntityTypes.MotionLibrary;
using BeldaRel.models;
using JalvorixTeams.models;
using JalvorixTeams.models.ValueObjects;

namespace BeldaRel.Interfaces
{
    /// <summary>The team's cart, its purchases and the assets it owns.</summary>
    public interface IMotionLibraryPurchaseController
    {
        /// <summary>
        /// Read-only view of the owned ids; GetOwnedAssetAsync returns them as a
        /// List&lt;AssetId&gt; instead.
        /// </summary>
        IReadOnlyList<AssetId> OwnedAssetsIds { get; }
        EventList<MotionLibraryAssetViewData> UserTeamCartItems { get; }

        event EventHandler<CartUpdatedEventArgs> onCartUpdated;
        event EventHandler onTeamLibraryDataUpdated;
        event EventHandler<List<MotionLibraryAssetViewData>> onTeamPurchaseCompleted;
        event EventHandler<RmpTopUpResponse> onTeamBalanceTopUp;

        /// <summary>
        /// The second parameter is a progress sink despite its name.
        /// </summary>
        Task UpdateTeamData(TeamId currentTeamId, IProgress<float> updateTeamLibraryDataTask);
        void UnsubscribeEvents();

        Task<RmpOrder> PurchaseAssetsInCartAsync();
        Task AddAssetToCartAsync(MotionLibraryAssetViewData asset);
        Task RemoveAssetFromCartAsync(MotionLibraryAssetViewData asset);
        Task EmptyCart();
        /// <summary>
        /// Funds come back as an int here.
        /// </summary>
        Task<int> GetCurrentFundsInAccountAsync();
        Task<List<AssetId>> GetOwnedAssetAsync();

        int GetCartItemsCount();
        bool IsCartEmpty();
        bool IsAssetInCart(MotionLibraryAssetViewData asset);
        bool IsAssetPurchased(MotionLibraryAssetViewData asset);
        bool AreAllCartItemsPurchased();
        AssetState GetAssetState(MotionLibraryAssetViewData asset);

        /// <summary>
        /// Yields an address string for the asset's FBX rather than its bytes.
        /// </summary>
        Task<string> GetAssetFbxUrl(AssetId assetId);
    }
}

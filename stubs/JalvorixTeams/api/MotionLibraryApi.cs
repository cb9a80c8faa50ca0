// Stand-in for the cloud client library's MotionLibraryApi (the library is not in this repository):
// the motion library store (carts, purchases, balance, downloads). It reaches no network (see
// ApiClientBase), so nothing is ever bought, owned or downloaded.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using JalvorixTeams.models;
using JalvorixTeams.models.auth;
using JalvorixTeams.models.ValueObjects;
using Serilog;

namespace JalvorixTeams
{
    public class MotionLibraryApi : ApiClientBase
    {
        public MotionLibraryApi(ILogger logger, AuthEnvironment environment) : base(logger, environment)
        {
        }

        public Task<List<RmpOrganization>> ListOrganizations() => Offline<List<RmpOrganization>>();

        // Cart and purchases
        public Task<RmpCart> GetUserTeamCart(TeamId teamId) => Offline<RmpCart>();
        public Task<RmpCart> CreateTeamCart(TeamId teamId) => Offline<RmpCart>();
        public Task AddTeamCartItem(string cartId, AssetId assetId, TeamId teamId) => Offline();
        public Task RemoveCartItem(string cartId, AssetId assetId) => Offline();
        public Task EmptyCart(string cartId) => Offline();
        public Task<RmpOrder> CheckoutTeamCart(TeamId teamId, string cartId) => Offline<RmpOrder>();
        public Task<int> GetTeamAccountBalance(TeamId teamId) => Offline<int>();
        public Task<List<RmpItemEntitlement>> ListTeamItemEntitlements(TeamId teamId) => Offline<List<RmpItemEntitlement>>();

        // Downloads
        public Task<string> GetTeamMotionAssetDownloadUrl(TeamId teamId, AssetId assetId) => Offline<string>();
        public Task<string> DownloadFreeMotionAsset(AssetId assetId) => Offline<string>();
        public string GetMLAssetUrl(AssetId assetId) => OfflineUrl();
        public string GetMLAssetPreviewUrl(AssetId assetId) => OfflineUrl();
        public string GetMLAssetThumbnailUrl(AssetId assetId) => OfflineUrl();
        public string GetPublisherLogoUrl(string organizationId) => OfflineUrl();
        public string GetPublisherBannerUrl(string organizationId) => OfflineUrl();

        // Subscriptions
        public Task<bool> SubscribeToTeamCartCheckout(TeamId teamId, Action<RmpOrder> onCheckout) => NotSubscribed();
        public Task<bool> SubscribeToTeamBalanceTopUp(TeamId teamId, Action<RmpTopUpResponse> onTopUp) => NotSubscribed();
        public void UnsubscribeToTeamCartCheckout(TeamId teamId) { }
        public void UnsubscribeToTeamBalanceTopUp(TeamId teamId) { }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using EntityTypes.MotionLibrary;
using Entities.Abstractions.Generics;
using BeldaRel.Interfaces;
using Serilog;
using JalvorixTeams;
using BeldaRel.models;
using JalvorixTeams.models;
using JalvorixTeams.models.ValueObjects;

namespace BeldaRel
{

	/// <summary>
	/// A custom event args for adding and removing teh asset from a team cart
	/// </summary>
	public class CartUpdatedEventArgs : EventArgs
	{

		public CartEventType cartEventType { get; }
		public MotionLibraryAssetViewData asset { get; }

		public CartUpdatedEventArgs(CartEventType cartEventType)
		{
			this.cartEventType = cartEventType;
		}

		public CartUpdatedEventArgs(CartEventType cartEventType, MotionLibraryAssetViewData asset)
		{
			this.cartEventType = cartEventType;
			this.asset = asset;
		}

	}

	/// <summary>
	/// The controller class that controls all the logic within the purchasing steps of the motion library from the set
	/// up of team to the actual purchasing process
	/// </summary>
	public class MotionLibraryPurchaseController : IMotionLibraryPurchaseController
	{
		private readonly Session _session;

		// The current team id request
		private TeamId _currentTeamId;

		// The current cart id of the current team
		private string _currentCartId;

		// Cache of all the motion library assets the user has access to within the team
		private readonly List<AssetId> _ownedAssetsIds = new List<AssetId>();
		
		/// <summary>
		/// These caches controls how many calls to Jalvorix motion library and rmp client endpoints are needed
		/// </summary>
		private readonly EventList<MotionLibraryAssetViewData> _userTeamCartItems = new EventList<MotionLibraryAssetViewData>();
		public IReadOnlyList<AssetId> OwnedAssetsIds => _ownedAssetsIds;
		public EventList<MotionLibraryAssetViewData> UserTeamCartItems => _userTeamCartItems;

		// Event handlers
		public event EventHandler<CartUpdatedEventArgs> onCartUpdated;
		public event EventHandler onTeamLibraryDataUpdated;
		public event EventHandler<List<MotionLibraryAssetViewData>> onTeamPurchaseCompleted;
		public event EventHandler<RmpTopUpResponse> onTeamBalanceTopUp;

		// Logger
		private readonly ILogger _logger;

		#region <-- Start-up -->

		private MotionLibraryApi _motionLibraryApi => _session.moLibApi;
		public MotionLibraryPurchaseController(ILogger logger, Session session)
		{
			_session = session;
			_logger = logger.ForContext<MotionLibraryPurchaseController>();
			InitializeSubscriptions();
		}

		/// <summary>
		/// Updates all the data related to a team ID
		/// </summary>
		public async Task UpdateTeamData(TeamId currentTeamId, IProgress<float> updateTeamLibraryDataTask)
		{
			// Progress is reported in the 0.7 to 0.9 range, which continues after the search
			// initialisation steps that report 0.4 to 0.6.
			updateTeamLibraryDataTask?.Report(0.7f);

			// The team id must be set before the cart is fetched, because GetUserTeamCart and
			// every later API call read _currentTeamId.
			_currentTeamId = currentTeamId;
			var userTeamCart = await GetUserTeamCart();
			_currentCartId = userTeamCart.cart_id;
			updateTeamLibraryDataTask?.Report(0.8f);

			// Update the assets the team has currently already approved and the current users cart
			await UpdateOwnedAssetsCache();
			updateTeamLibraryDataTask?.Report(0.9f);
			UpdateUserTeamCartItemsCache(userTeamCart);
			_logger.Information("Motion Library Team Data updated\nCurrent Team ID = {currentTeamId}\nCurrent Cart ID = {_currentCartId}", currentTeamId, _currentCartId);

			// Raised only after both caches are filled, so listeners can read OwnedAssetsIds and
			// UserTeamCartItems straight away.
			onTeamLibraryDataUpdated?.Invoke(this, EventArgs.Empty);
		}

		private void InitializeSubscriptions()
		{
			_session.notifier.onCheckoutTeamCart += Notifier_onCheckoutTeamCart;
			_session.notifier.onTeamBalanceTopUp += Notifier_onTeamBalanceTopUp;
		}

		/// <summary>
		/// This is async void because it is an event handler. An exception thrown by
		/// UpdateOwnedAssetsCache here cannot be caught by the notifier's caller.
		/// </summary>
		private async void Notifier_onCheckoutTeamCart(object sender, RmpOrder order)
		{
			await UpdateOwnedAssetsCache();
			// The owned cache is awaited first so that subscribers see the purchased assets as
			// owned when this event fires.
			onTeamPurchaseCompleted?.Invoke(this, ConvertRmpMotionAssetToMotionLibraryAssetViewData(order.item_lines));
		}

		private void Notifier_onTeamBalanceTopUp(object sender, RmpTopUpResponse topUpResponse)
		{
			onTeamBalanceTopUp?.Invoke(this, topUpResponse);
		}

		/// <summary>
		/// Call this before dropping the controller. The session notifier holds references to these
		/// handlers and would keep the controller alive and firing.
		/// </summary>
		public void UnsubscribeEvents()
		{
			_session.notifier.onCheckoutTeamCart -= Notifier_onCheckoutTeamCart;
			_session.notifier.onTeamBalanceTopUp -= Notifier_onTeamBalanceTopUp;
		}		

		#endregion

		#region <-- Public API -->

		/// <summary>
		/// Proceed with the checkout of the assets within the users team cart. This assumes the user has passed
		/// the approval step for all the assets in their team cart. At the end of this transaction non approved assets
		/// won't be in the cart anymore and neither will the approved ones
		/// </summary>
		public async Task<RmpOrder> PurchaseAssetsInCartAsync()
		{
			// Clean the cart from all the approved assets in the list to avoid double checkout
			await RemoveAllPurchasedAssets();

			// If the cart doesn't have any items in it, Don't bother trying to checkout with the team api endpoint
			if (_userTeamCartItems.Count == 0)
			{
				// An empty order with an initialised item list is returned so callers can iterate
				// its item lines without a null check.
				var emptyOrder = new RmpOrder();
				emptyOrder.CreateItemLinesList();
				onCartUpdated?.Invoke(this, new CartUpdatedEventArgs(CartEventType.EmptyCart));
				
				return emptyOrder;
			}

			// Checkout the cart
			var checkOutOrder = await _motionLibraryApi.CheckoutTeamCart(_currentTeamId, _currentCartId);

			// Update the caches of all the on checked out assets and then clear the cart
			await UpdateOwnedAssetsCache();
			await EmptyCart();
			
			return checkOutOrder;
		}

		/// <summary>
		/// Adds a team asset to the users team cart
		/// </summary>
		public async Task AddAssetToCartAsync(MotionLibraryAssetViewData asset)
		{
			// This is read before the guards because the later server call uses it. A null asset
			// or metadata throws here.
			var assetId = asset.molibAssetMetaData.asset_id;

			// Make sure the asset wasn't already added and also hasn't been approved
			if (IsAssetInCart(asset) || IsAssetPurchased(asset))
			{
				return;
			}

			// First request to add the data to Jalvorix servers and if no exception was thrown add to the cache
			await _motionLibraryApi.AddTeamCartItem(_currentCartId, assetId, _currentTeamId);
			
			_userTeamCartItems.Add(asset);
			
			onCartUpdated?.Invoke(this, new CartUpdatedEventArgs(CartEventType.AddAsset, asset));
		}

		/// <summary>
		/// Remove an asset from the users team cart
		/// </summary>
		public async Task RemoveAssetFromCartAsync(MotionLibraryAssetViewData asset)
		{
			var assetId = asset.molibAssetMetaData.asset_id;

			// First remove the asset from the team through Jalvorix's servers and if no exceptions were thrown remove it
			await _motionLibraryApi.RemoveCartItem(_currentCartId, assetId);
			// First throws if the asset is not in the local cache, even though the server removal
			// has already succeeded.
			_userTeamCartItems.Remove(_userTeamCartItems.First(x=>x.molibAssetMetaData.asset_id == assetId));
			onCartUpdated?.Invoke(this, new CartUpdatedEventArgs(CartEventType.RemoveAsset, asset));
		}
		
		/// <summary>
		/// Remove all assets that were added to this users team cart
		/// </summary>
		public async Task EmptyCart()
		{
			// The local cache and event follow the server call, so a failed request leaves the
			// cached cart as it was.
			await _motionLibraryApi.EmptyCart(_currentCartId);

			_userTeamCartItems.Clear();
			onCartUpdated?.Invoke(this, new CartUpdatedEventArgs(CartEventType.EmptyCart));
		}

		/// <summary>
		/// Will request the team account balance and return it
		/// </summary>
		public async Task<int> GetCurrentFundsInAccountAsync()
		{
			return await _motionLibraryApi.GetTeamAccountBalance(_currentTeamId);
		}

		/// <summary>
		/// Will request the user team item entitlements, which will include all the assets the team already owns and return it
		/// </summary>
		public async Task<List<AssetId>> GetOwnedAssetAsync()
		{
			var teamEntitlements = await _motionLibraryApi.ListTeamItemEntitlements(_currentTeamId);
			var allTeamAssetIds = teamEntitlements.Select(c => AssetId.FromString(c.item_id));

			return allTeamAssetIds.ToList();
		}

		/// <summary>
		/// Check the number of assets that were added to the user team cart
		/// </summary>
		public int GetCartItemsCount()
		{
			return _userTeamCartItems.Count;
		}

		/// <summary>
		/// Checks if the users team cart has no assets in it
		/// </summary>
		public bool IsCartEmpty()
		{
			return GetCartItemsCount() == 0;
		}

		/// <summary>
		/// Checks if an asset was added to the owned cart
		/// </summary>
		public bool IsAssetInCart(MotionLibraryAssetViewData asset)
		{
			return _userTeamCartItems.Exists(x => x.molibAssetMetaData.asset_id == asset.molibAssetMetaData.asset_id);
		}

		/// <summary>
		/// Checks if the current asset was already approved by the users team
		/// </summary>
		public bool IsAssetPurchased(MotionLibraryAssetViewData asset)
		{
			// Ownership is matched by asset id alone, so any view data instance with the same id
			// counts.
			return _ownedAssetsIds.Exists(x=>x == asset.molibAssetMetaData.asset_id);
		}

		/// <summary>
		/// Returns false for an empty cart, so an empty cart is never treated as fully purchased.
		/// </summary>
		public bool AreAllCartItemsPurchased()
		{
			if (IsCartEmpty())
			{
				return false;
			}

			// This counts cart items whose id appears in the owned cache. For example, 3 items
			// with 2 owned gives 2, which does not equal 3, so the result is false.
			var numOfAlreadyApprovedCartAssets = _userTeamCartItems
				.Count(x => _ownedAssetsIds.Contains(x.molibAssetMetaData.asset_id));

			return _userTeamCartItems.Count == numOfAlreadyApprovedCartAssets;
		}

		/// <summary>
		/// Purchased is checked before InCart, so an asset that is both owned and still in the cart
		/// reports Purchased.
		/// </summary>
		public AssetState GetAssetState(MotionLibraryAssetViewData asset)
		{
			if (IsAssetPurchased(asset))
			{
				return AssetState.Purchased;
			}

			if (IsAssetInCart(asset))
			{
				return AssetState.InCart;
			}
			
			return AssetState.Available;
		}

		#endregion

		#region <-- User Team Cart API Calls -->

		public async Task<string> GetAssetFbxUrl(AssetId assetId)
		{
			return await _motionLibraryApi.GetTeamMotionAssetDownloadUrl(_currentTeamId, assetId);
		}
		
		#endregion
		
		#region <-- Cache Updaters -->

		private List<MotionLibraryAssetViewData> ConvertRmpMotionAssetToMotionLibraryAssetViewData(List<RmpMotionAsset> rmpMotionAssetList)
		{
			// Cast is a no-op here because Select already produces this type.
			return rmpMotionAssetList.Select(x => new MotionLibraryAssetViewData(x)).Cast<MotionLibraryAssetViewData>().ToList();
		}

		private async Task UpdateOwnedAssetsCache()
		{
			// The cache is cleared before the await, so during the request the cache is empty and
			// every asset reports as not purchased.
			_ownedAssetsIds.Clear();
			_ownedAssetsIds.AddRange(await GetOwnedAssetAsync());
		}

		private void UpdateUserTeamCartItemsCache(RmpCart userTeamCart)
		{
			var itemLines = userTeamCart.item_lines;
			
			// The cache is cleared before the guard, so an empty or failed cart leaves the local
			// cart empty, not stale.
			_userTeamCartItems.Clear();
			
			// First if there are not cart items just return, Don't bother converting them to a different object to save some computation
			// Second I just want to see that the object isn't null by checking the first item, If it is then the list was not deserialized properly
			// so all items in the list will stay null and the same caution applies
			if (itemLines.Count == 0 || itemLines[0] == null)
			{
				return;
			}
			
			_userTeamCartItems.AddRange(ConvertRmpMotionAssetToMotionLibraryAssetViewData(itemLines));
		}

		private async Task<RmpCart> GetUserTeamCart()
		{
			// If the motion library API is null then just create a dummy RmpCart so the deserialization doesn't crash
			if (_motionLibraryApi == null)
			{
				// This returned cart has no cart id, so _currentCartId becomes whatever RmpCart's
				// defaults give.
				return new RmpCart();
			}
			
			var userTeamCart = await _motionLibraryApi.GetUserTeamCart(_currentTeamId);

			// If the cart doesn't exist (likely first time use) then just create a new cart
			if (userTeamCart == null)
			{
				// A null cart from the server is treated as "no cart yet", and one is created for
				// the team.
				userTeamCart = await _motionLibraryApi.CreateTeamCart(_currentTeamId);
			}
			
			return userTeamCart;
		}

		/// <summary>
		/// Remove all the approved assets in remote cart
		/// </summary>
		private async Task RemoveAllPurchasedAssets()
		{
			// ToList takes a snapshot so the loop can remove items from _userTeamCartItems while
			// iterating.
			var purchasedAssetsInCart = _userTeamCartItems.Where(x => IsAssetPurchased(x)).ToList();
			foreach (var cartAsset in purchasedAssetsInCart)
			{
				_userTeamCartItems.Remove(cartAsset);
				var assetId = cartAsset.molibAssetMetaData.asset_id;
				await _motionLibraryApi.RemoveCartItem(_currentCartId, assetId);
			}
		}

		#endregion
	}
}

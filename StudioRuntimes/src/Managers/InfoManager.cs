/*
 * Supplies promo tiles and the images for promo tiles and release notes. TryLoadPromoTiles fills
 * the observable PromoTiles list from the session when online, or with a built-in offline tile
 * otherwise. The two image methods share a download helper and keep a map of downloads in progress
 * per key, so callers asking for the same tile or version at the same time await a single
 * download; nothing is kept once it ends.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using Entities.Abstractions.Generics;
using Entities.Helper;
using JetBrains.Annotations;
using BeldaRel;
using JalvorixTeams;
using JalvorixTeams.models;
using JalvorixTeams.models.inputs;
using JalvorixTeams.models.ValueObjects;
using Serilog;

namespace StudioRuntimes.Managers
{
    internal class InfoManager : IInfoManager
    {
        private readonly ILogger _logger;
        private readonly Session _session;
        private readonly IInternetConnectivityManager _connectivityManager;
        
        public EventList<RmpPromoTile> PromoTiles { get; } = new EventList<RmpPromoTile>();
        
        /// <summary>
        /// In-flight image downloads keyed by tile Id; the release-note map below is keyed by
        /// version instead.
        /// </summary>
        private readonly ConcurrentDictionary<string, Task<byte[]>> _currentPromoTileImageDownloadingTasks = new ConcurrentDictionary<string, Task<byte[]>>();
        private readonly ConcurrentDictionary<System.Version, Task<byte[]>> _currentReleaseInfoImageDownloadingTasks = new ConcurrentDictionary<System.Version, Task<byte[]>>();
        
        /// <summary>
        /// Shown when there is no connectivity or loading from the session fails.
        /// </summary>
        private readonly List<RmpPromoTile> _fallbackPromoTiles = new List<RmpPromoTile>()
        {
            new RmpPromoTile(){
                Id = "0bea591af5061e353b18df4366dcce08",
                Name = "studio_offline",
                Title = "Your changes will be synced to the cloud when you go back online",
                Category = "Offline",
                ImageUrl = "PromoTiles/join-discord-community",
                CreatedAt = new DateTime(2022, 1, 30),
                UpdatedAt = new DateTime(2022, 1, 30)
            },
        };

        internal InfoManager(ILogger logger, Session session, IInternetConnectivityManager connectivityManager)
        {
            _logger = logger.ForContext<SceneManager>();
            _session = session;
            _connectivityManager = connectivityManager;
        }

        [UsedImplicitly]
        public async Task TryLoadPromoTiles(TeamId teamId)
        {
            IEnumerable<RmpPromoTile> promoTilesToSet = _fallbackPromoTiles;
            try
            {
                if (_connectivityManager.hasInternetConnectivity)
                {
                    // Only whole hours of the local UTC offset are sent: an offset of +05:30 gives
                    // 5.
                    var input = new RmpPromoTileInput() {team_id = teamId, utc_offset = DateTimeOffset.Now.Offset.Hours};
                    promoTilesToSet  = await _session.ListPromoTiles(input);
                }
            }
            catch (Exception e)
            {
                _logger.Error(e, "Failed to load promo tiles.");
            }
            finally
            {
                // Runs on success and failure alike, so the list is always replaced, with the
                // fallback tile if nothing was loaded.
                PromoTiles.Clear();
                PromoTiles.AddRange(promoTilesToSet);
            }
        }
        
        public async Task<byte[]> DownloadPromoTileImage(RmpPromoTile tile)
        {
            // A second caller for a tile already downloading awaits the same task rather than
            // starting another request; the first caller removes the entry when it ends.
            if (_currentPromoTileImageDownloadingTasks.TryGetValue(tile.Id, out var existingTask))
            {
                return await existingTask;
            }
            
            var newTask = DownloadImageByteArray(tile.ImageUrl);
            _currentPromoTileImageDownloadingTasks.TryAdd(tile.Id, newTask);
            
            byte[] byteArray;
            try
            {
                byteArray = await newTask;
            }
            finally
            {
                // The entry is removed once the download completes or throws, so a later call
                // downloads again.
                _currentPromoTileImageDownloadingTasks.TryRemove(tile.Id, out var existingTaskRef);
            }
            
            return byteArray;
        }
        
        public async Task<byte[]> DownloadReleaseInfoImage(IVersionInfo versionInfo)
        {
            // Same sharing as for promo tiles, keyed by version, with the entry removed in the
            // finally block once the download ends or throws.
            if (_currentReleaseInfoImageDownloadingTasks.TryGetValue(versionInfo.Version, out var existingTask))
            {
                return await existingTask;
            }
            
            var newTask = DownloadImageByteArray(versionInfo.ImageUrl);
            _currentReleaseInfoImageDownloadingTasks.TryAdd(versionInfo.Version, newTask);
            
            byte[] byteArray;
            try
            {
                byteArray = await newTask;
            }
            finally
            {
                _currentReleaseInfoImageDownloadingTasks.TryRemove(versionInfo.Version, out var existingTaskRef);
            }
            
            return byteArray;
        }

        private async Task<byte[]> DownloadImageByteArray(string imageUrl)
        {
            // The download gets the token of the source handed in by
            // RunAsyncActionWithCancellationToken.
            return await CancellationTokenSourceProvidersManager.RunAsyncActionWithCancellationToken(tokenSource => _session.assetDownloader.DownloadFileFromUrlAsync(imageUrl, tokenSource.Token));
        }
    }
}

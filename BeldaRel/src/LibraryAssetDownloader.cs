/*
 * Fetches Motion Library assets, thumbnails and publisher images through the session's
 * AssetDownloader and a Motion Library API object. That API object is copied from the session each
 * time the session raises onUserSessionSet, so the methods that call it need a user session to
 * have been set first. Free assets are saved as .fbx files under the temp persistence folder.
 * After that, onMotionLibraryAnimationsDownloaded reports how many of the requested assets were
 * free.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Entities.Animation;
using Entities.Persistence.Notifications;
using BeldaRel.Interfaces;
using BeldaRel.models;
using BeldaRel.ObjectPersistence;
using JalvorixTeams.models;
using JalvorixTeams.models.ValueObjects;
using JalvorixTeamsUtil;

namespace BeldaRel
{
    public class LibraryAssetDownloader : ILibraryAssetDownloader, IDisposable
    {
        private readonly Session _session;
        private readonly AssetDownloader _assetDownloader;
        private readonly string _motionLibraryExportFolderName;

        private readonly TempPersistence _tempPersistence;

        private JalvorixTeams.MotionLibraryApi _moLibApi;

        public event EventHandler<AssetsDownloadedEventArgs> onMotionLibraryAnimationsDownloaded;

        public LibraryAssetDownloader(Session session, TempPersistence persistence, string motionLibraryExportFolderName)
        {
            _session = session;
            _tempPersistence = persistence;
            _motionLibraryExportFolderName = motionLibraryExportFolderName;
            _assetDownloader = session.assetDownloader;

            // Stays subscribed until Dispose, which only removes this handler and leaves the
            // shared AssetDownloader alone.
            session.onUserSessionSet += Session_OnUserSessionSet;
        }

        public void Dispose()
        {
            _session.onUserSessionSet -= Session_OnUserSessionSet;
        }

        public Task<T> DownloadMotionLibraryAsset<T>(AssetId asset_id, bool downloadPreview) where T : class
        {
            // Before any user session is set there is no API object, and null is returned in place
            // of a task.
            if (_moLibApi == null)
            {
                return null;
            }

            var animationUrl = downloadPreview
                                   ? _moLibApi.GetMLAssetPreviewUrl(asset_id)
                                   : _moLibApi.GetMLAssetUrl(asset_id);

            return _assetDownloader.DownloadAssetWithSessionAccessTokenAsync<T>(animationUrl);
        }

        public Task<string> GetMotionLibraryFreeAssetDownloadUrlAsync(AssetId asset_id)
        {
            return _moLibApi.DownloadFreeMotionAsset(asset_id);
        }

        public string GetPublisherLogo(string org_id)
        {
            return _moLibApi.GetPublisherLogoUrl(org_id);
        }

        public string GetPublisherBanner(string org_id)
        {
            return _moLibApi.GetPublisherBannerUrl(org_id);
        }

        public string GetMotionLibraryAssetAnimationPreviewUrl(AssetId asset_id)
        {
            return _moLibApi.GetMLAssetThumbnailUrl(asset_id);
        }

        public Task<byte[]> DownloadFileFromUrlAsync(string fileUrl, bool useSessionAccessToken = false)
        {
            return _assetDownloader.DownloadFileFromUrlAsync(fileUrl, useSessionAccessToken);
        }

        public Task<byte[]> DownloadMotionLibraryAssetThumbnailAsync(MotionLibraryAssetViewData molibAssetMetaData)
        {
            // Goes through the AssetDownloader queue under the Download token type, which
            // MotionLibraryManager cancels at the start of each search.
            var url = GetMotionLibraryAssetThumbnailUrl(molibAssetMetaData.molibAssetMetaData.asset_id);

            return _assetDownloader.DownloadAssetAsync(url);
        }

        public async Task<bool> DownloadMotionLibraryFreeAnimationAndExportAsync(List<MotionLibraryAssetViewData> assetsToDownload)
        {

            var validDownloadedAssetCounter = 0;

            // Posts the start notification once, on the first free asset that has an id, and not
            // at all when no asset qualifies.
            foreach (var asset in assetsToDownload)
            {
                if (asset.molibAssetMetaData.asset_id != null && asset.molibAssetMetaData.price_tier == PriceTier.Free)
                {
                    NotificationSystem.Log("Starting download of Motion Library assets...", NotificationType.Saving, null);
                    break;
                }
            }

            var downloadingTasks = new List<Task>();
            foreach (var assetToDownload in assetsToDownload)
            {
                if (assetToDownload.molibAssetMetaData.price_tier == PriceTier.Free)
                {
                    // Each download URL is awaited in turn, but the file transfers it starts run
                    // together and are awaited as a group below.
                    var downloadUrl = await GetMotionLibraryFreeAssetDownloadUrlAsync(assetToDownload.molibAssetMetaData.asset_id);
                    var folderPath = _tempPersistence.GetTempPersistencePath() + _motionLibraryExportFolderName;
                    // Uses the display name when present, else the asset id, passed through
                    // ToFileName; for example, "Walk/Run" is saved as "Walk_Run.fbx".
                    var assetName = ToFileName(!string.IsNullOrEmpty(assetToDownload.name) ? assetToDownload.name : assetToDownload.molibAssetMetaData.asset_id.ToString())  + ".fbx";

                    downloadingTasks.Add(_assetDownloader.DownloadAndSaveToFileAsync(downloadUrl, folderPath, assetName, true));

                    //Tracking total number of valid assets for the event invoke
                    validDownloadedAssetCounter++;
                }
            }

            // Any failed transfer makes this await throw, so the event below is raised only when
            // every file was saved.
            await Task.WhenAll(downloadingTasks);

            // Example: five assets requested with three of them free gives assetsDownloaded 3 and
            // totalAssetsRequestedForDownload 5.
            onMotionLibraryAnimationsDownloaded?.Invoke(this, new AssetsDownloadedEventArgs(validDownloadedAssetCounter, assetsToDownload.Count));

            return true;
        }

        public async Task<bool> DownloadMotionLibraryAssetAsync(string downloadUrl, string folderPath, string assetName, Action openFolderAction)
        {
            try
            {
                // Uses the session's access token and calls FileTransfer directly, outside the
                // AssetDownloader queue.
                var OC_PREMIUM_TOKEN = _session.accessToken;
                await FileTransfer.Download(downloadUrl, folderPath, OC_PREMIUM_TOKEN);

                NotificationSystem.Log($"Motion Library asset '{assetName}' was downloaded successfully.", NotificationType.Success, "Open folder", openFolderAction);

                return true;
            }
            catch
            {
                // Any exception ends in this error notification and a false result; nothing is
                // rethrown to the caller.
                NotificationSystem.Log("File failed to download.", NotificationType.Error, null);
                return false;
            }
        }

        public string GetMotionLibraryAssetThumbnailUrl(AssetId asset_id)
        {
            return _moLibApi?.GetMLAssetThumbnailUrl(asset_id);
        }

        public string GetExportFolderName()
        {
            return _motionLibraryExportFolderName;
        }

        private static string ToFileName(string name)
        {
            var invalidChars = Path.GetInvalidFileNameChars();
            var chars = name.ToCharArray();
            for (var i = 0; i < chars.Length; i++)
            {
                // Each character the platform forbids in file names, and both directory
                // separators, becomes an underscore, so the length stays the same.
                if (Array.IndexOf(invalidChars, chars[i]) >= 0 || chars[i] == Path.DirectorySeparatorChar || chars[i] == Path.AltDirectorySeparatorChar)
                {
                    chars[i] = '_';
                }
            }

            return new string(chars);
        }

        private void Session_OnUserSessionSet(object sender, EventArgs eventArgs)
        {
            // Replaces the API object whenever a new user session is set, so later calls use the
            // new session's API.
            _moLibApi = _session.moLibApi;
        }
    }

    public class AssetsDownloadedEventArgs
    {
        /// <summary>
        /// Both counts are stored as float.
        /// </summary>
        public float assetsDownloaded { get; }

        public float totalAssetsRequestedForDownload { get; }

        public AssetsDownloadedEventArgs(float assetsDownloaded, float totalAssetsRequestedForDownload)
        {
            this.assetsDownloaded = assetsDownloaded;
            this.totalAssetsRequestedForDownload = totalAssetsRequestedForDownload;
        }
    }
}

/*
 * Declares the motion library download side. It builds address strings for publisher logos and
 * banners, animation previews and thumbnails. It fetches assets, thumbnails and arbitrary files
 * asynchronously, and exports free animations or a single asset into a folder. Finished animation
 * downloads are announced through an event that carries AssetsDownloadedEventArgs.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BeldaRel.models;
using JalvorixTeams.models.ValueObjects;

namespace BeldaRel.Interfaces
{
    /// <summary>Motion library addresses and downloads.</summary>
    public interface ILibraryAssetDownloader
    {
        event EventHandler<AssetsDownloadedEventArgs> onMotionLibraryAnimationsDownloaded;

        /// <summary>
        /// T is limited to reference types, so the result can be null.
        /// </summary>
        Task<T> DownloadMotionLibraryAsset<T>(AssetId asset_id, bool downloadPreview) where T : class;
        Task<string> GetMotionLibraryFreeAssetDownloadUrlAsync(AssetId asset_id);
        string GetPublisherLogo(string org_id);
        string GetPublisherBanner(string org_id);
        string GetMotionLibraryAssetAnimationPreviewUrl(AssetId asset_id);
        /// <summary>
        /// useSessionAccessToken defaults to false, so a caller that wants the session token on the
        /// request must pass true.
        /// </summary>
        Task<byte[]> DownloadFileFromUrlAsync(string fileUrl, bool useSessionAccessToken = false);
        /// <summary>
        /// Unlike the address getters, which take only an AssetId, this takes the whole view data
        /// of the asset.
        /// </summary>
        Task<byte[]> DownloadMotionLibraryAssetThumbnailAsync(MotionLibraryAssetViewData molibAssetMetaData);
        Task<bool> DownloadMotionLibraryFreeAnimationAndExportAsync(List<MotionLibraryAssetViewData> assetsToDownload);
        Task<bool> DownloadMotionLibraryAssetAsync(string downloadUrl, string folderPath, string assetName, Action openFolderAction);
        string GetMotionLibraryAssetThumbnailUrl(AssetId asset_id);
        string GetExportFolderName();
    }
}

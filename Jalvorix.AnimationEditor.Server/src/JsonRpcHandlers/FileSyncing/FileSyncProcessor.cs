/*
 * Runs one background loop that uploads queued file-sync items through an IFileUploader, with
 * SyncItemsStorage as the shared queue and file-info store. Enqueue calls store an item and arm a
 * one-shot timer; when it fires, or when StartSyncProcess is called directly, an auto-reset event
 * wakes the loop. Each pass reads the pending items, groups them by file, discards older
 * duplicates and uploads only the newest. Shutdown signals the loop and blocks until it has
 * exited.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Serilog;
using FileInfo = Jalvorix.AnimationEditor.Server.JsonRpcHandlers.FileSyncing.FileInfo;

namespace Jalvorix.AnimationEditor.Server.JsonRpcHandlers.FileSyncing;

public class FileSyncProcessor
{
    private readonly IFileUploader _fileUploader;
    private readonly SyncItemsStorage _syncItemsStorage;
    private readonly ILogger _logger;
    private readonly IApplicationService _applicationService;
    /// <summary>
    /// Starts disarmed; TriggerProcessing arms it as a one-shot delay whose callback wakes the
    /// loop.
    /// </summary>
    private readonly Timer _syncTimer;
    private readonly ManualResetEvent _shuttingDown;
    private readonly ManualResetEvent _shutDown;
    /// <summary>
    /// Auto-reset, so several Set calls made while a pass is running collapse into a single extra
    /// pass.
    /// </summary>
    private readonly AutoResetEvent _processing;

    /// <summary>
    /// Does no asynchronous work; it validates the dependencies and returns an already completed
    /// task.
    /// </summary>
    public static Task<FileSyncProcessor> Create(ILogger logger, IApplicationService applicationService,
        IFileUploader fileUploader, SyncItemsStorage syncItemsStorage, bool manualProcess = false)
    {
        ArgumentNullException.ThrowIfNull(logger);
        ArgumentNullException.ThrowIfNull(applicationService);
        ArgumentNullException.ThrowIfNull(fileUploader);
        ArgumentNullException.ThrowIfNull(syncItemsStorage);

        return Task.FromResult(new FileSyncProcessor(logger, applicationService, fileUploader, syncItemsStorage,
            manualProcess));
    }

    private FileSyncProcessor(ILogger logger, IApplicationService applicationService, IFileUploader fileUploader,
        SyncItemsStorage syncItemsStorage, bool manualProcess)
    {
        _logger = logger;
        _applicationService = applicationService;
        _fileUploader = fileUploader;
        _syncItemsStorage = syncItemsStorage;
        _shuttingDown = new ManualResetEvent(false);
        _shutDown = new ManualResetEvent(false);
        _processing = new AutoResetEvent(false);

        // Due time and period are both infinite, so the callback runs only after TriggerProcessing
        // changes them. With manualProcess true the callback does nothing, and enqueued items wait
        // for an explicit StartSyncProcess call.
        _syncTimer = new Timer(_ =>
        {
            if (manualProcess)
            {
                return;
            }
            StartSyncProcess();
        }, null, Timeout.Infinite, Timeout.Infinite);

        Task.Run(SyncItemsProcessor);
    }

    public void Shutdown()
    {
        _shuttingDown.Set();
        // Blocks the caller until the loop's finally block signals, which can include finishing a
        // pass already in progress.
        _shutDown.WaitOne();
    }

    public void StartSyncProcess()
    {
        // This will trigger the sync to run again
        _processing.Set();
    }

    public Task<List<FileInfo>> GetFileInfosAsync(Guid? userId = default)
    {
        return _syncItemsStorage.GetFileInfosAsync(userId);
    }

    public async Task DownloadFileAsync(FileInfo fileInfo, DownloadUrl downloadUrl)
    {
        // The file info is saved only after the download completes; if the download throws,
        // nothing is stored.
        await _fileUploader.DownloadFileAsync(fileInfo.LocalPath, downloadUrl);

        await _syncItemsStorage.SaveFileInfoAsync(fileInfo);
    }

    public Task SaveFileInfoAsync(FileInfo fileInfo)
    {
        return _syncItemsStorage.SaveFileInfoAsync(fileInfo);
    }

    public async Task<SyncItem> GetSyncItemInfoAsync(string syncItemId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(syncItemId);

        return await _syncItemsStorage.GetSyncItemAsync(syncItemId);
    }

    public async Task<FileInfo> GetFileInfoAsync(Guid fileInfoId)
    {
        if (fileInfoId == Guid.Empty)
        {
            throw new ArgumentException("Must not be empty Guid", nameof(fileInfoId));
        }

        return await _syncItemsStorage.GetFileInfoAsync(fileInfoId);
    }

    public async Task<SyncItem> EnqueueSyncItemAsync(SyncApiHandlers.EnqueueItemParameters enqueueItemParameters)
    {
        ArgumentNullException.ThrowIfNull(enqueueItemParameters);
        if (enqueueItemParameters.FileInfoId == Guid.Empty)
        {
            throw new ArgumentException("Must not be empty Guid", nameof(enqueueItemParameters.FileInfoId));
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(enqueueItemParameters.LocalPath);

        var syncItem = await _syncItemsStorage.EnqueueSyncItemAsync(enqueueItemParameters.UserId,
            enqueueItemParameters.FileInfoId,
            enqueueItemParameters.LocalPath);

        TriggerProcessing();

        return syncItem;
    }

    public async Task<SyncItem> SaveFileInfoAndEnqueueAsync(FileInfo fileInfo)
    {
        ArgumentNullException.ThrowIfNull(fileInfo);
        if (fileInfo.Id == Guid.Empty)
        {
            throw new ArgumentException("Must not be empty Guid", nameof(fileInfo.Id));
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(fileInfo.LocalPath);

        var syncItem = await _syncItemsStorage.SaveFileInfoAndEnqueueAsync(fileInfo);

        TriggerProcessing();

        return syncItem;
    }

    private void TriggerProcessing()
    {
        // Each call restarts the five-second delay, so bursts of enqueues coalesce: calls at 0 s
        // and 3 s fire the timer once, at 8 s.
        _syncTimer.Change(TimeSpan.FromSeconds(5), Timeout.InfiniteTimeSpan);
    }

    private async Task SyncItemsProcessor()
    {
        var handles = new WaitHandle[] { _shuttingDown, _processing };

        try
        {
            // This process should never end unless the shutting down flag is raised or an fatal error has happened
            while (!_shuttingDown.WaitOne(0))
            {
                // Returns on either handle; after a shutdown signal the rest of this pass still
                // runs over the pending items before the while condition ends the loop.
                WaitHandle.WaitAny(handles);

                List<IGrouping<Guid, SyncItem>> syncItems = (await _syncItemsStorage.GetAllPendingItemsAsync()).GroupBy(x => x.FileInfoId).ToList();

                foreach (var group in syncItems)
                {
                    try
                    {
                        // Newest first: for items enqueued at times 1, 2 and 3, the item from time
                        // 3 becomes items[0] and the other two are consolidation candidates.
                        var items = group.OrderByDescending(x => x.EnqueueTime).ToList();

                        // Older entries that are not Uploading have their local file deleted and
                        // their queue record removed; a failure on one is logged and the next is
                        // tried.
                        foreach (var queueItem in items.Skip(1))
                        {
                            // Best effort of removing duplicates of the same file
                            if (queueItem.Status != SyncItemStatus.Uploading)
                            {
                                try
                                {
                                    if (File.Exists(queueItem.LocalPath))
                                    {
                                        File.Delete(queueItem.LocalPath);
                                    }

                                    await _syncItemsStorage.DeleteSyncItemAsync(queueItem.Id);
                                }
                                catch (Exception e)
                                {
                                    _logger.Error(e,
                                        "Failed to consolidate item '{FileInfoId}' with old file '{LocalPath}'",
                                        queueItem.FileInfoId, queueItem.LocalPath);
                                }
                            }
                        }

                        var itemToSync = items[0];
                        // Failed items are retried on each later pass, while an item in any other
                        // status, such as Uploading or Completed, is skipped.
                        if (itemToSync.Status is SyncItemStatus.Pending or SyncItemStatus.Failed)
                        {
                            // Process
                            await ProcessSyncItemAsync(itemToSync);
                        }
                    }
                    catch (Exception e)
                    {
                        // some unexpected error happened while trying to sync a group of syncs.
                        _logger.Error(e, "Failed to sync file group '{SyncGroup}'", group.Key);
                        // A failure inside one group is logged and reported, then the loop moves
                        // on to the next group.
                        await _applicationService.Notify($"Failed to sync group '{group.Key}' with error: {e.Message}");
                    }
                }
            }
        }
        catch (Exception e)
        {
            // We have reached a fatal error. This process can no longer proceed.
            _logger.Error(e, "Fatal error while syncing.");
            // Reached when something outside the per-group handling throws, such as reading the
            // pending items; the loop does not restart after this.
            await _applicationService.Notify("Fatal error while syncing. Error: " + e.Message);
        }
        finally
        {
            // Signals on every exit path, so a Shutdown call returns even after the loop ended on
            // a fatal error.
            _shutDown.Set();
        }
    }

    private async Task ProcessSyncItemAsync(SyncItem itemToSync)
    {
        // Marked Uploading before the try, so an exception from this call reaches the group
        // handler in SyncItemsProcessor instead of marking the item Failed.
        await _syncItemsStorage.SetItemStatusAsync(itemToSync.Id, SyncItemStatus.Uploading);

        try
        {
            var uploadUrl = await _applicationService.GetUploadUrl(itemToSync.UserId, itemToSync.FileInfoId);
            if (string.IsNullOrEmpty(uploadUrl.Url))
            {
                // With no upload URL, the item goes back to the status it had when read, Pending
                // or Failed, so a later pass tries it again.
                await _syncItemsStorage.SetItemStatusAsync(itemToSync.Id, itemToSync.Status);
                return;
            }

            await _fileUploader.UploadFileAsync(itemToSync.LocalPath, uploadUrl);

            await _syncItemsStorage.SetItemStatusAsync(itemToSync.Id, SyncItemStatus.Completed);
        }
        catch (Exception e)
        {
            _logger.Error(e, "Failed to sync item {@SyncItem}", itemToSync);
            // Stores the full exception text with the Failed status; the item stays eligible for
            // retry.
            await _syncItemsStorage.SetItemStatusAsync(itemToSync.Id, SyncItemStatus.Failed, e.ToString());
        }
    }
}

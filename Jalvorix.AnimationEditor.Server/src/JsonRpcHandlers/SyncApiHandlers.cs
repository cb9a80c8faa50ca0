/*
 * Static entry point that owns one SyncItemsStorage, one FileSyncProcessor and the temp folder
 * path, and forwards each call to the processor. InitializeSyncProcessAsync must run first, since
 * every call that checks ThrowIfNotInitialized throws until it has; ShutdownSyncProcess stops the
 * loop, disposes storage and clears both fields, after which initialization can run again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Jalvorix.AnimationEditor.Server.JsonRpcHandlers.FileSyncing;
using Serilog;
using FileInfo = Jalvorix.AnimationEditor.Server.JsonRpcHandlers.FileSyncing.FileInfo;

namespace Jalvorix.AnimationEditor.Server.JsonRpcHandlers;

public static class SyncApiHandlers
{
    private static string s_tempPath;

    private static SyncItemsStorage s_syncItemsStorage;

    private static FileSyncProcessor s_fileSyncProcessor;

    public static string GetTempFilePath(Guid fileId, string extension = "telridex-scene")
    {
        ThrowIfNotInitialized();
        // The random name's own extension is replaced: an id with random name k3j2a1b0.qzx gives
        // "{id}_k3j2a1b0.telridex-scene", placed inside the temp folder.
        var tempFileName = Path.ChangeExtension($"{fileId}_{Path.GetRandomFileName()}", extension);
        return Path.Combine(s_tempPath, tempFileName);
    }

    public static async Task InitializeSyncProcessAsync(ILogger logger, IApplicationService applicationService,
        IFileUploader fileUploader, string dbFilePath, string tempPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(tempPath);

        if (s_fileSyncProcessor != null)
        {
            throw new InvalidOperationException("Already initialized");
        }

        s_tempPath = tempPath;

        // If this throws, s_tempPath is already set but the processor stays null, so the handlers
        // still report that initialization is needed.
        s_syncItemsStorage = await SyncItemsStorage.CreateAsync(dbFilePath, clearItems: true);
        try
        {
            s_fileSyncProcessor =
                await FileSyncProcessor.Create(logger, applicationService, fileUploader, s_syncItemsStorage);
        }
        catch
        {
            // If processor creation fails, the storage is disposed and cleared so a later
            // initialization starts from nothing.
            s_syncItemsStorage.Dispose();
            s_syncItemsStorage = null;
            throw;
        }
    }

    public static void ShutdownSyncProcess()
    {
        // The processor is shut down first, waiting for its loop to exit, so the loop is no longer
        // reading storage when it is disposed below; with nothing initialized this method does
        // nothing.
        s_fileSyncProcessor?.Shutdown();
        s_fileSyncProcessor = null;

        s_syncItemsStorage?.Dispose();
        s_syncItemsStorage = null;
    }

    public static void StartSyncProcess()
    {
        ThrowIfNotInitialized();
        // Wakes the loop at once, without the five-second delay used after enqueueing.
        s_fileSyncProcessor?.StartSyncProcess();
    }

    public static async Task<SyncItem> GetSyncItemInfoAsync(string syncItemId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(syncItemId);
        ThrowIfNotInitialized();

        return await s_fileSyncProcessor.GetSyncItemInfoAsync(syncItemId);
    }

    public static async Task DownloadFileAsync(FileInfo fileInfo, DownloadUrl downloadUrl)
    {
        ArgumentNullException.ThrowIfNull(fileInfo);
        ThrowIfNotInitialized();
        // Downloads may only write to a path inside the temp folder.
        ThrowIfOutsideTempPath(fileInfo.LocalPath, nameof(fileInfo.LocalPath));

        await s_fileSyncProcessor.DownloadFileAsync(fileInfo, downloadUrl);
    }

    public static async Task SaveFileInfo(FileInfo fileInfo)
    {
        ArgumentNullException.ThrowIfNull(fileInfo);
        ThrowIfNotInitialized();

        await s_fileSyncProcessor.SaveFileInfoAsync(fileInfo);
    }

    public static async Task<FileInfo> GetFileInfoAsync(Guid fileInfoId)
    {
        if (fileInfoId == Guid.Empty)
        {
            throw new ArgumentException("Must not be empty Guid", nameof(fileInfoId));
        }

        ThrowIfNotInitialized();

        return await s_fileSyncProcessor.GetFileInfoAsync(fileInfoId);
    }

    public static async Task<SyncItem> EnqueueSyncItemAsync(EnqueueItemParameters enqueueItemParameters)
    {
        ArgumentNullException.ThrowIfNull(enqueueItemParameters);
        if (enqueueItemParameters.FileInfoId == Guid.Empty)
        {
            throw new ArgumentException("Must not be empty Guid", nameof(enqueueItemParameters.FileInfoId));
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(enqueueItemParameters.LocalPath);
        ThrowIfNotInitialized();

        return await s_fileSyncProcessor.EnqueueSyncItemAsync(enqueueItemParameters);
    }

    public static Task SaveFileInfoAndEnqueue(FileInfo fileInfo)
    {
        ArgumentNullException.ThrowIfNull(fileInfo);

        ThrowIfNotInitialized();
        return s_fileSyncProcessor.SaveFileInfoAndEnqueueAsync(fileInfo);
    }

    public static async Task<List<FileInfo>> GetFileInfosAsync(Guid? userId)
    {
        ThrowIfNotInitialized();

        return await s_fileSyncProcessor.GetFileInfosAsync(userId);
    }

    /// <summary>
    /// With temp folder /tmp/sync, the path /tmp/sync/a.scene gives a.scene and passes, while
    /// /tmp/sync itself gives "." and /tmp/other/x gives ../other/x, both rejected. A path on
    /// another Windows drive comes back absolute and is rejected as rooted. A name that only starts
    /// with "..", such as ..a, is not matched by the prefix checks.
    /// </summary>
    private static void ThrowIfOutsideTempPath(string localPath, string paramName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(localPath, paramName);
        var basePath = Path.GetFullPath(s_tempPath);
        var relative = Path.GetRelativePath(basePath, Path.GetFullPath(localPath));
        if (relative == "." || relative == ".." || Path.IsPathRooted(relative) ||
            relative.StartsWith(".." + Path.DirectorySeparatorChar) ||
            relative.StartsWith(".." + Path.AltDirectorySeparatorChar))
        {
            throw new ArgumentException("Path must be inside the temp folder", paramName);
        }
    }

    private static void ThrowIfNotInitialized()
    {
        // Only the processor field is checked; storage and temp path are set alongside it during
        // initialization.
        if (s_fileSyncProcessor == null)
        {
            throw new InvalidOperationException("You need to call InitializeSyncProcessAsync first");
        }
    }

    /// <summary>
    /// Input for EnqueueSyncItemAsync; FileInfoId must be non-empty and LocalPath non-blank, while
    /// UserId is passed on unchecked.
    /// </summary>
    public record EnqueueItemParameters
    {
        public Guid UserId { get; set; }

        public Guid FileInfoId { get; set; }

        public string LocalPath { get; init; }
    }
}

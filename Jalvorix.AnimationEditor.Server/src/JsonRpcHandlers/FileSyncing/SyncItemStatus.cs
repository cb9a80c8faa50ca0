/*
 * Sync states whose numeric values order them: failed is negative, pending is zero, uploading is
 * in between, completed is highest.
 */
namespace Jalvorix.AnimationEditor.Server.JsonRpcHandlers.FileSyncing;

public enum SyncItemStatus
{
    Failed = -1000,
    Pending = 0,
    Uploading = 10,
    Completed = 1000
}

/*
 * Two records describing a file sync entry: SyncItem carries the user, file, local path, status
 * and timing, while SyncItemProgressStatus is an init-only snapshot of one item's status and error
 * text.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Jalvorix.AnimationEditor.Server.JsonRpcHandlers.FileSyncing;

public record SyncItem {
    /// <summary>
    /// null! silences the nullable warning, so callers must set Id in an object initializer.
    /// </summary>
    public string Id { get; init; } = null!;
    public Guid UserId { get; set; }
    public Guid FileInfoId { get; set; }
    public SyncItemStatus Status { get; init; }
    /// <summary>
    /// Defaults to the UTC time of construction and stays settable, although Status is init-only.
    /// </summary>
    public DateTime StatusTime { get; set; } = DateTime.UtcNow;
    public string LocalPath { get; init; } = null!;
    public DateTime EnqueueTime { get; init; } = DateTime.UtcNow;
    
    public string? Error { get; set; }
}

public record SyncItemProgressStatus {
    public string Id { get; init; } = null!;
    public SyncItemStatus Status { get; init; }
    public DateTime StatusTime { get; init; } = DateTime.UtcNow;
    public string? ErrorMessage { get; init; }
}

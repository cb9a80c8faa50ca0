/*
 * Record describing one synced scene file: owner, local path, scene details, thumbnail and
 * optional import origin.
 */
using System;

namespace Jalvorix.AnimationEditor.Server.JsonRpcHandlers.FileSyncing;

public record FileInfo
{
    public Guid Id { get; set; }

    public Guid UserId { get; set; }

    public string LocalPath { get; init; }

    public DateTimeOffset TimestampUtc { get; set; }

    public string SceneName { get; init; }

    public int NoOfClips { get; init; }

    public string Thumbnail { get; init; }

    // Import Data
    public Guid? ImportTeamId { get; init; }

    public Guid? ImportProjectId { get; init; }

    public Guid? ImportSceneId { get; set; }

    public DateTimeOffset ImportTimeUtc { get; init; }

    public FileInfo()
    {
        // Every new instance starts stamped with the current UTC time; the public setter lets
        // callers replace it afterwards.
        TimestampUtc = DateTimeOffset.UtcNow;
    }
}

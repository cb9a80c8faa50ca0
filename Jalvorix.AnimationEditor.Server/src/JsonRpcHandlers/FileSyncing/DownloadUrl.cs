/*
 * Wraps a download URL string, refusing null, empty or whitespace-only values.
 */
using System;

namespace Jalvorix.AnimationEditor.Server.JsonRpcHandlers.FileSyncing;

public record DownloadUrl
{
    public string Url { get; }

    public DownloadUrl(string url)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(url);
        Url = url;
    }
}

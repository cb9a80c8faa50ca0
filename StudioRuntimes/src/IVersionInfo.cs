/*
 * Read-only version details: UpdateType, Version, display text, image, release-notes and download
 * URLs, and a checksum.
 */
using System;

namespace StudioRuntimes {
    public interface IVersionInfo {
        UpdateType UpdateType { get; }
        Version Version { get; }
        string Title { get; }
        string Description { get; }
        string ImageUrl { get; }
        string ReleaseNotesUrl { get; }
        string DownloadUrl { get; }
        string Checksum { get; }
    }
}

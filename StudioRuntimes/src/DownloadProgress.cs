/*
 * Holds download progress: bytes read so far and an optional total length.
 */
namespace StudioRuntimes
{
    public struct DownloadProgress
    {
        public long BytesRead;
        /// <summary>
        /// Null when the total size is not known.
        /// </summary>
        public long? TotalLength;
    }
}

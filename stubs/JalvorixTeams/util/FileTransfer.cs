// Stand-in for the cloud client library's FileTransfer (the library is not in this repository): it
// moves files to and from the cloud's signed URLs. No cloud service can be reached in this build, so
// every transfer fails as it would with no connection, and nothing reaches the network.
using System;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using JalvorixTeams;
using JalvorixTeams.models;

namespace JalvorixTeamsUtil
{
    public static class FileTransfer
    {
        public static Task Download(string url, string filePath, string authToken = "") => Offline();

        public static Task<byte[]> DownloadToBuffer(string url, string authToken = "", CancellationToken cancellationToken = default,
                                                    IProgress<float> progress = null) => Offline<byte[]>();

        public static Task UploadAsync(string url, byte[] data, IProgress<float> progressCallback = null) => Offline();

        /// <summary>Uploads to the URL, or the multipart URLs, of the state, recording each finished part's ETag in it.</summary>
        public static Task UploadAsync(UploadState uploadState, byte[] data, IProgress<float> progressCallback = null) => Offline();

        /// <summary>Uploads a file and gives the response, whose ETag is the stored file's md5.</summary>
        public static Task<HttpResponseMessage> UploadAsyncAndRead(string url, string filePath) => Offline<HttpResponseMessage>();

        private static Task Offline([CallerMemberName] string request = null) =>
            Task.FromException(new ApiException(ApiException.ApiResult.ServiceUnavailable, $"{request}: the cloud service is not available in this build."));

        private static Task<T> Offline<T>([CallerMemberName] string request = null) =>
            Task.FromException<T>(new ApiException(ApiException.ApiResult.ServiceUnavailable, $"{request}: the cloud service is not available in this build."));
    }

    /// <summary>An upload in progress: where it goes, and the ETags of the parts finished so far.</summary>
    public class UploadState
    {
        public UploadState(RmpTempAssetUrl uploadUrl)
        {
            UploadUrl = uploadUrl;
        }

        public RmpTempAssetUrl UploadUrl { get; }

        public string[] completedPartETags { get; internal set; } = Array.Empty<string>();
    }
}

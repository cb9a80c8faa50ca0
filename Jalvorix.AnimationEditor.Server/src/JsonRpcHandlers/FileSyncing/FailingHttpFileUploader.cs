/*
 * An IFileUploader that never transfers anything: each method returns an already-faulted task,
 * NotSupportedException for uploads and NotImplementedException for downloads.
 */
using System;
using System.Threading.Tasks;

namespace Jalvorix.AnimationEditor.Server.JsonRpcHandlers.FileSyncing;

public class FailingHttpFileUploader : IFileUploader
{
    public Task UploadFileAsync(string localPath, UploadUrl uploadUrl)
    {
        return Task.FromException(new NotSupportedException());
    }

    public Task DownloadFileAsync(string localPath, DownloadUrl downloadUrl)
    {
        return Task.FromException(new NotImplementedException());
    }
}

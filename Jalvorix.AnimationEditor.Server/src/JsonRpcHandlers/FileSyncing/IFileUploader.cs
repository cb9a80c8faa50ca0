/*
 * Declares async transfers that upload a local path to an upload address and download from a
 * download address.
 */
namespace Jalvorix.AnimationEditor.Server.JsonRpcHandlers.FileSyncing;

public interface IFileUploader
{
    Task UploadFileAsync(string localPath, UploadUrl uploadUrl);
    
    Task DownloadFileAsync(string localPath, DownloadUrl downloadUrl);
}

/*
 * Declares an async notification call and an upload address lookup keyed by user and file.
 */
namespace Jalvorix.AnimationEditor.Server.JsonRpcHandlers.FileSyncing;

public interface IApplicationService
{
    Task Notify(string message);
    
    Task<UploadUrl> GetUploadUrl(Guid userId, Guid fileInfoId);
}

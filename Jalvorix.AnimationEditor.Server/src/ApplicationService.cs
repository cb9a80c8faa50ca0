/*
 * Makes outgoing JSON-RPC calls to the connected peer: Notify sends a text message through a
 * "Notification" call, and GetUploadUrl asks the peer for an upload address.
 */
using Jalvorix.AnimationEditor.Server.JsonRpcHandlers.FileSyncing;
using StreamJsonRpc;

namespace Jalvorix.AnimationEditor.Server;

public class ApplicationService : IApplicationService
{
    private readonly JsonRpc _jsonRpc;

    public ApplicationService(JsonRpc jsonRpc)
    {
        ArgumentNullException.ThrowIfNull(jsonRpc);
        _jsonRpc = jsonRpc;
    }

    public Task Notify(string message)
    {
        return _jsonRpc.InvokeAsync("Notification", message);
    }

    public async Task<UploadUrl> GetUploadUrl(Guid userId, Guid fileInfoId)
    {
        // The ids are sent as strings inside one object argument, and the reply's Url is wrapped
        // in an UploadUrl.
        var response = await _jsonRpc.InvokeAsync<GetUrlResponse>("getUploadUrl",
            new
            {
                userId = userId.ToString(),
                fileInfoId = fileInfoId.ToString(),
            });

        return new UploadUrl(response.Url);
    }

    private record GetUrlResponse(string Url);
}

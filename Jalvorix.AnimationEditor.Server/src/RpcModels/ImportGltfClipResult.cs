/*
 * Result of a glTF clip import; ClipId and IsSuccessful must always be set.
 */
namespace Jalvorix.AnimationEditor.Server.RpcModels;

public class ImportGltfClipResult
{
    public required string ClipId { get; init; }
    public required bool IsSuccessful { get; init; }
    public string? ErrorMessage { get; init; }
}

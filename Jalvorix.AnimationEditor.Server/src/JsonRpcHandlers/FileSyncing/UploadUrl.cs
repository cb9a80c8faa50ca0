/*
 * Positional record holding an upload URL string, without validation.
 */
namespace Jalvorix.AnimationEditor.Server.JsonRpcHandlers.FileSyncing;

public record UploadUrl(string Url);

/*
 * Initialize reply carrying the optional server capabilities and server info.
 */
namespace Jalvorix.AnimationEditor.Server.RpcModels;

public class InitializeResult
{
    public ServerCapabilities? Capabilities {get; init;}
    public ServerInfo? ServerInfo { get; init; }
}

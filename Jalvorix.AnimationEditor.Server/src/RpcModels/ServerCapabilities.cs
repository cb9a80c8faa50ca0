/*
 * Lists the progress targets the server reports to the client, starting empty.
 */
using System.Collections.Generic;

namespace Jalvorix.AnimationEditor.Server.RpcModels;

public class ServerCapabilities
{
    public List<string> AvailableProgressTargets { get; init; } = new();
}

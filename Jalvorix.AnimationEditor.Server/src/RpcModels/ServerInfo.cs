/*
 * Server name and version strings returned in the initialize reply.
 */
using System;

namespace Jalvorix.AnimationEditor.Server.RpcModels;

public class ServerInfo
{
    public string? Name { get; init; }
    public string? Version { get; init; }
}

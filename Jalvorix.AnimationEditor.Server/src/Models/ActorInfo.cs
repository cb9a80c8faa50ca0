/*
 * Describes an actor by id and name, with the ids of the meshes that belong to it.
 */
using System.Collections.Generic;

namespace Jalvorix.AnimationEditor.Server.Models;

public class ActorInfo
{
    public string? Id { get; init; }
    public string? Name { get; init; }
    public List<string> MeshIds { get; init; } = new();

    /// <summary>
    /// Formats the actor as "Name (Id)".
    /// </summary>
    public override string ToString()
    {
        return $"{Name} ({Id})";
    }
}

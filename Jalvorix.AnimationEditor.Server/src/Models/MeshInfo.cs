/*
 * Describes a mesh by id and name, with an optional array of target ids; ToString gives "Name
 * (Id)".
 */
namespace Jalvorix.AnimationEditor.Server.Models;

public class MeshInfo
{
    public string? Id { get; init; }
    public string? Name { get; init; }

    public string[]? TargetIds { get; init; }
    public override string ToString()
    {
        return $"{Name} ({Id})";
    }
}

/*
 * Describes a character by Guid, with a default name of "Character", its mesh Guids and an
 * optional owning actor.
 */
namespace Jalvorix.AnimationEditor.Server.Models;

public class CharacterInfo
{
    public Guid Id { get; init; }
    public string Name { get; init; } = "Character";
    public List<Guid> Meshes { get; set; } = new();
    public Guid? ActorId { get; init; }

    public override string ToString()
    {
        return $"{Name} ({Id})";
    }
}

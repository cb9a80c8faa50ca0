/*
 * Carries a character's id, the root of its node tree and a mesh file path.
 */
namespace Jalvorix.AnimationEditor.Server.dto;

public class CharacterDataDto
{
    public CharacterDataDto(string id)
    {
        Id = id;
    }

    public string Id { get; set; }

    public NodeDataDto Root { get; set; }

    public string MeshFilePath { get; set; }
}

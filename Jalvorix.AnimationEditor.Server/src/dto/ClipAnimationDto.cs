/*
 * Holds a clip's name and id with a layer list that starts empty and can be filled but not
 * replaced.
 */
namespace Jalvorix.AnimationEditor.Server.dto;

public class ClipAnimationDto
{
    public ClipAnimationDto(string name, string clipId)
    {
        Name = name;
        ClipId = clipId;
        Layers = [];
    }

    public string Name { get; set; }

    public string ClipId { get; set; }

    public List<LayerAnimationDto> Layers { get; }
}

/*
 * Names a layer and maps string keys to per-actor curve sets, in a dictionary created empty.
 */
namespace Jalvorix.AnimationEditor.Server.dto;

public class LayerAnimationDto
{
    public LayerAnimationDto(string name)
    {
        Name = name;
        Targets = new Dictionary<string, CurveActorAnimationDto>();
    }

    public string Name { get; set; }

    public Dictionary<string, CurveActorAnimationDto> Targets { get; }
}

/*
 * Maps string keys to curves for one actor id, in a dictionary that is created empty and cannot be
 * swapped out.
 */
namespace Jalvorix.AnimationEditor.Server.dto;

public class CurveActorAnimationDto
{
    public CurveActorAnimationDto(string actorId)
    {
        ActorId = actorId;
        Curves = new Dictionary<string, AnimationCurveDto>();
    }

    public string ActorId { get; set; }

    public Dictionary<string, AnimationCurveDto> Curves { get; }
}

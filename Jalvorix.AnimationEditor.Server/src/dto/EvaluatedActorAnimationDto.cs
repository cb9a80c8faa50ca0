/*
 * Groups one actor's sampled joint animations by joint name. The dictionary starts empty and,
 * unlike the get-only collections in the other DTOs, has a setter.
 */
namespace Jalvorix.AnimationEditor.Server.dto;

public class EvaluatedActorAnimationDto
{
    public EvaluatedActorAnimationDto(string actorId)
    {
        ActorId = actorId;
        JointAnimations = new Dictionary<string, EvaluatedJointAnimationDto>();
    }

    public string ActorId { get; set; }
    public Dictionary<string, EvaluatedJointAnimationDto> JointAnimations { get; set; }
}

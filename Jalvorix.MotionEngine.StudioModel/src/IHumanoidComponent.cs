/*
 * Maps humanoid bones to skeleton entities and supplies a reference Pose.
 */
using EntityTypes.Animation;

namespace Jalvorix.MotionEngine.StudioModel;

public interface IHumanoidComponent
{
    IEntity Root { get; }
    Dictionary<HumanBodyBone, IEntity> BodyBones { get; }

    Pose GetReferencePose();
}

/*
 * Wraps a Studio HumanoidComponent together with its root entity wrapper and a bone-to-entity map
 * that starts empty.
 */
using Jalvorix.MotionEngine.StudioModel;
using EntityTypes.Animation;
using System.Numerics;
using Entities.Components;

namespace Jalvorix.MotionEngine.StudioFileReader.Model;

internal class LegacyHumanoidComponent : IHumanoidComponent
{
    private HumanoidComponent _humanoidComponent;

    public LegacyHumanoidComponent(LegacyEntity root, HumanoidComponent humanoidComponent)
    {
        _humanoidComponent = humanoidComponent;
        Root = root;
        BodyBones = new Dictionary<HumanBodyBone, IEntity>();
    }

    /// <inheritdoc />
    public LegacyEntity Root { get; }
    
    public Dictionary<HumanBodyBone, IEntity> BodyBones { get; }

    /// <summary>
    /// Only bones already in BodyBones get a rotation, each read in local space. With an empty map
    /// the pose holds just the hip position and no rotations.
    /// </summary>
    public Pose GetReferencePose()
    {
        return new Pose(
            _humanoidComponent.referencePose.HipPosition,
            BodyBones.Keys.ToDictionary(bone => bone, GetBoneRefRotation)
        );
    }

    IEntity IHumanoidComponent.Root => Root;

    private Quaternion GetBoneRefRotation(HumanBodyBone bone)
    {
        bool worldSpace = false;
        Quaternion refRotation = _humanoidComponent.referencePose.GetRotation(bone, worldSpace);
        return refRotation;
    }
}

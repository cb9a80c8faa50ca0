using Entities.Components;
using Entities.Components.LiveInput;
using System;
using System.Numerics;

namespace EntitiesUserFunctions.Commands.CoilPro;

/// <summary>
/// Moves the CoilPro emitter so that the given actor's hips root lands on the origin. It starts as
/// a move to zero and then retargets through UpdatePosition.
/// </summary>
public class PlaceCoilProToHaveActorInOriginCommand : MoveCoilProCommand
{
    private readonly NewtonComponent _newton;

    public PlaceCoilProToHaveActorInOriginCommand(CoilProComponent component, NewtonComponent newton) : base(component, Vector3.Zero)
    {
        _newton = newton ?? throw new ArgumentNullException(nameof(newton), "PlaceCoilProToHaveActorInOriginCommand doesn't get a reference to the actor component");
        var emitterTransform = component.entity.transform;
        var characterRootTransform = _newton.humanoidComponent.GetBoneEntity(EntityTypes.Animation.HumanBodyBone.Hips).root.transform;

        // Emitter minus root: an emitter at (3,0,2) and a root at (1,0,1) give (2,0,1), and an
        // attached actor lands at (2,0,1) plus (-2,0,-1), which is zero.
        var newPosition = emitterTransform.position - characterRootTransform.position;
        // Height is held at the emitter's current world Y instead of the difference.
        newPosition.Y = component.GetWorldPosition().Y;
        UpdatePosition(newPosition);
    }
}

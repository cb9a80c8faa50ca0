/*
 * Checks that removing a retargeted custom character from an actor can be undone. Two humanoid
 * entities share a world; the character is moved, its left upper arm turned and optionally given
 * an unpaired offset, then set as the actor's retarget target. Do and then Undo run through
 * ICommand, after which the position, the offset or its absence, and the arm rotation must match
 * their earlier values.
 */
using System.Numerics;
using Entities;
using Entities.Components;
using Entities.Components.Animation;
using Entities.Persistence;
using Entities.Pipeline;
using EntitiesUserFunctions;
using EntityTypes.Animation;
using StudioRuntimes.StudioUserFunctions;

namespace Program.Tests.StudioRuntimesUserFunctions;

/// <summary>Removing a custom character retargeted onto an actor, and undoing that.</summary>
public class RetargetCustomCharacterCommandsTests
{
    /// <summary>Undo puts the character back where and as it was, with its unpaired offset, or none, as before.</summary>
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void UndoingTheRemoval_PutsTheCharacterBackAsItWas(bool hadUnpairedOffset)
    {
        var world = new World();
        Entity actor = EntityFactory.CreateNewtonEntityWithHandsAndActorProfile();
        Entity character = EntityFactory.CreateNewtonEntityWithHandsAndActorProfile();
        world.AddEntityAsRoot(actor);
        world.AddEntityAsRoot(character);
        if (hadUnpairedOffset)
            character.AddComponent<UnpairedRetargetedSkinOffsetComponent>().SetPositionOffset(new Vector3(5, 0, 0));
        character.transform.SetLocalPosition(new Vector3(1, 0, 0));
        var arm = character.GetComponent<NewtonComponent>().humanoidComponent.GetBoneEntity(HumanBodyBone.LeftUpperArm).transform;
        var armRotation = Quaternion.CreateFromAxisAngle(Vector3.UnitZ, 1f);
        arm.SetLocalRotation(armRotation);
        // This pairing is what the removal command undoes.
        actor.AddComponent<RetargetedSkinSourceComponent>().SetTarget(character.GetComponent<AnimatableComponent>());
        ICommand command = new RemoveRetargetCustomCharacterFromActorCommand(actor.GetComponent<NewtonComponent>(), null);

        command.Do();
        command.Undo();

        Assert.Equal(new Vector3(1, 0, 0), character.transform.localPosition);
        // When the component is missing, ?. yields null, which matches the null expectation of the
        // false case.
        Assert.Equal(hadUnpairedOffset ? new Vector3(5, 0, 0) : null, character.GetComponent<UnpairedRetargetedSkinOffsetComponent>()?.Offset);
        // The absolute dot accepts q or -q as the same restored rotation.
        Assert.True(Math.Abs(Quaternion.Dot(armRotation, arm.localRotation)) > 0.9999f);
    }
}

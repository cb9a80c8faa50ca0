/*
 * Keeps an actor profile's total height matched to a source humanoid's reference-pose height plus
 * one eighth for headspace. It rebuilds and reapplies the profile only when that value changes,
 * and returns early on any missing input.
 */
using System;
using Entities.Components;
using EntityTypes.ExposedDetails.Attributes;
using MessagePack;

namespace Entities.Animation.Constraints
{
    [MessagePackObject(false)]
    public class ConformActorProfileConstraint : ComponentConstraint<ActorProfileComponent>
    {

        public ConformActorProfileConstraint() : base(){}
        
        [Key("source")]
        [ExposedProperty(displayName: "Source")]
        public ConstraintComponentReference<HumanoidComponent> sourceComponent { get; set; } = new ConstraintComponentReference<HumanoidComponent>();

        [IgnoreMember] public override string FriendlyName => "Conform Actor Profile";

        /// <summary>
        /// Two references: the actor profile at index 0 and the source humanoid at index 1.
        /// </summary>
        [IgnoreMember] public override int componentCount => 2;

        protected override bool TryGetConstraintComponentReferenceByIndex(int index, out IConstraintComponentReference componentreference)
        {
            // Index 1 is the source humanoid; index 0 is resolved by the base class.
            if (index == 1)
            {
                componentreference = sourceComponent;
                return true;
            }

            return base.TryGetConstraintComponentReferenceByIndex(index, out componentreference);
        }

        public override BaseConstraint Copy()
        {
            var copy = base.Copy() as ConformActorProfileConstraint;
            // The base copy still shares sourceComponent, so it gets its own copy here.
            copy.sourceComponent = sourceComponent.Copy() as ConstraintComponentReference<HumanoidComponent>;
            return copy;
        }

        public override void Execute(ReadOnlySpan<BaseAnimatableReference> animatables, ExecutionOptions options = null)
        {
            ActorProfileComponent actorProfileComponent = constrainedComponent.GetReferencedComponent(animatables);
            HumanoidComponent humanoidComponent = sourceComponent.GetReferencedComponent(animatables);
            if (actorProfileComponent == null || humanoidComponent == null) 
                return;
            if (humanoidComponent.entitybones.Count == 0) 
                return;
            // Needs a NewtonComponent with a ghost component on the actor's entity.
            if (actorProfileComponent.entity.GetComponent<NewtonComponent>().ghostComponent == null)
                return;
            if (!(humanoidComponent.head.entity?.transform is { }))
                return;

            // A height of zero or less is treated as not yet computed.
            if (humanoidComponent.referencePose.TotalHeight <= 0)
                humanoidComponent.referencePose.RecalculateTotalHeight(humanoidComponent);
            
            var height = humanoidComponent.referencePose.TotalHeight;
            height += height * (1 / 8f); //include 1/8th extra for the headspace
            
            // The floats are compared exactly, so any change triggers Init and then
            // ApplyProfileToSkeleton; for example, a pose height of 1.6 gives 1.8.
            if (actorProfileComponent.totalHeight != height)
            {
                actorProfileComponent.totalHeight = height;
                actorProfileComponent.Init();
                actorProfileComponent.ApplyProfileToSkeleton();
            }
        }
    }
}

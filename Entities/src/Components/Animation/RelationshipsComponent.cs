/*
 * Keeps a serialized, editor-exposed list of relationships and forwards three operations to each
 * one: playing the animation pass, playing constraints, and resetting the clip pass. Every call
 * hands the relationship the entity's AnimatableComponent, wrapped under the name "*MainTarget*".
 */
using System.Numerics;
using Entities.Abstractions.Generics;
using Entities.Animation;
using Entities.Animation.Constraints;
using Entities.Animation.Relationships;
using EntityMathematics.Extensions;
using Entities.Pipeline;
using Entities.Pipeline.Passes;
using EntityTypes.ExposedDetails.Attributes;
using MessagePack;
using Serilog;

namespace Entities.Components.Animation
{
    public class RelationshipsComponent : EntityComponent
    {
        [IgnoreMember]
        public override string FriendlyName => "Relationships";

        [IgnoreMember]
        private AnimatableReference animatable => new AnimatableReference("*MainTarget*", entity.GetComponent<AnimatableComponent>());

        [Key("relationships")]
        [ExposedProperty("Relationships")]
        public readonly EventList<BaseRelationship> relationships = new EventList<BaseRelationship>();

        public void PlaybackAnimationPass()
        {
            // Relationships run in list order, so a later one sees whatever an earlier one has
            // already applied.
            foreach (BaseRelationship relationship in relationships)
            {
                relationship.PlayAnimationPass(animatable);
            }
        }

        public void PlayConstraints()
        {
            foreach (BaseRelationship relationship in relationships)
            {
                relationship.PlayConstraints(animatable);
            }
        }

        /// <summary>
        /// This is internal, so only code in the same assembly can reset the relationships; each
        /// one gets ResetClipPass with the same main-target wrapper.
        /// </summary>
        internal void ResetDriversAndConstraints()
        {
            foreach (BaseRelationship relationship in relationships)
            {
                relationship.ResetClipPass(animatable);
            }
        }
    }
}

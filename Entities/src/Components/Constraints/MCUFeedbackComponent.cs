/*
 * Reads, during the second pass, the world rotation of this entity and of the entity holding the
 * target sensor component, and computes the rotation between them. It returns at once when Enabled
 * is false or no sensor component is referenced.
 */
using System;
using Entities.Animation;
using Entities.Components.Reference;
using Entities.Abstractions;
using Entities.Components.LiveInput;
using EntityTypes.ExposedDetails.Attributes;
using EntityMath = EntityMathematics.Mathf;
using MessagePack;
using Entities.Components.Animation.IK;
using System.Numerics;

namespace Entities.Components.Constraints
{
    /// <summary>
    /// This is a solver, that is used to Mimic MCU's Movement
    /// </summary>
    [System.Obsolete("This is to be replaced by Constraints in LACS")]
    public class MCUFeedbackComponent : DependableEntityComponent  
    {
        [Key("target")]
        [ExposedProperty("Target")]
        public ComponentReference<MCUSensorComponent> target { get; private set; } = new ComponentReference<MCUSensorComponent>();
        
        [Key("enabled")]
        [ExposedProperty("Enabled")]
        public bool Enabled = true;

        [IgnoreMember] public override string FriendlyName => "MCU Feedback";

        /// <summary>
        /// Returns the rotation that takes from to to when multiplied on its left: (to *
        /// inverse(from)) * from = to.
        /// </summary>
        private static Quaternion WorldRotation(Quaternion from, Quaternion to)
        {
            return to * Quaternion.Inverse(from);
        }

        public void HandleSecondPass(float time)
        {
            if (!Enabled || target.component == null)
            {
                return;
            }

            var targetWorldRotation = target.component.entity.transform.rotation;
            // Both inputs are world rotations, so the computed rotation is in world space too.
            var toWorldRotation = entity.transform.rotation;
            
            var totarget = WorldRotation(targetWorldRotation, toWorldRotation);
        }
    }
}

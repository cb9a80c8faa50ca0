/*
 * Constrains a local rotation to a single hinge. It first rotates the result so that Axis maps
 * back onto itself, which removes any swing. It then measures the twist about Axis by where
 * SecondAxis ends up, and clamps that angle to the range Min to Max in degrees.
 * ApplyLimitToTransfrom writes the result to the entity's local rotation; Reset has nothing to
 * clear.
 */
using System.Numerics;
using Entities.Abstractions;
using Entities.Animation.Constraints;
using EntityMathematics;
using EntityMathematics.Extensions;
using EntityTypes.ExposedDetails.Attributes;
using MessagePack;
using Serilog;

namespace Entities.Components.Animation.IK{
    public class HingeLimitComponent : EntityComponent, IRotationLimit {    

        [Key("axis")]
        [ExposedProperty("Axis")]
        public Vector3 Axis = Vector3.UnitX;

        [Key("axis2")]
        [ExposedProperty("Secondary Axis")]
        public Vector3 SecondAxis = Vector3.UnitY; //secondary axis from which the angle is computed

        [Key("minangle")]
        [ExposedProperty("Minimum angle")]
        public float Min = -180;

        [Key("maxangle")]
        [ExposedProperty("Maximum angle")]
        public float Max = 180;

        [IgnoreMember]
        public override string FriendlyName => "Hinge Limit";

        /// <summary>
        /// Apply limits in local space
        /// </summary>
        /// <returns></returns>
        public Quaternion ApplyLimitLocal(Quaternion quaternion){

            //Solve angle
            Quaternion newRotation = Vector3Extensions.FromToRotation(quaternion.MultiplyWithVector(Axis), Axis) * quaternion;
            // This is the signed angle about Axis between the rotated SecondAxis and SecondAxis
            // itself, taken after the swing has been removed, so only twist is left to measure.
            float angle = newRotation.MultiplyWithVector(SecondAxis).SignedAngle(SecondAxis, Axis);

            float clampedAngle = Mathf.Clamp(angle, Min, Max);
            // delta is how far the angle overshoots the range. For example, an angle of 100 with
            // Max 90 clamps to 90, giving a delta of 10; an angle already inside the range gives a
            // delta of 0.
            float delta = angle - clampedAngle;

            // Even with no clamping, the swing-free newRotation is returned, so any tilt of Axis
            // in the input is always discarded.
            if(System.Math.Abs(delta) > 0){
                //apply rotation
                return Quaternion.CreateFromAxisAngle(Axis, delta * Mathf.Deg2Rad) * newRotation;
            }else{
                return newRotation;
            }
        }

        public void ApplyLimitToTransfrom(){
            entity.transform.localRotation = ApplyLimitLocal(entity.transform.localRotation);
        }

        /// <summary>
        /// The hinge limit keeps no per-solve state.
        /// </summary>
        public void Reset(){
        }
    }
}

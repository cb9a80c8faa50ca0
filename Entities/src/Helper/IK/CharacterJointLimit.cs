/*
 * Clamps a joint's local rotation relative to a stored rest rotation. The offset from Rotation is
 * bounded between Min and Max about the chosen roll axis by AzimuthRotation.ApplyLimits, then
 * mapped back into the joint's frame. Reset and ApplyLimitToTransfrom do nothing, so the limit
 * keeps no state between calls.
 */
using Entities.Components.Animation.IK;
using EntityMathematics.Extensions;

namespace Entities.Helper.IK
{
    public class CharacterJointLimit : IRotationLimit
    {
        public System.Numerics.Vector3 Min;

        public System.Numerics.Vector3 Max;

        public System.Numerics.Quaternion Rotation;

        private readonly AzimuthRotation.RollAxis _axis;

        public CharacterJointLimit(System.Numerics.Quaternion rest, System.Numerics.Vector3 min, System.Numerics.Vector3 max, AzimuthRotation.RollAxis axis)
        {
            this.Rotation = rest;
            this.Min = min;
            this.Max = max;
            this._axis = axis;
        }

        public void Reset()
        {
        }

        public System.Numerics.Quaternion ApplyLimitLocal(System.Numerics.Quaternion quaternion)
        {
            // Inverse(Rotation) * quaternion is the offset from the rest pose, which is what Min
            // and Max bound. Pre-multiplying the limited offset by Rotation restores the original
            // frame, so the multiplication order matters.
            quaternion = this.Rotation * AzimuthRotation.ApplyLimits(System.Numerics.Quaternion.Inverse(this.Rotation) * quaternion, this.Min, this.Max, this._axis);
            return quaternion;
        }

        public void ApplyLimitToTransfrom()
        {
        }
    }
}

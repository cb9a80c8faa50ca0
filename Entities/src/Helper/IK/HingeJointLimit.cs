/*
 * Turns any joint rotation into a twist about Axis, then optionally clamps that twist to an angle
 * range. ApplyLimitLocal first cancels whatever tilts Axis away from itself. With _freeDOF the
 * remaining twist is returned as is. Otherwise the twist is measured against the previously
 * returned angle, added to _lastAngle, clamped to [_min, _max], and rebuilt as a rotation about
 * Axis. Because _lastAngle carries over between calls, results depend on call history, and Reset
 * sets it back to zero.
 */
using System;
using Entities.Components.Animation.IK;
using EntityMathematics;
using EntityMathematics.Extensions;

namespace Entities.Helper.IK
{
    public class HingeJointLimit : IRotationLimit
    {
        public System.Numerics.Vector3 Axis;
        public System.Numerics.Vector3 SecondaryAxis;

        public bool _freeDOF;
        private readonly float _min;
        private readonly float _max;

        public float Rotation = 0f;
        private float _lastAngle = 0f;

        public float GetMinInDegrees()
        {
            return this._min * Mathf.Rad2Deg;
        }

        public float GetMaxInDegrees()
        {
            return this._max * Mathf.Rad2Deg;
        }

        public HingeJointLimit(System.Numerics.Vector3 axis, System.Numerics.Vector3 secondaryAxis, bool freeDOF, float minInDegrees = -180f, float maxInDegrees = 180f)
        {
            this.Axis = axis;
            this.SecondaryAxis = secondaryAxis;
            // Limits are kept in radians; the defaults of -180 and 180 degrees become -π and π, a
            // full turn.
            this._min = minInDegrees * Mathf.Deg2Rad;
            this._max = maxInDegrees * Mathf.Deg2Rad;
            this._freeDOF = freeDOF;
        }

        public void Reset()
        {
            this._lastAngle = 0.0f;
        }

        public System.Numerics.Quaternion ApplyLimitLocal(System.Numerics.Quaternion quaternion)
        {
            // fromToRot rotates where the input sends Axis back onto Axis, so pre-multiplying
            // removes the swing and leaves twist1 rotating about Axis only.
            var fromToRot = quaternion.MultiplyWithVector(this.Axis).FromToRotation(this.Axis);
            System.Numerics.Quaternion twist1 = fromToRot * quaternion;
            if (this._freeDOF)
            {
                return twist1;
            }

            System.Numerics.Vector3 referenceRight = (System.Numerics.Quaternion.Inverse(
                System.Numerics.Quaternion.CreateFromAxisAngle(this.Axis, this._lastAngle) *
                QuaternionExtensions.LookRotation(this.SecondaryAxis, this.Axis)) *
                twist1).MultiplyWithVector(
                this.SecondaryAxis);

            // Reading SecondaryAxis after undoing the last clamped angle gives only the change
            // since the previous call, in the frame built from SecondaryAxis and Axis.
            float swingAngle = (float)Math.Atan2(referenceRight.X, referenceRight.Z);

            // The change is accumulated rather than taken as an absolute angle. For example,
            // _lastAngle 0.5 plus a swing of 0.3 with _max 0.7 clamps to 0.7.
            this._lastAngle = Mathf.Clamp(this._lastAngle + swingAngle, this._min, this._max);
            System.Numerics.Quaternion lastSwing = System.Numerics.Quaternion.CreateFromAxisAngle(this.Axis, this._lastAngle);

            return lastSwing;
        }

        public void ApplyLimitToTransfrom()
        {
            throw new NotSupportedException();
        }
    }
}

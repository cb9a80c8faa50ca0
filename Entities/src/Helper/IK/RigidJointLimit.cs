/*
 * A rotation limit that locks a joint to one fixed local rotation, given at construction. Its
 * other two members throw NotSupportedException.
 */
using Entities.Components.Animation.IK;
using System;
using System.Numerics;
using Quaternion = System.Numerics.Quaternion;

namespace Entities.Helper.IK
{
    public class RigidJointLimit : IRotationLimit
    {
        internal Quaternion rotation;

        /// <summary>
        /// The incoming rotation is ignored and the stored one is always returned, so
        /// KinematicJoint.LimitError measures the angle from the current local rotation to that
        /// fixed rotation.
        /// </summary>
        public Quaternion ApplyLimitLocal(Quaternion quaternion)
        {
            return rotation;
        }

        public void ApplyLimitToTransfrom()
        {
            throw new NotSupportedException();
        }

        public void Reset()
        {
            throw new NotSupportedException();
        }

        public RigidJointLimit(Quaternion rotation)
        {
            this.rotation = rotation;
        }
    }

}

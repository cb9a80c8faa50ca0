/*
 * Holds the per-joint state of an IK solver. A KinematicJoint snapshots a transform's world pose
 * and adds a target pose, solve flags, a spine group, a stiffness value and an optional rotation
 * limit. ResetTransform reads the pose from the transform again and points the targets at it. The
 * relative-transform methods record the offset between the transform's rotation and the joint's
 * rotation, then apply a fraction of that offset back to the transform. A JointContainer carries a
 * transform and its hierarchy indices into a joint through Set. KinematicJoint is a struct, so
 * changes to a copy do not reach the original.
 */
using Entities.Components.Animation.IK;
using EntityMathematics.Extensions;
using System;
using System.Numerics;
using EntityTypes;
using MessagePack;
using Quaternion = System.Numerics.Quaternion;
using Vector3 = System.Numerics.Vector3;

namespace Entities.Helper.IK
{
    internal class JointContainer
    {
        public ITransform transform;
        public int childcount;
        public int parentIndex = -1;
        public int childindex = -1;

        /// <summary>
        /// childcount is read once here. parentIndex and childindex start at -1 until the caller
        /// fills them in.
        /// </summary>
        internal JointContainer(ITransform transform, int a)
        {
            this.transform = transform;
            childcount = transform.childCount;
        }
    }

    public struct KinematicJoint
    {
        public ITransform transform { readonly get; internal set; }
        public int parentIndex;
        public int childcount;
        public int childindex;

        public Vector3 position;
        public Quaternion rotation;
        
        /// <summary>
        /// usually 0, mainly used in spine group
        /// </summary>
        public Vector3 localPivot;

        public Vector3 targetPosition;
        public Quaternion targetRotation;

        public bool solvePosition;
        public bool solveRotation;
        /// <summary>
        /// Zero means the joint is in no spine group; SpineJoint is true for any positive group.
        /// </summary>
        public byte SpineGroup;
        public float Stiffness;

        public Vector3 localPosition;
        public Vector3 localEndPosition;
        public Quaternion referenceRotation;
        private IRotationLimit rotationLimit;

        //magnitude of initial local position
        public float LocalPositionMagnitude;

        public bool SpineJoint => SpineGroup > 0;
        
        /// <summary>
        /// The world pivot is the stored position plus localPivot rotated by the stored rotation.
        /// With the usual zero pivot, it equals position.
        /// </summary>
        public readonly Vector3 Pivot => position + rotation.MultiplyWithVector(localPivot);

        /// <summary>
        /// The local rotation is read live from the transform, not from the stored rotation field.
        /// </summary>
        public readonly Quaternion localRotation => transform.localRotation;

        /// <summary>
        /// parentIndex is not taken from the container and keeps its current value. ResetTransform
        /// then reads the pose from the new transform.
        /// </summary>
        internal void Set(JointContainer container)
        {
            transform = container.transform;
            childcount = container.childcount;
            childindex = container.childindex;
            ResetTransform();
        }

        internal KinematicJoint(ITransform referencetransform)
        {
            transform = referencetransform;
            parentIndex = -1;
            
            childindex = 0;
            childcount = transform.childCount;

            position = transform.GetWorldPosition();
            rotation = transform.GetWorldRotation();

            if (transform.parent != null)
            {
                // The local offset is scaled by the parent's uniformScale. For example, (0,1,0)
                // under a parent scale of 2 becomes (0,2,0), and LocalPositionMagnitude becomes 2.
                localPosition = transform.parent.uniformScale * transform.localPosition;
            }
            else
            {
                localPosition = transform.localPosition;
            }

            targetPosition = position;
            targetRotation = rotation;
            solvePosition = false;
            solveRotation = false;
            SpineGroup = 0;
            RotationLimit = null;

            localPivot = Vector3.Zero;
            // referenceRotation is captured only here; ResetTransform does not refresh it.
            referenceRotation = transform.localRotation;
            localEndPosition = Vector3.Zero;

            LocalPositionMagnitude = localPosition.Magnitude();
            Stiffness = 0;

            relativePosition = Vector3.Zero;
            relativeRotation = Quaternion.Identity;

            ResetTransform();
        }

        public IRotationLimit RotationLimit 
        {
            readonly get => rotationLimit;
            internal set => rotationLimit = value;
        }

        /// <summary>
        /// ResetTransform refreshes the pose and the targets only. It leaves the solve flags,
        /// referenceRotation and the relative fields as they are.
        /// </summary>
        public void ResetTransform()
        {
            position = transform.GetWorldPosition();
            rotation = transform.GetWorldRotation();

            if (transform.parent != null)
            {
                localPosition = transform.parent.uniformScale * transform.localPosition;
            }
            else
            {
                localPosition = transform.localPosition;
            }

            LocalPositionMagnitude = localPosition.Magnitude();
            targetPosition = position;
            targetRotation = rotation;
        }

        public Vector3 relativePosition;
        public Quaternion relativeRotation;

        public void CalculateRelativeGlobalTransform(Vector3 parentPosition, Quaternion parentRotation)
        {
            // relativeRotation is set so that the transform's world rotation multiplied by it
            // gives the joint's stored rotation.
            relativePosition = transform.GetWorldPosition() - position;

            relativeRotation = transform.GetWorldRotation().Invert() * rotation;
        }

        public void CalculateRelativeLocalTransform(Vector3 parentPosition, Quaternion parentRotation)
        {
            relativePosition = transform.localPosition - localPosition;

            // The joint's rotation is first expressed relative to parentRotation. relativeRotation
            // then takes the transform's local rotation to that value.
            var relativeParentRotation = parentRotation.Invert() * rotation;

            relativeRotation = transform.localRotation.Invert() * relativeParentRotation;
        }

        public void ApplyRelativeGlobalTransform(Vector3 parentPosition, Quaternion parentRotation, float factor)
        {
            // A factor of 0 applies the whole recorded offset and moves the transform to the
            // joint's rotation, while 1 leaves the transform unchanged. Only the rotation is
            // written, never the position.
            var slerp = Quaternion.Lerp(relativeRotation, Quaternion.Identity, factor);
            var global = Quaternion.Normalize(transform.GetWorldRotation() * slerp);

            transform.SetWorldRotation(global);
        }

        public void ApplyRelativeLocalTransform(Vector3 parentPosition, Quaternion parentRotation, float factor)
        {
            var slerp = Quaternion.Lerp(relativeRotation, Quaternion.Identity, factor);
            var local = Quaternion.Normalize(transform.localRotation * slerp);

            transform.SetLocalRotation(local);
        }

        public void ResetPin()
        {
            targetPosition = position;
            targetRotation = rotation;
            solvePosition = false;
            solveRotation = false;
        }

        public bool HasRotationLimit()
        {
            return RotationLimit != null;
        }

        public Quaternion SolveLimit(Quaternion target)
        {
            // Without a limit, the rotation comes back unchanged.
            if (RotationLimit == null) return target;
            return RotationLimit.ApplyLimitLocal(target);
        }

        /// <summary>
        /// Only joints pinned by position add to the error. The squared distance is returned as is,
        /// with no square root.
        /// </summary>
        public float ErrorSquared()
        {
            if (!solvePosition)
                return 0;

            return Vector3.DistanceSquared(targetPosition, position);
        }

        public float LimitError()
        {
            if (RotationLimit == null)
                return 0;

            // A root joint, with no parent index, reports no limit error.
            if (parentIndex < 0)
                return 0f;

            var limited = RotationLimit.ApplyLimitLocal(localRotation);
            // The angle between the current local rotation and its limited form is zero when the
            // rotation already lies within the limit.
            return localRotation.Angle(limited);
        }

    }
}

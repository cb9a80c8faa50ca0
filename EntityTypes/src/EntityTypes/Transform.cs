/*
 * A node in a parent chain that keeps position and rotation in both local and world form, plus
 * scale and a local-to-world matrix. Each setter writes one form and sets a dirty bit naming which
 * form is authoritative. SyncAll syncs the parent chain from the top down, then derives the other
 * form, the lossy scale and the matrix for each node. Callers must run SyncAll after setting
 * values and before reading the derived form or the matrix that TransformPoint and TransformVector
 * use. Rotations are sign-corrected for the root's scale.
 */
using EntityMathematics.Extensions;
using System;
using System.Collections.Specialized;
using System.Numerics;
using EntityMathematics;

namespace EntityTypes
{
    public class Transform : ITransform
    {
        public Matrix4x4 localToWorldMatrix { get; private set; } = Matrix4x4.Identity;
        public int bodyPart { get; set; }

        public Transform root { get; set; }

        public Transform parent { get; set; }

        #region Fields

        public Vector3 localPosition { get; private set; }
        public Quaternion localRotation { get; private set; }
        public Vector3 position { get; private set; }
        /// <summary>
        /// The public setter sets no dirty flag, so a value written here is replaced from
        /// localRotation at the next SyncAll unless world rotation was flagged.
        /// </summary>
        public Quaternion rotation { get; set; }
        public Vector3 lossyScale { get; private set; }
        public Vector3 localScale { get; private set; } = Vector3.One;

        private Matrix4x4 localMatrix => NumericsExtension.ComposeMatrix(localPosition, localRotation, localScale);

        /// <summary>
        /// The inverse is recomputed on every read.
        /// </summary>
        public Matrix4x4 worldToLocalMatrix {
            get
            {
                Matrix4x4.Invert(localToWorldMatrix, out var invert);
                return invert;
            } 
        }

        public Vector3 TransformPoint(Vector3 point)
        {
            return NumericsExtension.MultiplyPoint3x4(localToWorldMatrix, point);
        }

        /// <summary>
        /// Uses the stored world rotation rather than the matrix, so it already reflects a rotation
        /// set since the last SyncAll, while TransformPoint does not.
        /// </summary>
        public Quaternion TransformRotation(Quaternion rot)
        {
            return rotation * rot;
        }

        public Vector3 TransformVector(Vector3 vector)
        {
            return NumericsExtension.MultiplyPointVector(localToWorldMatrix, vector);
        }

        public Quaternion InverseTransformRotation(Quaternion rot)
        {
            return Quaternion.Inverse(rotation) * rot;
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            return NumericsExtension.MultiplyPoint3x4(worldToLocalMatrix, point);
        }

        public Vector3 InverseTransformVector(Vector3 vector)
        {
            return NumericsExtension.MultiplyPointVector(worldToLocalMatrix, vector);
        }

        public void SetLossyScale(Vector3 scale)
        {
            lossyScale = scale;
        }

        /// <summary>
        /// Reads the root's localScale, not the parent's, so root must be set whenever parent is,
        /// or the rotation sync throws. Each axis is the product of the other two, and its sign
        /// decides whether that quaternion component flips. For example, a root scale of (-1, 1, 1)
        /// gives (1, -1, -1).
        /// </summary>
        private Vector3 parentScaleSign {
            get {
                var v = root.localScale;
                Vector3 scale = Vector3.One;
                scale.X = v.Y * v.Z;
                scale.Y = v.X * v.Z;
                scale.Z = v.X * v.Y;
                return scale;
            }
        }

        /// <summary>
        /// SetRotation and SetPosition overwrite this with their argument, while SetTR and Set
        /// leave it unchanged.
        /// </summary>
        public Time timeout { get; set; } = Time.zero;
        
        ITransform ITransform.parent => parent;
        ITransform ITransform.GetChild(int index)
        {
            throw new NotImplementedException();
        }

        int ITransform.childCount => 0;
        /// <summary>
        /// One bit per TransformDirtyState value; each value is its own bit mask.
        /// </summary>
        private BitVector32 _dirtyState;

        public void Flag(TransformDirtyState state)
        {
            _dirtyState[(int) state] = true;
        }

        public void RemoveFlag(TransformDirtyState state)
        {
            _dirtyState[(int)state] = false;
        }

        public bool IsDirty(TransformDirtyState state)
        {
            return _dirtyState[(int)state];
        }

        /// <summary>
        /// Only the X component is used, so this matches the scale only when all axes are equal.
        /// </summary>
        public float uniformScale => lossyScale.X;

        #endregion

        /// <summary>
        /// Sets no flags, so the next SyncAll recomputes world position and rotation from the local
        /// values given here and replaces lossyScale from localScale.
        /// </summary>
        public void Set(Vector3 localPosition, Quaternion localRotation, Vector3 position, Quaternion rotation, Vector3 scale)
        {
            this.localPosition = localPosition;
            this.localRotation = localRotation;
            this.position = position;
            this.rotation = rotation;
            this.lossyScale = scale;
        }

        public void SetLocalRotation(Quaternion rotation)
        {
            SetRotation(rotation, false, Time.zero);
        }

        public void SetWorldRotation(Quaternion rotation)
        {
            SetRotation(rotation, true, Time.zero);
        }

        public void SetRotation(Quaternion rotation, bool worldSpace = true)
        {
            SetRotation(rotation, worldSpace, Time.zero);
        }

        public void SetRotation(Quaternion rotation, bool worldSpace, Time timeout)
        {
            if (worldSpace)
            {
                Flag(TransformDirtyState.Rotation);
                this.rotation = rotation;
            }       
            else
            {
                Flag(TransformDirtyState.LocalRotation);
                this.localRotation = rotation;
            }

            this.timeout = timeout;
        }

        public void SetLocalPosition(Vector3 position)
        {
            SetPosition(position, false, Time.zero);
        }

        public void SetWorldPosition(Vector3 position)
        {
            SetPosition(position, true, Time.zero);
        }

        public void SetPosition(Vector3 position, bool worldSpace, Time timeout)
        {
            if (worldSpace)
            {
                Flag(TransformDirtyState.Position);
                this.position = position;
            }
            else
            {
                Flag(TransformDirtyState.LocalPosition);
                localPosition = position;
            }

            this.timeout = timeout;
        }

        public void SetTR(Vector3 position, Quaternion rotation, bool worldSpace)
        {
            if (worldSpace)
            {
                Flag(TransformDirtyState.Rotation);
                this.rotation = rotation;
                Flag(TransformDirtyState.Position);
                this.position = position;
            }
            else
            {
                Flag(TransformDirtyState.LocalRotation);
                localRotation = rotation;
                Flag(TransformDirtyState.LocalPosition);
                this.localPosition = position;
            }
        }

        private void UpdateInternalPosition()
        {
            // If both Position and LocalPosition are flagged, the world value wins and
            // LocalPosition stays flagged. With neither flagged, the else branch still runs and
            // recomputes world from local.
            if (IsDirty(TransformDirtyState.Position))
            {
                RemoveFlag(TransformDirtyState.Position);
                if (parent != null)
                {
                    // Inverse of the forward step below: remove parent offset, undo parent rotation,
                    // then undo parent scale.
                    localPosition = NumericsExtension.MultiplyWithVector(parent.rotation.Invert(), position - parent.position).UnScale(parent.lossyScale);
                }
                else
                {
                    localPosition = position;
                }
            }
            else
            {
                RemoveFlag(TransformDirtyState.LocalPosition);
                if (parent != null)
                {
                    // Reads the parent's world values, which SyncAll has already refreshed. For
                    // example, a parent at (1, 0, 0) with identity rotation and unit scale, plus a
                    // local position of (2, 0, 0), gives a world position of (3, 0, 0).
                    position = parent.position + NumericsExtension.MultiplyWithVector(parent.rotation, localPosition.Scale(parent.lossyScale));
                }
                else
                {
                    position = localPosition;
                }
            }
        }

        private void UpdateInternalScale()
        {
            if (parent == null)
            {
                this.lossyScale = localScale;
                return;
            }
            var parentLossyScale = parent.lossyScale;
            var ls = this.localScale;
            // A per-axis product: local (1, 1, 1) under a parent lossy scale of (2, 2, 2) gives
            // (2, 2, 2).
            this.lossyScale = new Vector3(ls.X * parentLossyScale.X, ls.Y * parentLossyScale.Y, ls.Z * parentLossyScale.Z);
        }

        private void UpdateInternalRotation()
        {
            if (IsDirty(TransformDirtyState.Rotation))
            {
                RemoveFlag(TransformDirtyState.Rotation);
                
                if (parent != null)
                {
                    // A sign of -1 negates the component, which undoes the forward step below that
                    // multiplies by the same sign. A zero scale product gives sign 0, and this
                    // float division then yields infinity or NaN for that component.
                    var q = parent.rotation.Invert() * rotation;
                    var parentScaleSign = this.parentScaleSign;
                    localRotation = new Quaternion(q.X / Math.Sign(parentScaleSign.X), q.Y / Math.Sign(parentScaleSign.Y), q.Z / Math.Sign(parentScaleSign.Z), q.W);                   
                }
                else
                {
                    localRotation = rotation;
                }
            }
            else
            {
                RemoveFlag(TransformDirtyState.LocalRotation);
                if (parent != null)
                {
                    var scaleSign = parentScaleSign;
                    var fixedRot = localRotation;
                    fixedRot.X *= Math.Sign(scaleSign.X);
                    fixedRot.Y *= Math.Sign(scaleSign.Y);
                    fixedRot.Z *= Math.Sign(scaleSign.Z);

                    rotation = parent.rotation * fixedRot;
                }
                else
                {
                    rotation = localRotation;
                }
            }
        }

        private void UpdateInternalValues()
        {
            // Position and rotation run first because the matrix is built from the local values
            // they may rewrite. Every step reads the parent's values, so the parent must already
            // be synced.
            UpdateInternalPosition();
            UpdateInternalRotation();
            UpdateInternalScale();
            UpdateInteralWorldMatrix();
        }

        private void UpdateInteralWorldMatrix()
        {
            if (parent == null)
            {
                localToWorldMatrix = localMatrix;
                return;
            }

            localToWorldMatrix = parent.localToWorldMatrix * localMatrix;
        }

        /// <summary>
        /// Recurses to the top of the chain before syncing this node, so each call re-syncs every
        /// ancestor. Syncing all n nodes of one chain one by one therefore costs on the order of n²
        /// updates, and a loop in the parent links recurses until the stack overflows.
        /// </summary>
        public void SyncAll()
        {
            // sync values
            if (parent != null)
                parent.SyncAll();

            UpdateInternalValues();
        }

        public Vector3 GetWorldPosition()
        {
            // This is stale after a local-space set until SyncAll runs.
            return position;
        }

        public Quaternion GetWorldRotation()
        {
            return rotation;
        }
    }
}

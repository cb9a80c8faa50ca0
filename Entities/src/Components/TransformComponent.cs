/*
 * Stores an entity's local position, rotation and scale, the only transform fields MessagePack
 * persists, and derives cached world position, world rotation, lossy scale and a local-to-world
 * matrix from them and the parent chain. Each public setter passes the value through an optional
 * limit component on the same entity. It then recomputes the cached world values for itself and,
 * recursively, for its children, and queues a change event on the world pipeline so listeners run
 * later. FreezeInternalUpdate and UnFreezeInternalUpdate bracket bulk edits: while the root's flag
 * is set, recomputation is skipped, and unfreezing rebuilds the subtree once. Conversions between
 * world, model (root-relative) and local space go through localToWorldMatrix and its inverse.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using EntityMathematics.Extensions;
using Entities.Animation.Actions;
using EntityTypes;
using Entities.Abstractions.Helper;
using Entities.Synchronization;
using Entities.Components.Limits;
using EntityTypes.ExposedDetails.Attributes;
using EntityTypes.Animation.Attributes;
using Entities.Connection;
using Serilog;
using MessagePack;

namespace Entities.Components
{
    [MessagePackObject]
    public class TransformComponent : EntityComponent, ISynchronizedMemberPathSegment, IDeserializerHandler, ITransform
    {
        /// <summary>
        /// Short keys attached through the Syncable attributes to localRotation, localPosition and
        /// localScale below.
        /// </summary>
        public const string LOCAL_ROTATION_KEY = "tr";
        public const string LOCAL_POSITION_KEY = "tp";
        public const string LOCAL_SCALE_KEY = "ts";

        /// <summary>
        /// Built once in the constructor and handed to FireInTheEndOfPipeline on every setter call,
        /// so the same delegate instance is queued each time; it reads the property when it runs,
        /// not when it is queued.
        /// </summary>
        [IgnoreMember]
        private readonly Action<TimeLong> _eventForPositionChange;
        [IgnoreMember]
        private readonly Action<TimeLong> _eventForRotationChange;
        [IgnoreMember]
        private readonly Action<TimeLong> _eventForScaleChange;

        /// <summary>
        /// Raised only from the queued delegates, never directly by a setter, so a listener
        /// receives the value current at firing time, which can differ from the value passed to the
        /// setter if another set happened in between.
        /// </summary>
        public event EventHandler<Quaternion> onLocalRotationChanged;
        public event EventHandler<Vector3> onLocalPositionChanged;
        public event EventHandler<Vector3> onLocalScaleChanged;

        /// <summary>
        /// These three fields are the persisted state; the world-space caches further down are not
        /// serialized and are rebuilt through OnDeserialize.
        /// </summary>
        [Key("_localPosition")]
        private Vector3 _localPosition;
        [Key("_localRotation")]
        private Quaternion _localRotation;
        [Key("_localScale")]
        private Vector3 _localScale;
        [IgnoreMember]
        private static readonly ILogger s_logger = Logger.GetLogger<TransformComponent>();

        [IgnoreMember]
        public override string Name
        {
            get { return "transform"; }
        }
        // ISynchronizedMemberPathSegment
        [IgnoreMember]
        public string PathSegment { get { return guid.ToString(); } }
        /// <summary>
        /// Joins the owning entity's path with this component's guid segment.
        /// </summary>
        [IgnoreMember]
        public string TotalPath { get { return SerializedPropertyChange.BuildPath(new string[] { entity.TotalPath, PathSegment }); } }

        /// <summary>
        /// Read mostly on the root: while the root's flag is true, ChangePosition, ChangeRotation
        /// and ChangeScale return early, leaving world caches stale until UnFreezeInternalUpdate.
        /// </summary>
        [IgnoreMember]
        internal bool lockInternalUpdate { get; private set; }


        [IgnoreMember]
        [ExposedProperty("Local Rotation", false, false)]
        [Syncable(LOCAL_ROTATION_KEY)]
        [AnimationTarget("localRotation", true, false, false)]
        public Quaternion localRotation
        {
            get
            {
                return _localRotation;
            }
            // Routed through SetLocalRotation so limits, cache recompute and the change event all
            // apply to internal writes too.
            internal set
            {
                SetLocalRotation(value);
            }
        }

        /// <summary>
        /// Order is clamp, then recompute world caches for this subtree, then queue the event;
        /// because the event fires later, its listeners see caches that are already refreshed. With
        /// no entity or world, the value is still stored but no event is queued.
        /// </summary>
        public void SetLocalRotation(Quaternion value)
        {
            _localRotation = LimitRotation(value);

            ChangeRotation();

            entity?.world?.FireInTheEndOfPipeline(_eventForRotationChange);
        }

        [IgnoreMember]
        [ExposedProperty("Local Rotation Euler", false, false)]
        public Vector3 localRotationEuler
        {
            get
            {
                // No Euler value is stored; it is converted from the quaternion on every read and
                // converted back through SetLocalRotation on every write.
                return NumericsExtension.ToEuler(localRotation);
            }
            internal set
            {
                SetLocalRotationEuler(value);
            }
        }

        public void SetLocalRotationEuler(Vector3 value)
        {
            SetLocalRotation(value.Euler());
        }

        [IgnoreMember]
        [ExposedProperty("Local Position", false, false)]
        [Syncable(LOCAL_POSITION_KEY)]
        [AnimationTarget("localPosition", components: new string[] { "X", "Y", "Z" })]
        public Vector3 localPosition
        {
            get
            {
                return _localPosition;
            }
            internal set
            {
                SetLocalPosition(value);
            }
        }

        /// <summary>
        /// Same clamp, recompute, queue sequence as SetLocalRotation, but only position and matrix
        /// are refreshed down the tree.
        /// </summary>
        public void SetLocalPosition(Vector3 value)
        {
            _localPosition = LimitPosition(value);
            ChangePosition();

            entity?.world?.FireInTheEndOfPipeline(_eventForPositionChange);
        }

        /// <summary>
        /// Writes X, Y, Z into the first three slots of the caller's span, so the span needs a
        /// length of at least 3 or the indexer throws IndexOutOfRangeException.
        /// </summary>
        public void GetLocalPosition(ref Span<float> value)
        {
            value[0] = _localPosition.X;
            value[1] = _localPosition.Y;
            value[2] = _localPosition.Z;
        }

        [IgnoreMember]
        [ExposedProperty("Local Scale", false, false)]
        [Syncable(LOCAL_SCALE_KEY)]
        [ScaleVector]
        [AnimationTarget("localScale", components: new string[] { "X", "Y", "Z" })]
        public Vector3 localScale
        {
            get
            {
                return _localScale;
            }
            internal set
            {
                SetLocalScale(value);
            }
        }
        public void SetLocalScale(Vector3 value)
        {
            _localScale = LimitScale(value);

            ChangeScale();

            entity?.world?.FireInTheEndOfPipeline(_eventForScaleChange);
        }

        /// <summary>
        /// The limit component is looked up on every call; when the entity has none, the value
        /// passes through unchanged.
        /// </summary>
        private Quaternion LimitRotation(Quaternion value)
        {
            RotationLimitComponent rotationLimit = entity.GetComponent<RotationLimitComponent>();

            if (rotationLimit != null)
            {
                return rotationLimit.RotationLimit(value);
            }
            return value;
        }

        private Vector3 LimitPosition(Vector3 value)
        {
            // The null-conditional lookup means a component with no entity stores the position
            // unclamped.
            PositionLimitComponent positionLimit = entity?.GetComponent<PositionLimitComponent>();

            if (positionLimit != null)
            {
                return positionLimit.PositionLimit(value);
            }
            return value;
        }

        private Vector3 LimitScale(Vector3 value)
        {
            ScaleLimitComponent scaleLimit = entity.GetComponent<ScaleLimitComponent>();

            if (scaleLimit != null)
            {
                return scaleLimit.ScaleLimit(value);
            }
            return value;
        }

        /// <summary>
        /// The root entity of this entity's hierarchy, or null when the component has no entity.
        /// </summary>
        [IgnoreMember]
        public Entity root
        {
            get
            {
                return entity?.root;
            }
        }

        #region ITransform
        [IgnoreMember]
        ITransform ITransform.parent { get { return parent; } }

        [IgnoreMember]
        public override string FriendlyName { get { return "Transform"; } }

        /// <summary>
        /// Only the X axis is read, so for a lossy scale of (2,3,4) this returns 2 and Y and Z are
        /// ignored.
        /// </summary>
        [IgnoreMember]
        public float uniformScale
        {
            // Most of the time the lossy scale is the same for all axis
            get { return lossyScale.X; }
        }

        ITransform ITransform.GetChild(int index)
        {
            return entity?.GetChild(index).transform;
        }
        #endregion

        /// <summary>
        /// Starts as an identity transform; the world caches' field initializers (zero, identity,
        /// one and an identity matrix) match that state for a transform without a parent.
        /// </summary>
        public TransformComponent()
        {
            _localPosition = Vector3.Zero;
            _localRotation = Quaternion.Identity;
            _localScale = Vector3.One;

            _eventForPositionChange = (currentTime) => 
            {
                onLocalPositionChanged?.Invoke(this, localPosition);
            };

            _eventForRotationChange = (currentTime) =>
            {
                onLocalRotationChanged?.Invoke(this, localRotation);
            };

            _eventForScaleChange = (currentTime) =>
            {
                onLocalScaleChanged?.Invoke(this, localScale);
            };
        }

        /// <summary>
        /// Assigns the entity only; no cache is recomputed here, so a transform created under a
        /// parent keeps identity world values until a setter, OnDeserialize or ChangeHierarchy
        /// runs.
        /// </summary>
        public TransformComponent(Entity entity) : this() // calls default constructor first
        {
            this.entity = entity;
        }

        /// <summary>
        /// Uses the property setters, so each copied value is clamped by this entity's limit
        /// components, triggers its own subtree recompute and queues its own change event; any
        /// argument that is not a TransformComponent is ignored.
        /// </summary>
        public void Copy(EntityComponent otherComponent)
        {
            if (otherComponent is TransformComponent)
            {
                TransformComponent otherTransform = otherComponent as TransformComponent;
                localPosition = otherTransform.localPosition;
                localRotation = otherTransform.localRotation;
                localScale = otherTransform.localScale;
            }
        }

        public TransformComponent GetChild(int index)
        {
            return entity?.GetChild(index).transform;
        }

        // Checks to see if a Transform is a child of another Transform.
        public bool IsChildOf(TransformComponent trans)
        {
            // The walk starts at the parent, so a transform is never a child of itself, and it
            // returns true for any ancestor, not just the direct parent; comparison is by
            // reference. Without an entity it returns false.
            if (entity != null)
            {
                // Get reference to parent
                TransformComponent parent = entity.parent?.transform;

                // Loop until we find the parent
                while (parent != null)
                {
                    if (parent == trans)
                    {
                        return true;
                    }
                    parent = parent.parent;
                }
            }

            return false;
        }

        public override string ToString()
        {
            // When entity is null the null name concatenates as empty, giving ".transform".
            return entity?.name + "." + Name;
        }

        #region Deserialization treatment
        /// <summary>
        /// Recomputes only this node, reading the parent's current caches, so the parent must
        /// already be up to date for the world values to be right; children are not touched.
        /// </summary>
        public void OnDeserialize()
        {
            UpdateInternalValues();
        }

        /// <summary>
        /// Setting the root's flag stops recomputation across the whole hierarchy, because the
        /// change methods test the root; the own flag lets UnFreezeInternalUpdate refresh this
        /// subtree when there is no root.
        /// </summary>
        public void FreezeInternalUpdate()
        {
            if (root != null)
            {
                root.transform.lockInternalUpdate = true;
            }
            this.lockInternalUpdate = true;
        }

        public void UnFreezeInternalUpdate()
        {
            // A frozen root is rebuilt from the top down, covering every transform under it, then
            // released. Otherwise only this subtree is rebuilt if this node was frozen. The flag
            // is a single boolean, not a count, so one unfreeze releases nested freezes.
            if (root != null && root.transform.lockInternalUpdate)
            {
                root.transform.UpdateInternalValuesWithPropagate();
                root.transform.lockInternalUpdate = false;
            }
            else if (this.lockInternalUpdate)
            {
                UpdateInternalValuesWithPropagate();
       
            }
            lockInternalUpdate = false;
        }
        #endregion


        #region Animation

        public void KeyThis(string propertyName, TimeAction timeAction, string referenceKey,
            List<object> creationBundledCommands, List<object> editBundledCommands,
            List<object> undoCreationBundledCommands, List<object> undoEditBundledCommands)
        {
            // A null timeAction only logs a warning; no curve is created and no command lists are
            // filled.
            if (timeAction == null)
            {
                s_logger.Warning("[KeyThis] timeAction cannot be null");
                return;
            }

            // The curve is created first, filling the creation lists, and the property is then
            // cleared and keyed on it, filling the edit lists; each step appends to its matching
            // undo list.
            timeAction.CreateCurveForProperty(this, referenceKey, propertyName,
                                              creationBundledCommands, undoCreationBundledCommands);

            timeAction.ClearAndKeyProperty(this, referenceKey, propertyName,
                                           editBundledCommands, undoEditBundledCommands);

        }

        public void UnKeyThis(string propertyName, TimeAction timeAction, string referenceKey,
            List<object> bundledCommands, List<object> undoBundledCommands)
        {
            if (timeAction == null)
            {
                s_logger.Warning("[KeyThis] timeAction cannot be null");
                return;
            }

            // Removes the property's curve and appends the removal and its undo to the given
            // lists.
            timeAction.RemoveCurveForProperty(this, referenceKey, propertyName,
                bundledCommands, undoBundledCommands);

        }

        #endregion


        #region Private domain
        /// <summary>
        /// World-space caches derived from the local values and the parent's caches; they are only
        /// written by the Update methods, by ChangeHierarchy reading them, and directly by
        /// SetWorldRotation.
        /// </summary>
        [IgnoreMember]
        private Vector3 _position = Vector3.Zero;
        [IgnoreMember]
        private Quaternion _rotation = Quaternion.Identity;
        [IgnoreMember]
        private Vector3 _lossyScale = Vector3.One;

        /// <summary>
        /// Refreshes only the world matrix down the subtree, skipped while the root is frozen.
        /// </summary>
        private void ChangeMatrix()
        {
            if (root?.transform.lockInternalUpdate == true)
            {
                return;
            }
            UpdateInteralWorldMatrix();

            for (int i = 0, childCount = this.childCount; i < childCount; ++i)
            {
                GetChild(i).ChangeMatrix();
            }
        }

        private void ChangeRotation()
        {
            // Unlike the other change methods, this one also stops when this node's own flag is
            // set.
            if (root?.transform.lockInternalUpdate == true)
            {
                return;
            }

            if(lockInternalUpdate == true)
            {
                return;
            }

            // Position is refreshed as well because a parent's rotation change moves each child's
            // world position; the recursion runs after this node so children read its new caches.
            UpdateInternalPosition();

            UpdateInternalRotation();

            UpdateInteralWorldMatrix();

            for (int i = 0, childCount = this.childCount; i < childCount; ++i)
            {
                GetChild(i).ChangeRotation();
            }
        }

        /// <summary>
        /// Translation changes no rotation or scale, so children only need position and matrix
        /// refreshed.
        /// </summary>
        private void ChangePosition()
        {
            if (root?.transform.lockInternalUpdate == true)
            {
                return;
            }

            UpdateInternalPosition();

            UpdateInteralWorldMatrix();

            for (int i = 0, childCount = this.childCount; i < childCount; ++i)
            {
                GetChild(i).ChangePosition();
            }
        }

        /// <summary>
        /// Scale affects lossy scale, child offsets and, through the root scale signs, rotations,
        /// so every cached value is rebuilt down the tree.
        /// </summary>
        private void ChangeScale()
        {
            if (root?.transform.lockInternalUpdate == true)
            {
                return;
            }

            UpdateInternalValues();

            for (int i = 0, childCount = this.childCount; i < childCount; ++i)
            {
                GetChild(i).ChangeScale();
            }
        }

        /// <summary>
        /// Each step reads only local fields and the parent's caches, except the matrix, which
        /// composes the parent's matrix, so the parent must be current before this runs.
        /// </summary>
        private void UpdateInternalValues()
        {
            UpdateInternalPosition();
            UpdateInternalRotation();
            UpdateInternalScale();
            UpdateInteralWorldMatrix();
        }

        /// <summary>
        /// Parent first, then children, so every child reads freshly computed parent caches.
        /// </summary>
        private void UpdateInternalValuesWithPropagate()
        {
            UpdateInternalValues();

            for (int i = 0, childCount = this.childCount; i < childCount; ++i)
            {
                GetChild(i)?.UpdateInternalValuesWithPropagate();
            }
        }

        internal void UpdateInternalPosition()
        {
            // If there is no parent, position equals localposition with no scale
            if (parent == null)
            {
                _position = _localPosition;
            }
            else
            {
                // World position is parent position plus the local offset scaled per axis by parent
                // lossy scale and then rotated by the parent rotation. With parent at (1,0,0),
                // identity rotation, lossy scale (2,2,2) and local (1,0,0), the result is (3,0,0).
                _position = parent.position
                + parent.rotation.MultiplyWithVector(_localPosition.Scale(parent.lossyScale));
            }
        }

        private void UpdateInternalScale()
        {
            // Lossy scale is the per-axis product of local scales down the chain; a parent lossy
            // scale of (2,2,2) and local (1,3,0.5) give (2,6,1).
            if (parent == null)
            {
                _lossyScale = localScale;
            }
            else
            {
                var parentLossySCale = parent.lossyScale;
                var localScale = _localScale;
                _lossyScale.X = localScale.X * parentLossySCale.X;
                _lossyScale.Y = localScale.Y * parentLossySCale.Y;
                _lossyScale.Z = localScale.Z * parentLossySCale.Z;
            }
        }


        internal void UpdateInteralWorldMatrix()
        {
            // Each matrix is composed from the parent's matrix, so a stale parent matrix gives a
            // stale child matrix.
            if (parent == null)
            {
                // If there is no parent, local world matrix is equal to local matrix,
                //  since local position and local rotation are equal to world
                localToWorldMatrix = localMatrix;
            }
            else
            {
                localToWorldMatrix = parent.localToWorldMatrix * localMatrix;
            }
        }

        internal void UpdateInternalRotation()
        {
            // Local rotation's vector components are multiplied by the sign of the matching
            // parentScaleSign component before composing with the parent rotation. With root local
            // scale (-1,1,1), the signs are (1,-1,-1), so Y and Z flip. A zero scale axis gives
            // Math.Sign 0 and zeroes the affected components, e.g. root scale (0,1,1) zeroes Y and
            // Z.
            if (parent != null)
            {
                // Apply sign to parent rotation. It will mirror local coordinates
                var parentSignValue = parentScaleSign;
                var signedLocalRot = this._localRotation;
                signedLocalRot.X *= Math.Sign(parentSignValue.X);
                signedLocalRot.Y *= Math.Sign(parentSignValue.Y);
                signedLocalRot.Z *= Math.Sign(parentSignValue.Z);

                _rotation = parent.rotation * signedLocalRot;
            }
            else
            {
                _rotation = _localRotation;
            }
        }


        /// <summary>
        /// Reads the world caches before anything is recomputed, so they still describe the pose
        /// computed under the previous hierarchy. With persistLocalValues false, new locals are
        /// derived so that world pose stays, going through the setters and therefore through limits
        /// and events. With true, locals stay and the world caches are rebuilt instead. Children
        /// are processed afterwards with the same flag.
        /// </summary>
        internal void ChangeHierarchy(bool persistLocalValues = false)
        {
            Vector3 worldPosition = this._position;
            Quaternion worldRotation = this._rotation;
            Vector3 worldLossyScale = this._lossyScale;

            if (parent != null)
            {
                if (persistLocalValues == false)
                {
                    localRotation = Quaternion.Inverse(parent.rotation) * worldRotation;
                    localPosition = parent.InverseTransformPoint(worldPosition);
                    // Per-axis division: world lossy (4,4,4) under parent lossy (2,2,2) gives
                    // local (2,2,2); a zero parent axis gives infinity or NaN.
                    localScale = worldLossyScale / parent._lossyScale;
                }
                else
                {
                    UpdateInternalValues();
                }
            }
            else if (persistLocalValues == false)
            {
                localPosition = worldPosition;
                localRotation = worldRotation;
                localScale = worldLossyScale;
            }
            else
            {
                UpdateInternalValues();
            }

            for (int i = 0, count = childCount; i < count; i++)
            {
                GetChild(i).ChangeHierarchy(persistLocalValues);
            }
        }

        /// <summary>
        /// Written only by UpdateInteralWorldMatrix; reading it while frozen returns the last
        /// computed matrix.
        /// </summary>
        [IgnoreMember]
        public Matrix4x4 localToWorldMatrix { get; private set; } = Matrix4x4.Identity;

        #endregion


        /// <summary>
        /// Constant 1, so TransformDirection and InverseTransformDirection are rotation only.
        /// </summary>
        [IgnoreMember]
        private float lossyFlip => 1;

        [IgnoreMember]
        private Vector3 parentScaleSign
        {
            // Uses the root's local scale regardless of the actual parent; each component is the
            // product of the other two axes, so root scale (-2,3,1) gives (3,-2,-6), negative
            // where exactly one of the other two axes is negative.
            get
            {
                // Parent scale is not relevant
                var scale = entity.root.transform._localScale;
                var val = Vector3.One;
                val.X = scale.Y * scale.Z;
                val.Y = scale.X * scale.Z;
                val.Z = scale.X * scale.Y;

                return val;
            }
        }

        [IgnoreMember]
        private Matrix4x4 localMatrix
        {
            get
            {
                // Rebuilt from the local position, rotation and scale on every access; not cached.
                return NumericsExtension.ComposeMatrix(_localPosition, _localRotation, _localScale);
            }
        }

        #region ITransform Interface
        [IgnoreMember]
        public Vector3 position
        {
            get
            {
                // Returns the cache, which can be stale while the hierarchy is frozen.
                return _position;
            }
            internal set
            {
                SetWorldPosition(value);
            }
        }

        public void SetWorldPosition(Vector3 value)
        {
            // Uses the parent's inverse matrix, so the parent's matrix must be current; the local
            // value is then clamped, so the resulting world position can differ from the requested
            // one.
            localPosition = (parent != null) ? parent.InverseTransformPoint(value) : value;
        }

        public Vector3 GetWorldPosition()
        {
            return _position;
        }
        public Quaternion GetWorldRotation()
        {
            return _rotation;
        }

        [IgnoreMember]
        public Vector3 modelPosition
        {
            get
            {
                // Converts the world position into the root's local space, undoing the root's
                // scale via the inverse matrix, then multiplies per axis by the root's local
                // scale.
                return root?.transform.InverseTransformPoint(_position) * root.transform.localScale ?? _position;
            }
        }

        /// <summary>
        /// Same conversion relative to the given transform, which must not be null.
        /// </summary>
        public Vector3 GetModelPosition(TransformComponent parent)
        {
            return parent.InverseTransformPoint(_position) * parent.localScale;
        }

        public void SetModelPosition(Vector3 value)
        {
            // Maps the value through the root's full matrix, falling back to treating it as world
            // space when there is no root.
            SetWorldPosition(root?.transform.TransformPoint(value) ?? value);
        }

        /// <summary>
        /// Converts a world point into this transform's local space and multiplies it per axis by
        /// this local scale.
        /// </summary>
        public Vector3 GetModelPosition(Vector3 childPosition)
        {
            return InverseTransformPoint(childPosition) * localScale;
        }

        [IgnoreMember]
        public TransformComponent parent
        {
            // Null for a detached component or a top-level entity.
            get { return entity?.parent?.transform; }
        }

        [IgnoreMember]
        public Quaternion rotation
        {
            get
            {
                return _rotation;
            }
            internal set
            {
                SetWorldRotation(value);
            }
        }

        public void SetWorldRotation(Quaternion value)
        {
            // The cache is written directly before localRotation is set; when not frozen, the
            // setter's recompute overwrites it, but while frozen ChangeRotation returns early and
            // this direct write keeps the cache equal to the requested value.
            _rotation = value;
            var parentTrans = parent;
            localRotation = parentTrans == null ? value : parentTrans.rotation.Invert() * value;
        }

        [IgnoreMember]
        public Quaternion modelRotation
        {
            get
            {
                // Inverse of the root's world rotation times this world rotation; with no root,
                // the world rotation itself.
                return root?.transform.InverseTransformRotation(_rotation) ?? _rotation;
            }
        }

        public void SetModelRotation(Quaternion value)
        {
            // With no root, the lifted product is null and the value is used as a world rotation
            // directly.
            var trans = root?.transform.rotation * value ?? value;
            SetWorldRotation(trans);
        }

        [IgnoreMember]
        public Vector3 lossyScale
        {
            get { return _lossyScale; }
        }

        [IgnoreMember]
        public Matrix4x4 worldToLocalMatrix
        {
            // Inverted on every access; when the matrix is singular, such as with a zero scale
            // axis, Matrix4x4.Invert fills the result with NaN and that is what this returns.
            get { Matrix4x4.Invert(localToWorldMatrix, out var inverted); return inverted; }
        }

        [IgnoreMember]
        public Vector3 up
        {
            // Axes come from the cached world rotation only and ignore scale.
            get { return rotation.MultiplyWithVector(Vector3.UnitY); }
        }

        [IgnoreMember]
        public Vector3 right
        {
            get { return rotation.MultiplyWithVector(Vector3.UnitX); }
        }

        [IgnoreMember]
        public Vector3 forward
        {
            get { return rotation.MultiplyWithVector(Vector3.UnitZ); }
        }

        [IgnoreMember]
        public int childCount
        {
            get
            {
                // Reads the entity's child count on each access; the change loops read it once
                // before iterating.
                return entity.childCount;
            }
        }

        public Vector3 TransformPoint(Vector3 point)
        {
            // Applies the full cached world matrix, including translation and scale.
            return localToWorldMatrix.MultiplyPoint3x4(point);
        }
        public Vector3 TransformDirection(Vector3 direction)
        {
            // Rotation only; scale and translation are not applied.
            return rotation.MultiplyWithVector(direction) * lossyFlip;
        }
        public Quaternion TransformRotation(Quaternion rot)
        {
            return rotation * rot;
        }
        public Vector3 TransformVector(Vector3 vector)
        {
            return localToWorldMatrix.MultiplyPointVector(vector);
        }
        public Vector3 InverseTransformDirection(Vector3 direction)
        {
            return Quaternion.Inverse(rotation).MultiplyWithVector(direction) * lossyFlip;
        }
        public Quaternion InverseTransformRotation(Quaternion rot)
        {
            return Quaternion.Inverse(rotation) * rot;
        }
        public Vector3 InverseTransformPoint(Vector3 point)
        {
            // Goes through worldToLocalMatrix, so it inherits the NaN result for a singular
            // matrix.
            return worldToLocalMatrix.MultiplyPoint3x4(point);
        }
        public Vector3 InverseTransformVector(Vector3 vector)
        {
            return worldToLocalMatrix.MultiplyPointVector(vector);
        }
        #endregion


        #region Transform Manipulation
        public void LookAt(TransformComponent target)
        {
            // All LookAt overloads end in Internal_LookAt, with world Y as the default up; a null
            // target does nothing.
            LookAt(target, Vector3.UnitY);
        }

        // Rotates the transform so the forward vector points at worldPosition.
        public void LookAt(TransformComponent target, Vector3 worldUp)
        {
            if (target != null)
                LookAt(target.position, worldUp);
        }

        // Rotates the transform so the forward vector points at worldPosition.
        public void LookAt(Vector3 worldPosition)
        {
            LookAt(worldPosition, Vector3.UnitY);
        }

        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            Internal_LookAt(worldPosition, worldUp);
        }

        private void Internal_LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            // Aims from the cached world position, so the caches must be current for the aim to be
            // right.
            var worldRotation = QuaternionExtensions.LookRotation(worldPosition - position, worldUp);

            if (parent == null)
            {
                localRotation = worldRotation;
            }
            else
            {
                // Converts the desired world rotation into the parent's space; the setter clamps
                // it, so a rotation limit can stop the transform from facing the target exactly.
                localRotation = Quaternion.Inverse(parent.rotation) * worldRotation;
            }

            ChangeRotation();
        }

        public void Translate(float x, float y, float z, TransformSpace space = TransformSpace.Self)
        {
            Translate(new Vector3(x, y, z), space);
        }

        public void Translate(Vector3 t, TransformSpace space = TransformSpace.Self)
        {
            // Self space moves along the rotated but unscaled direction; each case reads the
            // cached position and writes through SetWorldPosition. Any other space value does
            // nothing.
            switch (space)
            {
                case TransformSpace.Self:
                    position += TransformDirection(t);
                    break;
                case TransformSpace.World:
                    position += t;
                    break;
            }
        }

        public void Rotate(float x, float y, float z, TransformSpace space = TransformSpace.Self)
        {
            Rotate(new Vector3(x, y, z), space);
        }

        public void Rotate(Vector3 eulers, TransformSpace space = TransformSpace.Self)
        {
            // Euler angles are converted with the same extension used elsewhere and applied as a
            // quaternion.
            Quaternion rotation = NumericsExtension.Euler(eulers.X, eulers.Y, eulers.Z);
            Rotate(rotation, space);
        }

        public void Rotate(Quaternion quaternion, TransformSpace space = TransformSpace.Self)
        {
            // Self space post-multiplies the local rotation.
            if (space == TransformSpace.Self)
            {
                localRotation *= quaternion;
            }
            else
            {
                // Algebraically R times (R⁻¹·q·R) equals q·R, so world space pre-multiplies the
                // world rotation by q and writes it through SetWorldRotation.
                rotation *= (Quaternion.Inverse(rotation) * quaternion * rotation);
            }
        }
        #endregion

        #region Children
        private IEnumerable<TransformComponent> GetChildren()
        {
            // Yields lazily and yields nothing when there is no entity.
            if (entity == null)
            {
                yield break;
            }
            else
            {
                // Count is re-read each step, so children added or removed during iteration change
                // how far it goes.
                for (var i = 0; i < entity.children.Count; i++)
                {
                    yield return entity.children[i].transform;
                }
            }
        }

        #endregion
    }
}

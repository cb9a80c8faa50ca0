/*
 * Component for a CoilPro tracking device. It holds range limits, a capture-center offset,
 * floor-height settings and a geomagnetic sample. It pins the entity's world height to either a
 * custom or a calibrated height. It builds a CoilProLiveAction that keys these values, and records
 * residual diagnostics into per-source trails and voxel volumes. Gizmo drawing shows the range
 * shells, the axes, two north markers and the diagnostics. Height setters act only once a
 * CoilProLiveAction exists for the entity; they then re-pin the position and rewrite the action's
 * height curves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using EntityMathematics;
using EntityMathematics.Extensions;
using EntityTypes;
using EntityTypes.Animation.Attributes;
using EntityTypes.Color;
using EntityTypes.ExposedDetails.Attributes;
using Entities.Animation;
using Entities.Animation.Actions.LiveActions;
using Entities.Components.Animation;
using Entities.Connection;
using Entities.Helper;
using Entities.Persistence;
using Entities.Pipeline.Passes;
using Entities.JalvorixCaptureTools.InputFrameBuffers;
using Entities.Synchronization;
using Entities.Volumes;
using MessagePack;
using Newtonsoft.Json;
using Jalvorix.Configuration;
using Serilog;

namespace Entities.Components.LiveInput
{
    [MessagePackObject]
    public class CoilProComponent : BaseLiveInputComponent, IGizmoPassHandler, ISynchronizedMemberPathSegment, IMessagePackSerializationCallbackReceiver
    {
        /// <summary>
        /// These seed MinimumRange, SafeRange and MaximumRange; MAX_RANGE also caps CustomHeight.
        /// </summary>
        public const float MIN_RANGE = 0.53f;
        public const float SAFE_RANGE = 2.4f;
        public const float MAX_RANGE = 4.8f;

        public const bool DEFAULT_USE_CUSTOM_HEIGHT = false;
        public const float DEFAULT_CUSTOM_HEIGHT = 0;
        public const float DEFAULT_CALIBRATED_HEIGHT = 0;
        public const float CUSTOM_HEIGHT_MIN = 0;
        public const float CUSTOM_HEIGHT_MAX = MAX_RANGE;

        /// <summary>
        /// RecordDiagnosticsData maps residuals from 0..25 onto 0..1, so a residual of 12
        /// normalizes to 0.48.
        /// </summary>
        public const float RESIDUAL_THRESHOLD_UNUSEABLE_PERCENT = 25f;
        public const float RESIDUAL_THRESHOLD_BAD_PERCENT = 12f;
        public const float RESIDUAL_THRESHOLD_MEDIUM_PERCENT = 6f;

        public const bool RESIDUAL_TRAILS_VISIBLE_DEFAULT = false;

        public const float RESIDUAL_VOLUME_THRESHOLD_DEFAULT = 0.1f;
        public const bool RESIDUAL_VOLUME_VISIBLE_DEFAULT = false;
        /// <summary>
        /// Cell spacing for new residual volumes: with MaximumRange 4.8 a volume is 9.6 wide and
        /// gets round(9.6 / 0.2) = 48 positions.
        /// </summary>
        private const float RESIDUAL_VOLUME_DENSITY = 0.2f;

        public const float MIN_RANGE_CHECK_MULTIPLIER = 1.1f;
        public const CoilResidualQuality MIN_CALIBRATION_RESIDUAL_QUALITY = CoilResidualQuality.MEDIUM;

        public const string ANIMATABLE_KEY = "*CoilPro*";

        public const string SET_USE_CUSTOM_HEIGHT = "Coil_SetUseCustomHeight";
        public const string SET_CUSTOM_HEIGHT = "Coil_ChangeHeight";
        public const string SET_CALIBRATED_HEIGHT = "Coil_ChangeCalibratedHeight";
        public const string REMOVE_COIL_USER_HEIGHT = "Coil_RemoveUserHeight";

        #region Functionality Options

        /// <summary>
        /// The setter routes through SetUseCustomHeight. A value set while the entity is detached,
        /// or has no CoilProLiveAction, is dropped rather than stored.
        /// </summary>
        [AnimationTarget("UseCustomHeight")]
        [ExposedProperty("Use Custom Height", false)]
        [Key("useCustomHeight")]
        public bool UseCustomHeight { get => _useCustomHeight; private set => SetUseCustomHeight(value); }

        /// <summary>
        /// Also routed through its setter, so the same drop rule applies, and stored values are
        /// clamped to 0..MAX_RANGE.
        /// </summary>
        [AnimationTarget("CustomHeight")]
        [ExposedProperty("Custom Height", false)]
        [Key("customHeight")]
        public float CustomHeight { get => _customHeight; private set => SetCustomHeight(value); }

        [AnimationTarget("CalibratedHeight")]
        [ExposedProperty("Calibrated Height", false)]
        [Key("calibratedHeight")]
        public float CalibratedHeight { get => _calibratedHeight; private set => SetCalibratedHeight(value); }

        /// <summary>
        /// Kept in the entity's frame; OnGizmoDraw rotates it into world space to draw the
        /// magnetometer line and north marker.
        /// </summary>
        [ExposedProperty("Geomagnetic", false)]
        [Key("geomagnetic")]
        public Vector3 GeomagneticSample { get; set; }

        #endregion //Functionality Options

        #region Visual and Editor Values

        [IgnoreMember]
        [ExposedProperty("Color Display", false)]
        private Color ELECTRICBLUE => new Color(125f / 255f, 249f / 255f, 255f / 255f, 1f);

        [ExposedProperty("Draw Residual Trails", false)]
        [IgnoreMember]
        public bool IsResidualTrailsVisible { get; set; }

        [ExposedProperty("Draw Residual Volume", false)]
        [IgnoreMember]
        public bool IsResidualVolumeVisible { get; set; }

        [IgnoreMember]
        public VolumeDrawType ResidualVolumeDrawType { get; set; }

        [ExposedPropertyFloat("Residual Volume Threshold", true, 0f, 1f)]
        [IgnoreMember]
        public float ResidualVolumeThreshold
        {
            get => _residualVolumeThreshold;
            set
            {
                // The comparison happens before rounding: setting 0.123 stores 0.12, and a later
                // 0.12 then returns early.
                if (_residualVolumeThreshold == value)
                {
                    return;
                }
                _residualVolumeThreshold = (float)Math.Round(value, 2);
            }
        }

        [IgnoreMember]
        public override string FriendlyName => "CoilPro:" + this.DeviceID;

        [IgnoreMember]
        public override string animatableKey => ANIMATABLE_KEY;

        #endregion //Visual and Editor Values

        #region LiveAction

        [IgnoreMember][AnimationTarget("CoilCaptureSpaceVisibilityState")][ExposedProperty("Capture Space Visible", false)] public bool IsCaptureSpaceVisible { get; internal set; } = true;
        /// <summary>
        /// Offset of the capture center in entity-local space, used by TransformPosition,
        /// GetOrientedCenter, GetLocalToWorldMatrix and the gizmo.
        /// </summary>
        [Key("center")]
        [ExposedProperty("Center", false)]
        public Vector3 Center { get; set; } = new Vector3(0, 0.1f, 0);

        /// <summary>
        /// Not serialized; CreateNewLiveAction keys the current value into the live action instead.
        /// </summary>
        [AnimationTarget("CoilMinimumRange")]
        [IgnoreMember][ExposedProperty("Minimum Range", false)]
        public float MinimumRange { get; private set; } = MIN_RANGE;

        [AnimationTarget("CoilSafeRange")]
        [IgnoreMember][ExposedProperty("Safe Range", false)]
        public float SafeRange { get; private set; } = SAFE_RANGE;

        [AnimationTarget("CoilMaximumRange")]
        [IgnoreMember][ExposedProperty("Maximum Range", false)]
        public float MaximumRange { get; private set; } = MAX_RANGE;

        /// <summary>
        /// One trail per source guid, created on its first sample; nothing in this class removes
        /// entries.
        /// </summary>
        [IgnoreMember]
        private Dictionary<Guid, Trail> _residualTrails { get; } = new Dictionary<Guid, Trail>();
        /// <summary>
        /// One volume per id, created on first use by SetActiveResidualVolume.
        /// </summary>
        [IgnoreMember]
        internal Dictionary<string, Volume> _residualVolumes { get; } = new Dictionary<string, Volume>();
        /// <summary>
        /// Starts as a zero-size volume until SetActiveResidualVolume picks a real one.
        /// </summary>
        [IgnoreMember]
        internal Volume _activeResidualVolume { get; private set; } = new Volume(0, 0);

        [IgnoreMember]
        private float _residualVolumeThreshold = 0.1f;

        [IgnoreMember]
        private bool _useCustomHeight = false;
        [IgnoreMember]
        private float _customHeight = 0;
        [IgnoreMember]
        private float _calibratedHeight = 0;
        #endregion //LiveAction

        #region Construction

        /// <summary>
        /// OnAfterDeserialize restores these same two defaults when stored data lacks them.
        /// </summary>
        public CoilProComponent() : base(JalvorixCaptureTools.InternalInputDeviceConst.COIL_PRO_PLUGIN_ID, "COILPRO00")
        {

        }

        // Backwards compatibility
        public void OnBeforeSerialize()
        {
        }

        /// <summary>
        /// Data without PluginID or UserProductID comes back with zero or blank values; both are
        /// replaced with the constructor's defaults.
        /// </summary>
        public void OnAfterDeserialize()
        {
            if (this.ProductID == 0)
            {
                this.ProductID = JalvorixCaptureTools.InternalInputDeviceConst.COIL_PRO_PLUGIN_ID;
            }

            if (string.IsNullOrWhiteSpace(this.UserProductID))
            {
                this.UserProductID = "COILPRO00";
            }
        }

        #endregion //Construction

        #region Virtual Methods

        /// <summary>
        /// Requires the component to be attached to an entity. The action targets the entity's
        /// AnimatableComponent. It lists the two glove keys with no component, followed by this
        /// component's key. It then seeds the height curves and keys the ranges plus the
        /// transform's local position and rotation at their current values.
        /// </summary>
        public override BaseLiveAction CreateNewLiveAction(LiveInputFrameBuffer liveInputFrameBuffer)
        {
            var animatableComponent = this.entity.GetComponent<AnimatableComponent>();
            var liveAction = new CoilProLiveAction(this.entity.name, this.DeviceID);
            liveAction.liveTargetReference.component = animatableComponent;
            liveAction.animatables.AddRange(new AnimatableReference[]
            {
                new AnimatableReference("*LeftGlove*", null),
                new AnimatableReference("*RightGlove*", null),
                new AnimatableReference(ANIMATABLE_KEY, animatableComponent),
            });

            CoilProLiveAction.CustomHeightCurves heightCurves = liveAction.GetOrCreateCustomHeightCurves();
            // The bool is stored on a float curve as 1 or 0.
            heightCurves.UseCustomHeightCurve.SetKeyValue(0, UseCustomHeight ? 1f : 0f);
            heightCurves.CustomHeightCurve.SetKeyValue(0, CustomHeight);

            liveAction.ClearAndKeyProperty(this, ANIMATABLE_KEY, nameof(MinimumRange));
            liveAction.ClearAndKeyProperty(this, ANIMATABLE_KEY, nameof(SafeRange));
            liveAction.ClearAndKeyProperty(this, ANIMATABLE_KEY, nameof(MaximumRange));
            liveAction.ClearAndKeyProperty(this.entity.transform.localPosition, this.entity.transform, ANIMATABLE_KEY, nameof(this.entity.transform.localPosition));
            liveAction.ClearAndKeyProperty(this.entity.transform.localRotation, this.entity.transform, ANIMATABLE_KEY, nameof(this.entity.transform.localRotation));

            return liveAction;
        }

        #endregion //Virtual Methods

        #region Position

        [Syncable(SET_USE_CUSTOM_HEIGHT)]
        internal void SetUseCustomHeight(bool useCustomHeight)
        {
            // Null-conditional access makes this whole lookup null when the entity is detached,
            // and then nothing is stored.
            CoilProLiveAction liveAction = this.entity?.world.FindLiveActionFor(this.entity.GetComponent<AnimatableComponent>()) as CoilProLiveAction;
            if (liveAction == null) { return; }

            this._useCustomHeight = useCustomHeight;
            // Re-pins the height first, so the local position keyed below already reflects the new
            // choice.
            this.UpdatePosition();

            CoilProLiveAction.CustomHeightCurves heightCurves = liveAction.GetOrCreateCustomHeightCurves();
            heightCurves.UseCustomHeightCurve.SetKeyValue(0, UseCustomHeight ? 1f : 0f);
            heightCurves.UseCustomHeightCurve.SetDirty();
            liveAction.ClearAndKeyProperty(this.entity.transform.localPosition, this.entity.transform, ANIMATABLE_KEY, nameof(this.entity.transform.localPosition));
        }

        [Syncable(SET_CUSTOM_HEIGHT)]
        internal void SetCustomHeight(float newHeight)
        {
            CoilProLiveAction liveAction = this.entity?.world.FindLiveActionFor(this.entity.GetComponent<AnimatableComponent>()) as CoilProLiveAction;
            if (liveAction == null) { return; }

            // Example: -1 becomes 0 and 6 becomes 4.8.
            this._customHeight = Mathf.Clamp(newHeight, CUSTOM_HEIGHT_MIN, CUSTOM_HEIGHT_MAX);
            this.UpdatePosition();

            CoilProLiveAction.CustomHeightCurves heightCurves = liveAction.GetOrCreateCustomHeightCurves();
            heightCurves.CustomHeightCurve.SetKeyValue(0, this.CustomHeight);
            heightCurves.CustomHeightCurve.SetDirty();
            liveAction.fCurves.RequestTimeRangeUpdate();

            liveAction.ClearAndKeyProperty(this.entity.transform.localPosition, this.entity.transform, ANIMATABLE_KEY, nameof(this.entity.transform.localPosition));
        }

        [Syncable(SET_CALIBRATED_HEIGHT)]
        internal void SetCalibratedHeight(float newValue)
        {
            CoilProLiveAction liveAction = this.entity?.world.FindLiveActionFor(this.entity.GetComponent<AnimatableComponent>()) as CoilProLiveAction;
            if (liveAction == null) { return; }

            // Not clamped, unlike the custom height.
            this._calibratedHeight = newValue;
            this.UpdatePosition();

            CoilProLiveAction.CustomHeightCurves heightCurves = liveAction.GetOrCreateCustomHeightCurves();
            heightCurves.CalibratedHeightCurve.SetKeyValue(0, this.CalibratedHeight);
            heightCurves.CalibratedHeightCurve.SetDirty();
            liveAction.fCurves.RequestTimeRangeUpdate();

            liveAction.ClearAndKeyProperty(this.entity.transform, ANIMATABLE_KEY, nameof(this.entity.transform.localPosition));
        }

        [Obsolete("Use SetUseCustomHeight and/or SetCustomHeight instead")]
        [Syncable(REMOVE_COIL_USER_HEIGHT)]
        internal void RemoveCoilCustomHeight()
        {
            // Only turns custom height off; the stored CustomHeight is kept for later use.
            this.SetUseCustomHeight(false);
        }

        /// <summary>
        /// Example: with UseCustomHeight true and CustomHeight 1.5 this returns 1.5; otherwise it
        /// returns CalibratedHeight, even if that is 0.
        /// </summary>
        public float GetHeightFromFloor()
        {
            return UseCustomHeight ? CustomHeight : CalibratedHeight;
        }

        public Vector3 GetWorldPosition()
        {
            return this.entity.transform.position;
        }

        /// <summary>
        /// Keeps the current world X and Z and replaces Y with GetHeightFromFloor.
        /// </summary>
        public void UpdatePosition()
        {
            this.SetPosition(GetWorldPosition());
        }

        public void SetPositionRotation(Vector3 newPosition, Quaternion newRotation)
        {
            this.SetPosition(newPosition);
            this.entity.transform.SetWorldRotation(newRotation);
        }

        public void SetPosition(Vector3 newPosition)
        {
            // Y is always overwritten, so the height a caller passes in is discarded.
            newPosition.Y = this.GetHeightFromFloor();
            this.entity.transform.SetWorldPosition(newPosition);
        }

        #endregion //Positioning

        #region CoilProLiveAction Utility

        /// <summary>
        /// Rotates Center by the entity's world rotation without translating it, giving an offset
        /// from the entity's position.
        /// </summary>
        public Vector3 GetOrientedCenter()
        {
            return this.entity.transform.rotation.MultiplyWithVector(this.Center);
        }

        public Vector3 TransformPosition(Vector3 localPosition)
        {
            // Center is added before transforming, so localPosition is measured from the capture
            // center.
            return this.entity.transform.TransformPoint(this.Center + localPosition);
        }

        public Quaternion TransformRotation(Quaternion localRotation)
        {
            return this.entity.transform.rotation * localRotation;
        }

        public Vector3 TransformVector(Vector3 direction)
        {
            return this.entity.transform.rotation.MultiplyWithVector(direction);
        }

        public Vector3 InverseTransformVector(Vector3 worldDirection)
        {
            return this.entity.transform.InverseTransformDirection(worldDirection);
        }

        public bool IsUpsideDown()
        {
            // True when the entity's up axis, rotated into the world, points below the horizontal.
            return this.TransformVector(Vector3.UnitY).Y < 0;
        }

        /// <summary>
        /// Translation by Center, stored in M14, M24 and M34; GetLocalToWorldMatrix applies it
        /// after the entity's localToWorldMatrix.
        /// </summary>
        [IgnoreMember]
        private Matrix4x4 _localMatrix => new Matrix4x4(
            1, 0, 0, this.Center.X,
            0, 1, 0, this.Center.Y,
            0, 0, 1, this.Center.Z,
            0, 0, 0, 1
        );

        public Matrix4x4 GetLocalToWorldMatrix()
        {
            return this.entity.transform.localToWorldMatrix * this._localMatrix;
        }

        public void SetActiveResidualVolume(string id)
        {
            // An existing id is reused unchanged, even if MaximumRange has changed since it was
            // created.
            if (!this._residualVolumes.ContainsKey(id))
            {
                float volumeSize = this.MaximumRange * 2;
                // Example: MaximumRange 4.8 gives volumeSize 9.6 and 48 positions.
                int totalPositions = Mathf.RoundToInt(volumeSize / RESIDUAL_VOLUME_DENSITY);

                this._residualVolumes[id] = new Volume(volumeSize, totalPositions);
            }
            this._activeResidualVolume = this._residualVolumes[id];
        }

        [ExposedMethod]
        public void ResetResidualVolume()
        {
            // Clears only the active volume; the trails and other stored volumes are untouched.
            this._activeResidualVolume.ClearAllValues();
        }

        internal void RecordDiagnosticsData(Guid guid, Vector3 position, float residual)
        {
            // Example: a residual of 6 gives 6 / 25 = 0.24.
            var normalizedResidual = Mathf.InverseLerp(0, RESIDUAL_THRESHOLD_UNUSEABLE_PERCENT, residual);

            this.RecordResidualTrail(guid, position, normalizedResidual);
            this.RecordResidualVolume(position, residual, normalizedResidual);
        }

        internal void RecordResidualTrail(Guid guid, Vector3 position, float normalizedResidual)
        {
            if (this._residualTrails.TryGetValue(guid, out Trail trail))
            {
                // A point is appended only after the source moves more than 0.02 from the last
                // stored point, so a still source adds nothing.
                if ((trail.Last() - position).Magnitude() > 0.02f)
                {
                    trail.Add(position, normalizedResidual);
                }
            }
            else
            {
                trail = new Trail(100);
                trail.Add(position, normalizedResidual);
                this._residualTrails.Add(guid, trail);
            }
        }

        internal void RecordResidualVolume(Vector3 position, float residual, float normalizedResidual)
        {
            // Lookup happens in entity-local space, matching the localToWorldMatrix used by
            // DrawResidualVolume; Center is not subtracted.
            var local = this.entity.transform.InverseTransformPoint(position);

            // Zero or negative residuals and points outside the volume are ignored.
            if (residual > 0 && this._activeResidualVolume.Contains(local))
            {
                int index = this._activeResidualVolume.GetNearestIndex(local);
                float value = this._activeResidualVolume.GetValue(index);

                // Each cell keeps the largest normalized residual seen since the last reset.
                if (normalizedResidual > value)
                {
                    this._activeResidualVolume.SetValue(index, normalizedResidual);
                }
            }
        }

        #endregion //CoilProLiveAction Utility

        #region Gizmo Drawing

        public void OnGizmoDraw(bool entityIsSelected)
        {
            float scale = 1;

            // Despite its name, this is the world-space capture center, and its Y is treated as
            // the height above a floor at Y = 0.
            Vector3 localPosition = this.entity.transform.TransformPoint(this.Center);
            float dist = localPosition.Y;

            Vector3 flatCenter = new Vector3(localPosition.X, 0, localPosition.Z);
            float zScale = Mathf.Abs(dist);

            // These remain 180, which makes the vertical arcs full circles, when a sphere does not
            // reach the floor.
            float mAngle = 180;
            float fAngle = 180;

            Quaternion cRot = this.entity.transform.rotation;

            Vector3 cFCenter = cRot.MultiplyWithVector(Vector3.UnitZ);
            cFCenter.Y = 0;

            if (zScale < MinimumRange)
            {
                // Radius of the circle where the MinimumRange sphere cuts the floor. Example:
                // height 0.3 gives sqrt(0.2809 - 0.09) ≈ 0.437.
                var mSafeRadius = MathF.Sqrt((MinimumRange * MinimumRange) - (zScale * zScale));
                EntityGizmoShapes.Arc("inner", flatCenter, Vector3.UnitY, cFCenter, mSafeRadius * scale, -180, 180, EntityTypes.Color.Color.yellow);
                mAngle = (-Vector3.UnitY * MinimumRange).Angle(new Vector3(mSafeRadius, zScale, 0));

                // Below the floor the angle is measured from the other side, so it is mirrored to
                // 180 minus itself.
                if (localPosition.Y < 0) //below
                {
                    mAngle = 180 - mAngle;
                }
            }

            if (zScale < MaximumRange)
            {
                float mDRadius = MathF.Sqrt((MaximumRange * MaximumRange) - (zScale * zScale));
                EntityGizmoShapes.Arc("outter", flatCenter, Vector3.UnitY, cFCenter, mDRadius * scale, -180, 180, EntityTypes.Color.Color.yellow);
                fAngle = (-Vector3.UnitY * MaximumRange).Angle(new Vector3(mDRadius, zScale, 0));

                if (localPosition.Y < 0) //below
                {
                    fAngle = 180 - fAngle;
                }
            }

            // The axis lines start at MinimumRange; l sizes the north arrowheads and the marker
            // offset, 0.265 with defaults.
            float root = this.MinimumRange;
            float l = this.MinimumRange / 2f;

            Vector3 geomagnetic = this.TransformVector(this.GeomagneticSample);

            if (entityIsSelected)
            {
                EntityGizmoShapes.Arc("innerfloor", localPosition, cFCenter, Vector3.UnitY, this.MinimumRange * scale, -mAngle, mAngle, EntityTypes.Color.Color.yellow);
                EntityGizmoShapes.Arc("outterfloor", localPosition, cFCenter, Vector3.UnitY, this.MaximumRange * scale, -fAngle, fAngle, EntityTypes.Color.Color.yellow);

                //'X' Centered above floor
                EntitiesGizmo.DrawLine("", localPosition + (cRot.MultiplyWithVector(Vector3.UnitY) * root), localPosition + (cRot.MultiplyWithVector(Vector3.UnitY) * this.MaximumRange), EntityTypes.Color.Color.green);
                EntitiesGizmo.DrawLine("", localPosition - (cRot.MultiplyWithVector(Vector3.UnitY) * root), localPosition - (cRot.MultiplyWithVector(Vector3.UnitY) * this.MaximumRange), EntityTypes.Color.Color.green);
                EntitiesGizmo.DrawLine("", localPosition - (cRot.MultiplyWithVector(Vector3.UnitZ) * root), localPosition - (cRot.MultiplyWithVector(Vector3.UnitZ) * this.MaximumRange), EntityTypes.Color.Color.blue);
                EntitiesGizmo.DrawLine("", localPosition + (cRot.MultiplyWithVector(Vector3.UnitZ) * root), localPosition + (cRot.MultiplyWithVector(Vector3.UnitZ) * this.MaximumRange), EntityTypes.Color.Color.blue);
                EntitiesGizmo.DrawLine("", localPosition + (cRot.MultiplyWithVector(Vector3.UnitX) * root), localPosition + (cRot.MultiplyWithVector(Vector3.UnitX) * this.MaximumRange), EntityTypes.Color.Color.red);
                EntitiesGizmo.DrawLine("", localPosition - (cRot.MultiplyWithVector(Vector3.UnitX) * root), localPosition - (cRot.MultiplyWithVector(Vector3.UnitX) * this.MaximumRange), EntityTypes.Color.Color.red);

                //Geomagnetic
                EntitiesGizmo.DrawLine("", localPosition, localPosition + geomagnetic, ELECTRICBLUE);

                //"Center"
                EntitiesGizmo.DrawSphere("center", localPosition, 0.02f, ELECTRICBLUE);
            }

            // "North" pointing on the ground plane
            Quaternion groundPlaneRotation = QuaternionExtensions.LookRotation(Vector3.UnitY, cRot.MultiplyWithVector(Vector3.UnitZ)) * NumericsExtension.Euler(-90, 0, 0);
            // The marker sits MaximumRange + l from the flat center: 5.065 with default ranges.
            Vector3 groundPlaneNorthCenter = flatCenter + groundPlaneRotation.MultiplyWithVector(Vector3.UnitZ) * (this.MaximumRange + l);
            EntitiesGizmo.DrawLine("", groundPlaneNorthCenter, groundPlaneNorthCenter + groundPlaneRotation.MultiplyWithVector(new Vector3(-l, 0, -l)), EntityTypes.Color.Color.yellow);
            EntitiesGizmo.DrawLine("", groundPlaneNorthCenter, groundPlaneNorthCenter + groundPlaneRotation.MultiplyWithVector(new Vector3(l, 0, -l)), EntityTypes.Color.Color.yellow);

            // "Geomagnetic North" pointing on the ground plane using the magnetometer data
            if (geomagnetic.LengthSquared() > 0.01f)
            {
                Quaternion geomagneticGroundPlaneRotation = QuaternionExtensions.LookRotation(Vector3.UnitY, geomagnetic) * NumericsExtension.Euler(-90, 0, 0);
                Vector3 geomagneticGroundPlaneNorthCenter = flatCenter + geomagneticGroundPlaneRotation.MultiplyWithVector(Vector3.UnitZ) * (this.MaximumRange + l);
                EntitiesGizmo.DrawLine("", geomagneticGroundPlaneNorthCenter, geomagneticGroundPlaneNorthCenter + geomagneticGroundPlaneRotation.MultiplyWithVector(new Vector3(-l, 0, -l)), ELECTRICBLUE);
                EntitiesGizmo.DrawLine("", geomagneticGroundPlaneNorthCenter, geomagneticGroundPlaneNorthCenter + geomagneticGroundPlaneRotation.MultiplyWithVector(new Vector3(l, 0, -l)), ELECTRICBLUE);
            }

            // Diagnostics
            this.DrawResidualTrails();
            this.DrawResidualVolume();
        }

        public void DrawResidualTrails()
        {
            if (!this.IsResidualTrailsVisible) { return; }

            foreach (var pair in this._residualTrails)
            {
                // Trail colors run from green to red by the normalized residual recorded with each
                // point.
                pair.Value.Draw(EntityTypes.Color.Color.green, EntityTypes.Color.Color.red);
            }
        }

        public void DrawResidualVolume()
        {
            if (!this.IsResidualVolumeVisible) { return; }

            // Drawn with the plain localToWorldMatrix, the same space RecordResidualVolume uses to
            // store values.
            VolumeHelper.DrawVolume(
                volume: this._activeResidualVolume,
                matrix: this.entity.transform.localToWorldMatrix,
                colorMin: Color.green,
                colorMax: Color.red,
                threshold: this.ResidualVolumeThreshold,
                drawType: this.ResidualVolumeDrawType
            );
        }

        #endregion //Gizmo Drawing

        /// <summary>
        /// Identifies this component by its guid within the entity's synchronization path.
        /// </summary>
        [IgnoreMember]
        public string PathSegment => guid.ToString();

        [IgnoreMember]
        public string TotalPath => SerializedPropertyChange.BuildPath(new string[] { entity.TotalPath, this.PathSegment });
    }
}

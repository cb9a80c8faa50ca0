/*
 * Records live input into animation curves in two phases. TryPrepareRecordingCurvesCache first
 * builds a shared timestamp curve and publishes it through options.timestampCurve. It then lets
 * the subclass create its own curves with the helpers below, which register each curve on the
 * recording action under the live target key and its animation path. RecordComponent and
 * RecordFrame each add one timestamp key per call and pass that key's index to the subclass, so
 * every value key recorded in that call can refer to the same sample. FreeCurvesCache later drops
 * the cached curve references, and FinishRecording hands the total duration to the subclass.
 */
using Entities.Animation.AnimatablePaths;
using Entities.Animation.AnimXCurves;
using Entities.Components.Animation;
using Entities.Components.LiveInput;
using EntityTypes;
using EntityTypes.LiveInputFrames;
using System.Numerics;
using Entities.Components;
using MessagePack;

namespace Entities.Animation.Actions.LiveFrameCache
{
    public abstract class BaseLiveFrameCache : IBaseLiveFrameCache
    {
        /// <summary>
        /// Timestamp curve of the current recording. Null means no cache is allocated, which
        /// IsCacheAllocated and AreCurvesEmpty rely on. IgnoreMember keeps it out of MessagePack
        /// serialization.
        /// </summary>
        [IgnoreMember]
        private FloatCurve cacheTimestampCurve;

        public bool IsCacheAllocated() => cacheTimestampCurve != null;

        /// <summary>
        /// Clears the timestamp curve before the subclass clears its own references, so afterwards
        /// IsCacheAllocated is false and AreCurvesEmpty is true.
        /// </summary>
        public virtual void FreeCurvesCache()
        {
            cacheTimestampCurve = null;
            OnFreeCache();
        }

        /// <summary>
        /// Only the timestamp curve is checked, because both record methods key it on every call.
        /// An unallocated cache counts as empty.
        /// </summary>
        public virtual bool AreCurvesEmpty()
            => cacheTimestampCurve?.IsEmpty() ?? true;

        protected abstract void OnFreeCache();

        /// <summary>
        /// Must run before any record call. The timestamp curve is created first and stored in
        /// options.timestampCurve, so the sampled curves made in OnPrepareCache can link to it.
        /// With these steps reversed, those curves would see the previous timestamp curve or none.
        /// The timestamp curve itself is a plain keyed float curve registered under the property
        /// "timeStamp". The result is whatever the subclass returns.
        /// </summary>
        public bool TryPrepareRecordingCurvesCache(AddCurveToActionOptions options)
        {
            AddFloatCurveToAction(out var curve, "timeStamp", options);
            cacheTimestampCurve = curve;
            options.timestampCurve = cacheTimestampCurve;
            
            return OnPrepareCache(options);
        }

        protected abstract bool OnPrepareCache(AddCurveToActionOptions options);

        /// <summary>
        /// Requires a prior TryPrepareRecordingCurvesCache, since the timestamp curve is
        /// dereferenced, and a root entity carrying a BaseLiveInputComponent.
        /// </summary>
        public void RecordComponent(Entity syncedRootEntity, TimeLong timeStamp)
        {
            var component = syncedRootEntity.GetComponentWithInterface<BaseLiveInputComponent>();
            // The key maps recording time to the input source's own time. For example, recording
            // time t with a component timestamp of 2.5 s stores the value 2.5 at t. The returned
            // index is what the subclass keys its values against.
            int timeStampIndex = cacheTimestampCurve.AddKey(timeStamp, component.timeStamp.GetSeconds());
            
            OnRecordComponent(syncedRootEntity, timeStamp, timeStampIndex);
        }

        protected abstract void OnRecordComponent(Entity syncedRootEntity, TimeLong timeStamp, int timeStampIndex);

        /// <summary>
        /// Works like RecordComponent, but the stored value comes from the frame's timestamp
        /// instead of the component's. Fraction is passed to the subclass unchanged.
        /// </summary>
        public void RecordFrame(Entity syncedRootEntity, TimeLong timeStamp, BaseLiveInputFrame frame, double fraction = 1)
        {
            int timeStampIndex = cacheTimestampCurve.AddKey(timeStamp, frame.TimeStamp.GetSeconds());
            OnRecordFrame(syncedRootEntity, timeStamp, timeStampIndex, frame, fraction);
        }

        protected abstract void OnRecordFrame(Entity syncedRootEntity, TimeLong timeStamp, int timeStampIndex, BaseLiveInputFrame frame, double fraction = 1);

        /// <summary>
        /// Runs no base logic; the subclass decides what, if anything, to finalize.
        /// </summary>
        public void FinishRecording(TimeLong duration)
        {
            OnRecordingFinished(duration);
        }

        protected abstract void OnRecordingFinished(TimeLong duration);

        #region ONE VALUE

        /// <summary>
        /// Shared pattern of all helpers below: resolve the animation path of the named property on
        /// options.component, build the curve, then register it on options.recordingAction under
        /// options.liveAction.liveTargetReferenceKey and the path string. This variant makes a
        /// small keyed float curve with no timestamp link. That is why
        /// TryPrepareRecordingCurvesCache can use it before options.timestampCurve is set.
        /// </summary>
        internal static void AddFloatCurveToAction(out FloatCurve curve, string propertyName, AddCurveToActionOptions options)
        {
            var path = options.animatableComponent.GetPathForAnimationAttributeInComponentByPropertyName(options.component, propertyName);
            curve = FloatCurve.Small(options.numberOfAllocKeys, resizeAlignment: options.resizeAlignment);
            options.recordingAction.AddFCurve(options.liveAction.liveTargetReferenceKey, path.ToString(), curve);
        }

        /// <summary>
        /// Sampled variants start at time zero with options.samplingRate and link to
        /// options.timestampCurve, so that field must already be set, as it is during
        /// OnPrepareCache.
        /// </summary>
        internal static void SampledFloatCurveToAction(out FloatCurve curve, string propertyName, AddCurveToActionOptions options)
        {
            var path = options.animatableComponent.GetPathForAnimationAttributeInComponentByPropertyName(options.component, propertyName);
            curve = new FloatCurve(options.numberOfAllocKeys, CurveKeyType.SAMPLED, TimeLong.zero, options.samplingRate, resizeAlignment: options.resizeAlignment);
            curve.SetTimestampCurve(options.timestampCurve);
            options.recordingAction.AddFCurve(options.liveAction.liveTargetReferenceKey, path.ToString(), curve);
        }

        /// <summary>
        /// Byte-sized keyed curve. Unlike the float helpers, it returns the path string under which
        /// the curve was registered.
        /// </summary>
        internal static string AddBoolCurveToAction(out FloatCurve curve, string property, AddCurveToActionOptions options)
        {
            var path = options.animatableComponent.GetPathForAnimationAttributeInComponentByPropertyName(options.component, property);
            curve = FloatCurve.SmallByte(options.numberOfAllocKeys, resizeAlignment: options.resizeAlignment);
            options.recordingAction.AddFCurve(options.liveAction.liveTargetReferenceKey, path.ToString(), curve);
            return path.ToString();
        }

        /// <summary>
        /// Sampled byte counterpart of AddBoolCurveToAction, also returning the registration path.
        /// </summary>
        internal static string SampledBoolCurveToAction(out FloatCurve curve, string property, AddCurveToActionOptions options)
        {
            var path = options.animatableComponent.GetPathForAnimationAttributeInComponentByPropertyName(options.component, property);
            curve = new FloatCurve(options.numberOfAllocKeys, CurveKeyType.SAMPLED_BYTE, TimeLong.zero, options.samplingRate, resizeAlignment: options.resizeAlignment);
            curve.SetTimestampCurve(options.timestampCurve);
            options.recordingAction.AddFCurve(options.liveAction.liveTargetReferenceKey, path.ToString(), curve);
            return path.ToString();
        }

        /// <summary>
        /// Half-precision keyed curve, built without a start time or sampling rate.
        /// </summary>
        internal static void AddHalfCurveToAction(out FloatCurve curve, string property, AddCurveToActionOptions options)
        {
            var path = options.animatableComponent.GetPathForAnimationAttributeInComponentByPropertyName(options.component, property);
            curve = new FloatCurve(options.numberOfAllocKeys, CurveKeyType.SMALL_HALF, resizeAlignment: options.resizeAlignment);
            options.recordingAction.AddFCurve(options.liveAction.liveTargetReferenceKey, path.ToString(), curve);
        }

        internal static void SampledHalfCurveToAction(out FloatCurve curve, string property, AddCurveToActionOptions options)
        {
            var path = options.animatableComponent.GetPathForAnimationAttributeInComponentByPropertyName(options.component, property);
            curve = new FloatCurve(options.numberOfAllocKeys, CurveKeyType.SAMPLED_HALF, TimeLong.zero, options.samplingRate, resizeAlignment: options.resizeAlignment);
            curve.SetTimestampCurve(options.timestampCurve);
            options.recordingAction.AddFCurve(options.liveAction.liveTargetReferenceKey, path.ToString(), curve);
        }

        #endregion

        #region QUATERNION

        /// <summary>
        /// With addKey, seeds a key at time zero that holds the property's current value. That
        /// value must be a Quaternion, or the cast throws.
        /// </summary>
        internal static void AddQuatCurveToAction(out QuaternionCurve curve, string property, AddCurveToActionOptions options, bool addKey = false)
        {
            var path = options.animatableComponent.GetPathForAnimationAttributeInComponentByPropertyName(options.component, property);
            curve = new QuaternionCurve(options.numberOfAllocKeys, CurveKeyType.SMALL, resizeAlignment: options.resizeAlignment);

            if (addKey)
            {
                curve.AddKey(TimeLong.zero, (Quaternion)path.targetProperty.GetValue());
            }
            
            options.recordingAction.AddFCurve(options.liveAction.liveTargetReferenceKey, path.ToString(), curve);
        }

        /// <summary>
        /// Sampled counterpart; any seed key is added before the timestamp curve is linked.
        /// </summary>
        internal static void SampledQuatCurveToAction(out QuaternionCurve curve, string property, AddCurveToActionOptions options, bool addKey = false)
        {
            var path =
                options.animatableComponent.GetPathForAnimationAttributeInComponentByPropertyName(options.component, property);
            curve = new QuaternionCurve(options.numberOfAllocKeys, CurveKeyType.SAMPLED, TimeLong.zero, options.samplingRate, resizeAlignment: options.resizeAlignment);
            
            if (addKey)
            {
                curve.AddKey(TimeLong.zero, (Quaternion)path.targetProperty.GetValue());
            }

            curve.SetTimestampCurve(options.timestampCurve);
            options.recordingAction.AddFCurve(options.liveAction.liveTargetReferenceKey, path.ToString(), curve);
        }

        #endregion

        #region VECTOR3

        /// <summary>
        /// Same as the quaternion helpers but for Vector3 properties; the optional seed value must
        /// read back as a Vector3.
        /// </summary>
        internal static void AddVec3CurveToAction(out Vector3Curve curve, string property, AddCurveToActionOptions options, bool addKey = false)
        {
            var path =
                options.animatableComponent.GetPathForAnimationAttributeInComponentByPropertyName(options.component, property);
            curve = new Vector3Curve(options.numberOfAllocKeys, CurveKeyType.SMALL, resizeAlignment: options.resizeAlignment);

            if (addKey)
            {
                curve.AddKey(TimeLong.zero, (Vector3)path.targetProperty.GetValue());
            }
        
            options.recordingAction.AddFCurve(options.liveAction.liveTargetReferenceKey, path.ToString(), curve);
        }

        internal static void SampledVec3CurveToAction(out Vector3Curve curve, string property, AddCurveToActionOptions options, bool addKey = false)
        {
            var path =
                options.animatableComponent.GetPathForAnimationAttributeInComponentByPropertyName(options.component, property);
            curve = new Vector3Curve(options.numberOfAllocKeys, CurveKeyType.SAMPLED, TimeLong.zero, options.samplingRate, resizeAlignment: options.resizeAlignment);
        
            if (addKey)
            {
                curve.AddKey(TimeLong.zero, (Vector3)path.targetProperty.GetValue());
            }

            curve.SetTimestampCurve(options.timestampCurve);
            options.recordingAction.AddFCurve(options.liveAction.liveTargetReferenceKey, path.ToString(), curve);
        }

        #endregion

        #region MATRIX

        /// <summary>
        /// Besides being registered under its path, the matrix curve is also given that path
        /// through SetPath, which the other curve types do not receive here.
        /// </summary>
        internal static void AddMatrixCurveToAction(out MatrixCurve curve, string property, AddCurveToActionOptions options, bool addKey = false)
        {
            var path =
                options.animatableComponent.GetPathForAnimationAttributeInComponentByPropertyName(options.component, property);
            curve = new MatrixCurve(options.numberOfAllocKeys, CurveKeyType.SMALL, resizeAlignment: options.resizeAlignment);

            if (addKey)
            {
                curve.AddKey(TimeLong.zero, (Matrix4x4)path.targetProperty.GetValue());
            }

            curve.SetPath(path.ToString());
        
            options.recordingAction.AddFCurve(options.liveAction.liveTargetReferenceKey, path.ToString(), curve);
        }

        /// <summary>
        /// Sampled matrix curve: links the timestamp curve and sets the path before registration.
        /// </summary>
        internal static void SampledMatrixCurveToAction(out MatrixCurve curve, string property, AddCurveToActionOptions options, bool addKey = false)
        {
            var path =
                options.animatableComponent.GetPathForAnimationAttributeInComponentByPropertyName(options.component, property);
            curve = new MatrixCurve(options.numberOfAllocKeys, CurveKeyType.SAMPLED, TimeLong.zero, options.samplingRate, resizeAlignment: options.resizeAlignment);

            if (addKey)
            {
                curve.AddKey(TimeLong.zero, (Matrix4x4)path.targetProperty.GetValue());
            }

            curve.SetTimestampCurve(options.timestampCurve);
            curve.SetPath(path.ToString());
            options.recordingAction.AddFCurve(options.liveAction.liveTargetReferenceKey, path.ToString(), curve);
        }

        #endregion
        
        #region DYNAMICS

        /// <summary>
        /// Finds the dynamic target whose component, property name and first dynamic attribute's
        /// Item2 all match. It then reuses the curve already registered under that path, or creates
        /// one through liveAction for the property's accessor type. Repeated calls for the same
        /// target therefore return the same curve rather than adding a second one. A matching entry
        /// must exist in targets, because Find yields null otherwise and the path is dereferenced.
        /// The cast to AnimatableDynamicAnimationTargetPath only runs for entries that already
        /// match on component and name.
        /// </summary>
        protected string CreateCurveDyn<T>(string targetCurveID, string indexID, ref T curve, System.Collections.Generic.List<AnimatableAnimationTargetPath> targets, AddCurveToActionOptions options) where T : IAnimationCurve
        {
            var path = targets.Find(e => e.component == options.component && e.targetProperty.Name ==
                                         targetCurveID && ((AnimatableDynamicAnimationTargetPath)e).dynamicAttributes[0].Item2 ==
                                         indexID);
            
            curve = (T) options.recordingAction.GetFCurve(options.liveAction.liveTargetReferenceKey, path.ToString());
            
            // A null from GetFCurve means nothing is registered yet under this key and path, which
            // selects the create branch.
            if (curve == null)
            {
                curve = (T) options.liveAction.CreateDefaultFCurveForType(path.targetProperty.AccessorType, options.numberOfAllocKeys, true);
                options.recordingAction.AddFCurve(options.liveAction.liveTargetReferenceKey, path.ToString(), curve);
            }

            return path.ToString();
        }
        
        /// <summary>
        /// Same lookup and reuse as CreateCurveDyn. Only a newly created sampled curve is linked to
        /// the timestamp curve; a reused one is returned without relinking.
        /// </summary>
        protected string SampledCurveDyn<T>(string targetCurveID, string indexID, ref T curve, System.Collections.Generic.List<AnimatableAnimationTargetPath> targets, AddCurveToActionOptions options) where T : IAnimationCurve
        {
            var path = targets.Find(e => e.component == options.component && e.targetProperty.Name ==
                                         targetCurveID && ((AnimatableDynamicAnimationTargetPath)e).dynamicAttributes[0].Item2 ==
                                         indexID);
            
            curve = (T) options.recordingAction.GetFCurve(options.liveAction.liveTargetReferenceKey, path.ToString());
            
            if (curve == null)
            {
                curve = (T) options.liveAction.CreateSampledFCurveForType(path.targetProperty.AccessorType, TimeLong.zero, options.samplingRate,
                    options.numberOfAllocKeys, true);
                curve.SetTimestampCurve(options.timestampCurve);
                options.recordingAction.AddFCurve(options.liveAction.liveTargetReferenceKey, path.ToString(), curve);
            }

            return path.ToString();
        }
        
        #endregion
        
        #region GENERIC
        
        /// <summary>
        /// Non-dynamic form of the reuse-or-create pattern. The path comes from the given
        /// animatableComponent and component rather than from options, so curves for another
        /// component can be registered under the same live target key.
        /// </summary>
        protected string CreateCurve<T>(string targetCurveID, ref T curve, AnimatableComponent animatableComponent, EntityComponent component, AddCurveToActionOptions options) where T : IAnimationCurve
        {
            var path = animatableComponent.GetPathForAnimationAttributeInComponentByPropertyName(component, targetCurveID);

            curve = (T) options.recordingAction.GetFCurve(options.liveAction.liveTargetReferenceKey, path.ToString());

            if (curve == null)
            {
                curve = (T) options.liveAction.CreateDefaultFCurveForType(path.targetProperty.AccessorType, options.numberOfAllocKeys, true);
                options.recordingAction.AddFCurve(options.liveAction.liveTargetReferenceKey, path.ToString(), curve);
            }

            return path.ToString();
        }

        #endregion
    }
}

/*
 * Live action for the coil device. It records and plays back through its own curves instead of a
 * frame cache: preparation does nothing here, and StartRecording copies the action's curves into
 * the recording action. A single constraint combines two glove sources and the coil source onto
 * the constrained component, whose paths are set at initialization and again on pairing.
 * GetOrCreateCustomHeightCurves lazily adds three height curves on the "*CoilPro*" reference, and
 * PlaybackCurvesFor plays them onto a component's entity. The recorded result is built from this
 * action itself, and the new layer drops any input control weight curve for the main target.
 */
using System.Collections.Generic;
using MessagePack;
using Entities.Animation.AnimatablePaths;
using Entities.Animation.AnimXCurves;
using Entities.Animation.Constraints;
using Entities.Animation.Layers;
using Entities.Components;
using Entities.Components.Animation;
using Entities.Components.Animation.IK;
using Entities.Components.LiveInput;
using Entities.Exceptions;
using Entities.Persistence;
using Entities.ExposedDetails;
using EntityTypes;
using Jalvorix.Configuration;
using CoilProComponent = Entities.Components.LiveInput.CoilProComponent;
using FloatCurve = Entities.Animation.AnimXCurves.FloatCurve;

namespace Entities.Animation.Actions.LiveActions
{
    [MessagePackObject(false)]
    public class CoilProLiveAction : BaseLiveAction, IMessagePackSerializationCallbackReceiver
    {
        /// <summary>
        /// Frames are never pushed through DirectDataAssignment, so it returns false without
        /// playing constraints.
        /// </summary>
        [IgnoreMember]
        public override bool HasDirectDataAssignment => false;

        public CoilProLiveAction(string name, string deviceID) : base(name, deviceID, JalvorixCaptureTools.InternalInputDeviceConst.COIL_PRO_PLUGIN_ID)
        {
        }

        public void OnBeforeSerialize() { }

        /// <summary>
        /// Data stored with ProductID 0 gets the default coil plugin id after loading, so the
        /// device identity is never left at zero.
        /// </summary>
        public void OnAfterDeserialize()
        {
            if(ProductID == 0)
            {
                ProductID = JalvorixCaptureTools.InternalInputDeviceConst.COIL_PRO_PLUGIN_ID;
            }
        }

        public override void Dispose() { }

        /// <summary>
        /// Needs the constraint added by InitializeConstraints and throws if it is missing. It only
        /// resets the four source paths and ignores the key, clip, component and bundled command
        /// arguments.
        /// </summary>
        public override void CheckConstraintsOnPair(string animatableKey, string animatableKey2, BaseClip clip, BaseLiveInputComponent liveInputComponent,
            NewtonComponent newtonComponent, List<object> bundledCommands)
        {
            var constraint = FindConstraint(x => (x is SmartglovesCoilProConstraint)) as SmartglovesCoilProConstraint;
            if (constraint == null)
                throw new PairInputDeviceException("Live Action constraints are not ready for pairing");

            string leftGlovePath = AnimatableComponent.GetPathForComponentOfType(typeof(SmartglovesComponent));
            string newtonPath = AnimatableComponent.GetPathForComponentOfType(typeof(NewtonComponent));
            string coilproComponentPath = AnimatableComponent.GetPathForComponentOfType(typeof(CoilProComponent));

            // Uses the key of the first animatable reference, so the action must already hold at
            // least one animatable.
            constraint.constrainedComponent.SetPath(animatables[0].GetKey(), newtonPath);
            constraint.smartgloveLeftSource.SetPath("*LeftGlove*", leftGlovePath);
            constraint.smartgloveRightSource.SetPath("*RightGlove*", leftGlovePath);
            constraint.coilProSource.SetPath("*CoilPro*", coilproComponentPath);
        }

        public override void InitializeConstraints(string animatableKey, Entities.Components.LiveInput.BaseLiveInputComponent liveInputComponent, List<object> bundledCommands)
        {
            // Added in an inactive state. The settings flag defaults to true, so the constraint
            // applies in its layer immediately unless the setting is explicitly false.
            var constraint = new SmartglovesCoilProConstraint() { isConstraintActive = false };
            if (SettingsManager.Current.GetValue<bool>("FeatureFlags.AllowCoilProTreadmill", true))
            {
                constraint.ApplyInLayerImmediately = true;
            }
            AddConstraint(constraint);

            string leftGlovePath = AnimatableComponent.GetPathForComponentOfType(typeof(SmartglovesComponent));
            string newtonPath = AnimatableComponent.GetPathForComponentOfType(typeof(NewtonComponent));
            string coilproComponentPath = AnimatableComponent.GetPathForComponentOfType(typeof(CoilProComponent));

            // Uses the key of the first animatable reference, so at least one animatable must
            // exist before this call.
            constraint.constrainedComponent.SetPath(animatables[0].GetKey(), newtonPath);
            constraint.smartgloveLeftSource.SetPath("*LeftGlove*", leftGlovePath);
            constraint.smartgloveRightSource.SetPath("*RightGlove*", leftGlovePath);
            constraint.coilProSource.SetPath("*CoilPro*", coilproComponentPath);

            // When bundledCommands is given, it receives two entries in order: the constraints
            // property path with "#Add" appended, then an array holding the new constraint.
            if (bundledCommands != null)
            {
                var propertyPath = ExposedPropertyFactory.BuildUniquePropertyTargetPath(this, "constraints", "containers") + "#Add";

                bundledCommands.AddRange(new object[] { propertyPath, new SmartglovesCoilProConstraint[] { constraint } });
            }
        }

        /// <summary>
        /// Left empty, so recordingAction and recordingFrameCache are never created here.
        /// </summary>
        protected override void PrepareRecordingFrameCacheInternal()
        {
        }

        /// <summary>
        /// Get-or-create for each of three curves on the "*CoilPro*" reference, so repeated calls
        /// reuse existing curves instead of adding duplicates. The use flag is created as a byte
        /// curve and both heights as small float curves.
        /// </summary>
        internal CustomHeightCurves GetOrCreateCustomHeightCurves()
        {
            var path = AnimatableAnimationTargetPath.BuildPathForAnimationTarget(typeof(CoilProComponent), "CustomHeight");
            if (!TryGetFCurve("*CoilPro*", path, out var customHeightCurve))
            {
                customHeightCurve = FloatCurve.Small(1, false, 1);
                AddFCurve("*CoilPro*", path, customHeightCurve);
            }

            path = AnimatableAnimationTargetPath.BuildPathForAnimationTarget(typeof(CoilProComponent), "UseCustomHeight");
            if (!TryGetFCurve("*CoilPro*", path, out var useCustomHeightCurve))
            {
                useCustomHeightCurve = FloatCurve.SmallByte(1, false, 1);
                AddFCurve("*CoilPro*", path, useCustomHeightCurve);
            }

            path = AnimatableAnimationTargetPath.BuildPathForAnimationTarget(typeof(CoilProComponent), "CalibratedHeight");
            if (!TryGetFCurve("*CoilPro*", path, out var calibratedHeightCurve))
            {
                calibratedHeightCurve = FloatCurve.Small(1, false, 1);
                AddFCurve("*CoilPro*", path, calibratedHeightCurve);
            }

            // The constructor order is use flag, custom height, then calibrated height, which
            // differs from the order the curves are looked up above.
            return new CustomHeightCurves(useCustomHeightCurve, customHeightCurve, calibratedHeightCurve);
        }

        /// <summary>
        /// Only forwards to the base liveness handling, so the first packet marks the receiver live
        /// or wakes the poller.
        /// </summary>
        public void NotifyPacketReceived()
        {
            OnUpdateFromLatestLiveFrame();
        }

        /// <summary>
        /// Plays this action's own curves at time zero with replace blending onto the component's
        /// entity, and does nothing when that entity has no AnimatableComponent.
        /// </summary>
        public void PlaybackCurvesFor(CoilProComponent coilProComponent)
        {
            if (coilProComponent.entity.TryGetComponent<AnimatableComponent>(out var animatableComponent))
            {
                PlayCurvesPass(Time.zero, BlendMethod.replace, new AnimatableReference("*CoilPro*", animatableComponent));
            }
        }

        /// <summary>
        /// Always reports content, so the recording is kept even without a TimeStamp curve check.
        /// </summary>
        public override bool IsRecordedActionNotEmpty()
        {
            return true;
        }

        /// <summary>
        /// After the base setup succeeds, it copies this action's own curves into the recording
        /// action. A false result from the base skips the copy.
        /// </summary>
        public override bool StartRecording(TimeLong timeStamp)
        {
            if (!base.StartRecording(timeStamp))
            {
                return false;
            }

            recordingAction?.CloneFCurves(this);
            return true;
        }

        /// <summary>
        /// Builds the new layer from this action's own constraints, animatables and curves, limited
        /// to recordingLength, rather than from the recording action. The early return leaves those
        /// copies in place when the layer's main target lacks either component.
        /// </summary>
        public override void ApplyRecordedActionIntoANewLayerAction(ActorClip actorClip, BaseTimeActionLayer layer,
            TimeAction newLayerAction, TimeLong recordingLength)
        {
            newLayerAction.CloneConstraints(this);
            newLayerAction.CloneAnimatables(this);
            newLayerAction.CopyCurves(fCurves, recordingLength);

            if (!layer.TryGetMainTargetEntityComponent<AnimatableComponent>(out var animatableComponent) ||
                !layer.TryGetMainTargetEntityComponent<KinematicModelComponent>(out var kinematicModelComponent))
                return;
            
            // Path of the kinematic model's InputControlWeight property. A matching curve under
            // the main target key is removed from the new layer action.
            var path = animatableComponent.GetPathForAnimationAttributeInComponentByPropertyName(kinematicModelComponent, nameof(KinematicModelComponent.InputControlWeight));
            if (newLayerAction.TryGetFCurve(MAIN_TARGET_REFERENCE_KEY, path.ToString(), out var fcurveToRemove))
            {
                newLayerAction.RemoveFCurve(MAIN_TARGET_REFERENCE_KEY, path.ToString());
            }
        }

        #region Inner Classes

        /// <summary>
        /// Immutable holder for the three curves returned by GetOrCreateCustomHeightCurves.
        /// </summary>
        internal class CustomHeightCurves
        {
            public IAnimationCurve UseCustomHeightCurve { get; private set; }
            public IAnimationCurve CustomHeightCurve { get; private set; }
            public IAnimationCurve CalibratedHeightCurve { get; private set; }

            public CustomHeightCurves(IAnimationCurve useCustomHeightCurve, IAnimationCurve customHeightCurve, IAnimationCurve calibratedHeightCurve)
            {
                UseCustomHeightCurve = useCustomHeightCurve;
                CustomHeightCurve = customHeightCurve;
                CalibratedHeightCurve = calibratedHeightCurve;
            }
        }

        #endregion
    }
}

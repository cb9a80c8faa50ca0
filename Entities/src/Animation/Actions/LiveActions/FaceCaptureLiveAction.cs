/*
 * Live action for face capture input. When the target is resolved, cache preparation creates a
 * recording action with a "FaceCaptureKey" reference and a face frame cache that samples at 60. If
 * those curves cannot be prepared, everything is freed again. A single face constraint drives the
 * constrained component from the face input. On pairing, its references are rewritten through
 * bundled commands and, when needed, a new animatable reference is added and bundled.
 */
using System.Collections.Generic;
using MessagePack;
using Entities.Animation.Actions.LiveFrameCache;
using Entities.Animation.AnimatablePaths;
using Entities.Animation.Constraints;
using Entities.Animation.Layers;
using Entities.Components;
using Entities.Components.Animation;
using Entities.Components.LiveInput;
using Entities.Components.Reference;
using Entities.Exceptions;
using Entities.Persistence;
using Entities.ExposedDetails;

namespace Entities.Animation.Actions.LiveActions
{
    [MessagePackObject(false)]
    public class FaceCaptureLiveAction : BaseLiveAction, IMessagePackSerializationCallbackReceiver
    {
        /// <summary>
        /// Constraints are not played through DirectDataAssignment, which therefore returns false.
        /// </summary>
        [IgnoreMember]
        public override bool HasDirectDataAssignment => false;

        public FaceCaptureLiveAction(string name, string deviceID, int pluginID) : base(name, deviceID, pluginID)
        {
        }

        public void OnBeforeSerialize() { }

        /// <summary>
        /// Data stored with ProductID 0 gets the default face capture plugin id after loading.
        /// </summary>
        public void OnAfterDeserialize()
        {
            if(ProductID == 0)
            {
                ProductID = JalvorixCaptureTools.InternalInputDeviceConst.FACE_CAPTURE_IOS_PLUGIN_ID;
            }
        }

        /// <summary>
        /// Runs under frameCacheSync. Without a target entity it leaves recordingAction and the
        /// cache null, so IsRecordingCacheReady stays false.
        /// </summary>
        protected override void PrepareRecordingFrameCacheInternal()
        {
            if (liveTargetReference.component?.entity == null)
                return;

            CreateRecordingAction();
            recordingAction.AddReference("FaceCaptureKey", null);
            recordingFrameCache = new FaceCaptureFrameCache();

            // The options tie the curves to the target's animatable and face capture components
            // with a sampling rate of 60.
            if (!recordingFrameCache.TryPrepareRecordingCurvesCache(new AddCurveToActionOptions
            {
                animatableComponent = liveTargetReference.component.entity.GetComponent<AnimatableComponent>(),
                liveAction = this,
                recordingAction = recordingAction,
                component = liveTargetReference.component.entity.GetComponent<FaceCaptureComponent>(),
                samplingRate = 60,
            }))
            {
                // Re-enters frameCacheSync, which the re-entrant lock allows. It clears
                // recordingAction so the failed cache is not reported as ready.
                FreeRecordingFrameCache();
            }
        }

        public override void InitializeConstraints(string animatableKey, BaseLiveInputComponent liveInputComponent, List<object> bundledCommands)
        {
            // Added with default settings; its component references are filled in later by
            // CheckConstraintsOnPair.
            var constraint = new FaceCaptureConstraint() { };
            AddConstraint(constraint);

            // Appends the "#Add" property path and then the constraint array, so the two entries
            // form one command.
            if (bundledCommands != null)
            {
                bundledCommands.Add(ExposedPropertyFactory.BuildUniquePropertyTargetPath(this, "constraints", "containers") + "#Add");
                bundledCommands.Add(new FaceCaptureConstraint[] { constraint });
            }
        }

        public override void CheckConstraintsOnPair(string animatableKey,
            string animatableKey2, BaseClip clip, 
            BaseLiveInputComponent liveInputComponent, NewtonComponent newtonComponent, 
            List<object> bundledCommands)
        {
            // The animatable component comes from the live input component's entity, and its path
            // later locates the face source.
            var constraint = FindConstraint(x => (x is FaceCaptureConstraint)) as FaceCaptureConstraint;
            var animatableComponent = liveInputComponent.entity.GetComponent<AnimatableComponent>();

            if (constraint == null)
                throw new PairInputDeviceException("face input constraint is not found");

            // Each bundled call below sets one field of one constraint reference in this layer:
            // the key and the path for the constrained component, then the same two for the face
            // source.
            var layer = clip.GetFirstLayerUsingAction(this);
            
            BundleCommandsHelper.TrySetAndBundleConstraintValue(
                    clip, layer, this, constraint, nameof(FaceCaptureConstraint.constrainedComponent),
                    nameof(IConstraintComponentReference.animatableKey), MAIN_TARGET_REFERENCE_KEY, bundledCommands);
            BundleCommandsHelper.TrySetAndBundleConstraintValue(
                    clip, layer, this, constraint, nameof(FaceCaptureConstraint.constrainedComponent),
                    nameof(IConstraintComponentReference.componentPath), newtonComponent.animatableComponent.GetPathForComponent(newtonComponent), bundledCommands);

            BundleCommandsHelper.TrySetAndBundleConstraintValue(
                    clip, layer, this, constraint, nameof(FaceCaptureConstraint.faceCaptureSource),
                    nameof(IConstraintComponentReference.animatableKey), animatableKey, bundledCommands);
            BundleCommandsHelper.TrySetAndBundleConstraintValue(
                    clip, layer, this, constraint, nameof(FaceCaptureConstraint.faceCaptureSource),
                    nameof(IConstraintComponentReference.componentPath), animatableComponent.GetPathForComponent(liveInputComponent), bundledCommands);

            // Also writes the same values straight onto the constraint, so this action is updated
            // no matter what the bundle helper changed.
            constraint.constrainedComponent.SetPath(MAIN_TARGET_REFERENCE_KEY, newtonComponent.animatableComponent.GetPathForComponent(newtonComponent));
            constraint.faceCaptureSource.SetPath(animatableKey, animatableComponent.GetPathForComponent(liveInputComponent));

            // bundle required reference add when not existing..
            if (FindReference(animatableKey) == null)
            {
                var animatableRefKey = AddReference(animatableKey, animatableComponent);
                bundledCommands.Add(ExposedPropertyFactory.BuildUniquePropertyTargetPath(this, "animatables") + "#Add");
                bundledCommands.Add(new AnimatableReferenceKey[] { animatableRefKey });
            }
        }

        public override void Dispose()
        {

        }
    }
}

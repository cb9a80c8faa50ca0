/*
 * Live action for skeletal body capture whose recorded data is assigned directly, as
 * HasDirectDataAssignment reports. PrepareRecordingFrameCacheInternal builds the recording action
 * and a SkeletalFrameCache sampling at 50, and ApplyRecordedActionIntoANewLayerAction later reads
 * that cache to add foot-contact shortcuts and locomotion and toe-bend constraints to the new
 * layer. InitializeConstraints creates seven constraints in a fixed order, and
 * CheckConstraintsOnPair later fetches each by type and points it at a sensor entity, keyed by
 * animatableKey, and at an avatar under MAIN_TARGET_REFERENCE_KEY. Every constraint change is also
 * appended to bundledCommands as a target-path string followed by its value.
 */
using Entities.Animation.Actions.LiveFrameCache;
using Entities.Animation.Constraints;
using Entities.Animation.Layers;
using Entities.Components;
using Entities.Components.Animation;
using Entities.Components.LiveInput;
using Entities.ExposedDetails;
using Entities.Persistence;
using MessagePack;
using Serilog;
using System.Collections.Generic;
using EntityTypes;

namespace Entities.Animation.Actions.LiveActions
{
    [MessagePackObject()]
    public class SkeletalLiveAction : BodyCaptureLiveAction
    {
        [IgnoreMember]
        public override bool HasDirectDataAssignment
        {
            get { return true; }
        }

        public SkeletalLiveAction(string name, string deviceID, int pluginID) : base(name,deviceID, pluginID)
        {
        }

        protected override void PrepareRecordingFrameCacheInternal()
        {
            CreateRecordingAction();
            // Registers the "Skeletal" reference on the freshly created recording action before
            // the cache is built against it.
            recordingAction.AddReference("Skeletal");

            recordingFrameCache = new SkeletalFrameCache();

            // The animatable and skeletal input components are both taken from the entity of the
            // live target reference; curves are sampled at 50.
            AddCurveToActionOptions options = new AddCurveToActionOptions()
            {
                animatableComponent = liveTargetReference.component.entity.GetComponent<AnimatableComponent>(),
                liveAction = this,
                recordingAction = recordingAction,
                component = liveTargetReference.component.entity.GetComponent<SkeletalLiveInputComponent>(),
                samplingRate = 50
            };

            // On a failed preparation the cache is freed, so no partly prepared cache stays
            // attached.
            if (!recordingFrameCache.TryPrepareRecordingCurvesCache(options)) FreeRecordingFrameCache();
        }

        /// <summary>
        /// Calls the base first, then relies on recordingFrameCache still being the
        /// SkeletalFrameCache built during preparation, since its foot-contact paths are read
        /// below.
        /// </summary>
        public override void ApplyRecordedActionIntoANewLayerAction(ActorClip actorClip, BaseTimeActionLayer layer, TimeAction newLayerAction, TimeLong recordingLength)
        {
            base.ApplyRecordedActionIntoANewLayerAction(actorClip, layer, newLayerAction, recordingLength);

            SkeletalFrameCache frameCache = recordingFrameCache as SkeletalFrameCache;

            // Any existing shortcuts are replaced by the two foot-contact curves, both addressed
            // through liveTargetReferenceKey.
            layer.curveShortcuts.Clear();
            layer.curveShortcuts.Add(new CurveReference("Left Foot", liveTargetReferenceKey, frameCache.leftFootContactPath, 0xBBFF0000u));
            layer.curveShortcuts.Add(new CurveReference("Right Foot", liveTargetReferenceKey, frameCache.rightFootContactPath, 0xBB00FF00u));

            // The layer's animatables must contain a reference keyed MAIN_TARGET_REFERENCE_KEY;
            // Find returns null otherwise and the next line dereferences it.
            AnimatableReference syncingReference = ((List<AnimatableReference>)layer.animatables).Find((a) => { return a.key == MAIN_TARGET_REFERENCE_KEY; });

            // In the layer the locomotion constraint is added only if missing, is not applied
            // immediately and has zero enforcement, unlike the live action's own copy created with
            // ApplyInLayerImmediately = true.
            LocomotionLegacyConstraint locoConstraint = layer.AddConstraintIfNotExist<LocomotionLegacyConstraint>(syncingReference.target.component.entity);
            locoConstraint.ApplyInLayerImmediately = false;
            locoConstraint.enforcement = 0f;

            // AddConstraintIfNotExist keeps repeated calls from stacking toe-bend constraints.
            layer.AddConstraintIfNotExist<ToeBendConstraint>(syncingReference.target.component.entity);
        }
        

        /// <summary>
        /// Creates the action's constraint set on the sensor entity that owns the live input
        /// component; bundledCommands may be null, in which case nothing is recorded.
        /// </summary>
        public override void InitializeConstraints(string animatableKey, BaseLiveInputComponent liveInputComponent, [BundleCommandsEditor] List<object> bundledCommands)
        {
            AnimatableComponent ownerComp = liveInputComponent.entity.GetComponent<AnimatableComponent>();
            HumanoidComponent bodyComponent = liveInputComponent.entity.GetComponent<HumanoidComponent>();

            // The sensor's animatable is referenced under animatableKey only once; a new reference
            // is recorded as an "#Add" command on "animatables" followed by a one-element array.
            if (FindReference(animatableKey) == null)
            {
                AnimatableReferenceKey liveRef = AddReference(animatableKey, ownerComp);
                if (bundledCommands != null)
                {
                    bundledCommands.Add(ExposedPropertyFactory.BuildUniquePropertyTargetPath(this, "animatables") + "#Add");
                    bundledCommands.Add(new AnimatableReferenceKey[] { liveRef });
                }
            }

            // Binds the constraint's component reference to the sensor's humanoid and its skeletal
            // source to the live input component, both resolved through the sensor's
            // AnimatableComponent and the same animatableKey.
            SkeletalLiveInputConstraint skeletalLiveInputConstraint = new SkeletalLiveInputConstraint();
            skeletalLiveInputConstraint.SetComponentReference(ownerComp.GetPathForComponent(bodyComponent), animatableKey);
    
            skeletalLiveInputConstraint.skeletalSource.SetPath(animatableKey, ownerComp.GetPathForComponent(liveInputComponent));
            
            AddConstraint(skeletalLiveInputConstraint);
            

            // Retargeting, conform, locomotion, treadmill, toe-bend and root-tracker constraints
            // start with defaults here; CheckConstraintsOnPair later points them at their
            // components.
            HumanoidRetargetingConstraint retargetingConstraint = new HumanoidRetargetingConstraint();

            AddConstraint(retargetingConstraint);

            ConformActorProfileConstraint conformConstraint = new ConformActorProfileConstraint();
            AddConstraint(conformConstraint);


            LocomotionLegacyConstraint locoConstraint = new LocomotionLegacyConstraint();
            locoConstraint.ApplyInLayerImmediately = true;
            AddConstraint(locoConstraint);


            TreadmillConstraint treadmillConstraint = new TreadmillConstraint();
            // The treadmill constraint is added switched off.
            treadmillConstraint.isConstraintActive = false;
            AddConstraint(treadmillConstraint);

            ToeBendConstraint toeBendConstraint = new ToeBendConstraint();
            AddConstraint(toeBendConstraint);

            RootTrackerConstraint rootTrackerConstraint = new RootTrackerConstraint();
            AddConstraint(rootTrackerConstraint);

            // One "#Add" path on constraints/containers is repeated before each single-element
            // array, in the same order the constraints were added above.
            if (bundledCommands != null)
            {
                string pathAdd = ExposedPropertyFactory.BuildUniquePropertyTargetPath(this, "constraints", "containers") + "#Add";

                bundledCommands.AddRange(new object[] {
                                                                            pathAdd, new SkeletalLiveInputConstraint[]{ skeletalLiveInputConstraint },
                                                                            pathAdd, new HumanoidRetargetingConstraint[]{ retargetingConstraint },
                                                                            pathAdd, new ConformActorProfileConstraint[]{ conformConstraint },
                                                                            pathAdd, new LocomotionLegacyConstraint[]{ locoConstraint },
                                                                            pathAdd, new TreadmillConstraint[]{ treadmillConstraint },
                                                                            pathAdd, new ToeBendConstraint[]{ toeBendConstraint },
                                                                            pathAdd, new RootTrackerConstraint[]{ rootTrackerConstraint }
                                                                          });
            }
        }

        /// <summary>
        /// Re-points the existing constraints at a sensor entity (animatableKey) and an avatar
        /// described by newtonComponent. Unlike InitializeConstraints, bundledCommands is used
        /// without a null check, so it must be non-null whenever the reference is missing.
        /// </summary>
        public override void CheckConstraintsOnPair(string animatableKey, string animatableKey2, BaseClip clip, BaseLiveInputComponent liveInputComponent, NewtonComponent newtonComponent, [BundleCommandsEditor] List<object> bundledCommands)
        {
            AnimatableComponent ownerComp = liveInputComponent.entity.GetComponent<AnimatableComponent>();
            // The layer is the first in the clip that uses this action and is handed to every
            // bundle call below.
            BaseLayer layer = clip.GetFirstLayerUsingAction(this);
            HumanoidComponent bodyComponent_Sensor = liveInputComponent.entity.GetComponent<HumanoidComponent>();
            HumanoidComponent bodyComponent_Avatar = newtonComponent.humanoidComponent;

            if (FindReference(animatableKey) == null)
            {
                AnimatableReferenceKey liveRef = AddReference(animatableKey, ownerComp);
                bundledCommands.Add(ExposedPropertyFactory.BuildUniquePropertyTargetPath(this, "animatables") + "#Add");
                bundledCommands.Add(new AnimatableReferenceKey[] { liveRef });
            }

            #region skeletal-live-input-constraint
            // Each section fetches the first constraint of its type, as created by
            // InitializeConstraints; each field is first set through BundleCommandsHelper with its
            // property path, then the same values are assigned directly on the constraint object.
            SkeletalLiveInputConstraint skeletalLiveInputConstraint = (SkeletalLiveInputConstraint)GetFirstConstraintByType(typeof(SkeletalLiveInputConstraint));

            BundleCommandsHelper.TrySetAndBundleConstraintValue(clip, layer, this, skeletalLiveInputConstraint, $"constrainedComponent", "animatableKey", animatableKey, bundledCommands);
            BundleCommandsHelper.TrySetAndBundleConstraintValue(clip, layer, this, skeletalLiveInputConstraint, $"constrainedComponent", "componentPath", ownerComp.GetPathForComponent(bodyComponent_Sensor), bundledCommands);

            BundleCommandsHelper.TrySetAndBundleConstraintValue(clip, layer, this, skeletalLiveInputConstraint, $"skeletalSource", "animatableKey", animatableKey, bundledCommands);
            BundleCommandsHelper.TrySetAndBundleConstraintValue(clip, layer, this, skeletalLiveInputConstraint, $"skeletalSource", "componentPath", ownerComp.GetPathForComponent(liveInputComponent), bundledCommands);

            skeletalLiveInputConstraint.SetComponentReference(ownerComp.GetPathForComponent(bodyComponent_Sensor), animatableKey);
            skeletalLiveInputConstraint.skeletalSource.SetPath(animatableKey, ownerComp.GetPathForComponent(liveInputComponent));
            #endregion //skeletal-live-input-constraint

            #region retargeting
            // Retargeting maps the sensor's humanoid (source, animatableKey) onto the avatar's
            // humanoid (constrained, MAIN_TARGET_REFERENCE_KEY); the avatar path is resolved
            // through the newton component's own AnimatableComponent.
            HumanoidRetargetingConstraint retargetingConstraint = (HumanoidRetargetingConstraint)GetFirstConstraintByType(typeof(HumanoidRetargetingConstraint));

            BundleCommandsHelper.TrySetAndBundleConstraintValue(clip, layer, this, retargetingConstraint, $"constrainedComponent", "animatableKey", MAIN_TARGET_REFERENCE_KEY, bundledCommands);
            BundleCommandsHelper.TrySetAndBundleConstraintValue(clip, layer, this, retargetingConstraint, $"constrainedComponent", "componentPath", newtonComponent.animatableComponent.GetPathForComponent(bodyComponent_Avatar), bundledCommands);

            BundleCommandsHelper.TrySetAndBundleConstraintValue(clip, layer, this, retargetingConstraint, $"sourceComponent", "animatableKey", animatableKey, bundledCommands);
            BundleCommandsHelper.TrySetAndBundleConstraintValue(clip, layer, this, retargetingConstraint, $"sourceComponent", "componentPath", ownerComp.GetPathForComponent(bodyComponent_Sensor), bundledCommands);

            retargetingConstraint.constrainedComponent.SetPath(MAIN_TARGET_REFERENCE_KEY, newtonComponent.animatableComponent.GetPathForComponent(bodyComponent_Avatar));
            retargetingConstraint.sourceComponent.SetPath(animatableKey, ownerComp.GetPathForComponent(bodyComponent_Sensor));
            #endregion //retargeting

            #region conformActorConstraint
            // The conform constraint targets the avatar's actor profile component, using the
            // sensor humanoid as source.
            string actorProfilePathTarget = newtonComponent.animatableComponent.GetPathForComponent(newtonComponent.actorProfileComponent);

            ConformActorProfileConstraint conformConstraint = (ConformActorProfileConstraint)GetFirstConstraintByType(typeof(ConformActorProfileConstraint));

            BundleCommandsHelper.TrySetAndBundleConstraintValue(clip, layer, this, conformConstraint, $"constrainedComponent", "animatableKey", MAIN_TARGET_REFERENCE_KEY, bundledCommands);
            BundleCommandsHelper.TrySetAndBundleConstraintValue(clip, layer, this, conformConstraint, $"constrainedComponent", "componentPath", actorProfilePathTarget, bundledCommands);

            BundleCommandsHelper.TrySetAndBundleConstraintValue(clip, layer, this, conformConstraint, $"sourceComponent", "animatableKey", animatableKey, bundledCommands);
            BundleCommandsHelper.TrySetAndBundleConstraintValue(clip, layer, this, conformConstraint, $"sourceComponent", "componentPath", ownerComp.GetPathForComponent(bodyComponent_Sensor), bundledCommands);

            conformConstraint.constrainedComponent.SetPath(MAIN_TARGET_REFERENCE_KEY, actorProfilePathTarget);
            conformConstraint.sourceComponent.SetPath(animatableKey, ownerComp.GetPathForComponent(bodyComponent_Sensor));
            #endregion //conformActorConstraint

            #region locomotion
            // Locomotion constrains the avatar's humanoid and has no source side.
            string bodyPathTarget = newtonComponent.animatableComponent.GetPathForComponent(newtonComponent.humanoidComponent);

            LocomotionLegacyConstraint locoConstraint = (LocomotionLegacyConstraint)GetFirstConstraintByType(typeof(LocomotionLegacyConstraint));

            BundleCommandsHelper.TrySetAndBundleConstraintValue(clip, layer, this, locoConstraint, $"constrainedComponent", "animatableKey", MAIN_TARGET_REFERENCE_KEY, bundledCommands);
            BundleCommandsHelper.TrySetAndBundleConstraintValue(clip, layer, this, locoConstraint, $"constrainedComponent", "componentPath", bodyPathTarget, bundledCommands);

            locoConstraint.SetComponentReference(bodyPathTarget, MAIN_TARGET_REFERENCE_KEY);
            #endregion //locomotion

            #region treadmill
            // Treadmill, toe-bend and root-tracker constraints all target the newton component
            // itself under MAIN_TARGET_REFERENCE_KEY.
            string newtonPath = newtonComponent.animatableComponent.GetPathForComponent(newtonComponent);

            TreadmillConstraint treadmillConstraint = (TreadmillConstraint)GetFirstConstraintByType(typeof(TreadmillConstraint));

            BundleCommandsHelper.TrySetAndBundleConstraintValue(clip, layer, this, treadmillConstraint, $"constrainedComponent", "animatableKey", MAIN_TARGET_REFERENCE_KEY, bundledCommands);
            BundleCommandsHelper.TrySetAndBundleConstraintValue(clip, layer, this, treadmillConstraint, $"constrainedComponent", "componentPath", newtonPath, bundledCommands);

            treadmillConstraint.SetComponentReference(newtonPath, MAIN_TARGET_REFERENCE_KEY);
            #endregion //treadmill

            #region toeBend
            ToeBendConstraint toeBendConstraint = (ToeBendConstraint)GetFirstConstraintByType(typeof(ToeBendConstraint));

            BundleCommandsHelper.TrySetAndBundleConstraintValue(clip, layer, this, toeBendConstraint, $"constrainedComponent", "animatableKey", MAIN_TARGET_REFERENCE_KEY, bundledCommands);
            BundleCommandsHelper.TrySetAndBundleConstraintValue(clip, layer, this, toeBendConstraint, $"constrainedComponent", "componentPath", newtonPath, bundledCommands);

            toeBendConstraint. SetComponentReference(newtonPath, MAIN_TARGET_REFERENCE_KEY);
            #endregion //toeBend

            #region rootTracker
            RootTrackerConstraint rootTrackerConstraint = (RootTrackerConstraint)GetFirstConstraintByType(typeof(RootTrackerConstraint));

            BundleCommandsHelper.TrySetAndBundleConstraintValue(clip, layer, this, rootTrackerConstraint, $"constrainedComponent", "animatableKey", MAIN_TARGET_REFERENCE_KEY, bundledCommands);
            BundleCommandsHelper.TrySetAndBundleConstraintValue(clip, layer, this, rootTrackerConstraint, $"constrainedComponent", "componentPath", newtonPath, bundledCommands);

            rootTrackerConstraint.SetComponentReference(newtonPath, MAIN_TARGET_REFERENCE_KEY);

            BundleCommandsHelper.TrySetAndBundleConstraintValue(clip, layer, this, rootTrackerConstraint, $"trackerSource", "animatableKey", animatableKey, bundledCommands);
            // The tracker source path comes from the static per-type lookup for TrackerComponent
            // rather than from the sensor's AnimatableComponent, and is keyed by animatableKey.
            BundleCommandsHelper.TrySetAndBundleConstraintValue(clip, layer, this, rootTrackerConstraint, $"trackerSource", "componentPath", AnimatableComponent.GetPathForComponentOfType(typeof(TrackerComponent)), bundledCommands);

            rootTrackerConstraint.trackerSource.SetPath(animatableKey, AnimatableComponent.GetPathForComponentOfType(typeof(TrackerComponent)));

            #endregion //rootTracker
        }

        /// <summary>
        /// No resources are released here.
        /// </summary>
        public override void Dispose()
        {
        }
    }
}

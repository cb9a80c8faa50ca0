/*
 * Replays a clip's locomotion layer through a second actor's NewtonComponent and forwards each
 * phase of the base post-process pass to that actor's locomotion component. The constructor
 * resolves three things: the source actor from the parent clip, the device animatable and the
 * second actor. If any is missing it marks the layer NotReady. Otherwise it copies the foot IK
 * filter and bone lengths across, and it turns off partial processing when the tracker-confidence
 * base curve holds data. It also subscribes to the source profile's skeleton event so later
 * profile changes reach the second actor; ClearActorClipReferences removes that handler.
 * UpdatePostProcessWorld resyncs calibration, lengths and snap settings, then resets the second
 * actor to the origin.
 */
using System;
using System.Numerics;
using EntityTypes;
using Entities.Components;
using Entities.Components.Locomotion;
using Entities.Components.LiveInput;
using Entities.Animation.Constraints;
using Entities.Animation.AnimatablePaths;
using Entities.Animation.AnimXCurves;
using Entities.Animation.Layers;
using Entities.Animation.Layers.PostProcess;
using Serilog;
using Quaternion = System.Numerics.Quaternion;
using Vector3 = System.Numerics.Vector3;

using Animatables = System.Collections.Generic.List<Entities.Animation.AnimatableReference>;

namespace Entities.Animation.Layers.PostProcess
{
    public class PostProcessLocomotionLayer : BasePostProcessLocomotionLayer<SensorBodyModelRuntimeData>
    {
        private NewtonComponent _postNewton = null;
        private ILocomotionEngine<SensorBodyModelRuntimeData> _engine;

        public ActorClip actorClip => animationClip as ActorClip;

        public override string FriendlyName => "Post Process Locomotion for " + locomotionLayer?.FriendlyName;
        /// <summary>
        /// Starting from a control point is allowed only when RequirePlayback is true.
        /// </summary>
        protected override bool canStartPostProcessFromControlPoint => RequirePlayback;

        [Obsolete]
        internal static bool VerifyClipLocomotionLayer(ActorClip parentClip)
        {
            var smartsuitProLayer = parentClip.GetSmartsuitProLayer();
            return smartsuitProLayer != null;
        }

        public PostProcessLocomotionLayer(ILogger logger, IPostProcessable constraint, ActorClip parentClip, BaseLayer layer, SensorBodyModelRuntimeData initalruntimedata) : base(logger, constraint, parentClip, layer, initalruntimedata)
        {
            // Each failed lookup logs a warning, marks the layer NotReady and returns, so the
            // later steps that dereference _postNewton never run with it null.
            if (!parentClip.TryGetMainTargetEntityComponent<NewtonComponent>(out var sourceNewton))
            {
                logger.Warning("[{FriendlyName}] parent clip has no newton actor", GetFriendlyName());
                SetStatus(ProcessStatus.NotReady);
                return;
            }
            
            // The device animatable is found by its key among the locomotion layer's animatables;
            // the result is null when no such entry exists.
            var deviceAnimatable = ((Animatables)locomotionLayer.animatables).Find(e => e.key == "SmartSuitPro")?.target.component;
            
            if (deviceAnimatable == null)
            {
                logger.Warning("[{FriendlyName}] parent clip has no live device entities", GetFriendlyName());
                SetStatus(ProcessStatus.NotReady);
                return;
            }

            if (!((Animatables)animatables)[0].TryGetTargetEntityComponentWithInterface<NewtonComponent>(out _postNewton))
            {
                logger.Warning("[{FriendlyName}] animatable reference has no newton actor", GetFriendlyName());
                SetStatus(ProcessStatus.NotReady);
                return;
            }

            // Engine is null when the second actor has no locomotion component.
            _engine = _postNewton.locomotionComponent?.Engine;

            // transfer feet settings
            if (TryGetTargetLocomotionComponent(out var personLocomotion))
            {
                // Runs only when a locomotion component exists: the source's filter setting is
                // copied and the second actor is moved to the origin.
                personLocomotion.Foot_IK_Filter = sourceNewton.locomotionComponent.Foot_IK_Filter;

                _postNewton.entity.transform.position = Vector3.Zero;
            }

            if (deviceAnimatable != null)
            {
                AnimatablePath trackerConfidencePath = _postNewton.animatableComponent.GetPathForAnimationAttributeInComponentByPropertyName(personLocomotion, "TrackerConfidence");
                // The base curve key joins the first animatable's key and the path text with "|".
                var baseCurve = layer.action.baseFCurves.GetBaseCurve(((Animatables)animatables)[0].key + "|" + trackerConfidencePath);

                if (baseCurve != null)
                {
                    // More than one key, or a single key that evaluates to a float above zero at
                    // time zero, counts as tracker data; e.g. one key of 0 keeps partial
                    // processing on, while one key of 0.5 turns it off.
                    if (baseCurve.keyCount > 1 || baseCurve.Evaluate(Time.zero) is float blend && blend > 0)
                    {
                        _SupportControlPoint = false;
                        logger.Information("Locomotion Layer contains potent Tracker Data, partial Post Processing is disabled.");
                    }
                }

                if (_SupportControlPoint)
                {
                    logger.Information("Locomotion supports partial Post Processing.");
                }
            }

            // when live input is available, adjust to user model
            if (sourceNewton.actorProfileComponent != null)
            {
                // Lengths are copied once now and again on every later profile event; the handler
                // stays attached until ClearActorClipReferences runs.
                sourceNewton.actorProfileComponent.CopyLengthsToNewton(_postNewton);

                // avatar changed
                sourceNewton.actorProfileComponent.onApplyProfileToSkeleton += OnPairedNewtonApplyProfileToSkeletonEvent;
            }
        }

        public void ClearActorClipReferences()
        {
            // The source actor is reached through the clip, so the handler must be removed before
            // the clip reference is cleared below; once it is cleared, a second call returns
            // early.
            var sourceNewton = actorClip?.GetMainTargetNewton();
            if (sourceNewton == null)
                return;

            if (sourceNewton.actorProfileComponent != null)
            {
                sourceNewton.actorProfileComponent.onApplyProfileToSkeleton -= OnPairedNewtonApplyProfileToSkeletonEvent;
            }

            animationClip = null;
        }

        private void OnPairedNewtonApplyProfileToSkeletonEvent(object sender, Entity e)
        {
            // The sender is cast directly, so the event must come from an ActorProfileComponent.
            ActorProfileComponent profile = (ActorProfileComponent)sender;

            //Touch the post newton
            if (profile != null && _postNewton != null)
            {
                profile.CopyLengthsToNewton(_postNewton);
            }
        }

        protected override void UpdatePostProcessWorld()
        {
            var sourceNewton = actorClip?.GetMainTargetNewton();

            // source newton null? no problem then
            if (sourceNewton == null)
            {
                return;
            }
            // The profile is read from the entity here. When one is present, calibration
            // transforms are applied before the lengths are copied.
            var profile = sourceNewton.entity.GetComponent<ActorProfileComponent>();
            if (profile != null)
            {
                sourceNewton.ApplyCalibrationTransforms(_postNewton);
                profile.CopyLengthsToNewton(_postNewton);
            }

            _postNewton.locomotionComponent.SnapSpacing = sourceNewton.locomotionComponent.SnapSpacing;
            _postNewton.locomotionComponent.UseSnapSpacing = sourceNewton.locomotionComponent.UseSnapSpacing;

            // Resetting position and rotation after the copies gives every run the same
            // world-space starting placement.
            _postNewton.entity.transform.position = Vector3.Zero;
            _postNewton.entity.transform.rotation = Quaternion.Identity;
        }

        public void SetFootIKFilter(bool enabled)
        {
            if (TryGetTargetLocomotionComponent(out var personLocomotion))
            {
                personLocomotion.Foot_IK_Filter = enabled;
            }
        }

        /// <summary>
        /// Reads _postNewton directly, so it needs a constructor that got past the second-actor
        /// lookup.
        /// </summary>
        public bool TryGetTargetLocomotionComponent(out LocomotionComponent locomotionComponent)
        {
            locomotionComponent = _postNewton.locomotionComponent;

            return locomotionComponent != null;
        }

        protected override void OnStartPostProcess(int startFrame, int totalFrames, TimeLong time, BaseRuntimeData runtimeData)
        {
            if (locomotionLayer == null) return;

            if (!TryGetTargetLocomotionComponent(out var locomotionComponent)) return;

            // The device component comes through the same animatable key as in the constructor and
            // is passed on with the locomotion layer's time action and a zero origin.
            var smartsuitPro = GetAnimatableTarget("SmartSuitPro").target.component.entity.GetComponent<SmartsuitProComponent>();

            locomotionComponent.OnStartPostProcess(startFrame, totalFrames, runtimeData as SensorBodyModelRuntimeData, locomotionLayer.timeAction, Vector3.Zero, _postProcessable, smartsuitPro);
        }

        protected override void OnPostProcessFrame(int currentFrame, TimeLong time, TimeFrameRate postProcessRate)
        {
            if (locomotionLayer == null) return;

            if (!TryGetTargetLocomotionComponent(out var locomotionComponent)) return;

            locomotionComponent.OnFrame(time, currentFrame);
        }

        protected override void OnEndPostProcess(bool isCompleted)
        {
            if (locomotionLayer == null) return;

            if (!TryGetTargetLocomotionComponent(out var locomotionComponent)) return;

            // The post-processable is treated as a LocomotionConstraint; its _locomotionPost is
            // passed on with the locomotion layer's time action and typedAction.
            var post = (_postProcessable as LocomotionConstraint)._locomotionPost;

            locomotionComponent.OnEndPostProcess(locomotionLayer.timeAction, typedAction, isCompleted, post);
        }

        /// <summary>
        /// Returns null when there is no locomotion component; otherwise the component captures its
        /// state at the given action time.
        /// </summary>
        protected override SensorBodyModelRuntimeData StoreSimulationState(TimeLong actionTime)
        {
            if (!TryGetTargetLocomotionComponent(out var locomotionComponent)) return null;

            return locomotionComponent.StoreSimulationState(actionTime);
        }

        /// <summary>
        /// Like the other hooks, the interruption is forwarded only when both the locomotion layer
        /// and the component exist.
        /// </summary>
        protected override void OnPostProcessInterupt()
        {
            if (locomotionLayer == null) return;

            if (!TryGetTargetLocomotionComponent(out var locomotionComponent)) return;

            locomotionComponent.OnPostProcessInterrupted();
        }
    }
}

/*
 * Extension and static helpers that inspect and toggle the filter layers and constraints of an
 * actor clip. Query methods check which layers a clip has and gather locomotion, elevation,
 * treadmill and toe-bend state. The Request and Set methods send changes through IStudioScene
 * rather than editing the clip directly. Locomotion code looks for three constraint kinds in a
 * fixed priority order, and both reading and writing use that same order.
 */
using System;
using Entities.Animation;
using Entities.Animation.Constraints;
using Entities.Animation.Layers;
using Entities.Components;
using Entities.Helper;
using Jalvorix.Configuration;
using Serilog;

namespace StudioRuntimes.Utilities
{
    public static class LacsFilterHelper
    {
        /// <summary>
        /// A clip has filters if any of its body, hands or face layers exists.
        /// </summary>
        public static bool HasFilters(this IActorClip actorClip)
        {
            return HasBodyFilters(actorClip) || HasHandsFilters(actorClip) || HasFaceFilters(actorClip);
        }

        public static bool HasBodyFilters(this IActorClip actorClip)
        {
            return actorClip.GetBodyLayer() is not null;
        }

        /// <summary>
        /// Hand layers count only on live clips; a non-live clip with hand layers reports false.
        /// </summary>
        public static bool HasHandsFilters(this IActorClip actorClip)
        {
            return actorClip.IsLiveClip() && (actorClip.GetLeftHandLayer() is not null || actorClip.GetRightHandLayer() is not null);
        }

        public static bool HasFaceFilters(this IActorClip actorClip)
        {
            return actorClip.GetFaceLayer() is not null;
        }

        public static bool IsLiveClip(this IActorClip actorClip)
        {
            return actorClip is LiveActorClip;
        }

        /// <summary>
        /// A snapshot of locomotion-related UI state: Available fields say whether a control
        /// applies, and Enabled fields give its current value.
        /// </summary>
        public struct LocomotionData
        {
            public bool IsLegacyLocomotionEngineAvailable;
            public bool LegacyLocomotionEngine;

            public bool IsLocomotionEnabled;
            public bool IsLocomotionAvailable;

            public bool CanAccessElevationTracking;
            public bool IsElevationTrackingEnabled;
            public bool IsElevationTrackingAvailable;
            public float StepHeight;

            public bool IsKneePopFilterAvailable;
            public bool IsKneePopFilterEnabled;
        }

        /// <summary>
        /// Throws when the clip has no body layer, or when the body layer has none of the three
        /// locomotion constraint kinds. Locomotion can only be offered on clips that are neither
        /// live nor have a CoilPro layer.
        /// </summary>
        public static LocomotionData GetLocomotionData(this IActorClip actorClip)
        {
            var bodyLayer = actorClip.GetBodyLayer();

            if (bodyLayer is null)
                throw new InvalidOperationException("ActorClip does not have a body layer");

            var hasCoilProLayer = actorClip.HasCoilProLayer();
            var isLiveClip = actorClip.IsLiveClip();

            var locomotionData = new LocomotionData
            {
                IsLocomotionAvailable = !isLiveClip && !hasCoilProLayer,
                IsLocomotionEnabled = BaseLayerHelper.IsLocomotionActive(bodyLayer),
                IsLegacyLocomotionEngineAvailable = false
            };

            // The full locomotion constraint takes priority over the legacy constraint, which
            // takes priority over the foot kinematic constraint; only the first match is used.
            if (BaseLayerHelper.IsLocomotionConstraintAvailable(bodyLayer, out var locomotionConstraint))
            {
                locomotionData.IsKneePopFilterAvailable = !isLiveClip;
                locomotionData.IsKneePopFilterEnabled = locomotionConstraint.useTwistNPopSmoothing;
                locomotionData.IsElevationTrackingAvailable = true;
                locomotionData.IsLegacyLocomotionEngineAvailable = true;
                // EngineVersion 1 means the legacy engine, matching
                // RequestSetLegacyLocomotionEngine, which writes 1 for active and 2 otherwise.
                locomotionData.LegacyLocomotionEngine = locomotionConstraint.EngineVersion == 1;
            }
            else if (BaseLayerHelper.IsLocomotionLegacyConstraintAvailable(bodyLayer, out _))
            {
                // In this branch and the next, the legacy-engine fields keep the false from the
                // initializer and the struct default.
                locomotionData.IsKneePopFilterAvailable = false;
                locomotionData.IsKneePopFilterEnabled = false;
                locomotionData.IsElevationTrackingAvailable = false;
            }
            else if (BaseLayerHelper.IsFootKinematicConstraintAvailable(bodyLayer, out _))
            {
                locomotionData.IsKneePopFilterAvailable = false;
                locomotionData.IsKneePopFilterEnabled = false;
                locomotionData.IsElevationTrackingAvailable = false;
            }
            else
            {
                throw new InvalidOperationException($"There is no Locomotion constraint available in {bodyLayer}");
            }

            // These three are set for every branch, so CanAccessElevationTracking and
            // IsElevationTrackingEnabled can be true even when IsElevationTrackingAvailable is
            // false.
            locomotionData.CanAccessElevationTracking = actorClip.IsSnapspacingAllowed();
            locomotionData.IsElevationTrackingEnabled = actorClip.TryGetIsSnapSpaceActive(out var elevationActive) && elevationActive;
            // When the clip has no stored snap space value, the step height falls back to 0.2.
            locomotionData.StepHeight = actorClip.TryGetSnapSpaceValue(out var stepHeight) ? stepHeight : 0.2f;

            return locomotionData;
        }

        /// <summary>
        /// Uses the same priority order as GetLocomotionData, so it toggles the constraint that
        /// data described. Exceptions are not caught here, unlike SetConstraint.
        /// </summary>
        public static void RequestSetLocomotionFilter(IStudioScene activeScene, IActorClip actorClip, bool enableFilter)
        {
            var bodyLayer = actorClip.GetBodyLayer();

            if (BaseLayerHelper.IsLocomotionConstraintAvailable(bodyLayer, out var locomotionConstraint))
            {
                activeScene.SetActiveConstraint(actorClip, enableFilter, locomotionConstraint.GetType());
            }
            else if (BaseLayerHelper.IsLocomotionLegacyConstraintAvailable(bodyLayer, out var locomotionLegacyConstraint))
            {
                activeScene.SetActiveConstraint(actorClip, enableFilter, locomotionLegacyConstraint.GetType());
            }
            else if (BaseLayerHelper.IsFootKinematicConstraintAvailable(bodyLayer, out var footKinematicConstraint))
            {
                activeScene.SetActiveConstraint(actorClip, enableFilter, footKinematicConstraint.GetType());
            }
            else
            {
                throw new InvalidOperationException($"There is no Locomotion constraint available in {bodyLayer}");
            }
        }

        public static void RequestSetLegacyLocomotionEngine(IStudioScene activeScene, IActorClip actorClip, bool active)
        {
            // A clip without a body layer is silently ignored, whereas GetLocomotionData throws in
            // that case.
            if (actorClip.GetBodyLayer() is null)
                return;

            // nameof yields the property name "EngineVersion", which the scene uses to locate the
            // property by name.
            activeScene.SetConstraintProperty(actorClip, typeof(LocomotionConstraint), $"{nameof(LocomotionConstraint.EngineVersion)}", (active ? 1 : 2));
        }

        public static bool TryGetTreadmillConstraintActive(NewtonComponent newtonComponent, out IActorClip clip, out bool isActive)
        {
            // Looks up the treadmill constraint through the component's animatable part and also
            // returns the clip it was found on.
            return newtonComponent.animatableComponent.TryGetConstraintActive(typeof(TreadmillConstraint), out clip, out isActive);
        }

        public static void GetTreadmillConstraintStatus(IActorClip actorClip, out bool isAvailable, out bool isActive)
        {
            var treadmillConstraint = actorClip.GetBodyLayer().action.GetFirstConstraintByType<TreadmillConstraint>();

            isAvailable = treadmillConstraint != null;

            // The feature flag defaults to true; when it is off, CoilPro clips report the
            // treadmill as unavailable.
            var allowCoilProTreadmill = SettingsManager.Current.GetValue("FeatureFlags.AllowCoilProTreadmill", true);

            if (!allowCoilProTreadmill && actorClip.HasCoilProLayer())
            {
                isAvailable = false;
            }

            // isActive is read from the constraint regardless of availability, so it can be true
            // while isAvailable is false.
            isActive = treadmillConstraint?.isConstraintActive ?? false;
        }

        public static void SetTreadmillConstraint(IStudioScene activeScene, IActorClip clip, bool active, ILogger logger)
        {
            SetConstraint(activeScene, clip, active, typeof(TreadmillConstraint), logger);
        }

        public static bool TryGetToeBendConstraintActive(NewtonComponent newtonComponent, out IActorClip clip, out bool isActive)
        {
            return newtonComponent.animatableComponent.TryGetConstraintActive(typeof(ToeBendConstraint), out clip, out isActive);
        }

        public static void GetToeBendConstraintStatus(IActorClip actorClip, out bool isAvailable, out bool isActive)
        {
            // Unlike the treadmill, toe bend has no feature-flag or CoilPro gate; availability
            // depends only on the constraint existing.
            var treadmillConstraint = actorClip.GetBodyLayer().action.GetFirstConstraintByType<ToeBendConstraint>();

            isAvailable = treadmillConstraint != null;
            isActive = treadmillConstraint?.isConstraintActive ?? false;
        }

        public static void SetToeBendConstraint(IStudioScene activeScene, IActorClip clip, bool active, ILogger logger)
        {
            SetConstraint(activeScene, clip, active, typeof(ToeBendConstraint), logger);
        }

        /// <summary>
        /// Failures are logged with the constraint type and clip name and then swallowed, so
        /// callers of the treadmill and toe-bend setters get no error.
        /// </summary>
        private static void SetConstraint(IStudioScene activeScene, IActorClip clip, bool active, Type constraintType, ILogger logger)
        {
            try
            {
                activeScene.SetActiveConstraint(clip, active, constraintType);
            }
            catch (Exception e)
            {
                logger.Error(e, "Failed to set {Type} for {Clip}", constraintType, clip.Name);
            }
        }
    }
}

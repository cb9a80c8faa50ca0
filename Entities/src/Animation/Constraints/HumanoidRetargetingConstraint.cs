/*
 * Retargets a pose from one humanoid rig onto another. Execute resolves the source and constrained
 * HumanoidComponent from the animatables, picks the destination entity's RetargetingConfigurations
 * or the shared default, and hands everything to Run. Run copies bone rotations chain by chain
 * through Retarget, which carries each source bone's turn away from its reference pose onto the
 * destination's reference pose, optionally mirrored, and also places the hips. Afterwards it
 * drives twist bones from measured roll angles, applies the configured neck, shoulder, arm and
 * thumb tweaks, and can re-aim each thumb from hand-relative joint positions. In the optimized
 * flow the root transform stays frozen while cached transforms are refreshed step by step.
 */
using Entities.Abstractions.Helper;
using Entities.Components;
using Entities.Components.Animation;
using Entities.Enumerators;
using Entities.Helper;
using EntityMathematics;
using EntityMathematics.Extensions;
using EntityTypes.Animation;
using EntityTypes.ExposedDetails.Attributes;
using EntityTypes.Color;
using MessagePack;
using Serilog;
using System;
using System.Diagnostics;
using System.Numerics;
using System.Text;
using static Entities.Components.Animation.RetargetedSkinConfigurationsComponent;
using static Entities.Persistence.EntitiesGizmo;
using Debug = Entities.Abstractions.Helper.Logger;

namespace Entities.Animation.Constraints
{
    /// <summary>
    /// In this class only sourceComponent carries a Key; the other members are marked IgnoreMember,
    /// so MessagePack leaves them out of serialized data.
    /// </summary>
    [MessagePackObject]
    public class HumanoidRetargetingConstraint : ComponentConstraint<HumanoidComponent>
    {
        [IgnoreMember, ExposedProperty("Debug Roll Extraction")]
        public static bool showRollDebugInfo = false;

        [IgnoreMember]
        private readonly ILogger _logger;

        /// <summary>
        /// Set by CreateConfiguration and consumed by the next Execute that resolves both
        /// humanoids. A call that returns early because a humanoid is missing leaves it set.
        /// </summary>
        [IgnoreMember]
        private bool _doCreateConfiguration;

        [IgnoreMember]
        public override string FriendlyName
        {
            get => "Humanoid Retargeting";
        }

        /// <summary>
        /// Every index, valid or not, reports HumanoidComponent, since both references of this
        /// constraint point at humanoids.
        /// </summary>
        public override Type GetSourceComponentType(int index)
        {
            return typeof(HumanoidComponent);
        }

        /// <summary>
        /// Static, so all instances share one value. Run folds each call's duration in seconds into
        /// it as a running average.
        /// </summary>
        [IgnoreMember, ExposedProperty("Evaluation Time")]
        public static float EvaluationTime { get; private set; }

        /// <summary>
        /// Reference slot 1; slot 0 is the constrained humanoid, which the base class handles. The
        /// pose is read from this humanoid and written to the constrained one.
        /// </summary>
        [Key("source")]
        [ExposedProperty("Source")]
        public ConstraintComponentReference<HumanoidComponent> sourceComponent { get; set; } = new ConstraintComponentReference<HumanoidComponent>();

        /// <summary>
        /// Two references: the constrained (destination) humanoid at index 0 and sourceComponent at
        /// index 1, matching the switch in SetComponentReference and GetComponentReference.
        /// </summary>
        [IgnoreMember]
        public override int componentCount
        {
            get => 2;
        }

        /// <summary>
        /// Passed to Run as useOptimizedFlow. It is not serialized, so every new instance starts
        /// with it on.
        /// </summary>
        [IgnoreMember, ExposedProperty("Optimized Evaluation")]
        public bool OptimizedEvaluation = true;

        public HumanoidRetargetingConstraint() : base()
        {
            _logger = Debug.GetLogger<HumanoidRetargetingConstraint>();
        }

        /// <summary>
        /// Only raises the flag. The component itself is added during a later Execute, once the
        /// destination entity has been resolved.
        /// </summary>
        [ExposedMethod]
        public void CreateConfiguration()
        {
            _doCreateConfiguration = true;
        }

        public override void Execute(ReadOnlySpan<BaseAnimatableReference> animatables, ExecutionOptions options = null)
        {
            // Both lookups resolve through the animatables span. Either one may come back null
            // when its path or key is absent, which ends the call below.
            HumanoidComponent dst = constrainedComponent.GetReferencedComponent(animatables);
            HumanoidComponent src = sourceComponent.GetReferencedComponent(animatables);

            if (src == null || dst == null)
            {
                // Diagnostic only. It lists each animatable key with its component name, or "empty
                // component" when the target has none, so a mis-set reference can be spotted in
                // the verbose log.
                StringBuilder sb = new StringBuilder("Animatables: ");
                foreach (var animatable in animatables)
                {
                    sb.Append(animatable.GetKey() + "; component ")
                        .Append(animatable.target.component?.Name ?? "empty component")
                        .Append("; ");
                }
                _logger.Verbose("HumanoidRetargetingConstraint: " + sb.ToString());

                _logger.Verbose("HumanoidRetargetingConstraint: Could not find components" +
                    $" constrained: {constrainedComponent.fullPath}; source: {sourceComponent.fullPath}" +
                    $" for Constraint.");
                return;
            }

            // Null when the destination entity has no RetargetedSkinConfigurationsComponent.
            // Unless a configuration was requested just now, the default settings are used below.
            var dstRetargetingConfigurationsComponent = dst.entity.GetComponent<RetargetedSkinConfigurationsComponent>();
            if (_doCreateConfiguration)
            {
                // Adds the component only if it is missing and then clears the flag, so one
                // CreateConfiguration request adds at most one component.
                dstRetargetingConfigurationsComponent = dst.entity.AddComponentIfNotExist<RetargetedSkinConfigurationsComponent>();
                _doCreateConfiguration = false;
            }

            // Falls back to the shared default when either the component or its configurations are
            // missing.
            var config = dstRetargetingConfigurationsComponent?.configurations;
            if (config == null)
            {
                config = RetargetingConfigurations.DEFAULT;
            }

            Run(dst, src, config, OptimizedEvaluation);
        }

        /// <summary>
        /// Pass src <see cref="HumanoidComponent"/> and dst <see cref="HumanoidComponent"/> Entities. Their hierarchy needs to have
        /// <see cref="HumanBodyBone"/> definitions and they shouldn't leave the scope until end up calling this <see cref="Run(HumanoidComponent, HumanoidComponent, RetargetingConfigurations, bool)"/> function.
        /// After this method is called you may reset the hierarchy of the <see cref="HumanoidComponent"/> cause it is mostly useless at this stage since
        /// its the old data from src rather then Retargeted values to be inserted in dst <see cref="HumanoidComponent"/>.
        /// <br/>
        /// This function assumes there are no differences in referencePoses and usually.
        /// </summary>
        /// <param name="dst"> Destination humanoid -&gt; Humanoid you want to set the retargeted values in.</param>
        /// <param name="src"> Source humanoid.</param>
        public static void Run(HumanoidComponent dst, HumanoidComponent src, RetargetingConfigurations config, bool useOptimizedFlow = true)
        {
            var startTime = Stopwatch.GetTimestamp();
            // In optimized mode the root's internal update is frozen for the whole bone-writing
            // phase. The chains then propagate their own changes, and FloodLocalRotations rebuilds
            // local rotations from world rotations before UnFreezeInternalUpdate is called near
            // the end.
            if (useOptimizedFlow)
            {
                dst.entity.root.transform.FreezeInternalUpdate();
            }

            // Spine and head are retargeted first, before the floods below and before the arm and
            // leg chains that hang under the torso.
            RetargetChainIfEnabled(config.RetargetSpine, HumanBodyChainEnumerator.Chain.SPINE, dst, src, config, useOptimizedFlow);
            RetargetChainIfEnabled(config.RetargetHead, HumanBodyChainEnumerator.Chain.HEAD, dst, src, config, useOptimizedFlow);

            if (useOptimizedFlow)
            {
                // Rebuilds local rotations from the freshly written world rotations along three
                // paths: spine to head, and chest to each upper arm. Each path covers its start
                // bone and the bones strictly between, but not the end bone.
                FloodLocalRotations(dst.GetBoneEntity(HumanBodyBone.Spine)?.transform, dst.GetBoneEntity(HumanBodyBone.Head)?.transform);
                FloodLocalRotations(dst.GetBoneEntity(HumanBodyBone.Chest)?.transform, dst.GetBoneEntity(HumanBodyBone.RightUpperArm)?.transform);
                FloodLocalRotations(dst.GetBoneEntity(HumanBodyBone.Chest)?.transform, dst.GetBoneEntity(HumanBodyBone.LeftUpperArm)?.transform);
            }

            // Runs only when enabled and NeckExtrusion differs from zero by more than
            // float.Epsilon. Side shift is fixed at 0 here, so its axis-angle rotation is the
            // identity.
            if (config.ApplyNeckAdjustments && Math.Abs(config.NeckExtrusion) > float.Epsilon)
            {
                AdjustNeckLevel(dst, 0, config.NeckExtrusion);
                if (useOptimizedFlow)
                {
                    // Re-syncs local rotations from the neck down to, but not including, the head
                    // after AdjustNeckLevel changed model rotations.
                    FloodLocalRotations(dst.GetBoneEntity(HumanBodyBone.Neck)?.transform, dst.GetBoneEntity(HumanBodyBone.Head)?.transform);
                }
            }

            // Each limb chain is skipped when its flag is off. Fingers are written after their own
            // arm chain, and legs come last.
            RetargetChainIfEnabled(config.RetargetLeftArm, HumanBodyChainEnumerator.Chain.LEFT_ARM, dst, src, config, useOptimizedFlow);
            RetargetChainIfEnabled(config.RetargetLeftFingers, HumanBodyChainEnumerator.Chain.LEFT_FINGERS, dst, src, config, useOptimizedFlow);

            RetargetChainIfEnabled(config.RetargetRightArm, HumanBodyChainEnumerator.Chain.RIGHT_ARM, dst, src, config, useOptimizedFlow);
            RetargetChainIfEnabled(config.RetargetRightFingers, HumanBodyChainEnumerator.Chain.RIGHT_FINGERS, dst, src, config, useOptimizedFlow);

            RetargetChainIfEnabled(config.RetargetLeftLeg, HumanBodyChainEnumerator.Chain.LEFT_LEG, dst, src, config, useOptimizedFlow);
            RetargetChainIfEnabled(config.RetargetRightLeg, HumanBodyChainEnumerator.Chain.RIGHT_LEG, dst, src, config, useOptimizedFlow);

            // Roll extraction runs after every chain has been written, because it reads the final
            // model rotations and positions of arms and legs. With extraction off, the twist bones
            // go back to their reference roll instead.
            UpdateRollAngles(dst, config.UseRollExtraction);
            // Both sides receive the same configured values. AdjustShoulderLevel and
            // AdjustArmLevel flip the signs per side so the result is mirror-symmetric. Each pair
            // runs only when at least one of its two values is non-zero beyond float.Epsilon.
            if (config.ApplyShoulderAdjustments)
            {
                if (Math.Abs(config.ShoulderLevel) > float.Epsilon || Math.Abs(config.ShoulderExtrusion) > float.Epsilon)
                {
                    AdjustShoulderLevel(dst, true, config.ShoulderLevel, config.ShoulderExtrusion);
                    AdjustShoulderLevel(dst, false, config.ShoulderLevel, config.ShoulderExtrusion);
                }
            }
            if (config.ApplyArmAdjustments)
            {
                if (Math.Abs(config.ArmSpread) > float.Epsilon || Math.Abs(config.ArmPreRoll) > float.Epsilon)
                {
                    AdjustArmLevel(dst, true, config.ArmSpread, config.ArmPreRoll);
                    AdjustArmLevel(dst, false, config.ArmSpread, config.ArmPreRoll);
                }
            }

            if (useOptimizedFlow)
            {
                // Final sweep from the root down to the head's parent. It makes every local
                // rotation on that path match the world rotations written above before the freeze
                // is lifted.
                FloodLocalRotations(dst.entity.root.transform, dst.GetBoneEntity(HumanBodyBone.Head)?.transform);

                dst.entity.root.transform.UnFreezeInternalUpdate();
            }

            // Thumb aiming runs after the freeze is lifted, with debug drawing off. Its return
            // value is ignored, so a hand missing any of its six bones on either rig keeps the
            // chain-retargeted thumb.
            if (config.UseAimForThumb)
            {
                RetargetThumb(new ThumbRetargetParams
                {
                    thumb1 = HumanBodyBone.LeftThumbProximal,
                    thumb2 = HumanBodyBone.LeftThumbIntermediate,
                    thumb3 = HumanBodyBone.LeftThumbDistal,
                    hand = HumanBodyBone.LeftHand,
                    middle = HumanBodyBone.LeftMiddleProximal,
                    little = HumanBodyBone.LeftLittleProximal
                }, dst, src, false);
                RetargetThumb(new ThumbRetargetParams
                {
                    thumb1 = HumanBodyBone.RightThumbProximal,
                    thumb2 = HumanBodyBone.RightThumbIntermediate,
                    thumb3 = HumanBodyBone.RightThumbDistal,
                    hand = HumanBodyBone.RightHand,
                    middle = HumanBodyBone.RightMiddleProximal,
                    little = HumanBodyBone.RightLittleProximal
                }, dst, src, false);
            }

            // Post-multiplies a fixed local offset onto the right proximal thumb, and a mirrored
            // copy of it onto the left one. The local names thumb2 and thumb3 both hold proximal
            // bones.
            if (config.ApplyThumbAdjustments)
            {
                var thumb2 = dst.GetBoneEntity(HumanBodyBone.RightThumbProximal);
                if (thumb2 != null)
                {
                    thumb2.transform.SetLocalRotation(thumb2.transform.localRotation * config.ThumbRotationOffset);
                }

                var thumb3 = dst.GetBoneEntity(HumanBodyBone.LeftThumbProximal);
                if (thumb3 != null)
                {
                    // Mode1 keeps X and negates Y and Z; Mode2 negates X and Z. Any other mode
                    // leaves the left thumb unchanged. Example: an offset of (0.1, 0.2, 0.3, 0.93)
                    // becomes (0.1, -0.2, -0.3, 0.93) under Mode1 and (-0.1, 0.2, -0.3, 0.93)
                    // under Mode2.
                    switch (config.ThumbMirrorMode)
                    {
                        case ThumbMirrorMode.Mode1:
                            thumb3.transform.SetLocalRotation(
                                thumb3.transform.localRotation *
                                new Quaternion(
                                    config.ThumbRotationOffset.X,
                                    -config.ThumbRotationOffset.Y,
                                    -config.ThumbRotationOffset.Z,
                                    config.ThumbRotationOffset.W));
                            break;
                        case ThumbMirrorMode.Mode2:
                            thumb3.transform.SetLocalRotation(
                                thumb3.transform.localRotation *
                                new Quaternion(
                                    -config.ThumbRotationOffset.X,
                                    config.ThumbRotationOffset.Y,
                                    -config.ThumbRotationOffset.Z,
                                    config.ThumbRotationOffset.W));
                            break;
                    }
                }
            }

            // Elapsed ticks are divided by the tick frequency to get seconds, then averaged with
            // the previous value. Example: 0.004 before and 0.002 now give 0.003, so each older
            // call's weight halves on every run.
            var elapsed = ((double)(Stopwatch.GetTimestamp() - startTime)) / ((double)Stopwatch.Frequency);
            EvaluationTime = (EvaluationTime + (float)elapsed) * 0.5f;
        }

        /// <summary>
        /// Derives each bone's local rotation from its world rotation and refreshes its cached
        /// position and world matrix. It covers the start transform and then the bones strictly
        /// between it and endTransform, parents first; endTransform itself is not touched. A null
        /// start does nothing. A null end, or an end equal to the start, handles the start only.
        /// </summary>
        private static void FloodLocalRotations(TransformComponent transform, TransformComponent endTransform)
        {
            if (transform == null)
            {
                return;
            }

            // parent?. makes the product null for a parent-less transform, and ?? then falls back
            // to the world rotation, which is its local rotation too. Otherwise local =
            // inverse(parent world) * own world.
            var targetForward = transform.parent?.rotation.Invert() * transform.rotation ?? transform.rotation;
            transform.SetLocalRotation(targetForward);

            transform.UpdateInternalPosition();
            transform.UpdateInteralWorldMatrix();

            if (transform == endTransform)
            {
                return;
            }

            var bones = GetInbetweenBones(transform, endTransform);
            for (int i = 0; i < bones.Length; i++)
            {
                targetForward = bones[i].parent?.rotation.Invert()
                    * bones[i].rotation ?? bones[i].rotation;
                bones[i].SetLocalRotation(targetForward);

                bones[i].UpdateInternalPosition();
                bones[i].UpdateInteralWorldMatrix();
            }
        }

        /// <summary>
        /// Refreshes cached rotation and position on the start transform and on every bone strictly
        /// between it and endTransform, top-down. In RetargetChainIfEnabled the excluded end is the
        /// next bone that loop retargets. Unlike FloodLocalRotations, it does not rewrite local
        /// rotations, and it requires a non-null start.
        /// </summary>
        private static void PropagateWorldRotationChange(TransformComponent transform, TransformComponent endTransform)
        {
            transform.UpdateInternalRotation();
            transform.UpdateInternalPosition();

            var bones = GetInbetweenBones(transform, endTransform);
            for (int i = 0, count = bones.Length; i < count; i++)
            {
                bones[i].UpdateInternalRotation();
                bones[i].UpdateInternalPosition();
            }
        }

        /// <summary>
        /// Refreshes the cached rotation of transform, then recurses into its children until
        /// currentDepth reaches depthLimit. Called with 0 and 2 on each child of a bone, it reaches
        /// children, grandchildren and great-grandchildren: three levels in all.
        /// </summary>
        private static void PropogateWorldRotationChangeDepth(TransformComponent transform, int currentDepth, int depthLimit)
        {
            transform.UpdateInternalRotation();

            if (currentDepth >= depthLimit)
            {
                return;
            }

            for (int i = 0; i < transform.childCount; i++)
            {
                PropogateWorldRotationChangeDepth(transform.GetChild(i), currentDepth + 1, depthLimit);
            }
        }

        /// <summary>
        /// For every twist bone the rig has, measures how far that segment has rolled and writes a
        /// matching twist rotation. Upper arm and upper leg twists get half the angle (mult 0.5);
        /// lower arm and lower leg twists get the full angle. Upper arm and lower leg angles are
        /// negated before being applied.
        /// </summary>
        public static void UpdateRollAngles(HumanoidComponent dst, bool useRollExtraction)
        {
            var root = dst.entity.root?.transform;
            if (useRollExtraction)
            {
                if (dst.GetBoneEntity(HumanBodyBone.LeftUpperArmTwist) != null)
                {
                    var angle = CalculateRollAngleForUpperArm(dst, HumanBodyBone.LeftShoulder, HumanBodyBone.LeftUpperArm, HumanBodyBone.LeftLowerArm);
                    ApplyRollAngle(dst, -angle, 0.5f, HumanBodyBone.LeftUpperArmTwist, HumanBodyBone.LeftLowerArm);
                }

                if (dst.GetBoneEntity(HumanBodyBone.RightUpperArmTwist) != null)
                {
                    var angle = CalculateRollAngleForUpperArm(dst, HumanBodyBone.RightShoulder, HumanBodyBone.RightUpperArm, HumanBodyBone.RightLowerArm);
                    ApplyRollAngle(dst, -angle, 0.5f, HumanBodyBone.RightUpperArmTwist, HumanBodyBone.RightLowerArm);
                }

                if (dst.GetBoneEntity(HumanBodyBone.LeftLowerArmTwist) != null)
                {
                    var angle = CalculateRollAngleForLowerArm(dst, HumanBodyBone.LeftLowerArm, HumanBodyBone.LeftHand);
                    ApplyRollAngle(dst, angle, 1, HumanBodyBone.LeftLowerArmTwist, HumanBodyBone.LeftHand);
                }

                if (dst.GetBoneEntity(HumanBodyBone.RightLowerArmTwist) != null)
                {
                    var angle = CalculateRollAngleForLowerArm(dst, HumanBodyBone.RightLowerArm, HumanBodyBone.RightHand);
                    ApplyRollAngle(dst, angle, 1, HumanBodyBone.RightLowerArmTwist, HumanBodyBone.RightHand);
                }

                if (dst.GetBoneEntity(HumanBodyBone.LeftUpperLegTwist) != null)
                {
                    var angle = CalculateRollAngleForLeg(dst, true);
                    ApplyRollAngle(dst, angle, 0.5f, HumanBodyBone.LeftUpperLegTwist, HumanBodyBone.LeftLowerLeg);
                }

                if (dst.GetBoneEntity(HumanBodyBone.RightUpperLegTwist) != null)
                {
                    var angle = CalculateRollAngleForLeg(dst, false);
                    ApplyRollAngle(dst, angle, 0.5f, HumanBodyBone.RightUpperLegTwist, HumanBodyBone.RightLowerLeg);
                }

                if (dst.GetBoneEntity(HumanBodyBone.LeftLowerLegTwist) != null)
                {
                    var angle = CalculateRollAngleForLowerLeg(dst, HumanBodyBone.LeftLowerLeg, HumanBodyBone.LeftFoot, HumanBodyBone.LeftToes);
                    ApplyRollAngle(dst, -angle, 1, HumanBodyBone.LeftLowerLegTwist, HumanBodyBone.LeftFoot);
                }

                if (dst.GetBoneEntity(HumanBodyBone.RightLowerLegTwist) != null)
                {
                    var angle = CalculateRollAngleForLowerLeg(dst, HumanBodyBone.RightLowerLeg, HumanBodyBone.RightFoot, HumanBodyBone.RightToes);
                    ApplyRollAngle(dst, -angle, 1, HumanBodyBone.RightLowerLegTwist, HumanBodyBone.RightFoot);
                }
            }
            else
            {
                ResetRollAngles(dst);
            }
        }

        private static void ResetRollAngles(HumanoidComponent dst)
        {
            // Restores each of the eight twist bones that exists to its reference-pose roll local
            // rotation; missing ones are skipped. The list lives on the stack, so a call allocates
            // nothing.
            ReadOnlySpan<HumanBodyBone> bonesThatDangerouslyShouldReset = stackalloc HumanBodyBone[]
            {
                HumanBodyBone.LeftLowerArmTwist,
                HumanBodyBone.LeftLowerLegTwist,
                HumanBodyBone.LeftUpperArmTwist,
                HumanBodyBone.LeftUpperLegTwist,
                HumanBodyBone.RightLowerArmTwist,
                HumanBodyBone.RightLowerLegTwist,
                HumanBodyBone.RightUpperArmTwist,
                HumanBodyBone.RightUpperLegTwist
            };

            for (int i = 0; i < bonesThatDangerouslyShouldReset.Length; i++)
            {
                var dstT = dst.GetBoneEntity(bonesThatDangerouslyShouldReset[i]);
                if (dstT != null)
                {
                    var localRoll = dst.referencePose.GetRollLocalRotation(bonesThatDangerouslyShouldReset[i]);
                    dstT.transform.SetLocalRotation(localRoll);
                }
            }
        }

        /// <summary>
        /// Roll of one upper leg relative to the hips, measured around the direction from the upper
        /// leg toward the lower leg. The reference direction is the hips' reference-corrected -Z.
        /// There is no null guard here, so Hips and both upper and lower legs must be mapped; the
        /// twist-bone check in UpdateRollAngles does not cover them.
        /// </summary>
        internal static float CalculateRollAngleForLeg(HumanoidComponent humanoid, bool isLeft)
        {
            TransformComponent leftUpperLeg = humanoid.GetBoneEntity(HumanBodyBone.LeftUpperLeg).transform;
            TransformComponent rightUpperLeg = humanoid.GetBoneEntity(HumanBodyBone.RightUpperLeg).transform;

            TransformComponent leftLowerLeg = humanoid.GetBoneEntity(HumanBodyBone.LeftLowerLeg).transform;
            TransformComponent rightLowerLeg = humanoid.GetBoneEntity(HumanBodyBone.RightLowerLeg).transform;

            var hips = humanoid.GetBoneEntity(HumanBodyBone.Hips).transform;

            TransformComponent upperLeg = isLeft ? leftUpperLeg : rightUpperLeg;
            TransformComponent lowerLeg = isLeft ? leftLowerLeg : rightLowerLeg;

            HumanBodyBone upperLegBone = isLeft ? HumanBodyBone.LeftUpperLeg : HumanBodyBone.RightUpperLeg;

            var hipsReferenceRotation = humanoid.referencePose.GetRotation(HumanBodyBone.Hips, false);
            var upperLegReferenceRotation = Quaternion.Inverse(humanoid.referencePose.GetRotation(upperLegBone, false));
            var hipsInverseRotation = Quaternion.Inverse(hips.modelRotation);
            // parentRef * inverse(parent model) * child model * inverse(childRef). This is the
            // identity when the leg keeps the same relation to the hips as in the reference pose:
            // with child = parent * inverse(parentRef) * childRef, every factor cancels.
            Quaternion hipsToUpperLegRotationRef = hipsReferenceRotation * hipsInverseRotation * upperLeg.modelRotation * upperLegReferenceRotation;

            // Forward axis: -Z rotated by the hips' model rotation combined with their reference
            // rotation. It serves as the zero direction for the roll measurement.
            Vector3 forward = NumericsExtension.MultiplyWithVector(hips.modelRotation * hipsReferenceRotation, -Vector3.UnitZ);
            Vector3 normalizedDirection = -Vector3.Normalize(upperLeg.position - lowerLeg.position);

            float rollAngle = AzimuthRotation.Roll(hipsToUpperLegRotationRef, normalizedDirection, forward);
            return rollAngle;
        }

        /// <summary>
        /// Same construction as the leg version, with the shoulder as parent. The direction runs
        /// from the upper arm toward the lower arm, and forward is the shoulder's
        /// reference-corrected -Z, normalized here. Returns 0 when any of the three bones is
        /// missing.
        /// </summary>
        internal static float CalculateRollAngleForUpperArm(HumanoidComponent humanoid, HumanBodyBone parentBoneName, HumanBodyBone boneName, HumanBodyBone endBoneName)
        {
            var localShoulder = humanoid.GetBoneEntity(parentBoneName)?.transform;
            var localUpperArm = humanoid.GetBoneEntity(boneName)?.transform;
            var localLowerArm = humanoid.GetBoneEntity(endBoneName)?.transform;

            if (localShoulder == null || localUpperArm == null || localLowerArm == null)
            {
                return 0;
            }

            Quaternion shoulderReferenceRotation = humanoid.referencePose.GetRotation(parentBoneName, false);
            Quaternion upperArmReferenceRotation = Quaternion.Inverse(humanoid.referencePose.GetRotation(boneName, false));
            Quaternion shoulderInverseRotation = Quaternion.Inverse(localShoulder.modelRotation);
            Quaternion shoulderRotationToUpperArmRef = shoulderReferenceRotation * shoulderInverseRotation * localUpperArm.modelRotation * upperArmReferenceRotation;

            Vector3 forward = NumericsExtension.MultiplyWithVector(localShoulder.modelRotation * shoulderReferenceRotation, -Vector3.UnitZ);
            Vector3 normalizedDirection = -Vector3.Normalize(localUpperArm.position - localLowerArm.position);

            float rollAngle = AzimuthRotation.Roll(shoulderRotationToUpperArmRef, normalizedDirection, Vector3.Normalize(forward));
            return rollAngle;
        }

        /// <summary>
        /// Run passes LowerArm as parentBoneName and Hand as boneName. So upperArm holds the lower
        /// arm and lowerArm holds the hand, despite the names. Measures the hand's roll relative to
        /// the forearm around the forearm-to-hand direction, and returns 0 if either bone is
        /// missing.
        /// </summary>
        internal static float CalculateRollAngleForLowerArm(HumanoidComponent humanoid, HumanBodyBone parentBoneName, HumanBodyBone boneName)
        {
            var upperArm = humanoid.GetBoneEntity(parentBoneName)?.transform;
            var lowerArm = humanoid.GetBoneEntity(boneName)?.transform;

            if (upperArm == null || lowerArm == null)
            {
                return 0;
            }

            Quaternion shoulderReferenceRotation = humanoid.referencePose.GetRotation(parentBoneName, false);
            Quaternion upperArmReferenceRotation = Quaternion.Inverse(humanoid.referencePose.GetRotation(boneName, false));
            Quaternion shoulderInverseRotation = Quaternion.Inverse(upperArm.modelRotation);
            Quaternion shoulderRotationToUpperArmRef = shoulderReferenceRotation * shoulderInverseRotation * lowerArm.modelRotation * upperArmReferenceRotation;

            Vector3 forward = NumericsExtension.MultiplyWithVector(upperArm.modelRotation * shoulderReferenceRotation, -Vector3.UnitZ);
            Vector3 normalizedDirection = -Vector3.Normalize(upperArm.position - lowerArm.position);

            float rollAngle = AzimuthRotation.Roll(shoulderRotationToUpperArmRef, normalizedDirection, Vector3.Normalize(forward));
            return rollAngle;
        }

        /// <summary>
        /// Rolls the twist bone about the local axis that boneName's local offset mostly lies
        /// along, signed by that offset's direction, then composes the result with the twist bone's
        /// reference roll. Example: offset (0, 0.25, 0.02), angle 30, mult 0.5 picks Y with sign +1
        /// and gives Euler (0, 15, 0). Ties fall to the Z branch: (0.1, 0.1, 0) gets sign -1 on Z
        /// because Z is 0.
        /// </summary>
        internal static void ApplyRollAngle(HumanoidComponent humanoid, float angle, float mult, HumanBodyBone rollBoneName, HumanBodyBone boneName)
        {
            var localLowerArm = humanoid.GetBoneEntity(boneName)?.transform;
            var localLowerArmTwist = humanoid.GetBoneEntity(rollBoneName)?.transform;

            if (localLowerArm == null || localLowerArmTwist == null)
            {
                return;
            }

            Quaternion lowerArmReferenceRotation = humanoid.referencePose.GetRollLocalRotation(rollBoneName);
            Quaternion rotate = Quaternion.Identity;

            if (Mathf.Abs(localLowerArm.localPosition.X) > Mathf.Abs(localLowerArm.localPosition.Y) &&
                Mathf.Abs(localLowerArm.localPosition.X) > Mathf.Abs(localLowerArm.localPosition.Z))
            {
                var sign = (localLowerArm.localPosition.X > 0) ? 1 : -1;
                rotate = NumericsExtension.Euler(new Vector3(sign * angle * mult, 0.0f, 0.0f));
            }
            else if (Mathf.Abs(localLowerArm.localPosition.Y) > Mathf.Abs(localLowerArm.localPosition.X) &&
                     Mathf.Abs(localLowerArm.localPosition.Y) > Mathf.Abs(localLowerArm.localPosition.Z))
            {
                var sign = (localLowerArm.localPosition.Y > 0) ? 1 : -1;
                rotate = NumericsExtension.Euler(new Vector3(0.0f, sign * angle * mult, 0.0f));
            }
            else
            {
                var sign = (localLowerArm.localPosition.Z > 0) ? 1 : -1;
                rotate = NumericsExtension.Euler(new Vector3(0.0f, 0.0f, sign * angle * mult));
            }

            // Pre-multiplying puts the roll in front of the reference roll. An angle of 0 leaves
            // only the reference rotation, the same value ResetRollAngles writes.
            localLowerArmTwist?.SetLocalRotation(rotate * lowerArmReferenceRotation);
        }

        /// <summary>
        /// Run passes LowerLeg, Foot and Toes, so upperLeg holds the lower leg, lowerLeg the foot
        /// and foot the toes. The roll is measured around the direction from the foot toward the
        /// lower leg. The reference direction is the foot-to-toes vector rather than a rotated -Z.
        /// Returns 0 if any of the three is missing.
        /// </summary>
        internal static float CalculateRollAngleForLowerLeg(HumanoidComponent humanoid, HumanBodyBone parentBoneName, HumanBodyBone boneName, HumanBodyBone endBoneName)
        {
            var upperLeg = humanoid.GetBoneEntity(parentBoneName)?.transform;
            var lowerLeg = humanoid.GetBoneEntity(boneName)?.transform;
            var foot = humanoid.GetBoneEntity(endBoneName)?.transform;

            if (upperLeg == null || lowerLeg == null || foot == null)
            {
                return 0;
            }

            Quaternion upperLegReferenceRotation = humanoid.referencePose.GetRotation(parentBoneName, false);
            Quaternion lowerLegReferenceRotation = Quaternion.Inverse(humanoid.referencePose.GetRotation(boneName, false));
            Quaternion upperLegInverseRotation = Quaternion.Inverse(upperLeg.modelRotation);
            Quaternion upperLegRotationToLowerLegRef = upperLegReferenceRotation * upperLegInverseRotation * lowerLeg.modelRotation * lowerLegReferenceRotation;

            // Unlike the other roll functions, this reference direction comes from bone positions,
            // so it follows the toes wherever they point.
            Vector3 direction = foot.position - lowerLeg.position;
            Vector3 normalizedDirection = Vector3.Normalize(upperLeg.position - lowerLeg.position);

            float rollAngle = AzimuthRotation.Roll(upperLegRotationToLowerLegRef, normalizedDirection, Vector3.Normalize(direction));
            return rollAngle;
        }

        /// <summary>
        /// Retargets each bone of the chain in order and skips bones missing on either rig. With
        /// propagation on, after each success it finds the next chain bone present on both rigs and
        /// refreshes cached transforms from the written bone down to it. If no such bone follows,
        /// it refreshes three levels below the written bone instead.
        /// </summary>
        private static void RetargetChainIfEnabled(
            bool isEnabled,
            HumanBodyChainEnumerator.Chain chain,
            HumanoidComponent target, HumanoidComponent source,
            RetargetingConfigurations config,
            bool propagateChanges = true)
        {
            if (!isEnabled)
            {
                return;
            }

            var boneChain = HumanBodyChainEnumerator.ChainToArray(chain);
            for (int i = 0, count = boneChain.Length; i < count; i++)
            {
                if (!Retarget(boneChain[i], target, source, config))
                {
                    continue;
                }

                if (!propagateChanges)
                {
                    continue;
                }

                var firstSrcBoneName = boneChain[i];
                // With Mirror set, the destination bone is GetMirrorBone of the source bone, the
                // same mapping Retarget just used. So firstDstBoneEntity is the transform that was
                // written.
                var firstDstBoneName = !config.Mirror ? firstSrcBoneName : HumanBodyBoneUtils.GetMirrorBone(firstSrcBoneName);
                var firstDstBoneEntity = target.GetBoneEntity(firstDstBoneName).transform;

                // Later chain bones that one rig lacks are stepped over. This search stops at the
                // first bone that GetBoneEntities accepts.
                TransformComponent endBone = null;
                for (int j = i + 1; j < count; j++)
                {
                    var srcBone = boneChain[j];
                    var dstBone = !config.Mirror ? srcBone : HumanBodyBoneUtils.GetMirrorBone(srcBone);

                    if (GetBoneEntities(out var dstEntity, out var _, dstBone, srcBone, target, source))
                    {
                        endBone = dstEntity.transform;
                        break;
                    }
                }

                if (endBone != null)
                {
                    PropagateWorldRotationChange(firstDstBoneEntity, endBone);
                }
                else
                {
                    // Used for the last retargeted bone of a chain, such as a hand or head. Its
                    // children are refreshed to a fixed depth because there is no known end bone.
                    var currentDepth = 0;
                    for (int j = 0; j < firstDstBoneEntity.childCount; j++)
                    {
                        PropogateWorldRotationChangeDepth(firstDstBoneEntity.GetChild(j), currentDepth, 2);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the ancestors of last that lie strictly below first, ordered parent-first.
        /// Example: for Spine → Chest → UpperChest → Neck → Head with last = Head, the walk counts
        /// Neck, UpperChest and Chest (3) and fills them from the back, giving [Chest, UpperChest,
        /// Neck]. If first is not an ancestor of last, the walk runs up to the root and returns all
        /// of last's ancestors.
        /// </summary>
        private static TransformComponent[] GetInbetweenBones(TransformComponent first, TransformComponent last)
        {
            if (first == last || last == null)
            {
                return Array.Empty<TransformComponent>();
            }

            int count = 0;
            var current = last.parent;
            while (current != null && current != first)
            {
                count++;
                current = current.parent;
            }

            // A count of 0 means last's parent is first, or last has no parent.
            if (count == 0)
            {
                return Array.Empty<TransformComponent>();
            }

            var result = new TransformComponent[count];

            // Second walk over the same path. Writing from the end of the array reverses the
            // child-to-parent order of the walk, so callers can update parents before children.
            current = last.parent;
            int index = 1;
            while (current != null && current != first)
            {
                result[count - index] = current;
                index++;
                current = current.parent;
            }

            return result;
        }

        /// <summary>
        /// True only when both rigs have their bone and the destination entity has a root. Retarget
        /// needs that root for its world rotation and hip position.
        /// </summary>
        private static bool GetBoneEntities(out Entity dstEntity, out Entity srcEntity,
            HumanBodyBone dstBone, HumanBodyBone srcBone, HumanoidComponent dst, HumanoidComponent source)
        {
            dstEntity = dst.GetBoneEntity(dstBone);
            srcEntity = source.GetBoneEntity(srcBone);

            return dstEntity != null && srcEntity != null && dstEntity.root != null;
        }

        /// <summary>
        /// Writes the destination bone's world rotation so that it turns away from its reference
        /// pose as the source bone does from its own, and for the hips also sets the position.
        /// Returns false and writes nothing when either bone or the destination root is missing.
        /// </summary>
        private static bool Retarget(HumanBodyBone bone, HumanoidComponent dst, HumanoidComponent source, RetargetingConfigurations config)
        {
            var targetBone = !config.Mirror ? bone : HumanBodyBoneUtils.GetMirrorBone(bone);

            if (!GetBoneEntities(out var dstEntity, out var srcEntity, targetBone, bone, dst, source))
            {
                return false;
            }

            // Constant per bone: inverse(source reference) * destination reference for targetBone.
            // It is the identity when both rigs share that reference rotation.
            Quaternion sourceBone = Quaternion.Inverse(source.referencePose.GetRotation(targetBone, false)) * dst.referencePose.GetRotation(targetBone, false);
            // How far the source bone has turned from its own reference, in model space. It is the
            // identity when the source is in its reference pose.
            Quaternion modelHumanBone = Quaternion.Inverse(source.referencePose.GetRotation(bone, false)) * srcEntity.transform.modelRotation;

            // Conjugating by the unit X quaternion keeps the X component of the rotation and
            // negates Y and Z, up to an overall sign that describes the same rotation. This
            // mirrors the turn across the YZ plane, as Mode1 does for the thumb offset.
            if (config.Mirror)
            {
                var yAxis = Vector3.UnitX;
                Quaternion xAxis = new Quaternion(yAxis.X, yAxis.Y, yAxis.Z, 0);
                xAxis = Quaternion.Normalize(xAxis);
                modelHumanBone = xAxis * modelHumanBone * xAxis;
            }

            // With no mirror and the source in its reference pose, the steps reduce to root
            // rotation * srcRef * inverse(srcRef) * dstRef = root rotation * dstRef. The
            // destination then lands in its own reference pose.
            modelHumanBone = source.referencePose.GetRotation(targetBone, false) * modelHumanBone;
            Quaternion rotation = dstEntity.root.transform.rotation * modelHumanBone * sourceBone;
            dstEntity.transform.rotation = rotation;

            // The hips also carry translation. Either the offset from the source's reference hip
            // position is scaled onto the destination's, or the source model position is copied as
            // is.
            if (bone == HumanBodyBone.Hips)
            {
                if (!config.DoMatchSource)
                {
                    // Calculate model difference
                    Vector3 modelFrom = source.referencePose.HipPosition;
                    Vector3 modelTo = dst.referencePose.HipPosition;

                    // The computed ratio replaces config.RetargetRatio, so with
                    // UseManualRetargetRatio off any value set there is recalculated on every
                    // call. A zero-length reference hip position on either rig falls back to a
                    // ratio of 1.
                    if (!config.UseManualRetargetRatio)
                    {
                        var magOrigin = modelFrom.Magnitude();
                        var magTarget = modelTo.Magnitude();

                        config.RetargetRatio = magOrigin > 0 && magTarget > 0 ? magTarget / magOrigin : 1;
                    }

                    // Example: reference hips at (0, 1, 0) on the source and (0, 0.8, 0) on the
                    // destination give ratio 0.8. Source hips at model (0.2, 1, 0.5) give delta
                    // (0.2, 0, 0.5), scaled to (0.16, 0, 0.4), so the destination model position
                    // is (0.16, 0.8, 0.4).
                    Vector3 placeDelta = srcEntity.transform.modelPosition - modelFrom;

                    if (config.Mirror)
                    {
                        placeDelta.X *= -1;
                    }

                    // Each lock zeroes one axis of the movement after mirroring. The destination
                    // hips then stay at their reference coordinate on that axis.
                    if (config.LockOnPlaceX)
                    {
                        placeDelta.X = 0;
                    }
                    if (config.LockOnPlaceY)
                    {
                        placeDelta.Y = 0;
                    }
                    if (config.LockOnPlaceZ)
                    {
                        placeDelta.Z = 0;
                    }

                    // modelTo plus the scaled delta is a model-space point, and the root's
                    // TransformPoint turns it into the world position that is written.
                    dstEntity.transform.position = dstEntity.root.transform.TransformPoint(modelTo + config.RetargetRatio * placeDelta);
                }
                else
                {
                    // Copies the source hips' model position with no scaling, mirroring or axis
                    // locks.
                    dstEntity.transform.SetModelPosition(srcEntity.transform.modelPosition);
                }
            }

            return true;
        }

        /// <summary>
        /// Names six bones of one hand over a fixed array so RetargetThumb can check them in one
        /// loop. The hand is at 0, the three thumb joints at 1 to 3, and the middle and little
        /// bones at 4 and 5.
        /// </summary>
        private class ThumbRetargetParams
        {
            public const int NUMBER_OF_REQUIRED_BONES = 6;
            public HumanBodyBone hand
            {
                get => requiredBones[0];
                set => requiredBones[0] = value;
            }

            public HumanBodyBone thumb1
            {
                get => requiredBones[1];
                set => requiredBones[1] = value;
            }

            public HumanBodyBone thumb2
            {
                get => requiredBones[2];
                set => requiredBones[2] = value;
            }

            public HumanBodyBone thumb3
            {
                get => requiredBones[3];
                set => requiredBones[3] = value;
            }

            public HumanBodyBone middle
            {
                get => requiredBones[4];
                set => requiredBones[4] = value;
            }

            public HumanBodyBone little
            {
                get => requiredBones[5];
                set => requiredBones[5] = value;
            }

            /// <summary>
            /// Allocated per instance, so each side in Run fills its own array through the property
            /// setters.
            /// </summary>
            internal readonly HumanBodyBone[] requiredBones = new HumanBodyBone[NUMBER_OF_REQUIRED_BONES];
        }

        /// <summary>
        /// Aims the destination thumb so its joints sit where the source thumb's joints sit
        /// relative to the source hand. Both hands get a frame from the palm (hand, thumb1 and
        /// little) and the middle bone. Source joint offsets are copied into the destination frame,
        /// then thumb1 and thumb2 are rotated in turn to point at the target positions. Returns
        /// false before writing anything when a bone is missing or a source palm edge has zero
        /// length.
        /// </summary>
        private static bool RetargetThumb(ThumbRetargetParams data, HumanoidComponent dst, HumanoidComponent src, bool debugDraw = false)
        {
            for (int i = 0; i < ThumbRetargetParams.NUMBER_OF_REQUIRED_BONES; i++)
            {
                if (src.GetBoneEntity(data.requiredBones[i]) == null ||
                    dst.GetBoneEntity(data.requiredBones[i]) == null)
                {
                    return false;
                }
            }

            var handTransform = src.GetBoneEntity(data.hand).transform;
            var thumb1 = src.GetBoneEntity(data.thumb1).transform.position;
            var hand = src.GetBoneEntity(data.hand).transform.position;
            var little = src.GetBoneEntity(data.little).transform.position;
            var middle = src.GetBoneEntity(data.middle).transform.position;

            // Two edges of the thumb1-hand-little triangle. Their cross product is the palm
            // normal, used as the frame's up axis.
            var b = little - thumb1;
            var a = little - hand;

            // NormalizeSafe reports failure when a vector cannot be normalized, such as little
            // coinciding with thumb1 or hand. The call then ends with nothing written.
            if (!b.NormalizeSafe() || !a.NormalizeSafe())
            {
                return false;
            }

            var abO = Vector3.Cross(b, a);

            abO = Vector3.Normalize(abO);

            var forward = middle - hand;
            if (!forward.NormalizeSafe())
            {
                return false;
            }
            // Hand frame: forward points toward the middle bone and up along the palm normal. Its
            // inverse turns world offsets into frame coordinates.
            var rotation = QuaternionExtensions.LookRotation(forward, abO);

            // Source thumb joints as offsets from the hand in that frame. This makes them
            // independent of the source hand's world orientation.
            var thumb1CoordinatesTo = rotation.Invert().MultiplyWithVector(src.GetBoneEntity(data.thumb1).transform.position - handTransform.position);
            var thumb2CoordinatesTo = rotation.Invert().MultiplyWithVector(src.GetBoneEntity(data.thumb2).transform.position - handTransform.position);
            var thumb3CoordinatesTo = rotation.Invert().MultiplyWithVector(src.GetBoneEntity(data.thumb3).transform.position - handTransform.position);

            if (debugDraw)
            {
                DrawLine("", src.GetBoneEntity(data.thumb1).transform.position + new Vector3(0, 0.01f, 0),
                    src.GetBoneEntity(data.thumb2).transform.position + new Vector3(0, 0.01f, 0), EntityTypes.Color.Color.blue);
            }

            var handTransfromTarget = dst.GetBoneEntity(data.hand).transform;

            var thumb1TargetPos = dst.GetBoneEntity(data.thumb1).transform.position;
            var handTargetPos = dst.GetBoneEntity(data.hand).transform.position;
            var littleTargetPos = dst.GetBoneEntity(data.little).transform.position;
            var middleTargetPos = dst.GetBoneEntity(data.middle).transform.position;

            // The same frame built on the destination hand. Here the vectors go through plain
            // Vector3.Normalize.
            var abTargetO = Vector3.Cross(Vector3.Normalize(littleTargetPos - thumb1TargetPos),
                Vector3.Normalize(littleTargetPos - handTargetPos));
            abTargetO = Vector3.Normalize(abTargetO);

            var targetRotation = QuaternionExtensions.LookRotation(Vector3.Normalize(middleTargetPos - handTargetPos), abTargetO);

            // The frame offsets are turned into the destination frame and placed at its hand,
            // giving target world positions for the three thumb joints. Offset lengths are the
            // source's; they are not scaled to the destination's proportions.
            thumb1CoordinatesTo = targetRotation.MultiplyWithVector(thumb1CoordinatesTo) + handTransfromTarget.position;
            thumb2CoordinatesTo = targetRotation.MultiplyWithVector(thumb2CoordinatesTo) + handTransfromTarget.position;
            thumb3CoordinatesTo = targetRotation.MultiplyWithVector(thumb3CoordinatesTo) + handTransfromTarget.position;
            if (debugDraw)
            {
                DrawLine("", thumb1CoordinatesTo, thumb2CoordinatesTo, EntityTypes.Color.Color.blue);
                DrawLine("", thumb2CoordinatesTo, thumb3CoordinatesTo, EntityTypes.Color.Color.green);
            }

            // Keeps the chain-retargeted local rotations of thumb2 and thumb3. They are restored
            // after thumb1 has been aimed.
            var thumb2Quat = dst.GetBoneEntity(data.thumb2).transform.localRotation;
            var thumb3Quat = dst.GetBoneEntity(data.thumb3).transform.localRotation;
            thumb1TargetPos = dst.GetBoneEntity(data.thumb1).transform.position;
            handTargetPos = dst.GetBoneEntity(data.hand).transform.position;
            littleTargetPos = dst.GetBoneEntity(data.little).transform.position;

            var finalABO = Vector3.Cross(Vector3.Normalize(littleTargetPos - thumb1TargetPos), Vector3.Normalize(littleTargetPos - handTargetPos));
            finalABO = Vector3.Normalize(finalABO);
            if (debugDraw)
            {
                DrawLine("", handTargetPos, handTargetPos + finalABO, EntityTypes.Color.Color.darkgrey);
            }

            var thumbTargetDir = Vector3.Normalize(thumb2CoordinatesTo - thumb1CoordinatesTo);
            if (debugDraw)
            {
                DrawLine("", handTargetPos, handTargetPos + thumbTargetDir, EntityTypes.Color.Color.yellow);
            }
            // Target orientations of the two thumb segments: looking along thumb1→thumb2 and
            // thumb2→thumb3, with the palm normal as up.
            var finalThumb2Target = QuaternionExtensions.LookRotation(thumbTargetDir, finalABO);

            thumbTargetDir = Vector3.Normalize(thumb3CoordinatesTo - thumb2CoordinatesTo);
            var finalThumb3Target = QuaternionExtensions.LookRotation(thumbTargetDir, finalABO);

            var handInverseRot = dst.referencePose.GetRotation(data.hand, false).Invert();

            // Puts all three thumb joints into the destination's reference shape relative to their
            // parents, so the aiming starts from known positions. Each local rotation is
            // inverse(parent reference) * own reference.
            dst.GetBoneEntity(data.thumb1).transform.SetLocalRotation(handInverseRot * dst.referencePose.GetRotation(data.thumb1, false));
            dst.GetBoneEntity(data.thumb2).transform.SetLocalRotation(dst.referencePose.GetRotation(data.thumb1, false).Invert() *
                dst.referencePose.GetRotation(data.thumb2, false));
            dst.GetBoneEntity(data.thumb3).transform.SetLocalRotation(dst.referencePose.GetRotation(data.thumb2, false).Invert() *
                dst.referencePose.GetRotation(data.thumb3, false));

            thumb1CoordinatesTo = dst.GetBoneEntity(data.thumb1).transform.position;
            thumb2CoordinatesTo = dst.GetBoneEntity(data.thumb2).transform.position;
            thumb3CoordinatesTo = dst.GetBoneEntity(data.thumb3).transform.position;

            if (debugDraw)
            {
                DrawLine("", thumb1CoordinatesTo, thumb2CoordinatesTo, EntityTypes.Color.Color.red);
            }

            // Direction of the thumb1→thumb2 segment in that reference shape, paired with the same
            // palm normal so it can be compared with finalThumb2Target.
            thumbTargetDir = Vector3.Normalize(thumb2CoordinatesTo - thumb1CoordinatesTo);
            if (debugDraw)
            {
                DrawLine("", handTargetPos, handTargetPos + thumbTargetDir, EntityTypes.Color.Color.cyan);
            }

            var currentDirThumb2 = QuaternionExtensions.LookRotation(thumbTargetDir, finalABO);

            var invCurrent = currentDirThumb2.Invert();
            // diff = target * inverse(current) is the world-space turn that brings the current
            // segment frame onto the target frame. Pre-multiplying it onto thumb1's world rotation
            // applies that turn.
            var diff = finalThumb2Target * invCurrent;
            diff = Quaternion.Normalize(diff);

            dst.GetBoneEntity(data.thumb1).transform.SetWorldRotation(diff * dst.GetBoneEntity(data.thumb1).transform.rotation);

            var p0 = dst.GetBoneEntity(data.thumb1).transform.position;
            var p1 = dst.GetBoneEntity(data.hand).transform.position;
            var p2 = dst.GetBoneEntity(data.little).transform.position;

            // The palm normal is recomputed after thumb1 moved, since thumb1's position feeds the
            // cross product used as the up axis for the second segment.
            var nextABONormal = Vector3.Cross(Vector3.Normalize(p2 - p0), Vector3.Normalize(p2 - p1));
            nextABONormal = Vector3.Normalize(nextABONormal);

            // Puts back the saved local rotations under the newly aimed thumb1. The thumb2 segment
            // is then measured from that pose and aimed in the same way.
            dst.GetBoneEntity(data.thumb2).transform.SetLocalRotation(thumb2Quat);
            dst.GetBoneEntity(data.thumb3).transform.SetLocalRotation(thumb3Quat);

            thumb2CoordinatesTo = dst.GetBoneEntity(data.thumb2).transform.position;
            thumb3CoordinatesTo = dst.GetBoneEntity(data.thumb3).transform.position;

            var ftargetTwo = QuaternionExtensions.LookRotation(Vector3.Normalize(thumb3CoordinatesTo - thumb2CoordinatesTo), nextABONormal);
            diff = finalThumb3Target * ftargetTwo.Invert();
            diff = Quaternion.Normalize(diff);

            // thumb3 keeps its restored local rotation; its direction follows from the rotation
            // given to thumb2.
            dst.GetBoneEntity(data.thumb2).transform.SetWorldRotation(diff * dst.GetBoneEntity(data.thumb2).transform.rotation);

            return true;
        }

        /// <summary>
        /// Adjusts the neck level in the 3D space.
        /// </summary>
        /// <param name="dst">The HumanoidComponent for the destination body.</param>
        /// <param name="sideShift">Adjusts the left/right position of the head, causing it to shift to the side.</param>
        /// <param name="extrusion">Adjusts the forward/back position of the head, causing it to extend or recede.</param>
        private static void AdjustNeckLevel(HumanoidComponent dst, float sideShift, float extrusion)
        {
            Entity neckEntity = dst.GetBoneEntity(HumanBodyBone.Neck);
            Entity headEntity = dst.GetBoneEntity(HumanBodyBone.Head);
            // Chest is looked up only for the guard. The axes below read dst.chest, dst.hip and
            // both upper arms directly, so those must be mapped as well.
            Entity spineEntity = dst.GetBoneEntity(HumanBodyBone.Chest);

            if (neckEntity == null || headEntity == null || spineEntity == null)
            {
                return;
            }

            Quaternion neckTargetModelRotation = neckEntity.transform.modelRotation;
            Quaternion headTargetModelRotation = headEntity.transform.modelRotation;

            // Torso axes in world space: up runs from hips to chest, the shoulder line from the
            // left to the right upper arm, and forward is their cross product.
            var spineUpDirection = Vector3.Normalize(dst.chest.entity.transform.position - dst.hip.entity.transform.position);
            var shoulderLineDirection = Vector3.Normalize(dst.rightupperarm.entity.transform.position - dst.leftupperarm.entity.transform.position);
            var spineFwDirection = Vector3.Cross(spineUpDirection, shoulderLineDirection);

            // Deg2Rad is π/180, so the inputs are degrees turned into radians: 10 gives about
            // 0.1745.
            float extrusionRadians = Mathf.Deg2Rad * extrusion;
            float sideShiftRadians = Mathf.Deg2Rad * sideShift;

            Quaternion extrusionRotation = Quaternion.CreateFromAxisAngle(shoulderLineDirection, extrusionRadians);
            Quaternion sideShiftRotation = Quaternion.CreateFromAxisAngle(spineFwDirection, sideShiftRadians);

            // Extrusion tilts the neck about the shoulder line, and side shift turns it about the
            // forward axis. The cached transforms between neck and head are then refreshed, and
            // the head's saved model rotation is put back so the head keeps its model-space
            // orientation.
            neckTargetModelRotation = extrusionRotation * sideShiftRotation * neckTargetModelRotation;
            neckEntity.transform.SetModelRotation(neckTargetModelRotation);
            PropagateWorldRotationChange(neckEntity.transform, headEntity.transform);
            headEntity.transform.SetModelRotation(headTargetModelRotation);
        }

        /// <summary>
        /// Extrusion turns the shoulder about the torso's up axis, and level turns it about the
        /// forward axis; values are in degrees. Signs flip between sides so equal values act
        /// mirror-symmetrically. Needs chest, hips and both upper arms on dst beyond the bones
        /// checked.
        /// </summary>
        private static void AdjustShoulderLevel(HumanoidComponent dst, bool isLeft, float level, float extrusion)
        {
            Entity shoulderEntity = dst.GetBoneEntity(isLeft ? HumanBodyBone.LeftShoulder : HumanBodyBone.RightShoulder);
            Entity upperArmEntity = dst.GetBoneEntity(isLeft ? HumanBodyBone.LeftUpperArm : HumanBodyBone.RightUpperArm);
            Entity spineEntity = dst.GetBoneEntity(HumanBodyBone.Chest);

            if (shoulderEntity == null || upperArmEntity == null || spineEntity == null)
            {
                return;
            }

            Quaternion shoulderTargetModelRotation = shoulderEntity.transform.modelRotation;
            Quaternion upperArmTargetModelRotation = upperArmEntity.transform.modelRotation;

            var spineUpDirection = Vector3.Normalize(dst.chest.entity.transform.position - dst.hip.entity.transform.position);
            var shoulderLineDirection = Vector3.Normalize(dst.rightupperarm.entity.transform.position - dst.leftupperarm.entity.transform.position);
            var spineFwDirection = Vector3.Cross(spineUpDirection, shoulderLineDirection);

            float extrusionRadians = Mathf.Deg2Rad * extrusion;
            float levelRadians = Mathf.Deg2Rad * level;

            // Example: extrusion 10 rotates the left shoulder by +0.1745 rad about up and the
            // right one by -0.1745 rad; level uses the opposite sign order.
            Quaternion extrusionRotation = Quaternion.CreateFromAxisAngle(spineUpDirection, isLeft ? extrusionRadians : -extrusionRadians);
            Quaternion levelRotation = Quaternion.CreateFromAxisAngle(spineFwDirection, isLeft ? -levelRadians : levelRadians);

            shoulderTargetModelRotation = extrusionRotation * levelRotation * shoulderTargetModelRotation;
            shoulderEntity.transform.SetModelRotation(shoulderTargetModelRotation);
            // The upper arm's saved model rotation is restored after the shoulder turned. The arm
            // keeps its model-space orientation while its position follows the shoulder.
            upperArmEntity.transform.SetModelRotation(upperArmTargetModelRotation);
        }

        /// <summary>
        /// Spread swings the upper arm about the torso's forward axis, and pre-roll twists it about
        /// its own length (the direction from lower arm to upper arm). Both are sign-flipped on the
        /// right side, and values are in degrees. Needs left and right upper and lower arms, chest
        /// and hips on dst beyond the bones checked.
        /// </summary>
        private static void AdjustArmLevel(HumanoidComponent dst, bool isLeft, float spread, float preroll)
        {
            Entity upperArmEntity = dst.GetBoneEntity(isLeft ? HumanBodyBone.LeftUpperArm : HumanBodyBone.RightUpperArm);
            Entity spineEntity = dst.GetBoneEntity(HumanBodyBone.Chest);

            if (upperArmEntity == null || spineEntity == null)
            {
                return;
            }

            Quaternion upperArmTargetModelRotation = upperArmEntity.transform.modelRotation;

            var spineUpDirection = Vector3.Normalize(dst.chest.entity.transform.position - dst.hip.entity.transform.position);
            var shoulderLineDirection = Vector3.Normalize(dst.rightupperarm.entity.transform.position - dst.leftupperarm.entity.transform.position);
            var spineFwDirection = Vector3.Cross(spineUpDirection, shoulderLineDirection);

            Vector3 prerollDirection;
            if (isLeft)
            {
                prerollDirection = Vector3.Normalize(dst.leftupperarm.entity.transform.position - dst.leftlowerarm.entity.transform.position);
            }
            else
            {
                prerollDirection = Vector3.Normalize(dst.rightupperarm.entity.transform.position - dst.rightlowerarm.entity.transform.position);
            }

            float spreadRadians = Mathf.Deg2Rad * spread;
            float prerollRadians = Mathf.Deg2Rad * preroll;

            // Pre-roll is applied outermost, about the arm direction measured before the spread.
            // The product then pre-multiplies the current model rotation.
            Quaternion prerollRotation = Quaternion.CreateFromAxisAngle(prerollDirection, isLeft ? prerollRadians : -prerollRadians);
            Quaternion spreadRotation = Quaternion.CreateFromAxisAngle(spineFwDirection, isLeft ? spreadRadians : -spreadRadians);

            upperArmTargetModelRotation = prerollRotation * spreadRotation * upperArmTargetModelRotation;
            upperArmEntity.transform.SetModelRotation(upperArmTargetModelRotation);
        }

        /// <summary>
        /// Index 0 is left to the base class (the constrained humanoid), and index 1 writes
        /// sourceComponent's path and key. Any other index is logged and returns false without
        /// changing anything.
        /// </summary>
        public override bool SetComponentReference(int index, string componentpath, string animatablekey)
        {
            switch (index)
            {
                case 0:
                    return base.SetComponentReference(index, componentpath, animatablekey);
                case 1:
                    sourceComponent.componentPath = componentpath;
                    sourceComponent.animatableKey = animatablekey;
                    return true;
                default:
                    _logger.Information($"Index '{index}' is out of bounds");
                    return false;
            }
        }

        /// <summary>
        /// Mirrors SetComponentReference. Out-of-range indices log, return false and set both
        /// outputs to null.
        /// </summary>
        public override bool GetComponentReference(int index, out string componentpath, out string animatablekey)
        {
            switch (index)
            {
                case 0:
                    return base.GetComponentReference(index, out componentpath, out animatablekey);
                case 1:
                    componentpath = sourceComponent.componentPath;
                    animatablekey = sourceComponent.animatableKey;
                    return true;
                default:
                    _logger.Information($"Index '{index}' is out of bounds");
                    componentpath = null;
                    animatablekey = null;
                    return false;
            }
        }

        /// <summary>
        /// The result holds the reference object returned by sourceComponent.Copy(), replacing
        /// whatever base.Copy left in that property.
        /// </summary>
        public override BaseConstraint Copy()
        {
            HumanoidRetargetingConstraint result = base.Copy() as HumanoidRetargetingConstraint;
            result.sourceComponent = sourceComponent.Copy() as ConstraintComponentReference<HumanoidComponent>;
            return result;
        }

        /// <summary>
        /// Compares how many bones of the Spine-to-Chest range each rig has; the first count is
        /// taken from target and the second from source. Equal counts retarget the spine chain bone
        /// by bone. When target has fewer, the hips are retargeted and each target spine bone is
        /// blended from two consecutive source bones. When target has more, nothing is written.
        /// </summary>
        private static void RetargetSpine(HumanoidComponent target, HumanoidComponent source, RetargetingConfigurations config)
        {
            var srcSpineBonesCount = CalculateNumberOfSpineBones(target);
            var dstSpineBonesCount = CalculateNumberOfSpineBones(source);
            if (dstSpineBonesCount == srcSpineBonesCount)
            {
                var spineChain = HumanBodyChainEnumerator.ChainToArray(HumanBodyChainEnumerator.Chain.SPINE);
                for (int i = 0, count = spineChain.Length; i < count; i++)
                {
                    Retarget(spineChain[i], target, source, config);
                }
            }
            else if (srcSpineBonesCount < dstSpineBonesCount)
            {
                Span<float> dstBoneLengths = stackalloc float[srcSpineBonesCount];
                Span<float> srcBoneLengths = stackalloc float[dstSpineBonesCount];

                CalculateSpineBonesLength(target, dstBoneLengths);
                CalculateSpineBonesLength(source, srcBoneLengths);

                Retarget(HumanBodyBone.Hips, target, source, config);
                for (int i = (int)HumanBodyBone.Spine, j = 0; i <= (int)HumanBodyBone.Chest; i++)
                {
                    if (target.GetBoneEntity((HumanBodyBone)i) != null)
                    {
                        // The weight grows with how much longer this target bone is than the
                        // matching source bone, measured against the next source bone, and never
                        // drops below 0. Then j/3 is added. Example: target lengths [0.1, 0.1] and
                        // source [0.1, 0.05, 0.05] give 0 for j = 0 and 1 + 0.333 = 1.333 for j =
                        // 1.
                        float weight = (dstBoneLengths[j] - srcBoneLengths[j]) / srcBoneLengths[j + 1];
                        if (weight < 0)
                        {
                            weight = 0;
                        }
                        weight += 0.33333333f * j;
                        RetargetBlend2((HumanBodyBone)i, (HumanBodyBone)(i + 1), weight, target, source, config.Mirror);

                        j++;
                    }
                }
            }
        }

        /// <summary>
        /// Writes each present spine bone's local offset length into boneLengths in enum order and
        /// returns their sum. The span must hold at least as many entries as bones present; the
        /// caller sizes it from CalculateNumberOfSpineBones on the same rig.
        /// </summary>
        private static float CalculateSpineBonesLength(HumanoidComponent humanoid, Span<float> boneLengths)
        {
            float spineLength = 0;
            int index = 0;
            for (int i = (int)HumanBodyBone.Spine; i <= (int)HumanBodyBone.Chest; i++)
            {
                var transform = humanoid.GetBoneEntity((HumanBodyBone)i);
                if (transform != null)
                {
                    float l = transform.transform.localPosition.Length();
                    boneLengths[index] = l;
                    spineLength += l;
                    index++;
                }
            }

            return spineLength;
        }

        /// <summary>
        /// Counts the HumanBodyBone values from Spine through Chest, in numeric order, that the rig
        /// has mapped.
        /// </summary>
        private static int CalculateNumberOfSpineBones(HumanoidComponent humanoid)
        {
            int spineBones = 0;
            for (int i = (int)HumanBodyBone.Spine; i <= (int)HumanBodyBone.Chest; i++)
            {
                spineBones += humanoid.GetBoneEntity((HumanBodyBone)i) != null ? 1 : 0;
            }

            return spineBones;
        }

        /// <summary>
        /// Builds the destination world rotation twice, as Retarget would: once from bone's source
        /// rotation and once from bone2's. Both use the first destination bone's reference, then
        /// are blended as normalize(q1 + weight * q2). A weight of 0 yields the first rotation, and
        /// larger weights lean toward the second. Returns without writing when a required bone or
        /// the destination root is missing.
        /// </summary>
        private static void RetargetBlend2(HumanBodyBone bone, HumanBodyBone bone2, float weight, HumanoidComponent dst, HumanoidComponent source, bool mirror)
        {
            var boneMirror = mirror ? HumanBodyBoneUtils.GetMirrorBone(bone) : bone;
            var bone2Mirror = mirror ? HumanBodyBoneUtils.GetMirrorBone(bone2) : bone2;

            Entity dstBone = dst.GetBoneEntity(boneMirror);
            Entity srcBone = source.GetBoneEntity(bone);
            Entity srcBone2 = source.GetBoneEntity(bone2);

            if (dstBone == null || srcBone == null || srcBone2 == null || dstBone.root == null)
            {
                return;
            }

            var xAxis = Vector3.UnitX;
            Quaternion mirrorQuat = new Quaternion(xAxis.X, xAxis.Y, xAxis.Z, 0);
            mirrorQuat = Quaternion.Normalize(mirrorQuat);

            // Offset from the source reference to the destination reference for the destination
            // bone, as in Retarget, so a source in reference pose maps onto the destination's
            // reference.
            Quaternion offsetToTarget = source.referencePose.GetRotation(boneMirror, false).Invert() *
                dst.referencePose.GetRotation(boneMirror, false);

            Quaternion localKeyframeRotation = source.referencePose.GetRotation(bone, false).Invert() * srcBone.transform.modelRotation;

            if (mirror)
            {
                localKeyframeRotation = mirrorQuat * localKeyframeRotation * mirrorQuat;
            }
            localKeyframeRotation = source.referencePose.GetRotation(boneMirror, false) * localKeyframeRotation;

            Quaternion modelRotation = dstBone.root.transform.rotation * localKeyframeRotation * offsetToTarget;

            Quaternion offsetToTarget2 = source.referencePose.GetRotation(bone2Mirror, false).Invert() *
                dst.referencePose.GetRotation(boneMirror, false);

            Quaternion localKeyframeRotation2 = source.referencePose.GetRotation(bone2, false).Invert() * srcBone2.transform.modelRotation;

            if (mirror)
            {
                localKeyframeRotation2 = mirrorQuat * localKeyframeRotation2 * mirrorQuat;
            }
            localKeyframeRotation2 = source.referencePose.GetRotation(bone2Mirror, false) * localKeyframeRotation2;

            Quaternion modelRotation2 = dstBone.root.transform.rotation * localKeyframeRotation2 * offsetToTarget2;

            // Quaternion addition followed by normalization, written back in two assignments to
            // the same world rotation.
            dstBone.transform.rotation = modelRotation + modelRotation2 * weight;
            dstBone.transform.rotation = Quaternion.Normalize(dstBone.transform.rotation);
        }
    }
}

/*
 * Bakes the humanoid pose into full-key curves on the layer's time action, one key per
 * post-process frame. OnStartPostProcess walks every bone entity. By default it takes the hip's
 * local position X, Y and Z plus each bone's local rotation; with allTargets true it takes every
 * animation target of the component. For each property it finds or creates the curve stored under
 * a *MainTarget*-prefixed path. OnPostProcessFrame then reads each selected property, or its
 * sub-property when one is set, and writes the value and the frame time into the key at the
 * current frame index.
 */
using System.Collections.Generic;
using Entities.Animation.AnimatablePaths;
using Entities.Animation.AnimXCurves;
using Entities.Animation.Layers;
using Entities.Components;
using Entities.Components.Animation;
using Entities.Helper;
using EntityTypes;
using EntityTypes.Animation;
using Serilog;

namespace Entities.Animation.Layers.PostProcess
{
    public class PostProcessFilterClip : BasePostProcessBakedClip
    {
        /// <summary>
        /// Pairs each selected property path with the curve that receives its values; it is filled
        /// at start and read on every frame.
        /// </summary>
        private List<(AnimatablePath path, IAnimationCurve curve)> bakedCurves;

        private bool allTargets;

        public PostProcessFilterClip(ILogger logger, AnimationClip parentClip, BaseLayer bakedTargetLayer, TimeLong timelineTime)
            : base(logger, parentClip, bakedTargetLayer, timelineTime)
        {
        }

        protected override void OnStartPostProcess(int startFrame, int totalFrames, TimeLong time)
        {
            // Without the humanoid or the animatable, no curves are collected.
            if (postHumanoid == null || postAnimatable == null) return;
            if (bakedTargetLayer == null) return;

            var allTransforms = postHumanoid.GetAllBoneEntities();

            // A fresh list on each start, so a restarted pass does not append to the previous
            // run's entries.
            bakedCurves = new List<(AnimatablePath path, IAnimationCurve curve)>();

            foreach (var entity in allTransforms)
            {
                var transformComponent = entity.transform;

                if (!allTargets)
                {
                    // Only the hip gets position curves; the rotation curve below is added for
                    // every bone, the hip included.
                    if (entity == postHumanoid.GetBoneEntity(HumanBodyBone.Hips))
                    {
                        AddComponentMemberCurves(postAnimatable, transformComponent, "localPosition", "X");
                        AddComponentMemberCurves(postAnimatable, transformComponent, "localPosition", "Y");
                        AddComponentMemberCurves(postAnimatable, transformComponent, "localPosition", "Z");
                    }

                    AddComponentMemberCurves(postAnimatable, transformComponent, "localRotation");
                }
                else
                {                    
                    AddComponentCurves(postAnimatable, transformComponent);
                }
            }
        }

        private void AddComponentMemberCurves(AnimatableComponent animatable, EntityComponent component, string memberName, string subMemberName = null)
        {
            AnimatablePath path;

            if (string.IsNullOrEmpty(subMemberName))
            {
                path = animatable.GetPathForAnimationAttributeInComponentByPropertyName(component, memberName);
            }
            else
            {
                path = animatable.GetPathForAnimationAttributeInComponentByPropertyName(component, memberName, subMemberName);
            }

            // The prefixed path is the key under which the action stores this property's curve, so
            // an existing curve at that key is reused instead of replaced.
            var actionpath = StringUtils.Combine("*MainTarget*", path.ToString());

            var curve = timeAction.GetFCurve(actionpath);
            // A missing curve is created with totalFrames keys, so every frame index written later
            // has a slot; a found curve keeps the key count it already has.
            if (curve == null)
            {
                // explicitly forcing FULL keys
                curve = timeAction.CreateDefaultFCurveForType(path.targetProperty.AccessorType, totalFrames, false, CurveKeyType.FULL);
                timeAction.AddFCurve(actionpath, curve);
            }           

            bakedCurves.Add((path, curve));
        }

        private void AddComponentCurves(AnimatableComponent animatable, EntityComponent component)
        {
            // Takes every animation target path the component offers and prefixes each one in the
            // same way as the member variant.
            var paths = animatable.GetPathsForAnimationTargets(component);
            foreach (var constrainedPath in paths)
            {
                var actionpath = StringUtils.Combine("*MainTarget*", constrainedPath.ToString());

                var curve = timeAction.GetFCurve(actionpath);
                if (curve == null)
                {
                    // explicitly forcing FULL keys
                    curve = timeAction.CreateDefaultFCurveForType(constrainedPath.targetProperty.AccessorType, totalFrames, false, CurveKeyType.FULL);
                    timeAction.AddFCurve(actionpath, curve);
                }
                
                bakedCurves.Add((constrainedPath, curve));
            }
        }

        protected override void OnPostProcessFrame(int currentFrame, TimeLong time, TimeFrameRate postProcessRate)
        {
            // bakedCurves stays null if the start step returned early on a missing target layer,
            // so the frame is skipped.
            if (postHumanoid == null || postAnimatable == null || bakedCurves == null) return;

            foreach (var (path, curve) in bakedCurves)
            {
                // Every stored path is cast to AnimatableAnimationTargetPath; a path of another
                // type throws here.
                var constrained = (AnimatableAnimationTargetPath)path;

                // When the path has a sub-property, only that part is read; otherwise the whole
                // property value is stored.
                if (constrained.subProperty != null)
                {
                    // Time and value are both written at the frame index and overwrite what the
                    // pre-sized curve held there.
                    curve.SetKeyTime(currentFrame, time);
                    curve.SetKeyValue(currentFrame, constrained.subProperty.GetValue());
                }
                else
                {
                    curve.SetKeyTime(currentFrame, time);
                    curve.SetKeyValue(currentFrame, constrained.property.GetValue());
                }
            }
        }

        protected override void OnEndPostProcess(bool isCompleted)
        {
        }

        internal override void OnStatusChange(ProcessStatus oldStatus, ProcessStatus newStatus)
        {
        }
    }
}

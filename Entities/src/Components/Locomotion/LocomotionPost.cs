/*
 * Holds the post-processing animatable properties for a locomotion rig: body position, both foot
 * IK positions, both leg angles and both leg twists, plus the left and right foot-lock curves.
 * EvaluateAllProperties evaluates every property at one time. SmoothBakedCurves builds a smoothed
 * layer from the baked layer of the three position properties. HasBodyPosition and
 * HasKneeAngleSmoothing report readiness only after InitialPostProcessCompleted is set, and
 * ClearLayers empties every property and clears that flag again.
 */
using Entities.Animation.Actions;
using Entities.Animation.AnimXCurves;
using Entities.Animation.AnimXCurves.Filtering;
using Entities.Animation.Constraints;
using Entities.Animation.Layers;
using Entities.Animation.PropertyAnimatable;
using Entities.Extensions;
using EntityMathematics;
using EntityMathematics.Extensions;
using EntityTypes;
using MessagePack;

namespace Entities.Components.Locomotion
{
    public class LocomotionPost
    {
        /// <summary>
        /// Release flag for initial setup of post locomotion properties
        /// useful in a large locomotion animation setting, when we don't want to use brute force post solutions
        /// and this flag will not check for body position, aps or kneeangle smoothness
        /// </summary>
        public bool InitialPostProcessCompleted;

        public PropertyVector3Animatable bodyPositionPost { get; private set; }
        public PropertyVector3Animatable leftFootIKPositionPost { get; private set; }
        public PropertyVector3Animatable rightFootIKPositionPost { get; private set; }
        public PropertyFloatAnimatable leftLegAnglePost { get; private set; }
        public PropertyFloatAnimatable rightLegAnglePost { get; private set; }
        public PropertyFloatAnimatable leftLegTwistPost { get; private set; }
        public PropertyFloatAnimatable rightLegTwistPost { get; private set; }


        public FloatCurve LeftFootLocks { get; private set; }
        public FloatCurve RightFootLocks { get; private set; }



        public LocomotionPost()
        {
            bodyPositionPost = new PropertyVector3Animatable();
            leftFootIKPositionPost = new PropertyVector3Animatable();
            rightFootIKPositionPost = new PropertyVector3Animatable();
            leftLegAnglePost = new PropertyFloatAnimatable();
            rightLegAnglePost = new PropertyFloatAnimatable();
            leftLegTwistPost = new PropertyFloatAnimatable();
            rightLegTwistPost = new PropertyFloatAnimatable();
        }
        /// <summary>
        /// Stores the two curves as given, without copying or validating them; either may be null.
        /// </summary>
        public void SetLockTracks(FloatCurve left, FloatCurve right)
        {
            LeftFootLocks = left;
            RightFootLocks = right;
        }

        public void EvaluateAllProperties(TimeLong time)
        {
            bodyPositionPost.EvaluateCandidate(time);
            leftFootIKPositionPost.EvaluateCandidate(time);
            rightFootIKPositionPost.EvaluateCandidate(time);
            leftLegAnglePost.EvaluateCandidate(time);
            rightLegAnglePost.EvaluateCandidate(time);
            leftLegTwistPost.EvaluateCandidate(time);
            rightLegTwistPost.EvaluateCandidate(time);
        }

        /// <summary>
        /// True only when the flag is set and all three position properties have at least one
        /// layer.
        /// </summary>
        public bool HasBodyPosition()
        {
            return InitialPostProcessCompleted && bodyPositionPost.HasLayers() && leftFootIKPositionPost.HasLayers() && rightFootIKPositionPost.HasLayers();
        }

        /// <summary>
        /// True only when the flag is set and all four leg angle and twist properties have layers.
        /// </summary>
        public bool HasKneeAngleSmoothing()
        {
            return InitialPostProcessCompleted && leftLegAnglePost.HasLayers() && rightLegAnglePost.HasLayers() && leftLegTwistPost.HasLayers() && rightLegTwistPost.HasLayers();
        }

        /// <summary>
        /// Reads the BAKED layer of the three position properties, so those layers must exist. Each
        /// is filtered on a copy, which leaves the baked curves unchanged, and the result is
        /// registered as the SMOOTHBAKED layer. Feather is passed straight to SmoothFCurveFilter.
        /// </summary>
        public void SmoothBakedCurves(int feather = 8)
        {
            var bodyPositionBaked = bodyPositionPost.GetLayerCurves(AnimatableLayerID.BAKED);
            var leftFootIKPositionBaked = leftFootIKPositionPost.GetLayerCurves(AnimatableLayerID.BAKED);
            var rightFootIKPositionBaked = rightFootIKPositionPost.GetLayerCurves(AnimatableLayerID.BAKED);

            IAnimationCurve bodyPositionSmoothBakedTrack = bodyPositionBaked.Copy();
            IAnimationCurve leftFootIKPositionSmoothBakedTrack = leftFootIKPositionBaked.Copy();
            IAnimationCurve rightFootIKPositionSmoothBakedTrack = rightFootIKPositionBaked.Copy();

            SmoothFCurveFilter smoother = new SmoothFCurveFilter
            {
                feather = feather
            };
            smoother.Filter(bodyPositionSmoothBakedTrack);
            smoother.Filter(leftFootIKPositionSmoothBakedTrack);
            smoother.Filter(rightFootIKPositionSmoothBakedTrack);
            bodyPositionPost.AddLayerIfNotExist(AnimatableLayerID.SMOOTHBAKED, true, true, bodyPositionSmoothBakedTrack);
            leftFootIKPositionPost.AddLayerIfNotExist(AnimatableLayerID.SMOOTHBAKED, true, true, leftFootIKPositionSmoothBakedTrack);
            rightFootIKPositionPost.AddLayerIfNotExist(AnimatableLayerID.SMOOTHBAKED, true, true, rightFootIKPositionSmoothBakedTrack);
        }

        internal void ClearLayers()
        {
            bodyPositionPost?.ClearLayers();
            leftFootIKPositionPost?.ClearLayers();
            rightFootIKPositionPost?.ClearLayers();
            leftLegAnglePost?.ClearLayers();
            rightLegAnglePost?.ClearLayers();
            leftLegTwistPost?.ClearLayers();
            rightLegTwistPost?.ClearLayers();
            // Resetting the flag makes both Has methods return false until post-processing sets it
            // again.
            InitialPostProcessCompleted = false;
        }
    }

}

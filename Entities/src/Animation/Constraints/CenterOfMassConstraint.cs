/*
 * Smooths and re-targets a humanoid's hip and feet during playback, using curves produced by a
 * post-process layer that this constraint creates in GetNewPostProcessLayer. Each Execute first
 * calls EvaluatePostProcessCurves, which samples the "Left Final" and "Right Final" foot targets
 * and a per-axis smoothed copy of "Hip Final" into private fields at the current time. Execute
 * then optionally queues debug drawing, and when IK is on it moves the hip and solves each leg
 * toward its foot target. Nothing happens until the layer exists and reports Started.
 */
using System;
using System.Numerics;
using Entities.Animation.AnimXCurves;
using Entities.Animation.AnimXCurves.Filtering;
using Entities.Animation.Layers;
using Entities.Animation.Layers.PostProcess;
using Entities.Components;
using Entities.Components.Physics;
using Entities.Persistence;
using Entities.JalvorixCaptureTools.SensorHub.SmartsuitPro;
using EntityMathematics.Extensions;
using EntityTypes;
using EntityTypes.Animation;
using EntityTypes.Color;
using EntityTypes.ExposedDetails.Attributes;
using MessagePack;
using Serilog;

namespace Entities.Animation.Constraints
{
    /// <summary>
    /// Drives one NewtonComponent, the only reference at index 0, and also acts as the source of
    /// its own post-process layer through IPostProcessable.
    /// </summary>
    [MessagePackObject]
    public class CenterOfMassConstraint : ComponentConstraint<NewtonComponent>, IPostProcessable
    {
        /// <summary>
        /// When false, Execute leaves the hip and feet as they are and only the drawing reflects
        /// the targets.
        /// </summary>
        [ExposedProperty(displayName: "Do IK")]
        [IgnoreMember] public bool doIK = true;
        [ExposedProperty(displayName: "Vertical Hip Smooth")]
        [IgnoreMember] public int SmoothStepsVert = 8;
        [ExposedProperty(displayName: "Horizontal Hip Smooth")]
        [IgnoreMember] public int SmoothStepsHorz = 16;
        [ExposedProperty(displayName: "Snap IK")]
        [IgnoreMember] public bool snappyIK;
        [ExposedProperty(displayName: "DEBUG wireframe")]
        [IgnoreMember] public bool DEBUG;
        [ExposedProperty(displayName: "Trajectory")]
        [IgnoreMember] public bool drawTrajectory;


        [IgnoreMember]
        private PostProcessCenterOfMass _postProcessLayer;

        /// <summary>
        /// Last value sampled from "Left Final"; it keeps its previous value on frames where that
        /// curve is absent.
        /// </summary>
        [IgnoreMember] private Vector3  leftfoot;
        [IgnoreMember] private Vector3  rightfoot;
        /// <summary>
        /// Hip target sampled from the smoothed curve, not from the raw "Hip Final".
        /// </summary>
        [IgnoreMember] private Vector3  hip;
        [IgnoreMember] private Vector3  chest;
        [IgnoreMember] private Vector3  head;
        /// <summary>
        /// Filtered copy of "Hip Final", null until the first evaluation that finds that curve.
        /// </summary>
        [IgnoreMember] private Vector3Curve smoothhipcurve;
        /// <summary>
        /// Feather values the cached smoothed curve was last built with; a mismatch with the
        /// exposed settings forces a rebuild.
        /// </summary>
        [IgnoreMember] internal int  hipsmoothY;
        [IgnoreMember] internal int  hipsmoothXZ;

        [IgnoreMember] public bool     DoProcessing =>  true;

        [IgnoreMember] public override string FriendlyName => "Center of Mass Smoothing";

        [IgnoreMember] public override int componentCount => 1;

        [IgnoreMember] public bool PostProcessInclusive => false;

        [IgnoreMember] public bool RequirePlayback => true;
        

        public override void Execute(ReadOnlySpan<BaseAnimatableReference> animatables, ExecutionOptions options)
        {
            // Skips null options and post-process passes, so only ordinary evaluation moves bones.
            if(options is null || options.isPostProcess)
                return;
            if (!(constrainedComponent.GetReferencedEntityComponent(animatables) is NewtonComponent newton)) 
                return;       
            // Requires GetNewPostProcessLayer to have run and its layer to have started.
            if(_postProcessLayer == null || _postProcessLayer.GetStatus() != BasePostProcessLayer.ProcessStatus.Started)
                return;
            // Refreshes leftfoot, rightfoot and hip before anything below reads them.
            EvaluatePostProcessCurves(newton, options.time);
            
            HumanoidComponent humanoidComponent = newton.humanoidComponent;
            Entity leftfootentity = newton.humanoidComponent.leftfoot.entity;
            Entity rightfootentity = newton.humanoidComponent.rightfoot.entity;

            Vector3 leftdelta = leftfootentity.transform.position - leftfoot;
            Vector3 rightdelta = rightfootentity.transform.position - rightfoot;
            Vector3 hipdelta = (leftdelta + rightdelta) * .5f;
            if (drawTrajectory)
            {
                Matrix4x4 leftmatrix = leftfootentity.transform.localToWorldMatrix;
                Matrix4x4 rightmatrix = rightfootentity.transform.localToWorldMatrix;
                Color leftColor = Color.grey;
                Color rightColor = Color.grey;
                // With IK off, the wireframes are drawn at the targets instead: the sampled
                // positions are written into the fourth column of the copied matrices, with blue
                // and green in place of grey.
                if (!doIK)
                {
                    leftmatrix.M14 = leftfoot.X;
                    leftmatrix.M24 = leftfoot.Y;
                    leftmatrix.M34 = leftfoot.Z;
                    rightmatrix.M14 = rightfoot.X;
                    rightmatrix.M24 = rightfoot.Y;
                    rightmatrix.M34 = rightfoot.Z;
                    leftColor = Color.blue;
                    rightColor = Color.green;
                }

                // The lambda captures the matrices and colours as computed now, but reads DEBUG
                // when the action runs.
                newton.AddDrawAction(() =>
                {
                    if (DEBUG)
                    {
                        leftfootentity.GetComponent<MeshColliderComponent>().DrawWireMesh(leftmatrix, leftColor);
                        rightfootentity.GetComponent<MeshColliderComponent>().DrawWireMesh(rightmatrix, rightColor);
                    }

                    // Draws a window of one second either side of the current time.
                    DrawCurves(options.time - TimeLong.Seconds(1f), options.time + TimeLong.Seconds(1f));
                }, 789311, 0.08f);
            }

            
            // Besides doIK and the Started status, the layer's action must hold at least one
            // curve.
            if (_postProcessLayer is {action: {curveCount: > 0}} && _postProcessLayer?.GetStatus() == BasePostProcessLayer.ProcessStatus.Started && doIK)
            {
                // The hip is placed first so the leg chains built in Kinematic start from the
                // moved hip.
                humanoidComponent.hip.entity.transform.position = hip;
                if (snappyIK)
                {
                    // The empty property pattern rejects a missing curve, so without a "Left Lock"
                    // FloatCurve the left foot stays where it is in snap mode.
                    if (_postProcessLayer.action.baseFCurves.GetBaseCurve("Left Lock") is FloatCurve {
                        } snapleft && snapleft.Evaluate(options.time) > 0)
                        Kinematic(humanoidComponent, HumanBodyBone.LeftFoot, HumanBodyBone.LeftLowerLeg, leftfoot, Vector3.Zero,
                            enforcement);
                }
                else
                    Kinematic(humanoidComponent, HumanBodyBone.LeftFoot, HumanBodyBone.LeftLowerLeg, leftfoot, Vector3.Zero,
                        enforcement);
                if (snappyIK)
                {
                    // Same rule for the right foot, gated by "Right Lock".
                    if (_postProcessLayer.action.baseFCurves.GetBaseCurve("Right Lock") is FloatCurve {
                        } snapRight && snapRight.Evaluate(options.time) > 0)
                        Kinematic(humanoidComponent, HumanBodyBone.RightFoot, HumanBodyBone.RightLowerLeg, rightfoot, Vector3.Zero,
                            enforcement);
                }
                else
                    Kinematic(humanoidComponent, HumanBodyBone.RightFoot, HumanBodyBone.RightLowerLeg, rightfoot, Vector3.Zero,
                        enforcement);
            }
        }

        /// <summary>
        /// Builds a three-joint chain from the end bone's grandparent, parent and itself, so the
        /// bone needs two ancestors. QuickPose pulls the end toward position, and the end's world
        /// rotation saved before the solve is written back afterwards, so the foot keeps its
        /// orientation.
        /// </summary>
        private static void Kinematic(HumanoidComponent humanoidComponent, HumanBodyBone EndBone, HumanBodyBone chainRoot, Vector3 position, Vector3 orientation, float enforcement)
        {
            Entity bone = humanoidComponent.GetBoneEntity(EndBone);
            bone.transform.UnFreezeInternalUpdate();
            Limp limp = new Limp(bone.parent.parent.transform, bone.parent.transform, bone.transform, Vector3.UnitY, false);
            var d1 = Vector3.DistanceSquared(limp.end.position, limp.upper.position);
            var d2 = Vector3.DistanceSquared(limp.upper.position, position);
            Quaternion q = limp.end.rotation;
            KinematicStatic.QuickPose(limp, position);
            bone.transform.rotation = q;
        }


        /// <summary>
        /// Must be called before Execute can do anything, since every later step reads the layer
        /// stored here.
        /// </summary>
        public BasePostProcessLayer GetNewPostProcessLayer(AnimationClip parentClip, BaseLayer targetlayer, ILogger logger)
        {
            _postProcessLayer = new PostProcessCenterOfMass(logger, this, parentClip, targetlayer);
            return _postProcessLayer;
        }

        /// <summary>
        /// Returns early until the layer has started; a curve that is absent leaves its field at
        /// the last value.
        /// </summary>
        internal void EvaluatePostProcessCurves(NewtonComponent newton, TimeLong time)
        {
            if(_postProcessLayer == null || _postProcessLayer.GetStatus() != BasePostProcessLayer.ProcessStatus.Started)
                return;
            if (_postProcessLayer.action.baseFCurves.GetBaseCurve("Left Final") is Vector3Curve lfc)
                leftfoot = lfc.Evaluate(time);
            if (_postProcessLayer.action.baseFCurves.GetBaseCurve("Right Final") is Vector3Curve rfc)
                rightfoot = rfc.Evaluate(time);
            if(_postProcessLayer.action.baseFCurves.GetBaseCurve("Hip Final") is Vector3Curve hipcurve)
            {
                // The cache is keyed only on the two feather settings, so most calls skip straight
                // to evaluating the stored curve.
                if(SmoothStepsVert != hipsmoothY || SmoothStepsHorz != hipsmoothXZ || smoothhipcurve == null)
                {
                    // The first build copies the curve and later builds overwrite the same
                    // instance.
                    if(smoothhipcurve == null)
                        smoothhipcurve = hipcurve.Copy() as Vector3Curve;
                    else smoothhipcurve.CopyFrom(hipcurve);
                    // Y uses the vertical feather and X and Z the horizontal one, 8 and 16 by
                    // default.
                    var filter = new SmoothFCurveFilter() {feather = SmoothStepsVert};
                    filter.Filter(smoothhipcurve.y);
                    filter.feather = SmoothStepsHorz;
                    filter.Filter(smoothhipcurve.x);
                    filter.Filter(smoothhipcurve.z);
                    hipsmoothY = SmoothStepsVert;
                    hipsmoothXZ = SmoothStepsHorz;
                    // Publishes the result as "Hip Smooth" on the time action, updating an
                    // existing curve in place or adding a separate copy.
                    var c = _postProcessLayer.timeAction.fCurves.GetCurve("Hip Smooth");
                    if (c != null)
                        c.CopyFrom(smoothhipcurve);
                    else
                        _postProcessLayer.timeAction.AddFCurve("Hip Smooth", smoothhipcurve.Copy());
                }
                // Evaluated on every call, whether or not the curve was rebuilt.
                hip = smoothhipcurve.Evaluate(time);
            }
        }

        public void DrawCurves(TimeLong start, TimeLong end)
        {
            // Rounds both ends to hundredths of a second so samples fall on a 10 ms grid; for
            // example 3.4567 s becomes 3.46 s.
            start = TimeLong.Seconds(Math.Round(start.GetSecondsDouble() * 100) / 100);
            end = TimeLong.Seconds(Math.Round(end.GetSecondsDouble() * 100) / 100);
            // Shows the smoothed hip in yellow when it exists, and otherwise the raw "Hip" curve.
            if (smoothhipcurve != null)
                DrawPositionCurve(smoothhipcurve, start, end, 100f, Matrix4x4.Identity, Color.yellow);
            else
                DrawPositionCurve("Hip", start, end, !doIK ? Color.yellow : Color.grey);
            // The active set is coloured and the inactive set grey: FK feet when IK is off, Final
            // feet when it is on.
            DrawPositionCurve("Left Foot FK", start, end, !doIK ? Color.blue : Color.grey);
            DrawPositionCurve("Right Foot FK", start, end, !doIK ? Color.green : Color.grey);
            DrawPositionCurve("Right Final", start, end, doIK ? Color.green : Color.grey);
            DrawPositionCurve("Left Final", start, end, doIK ? Color.blue : Color.grey);
            DrawPositionCurve("Head", start, end,  Color.red);
            DrawPositionCurve("Chest", start, end,  Color.cyan);
        }

        /// <summary>
        /// Needs _postProcessLayer already set; ids that are missing or are not a Vector3Curve are
        /// skipped without drawing.
        /// </summary>
        private void DrawPositionCurve(string id, TimeLong start, TimeLong end, Color color)
        {
            if (!(_postProcessLayer.action.baseFCurves.GetBaseCurve(
                    id) is Vector3Curve curve))
                return;
            DrawPositionCurve(curve, start, end, 100, Matrix4x4.Identity, color);
        }

        /// <summary>
        /// Draws one line segment per tick of 1/fps seconds; at 100 fps a two-second window gives
        /// 200 segments, each end passed through transform.
        /// </summary>
        private void DrawPositionCurve(Vector3Curve postion, TimeLong start, TimeLong end, float fps, Matrix4x4 transform, Color color)
        {
            TimeLong tick = TimeLong.Seconds(1f / fps);
            TimeLong current = start;
            Vector3 lastpos = transform.MultiplyPoint(postion.Evaluate(start));
            Color darker = color * 0.7f;
            while (current < end)
            {
                current += tick;
                var pos = transform.MultiplyPoint(postion.Evaluate(current));
                // Flips shade every 0.05 s: at 1.23 s, 1.23 × 20 = 24.6 rounds to 25, which is
                // odd, so that segment uses the darker colour.
                var even = Math.Round((double) (current.GetSeconds() * 20)) % 2 == 1;

                // Each segment's gizmo id is the millisecond time of its end point.
                EntitiesGizmo.DrawLine($"{current.GetMilliseconds()}", lastpos,
                    pos, even ? darker : color);
                lastpos = pos;
            }
        }
    }
}

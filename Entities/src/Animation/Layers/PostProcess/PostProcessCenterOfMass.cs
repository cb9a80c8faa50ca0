/*
 * Samples a humanoid pass into curves and derives foot curves with slide offsets. OnBegin sizes
 * sampled Vector3 curves to totalFrames for the hip, chest, head, both feet, the center of mass
 * and two MonkeyFoot outputs, then clears every curve on the source layer's action. OnFrame writes
 * one key per curve at the frame index, reading bone positions, GetCenterOfMass and
 * MonkeyFoot.Update. OnComplete closes the curves, offsets the MonkeyFoot keys and stores
 * everything on this layer's action. It then runs FixFootSlide for each foot against that foot's
 * lock track from the actor clip and stores the merged results.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using EntityTypes;
using EntityTypes.Animation;
using Entities.Animation.Actions;
using Entities.Animation.AnimXCurves;
using Entities.Animation.Constraints;
using Entities.Components;
using Entities.Components.Animation;
using Entities.Components.Locomotion;
using Serilog;

namespace Entities.Animation.Layers.PostProcess
{
    public class PostProcessCenterOfMass : DefaultPostProcessLayer
    {
        private NewtonComponent _newtonComponent;
        private BaseLayer _targetLayer;

        private Vector3Curve hip = null;
        private Vector3Curve com = null;
        private Vector3Curve chest = null;
        private Vector3Curve head = null;
        private Vector3Curve footLeft = null;
        private Vector3Curve footRight = null;
        private Vector3Curve _leftfootMonkey = null;
        private Vector3Curve _rightfootMonkey = null;
        private MonkeyFoot _leftmonkeyfoot;
        private MonkeyFoot _rightmonkeyfoot;
        private Entity leftFoot;
        private Entity rightFoot;

        private Vector3 _averageLeftFootPosition;
        private Vector3 _averageRightFootPosition;

        public PostProcessCenterOfMass(ILogger logger, CenterOfMassConstraint postprocessable, AnimationClip parentClip, BaseLayer sourcelayer) : base(logger, postprocessable, parentClip, sourcelayer)
        {
            // Repeats the base constructor's lookup into a private field, so it also needs a
            // non-empty animatable list.
            _newtonComponent = ((List<AnimatableReference>)animatables)[0].target.component.entity.GetComponent<NewtonComponent>();
            _targetLayer = sourcelayer;
            action.name = "Center Of Mass";
        }

        /// <summary>
        /// Finds the two lock curves through the shortcuts labelled "Left Foot" and "Right Foot" on
        /// the layer with the given role; a layer without a time action yields null curves.
        /// </summary>
        private void GetFootLockTracks(ActorClip actorclip, out IAnimationCurve leftFootLock, out IAnimationCurve rightFootLock)
        {
            var timelayer = actorclip.GetLayerByRole(ActorClip.LayerRole.SmartsuitPro);

            var shortcut = timelayer.curveShortcuts.Find(x => x.Label == "Left Foot");
            leftFootLock = timelayer.timeAction?.GetFCurve(shortcut.FullPath);
            var shortcut2 = timelayer.curveShortcuts.Find(x => x.Label == "Right Foot");
            rightFootLock = timelayer.timeAction?.GetFCurve(shortcut2.FullPath);
        }

        public override void OnBegin(TimeLong time)
        {
            logger.Information("Begin " + time.ToString());
            // All curves are sized to totalFrames, which the base loop sets before it calls
            // OnBegin.
            hip = new Vector3Curve(totalFrames, CurveKeyType.SAMPLED);
            com = new Vector3Curve(totalFrames, CurveKeyType.SAMPLED);
            chest = new Vector3Curve(totalFrames, CurveKeyType.SAMPLED);
            head = new Vector3Curve(totalFrames, CurveKeyType.SAMPLED);
            footLeft = new Vector3Curve(totalFrames, CurveKeyType.SAMPLED);
            footRight = new Vector3Curve(totalFrames, CurveKeyType.SAMPLED);

            // Each curve opened here gets its EndChanges call in OnComplete.
            hip.BeginChanges();
            chest.BeginChanges();
            head.BeginChanges();

            com.BeginChanges();
            footLeft.BeginChanges();
            footRight.BeginChanges();

            leftFoot = _newtonComponent.humanoidComponent.GetBoneEntity(HumanBodyBone.LeftFoot);
            rightFoot = _newtonComponent.humanoidComponent.GetBoneEntity(HumanBodyBone.RightFoot);
            _leftmonkeyfoot = new MonkeyFoot();
            // Each MonkeyFoot is tied to its foot bone's transform and starts in the locked state;
            // OnFrame samples its Update result every frame.
            _leftmonkeyfoot.Init(leftFoot.transform, totalFrames, 0.0f);
            _leftmonkeyfoot.SetRuntimeData(new MonkeyFootRuntimeData { locked = true });
            _leftfootMonkey = new Vector3Curve(totalFrames, CurveKeyType.SAMPLED);
            _averageLeftFootPosition = Vector3.Zero;

            _rightmonkeyfoot = new MonkeyFoot();
            _rightmonkeyfoot.Init(rightFoot.transform, totalFrames, 0.0f);
            _rightmonkeyfoot.SetRuntimeData(new MonkeyFootRuntimeData { locked = true });
            _rightfootMonkey = new Vector3Curve(totalFrames, CurveKeyType.SAMPLED);
            _averageRightFootPosition = Vector3.Zero;
            // The source layer's curves are cleared only when its action is a TimeAction.
            if (!(_targetLayer.action is TimeAction carrier))
                return;

            carrier.RemoveAllFCurves();
        }

        public override void OnFrame(int frame, TimeLong time)
        {
            // The base loop has already played this frame's time, so these positions belong to
            // that frame.
            var hipsPosition = _newtonComponent.humanoidComponent.hip.entity.transform.position;
            var chestPosition = _newtonComponent.humanoidComponent.chest.entity.transform.position;
            var headPosition = _newtonComponent.humanoidComponent.head.entity.transform.position;
            var footLeftPosition = _newtonComponent.humanoidComponent.leftfoot.entity.transform.position;
            var footRightPosition = _newtonComponent.humanoidComponent.rightfoot.entity.transform.position;
            var com = _newtonComponent.GetCenterOfMass();

            // The local com holds the center of mass, and this.com is the curve field that
            // receives it.
            hip.SetKeyGrow(frame, time, hipsPosition);
            this.com.SetKeyGrow(frame, time, com);
            chest.SetKeyGrow(frame, time, chestPosition);
            head.SetKeyGrow(frame, time, headPosition);
            footLeft.SetKeyGrow(frame, time, footLeftPosition);
            footRight.SetKeyGrow(frame, time, footRightPosition);

            _leftfootMonkey.SetKeyGrow(frame, time, _leftmonkeyfoot.Update());
            _rightfootMonkey.SetKeyGrow(frame, time, _rightmonkeyfoot.Update());
        }

        public override void OnComplete(TimeLong time)
        {
            hip.EndChanges();
            com.EndChanges();
            chest.EndChanges();
            head.EndChanges();
            footLeft.EndChanges();
            footRight.EndChanges();
            _leftfootMonkey.EndChanges();
            _rightfootMonkey.EndChanges();

            _averageLeftFootPosition /= totalFrames;
            _averageRightFootPosition /= totalFrames;

            // Zeroing Y keeps the added offset on the ground plane, so the loop below shifts keys
            // only horizontally.
            _averageLeftFootPosition.Y = 0;
            _averageRightFootPosition.Y = 0;

            // Adds the same offset to every key index from 0 to totalFrames - 1.
            for (var i = 0; i < totalFrames; i++)
            {
                _leftfootMonkey.SetKeyValue(i, _leftfootMonkey.GetKeyValue(i) + _averageLeftFootPosition);
                _rightfootMonkey.SetKeyValue(i, _rightfootMonkey.GetKeyValue(i) + _averageRightFootPosition);
            }

            // Unless this layer's action is a TimeAction, nothing is stored and the foot-slide
            // step is skipped.
            if (!(action is TimeAction))
                return;

            AddOrReplaceFCurve("Hip", hip);
            AddOrReplaceFCurve("Chest", chest);
            AddOrReplaceFCurve("Head", head);
            AddOrReplaceFCurve("Left Foot FK", footLeft);
            AddOrReplaceFCurve("Right Foot FK", footRight);

            AddOrReplaceFCurve("Left monkey", _leftfootMonkey);
            AddOrReplaceFCurve("Right monkey", _rightfootMonkey);

            var activeAnimation = animationClip as ActorClip;

            // Each lock track sets both the segments and the blend weights for its foot in
            // FixFootSlide.
            GetFootLockTracks(activeAnimation, out var leftFootLock, out var rightFootLock);
            var left = FixFootSlide(footLeft, _leftfootMonkey, leftFootLock, out var leftFootSlide, out var leftMonkeySlide, out var blendCurveLeft);
            var right = FixFootSlide(footRight, _rightfootMonkey, rightFootLock, out var rightFootSlide, out var rightMonkeySlide, out var blendCurveRight);

            AddOrReplaceFCurve("Left pos slide", leftFootSlide);
            AddOrReplaceFCurve("Left monkey slide", leftMonkeySlide);
            AddOrReplaceFCurve("Right pos slide", rightFootSlide);
            AddOrReplaceFCurve("Right monkey slide", rightMonkeySlide);


            AddOrReplaceFCurve("Left Final", left);
            AddOrReplaceFCurve("Right Final", right);

            // The hip curve is stored twice, under "Hip" and "Hip Final"; an existing "Hip Final"
            // curve of the same type receives a copy of its keys.
            AddOrReplaceFCurve("Hip Final", hip);

            (_postProcessable as CenterOfMassConstraint).hipsmoothY = -1;
        }

        /// <summary>
        /// Walks the lock curve key by key. Each key opens a segment that runs to the next key's
        /// time, or to the position curve's end time for the last key, and the walk stops once a
        /// segment reaches that end.
        /// </summary>
        public static Vector3Curve FixFootSlide(Vector3Curve positionCurve, Vector3Curve monkeyCurve, IAnimationCurve lockCurve, out Vector3Curve positionSlide, out Vector3Curve monkeySlide, out FloatCurve blendCurve)
        {
            positionSlide = new Vector3Curve(0, CurveKeyType.FULL, TimeLong.zero, 100, false);
            monkeySlide = new Vector3Curve(0, CurveKeyType.FULL, TimeLong.zero, 100, false);
            var curTime = TimeLong.zero;
            for (var i = 0; i < lockCurve.keyCount && curTime < positionCurve.endTime; i++)
            {
                var blend = (float)lockCurve.GetKeyValue(i);               
                var startTime = lockCurve.GetKeyTime(i);
                // E.g. lock keys at 0 s, 1 s and 3 s on a 4 s position curve give the segments
                // 0–1, 1–3 and 3–4.
                var endTime = i + 1 < lockCurve.keyCount ? lockCurve.GetKeyTime(i + 1) : positionCurve.endTime;
                curTime = endTime;
                var startIndex = positionCurve.GetNearestIndex(startTime);
                // Clamping keeps the end index inside the curve when the segment end falls past
                // its last key.
                var endIndex = Math.Min(positionCurve.GetNearestIndex(endTime), positionCurve.keyCount - 1);

                var avgFootValue = AvgValueForIndexRange(positionCurve, startIndex, endIndex);
                var avgMonkeyValue = AvgValueForIndexRange(monkeyCurve, startIndex, endIndex);

                var startFootValue = positionCurve.GetKeyValue(startIndex);
                var endFootValue = positionCurve.GetKeyValue(endIndex);
                var startMonkey = monkeyCurve.GetKeyValue(startIndex);
                var endMonkey = monkeyCurve.GetKeyValue(endIndex);

                // monkeyDiff is the horizontal gap between the average foot position and the
                // average MonkeyFoot position over the segment; its vertical part moves into
                // monkeyDiffHeight.
                var monkeyDiff = (avgFootValue - avgMonkeyValue);
                var monkeyDiffHeight = new Vector3(0, monkeyDiff.Y, 0);
                monkeyDiff.Y = 0;

                // Each plane difference is the MonkeyFoot value at a segment boundary minus its
                // segment average, less the vertical gap.
                var startMonkeyPlaneDiff = startMonkey - avgMonkeyValue - monkeyDiffHeight;
                var endMonkeyPlaneDiff = endMonkey - avgMonkeyValue - monkeyDiffHeight;

                // Gives how far the foot must move at each boundary to sit at its segment average
                // plus the MonkeyFoot deviation; e.g. an average of (1,0,0), a deviation of
                // (0.1,0,0) and a start foot of (1.3,0,0) give (-0.2,0,0).
                var slideStart = (avgFootValue + startMonkeyPlaneDiff) - startFootValue;
                var slideEnd = (avgFootValue + endMonkeyPlaneDiff) - endFootValue;                
                // Only segments with a positive lock value add keys. A zero lock on the first key
                // instead anchors both slide curves at time zero, and other unlocked segments add
                // nothing.
                if (blend > 0.0f)
                {
                    monkeySlide.AddKey(startTime, monkeyDiff);
                    monkeySlide.AddKey(endTime, monkeyDiff);

                    // Every locked segment after the first places a zero offset key halfway
                    // between the previous lock key and this segment's start; e.g. a previous key
                    // at 1 s and a start at 3 s give a key at 2 s.
                    if (i > 0)
                    {
                        var prevTime = lockCurve.GetKeyTime(i - 1);
                        var midTime = TimeLong.Seconds((startTime.GetSeconds() + prevTime.GetSeconds()) * 0.5);
                        positionSlide.AddKey(midTime, Vector3.Zero);
                    }

                    positionSlide.AddKey(startTime, slideStart);
                    positionSlide.AddKey(endTime, slideEnd);
                }
                else if (i == 0 && blend == 0.0f)
                {
                    monkeySlide.AddKey(TimeLong.zero, monkeyDiff);
                    positionSlide.AddKey(TimeLong.zero, Vector3.Zero);
                }
            }
            // The lock curve's copy must be a FloatCurve or the cast throws. It is returned as
            // blendCurve and also passed to the final merge.
            blendCurve = (FloatCurve)lockCurve.Copy();

            var other = FCurveUtils.MergeCurves(positionCurve, positionSlide);
            var monkey = FCurveUtils.MergeCurves(monkeyCurve, monkeySlide);
            return FCurveUtils.MergeCurves(other, monkey, blendCurve);
        }

        /// <summary>
        /// Averages keys from indexStart up to, but not including, indexEnd; e.g. indices 2 to 5
        /// average keys 2, 3 and 4.
        /// </summary>
        private static Vector3 AvgValueForIndexRange(Vector3Curve curve, int indexStart, int indexEnd)
        {
            var avgFootValue = Vector3.Zero;
            for (var i = indexStart; i < indexEnd; i++)
            {
                avgFootValue += curve.GetKeyValue(i);
            }

            return avgFootValue / (indexEnd - indexStart);
        }
    }
}

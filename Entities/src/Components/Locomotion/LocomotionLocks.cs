/*
 * Rebuilds the left and right foot-lock curves of a recorded take from the suit's foot tracks.
 * ProduceNewFootLocksForSmartsuit pulls foot position and rotation tracks and the foot sensor
 * acceleration curves, then resamples and smooths them. It hands them to FootLockProbability,
 * which replays every key through a BipedalLocomotionLockMaster to get per-key lock values. Those
 * values are smoothed again and cut into on/off curves by BinaryCurve at a 0.1 threshold.
 * RemoveSmallGabs then cleans out short segments before the results overwrite the foot analyzer's
 * isLocked curves, whose earlier contents are first kept in backup curves.
 */
using System.Linq;
using System.Runtime.CompilerServices;
using Entities.Animation.Actions;
using Entities.Animation.AnimXCurves;
using Entities.Animation.AnimXCurves.Filtering;
using Entities.Animation.Constraints;
using Entities.Animation.Layers;
using Entities.Components.LiveInput;
using EntityMathematics;
using EntityMathematics.Extensions;
using EntityTypes;

namespace Entities.Components.Locomotion
{
    public static class LocomotionLocks
    {

        /// <summary>
        /// Builds a step curve with a key only where the value crosses the threshold; key i is
        /// compared with threshold key i, or with threshold key 0 when the threshold curve is
        /// shorter. For values 0.05, 0.2, 0.3, 0.05 at threshold 0.1 it keys 0 at time zero, 1 at
        /// the second key's time and 0 at the fourth's.
        /// </summary>
        static FloatCurve BinaryCurve(FloatCurve valueCurve, FloatCurve threshOldCurve)
        {
            float threshvalue(int index)
            {
                if (index < threshOldCurve.keyCount)
                    return threshOldCurve.GetKeyValue(index);
                return threshOldCurve.GetKeyValue(0);
            }

            var binaryCurve = new FloatCurve(0, CurveKeyType.SMALL_BYTE, false, 4);
            var previousBinary = valueCurve.GetKeyValue(0) > threshOldCurve.GetKeyValue(0);
            binaryCurve.AddKey(TimeLong.zero, previousBinary ? 1 : 0);

            for (int i = 1; i < valueCurve.keyCount; i++)
            {
                var currentBinary = valueCurve.GetKeyValue(i) > threshvalue(i);
                if (previousBinary != currentBinary)
                {
                    var timing = valueCurve.GetKeyTime(i);
                    binaryCurve.AddKey(timing, currentBinary);
                    previousBinary = currentBinary;
                }
            }
            // A curve ending in the on state gets a closing key of 1 at the end time, so the last
            // segment has a length.
            if (previousBinary)
            {
                binaryCurve.AddKey(valueCurve.endTime, 1f);
            }
            return binaryCurve;
        }

        /// <summary>
        /// Works from the last segments toward the first. Key i starts the segment lasting
        /// currentDur, with previousDur before it and nextDur after it. Indices without a key i+2
        /// are skipped, and i never reaches 0, so the first segment is never the one tested.
        /// </summary>
        static void RemoveSmallGabs(FloatCurve binaryCurve, float minimumDuration = .05f)
        {
            for (int i = binaryCurve.keyCount; i > 0; i--)
            {
                int previousP = i - 1;
                int nextP = i + 1;
                int afterNextP = i + 2;
                if (afterNextP > binaryCurve.keyCount - 1)
                    continue;
                // isLock marks a segment whose key value is 0.
                var isLock = binaryCurve.GetKeyValue(i) == 0;
                var previousTime = binaryCurve.GetKeyTime(previousP);
                var currentTime = binaryCurve.GetKeyTime(i);
                var nextTime = binaryCurve.GetKeyTime(nextP);
                var afterNextTime = binaryCurve.GetKeyTime(afterNextP);

                float previousDur = (currentTime - previousTime).GetSeconds();
                float currentDur = (nextTime - currentTime).GetSeconds();
                float nextDur = (afterNextTime - nextTime).GetSeconds();

                if (currentDur < minimumDuration)
                {
                    bool remove = false;
                    bool smallNeighbours = previousDur <= minimumDuration || nextDur <= minimumDuration;

                    // A short 0 segment passes this test whatever its neighbours' durations, so it
                    // is always removed; a short 1 segment is removed only when both neighbours
                    // are under 0.25 s.
                    if ((isLock && (smallNeighbours || previousDur > minimumDuration && nextDur > minimumDuration)) ||
                        !isLock && (previousDur < .25f && nextDur < .25f))
                        remove = true;

                    if (remove)
                    {
                        // Removing the later key first keeps index i valid; dropping both keys
                        // merges the short segment with its neighbours.
                        binaryCurve.RemoveKeyAt(nextP);
                        binaryCurve.RemoveKeyAt(i);
                    }
                    else if (!isLock)
                    {
                        // A short 1 segment after a long one is widened to the minimum by moving
                        // its start earlier: with minimum 0.1, previous 0.6 s and current 0.04 s,
                        // the key moves back 0.06 s, leaving 0.54 s and 0.1 s.
                        if (previousDur > .5f)
                            binaryCurve.SetKeyTime(i, nextTime - TimeLong.Seconds(minimumDuration));
                    }
                }
                else if (!isLock)
                {
                    // A 1 segment longer than 0.25 s is ended 0.05 s sooner by moving its closing
                    // key earlier.
                    if (currentDur > .25f)
                    {
                        binaryCurve.SetKeyTime(nextP, nextTime - TimeLong.Seconds(.05f));
                    }
                }
            }


        }

        /// <summary>
        /// Returns without changes when the action is not a TimeAction, either target component is
        /// missing, either foot acceleration curve is missing, or either analyzer isLocked curve is
        /// missing.
        /// </summary>
        public static void ProduceNewFootLocksForSmartsuit(BaseLayer sspLayer, bool addDebugTrack = false)
        {
            if (!(sspLayer.action is TimeAction action))
                return;

            var newton = sspLayer.GetAnimatableTarget("*MainTarget*").target.component.entity.GetComponent<NewtonComponent>();
            var ssc = sspLayer.GetAnimatableTarget("SmartSuitPro").target.component.entity.GetComponent<SmartsuitProComponent>();
            if (newton == null || ssc == null)
                return;

            var constraint = action.GetFirstConstraintByType<SmartsuitProConstraint>();
            constraint.GetProcessLayer();

            var ssp_leftAccel = (Vector3Curve)action.GetFCurve(@"SmartSuitPro|@.LeftFoot (03).!.MCUSensorComponent.&.Acceleration");
            var ssp_rightAccel = (Vector3Curve)action.GetFCurve(@"SmartSuitPro|@.RightFoot (83).!.MCUSensorComponent.&.Acceleration");

            if (ssp_leftAccel == null || ssp_rightAccel == null)
                return;

            SmoothFCurveFilter smoother = new() { feather = 10 };
            FloatCurve leftFoot = null;
            FloatCurve rightFoot = null;

            if (newton != null && ssc != null)
            {
                SmartsuitProFastSolver.ExtractFootBoneTranformTracks(action, ssc, newton,
                    out var leftFootPos, out var rightFootPos, out var leftFootRot, out var rightFootRot);

                // Every track is resampled with the same argument so FootLockProbability can read
                // all six curves at the same key index.
                leftFootPos = leftFootPos.ResampleCurve(100);
                rightFootPos = rightFootPos.ResampleCurve(100);
                leftFootRot = leftFootRot.ResampleCurve(100);
                rightFootRot = rightFootRot.ResampleCurve(100);
                ssp_leftAccel = ssp_leftAccel.ResampleCurve(100);
                ssp_rightAccel = ssp_rightAccel.ResampleCurve(100);

                smoother.feather = 3;
                smoother.Filter(leftFootPos);
                smoother.Filter(rightFootPos);
                smoother.Filter(leftFootRot);
                smoother.Filter(rightFootRot);

                FootLockProbability(leftFootPos, rightFootPos, leftFootRot, rightFootRot,
                    ssp_leftAccel, ssp_rightAccel, out var locks, out var meta, out var names);

                // One constant key of 0.1; BinaryCurve falls back to key 0 for every later index,
                // so the threshold is 0.1 throughout.
                var thresholdCurve = new FloatCurve(1, CurveKeyType.SMALL, true, 4);
                thresholdCurve.SetKey(0, TimeLong.zero, .1f);
                thresholdCurve._postInfinityType = InfinityType.Constant;

                // The feather is 3 for the pose tracks and 5 for the lock curves.
                smoother.feather = 5;
                smoother.Filter(locks.z);
                smoother.Filter(locks.y);

                // FootLockProbability stores the left foot in z and the right foot in y.
                leftFoot = BinaryCurve(locks.z, thresholdCurve);
                rightFoot = BinaryCurve(locks.y, thresholdCurve);

                // Passes 0.1 s, overriding the 0.05 s default of RemoveSmallGabs.
                const float minimumDur = .1f;
                RemoveSmallGabs(leftFoot, minimumDur);
                RemoveSmallGabs(rightFoot, minimumDur);

                // Optionally writes the raw lock values and each meta value of the lock master to
                // curves on the main target. It copies into existing curves of the right type and
                // adds new ones otherwise.
                if (locks != null && addDebugTrack)
                {
                    if (action.TryGetFCurve("*MainTarget*", "?.FeetLockDebugTrack", out var debug))
                    {
                        if (debug is Vector3Curve vector3Curve)
                        {
                            vector3Curve.CopyFrom(locks);
                        }
                        else
                        {
                            // Additions to the action happen under a lock on the action object, so
                            // they are serialized with other code locking that object.
                            lock (action)
                                action.AddFCurve("*MainTarget*", "?.FeetLockDebugTrack", locks);
                        }
                    }
                    else
                    {
                        lock (action)
                            action.AddFCurve("*MainTarget*", "?.FeetLockDebugTrack", locks);
                    }

                    for (int i = 0; i < meta.Length; i++)
                    {
                        var path = $"?.{names[i]}";
                        if (action.TryGetFCurve("*MainTarget*", path, out var fc) && fc is FloatCurve floatCurve)
                        {
                            floatCurve.CopyFrom(meta[i]);
                        }
                        else
                        {
                            lock (action)
                                action.AddFCurve("*MainTarget*", path, meta[i]);
                        }
                    }
                }
            }
            if (leftFoot == null || rightFoot == null)
                return;

            var leftFootAna = action.GetFCurve("*MainTarget*",
                @$"@.Root.@.Hips.@.LeftThigh.@.LeftShin.@.LeftFoot.!.BipedGaitFootAnalyzerComponent.{nameof(BipedGaitFootAnalyzerComponent.isLocked)}");
            var rightFootAna = action.GetFCurve("*MainTarget*",
                @$"@.Root.@.Hips.@.RightThigh.@.RightShin.@.RightFoot.!.BipedGaitFootAnalyzerComponent.{nameof(BipedGaitFootAnalyzerComponent.isLocked)}");
            if (leftFootAna == null || rightFootAna == null)
                return;

            // Backups are created only when missing, so repeated runs keep the analyzer curves as
            // they were before the first run.
            lock (action)
            {
                var leftFootAnaBackup = action.GetFCurve("*MainTarget*",
                    @"@.Root.@.Hips.@.LeftThigh.@.LeftShin.@.LeftFoot.!.BipedGaitFootAnalyzerComponent.isLockedBackup");
                if (leftFootAnaBackup == null)
                {
                    leftFootAnaBackup = leftFootAna.Copy();
                    action.AddFCurve("*MainTarget*",
                        @"@.Root.@.Hips.@.LeftThigh.@.LeftShin.@.LeftFoot.!.BipedGaitFootAnalyzerComponent.isLockedBackup", leftFootAnaBackup);
                }
                var rightFootAnaBackup = action.GetFCurve("*MainTarget*",
                    @"@.Root.@.Hips.@.RightThigh.@.RightShin.@.RightFoot.!.BipedGaitFootAnalyzerComponent.isLockedBackup");
                if (rightFootAnaBackup == null)
                {
                    rightFootAnaBackup = rightFootAna.Copy();
                    action.AddFCurve("*MainTarget*",
                        @"@.Root.@.Hips.@.RightThigh.@.RightShin.@.RightFoot.!.BipedGaitFootAnalyzerComponent.isLockedBackup", rightFootAnaBackup);
                }
            }

            // The analyzer curves are overwritten in place with the cleaned step curves.
            leftFootAna.CopyFrom(leftFoot);
            rightFootAna.CopyFrom(rightFoot);
        }

        /// <summary>
        /// Replays all keys through one BipedalLocomotionLockMaster. The output copies the left
        /// position curve to inherit its key times. Every input curve is read at the same index, so
        /// each needs at least as many keys as that copy. x stays 0, y receives the right lock and
        /// z the left lock.
        /// </summary>
        static void FootLockProbability(Vector3Curve leftFootposition,
            Vector3Curve rightFootPosition,
            QuaternionCurve leftFootrotation,
            QuaternionCurve rightFootrotation,
            Vector3Curve leftAcceleration,
            Vector3Curve rightAcceleration,
            out Vector3Curve probabilityCurve,
            out FloatCurve[] metaCurves,
            out string[] metaNames
            )
        {
            probabilityCurve = leftFootposition.Copy() as Vector3Curve;

            float leftLocking, rightLocking;
            var prop = 0f;
            var time = leftFootposition.GetKeyTime(0);

            var params_ = new ContactInput[] { new ContactInput(leftFootposition.GetKeyValue(0), leftFootrotation.GetKeyValue(0), leftAcceleration.GetKeyValue(0)),
                new ContactInput(rightFootPosition.GetKeyValue(0), rightFootrotation.GetKeyValue(0),rightAcceleration.GetKeyValue(0))};
            // The master is built from the first key, and the loop then updates it again with key
            // 0.
            var master = new BipedalLocomotionLockMaster(params_);

            var metaCount = master.Meta.Count;
            metaCurves = new FloatCurve[metaCount];
            // Names are taken once here and per-key values are read by position from Meta.Values,
            // so index m pairs a name with its value as long as the entries keep their order. Each
            // meta curve copies the left x track to get matching key times.
            metaNames = master.Meta.Keys.ToArray();
            if (metaCount > 0)
            {
                for (int i = 0; i < metaCount; i++)
                {
                    metaCurves[i] = leftFootposition.x.Copy() as FloatCurve;
                }
            }
            for (int i = 0; i < probabilityCurve.x.keyCount; i++)
            {
                var currentTime = leftFootposition.GetKeyTime(i);
                time = currentTime;

                // Inputs are built fresh for each key and passed with that key's time.
                params_ = new ContactInput[] { new ContactInput(leftFootposition.GetKeyValue(i), leftFootrotation.GetKeyValue(i), leftAcceleration.GetKeyValue(i)),
                    new ContactInput(rightFootPosition.GetKeyValue(i), rightFootrotation.GetKeyValue(i),rightAcceleration.GetKeyValue(i))};
                master.Update(params_, time);

                leftLocking = master.Locks[(int)FootPoint.LEFT];
                rightLocking = master.Locks[(int)FootPoint.RIGHT];

                if (master.Meta.Count > 0)
                {
                    var metavalues = master.Meta.Values.ToArray();
                    for (int m = 0; m < metaCount; m++)
                    {
                        metaCurves[m].SetKeyValue(i, metavalues[m]);
                    }
                }


                probabilityCurve.x.SetKeyValue(i, prop);
                probabilityCurve.y.SetKeyValue(i, rightLocking);
                probabilityCurve.z.SetKeyValue(i, leftLocking);
            }
        }
    }
}

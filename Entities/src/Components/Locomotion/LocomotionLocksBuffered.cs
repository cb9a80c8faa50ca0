/*
 * Turns foot-contact data from a recorded action into per-foot lock curves and writes them over
 * the action's foot-lock tracks. ProduceNewFootLocksForSmartsuit collects foot position and
 * rotation tracks from SmartsuitProFastSolver and acceleration tracks from the action, resamples
 * all six, and passes them to FootLockProbabilityWithBuffer. That method runs a
 * BufferedBipedalLocomotionLockMaster over every key and records a 0/1 lock state per foot. Before
 * the computed curves replace the isLocked tracks, a backup copy of each track is stored once
 * under an isLockedBackup path. BinaryCurve and RemoveSmallGabs are private helpers that threshold
 * a value curve into a step curve and then tidy short steps.
 */
using Entities.Animation.Actions;
using Entities.Animation.AnimXCurves;
using Entities.Animation.AnimXCurves.Filtering;
using Entities.Animation.Constraints;
using Entities.Animation.Layers;
using Entities.Animation.PropertyAnimatable;
using Entities.Components.LiveInput;
using Entities.Extensions;
using EntityMathematics;
using EntityMathematics.Extensions;
using EntityTypes;
using System.Numerics;

namespace Entities.Components.Locomotion
{
    public static class LocomotionLocksBuffered
    {
        /// <summary>
        /// Returns the threshold key at the same index as the value key when the threshold curve
        /// has that many keys, else its first key, so a one-key threshold curve acts as a constant
        /// threshold.
        /// </summary>
        private static float threshvalue(int index,FloatCurve threshOldCurve)
        {
            if (index < threshOldCurve.keyCount)
            {
                return threshOldCurve.GetKeyValue(index);
            }
            else
            {
                return threshOldCurve.GetKeyValue(0);
            }

        }
        /// <summary>
        /// Builds a step curve that holds 1 wherever the value is strictly above the threshold and
        /// 0 otherwise, keyed only where the state changes. For example, values 0.2, 0.8, 0.9, 0.1
        /// against a constant 0.5 give keys 0 at time zero, 1 at the second key's time and 0 at the
        /// fourth key's time.
        /// </summary>
        private static FloatCurve BinaryCurve(FloatCurve valueCurve, FloatCurve threshOldCurve)
        {
            
            var newCurve = new FloatCurve(0, CurveKeyType.SMALL_BYTE, false, 4);
            // The first state is always keyed at time zero, even when the value curve itself
            // starts later.
            bool curveValue = valueCurve.GetKeyValue(0) > threshOldCurve.GetKeyValue(0);
            newCurve.AddKey(TimeLong.zero, curveValue ? 1 : 0);

            for (int i = 1; i < valueCurve.keyCount; i++)
            {
                bool newCurveValue = valueCurve.GetKeyValue(i) > threshvalue(i, threshOldCurve);
                if (curveValue != newCurveValue)
                {
                    TimeLong keyTime = valueCurve.GetKeyTime(i);
                    newCurve.AddKey(keyTime, newCurveValue);
                    curveValue = newCurveValue;
                }
            }

            // A run that is still high at the end gets a closing key at the value curve's end
            // time; a run that ends low gets none.
            if (curveValue)
            {
                newCurve.AddKey(valueCurve.endTime, 1);
            }

            return newCurve;
        }




        /// <summary>
        /// Cleans a 0/1 step curve in which each key starts a segment that lasts until the next
        /// key. The segment being examined runs from key middle to key right, with one neighbouring
        /// segment on each side.
        /// </summary>
        private static void RemoveSmallGabs(FloatCurve binaryCurve, float minimumDuration = 0.05f)
        {

            
            // Walks from the last key down, so removing keys at right and middle only shifts keys
            // that have already been handled. The later-index check skips the top indices, so
            // middle is at most keyCount minus 3, and it is never below 2.
            for (int i = binaryCurve.keyCount; i > 1; i--)
            {
                var left = i - 1;
                var middle = i;
                var right = i + 1;
                var later = i + 2;

                if (later <= binaryCurve.keyCount - 1)
                {
                    bool isInBetweenZero = binaryCurve.GetKeyValue(middle) == 0;
                    var stLeft = binaryCurve.GetKeyTime(left);
                    var stMiddle = binaryCurve.GetKeyTime(middle);
                    var stRight = binaryCurve.GetKeyTime(right);
                    var stLater = binaryCurve.GetKeyTime(later);

                    float leftDuration = (stMiddle - stLeft).GetSeconds();
                    float middleDuration = (stRight - stMiddle).GetSeconds();
                    float rightDuration = (stLater - stRight).GetSeconds();
                    // Short segments are removed or stretched. Long non-zero segments over 0.25 s
                    // end 0.05 s earlier instead.
                    if (middleDuration < minimumDuration)
                    {
                        // For example, with keys at 1.00 s (1), 1.03 s (0) and 1.60 s (1), the
                        // 0.03 s zero gap is dropped, and the neighbouring high runs join.
                        if (
                            //zero gap smaller than minimum duration => always merge 
                            (isInBetweenZero && (leftDuration <= minimumDuration || rightDuration <= minimumDuration || ( leftDuration > minimumDuration && rightDuration > minimumDuration)))

                            ||
                            ( !isInBetweenZero && leftDuration < 0.25f && rightDuration < 0.25f))
                        {
                            //combine values
                            binaryCurve.RemoveKeyAt(right);
                            // Right is removed before middle so that the index middle still points
                            // at the same key.
                            binaryCurve.RemoveKeyAt(middle);
                        }
                        else if (!isInBetweenZero && leftDuration > 0.5f)
                        {
                            // A short high segment that follows a run longer than 0.5 s is not
                            // merged. Its start is moved so that it lasts exactly minimumDuration
                            // before key right.
                            binaryCurve.SetKeyTime(middle, stRight - TimeLong.Seconds(minimumDuration));
                        }
                    }
                    else if (!isInBetweenZero && middleDuration > 0.25f)
                    {
                        binaryCurve.SetKeyTime(right, stRight - TimeLong.Seconds(0.05f));
                    }
                }
            }
        }

        /// <summary>
        /// Needs the layer's action to be a TimeAction, targets named *MainTarget* and SmartSuitPro
        /// that carry the expected components, and left and right foot acceleration tracks. If any
        /// of these is missing, or either isLocked track is missing, it returns without changing
        /// anything.
        /// </summary>
        public static void ProduceNewFootLocksForSmartsuit(BaseLayer sspLayer, bool addDebugTrack = false)
        {


            // fast out


            if (!(sspLayer.action is TimeAction action))
                return;



            NewtonComponent mainTargetNewtonComponent = sspLayer.GetAnimatableTarget("*MainTarget*").target.component.entity.GetComponent<NewtonComponent>();
            SmartsuitProComponent ssp = sspLayer.GetAnimatableTarget("SmartSuitPro").target.component.entity.GetComponent<SmartsuitProComponent>();


            if (mainTargetNewtonComponent == null || ssp == null)
                return;

            SmartsuitProConstraint ssproConstraint = (action as TimeAction).GetFirstConstraintByType<SmartsuitProConstraint>();

            BaseLayer ssproConstraintProcessLayer = ssproConstraint.GetProcessLayer();



            var leftAccel = (Vector3Curve)action.GetFCurve("SmartSuitPro|@.LeftFoot (03).!.MCUSensorComponent.&.Acceleration");
            Vector3Curve rightAccel =  (Vector3Curve)action.GetFCurve("SmartSuitPro|@.RightFoot (83).!.MCUSensorComponent.&.Acceleration");

            
            if (leftAccel == null || rightAccel==null)
                return;
            FloatCurve contactProbCurveL = null;
            FloatCurve contactProbCurveR = null;


            if (mainTargetNewtonComponent != null && ssp != null)
            {
                // All six tracks are resampled with the same argument because
                // FootLockProbabilityWithBuffer reads them by a shared key index.
                SmartsuitProFastSolver.ExtractFootBoneTranformTracks(action, ssp, mainTargetNewtonComponent,
                  out var leftFootposition,
                  out var rightFootPosition,
                  out var leftFootrotation,
                  out var rightFootrotation);
                leftFootposition = leftFootposition.ResampleCurve(100);
                rightFootPosition = rightFootPosition.ResampleCurve(100);
                leftFootrotation = leftFootrotation.ResampleCurve(100);
                rightFootrotation = rightFootrotation.ResampleCurve(100);
                leftAccel = leftAccel.ResampleCurve(100);
                rightAccel = rightAccel.ResampleCurve(100);
                FootLockProbabilityWithBuffer(leftFootposition, rightFootPosition, leftFootrotation, rightFootrotation, leftAccel, rightAccel, out Vector3Curve probCurve);
                // The probability curve stores the left foot in z and the right foot in y.
                contactProbCurveL = probCurve.z;
                contactProbCurveR = probCurve.y;
                // With addDebugTrack set, the whole probability curve is copied into
                // FeetLockDebugTrack on the main target. A new track is added only when no
                // Vector3Curve exists there yet.
                if(probCurve != null && addDebugTrack)
                {
                    if (action.TryGetFCurve("*MainTarget*", "?.FeetLockDebugTrack", out var curve) && curve is Vector3Curve v)
                    {
                        v.CopyFrom(probCurve);
                    }
                    else
                    {
                        lock (action)
                        {
                            action.AddFCurve("*MainTarget*", "?.FeetLockDebugTrack", probCurve);
                        }
                    }
                }
            }
            if(contactProbCurveL == null || contactProbCurveR==null)
                return;
        

            var (locktrackl_normal, locktrackr_normal) = (action.GetFCurve("*MainTarget*", "@.Root.@.Hips.@.LeftThigh.@.LeftShin.@.LeftFoot.!.BipedGaitFootAnalyzerComponent.isLocked"),
                                                              action.GetFCurve("*MainTarget*",
                                                              "@.Root.@.Hips.@.RightThigh.@.RightShin.@.RightFoot.!.BipedGaitFootAnalyzerComponent.isLocked"));
            if (locktrackl_normal == null || locktrackr_normal == null)
                return;



            // The backups are created only when absent, so running this again keeps the isLocked
            // data from before the first run instead of backing up computed locks.
            lock (action)
            {
                var (locktrackl_backup, locktrackr_backup) =
                    (action.GetFCurve("*MainTarget*",
                                             "@.Root.@.Hips.@.LeftThigh.@.LeftShin.@.LeftFoot.!.BipedGaitFootAnalyzerComponent.isLockedBackup"),
                 action.GetFCurve("*MainTarget*",
                                                 "@.Root.@.Hips.@.RightThigh.@.RightShin.@.RightFoot.!.BipedGaitFootAnalyzerComponent.isLockedBackup"));

                if (locktrackl_backup == null)
                {
                    locktrackl_backup = locktrackl_normal.Copy();
                    action.AddFCurve("*MainTarget*", "@.Root.@.Hips.@.LeftThigh.@.LeftShin.@.LeftFoot.!.BipedGaitFootAnalyzerComponent.isLockedBackup", locktrackl_backup);
                }

                if (locktrackr_backup == null)
                {
                    locktrackr_backup = locktrackr_normal.Copy();
                    action.AddFCurve("*MainTarget*", "@.Root.@.Hips.@.RightThigh.@.RightShin.@.RightFoot.!.BipedGaitFootAnalyzerComponent.isLockedBackup", locktrackr_backup);
                }
            }
            // The existing lock curves are overwritten in place rather than replaced, so anything
            // that holds these curve objects sees the new values.
            locktrackl_normal.CopyFrom(contactProbCurveL);
            locktrackr_normal.CopyFrom(contactProbCurveR);


        }

        /// <summary>
        /// Outputs a copy of the left position curve whose keys and times are kept but whose values
        /// become x = 0, y = right lock and z = left lock, each 0 or 1. One balancer is built from
        /// the frame-0 inputs and then updated once per key in ascending time order. All inputs are
        /// indexed by the output's key index, so every input needs at least as many keys as
        /// leftFootposition.
        /// </summary>
        static void FootLockProbabilityWithBuffer(Vector3Curve leftFootposition,
            Vector3Curve rightFootPosition, 
            QuaternionCurve leftFootrotation,
            QuaternionCurve rightFootrotation,
            Vector3Curve leftAcceleration,
            Vector3Curve rightAcceleration,
            out Vector3Curve probabilityCurve)
        {
          probabilityCurve = leftFootposition.Copy() as Vector3Curve;

            float leftProb, rightProb;
            float Probx = 0f;

            ContactInput[] feet = {
                new ContactInput(leftFootposition.GetKeyValue(0), leftFootrotation.GetKeyValue(0), leftAcceleration.GetKeyValue(0)),
                new ContactInput(rightFootPosition.GetKeyValue(0), rightFootrotation.GetKeyValue(0), rightAcceleration.GetKeyValue(0))
                
            };
            BufferedBipedalLocomotionLockMaster balancer = new BufferedBipedalLocomotionLockMaster(feet);
            for (int i = 0; i < probabilityCurve.x.keyCount; i++)
            {
                var currentTime = leftFootposition.GetKeyTime(i);

                feet = new ContactInput[]
                {
                    new ContactInput(leftFootposition.GetKeyValue(i),leftFootrotation.GetKeyValue(i),leftAcceleration.GetKeyValue(i)),
                    new ContactInput(rightFootPosition.GetKeyValue(i),rightFootrotation.GetKeyValue(i),rightAcceleration.GetKeyValue(i))
                };

                  
                balancer.Update(feet, currentTime,out bool left, out bool right);
                leftProb = (left) ? 1 : 0;
                rightProb = (right) ? 1 : 0;
                probabilityCurve.x.SetKeyValue(i, Probx);
                probabilityCurve.y.SetKeyValue(i, rightProb);
                probabilityCurve.z.SetKeyValue(i, leftProb);
            }
}











    }


}

/*
 * Turns paired left and right foot curves into per-key lock probabilities by replaying the keys of
 * the left position curve through a BipedalLocomotionLockMaster. The first key of each curve seeds
 * the lock master. Each key index is then fed in order, and the resulting Locks and Meta values
 * are written into copies of the left position curve, so every output shares its key times.
 */
using System.Linq;
using Entities.Animation;
using Entities.Animation.AnimXCurves;
using EntityMathematics;
using EntityTypes;

namespace Entities.Components.Locomotion;

static class LocomotionLocksFootHelpers
{
    /// <summary>
    /// All six input curves are read at the key indices of leftFootposition, so each must have at
    /// least as many keys. Only the left position curve's key times are passed to the lock master.
    /// </summary>
    public static void FootLockProbability(Vector3Curve leftFootposition, Vector3Curve rightFootPosition, QuaternionCurve leftFootrotation,QuaternionCurve rightFootrotation,Vector3Curve leftAcceleration,Vector3Curve rightAcceleration, out Vector3Curve probabilityCurve, out FloatCurve[] metaCurves, out string[] metaNames)
    {
        
        probabilityCurve = leftFootposition.Copy() as Vector3Curve;
        
        
        
        float leftFootLockProbability, rightFootLockProbability;
        float totalWeinght = 0f;
        var lastTime = leftFootposition.GetKeyTime(0);
        var startValue = new ContactInput[2]
        {
            new ContactInput(leftFootposition.GetKeyValue(0), leftFootrotation.GetKeyValue(0), leftAcceleration.GetKeyValue(0)),
            new ContactInput(rightFootPosition.GetKeyValue(0), rightFootrotation.GetKeyValue(0),rightAcceleration.GetKeyValue(0))
        };
        
        BipedalLocomotionLockMaster bipedal = new BipedalLocomotionLockMaster(startValue);
        var metaCount = bipedal.Meta.Count;
        
        
        // Initialize arrays and curves
        metaCurves = new FloatCurve[metaCount];
        // Names come from Meta.Keys, but values are later read from Meta.Values. Name j pairs with
        // value j only while both enumerate in the same order and the key set stays the same
        // across updates.
        metaNames = bipedal.Meta.Keys.ToArray();

        // Initialize curves properly
        if (metaCount > 0)
        {
            for (int i = 0; i < metaCount; i++)
            {
                // Copying the left x channel gives each meta curve the same key count and times,
                // so SetKeyValue(i) lands on the key matching input index i.
                metaCurves[i] = leftFootposition.x.Copy() as FloatCurve;
            }
        }

        

        for (int i = 0; i < probabilityCurve.x.keyCount; i++)
        {
           
            var timestamp = leftFootposition.GetKeyTime(i);
            lastTime = timestamp;
        
            var intraFrameInput = new[]
            {
                new ContactInput(leftFootposition.GetKeyValue(i), leftFootrotation.GetKeyValue(i),leftAcceleration.GetKeyValue(i)),
           
                new ContactInput(rightFootPosition.GetKeyValue(i), rightFootrotation.GetKeyValue(i),rightAcceleration.GetKeyValue(i))
            };
            // The lock master keeps state between calls, so keys must be fed in ascending index
            // order.
            bipedal.Update(intraFrameInput, lastTime);
        
            leftFootLockProbability = bipedal.Locks[0];
            rightFootLockProbability = bipedal.Locks[1];

            if (bipedal.Meta.Count > 0)
            {
                // Convert ICollection<float> to array for indexed access
                var metaValuesArray = bipedal.Meta.Values.ToArray();
                for (int j = 0; j < metaCount; j++)
                {
                    metaCurves[j].SetKeyValue(i, metaValuesArray[j]);
                }
            }
        
            // Channels are packed as x = totalWeinght (0f throughout this method), y = right lock
            // and z = left lock.
            probabilityCurve.x.SetKeyValue(i, totalWeinght);
            probabilityCurve.y.SetKeyValue(i, rightFootLockProbability);
            probabilityCurve.z.SetKeyValue(i, leftFootLockProbability);
        }
    }
}

/*
 * Vector3 curve keyed by Time. It blends the two neighbouring keys linearly, using the 0–1 amount
 * that LinearTimeCurve derives from the key times.
 */
using System;
using System.Numerics;
using MessagePack;
using Entities.Animation.Keys.TimeKeys;
using EntityTypes;

namespace Entities.Animation.Curves.LinearCurves
{
    [MessagePackObject(false)]
#pragma warning disable CS0618 // Type or member is obsolete
    [Obsolete("Replaced by new AnimX based curves.", false)]
#pragma warning restore CS0618 // Type or member is obsolete
    public class LinearTimeVector3Curve : LinearTimeCurve<TimeVector3Key, Vector3>
    {
        protected override TimeVector3Key CreateKey(Time time, Vector3 value)
        {
            return new TimeVector3Key(time, value);
        }

        protected override Vector3 KeyInterpolation(float amount, TimeVector3Key from, TimeVector3Key to)
        {
            // The blend is per component: amount 0.25 between (0,0,0) and (4,8,0) gives (1,2,0).
            return Vector3.Lerp(from.value, to.value, amount);
        }
    }
}

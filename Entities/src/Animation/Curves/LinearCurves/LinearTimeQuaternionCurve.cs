/*
 * Quaternion curve keyed by Time. It blends the two neighbouring keys using the 0–1 amount that
 * LinearTimeCurve derives from the query time's position between their times.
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
    public class LinearTimeQuaternionCurve : LinearTimeCurve<TimeQuaternionKey, Quaternion>
    {
        protected override TimeQuaternionKey CreateKey(Time time, Quaternion value)
        {
            return new TimeQuaternionKey(time, value);
        }

        protected override Quaternion KeyInterpolation(float amount, TimeQuaternionKey from, TimeQuaternionKey to)
        {
            // System.Numerics Quaternion.Lerp gives a normalized linear blend, not a spherical
            // one. Amount 0 yields from.value and amount 1 yields to.value.
            return Quaternion.Lerp(from.value, to.value, amount);
        }
    }
}

/*
 * Step interpolation shared by the flat curves: between two keys the value stays at the left key.
 * It switches to the right key only once amount reaches 1.
 */
using System;
using Entities.Animation.Curves.LinearCurves;
using Entities.Animation.Keys.TimeKeys;
using MessagePack;

namespace Entities.Animation.Curves.FlatTime
{
    [MessagePackObject(false)]
#pragma warning disable CS0618 // Type or member is obsolete
    [Obsolete("Replaced by new AnimX based curves.", false)]
#pragma warning restore CS0618 // Type or member is obsolete
    public abstract class FlatTimeCurve<KeyType, ValueType> : LinearTimeCurve<KeyType, ValueType>
        where KeyType : TypedTimeCurveKey<ValueType>
    {
        protected override ValueType KeyInterpolation(float amount, KeyType @from, KeyType to)
        {
            // Example: keys A at 0 and B at 2, time 1.5 gives amount 0.75, which is below 1, so A
            // is returned.
            return amount < 1 ? from.value : to.value;
        }
    }
}

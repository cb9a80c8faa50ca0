/*
 * Bezier time key whose value and handles are floats.
 */
using System;
using EntityTypes;
using MessagePack;

namespace Entities.Animation.Keys.BezierKeys
{
    [MessagePackObject(false)]
    [Obsolete("Use AnimX version instead.")]
    public class BezierTimeFloatKey : BezierTimeCurveKey<float>
    {
        public BezierTimeFloatKey(Time time, float value, float inWeight, float inTangent, float outWeight, float outTangent) : base(time, value,
            inWeight, inTangent, outWeight, outTangent)
        {
        }

        /// <summary>
        /// Unboxes to float, so a boxed double or int throws InvalidCastException. Equality then
        /// uses exact == with no tolerance.
        /// </summary>
        public override bool IsValueEqual(object value)
        {
            return IsValueEqual((float)value);
        }

        private bool IsValueEqual(float value)
        {
            return this.value == value;
        }
    }
}

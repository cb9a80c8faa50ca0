/*
 * Time-placed key holding a float.
 */
using System;
using EntityTypes;
using MessagePack;

namespace Entities.Animation.Keys.TimeKeys
{
    [MessagePackObject(false)]
    [Obsolete("Use AnimX version instead.")]
    public class TimeFloatKey : TypedTimeCurveKey<float>
    {
        public TimeFloatKey(Time time, float value) : base(time, value)
        {
        }

        /// <summary>
        /// Unboxes to float, so a boxed int or double throws. Equality is exact, with no tolerance
        /// for rounding differences.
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

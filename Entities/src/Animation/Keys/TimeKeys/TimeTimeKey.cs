/*
 * Time-placed key whose value is also a Time; LinearTimeTimeCurve builds its keys from it.
 */
using System;
using EntityTypes;
using MessagePack;

namespace Entities.Animation.Keys.TimeKeys
{
    [MessagePackObject(false)]
    [Obsolete("Use AnimX version instead.")]
    public class TimeTimeKey : TypedTimeCurveKey<Time>
    {
        public TimeTimeKey(Time time, Time value) : base(time, value)
        {
        }

        /// <summary>
        /// Unboxes to Time, which throws for any other boxed type, then compares with Time's own ==
        /// operator.
        /// </summary>
        public override bool IsValueEqual(object value)
        {
            return IsValueEqual((Time)value);
        }

        private bool IsValueEqual(Time value)
        {
            return this.value == value;
        }
    }
}

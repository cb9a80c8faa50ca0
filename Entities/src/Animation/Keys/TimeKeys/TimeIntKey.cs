/*
 * Time-placed key holding an int.
 */
using System;
using EntityTypes;
using MessagePack;

namespace Entities.Animation.Keys.TimeKeys
{
    [MessagePackObject(false)]
    [Obsolete("Use AnimX version instead.")]
    public class TimeIntKey : TypedTimeCurveKey<int>
    {
        public TimeIntKey(Time time, int value) : base(time, value)
        {
        }

        /// <summary>
        /// Unboxes to int, so a boxed long or float throws InvalidCastException even when the
        /// number is whole.
        /// </summary>
        public override bool IsValueEqual(object value)
        {
            return IsValueEqual((int)value);
        }

        private bool IsValueEqual(int value)
        {
            return this.value == value;
        }
    }
}

/*
 * Time-placed key holding a bool. Comparison unboxes to bool, so another boxed type throws, then
 * tests exact equality with the stored value.
 */
using System;
using EntityTypes;
using MessagePack;

namespace Entities.Animation.Keys.TimeKeys
{
    [MessagePackObject(false)]
    [Obsolete("Use AnimX version instead.")]
    public class TimeBoolKey : TypedTimeCurveKey<bool>
    {
        public TimeBoolKey(Time time, bool value) : base(time, value)
        {
        }

        public override bool IsValueEqual(object value)
        {
            return IsValueEqual((bool)value);
        }

        private bool IsValueEqual(bool value)
        {
            return this.value == value;
        }
    }
}

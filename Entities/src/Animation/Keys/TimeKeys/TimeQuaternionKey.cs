/*
 * Time-placed key holding a Quaternion.
 */
using System;
using System.Numerics;
using EntityTypes;
using MessagePack;

namespace Entities.Animation.Keys.TimeKeys
{
    [MessagePackObject(false)]
    [Obsolete("Use AnimX version instead.")]
    public class TimeQuaternionKey : TypedTimeCurveKey<Quaternion>
    {
        public TimeQuaternionKey(Time time, Quaternion value) : base(time, value)
        {
        }

        /// <summary>
        /// Unboxes to Quaternion and compares components exactly, so q and -q, which rotate
        /// identically, are reported as different values.
        /// </summary>
        public override bool IsValueEqual(object value)
        {
            return IsValueEqual((Quaternion) value);
        }

        private bool IsValueEqual(Quaternion value)
        {
            return this.value == value;
        }
    }
}

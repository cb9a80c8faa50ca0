/*
 * Time-placed key holding a Vector3.
 */
using System;
using System.Numerics;
using EntityTypes;
using MessagePack;

namespace Entities.Animation.Keys.TimeKeys
{
    [MessagePackObject(false)]
    [Obsolete("Use AnimX version instead.")]
    public class TimeVector3Key : TypedTimeCurveKey<Vector3>
    {
        public TimeVector3Key(Time time, Vector3 value) : base(time, value)
        {
        }

        /// <summary>
        /// The boxed value must be a Vector3, or the cast throws. The typed check then compares x,
        /// y and z exactly.
        /// </summary>
        public override bool IsValueEqual(object value)
        {
            return IsValueEqual((Vector3) value);
        }

        private bool IsValueEqual(Vector3 value)
        {
            return this.value == value;
        }
    }
}

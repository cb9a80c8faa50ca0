/*
 * A key placed at a Quaternion rather than at a time, holding a bool. The base object comparison
 * unboxes and calls this typed check.
 */
using System;
using System.Numerics;
using MessagePack;

namespace Entities.Animation.Keys.RotationalKeys
{
    [Obsolete("Use AnimX version instead.")]
    public class RotationalBoolKey : TypedRotationalCurveKey<bool>
    {
        public RotationalBoolKey(Quaternion time, bool value) : base(time, value)
        {
        }

        protected override bool IsValueEqual(bool value)
        {
            return this.value == value;
        }
    }
}

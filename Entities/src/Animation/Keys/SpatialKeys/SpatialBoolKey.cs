/*
 * A key placed at a Vector3 position, holding a bool. Comparison unboxes to bool, so any other
 * boxed type throws, then tests exact equality.
 */
using System;
using System.Numerics;
using MessagePack;

namespace Entities.Animation.Keys.SpatialKeys
{
    [MessagePackObject(false)]
    [Obsolete("Use AnimX version instead.")]
    public class SpatialBoolKey : TypedSpatialCurveKey<bool>
    {
        public SpatialBoolKey(Vector3 time, bool value) : base(time, value)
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

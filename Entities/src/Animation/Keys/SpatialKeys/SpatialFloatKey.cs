/*
 * Spatially placed key holding a float.
 */
using System;
using System.Numerics;
using MessagePack;

namespace Entities.Animation.Keys.SpatialKeys
{
    [MessagePackObject(false)]
    [Obsolete("Use AnimX version instead.")]
    public class SpatialFloatKey : TypedSpatialCurveKey<float>
    {
        public SpatialFloatKey(Vector3 time, float value) : base(time, value)
        {
        }

        /// <summary>
        /// Unboxes to float, so a boxed double throws. The comparison is exact, so values that
        /// differ only by rounding compare unequal.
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

/*
 * Spatially placed key holding a Quaternion.
 */
using System;
using System.Numerics;
using MessagePack;

namespace Entities.Animation.Keys.SpatialKeys
{
    [MessagePackObject(false)]
    [Obsolete("Use AnimX version instead.")]
    public class SpatialQuaternionKey : TypedSpatialCurveKey<Quaternion>
    {
        public SpatialQuaternionKey(Vector3 time, Quaternion value) : base(time, value)
        {
        }

        /// <summary>
        /// Unboxes to Quaternion and compares all four components exactly, so q and -q, the same
        /// rotation, count as different values.
        /// </summary>
        public override bool IsValueEqual(object value)
        {
            return IsValueEqual((Quaternion)value);
        }

        private bool IsValueEqual(Quaternion value)
        {
            return this.value == value;
        }
    }
}

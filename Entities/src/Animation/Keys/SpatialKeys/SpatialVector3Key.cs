/*
 * Spatially placed key in which both the position and the value are Vector3.
 */
using System;
using System.Numerics;
using Entities.Animation.AnimXCurves;
using MessagePack;

namespace Entities.Animation.Keys.SpatialKeys
{
    [MessagePackObject(false)]
    [Obsolete("Use AnimX version instead.")]
    public class SpatialVector3Key : TypedSpatialCurveKey<Vector3>
    {
        public SpatialVector3Key(Vector3 time, Vector3 value) : base(time, value)
        {

        }

        /// <summary>
        /// Requires a boxed Vector3, otherwise the cast throws. The typed overload then compares x,
        /// y and z exactly.
        /// </summary>
        public override bool IsValueEqual(object value)
        {
            return IsValueEqual((Vector3)value);
        }

        private bool IsValueEqual(Vector3 value)
        {
            return this.value == value;
        }
    }
}

/*
 * Bezier time key whose value and four handles are all Vector3.
 */
using System;
using System.Numerics;
using EntityTypes;
using MessagePack;

namespace Entities.Animation.Keys.BezierKeys
{
    [MessagePackObject(false)]
    [Obsolete("Use AnimX version instead.")]
    public class BezierTimeVector3Key : BezierTimeCurveKey<Vector3>
    {
        public BezierTimeVector3Key(Time time, Vector3 value, Vector3 inWeight, Vector3 inTangent, Vector3 outWeight, Vector3 outTangent) : base(time, value,
            inWeight, inTangent, outWeight, outTangent)
        {
        }

        /// <summary>
        /// Unboxing requires a boxed Vector3. The typed overload compares all three components
        /// exactly, so (1, 2, 3) and (1, 2, 3.0001) differ.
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

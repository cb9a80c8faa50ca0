/*
 * Rotationally placed key holding a float, compared exactly.
 */
using System;
using System.Numerics;
using MessagePack;

namespace Entities.Animation.Keys.RotationalKeys
{
    [Obsolete("Use AnimX version instead.")]
    public class RotationalFloatKey : TypedRotationalCurveKey<float>
    {
        public RotationalFloatKey(Quaternion time, float value) : base(time, value)
        {
        }

        /// <summary>
        /// Repeats the base behaviour: it unboxes to float, which throws for any other boxed type,
        /// then calls the typed comparison.
        /// </summary>
        public override bool IsValueEqual(object value)
        {
            return IsValueEqual((float)value);
        }

        protected override bool IsValueEqual(float value)
        {
            return this.value == value;
        }
    }
}

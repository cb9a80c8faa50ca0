/*
 * Rotationally placed key holding a Vector3, compared exactly by component through the base object
 * overload.
 */
using System;
using System.Numerics;
using MessagePack;

namespace Entities.Animation.Keys.RotationalKeys
{
    [Obsolete("Use AnimX version instead.")]
    public class RotationalVector3Key : TypedRotationalCurveKey<Vector3>
    {
        public RotationalVector3Key(Quaternion time, Vector3 value) : base(time, value)
        {
        }

        protected override bool IsValueEqual(Vector3 value)
        {
            return this.value == value;
        }
    }
}

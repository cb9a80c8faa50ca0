/*
 * Rotationally placed key holding a Quaternion.
 */
using System;
using System.Numerics;
using MessagePack;

namespace Entities.Animation.Keys.RotationalKeys
{
    [Obsolete("Use AnimX version instead.")]
    public class RotationalQuaternionKey : TypedRotationalCurveKey<Quaternion>
    {
        public RotationalQuaternionKey(Quaternion time, Quaternion value) : base(time, value)
        {
        }

        /// <summary>
        /// Exact component-wise equality, so q and -q, which describe the same rotation, compare
        /// unequal.
        /// </summary>
        protected override bool IsValueEqual(Quaternion value)
        {
            return this.value == value;
        }
    }
}

/*
 * Abstract base for keys positioned by a Quaternion. MessagePack writes union tags 0 to 3 to
 * choose the bool, quaternion, Vector3 or float key when reading back.
 */
using System;
using System.Numerics;
using MessagePack;

namespace Entities.Animation.Keys.RotationalKeys
{
    [MessagePackObject(false)]
    [Obsolete("Use AnimX version instead.")]
    [Union(0, typeof(RotationalBoolKey))]
    [Union(1, typeof(RotationalQuaternionKey))]
    [Union(2, typeof(RotationalVector3Key))]
    [Union(3, typeof(RotationalFloatKey))]
    public abstract class RotationalCurveKey : CurveKeyWithTimeDimension<Quaternion>
    {
        public RotationalCurveKey(Quaternion time) : base(time)
        {
        }
    }
}

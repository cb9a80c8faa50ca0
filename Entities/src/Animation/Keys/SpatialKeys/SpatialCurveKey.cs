/*
 * Abstract base for keys positioned by a Vector3. Union tags 0 to 3 select the float, quaternion,
 * Vector3 or bool key when MessagePack reads data back.
 */
using System;
using System.Numerics;
using Entities.Animation.AnimXCurves;
using MessagePack;

namespace Entities.Animation.Keys.SpatialKeys
{
    [MessagePackObject(false)]
    [Obsolete("Use AnimX version instead.")]
    [Union(0, typeof(SpatialFloatKey))]
    [Union(1, typeof(SpatialQuaternionKey))]
    [Union(2, typeof(SpatialVector3Key))]
    [Union(3, typeof(SpatialBoolKey))]
    public abstract class SpatialCurveKey : CurveKeyWithTimeDimension<Vector3>
    {
        public SpatialCurveKey(Vector3 time) : base(time)
        {
        }
    }
}

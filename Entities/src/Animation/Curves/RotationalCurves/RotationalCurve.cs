/*
 * Abstract Quaternion-valued base for rotational curves. It is declared as a MessagePack union, so
 * serialized data records which of the four listed subclasses it holds, by tag 0 to 3.
 */
using System;
using System.Numerics;
using MessagePack;
using Entities.Animation.Curves.RotationalCurves.NearestPointCurve;
using Entities.Animation.Curves.RotationalCurves.RadialInterpolationCurve;
using Entities.Animation.Keys;
using Entities.Animation.Keys.RotationalKeys;
using EntityTypes;
using UnionAttribute = MessagePack.UnionAttribute;

namespace Entities.Animation.Curves.RotationalCurves
{
    // These union tags are written into serialized data. Renumbering them or remapping a tag to
    // another type changes how existing data is read back.
    [Union(0, typeof(NearestPointRotationalFloatCurve))]
    [Union(1, typeof(RadialInterpolationRotationalFloatCurve))]
    [Union(2, typeof(RadialInterpolationRotationalQuaternionCurve))]
    [Union(3, typeof(RadialInterpolationRotationalVector3Curve))]
    [MessagePackObject(false)]
#pragma warning disable CS0618 // Type or member is obsolete
    [Obsolete("Replaced by new AnimX based curves.", false)]
#pragma warning restore CS0618 // Type or member is obsolete
    public abstract class RotationalCurve : CurveWithTimeDimension<Quaternion>
    {
        
    }
}

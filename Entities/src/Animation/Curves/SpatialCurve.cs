/*
 * Abstract base for curves keyed by a Vector3 position instead of a time. Union tags 0 and 3 are
 * what MessagePack writes to pick the concrete subclass, so stored data relies on them staying
 * stable.
 */
using System;
using System.Numerics;
using Entities.Animation.Curves.SpatialCurves.NearestPointCurve;
using Entities.Animation.Curves.SpatialCurves.RadialInterpolationCurve;
using Entities.Animation.Keys.SpatialKeys;
using MessagePack;

namespace Entities.Animation.Curves
{
    [MessagePackObject(false)]
    [Obsolete("Replaced by new AnimX based curves.")]
    [Union(0, typeof(NearestPointSpatialFloatCurve))]
    [Union(3, typeof(RadialInterpolationSpatialVector3Curve))]
    public abstract class SpatialCurve : CurveWithTimeDimension<Vector3>
    {
    }
}

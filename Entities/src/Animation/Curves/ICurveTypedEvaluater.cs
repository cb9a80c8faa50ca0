/*
 * Declares an obsolete generic curve contract that turns a time value into a key value, with
 * MessagePack union tags naming the concrete curve types it serializes as.
 */
using Entities.Animation.Curves.FlatTime;
using Entities.Animation.Curves.LinearCurves;
using Entities.Animation.Curves.RotationalCurves.NearestPointCurve;
using Entities.Animation.Curves.SpatialCurves.NearestPointCurve;
using Entities.Animation.Curves.TimeCurves.BezierCurves;
using MessagePack;
using System;

namespace Entities.Animation.Curves
{
    /// <summary>
    /// MessagePack writes each integer tag with the serialized value and uses it to pick the type
    /// on read, so tags 0 to 9 must keep their types for stored data to read back.
    /// </summary>
    [MessagePack.Union(0, typeof(LinearTimeFloatCurve))]
    [MessagePack.Union(1, typeof(LinearTimeQuaternionCurve))]
    [MessagePack.Union(2, typeof(LinearTimeTimeCurve))]
    [MessagePack.Union(3, typeof(LinearTimeVector3Curve))]
    [MessagePack.Union(4, typeof(BezierTimeFloatCurve))]
    [MessagePack.Union(5, typeof(BezierTimeVector3Curve))]
    [MessagePack.Union(6, typeof(FlatTimeBoolCurve))]
    [MessagePack.Union(7, typeof(NearestPointRotationalFloatCurve))]
    [MessagePack.Union(8, typeof(NearestPointSpatialFloatCurve))]
    [MessagePack.Union(9, typeof(FlatTimeIntCurve))]
    [Obsolete("Replaced by new AnimX based curves.")]
    public interface ICurveTypedEvaluater<TimeType, KeyValueType>
    {
        KeyValueType Evaluate(TimeType time);
    }
}

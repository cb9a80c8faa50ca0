/*
 * Abstract base that limits linear time curves to Bezier keys. It adds no behaviour, so sorting,
 * lookup and segment selection come from LinearTimeCurve.
 */
using System;
using EntityTypes;
using Entities.Animation.Keys.BezierKeys;
using MessagePack;
using Entities.Animation.Curves.LinearCurves;

namespace Entities.Animation.Curves.TimeCurves.BezierCurves
{
    [MessagePackObject(false)]
#pragma warning disable CS0618 // Type or member is obsolete
    [Obsolete("Replaced by new AnimX based curves.", false)]
#pragma warning restore CS0618 // Type or member is obsolete
    public abstract class BezierTimeCurve<KeyType, ValueType> : LinearTimeCurve<KeyType, ValueType>
        where KeyType : BezierTimeCurveKey<ValueType>
    { }
}

/*
 * Float-valued nearest-point curve: evaluating at a Vector3 returns the float of the closest key.
 * CreateKey builds the concrete key that the untyped AddKey path needs.
 */
using System;
using System.Numerics;
using Entities.Animation.Curves.TypedCurves;
using Entities.Animation.Keys;
using Entities.Animation.Keys.SpatialKeys;
using MessagePack;
using UnionAttribute = MessagePack.UnionAttribute;

namespace Entities.Animation.Curves.SpatialCurves.NearestPointCurve
{
    [MessagePackObject(false)]
#pragma warning disable CS0618 // Type or member is obsolete
    [Obsolete("Replaced by new AnimX based curves.", false)]
#pragma warning restore CS0618 // Type or member is obsolete
    public class NearestPointSpatialFloatCurve : NearestPointSpatialCurve<SpatialFloatKey, float>
    {
        protected override SpatialFloatKey CreateKey(Vector3 time, float value)
        {
            return new SpatialFloatKey(time, value);
        }
    }
}

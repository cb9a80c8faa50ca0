using System;
using MessagePack;
using System.Numerics;

namespace Entities.Animation.Curves.Collection
{
    /// <summary>
    /// Spatial curve collection typed with spatial Vector3 curves.
    /// </summary>
    [MessagePackObject(false)]
    [Obsolete("Replaced by new AnimX based curves.")]
    public class SpatialCurveCollection : TypedCurveCollection<Vector3, SpatialCurve>
    {

    }
}

/*
 * Fixes the obsolete path-keyed curve collection to rotational curves whose time axis is a
 * quaternion.
 */
using System;
using System.Numerics;
using Entities.Animation.Curves.RotationalCurves;
using MessagePack;

namespace Entities.Animation.Curves.Collection
{
    /// <summary>
    /// Adds no members; storage, locking and lookup all come from the inherited dictionary of path
    /// to curve.
    /// </summary>
    [MessagePackObject(false)]
    [Obsolete("Replaced by new AnimX based curves.")]
    public class RotationalCurveCollection : TypedCurveCollection<Quaternion, global::Entities.Animation.Curves.RotationalCurves.RotationalCurve>
    {

    }
}

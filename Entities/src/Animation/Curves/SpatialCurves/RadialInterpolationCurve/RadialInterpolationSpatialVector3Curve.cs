/*
 * Supplies the Vector3 operations the radial interpolation base needs: a zero start value, linear
 * blending of two vectors, and Euclidean distance between values. The base uses the first two to
 * blend the values of keys within range of a query point.
 */
using System;
using System.Numerics;
using Entities.Animation.Keys.SpatialKeys;

namespace Entities.Animation.Curves.SpatialCurves.RadialInterpolationCurve
{
#pragma warning disable CS0618 // Type or member is obsolete
    [Obsolete("Replaced by new AnimX based curves.", false)]
#pragma warning restore CS0618 // Type or member is obsolete
    internal class RadialInterpolationSpatialVector3Curve : RadialInterpolationSpatialCurve<SpatialVector3Key, Vector3>
    {
        protected override SpatialVector3Key CreateKey(Vector3 time, Vector3 value)
        {
            return new SpatialVector3Key(time, value);
        }

        internal override Vector3 DefaultValueTypeValue()
        {
            return Vector3.Zero;
        }

        internal override Vector3 LerpValueType(Vector3 value1, Vector3 value2, float amount)
        {
            return Vector3.Lerp(value1, value2, amount);
        }

        internal override float ValueDistance(Vector3 value1, Vector3 value2)
        {
            return Vector3.Distance(value1, value2);
        }
    }
}

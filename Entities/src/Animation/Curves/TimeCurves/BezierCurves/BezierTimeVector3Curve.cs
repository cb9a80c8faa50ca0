/*
 * Vector3 curve keyed by Time, evaluated as three separate cubic Bezier spans, one per axis. Each
 * axis uses its own tangent and weight components. CreateKey makes keys whose tangent and weight
 * vectors are all zero, so their inner control points collapse onto the key values.
 */
using System;
using System.Numerics;
using EntityTypes;
using Entities.Animation.Keys.BezierKeys;
using Entities.Helper;
using MessagePack;

namespace Entities.Animation.Curves.TimeCurves.BezierCurves
{
    [MessagePackObject(false)]
#pragma warning disable CS0618 // Type or member is obsolete
    [Obsolete("Replaced by new AnimX based curves.", false)]
#pragma warning restore CS0618 // Type or member is obsolete
    public class BezierTimeVector3Curve : BezierTimeCurve<BezierTimeVector3Key, Vector3>
    {
        protected override BezierTimeVector3Key CreateKey(Time time, Vector3 value)
        {
            return new BezierTimeVector3Key(time,
                value,
                Vector3.Zero, Vector3.Zero,
                Vector3.Zero, Vector3.Zero
            );
        }

        protected override Vector3 KeyInterpolation(float amount, BezierTimeVector3Key from, BezierTimeVector3Key to)
        {
            // The span is shared by all axes because the two keys each have one time.
            var timeDistance = (float)(to.time - from.time);
              
            // Each axis gets its own curve parameter because its weights can differ. X, Y and Z
            // may therefore reach the same time fraction at different parameters.
            var linearTX = Bezier.GetBezierTforLinearPosition(amount, from.outWeight.X, to.inWeight.X);
            var linearTY = Bezier.GetBezierTforLinearPosition(amount, from.outWeight.Y, to.inWeight.Y);
            var linearTZ = Bezier.GetBezierTforLinearPosition(amount, from.outWeight.Z, to.inWeight.Z);
            
            // Same control-point rule as the float curve, per axis. Example: value.X 2,
            // outTangent.X 0.5, outWeight.X 1/3, span 6 gives a second point of 2 + 6 × 0.5 × 1/3
            // = 3.
            var x = Bezier.GetPoint(
                from.value.X,
                from.value.X + timeDistance * from.outTangent.X * from.outWeight.X,
                to.value.X - timeDistance * to.inTangent.X * to.inWeight.X,
                to.value.X,
                linearTX);
            
            var y = Bezier.GetPoint(
                from.value.Y,
                from.value.Y + timeDistance * from.outTangent.Y * from.outWeight.Y,
                to.value.Y - timeDistance * to.inTangent.Y * to.inWeight.Y,
                to.value.Y,
                linearTY);
            
            var z = Bezier.GetPoint(
                from.value.Z,
                from.value.Z + timeDistance * from.outTangent.Z * from.outWeight.Z,
                to.value.Z - timeDistance * to.inTangent.Z * to.inWeight.Z,
                to.value.Z,
                linearTZ);

            return new Vector3(x, y, z);
        }
    }
}

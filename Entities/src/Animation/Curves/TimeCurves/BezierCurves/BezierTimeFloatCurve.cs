/*
 * Float curve keyed by Time whose segments are cubic Bezier spans shaped by each key's tangents
 * and weights. LinearTimeCurve finds the neighbouring keys and the 0–1 time fraction.
 * KeyInterpolation turns that fraction into a Bezier parameter and evaluates the span.
 */
using System;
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
    public class BezierTimeFloatCurve : BezierTimeCurve<BezierTimeFloatKey, float>
    {
        protected override BezierTimeFloatKey CreateKey(Time time, float value)
        {
            return new BezierTimeFloatKey(time, value, 0, 0, 0, 0);
        }

        /// <summary>
        /// A single key with value 1 at time zero. With one key, LinearTimeCurve returns that value
        /// at every time.
        /// </summary>
        public static BezierTimeFloatCurve One()
        {
            var curve = new BezierTimeFloatCurve();
            curve.AddKey(new BezierTimeFloatKey(Time.zero, 1.0f, 1/3.0f, 0, 1/3.0f, 0));
            return curve;
        }
        /// <summary>
        /// Two keys, value 0 at time 0 and value 1 at time 1.
        /// </summary>
        public static BezierTimeFloatCurve Linear()
        {
            var curve = new BezierTimeFloatCurve();
            curve.AddKey(new BezierTimeFloatKey(Time.zero, 0.0f,      1/3.0f, 1, 1/3.0f, 1));
            curve.AddKey(new BezierTimeFloatKey((Time)1f,       1.0f, 1/3.0f, 1, 1/3.0f, 1));
            return curve;
        }

        protected override float KeyInterpolation(float t, BezierTimeFloatKey @from, BezierTimeFloatKey to)
        {
            // The span turns slope-style tangents into value offsets.
            var timeDistance = (float)(to.time - from.time);
              
            // t is a time fraction, not a curve parameter. It is converted using from's outgoing
            // weight and to's incoming weight before GetPoint.
            var linearT = Bezier.GetBezierTforLinearPosition(t, from.outWeight, to.inWeight);
            
            // Each inner control point is the key value offset by span × tangent × weight.
            // Example: value 0, outTangent 1, outWeight 1/3, span 3 puts the second point at 0 + 3
            // × 1 × 1/3 = 1.
            var x = Bezier.GetPoint(
                from.value,
                from.value + timeDistance * from.outTangent * from.outWeight,
                to.value - timeDistance * to.inTangent * to.inWeight,
                to.value,
                linearT);
            return x;
        }
    }
}

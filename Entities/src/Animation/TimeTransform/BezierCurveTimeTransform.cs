/*
 * Maps layer time to action time by evaluating an editable Bezier curve at the layer time. The
 * reverse mapping returns its input as it is.
 */
using System;
using Entities.Animation.Curves;
using Entities.Animation.Curves.TimeCurves.BezierCurves;
using Entities.Helper;
using EntityTypes;
using EntityTypes.ExposedDetails.Attributes;
using MessagePack;

namespace Entities.Animation.TimeTransform {
    [MessagePackObject(false)]
    public class BezierCurveTimeTransform : BaseTimeTransform {
        [Key("localTime")]
        [ExposedProperty("Local Time")]
        public BezierTimeFloatCurve localTime { get; set; } = BezierTimeFloatCurve.Linear();

        public override object Clone() {
            throw new NotImplementedException();
        }

        public override void CopyFrom(ICopyable copyable) {
            throw new NotImplementedException();
        }

        public override Time RemapTimeToAction(Time layertime) {
            // The curve result is cast to Time to serve as the action time.
            var actionTime = (Time)localTime.Evaluate(layertime);
            return actionTime;
        }

        public override Time RemapTimeToLayer(Time actionTime) {
            return actionTime;
        }

        public override TimeLong RemapTimeToAction(TimeLong layertime) {
            // Goes through single-precision seconds, so large TimeLong values lose precision
            // before the curve sees them.
            var actionTime = new TimeLong(localTime.Evaluate(new Time((float) layertime.GetSecondsDouble())));
            return actionTime;
        }

        public override TimeLong RemapTimeToLayer(TimeLong actionTime) {
            return actionTime;
        }
    }
}

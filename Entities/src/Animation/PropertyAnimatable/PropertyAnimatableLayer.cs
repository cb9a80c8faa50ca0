/*
 * Holds one layer of a property animatable: its id, enable and override flags, weight and curve.
 * The time span and key count are read through from the curve and fall back to zero when no curve
 * is set.
 */
using Entities.Animation.AnimXCurves;
using EntityTypes;
using MessagePack;

namespace Entities.Animation.PropertyAnimatable {
    public class PropertyAnimatableLayer<DataType> where DataType : struct {
        public AnimatableLayerID id { get; set; }
        public bool isOverride { get; set; }
        public bool isEnabled { get; set; }
        public float weight { get; set; }
        public IAnimationCurve curves { get; set; }
        public TimeLong startTime => curves?.startTime ?? TimeLong.zero;
        public TimeLong endTime => curves?.endTime ?? TimeLong.zero;
        public TimeLong duration => curves?.duration ?? TimeLong.zero;
        public int keyCount => curves?.keyCount ?? 0;
    }
}

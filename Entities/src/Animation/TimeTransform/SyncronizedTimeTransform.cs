/*
 * Keeps action time equal to layer time: every remap returns its input unchanged, for both Time
 * and TimeLong.
 */
using System;
using EntityTypes;
using MessagePack;

namespace Entities.Animation.TimeTransform {
    [MessagePackObject(false)]
    public class SyncronizedTimeTransform : BaseTimeTransform {
        public override object Clone() {
            throw new NotImplementedException();
        }

        public override void CopyFrom(ICopyable copyable) {
            throw new NotImplementedException();
        }

        public override Time RemapTimeToAction(Time layertime) {
            return layertime;
        }

        public override Time RemapTimeToLayer(Time actionTime) {
            return actionTime;
        }

        /// <summary>
        /// The TimeLong overloads also pass the value through directly, so no float conversion
        /// happens on this path.
        /// </summary>
        public override TimeLong RemapTimeToAction(TimeLong layertime) {
            return layertime;
        }

        public override TimeLong RemapTimeToLayer(TimeLong actionTime) {
            return actionTime;
        }
    }
}

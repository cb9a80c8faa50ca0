using System;
using Entities.Helper;
using EntityTypes;
using EntityTypes.ExposedDetails.Attributes;
using MessagePack;

namespace Entities.Animation.TimeTransform {
    /// <summary>
    ///   <para>Transform that computes an action time relative to a layer's time</para>
    /// </summary>
    [MessagePackObject(false)]
    public class ActionTimeTransform : BaseTimeTransform, ICloneable {
        /// <summary>
        ///   <para>The action's start time</para>
        /// </summary>
        [Key("actionStartLong")]
        [ExposedProperty("Action Start")]
        public TimeLong actionStart;

        /// <summary>
        ///   <para>The action's end time</para>
        /// </summary>
        [Key("actionEndLong")]
        [ExposedProperty("Action End")]
        public TimeLong actionEnd;

        /// <summary>
        ///   <para>The speed of the enclosing layer</para>
        /// </summary>
        [Key("scale")]
        [ExposedProperty("Scale Time")]
        public float speed = 1f;

        /// <summary>
        ///   <para>Whether to loop between the start and end times when the layer's time go out of their bound</para>
        /// </summary>
        [Key("loop")]
        [ExposedProperty("Loop")]
        public bool loop;

        /// <summary>
        /// Read-only sink for the old "actionStart" key; deserializing it converts the Time into
        /// ticks on actionStart.
        /// </summary>
        [Key("actionStart")]
        public Time actionStartLegacy { set => SetActionStart(value); }

        /// <summary>
        /// Read-only sink for the old "actionEnd" key, converted into ticks on actionEnd.
        /// </summary>
        [Key("actionEnd")]
        public Time actionEndLegacy { set => SetActionEnd(value); }
        
        /// <summary>
        /// Not serialized and not used by the remapping below; it only backs the exposed "Range"
        /// editor field.
        /// </summary>
        [IgnoreMember]
        [ExposedProperty("Range", customSetter = nameof(CopyRangeFrom))]
        public Helper.TimeRangeLong rangeLong = new Helper.TimeRangeLong();

        public void CopyRangeFrom(Helper.TimeRangeLong newRange) {
            rangeLong.CopyFrom(newRange);
        }

        /// <summary>
        ///   <para>The action's duration (readonly)</para>
        /// </summary>
        [IgnoreMember]
        public TimeLong duration => actionEnd - actionStart;
        
        /// <summary>
        ///   <para>Set the action start point with a time</para>
        /// </summary>
        /// <param name="time">the new start time</param>
        public void SetActionStart(ITime time) {
            actionStart.SetTicks(time.GetTicks());
        }

        /// <summary>
        ///   <para>Set the action end point with a time</para>
        /// </summary>
        /// <param name="time">the new end time</param>
        public void SetActionEnd(ITime time) {
            actionEnd.SetTicks(time.GetTicks());
        }

        /// <summary>
        /// Copies only start, end, loop and speed; rangeLong is left at its default.
        /// </summary>
        public override object Clone() {
            return new ActionTimeTransform {actionStart = actionStart, actionEnd = actionEnd, loop = loop, speed = speed};
        }
        public override void CopyFrom(ICopyable copyable) {
            if (copyable is ActionTimeTransform at) {
                actionStart = at.actionStart;
                actionEnd = at.actionEnd;
                loop = at.loop;
                speed = at.speed;
            }
        }
        /// <summary>
        ///   <para>Remaps a layer time to action time</para>
        /// </summary>
        /// <param name="layertime">the layer time</param>
        /// <returns>the action time</returns>
        public override Time RemapTimeToAction(Time layertime) {
            // Example: layer time 5 s at speed 2, start 1 s, end 4 s, loop on: 10 s wraps by the 3
            // s duration to 1 s, giving action time 2 s.
            var actionTime = (double) (layertime * speed);
            // A zero-length range would divide by zero, so wrapping is skipped and time runs past
            // the end.
            if (actionEnd != actionStart)
                if (loop)
                    actionTime -= Math.Floor(actionTime / duration.GetSecondsDouble()) * duration.GetSecondsDouble();
            // Without loop the result is not clamped to actionEnd.
            return new Time(actionStart.GetSeconds() + (float) actionTime);
        }

        /// <summary>
        ///   <para>Remaps an action time to layer time</para>
        /// </summary>
        /// <param name="actiontime">the action time</param>
        /// <returns>the layer time</returns>
        public override Time RemapTimeToLayer(Time actiontime) {
            // Inverse of the unlooped mapping only; looped times map back into the first cycle. A
            // speed of zero divides by zero.
            return new Time((actiontime.GetSeconds() - actionStart.GetSeconds()) / speed);
        }

        /// <summary>
        /// Same mapping as the Time overload, computed on TimeLong to keep tick precision.
        /// </summary>
        public override TimeLong RemapTimeToAction(TimeLong layertime) {
            var actionTime = layertime * speed;
            if (actionEnd != actionStart)
                if (loop) {
                    actionTime -= Math.Floor(actionTime.GetSecondsDouble() / duration.GetSecondsDouble()) *duration.GetSecondsDouble();
                }
            return actionStart + actionTime;
        }

        public override TimeLong RemapTimeToLayer(TimeLong actiontime) {
            return new TimeLong((actiontime.GetSecondsDouble() - actionStart.GetSeconds()) / speed);
        }

        /// <summary>
        /// The given layer times are remapped, so the new range is in action time; with loop on
        /// both ends may wrap into the same cycle.
        /// </summary>
        public ActionTimeTransform GenerateNewTrimmed(TimeLong start, TimeLong end) {
            return new ActionTimeTransform {
                actionStart = RemapTimeToAction(start),
                actionEnd = RemapTimeToAction(end),
                loop = loop,
                speed = speed
            };
        }

        /// <summary>
        /// The range is taken as action times directly, with no remapping.
        /// </summary>
        public ActionTimeTransform GenerateNewTrimmed(Helper.TimeRange newRange) {
            return new ActionTimeTransform {
                actionStart = new TimeLong(newRange.start.GetSeconds()),
                actionEnd = new TimeLong(newRange.end.GetSeconds()),
                loop = loop,
                speed = speed
            };
        }
        
        public ActionTimeTransform GenerateNewTrimmed(Helper.TimeRangeLong newRange) {
            return new ActionTimeTransform {
                actionStart = newRange.start,
                actionEnd = newRange.end,
                loop = loop,
                speed = speed
            };
        }
    }
}

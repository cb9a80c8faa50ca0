/*
 * Gives a key a typed time, serialized under key "time". Both SetTime overloads end in the
 * internal typed one, which assigns and then raises onKeyChange.
 */
using System;
using MessagePack;

namespace Entities.Animation.Keys
{
    [MessagePackObject(false)]
    [Obsolete("Use AnimX version instead.")]
    public abstract class CurveKeyWithTimeDimension<TimeType> : CurveKey
    {
        [Key("time")] public TimeType time { get; protected set; }

        public CurveKeyWithTimeDimension(TimeType time)
        {
            this.time = time;
        }

        public override object GetTime()
        {
            return time;
        }

        /// <summary>
        /// The boxed time must be exactly TimeType, or the cast throws before anything changes.
        /// </summary>
        public override void SetTime(object time)
        {
            SetTime((TimeType) time);
        }

        internal void SetTime(TimeType newTime)
        {
            time = newTime;
            onKeyChange?.Invoke(this, EventArgs.Empty);
        }
    }
}

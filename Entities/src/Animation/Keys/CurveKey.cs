/*
 * Untyped base for curve keys, exposing time and value as objects plus a change callback.
 */
using System;
using MessagePack;

namespace Entities.Animation.Keys
{
    [MessagePackObject(false)]
    [Obsolete("Use AnimX version instead.")]
    public abstract class CurveKey
    {
        /// <summary>
        /// Not serialized, so handlers are not restored when a key is deserialized.
        /// </summary>
        [IgnoreMember] public EventHandler onKeyChange { get; set; }

        public abstract object GetTime();

        public abstract object GetValue();

        public abstract void SetTime(object time);

        public abstract void SetValue(object value);
        
        public abstract bool IsValueEqual(object value);
    }
}

/*
 * Adds a typed value, serialized under key "value", to time-placed keys. The object SetValue
 * unboxes and passes to the internal typed setter, which assigns and then raises onKeyChange.
 */
using System;
using EntityTypes;
using MessagePack;

namespace Entities.Animation.Keys.TimeKeys
{
    [MessagePackObject(false)]
    [Obsolete("Use AnimX version instead.")]
    public abstract class TypedTimeCurveKey<ValueType> : TimeCurveKey
    {
        [Key("value")] public ValueType value { get; protected set; }

        public TypedTimeCurveKey(Time time, ValueType value) : base(time)
        {
            this.value = value;
        }

        public override object GetValue()
        {
            return value;
        }

        /// <summary>
        /// A wrongly typed boxed value throws at the cast before any change.
        /// </summary>
        public override void SetValue(object value)
        {
            SetValue((ValueType) value);
        }

        internal void SetValue(ValueType newValue)
        {
            value = newValue;
            onKeyChange?.Invoke(this, EventArgs.Empty);
        }
    }
}

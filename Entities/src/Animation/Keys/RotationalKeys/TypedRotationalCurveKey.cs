/*
 * Adds a typed value, serialized under key "value", to rotationally placed keys. Both SetValue
 * overloads assign and then raise onKeyChange. The object comparison unboxes before calling the
 * typed abstract IsValueEqual.
 */
using System;
using System.Numerics;
using MessagePack;

namespace Entities.Animation.Keys.RotationalKeys
{
    [MessagePackObject(false)]
    [Obsolete("Use AnimX version instead.")]
    public abstract class TypedRotationalCurveKey<ValueType> : RotationalCurveKey
    {
        protected abstract bool IsValueEqual(ValueType value);

        [Key("value")] public ValueType value { get; protected set; }

        public TypedRotationalCurveKey(Quaternion time, ValueType value) : base(time)
        {
            this.value = value;
        }

        public override object GetValue()
        {
            return value;
        }

        /// <summary>
        /// The boxed value must be exactly ValueType, otherwise the cast throws before the value
        /// changes or any event fires.
        /// </summary>
        public override void SetValue(object value)
        {
            this.value = (ValueType)value;
            onKeyChange?.Invoke(this, EventArgs.Empty);
        }

        internal void SetValue(ValueType newValue)
        {
            value = newValue;
            onKeyChange?.Invoke(this, EventArgs.Empty);
        }

        public override bool IsValueEqual(object value)
        {
            return IsValueEqual((ValueType) value);
        }
    }
}

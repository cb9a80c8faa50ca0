/*
 * Adds a typed value, serialized under key "value", to spatially placed keys. Both SetValue
 * overloads assign before raising onKeyChange, so handlers read the new value.
 */
using System;
using System.Numerics;
using MessagePack;

namespace Entities.Animation.Keys.SpatialKeys
{
    [MessagePackObject(false)]
    [Obsolete("Use AnimX version instead.")]
    public abstract class TypedSpatialCurveKey<ValueType> : SpatialCurveKey
    {
        [Key("value")] public ValueType value { get; protected set; }

        public TypedSpatialCurveKey(Vector3 time, ValueType value) : base(time)
        {
            this.value = value;
        }

        public override object GetValue()
        {
            return value;
        }

        /// <summary>
        /// A boxed value of any other type throws at the cast, leaving the value unchanged and
        /// raising no event.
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
    }
}

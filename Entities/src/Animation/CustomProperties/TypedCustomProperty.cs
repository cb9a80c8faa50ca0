/*
 * Supplies the typed value, serialized under key "value". It answers the base type and value
 * queries from the generic parameter, boxing value types in GetValue.
 */
using System;
using EntityTypes.ExposedDetails.Attributes;
using MessagePack;

namespace Entities.Animation.CustomProperties
{
    [MessagePackObject(false)]
    public abstract class TypedCustomProperty<ValueType> : BaseCustomProperty
    {
        [Key("value")]
        [ExposedProperty("Value")] public ValueType value;

        public override Type GetValueType()
        {
            return typeof(ValueType);
        }

        public override object GetValue()
        {
            return value;
        }
    }
}

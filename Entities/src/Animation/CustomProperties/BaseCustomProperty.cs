/*
 * Base for named, grouped custom properties serialized through MessagePack, with union tag 0 for
 * floats and 1 for bools. Subclasses report their value type and boxed value.
 */
using System;
using EntityTypes.ExposedDetails.Attributes;
using MessagePack;

namespace Entities.Animation.CustomProperties
{
    [MessagePackObject(false)]
    [Union(0, typeof(FloatCustomProperty))]
    [Union(1, typeof(BoolCustomProperty))]
    public abstract class BaseCustomProperty
    {
        [Key("name")]
        [ExposedProperty("Name")] public string name;
        [Key("group")]
        [ExposedProperty("Group")] public string group;
        
        public abstract Type GetValueType();

        public abstract object GetValue();
    }
}

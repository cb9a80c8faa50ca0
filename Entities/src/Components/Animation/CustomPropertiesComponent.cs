/*
 * Holds an editor-exposed list of named custom properties for an entity. It can look a property up
 * by name, append a new float property, or drop the last one. Every property these methods add is
 * a FloatCustomProperty, and removal only ever takes the last entry.
 */
using EntityTypes.Animation.Attributes;
using EntityTypes.ExposedDetails.Attributes;
using Entities.Abstractions.Generics;
using Entities.Animation.CustomProperties;
using MessagePack;

namespace Entities.Components.Animation
{
    public class CustomPropertiesComponent : EntityComponent, IHaveCustomProperties
    {
        [IgnoreMember] public override string FriendlyName => "Custom Properties";
        
        
        [Key("properties")]
        [ExposedProperty("Properties")]
        public readonly EventList<BaseCustomProperty> Properties = new EventList<BaseCustomProperty>();

        public BaseCustomProperty GetPropertyByName(string name)
        {
            // Names are matched with C# string ==, so the match is ordinal and case-sensitive.
            return Properties.Find(p => p.name == name);
        }

        [ExposedMethod]
        public void AddCustomProperty()
        {
            // Names are not checked for uniqueness. Calling this twice gives two properties both
            // named "new property", and GetPropertyByName cannot tell them apart.
            Properties.Add(new FloatCustomProperty()
            {
                name = "new property"
            });
        }
        
        public void AddCustomProperty(string withname)
        {
            Properties.Add(new FloatCustomProperty()
            {
                name = withname
            });
        }
        
        [ExposedMethod]
        public void RemoveCustomProperty()
        {
            int count = Properties.Count;
            // The guard turns a call on an empty list into a no-op instead of a RemoveAt(-1).
            if (count > 0)
            {
                Properties.RemoveAt(count - 1);
            }
        }
    }
}

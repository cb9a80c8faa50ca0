/*
 * Represents a custom property on a component, with the fields fixed by the constructor. Its path
 * uses the "#." marker instead of "&.". Example: entity A, component type Rig and property weight
 * give "@.A.!.Rig.#.weight".
 */
using System;
using System.Collections.Generic;
using System.Text;
using Entities.Components;
using Entities.Reflection;
using EntityTypes.Animation.Attributes;

namespace Entities.Animation.AnimatablePaths
{
    public class AnimatableCustomPropertyPath : AnimatablePath
    {
        /// <summary>
        /// The name of the variable that this animatable path references. 
        /// </summary>
        public readonly string propertyname;

        public readonly List<Entity> entities;
        public readonly EntityComponent component;

        /// <summary>
        /// The variable that this animatable path references. 
        /// </summary>
        public readonly IDeepAccessor property;


        public override IDeepAccessor targetProperty => property;

        public AnimatableCustomPropertyPath(List<Entity> entities, EntityComponent component, IDeepAccessor property,
            string propertyname)
        {
            this.entities = entities;
            this.component = component;
            this.property = property;
            this.propertyname = propertyname;
        }


        /// <summary>
        /// Custom properties are never treated as scale and never pre-extrapolated from a default.
        /// </summary>
        public override bool IsScale()
        {
            return false;
        }

        public override bool IsPreExtrapolateAsDefault()
        {
            return false;
        }

        public override string ToString()
        {
            // Formats with property.Name, not the propertyname field.
            return BuildPathForCustomProperty(entities, component.GetType(), property.Name);
        }

        public static string BuildPathForCustomProperty(IList<Entity> entities, Type component, string property)
        {
            var builder = new StringBuilder();
            AppendPathForEntities(builder, entities);
            AppendPathForComponent(builder, component);

            builder.Append("#.").Append(property);

            return builder.ToString();
        }

        /// <summary>
        /// Omits the entity prefix, so the path starts at "!.".
        /// </summary>
        public static string BuildPathForCustomProperty(Type component, string property)
        {
            var builder = new StringBuilder();
            AppendPathForComponent(builder, component);
            builder.Append("#.").Append(property);
            return builder.ToString();
        }
    }
}

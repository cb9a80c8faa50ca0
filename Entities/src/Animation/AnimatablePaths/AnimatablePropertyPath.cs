using System;
using System.Collections.Generic;
using System.Text;
using Entities.Components;
using Entities.Reflection;

namespace Entities.Animation.AnimatablePaths
{
    /// <summary>
    /// A representation of a step on an AnimatablePath. This step represents a specific property.
    /// </summary>
    public class AnimatablePropertyPath : AnimatablePath
    {
        public List<Entity> entities { get; internal set; }
        public EntityComponent component { get; internal set; }

        /// <summary>
        /// The variable that this animatable path references.
        /// </summary>
        public IDeepAccessor property { get; internal set; }

        /// <summary>
        /// If this curve is a subcurve. This is only true for curves created for vectors; split into x,y and z components. 
        /// </summary>
        public IDeepAccessor subProperty { get; internal set; }

        /// <summary>
        /// If this property's target should be interpolated as if it is of type scale. Used in vectors to determine whether a
        /// vector should be interpolated by Vector3 or by float.
        /// </summary>
        public bool isScale { get; internal set; }

        /// <summary>
        /// Should the pre-extrapolation of this curve be set to whatever is used as default, if existing?
        /// </summary>
        public bool preExtrapolateAsDefault { get; internal set; }

        public override IDeepAccessor targetProperty
        {
            get
            {
                if (subProperty == null) return property;
                return subProperty;
            }
        }

        public override bool IsScale()
        {
            return isScale;
        }

        public override bool IsPreExtrapolateAsDefault()
        {
            return preExtrapolateAsDefault;
        }

        public override string ToString()
        {
            return BuildPathForProperty(entities, component.GetType(), property.Name, subProperty?.Name);
        }

        /// <summary>
        /// Creates a valid AnimatablePath for a property in a component. The path may be appended to a previous string.
        /// It creates a valid path aswell as appending the property to the end.
        /// </summary>
        /// <param name="entities"></param>
        /// <param name="component"></param>
        /// <param name="property"></param>
        /// <param name="subProperty"></param>
        /// <returns></returns>
        public static string BuildPathForProperty(IList<Entity> entities, Type component, string property,
            string subProperty = null)
        {
            var builder = new StringBuilder();
            AppendPathForEntities(builder, entities);
            AppendPathForComponent(builder, component);
            builder.Append(property);
            if (subProperty != null)
            {
                builder.Append('.').Append(subProperty);
            }

            return builder.ToString();
        }

        /// <summary>
        /// Creates a valid AnimatablePath for a property in a component without entities.
        /// </summary>
        /// <param name="component"></param>
        /// <param name="property"></param>
        /// <param name="subProperty"></param>
        /// <returns></returns>
        public static string BuildPathForProperty(Type component, string property,
            string subProperty = null)
        {
            var builder = new StringBuilder();
            AppendPathForComponent(builder, component);
            builder.Append(property);
            if (subProperty != null)
            {
                builder.Append('.').Append(subProperty);
            }

            return builder.ToString();
        }
    }
}

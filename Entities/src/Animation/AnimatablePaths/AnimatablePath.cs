using System;
using System.Collections.Generic;
using System.Text;
using Entities.Components;
using Entities.Reflection;

namespace Entities.Animation.AnimatablePaths
{
    /// <summary>
    /// A representation of the property to animate. This class contains various methods to simplify construction of a valid string path.
    ///
    /// A path is structured in the following way:
    /// - Each Entity element is a string. This is accessed using the '@'-symbol e.g. "@SelectedWorldObject"
    /// - Each Component element is an object and is preceded by a '!'-symbol.
    /// - Each system-variable element is a float and is preceded by a '&'-symbol
    /// - Each complex data type has a property which can be accessed by type '.' plus property name.
    ///
    /// Example paths:
    /// "@Entity01.@SubEntity02_.!Transform.position.x"
    /// "@Entity01.!Camera&.fieldOfView"
    /// </summary>
    public abstract class AnimatablePath
    {
        /// <summary>
        /// The variable that this animatable path references. 
        /// </summary>
        public abstract IDeepAccessor targetProperty { get; }

        /// <summary>
        /// Checks if this path is a scale
        /// </summary>
        /// <returns></returns>
        public abstract bool IsScale();

        /// <summary>
        /// Should the target property be pre-extrapolated by it's default value?
        /// </summary>
        public abstract bool IsPreExtrapolateAsDefault();

        public abstract override string ToString();

        /// <summary>
        /// Each entity adds "@.&lt;name&gt;." so a list of entities nests in order. An empty list
        /// adds nothing.
        /// </summary>
        protected static void AppendPathForEntities(StringBuilder stringBuilder, IList<Entity> entities)
        {
            foreach (var entity in entities)
            {
                stringBuilder.Append("@.").Append(entity.name).Append('.');
            }
        }

        /// <summary>
        /// Uses the short type name with a trailing dot, so components with the same name in
        /// different namespaces produce the same path.
        /// </summary>
        protected static void AppendPathForComponent(StringBuilder stringBuilder, Type component)
        {
            stringBuilder.Append("!.").Append(component.Name).Append('.');
        }
        
        /// <summary>
        /// Builds a path that points to a component on an entity. If the specified path lacks entities, the component
        /// must be provided.
        /// </summary>
        /// <param name="entities"></param>
        /// <param name="component"></param>
        /// <returns></returns>
        public static string BuildPathForComponent(IList<Entity> entities, Type component)
        {
            var builder = new StringBuilder();
            AppendPathForEntities(builder, entities);
            builder.Append("!.").Append(component.Name);
            return builder.ToString();
        }

        /// <summary>
        /// Builds a path that points to a component without entities.
        /// </summary>
        /// <param name="component"></param>
        /// <returns></returns>
        public static string BuildPathForComponent(Type component)
        {
            var builder = new StringBuilder();
            builder.Append("!.").Append(component.Name);
            return builder.ToString();
        }
    }
}

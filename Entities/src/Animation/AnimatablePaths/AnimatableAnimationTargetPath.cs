/*
 * Describes an animation-target variable on a component reached through a chain of entities, and
 * formats it as the path string that names its curve. The path is "@.<name>." for each entity,
 * then "!.<ComponentType>.", then "&.<curveTag>", then ".<sub>" when a sub-property is set.
 * Example: entities A and B, component type Camera, tag fov and sub-property x give
 * "@.A.@.B.!.Camera.&.fov.x". The static builders produce the same strings from plain values, with
 * or without the entity prefix.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Entities.Components;
using Entities.Reflection;
using EntityTypes.Animation.Attributes;

namespace Entities.Animation.AnimatablePaths
{
    public class AnimatableAnimationTargetPath : AnimatablePath
    {
        public List<Entity> entities { get; internal set; }
        public EntityComponent component { get; internal set; }

        /// <summary>
        /// The attribute of the variable that this animatable path references.
        /// </summary>
        public AnimationTargetAttribute attribute { get; internal set; }

        /// <summary>
        /// The variable that this animatable path references.
        /// </summary>
        public IDeepAccessor property { get; internal set; }

        /// <summary>
        /// If this curve is a subcurve. This is only true for curves created for vectors; split into x,y and z
        /// components.
        /// </summary>
        public IDeepAccessor subProperty { get; internal set; }

        /// <summary>
        /// If this property's target should be interpolated as if it is of type scale. Used in vectors to
        /// determine whether a vector should be interpolated by Vector3 or by float.
        /// </summary>
        public bool isScale { get; internal set; }

        public bool preExtrapolateAsDefault { get; internal set; }

        public override IDeepAccessor targetProperty
        {
            get
            {
                // For vectors split into channels, the sub-property is the value actually
                // animated, so it takes precedence over the whole property.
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
            // Uses the attribute's curveTag rather than the property name, and needs component and
            // attribute to be set.
            return BuildPathForAnimationTarget(entities, component.GetType(), attribute.curveTag, subProperty?.Name);
        }

        public static string BuildPathForAnimationTarget(
            IList<Entity> entities, Type component, string animationTargetID, string subProperty = null)
        {
            var builder = new StringBuilder();
            AppendPathForEntities(builder, entities);
            AppendPathForComponent(builder, component);
            builder.Append("&.").Append(animationTargetID);
            if (subProperty != null)
            {
                builder.Append('.').Append(subProperty);
            }

            return builder.ToString();
        }

        public static string BuildPathForAnimationTarget(
            Type component, string animationTargetID, string subProperty = null)
        {
            var builder = new StringBuilder();
            AppendPathForComponent(builder, component);
            builder.Append("&.").Append(animationTargetID);
            if (subProperty != null)
            {
                builder.Append('.').Append(subProperty);
            }

            return builder.ToString();
        }


        /// <summary>
        /// Example: blendshape Smile, channel Ch1 and tag w append
        /// "=.blendshape.+.Smile.=.blendshapeChannels.+.Ch1.&amp;.w" after the component prefix.
        /// </summary>
        public static string BuildPathForBlendshapeAnimationTarget(IList<Entity> entities, Type component,
            string blendshapeName, string channelName, string animationTargetID)
        {
            var builder = new StringBuilder();
            AppendPathForEntities(builder, entities);
            AppendPathForComponent(builder, component);
            builder.Append("=.").Append("blendshape").Append(".").Append("+").Append(".").Append(blendshapeName)
                .Append(".")
                .Append("=.")
                .Append("blendshapeChannels")
                .Append(".")
                .Append("+").Append(".")
                .Append(channelName).Append(".");

            builder.Append("&.").Append(animationTargetID);
            return builder.ToString();
        }

        /// <summary>
        /// Returns the builder, which ends in "=.&lt;property&gt;.+.", so the caller can append an
        /// element and further segments.
        /// </summary>
        public static StringBuilder BuildPathForArrayTarget(
            IList<Entity> entities, Type component, string propertyName)
        {
            StringBuilder builder = new StringBuilder();
            AppendPathForComponent(builder, component);
            builder.Append("=.").Append(propertyName).Append(".").Append("+").Append(".");
            return builder;
        }
    }
}

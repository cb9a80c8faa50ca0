/*
 * Extends an animation-target path with list segments. For each entry in dynamicAttributes, in
 * list order, "=.<listTag>.+.<index>." is inserted between the component and the "&.<curveTag>"
 * segment. Example: entity A, component type Rig, list bones at index 3, tag rot and sub-property
 * x give "@.A.!.Rig.=.bones.+.3.&.rot.x".
 */
using System.Collections.Generic;
using System.Text;
using EntityTypes.Animation.Attributes;

namespace Entities.Animation.AnimatablePaths
{
    public class AnimatableDynamicAnimationTargetPath : AnimatableAnimationTargetPath
    {
        /// <summary>
        /// A list of all dynamic attributes and their list indices.
        /// </summary>
        public List<(DynamicListAnimationTargetAttribute attribute, string index)> dynamicAttributes { get; internal set; }

        public override Entities.Reflection.IDeepAccessor targetProperty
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


        public override string ToString()
        {
            var builder = new StringBuilder();
            AppendPathForEntities(builder, entities);
            AppendPathForComponent(builder, component.GetType());


            // dynamicAttributes must be set before ToString, because a foreach over null throws.
            foreach (var (listAttribute, index) in dynamicAttributes)
            {
                builder.Append("=.").Append(listAttribute.curveTag).Append(".+.").Append(index).Append(".");
            }

            builder.Append("&.").Append(attribute.curveTag);
            if (subProperty != null)
            {
                builder.Append('.').Append(subProperty.Name);
            }

            return builder.ToString();
        }
    }
}

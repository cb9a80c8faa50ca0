/*
 * Abstract base for exposed details that hold no nested details. AllExposedDetailsEnumerator
 * yields these without descending into them.
 */
using System;
using EntityTypes.ExposedDetails.Attributes;
using System.Reflection;

namespace Entities.ExposedDetails.DetailContainers
{
    public abstract class ExposedLeaf : BaseExposedDetail
    {
        /// <summary>
        /// Builds a leaf for a reflected member described by its exposing attribute.
        /// </summary>
        public ExposedLeaf(MemberInfo memberInfo, BaseExposedRootDetail rootDetail, ExposedContainer parentDetail, ExposedPropertyAttribute attribute)
            : base(memberInfo, rootDetail, parentDetail, attribute)
        {
        }

        /// <summary>
        /// Builds a leaf for a list item from its index, value type and the function that names the
        /// item.
        /// </summary>
        public ExposedLeaf(int index,
            Type valueType,
            BaseExposedRootDetail rootDetail,
            ExposedContainer parentDetail,
            Func<object, string> listItemFriendlyNameMethod) : base(index, valueType, rootDetail, parentDetail, listItemFriendlyNameMethod)
        {
        }
    }
}

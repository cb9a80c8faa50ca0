/*
 * Base for details that hold child details, kept in the shared nestedDetails list. Its two
 * constructors forward to the base detail: one for a reflected member and one for an indexed list
 * element.
 */
using Entities.Abstractions.Generics;
using EntityTypes.ExposedDetails.Attributes;
using System;
using System.Reflection;

namespace Entities.ExposedDetails.DetailContainers
{
    /// <summary>
    /// The base class for exposed details that contain other exposedDetails.
    /// </summary>
    public abstract class ExposedContainer : BaseExposedDetail
    {
        /// <summary>
        /// all nested details.
        /// </summary>
        public readonly EventList<BaseExposedDetail> nestedDetails = new EventList<BaseExposedDetail>();

        public ExposedContainer(MemberInfo memberInfo, BaseExposedRootDetail rootDetail, ExposedContainer parentDetail, ExposedPropertyAttribute attribute) : base(memberInfo, rootDetail, parentDetail, attribute)
        {
        }

        /// <summary>
        /// Used when the container is itself an element of a list, found by index instead of by
        /// member.
        /// </summary>
        public ExposedContainer(int index, Type valueType, BaseExposedRootDetail rootDetail, ExposedContainer parentDetail, Func<object, string> listItemFriendlyNameMethod) : base(index, valueType, rootDetail, parentDetail, listItemFriendlyNameMethod)
        {
        }
    }
}

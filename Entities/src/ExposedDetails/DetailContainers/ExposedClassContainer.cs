using Entities.Persistence;
using EntityTypes.ExposedDetails.Attributes;
using System;
using System.Reflection;

namespace Entities.ExposedDetails.DetailContainers
{
    /// <summary>
    /// A class container which can be used to manage a class property.
    /// </summary>
    public class ExposedClassContainer : ExposedContainer
    {
        /// <summary>
        /// If true this container can be manually expanded and closed via the expander arrow.
        /// </summary>
        public readonly bool isExpandable = true;

        public ExposedClassContainer(MemberInfo memberInfo, BaseExposedRootDetail rootDetail, ExposedContainer parentDetail, ExposedPropertyAttribute attribute) : base(memberInfo, rootDetail, parentDetail, attribute)
        {
            propertyType = ExposedPropertyType.CONTAINER;
            // Member containers take expandability from the attribute; list items keep the default
            // true.
            isExpandable = attribute.isExpandable;
        }

        public ExposedClassContainer(int index, Type valueType, BaseExposedRootDetail rootDetail, ExposedContainer parentDetail, Func<object, string> listItemFriendlyNameMethod) : base(index, valueType, rootDetail, parentDetail, listItemFriendlyNameMethod)
        {
            propertyType = ExposedPropertyType.CONTAINER;
        }


        /// <summary>
        /// Find the nested detail with the specified memberName.
        /// </summary>
        /// <param name="memberName">The name of the member that is attributed.</param>
        /// <returns></returns>
        public BaseExposedDetail FindDetail(string memberName)
        {
            // Returns the first match, or null when no nested detail has that member name.
            var detail = nestedDetails.Find((x) => x.memberName == memberName);

            return detail;
        }

        /// <summary>
        /// Find the nested detail with the specified memberName and specified type.
        /// </summary>
        /// <param name="memberName">The name of the member that is attributed.</param>
        /// <returns></returns>
        public DetailType FindDetail<DetailType>(string memberName) where DetailType : BaseExposedDetail
        {
            var detail = nestedDetails.Find((x) => x.memberName == memberName);
            // Returns null when nothing matches, and the cast throws when the match is of another
            // detail type.
            return (DetailType)detail;
        }
    }
}

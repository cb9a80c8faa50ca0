using Entities.Abstractions.Generics;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Entities.ExposedDetails.DetailContainers
{
    /// <summary>
    /// A container which manages array and list properties.
    /// </summary>
    public class ExposedArrayContainer : ExposedContainer
    {
        /// <summary>
        /// Stays false for list items; the member constructor leaves it at its default, false.
        /// </summary>
        public bool isModifiable { get; protected set; }

        public bool isReorderable { get; protected set; }

        public IList<Type> instanceTypes { get; protected set; }

        /// <summary>
        /// If true this container can be manually expanded and closed via the expander arrow.
        /// </summary>
        public bool isExpandable { get; protected set; } = true;

        /// <summary>
        /// If set this Method is called for every instance in <see cref="ExposedContainer.value"/> list when the <see cref="ExposedDetail.GetValue"/> method is invoked
        /// to provide the instance a nice looking name in the UI.
        /// </summary>
        public Func<object, string> listItemFriendlyNameMethod { get; protected set; }

        /// <summary>
        /// This method will be called to add a new item to the list.
        /// </summary>
        public Action<object> addMethod { get; protected set; }

        public ExposedArrayContainer(MemberInfo memberInfo, BaseExposedRootDetail rootDetail, ExposedContainer parentDetail, EntityTypes.ExposedDetails.Attributes.ExposedPropertyAttribute attribute) : base(memberInfo, rootDetail, parentDetail, attribute)
        {
            // Default display name for items; null items show as "null" instead of throwing.
            listItemFriendlyNameMethod = (listItem => listItem == null ? "null" : listItem.ToString());

            propertyType = ExposedPropertyType.CONTAINER;
        }

        /// <summary>
        /// Creates an instance of the given type and adds it to the collection.
        /// </summary>
        /// <param name="type">The type of the instance.</param>
        /// <exception cref="NotImplementedException"></exception>
        public virtual void CreateAndAddInstanceOfType(Type type)
        {
            // All edit operations throw here; subclasses that support editing must override each
            // one.
            throw new NotImplementedException("CreateAndAddInstanceOfType is not supported yet.");
        }

        /// <summary>
        /// Inserts the instance at the designated place into the collection.
        /// </summary>
        /// <param name="index">the index to insert at.</param>
        /// <param name="instance">the instance ot insert.</param>
        /// <exception cref="NotImplementedException"></exception>
        public virtual void InsertInstanceAt(int index, object instance)
        {
            throw new NotImplementedException("InsertInstanceAt is not supported yet.");
        }

        /// <summary>
        /// Adds an instance to the collection.
        /// </summary>
        /// <param name="instance">the instance to add.</param>
        /// <exception cref="NotImplementedException"></exception>
        public virtual void AddInstance(object instance)
        {
            throw new NotImplementedException("AddInstance is not supported yet.");
        }

        /// <summary>
        /// Move the instance at the given index to the other given index.
        /// </summary>
        /// <param name="from">The index of the instance to move.</param>
        /// <param name="to">The new index of the instance.</param>
        /// <exception cref="NotImplementedException"></exception>
        public virtual void Move(int from, int to)
        {
            throw new NotImplementedException("Move is not supported yet.");
        }

        /// <summary>
        /// Removes the instance at the given index from the collection.
        /// </summary>
        /// <param name="index">the index of the instance to remove.</param>
        /// <exception cref="NotImplementedException"></exception>
        public virtual void RemoveInstanceAt(int index)
        {
            throw new NotImplementedException("RemoveInstanceAt is not supported yet.");
        }

        /// <summary>
        /// Arrays nested as list items are never modifiable.
        /// </summary>
        public ExposedArrayContainer(int index, Type valueType, BaseExposedRootDetail rootDetail, ExposedContainer parentDetail, Func<object, string> listItemFriendlyNameMethod) : base(index, valueType, rootDetail, parentDetail, listItemFriendlyNameMethod)
        {
            isModifiable = false;
            propertyType = ExposedPropertyType.CONTAINER;
        }

        public override void SetValue(object value)
        {
            base.SetValue(value);
        }

        public override void Dispose()
        {
            base.Dispose();
        }

        public DetailType GetDetailAt<DetailType>(int index) where DetailType : BaseExposedDetail
        {
            // The cast throws if the detail at that index is of another type, and an out-of-range
            // index throws.
            return (DetailType)nestedDetails[index];
        }
    }
}

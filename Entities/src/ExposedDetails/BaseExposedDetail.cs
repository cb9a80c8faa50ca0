/*
 * Wraps one reflected member, or one indexed element of a list or array, so it can be read,
 * written and addressed by a path string. A detail built from a MemberInfo reads through
 * ReflectionHelper and writes either through ReflectionHelper or through a setter method named in
 * its attribute. A detail built from an index calls get_Item/set_Item or Get/Set, looked up on its
 * parent's value. Every access gets its target object from GetOwner, which asks the parent for its
 * current value or falls back to the root instance. Paths are built the same way, recursing up the
 * parents to the root prefix.
 */
using Entities.Connection;
using Entities.ExposedDetails.DetailContainers;
using Entities.Helper;
using EntityTypes.ExposedDetails.Attributes;
using System;
using System.Reflection;

namespace Entities.ExposedDetails
{
    public abstract class BaseExposedDetail : IDisposable
    {
        public readonly DetailContainers.ExposedContainer parentDetail;
        public readonly BaseExposedRootDetail rootDetail;
        public readonly MemberInfo memberInfo;
        private string attributeFriendlyName = "Friendly Name Missing";

        public readonly bool isListItem;
        public readonly Type listItemType;
        private Func<object, string> listItemFriendlyNameMethod;
        private readonly MethodInfo getMethod;
        private readonly MethodInfo setMethod;

        public bool IsClamped { get; private set; }
        public float MinValue { get; private set; }
        public float MaxValue { get; private set; }
        public int index { get; set; }
        public virtual string memberName => memberInfo.Name;
        public ExposedPropertyType propertyType { get; protected set; }

        /// <summary>
        /// List items are never reported read-only; member details ask ReflectionHelper.
        /// </summary>
        public virtual bool IsReadOnly() => !isListItem && 
                                          ReflectionHelper.IsReadOnly( memberInfo );

        /// <summary>
        /// A list item's name is computed from its current value on every call, so it changes when
        /// the element changes.
        /// </summary>
        public virtual string GetFriendlyName() => isListItem 
                                                       ? listItemFriendlyNameMethod( GetValue() ) 
                                                       : attributeFriendlyName;

        public BaseExposedDetail( MemberInfo memberInfo,
                                  BaseExposedRootDetail rootDetail,
                                  ExposedContainer parentDetail,
                                  ExposedPropertyAttribute attribute )
        {
            this.memberInfo  = memberInfo;
            this.rootDetail  = rootDetail;
            this.parentDetail = parentDetail;
            // The attribute is dereferenced here, so it must not be null. Only a float attribute
            // sets a clamp range; otherwise IsClamped stays false and both bounds stay 0.
            attributeFriendlyName = attribute.name;
            if( attribute is ExposedPropertyFloatAttribute floatAttribute )
            {
                IsClamped = floatAttribute.IsClamped;
                MinValue  = floatAttribute.MinValue;
                MaxValue  = floatAttribute.MaxValue;
            }
        }

        /// <summary>
        /// Lists, Nested classes, any other child of a list property
        /// </summary>
        public BaseExposedDetail( int index,
                                  Type valueType,
                                  BaseExposedRootDetail rootDetail,
                                  ExposedContainer parentDetail,
                                  Func<object, string> listItemFriendlyNameMethod )
        {
            this.isListItem     = true;
            this.index            = index;
            this.rootDetail       = rootDetail;
            this.parentDetail     = parentDetail;
            this.listItemType     = valueType;
            this.listItemFriendlyNameMethod = listItemFriendlyNameMethod;

            // The accessors are looked up once, on the type of the parent's value at construction
            // time, so that value must already exist. For any other parent type both accessors
            // stay null.
            if( parentDetail is ExposedEventListContainer )
            {
                // This might be a generic type
                getMethod = parentDetail.GetValue().GetType().GetMethod( "get_Item" );
                setMethod = parentDetail.GetValue().GetType().GetMethod( "set_Item" );
            }

            else if( parentDetail is ExposedArrayContainer )
            {
                getMethod = parentDetail.GetValue().GetType().GetMethod( "Get" );
                setMethod = parentDetail.GetValue().GetType().GetMethod( "Set" );
            }
        }

        public virtual string GetUniquePropertyTargetPath()
        {
            if( isListItem )
            {
                // Item paths end in a bracketed index. For example, a parent path P and index 3
                // give P, then the separator, then "[3]".
                return string.Format( "{0}{1}[{2}]",
                                      parentDetail?.GetUniquePropertyTargetPath() ?? rootDetail.GetUniquePropertyTargetPathPrefix(),
                                      SerializedPropertyChange.PathSeparatorChar,
                                      index );
            }

            // Without a parent, the root's prefix starts the path, so each top-level name is
            // prefixed the same way.
            return string.Format( "{0}{1}{2}",
                                  parentDetail?.GetUniquePropertyTargetPath() ?? rootDetail.GetUniquePropertyTargetPathPrefix(),
                                  SerializedPropertyChange.PathSeparatorChar,
                                  memberInfo.Name );
        }

        public virtual object GetValue()
        {
            if( isListItem )
                return getMethod.Invoke( GetOwner(), new object[] { index } );

            return ReflectionHelper.GetValue( memberInfo, GetOwner() );
        }

        public virtual void SetValue( object value )
        {
            if( isListItem )
            {
                setMethod.Invoke( GetOwner(), new object[] { index, value } );
                return;
            }

            // The attribute is read again on every set rather than cached.
            var attribute = memberInfo.GetCustomAttribute<ExposedPropertyAttribute>();

            // A named customSetter is found with GetMethod by name and invoked with the value as
            // its one argument, in place of a direct write.
            if( attribute == null || string.IsNullOrEmpty( attribute.customSetter ) )
                ReflectionHelper.SetValue( memberInfo, GetOwner(), value );
            else
                memberInfo.DeclaringType.GetMethod( attribute.customSetter )
                          .Invoke( GetOwner(), new object[] { value } );
        }

        /// <summary>
        /// Without a parent the owner is the root instance; otherwise it is the parent's value,
        /// which may be null.
        /// </summary>
        public object GetOwner()
        {
            // Because the parent's value is re-read on every call, a replaced parent object is
            // picked up at once.
            return parentDetail != null ? parentDetail.GetValue() : rootDetail.instance;
        }

        public Type GetValueType() => isListItem ? listItemType
                                                 : ReflectionHelper.GetObjectType( memberInfo );

        /// <summary>
        /// Empty so subclasses can release their own resources.
        /// </summary>
        public virtual void Dispose()
        {
        }
    }
}

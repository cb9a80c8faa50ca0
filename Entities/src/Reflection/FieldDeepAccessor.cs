/*
 * Reads and writes one field of an owner object through FieldInfo, and can link to a parent
 * accessor so that nested members form a chain. When the owner is a boxed copy of a struct held by
 * the parent, SetValue pushes the changed copy back up through the parent. That way a write on a
 * deep member reaches the outermost real storage.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using Entities.Helper;

namespace Entities.Reflection
{
    public class FieldDeepAccessor : IDeepAccessor
    {
        private FieldInfo _field;
        private object _owner;
        private IDeepAccessor _parent;
        
        public FieldDeepAccessor(object owner, FieldInfo info)
        {
            _owner = owner;
            _field = info;
        }
        
        /// <summary>
        /// The parent is the accessor that produced _owner; leaving it null ends the write-back
        /// chain at this level.
        /// </summary>
        public FieldDeepAccessor(object owner, FieldInfo info, IDeepAccessor parent) : this(owner, info)
        {
            _parent = parent;
        }
    
        public object GetOwner()
        {
            return _owner;
        }

        public object GetValue()
        {
            return _field.GetValue(_owner);
        }

        public void SetValue(object value)
        {
            _field.SetValue(_owner, value);

            // FieldInfo.SetValue on a boxed struct only changes that box, so the box is stored
            // back into the parent's slot. The parent repeats this in turn if its own parent is a
            // struct.
            if(_parent != null && _parent.isStruct)
            {
                _parent.SetValue(GetOwner());
            }
        }

        public IEnumerable<T> GetCustomAttributes<T>(bool inherit) where T : System.Attribute
        {
            return _field.GetCustomAttributes<T>(false);
        }

        public IDeepAccessor GetAccessor(string accessorName, BindingFlags bindingFlags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
        {
            return DeepAccessorFactory.Create(this, accessorName, bindingFlags);
        }

        public AttributeType GetCustomAttribute<AttributeType>(bool inherit) where AttributeType : Attribute
        {
            return _field.GetCustomAttribute<AttributeType>(inherit);
        }

        public bool IsAttributeDefined<AttributeType>(bool inherit) where AttributeType : Attribute
        {
            return _field.IsDefined(typeof(AttributeType), inherit);
        }

        public bool isStruct
        {
            get
            {
                // For interface-typed fields the declared type says nothing, so the current
                // value's runtime type decides; a null value counts as not a struct.
                if (AccessorType.IsInterface)
                {
                    var value = GetValue();
                    return value != null ? value.GetType().IsStruct() : false;
                }

                return AccessorType.IsStruct();
            }
        }

        public string Name
        {
            get
            {
                return _field.Name;
            }
        }

        public Type AccessorType
        {
            get
            {
                return _field.FieldType;
            }
        }

        public IDeepAccessor Parent
        {
            get
            {
                return _parent;
            }
        }
    }
}

/*
 * Adapts an IPropertyAccessor and a fixed string key to the IDeepAccessor interface. Reads and
 * writes go to that accessor with that key, and GetOwner returns the accessor itself. The
 * reflection members, meaning attributes, child accessors, Name, AccessorType and Parent, throw
 * NotSupportedException, so this accessor is an end point that cannot be navigated further.
 */
using System;
using System.Reflection;

namespace Entities.Reflection
{
    public class CustomDeepAccessor : IDeepAccessor
    {
        private IPropertyAccessor _accessor;
        private string _accessorKey;

        public CustomDeepAccessor(IPropertyAccessor info, string accessorKey)
        {
            _accessor = info;
            _accessorKey = accessorKey;
        }
        
        public object GetValue()
        {
            // Each read queries the accessor again with the stored key; nothing is cached here.
            return _accessor.GetValue(_accessorKey);
        }

        public object GetOwner()
        {
            return _accessor;
        }

        public void SetValue(object value)
        {
            _accessor.SetValue(_accessorKey, value);
        }

        public System.Collections.Generic.IEnumerable<T> GetCustomAttributes<T>(bool inherit) where T : Attribute
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Always throws, so a path cannot continue below a key-based accessor.
        /// </summary>
        public IDeepAccessor GetAccessor(string accessorName,
            BindingFlags bindingFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
        {
            throw new NotSupportedException();
        }

        public AttributeType GetCustomAttribute<AttributeType>(bool inherit) where AttributeType : Attribute
        {
            throw new NotSupportedException();
        }

        public bool IsAttributeDefined<AttributeType>(bool inherit) where AttributeType : Attribute
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Fixed at false regardless of what the key's value holds.
        /// </summary>
        public bool isStruct { get { return false; } }

        public string Name { get { throw new NotSupportedException(); } }
        public Type AccessorType { get { throw new NotSupportedException(); } }
        public IDeepAccessor Parent { get { throw new NotSupportedException(); } }
    }
}

/*
 * Abstract base for accessors that stand in for one member of a value type T, leaving every
 * IDeepAccessor member to the derived class. T only tags the derived class with the struct it
 * proxies; no member here refers to it.
 */
using System;
using System.Numerics;
using System.Reflection;
using System.Collections.Generic;
using Entities.Helper;

namespace Entities.Reflection
{
    public abstract class ProxyStructDeepAccessor<T> : IDeepAccessor
    {
        public abstract IDeepAccessor Parent { get; }
        public abstract bool isStruct { get; }
        public abstract string Name { get; }
        public abstract Type AccessorType { get; }
        public abstract IDeepAccessor GetAccessor(string accessorName, BindingFlags bindingFlags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        public abstract AttributeType GetCustomAttribute<AttributeType>(bool inherit) where AttributeType : Attribute;
        public abstract IEnumerable<AttributeType> GetCustomAttributes<AttributeType>(bool inherit) where AttributeType : Attribute;
        public abstract object GetOwner();
        public abstract object GetValue();
        public abstract bool IsAttributeDefined<AttributeType>(bool inherit) where AttributeType : Attribute;
        public abstract void SetValue(object value);
    }
}

/*
 * Reads and writes one property of an owner object through typed delegates built by TypedCallback,
 * rather than through PropertyInfo.GetValue and SetValue. The delegates are built in the
 * constructor and shared across instances through two static caches keyed by the owner's runtime
 * type and the PropertyInfo. As with fields, a write on a struct owner is passed back to the
 * parent accessor so the change reaches the containing storage.
 */
using System.Collections.Concurrent;
using System.ComponentModel.Design;
using System.Reflection;
using System.Collections.Generic;
using System;
using Entities.Helper;

namespace Entities.Reflection
{
    public class PropertyDeepAccessor : IDeepAccessor
    {
        /// <summary>
        /// Keyed by runtime owner type, not declaring type, so one inherited property read through
        /// two subclasses gets two entries; entries are never removed.
        /// </summary>
        private static readonly ConcurrentDictionary<(Type, PropertyInfo), Func<object, object>> sharedMagicGetterCache = new ConcurrentDictionary<(Type, PropertyInfo), Func<object, object>>();
        private static readonly ConcurrentDictionary<(Type, PropertyInfo), Action<object, object>> sharedMagicSetterCache = new ConcurrentDictionary<(Type, PropertyInfo), Action<object, object>>();

        private object _owner;
        private PropertyInfo _property;
        private IDeepAccessor _parent;
        private Func<object, object> getter;
        private Action<object, object> setter;

        public PropertyDeepAccessor(object owner, PropertyInfo info)
        {
            _owner = owner;
            _property = info;

            // Owner must be non-null and its runtime type a reference type. The delegate helpers
            // constrain the target to class, so building them for a boxed struct throws
            // ArgumentException.
            Type objectType = owner.GetType();

            // This class is never disposed, so using caches is okay. Is a little bit faster than Invoke and more versatile than Expression
            if (sharedMagicGetterCache.TryGetValue((objectType, info), out var cachedGetterCall))
            {
                getter = cachedGetterCall;
            }
            else
            {
                // The getter, like the setter below, also accepts non-public ones; a property
                // without any getter leaves getter null and
                // GetValue then throws.
                var getterMethodInfo = info.GetGetMethod(true);
                if (getterMethodInfo != null)
                {
                    getter = TypedCallback.MagicGetMethod(objectType, getterMethodInfo);
                    // Two threads can both miss and build a delegate; TryAdd keeps the first, and
                    // each instance uses whichever it built, which behave the same.
                    sharedMagicGetterCache.TryAdd((objectType, info), getter);
                }
            }

            // This class is never disposed, so using caches is okay. Is a little bit faster than Invoke and more versatile than Expression
            if (sharedMagicSetterCache.TryGetValue((objectType, info), out var cachedSetterCall))
            {
                setter = cachedSetterCall;
            }
            else
            {
                // A property with no setter leaves setter null, so SetValue throws
                // NullReferenceException for read-only properties.
                var setterMethodInfo = info.GetSetMethod(true);
                if (setterMethodInfo != null)
                {
                    setter = TypedCallback.MagicSetMethod(objectType, setterMethodInfo, info.PropertyType);
                    sharedMagicSetterCache.TryAdd((objectType, info), setter);
                }
            }
        }

        public PropertyDeepAccessor(object owner, PropertyInfo info, IDeepAccessor parent) : this(owner, info)
        {
            _parent = parent;
        }

        public object GetOwner()
        {
            return _owner;
        }

        public object GetValue()
        {
            return getter(_owner);
        }

        public void SetValue(object value)
        {
            // The delegate logs and swallows an InvalidCastException from a wrong-typed value, so
            // the write-back below still runs with an unchanged owner.
            setter(_owner, value);

            // Same write-back as for fields: a boxed struct owner is only a copy, so it is stored
            // back through the parent.
            if(_parent != null && _parent.isStruct)
            {
                _parent.SetValue(GetOwner());
            }
        }

        public IEnumerable<T> GetCustomAttributes<T>(bool inherit) where T : Attribute
        {
            return _property.GetCustomAttributes<T>(false);
        }

        public IDeepAccessor GetAccessor(string accessorName, BindingFlags bindingFlags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
        {
            return DeepAccessorFactory.Create(this, accessorName, bindingFlags);
        }

        public AttributeType GetCustomAttribute<AttributeType>(bool inherit) where AttributeType : Attribute
        {
            return _property.GetCustomAttribute<AttributeType>(inherit);
        }

        public bool IsAttributeDefined<AttributeType>(bool inherit) where AttributeType : Attribute
        {
            return _property.IsDefined(typeof(AttributeType), inherit);
        }


        public bool isStruct
        {
            get
            {
                // Interface-typed properties are judged by the current value's runtime type, which
                // calls the getter; null counts as not a struct.
                if(AccessorType.IsInterface)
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
                return _property.Name;
            }
        }

        public Type AccessorType
        {
            get
            {
                return _property.PropertyType;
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

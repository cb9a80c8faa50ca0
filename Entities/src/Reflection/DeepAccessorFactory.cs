using System;
using System.Numerics;
using System.Reflection;

namespace Entities.Reflection
{
    public class DeepAccessorFactory
    {
        /// <summary>
        /// Create an instance of an IDeepAccessor given a path is pointing to a valid Field or Property.
        /// This path is used to recursively find accessors that point to fields and properties in the
        /// hierarchy and create a valid reference chain for GetValue and SetValue to be called in a safe
        /// way by reflection.
        /// </summary>
        /// <param name="owner"> Owner of the property accessor. </param>
        /// <param name="path"> path pointing to a valid property or field in a chain of property or fields.</param>
        /// <param name="bindingFlags"> extra filters for reflection</param>
        public static IDeepAccessor Create(
            object owner,
            string path,
            BindingFlags bindingFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
        {
            // Owners that implement IPropertyAccessor take precedence over reflection, and the
            // path is passed through as a key and not as a member name.
            var propertyAccessor = owner as IPropertyAccessor;
            if (propertyAccessor != null)
            {
                return new CustomDeepAccessor(propertyAccessor, path);
            }
            
            // A property is preferred over a field with the same name. Only a single member name
            // is resolved here, not a dotted path.
            PropertyInfo accessor = owner.GetType().GetProperty(path, bindingFlags);
            if (accessor != null)
            {
                return new PropertyDeepAccessor(owner, accessor);
            }

            FieldInfo fieldAccessor = owner.GetType().GetField(path, bindingFlags);
            if (fieldAccessor != null)
            {
                return new FieldDeepAccessor(owner, fieldAccessor);
            }

            // The object overload throws when nothing matches, while the IDeepAccessor overload
            // returns null.
            throw new Exception("No property or field found for the given name " + path);
        }
        
        /// <summary>
        /// Resolves a member on the value that an existing accessor points to, and keeps the parent
        /// so writes can propagate back up the chain.
        /// </summary>
        public static IDeepAccessor Create(
            IDeepAccessor owner, 
            string path, 
            BindingFlags bindingFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
        {
            PropertyInfo accessor = owner.AccessorType.GetProperty(path, bindingFlags);
            if (accessor != null)
            {
                // Hack for Vector3, unfortunately we should improve this with some mechanism based on
                // UnityEditors.PropertyHandler since is a proper System.Struct and not a proper Unity Struct
                if (owner.isStruct)
                {
                    if (owner.GetValue() is Vector3 &&
                        (path == "X" || path == "Y" || path == "Z"))
                    {
                        return new ProxyVector3DeepAccesssor(path, owner);
                    }
                    else if (owner.GetValue() is Matrix4x4 &&
                        path.Contains("M"))
                    {
                        return new ProxyMatrix4x4DeepAccesssor(path, owner);
                    }
                }


                return new PropertyDeepAccessor(owner.GetValue(), accessor, owner);
            }

            FieldInfo fieldAccessor = owner.AccessorType.GetField(path, bindingFlags);
            if (fieldAccessor != null)
            {
                // Hack for Vector3, unfortunately we should improve this with some mechanism based on
                // UnityEditors.PropertyHandler.
                if (owner.isStruct)
                {
                    if (owner.GetValue() is Vector3 &&
                        (path == "X" || path == "Y" || path == "Z"))
                    {
                        return new ProxyVector3DeepAccesssor(path, owner);
                    }
                    else if (owner.GetValue() is Matrix4x4 &&
                        path.Contains("M"))
                    {
                        return new ProxyMatrix4x4DeepAccesssor(path, owner);
                    }
                }
                return new FieldDeepAccessor(owner.GetValue(), fieldAccessor, owner);
            }

            // Returns null when no property or field matches, unlike the object overload, so
            // callers must check for it.
            return null;
        }
    }
}

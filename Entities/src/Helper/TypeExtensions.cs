/*
 * Reflection helpers. IsStruct accepts value types that are neither enums nor primitives, so a
 * user struct, DateTime or decimal counts, while int and enums do not. GetDefaultValue reads a
 * DefaultValueAttribute placed on the type itself.
 */
using System;
using System.ComponentModel;

namespace Entities.Helper
{
    public static class TypeExtensions
    {
        public static bool IsStruct(this Type type)
        {
            return type.IsValueType && !type.IsEnum && !type.IsPrimitive;
        }

        public static object GetDefaultValue(this Type type)
        {
            DefaultValueAttribute[] attributes;
            try
            {
                attributes = (DefaultValueAttribute[])type.GetCustomAttributes(typeof(DefaultValueAttribute), inherit: false);
            }
            catch
            {
                return default;
            }

            // inherit is false, so attributes on base types are ignored. With no attribute, or if
            // reflection throws, the result is null.
            return attributes.Length == 0 ? default : attributes[0].Value;
        }
    }
}

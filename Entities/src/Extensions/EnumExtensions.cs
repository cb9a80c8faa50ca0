/*
 * Reads the DescriptionAttribute on enum members through reflection and matches descriptions back
 * to values. ToFriendlyString falls back to the member name when GetDescription finds no
 * description, and TryGetEnumFromDescription calls GetDescription on each value of the type until
 * one matches.
 */
using System;
using System.ComponentModel;
using System.Reflection;

namespace Entities.Extensions
{
    public static class EnumExtensions
    {
        public static string GetDescription(this Enum value)
        {
            Type type = value.GetType();
            // A value with no named member, such as an undefined number cast to the enum, has no
            // name here, so the method returns null.
            string name = Enum.GetName(type, value);
            if (name == null)
            {
                return null;
            }
            FieldInfo field = type.GetField(name);
            if (field == null)
            {
                return null;
            }
            if (Attribute.GetCustomAttribute(field, typeof(DescriptionAttribute)) is DescriptionAttribute descriptionAttribute)
            {
                return descriptionAttribute.Description;
            }
            return null;
        }

        public static string ToFriendlyString(this Enum value)
        {
            return value.GetDescription() ?? value.ToString();
        }

        /// <summary>
        /// A null description matches the first value that has no DescriptionAttribute, because
        /// GetDescription returns null for it.
        /// </summary>
        public static bool TryGetEnumFromDescription<T>(string description, out T matchingValue) where T : Enum
        {
            matchingValue = default;
            var values = Enum.GetValues(typeof(T));
            foreach (Enum item in values)
            {
                if (GetDescription(item) != description)
                {
                    continue;
                }

                // The cast goes through object because an Enum reference cannot be converted
                // straight to the generic T.
                matchingValue = (T)(object)item;
                return true;
            }

            return false;
        }
    }
}

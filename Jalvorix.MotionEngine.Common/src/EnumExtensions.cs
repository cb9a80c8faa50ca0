using System;
using System.ComponentModel;
using System.Reflection;

namespace Jalvorix.MotionEngine.Common
{
    /// <summary>
    /// Provides extension methods for System.Enum.
    /// </summary>
    public static class EnumExtensions
    {
        /// <summary>
        /// Gets the description attribute associated with the enum value.
        /// </summary>
        // ReSharper disable once ReturnTypeCanBeNotNullable - Enum cannot equal null
        public static string? GetDescription(this Enum value)
        {
            // Enum.GetName returns null for values with no single named member, such as combined
            // flags or undefined casts, so those get no description.
            var type = value.GetType();
            var name = Enum.GetName(type, value);

            // Valid name, continue
            if (name is null)
                return null;

            // Attempt to retrieve the description attribute
            var attr = type.GetField(name)?.GetCustomAttribute(typeof(DescriptionAttribute)) as DescriptionAttribute;
            return attr?.Description;
        }

        /// <summary>
        /// Falls back to the enum's ToString when there is no DescriptionAttribute or no matching
        /// name.
        /// </summary>
        public static string ToFriendlyString(this Enum value)
        {
            return GetDescription(value) ?? value.ToString();
        }
    }
}

using System;
using System.Reflection;

namespace EntitiesExporters.Helper
{
    /// <summary>
    /// How an export option (an enum value, an fps, a preset) is shown: its display name and
    /// whether it belongs to the advanced options.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class ExportOptionAttribute : Attribute
    {
        public string Name { get; private set; }
        public bool IsAdvanced { get; private set; }

        public ExportOptionAttribute(string name, bool isAdvanced)
        {
            Name = name;
            IsAdvanced = isAdvanced;
        }
    }

    public static class ExportOptionAttributeExtensions
    {
        /// <summary>The <see cref="ExportOptionAttribute"/> on an enum value, or null when it has none.</summary>
        public static ExportOptionAttribute GetExportOptionInfo(this Enum value)
        {
            string name = Enum.GetName(value.GetType(), value);
            if (name == null)
            {
                return null;
            }

            FieldInfo field = value.GetType().GetField(name);
            return field?.GetCustomAttribute<ExportOptionAttribute>();
        }
    }
}

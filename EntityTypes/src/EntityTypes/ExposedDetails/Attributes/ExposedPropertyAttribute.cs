using System;

namespace EntityTypes.ExposedDetails.Attributes
{
    /// <summary>
    /// Marks a field or property that the details framework shows and edits; name is the text
    /// shown for it. The positional form is (name, isEditable, isExpandable); the other options
    /// are set by parameter name. A customSetter names a method of the declaring type that is
    /// called with the new value instead of writing the member directly.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false, Inherited = true)]
    public class ExposedPropertyAttribute : Attribute
    {
        public readonly string name;
        public string customSetter;

        public readonly bool isEditable;
        /// <summary>
        /// Whether a nested class shown for this member can be opened and closed.
        /// </summary>
        public readonly bool isExpandable;
        public readonly bool isReadOnly;
        public readonly bool useDefaultPrecision;
        public readonly bool hasSetter;
        public readonly bool set;
        public readonly bool get;

        public bool IsDisabled { get; set; }

        public ExposedPropertyAttribute(string displayName = null, bool isEditable = true, bool isExpandable = true,
            bool isReadOnly = false, bool useDefaultPrecision = true, bool hasSetter = true, bool set = true, bool get = true,
            string friendlyName = null)
        {
            name = displayName ?? friendlyName;
            this.isEditable = isEditable;
            this.isExpandable = isExpandable;
            this.isReadOnly = isReadOnly;
            this.useDefaultPrecision = useDefaultPrecision;
            this.hasSetter = hasSetter;
            this.set = set;
            this.get = get;
        }

        public ExposedPropertyAttribute(string name, string customSetter, bool isEditable = true, bool isExpandable = true)
            : this(name, isEditable, isExpandable)
        {
            this.customSetter = customSetter;
        }
    }
}

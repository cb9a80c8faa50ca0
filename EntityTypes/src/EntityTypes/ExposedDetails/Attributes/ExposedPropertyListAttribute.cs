using System;

namespace EntityTypes.ExposedDetails.Attributes
{
    /// <summary>
    /// An exposed list or array. instanceTypes are the item types that may be added; addMethodName
    /// names a method of the declaring type that adds an item, and
    /// listItemFriendlyNameMethodName a method of each item that gives its display name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false, Inherited = true)]
    public class ExposedPropertyListAttribute : ExposedPropertyAttribute
    {
        public readonly bool isModifiable;
        public readonly bool isReorderable;
        public readonly Type[] instanceTypes;
        public readonly string addMethodName;
        public readonly string listItemFriendlyNameMethodName;
        public readonly bool hasHeader;
        public readonly bool runtimeOnly;

        public ExposedPropertyListAttribute(string name, bool isModifiable = false, bool isReorderable = false, bool isExpandable = true,
            Type[] instanceTypes = null, string addMethodName = null, string listItemFriendlyNameMethodName = null,
            bool hasHeader = true, bool runtimeOnly = false)
            : base(name, true, isExpandable)
        {
            this.isModifiable = isModifiable;
            this.isReorderable = isReorderable;
            this.instanceTypes = instanceTypes;
            this.addMethodName = addMethodName;
            this.listItemFriendlyNameMethodName = listItemFriendlyNameMethodName;
            this.hasHeader = hasHeader;
            this.runtimeOnly = runtimeOnly;
        }

        public ExposedPropertyListAttribute(string name, bool isModifiable, bool isReorderable, bool isExpandable,
            Type instanceType, string addMethodName, string listItemFriendlyNameMethodName)
            : this(name, isModifiable, isReorderable, isExpandable, instanceType == null ? null : new[] { instanceType },
                addMethodName, listItemFriendlyNameMethodName)
        {
        }
    }
}

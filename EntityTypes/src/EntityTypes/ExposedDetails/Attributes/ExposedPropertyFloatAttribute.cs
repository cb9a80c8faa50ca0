using System;

namespace EntityTypes.ExposedDetails.Attributes
{
    /// <summary>
    /// An exposed float that, when clamped, may only take values from MinValue to MaxValue.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false, Inherited = true)]
    public class ExposedPropertyFloatAttribute : ExposedPropertyAttribute
    {
        public bool IsClamped { get; }
        public float MinValue { get; }
        public float MaxValue { get; }

        public ExposedPropertyFloatAttribute(string name, bool isClamped, float minValue, float maxValue) : base(name)
        {
            IsClamped = isClamped;
            MinValue = minValue;
            MaxValue = maxValue;
        }
    }
}

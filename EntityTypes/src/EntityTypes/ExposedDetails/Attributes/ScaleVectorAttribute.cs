using System;

namespace EntityTypes.ExposedDetails.Attributes
{
    /// <summary>
    /// Marks an animated vector that is a scale, so animation paths built for it are flagged as
    /// scale.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false, Inherited = true)]
    public class ScaleVectorAttribute : Attribute
    {
    }
}

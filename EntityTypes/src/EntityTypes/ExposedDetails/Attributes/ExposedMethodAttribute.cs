using System;

namespace EntityTypes.ExposedDetails.Attributes
{
    /// <summary>
    /// Marks an instance method that the details framework offers to run.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
    public class ExposedMethodAttribute : Attribute
    {
    }
}

using System;

namespace EntityTypes.Animation.Attributes
{
    /// <summary>
    /// Marks a list whose items hold animation targets of their own; propertyID names the member of
    /// each item whose value identifies that item in the animation path.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false, Inherited = true)]
    public class DynamicListAnimationTargetAttribute : AnimationTargetAttribute
    {
        public string propertyID;

        public string IdentifyingProperty
        {
            get => propertyID;
            set => propertyID = value;
        }

        public DynamicListAnimationTargetAttribute(string curveTag, string propertyID = null, bool propertyVisible = true, bool conformQuaternions = false)
            : base(curveTag, propertyVisible, conformQuaternions)
        {
            this.propertyID = propertyID;
        }
    }
}

using System;

namespace EntityTypes.Animation.Attributes
{
    /// <summary>
    /// Marks a field or property that animation curves can drive; curveTag names its curve. With
    /// components (sub targets such as "X", "Y", "Z") one curve is made per component instead.
    /// preExtrapolateAsDefault makes the curve hold the member's default value before its first key.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false, Inherited = true)]
    public class AnimationTargetAttribute : Attribute
    {
        public readonly string curveTag;
        public readonly string[] subTargets;
        public readonly bool conformQuaternions;
        public readonly bool preExtrapolateAsDefault;
        public readonly bool autosetup;

        public bool IsExposed { get; set; }
        public bool AllowOverride { get; set; }
        /// <summary>
        /// When recording a live input, take the value of the live source's own member rather
        /// than the value of the driven member.
        /// </summary>
        public bool syncOnLiveInput { get; set; }
        /// <summary>
        /// Record every sample of this target, without removing redundant keys.
        /// </summary>
        public bool skipKeyReducer { get; set; }

        public bool hasSubTargets => subTargets != null && subTargets.Length > 0;

        public AnimationTargetAttribute(string curveTag, bool propertyVisible = true, bool conformQuaternions = false,
            bool preExtrapolateAsDefault = false, bool autosetup = false)
        {
            this.curveTag = curveTag;
            IsExposed = propertyVisible;
            this.conformQuaternions = conformQuaternions;
            this.preExtrapolateAsDefault = preExtrapolateAsDefault;
            this.autosetup = autosetup;
        }

        public AnimationTargetAttribute(string curveTag, params string[] components) : this(curveTag)
        {
            subTargets = components;
        }
    }
}

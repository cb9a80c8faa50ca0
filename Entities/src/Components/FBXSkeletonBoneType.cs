
namespace Entities.Components
{
    /// <summary>
    /// Enum has replicated values in unity c# SkeletonBoneType. Need to sync value if changed.
    /// </summary>
    public enum FBXSkeletonBoneType
    {
        /// <summary>
        /// These values are mirrored in another enum, so changing a number here breaks that mapping
        /// unless both sides change together.
        /// </summary>
        None = 0, 
        Root = 1, 
        LimbWithLength = 2, 
        LimbWithSize = 3,
        End = 4
    }
}

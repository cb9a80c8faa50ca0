/*
 * Component holding an FBX skeleton bone's type and size, each serialized under a string key and
 * exposed with a display label.
 */
namespace Entities.Components
{
    using EntityTypes.ExposedDetails.Attributes;
    using MessagePack;

    public class FBXSkeletonBoneComponent : EntityComponent
    {
        [IgnoreMember]
        public override string FriendlyName => "FBX Skeleton Bone";

        [Key("skeletonBoneType")]
        [ExposedProperty("Bone Type", false, false)]
        public FBXSkeletonBoneType SkeletonBoneType { get; set; }

        [Key("skeletonBoneSize")]
        [ExposedProperty("Bone Size", false, false)]
        public float Size { get; set; }
    }
}

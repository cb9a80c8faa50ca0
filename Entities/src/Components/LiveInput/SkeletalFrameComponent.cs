/*
 * Holds one skeletal frame: a frame number and an array of joints, each with id, parent id,
 * rotation and position, serialized by MessagePack alongside a stored component name.
 */
using System.Numerics;
using EntityTypes.Animation.Attributes;
using EntityTypes.ExposedDetails.Attributes;
using MessagePack;
using Serilog.Core;

namespace Entities.Components.LiveInput
{
    [MessagePack.MessagePackObject()]
    public class SkeletalFrameComponent : EntityComponent
    {
        /// <summary>
        /// The name is serialized under its own key and defaults to the class name. FriendlyName
        /// appends " Component" to it, giving "SkeletalFrameComponent Component".
        /// </summary>
        [Key("ComponentName")]
        private string internalName { get; set; } = nameof(SkeletalFrameComponent);

        [IgnoreMember]
        public override string Name => internalName;

        [IgnoreMember]
        public override string FriendlyName => Name + " Component";

        [Key("frameNumber")]
        [ExposedProperty("Frame Number")]
        [AnimationTarget("frameNumber", IsExposed = true)]
        public int frameNumber = 0;

        /// <summary>
        /// For animation, list entries are matched by their id property rather than their array
        /// position.
        /// </summary>
        [Key("joints")]
        [ExposedProperty("joints")]
        [DynamicListAnimationTarget("joints", IdentifyingProperty = "id", IsExposed = false)]
        public JointData[] joints;

        /// <summary>
        /// Uses property names as MessagePack keys, unlike the outer component, which uses explicit
        /// keys.
        /// </summary>
        [MessagePackObject(true)]
        public class JointData
        {
            [AnimationTarget("id", IsExposed = true)]
            public int id { get; set; }

            [AnimationTarget("parentId", IsExposed = true)]
            public int parentId { get; set; }

            [AnimationTarget("rotation", IsExposed = true)]
            public Quaternion rotation { get; set; }

            [AnimationTarget("position", IsExposed = true)]
            public Vector3 position { get; set; }
        }
    }
}

/*
 * Holds tracker state visible in the editor: whether the tracker is driven, the body bone it
 * attaches to, and its position and rotation. Every member is marked IgnoreMember, so MessagePack
 * stores none of it.
 */
using System.Numerics;
using Entities.Pipeline.Passes;
using EntityTypes.Animation;
using EntityTypes.ExposedDetails.Attributes;
using MessagePack;

namespace Entities.Components.Animation
{
    [MessagePackObjectAttribute()]
    public class TrackerComponent : EntityComponent
    {
        [IgnoreMember] public override string FriendlyName => "TrackerState Component";

        /// <summary>
        /// IsDriven defaults to false.
        /// </summary>
        [IgnoreMember][ExposedProperty("is_driven")]public bool IsDriven = false;
        
        [IgnoreMember][ExposedProperty("attachment_bone")]
        public HumanBodyBone AttachmentBone { get; set; }

        /// <summary>
        /// Position defaults to the zero vector.
        /// </summary>
        [IgnoreMember]
        [ExposedProperty("position")]
        public Vector3 Position { get; set; } = Vector3.Zero;

        /// <summary>
        /// Rotation defaults to the identity quaternion, meaning no rotation.
        /// </summary>
        [IgnoreMember]
        [ExposedProperty("rotation")]
        public Quaternion Rotation { get; set; } = Quaternion.Identity;
    }
}

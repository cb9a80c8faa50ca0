/*
 * Holds a rotation offset as a Vector3. It is serialized, shown in the editor, and registered as
 * an autosetup animation target.
 */
using EntityTypes.Animation.Attributes;
using EntityTypes.ExposedDetails.Attributes;
using MessagePack;
using System.Numerics;
using EntityMathematics.Extensions;

namespace Entities.Components
{
    public class RotationOffsetComponent : EntityComponent
    {
        [IgnoreMember] public override string FriendlyName => "Rotation Offset";

        [ExposedProperty("Rotation Offset"), Key("rotationOffset"), AnimationTarget("RotationOffset", autosetup:true)]
        public Vector3 rotationOffset { get; set; }

    }
}

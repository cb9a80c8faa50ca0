/*
 * Stores camera lens and clipping settings as MessagePack-keyed fields. Field of view starts at
 * 60, near and far clip at 0.3 and 1000, and depth and focal length at zero. The first five fields
 * carry display names but are marked not editable. Sensor size, lens shift and gate fit are
 * serialized only.
 */
using MessagePack;
using EntityTypes.ExposedDetails.Attributes;
using System.Numerics;

namespace Entities.Components
{
    public class CameraComponent : EntityComponent
    {
        [IgnoreMember]
        public override string FriendlyName { get { return "Camera"; } }

        [Key("fieldOfView")]
        [ExposedProperty(displayName: "Field Of View", isReadOnly: false, isEditable: false)]
        public float fieldOfView = 60f;

        [Key("nearClipPlane")]
        [ExposedProperty(displayName: "Near Clip Plane", isReadOnly: false, isEditable: false)]
        public float nearClipPlane = 0.3f;

        [Key("farClipPlane")]
        [ExposedProperty(displayName: "Far Clip Plane", isReadOnly: false, isEditable: false)]
        public float farClipPlane = 1000f;

        [Key("depth")]
        [ExposedProperty(displayName: "Depth", isReadOnly: false, isEditable: false)]
        public float depth;

        [Key("focalLength")]
        [ExposedProperty(displayName: "Focal Length", isReadOnly: false, isEditable: false)]
        public float focalLength;

        /// <summary>
        /// Has no ExposedProperty attribute, so it is serialized but given no display name.
        /// </summary>
        [Key("sensorSize")]
        public Vector2 sensorSize;

        [Key("lensShift")]
        public Vector2 lensShift;

        [Key("gateFit")]
        public CameraGateFit gateFit;
    }
}

/*
 * Stores the serialized settings of a rotation limit in the same field-and-property pattern as the
 * other limit containers. Keyed private fields hold a master switch, per-axis switches, min and
 * max angles and a reference to the owning component, while public properties expose them to the
 * editor. It also holds the last limited angle per axis, which RotationLimitComponent reads and
 * writes between calls for its jump check. Those angles are not serialized.
 */
using EntityTypes.ExposedDetails.Attributes;
using Entities.Abstractions;
using Entities.Components.Reference;
using MessagePack;
using Entities.Components.Limits;
using System.Numerics;

namespace Entities.Components.DataContainers
{
    [MessagePackObject(false)]
    public class RotationLimitDataContainer
    {
        /// <summary>
        /// When false, RotationLimit leaves every axis alone and only normalizes.
        /// </summary>
        [Key("rotationLimitEnabled")]
        private bool localIsRotationLimitEnabled;

        [IgnoreMember]
        [ExposedProperty("Enabled")]
        public bool isRotationLimitEnabled
        {
            get
            {
                return localIsRotationLimitEnabled;
            }
            set
            {
                localIsRotationLimitEnabled = value;
            }
        }

        [Key("xRotationLimit")]
        private bool _localIsXRotationLimitEnabled;

        [IgnoreMember]
        [ExposedProperty("X Enabled")]
        public bool isXRotationLimitEnabled
        {
            get
            {
                return _localIsXRotationLimitEnabled;
            }
            set
            {
                _localIsXRotationLimitEnabled = value;
            }
        }

        [Key("yRotationLimit")]
        private bool localIsYRotationLimit;

        [IgnoreMember]
        [ExposedProperty("Y Enabled")]
        public bool isYRotationLimitEnabled
        {
            get
            {
                return localIsYRotationLimit;
            }
            set
            {
                localIsYRotationLimit = value;
            }
        }

        [Key("zRotationLimit")]
        private bool localIsZRotationLimit;

        [IgnoreMember]
        [ExposedProperty("Z Enabled")]
        public bool isZRotationLimitEnabled
        {
            get
            {
                return localIsZRotationLimit;
            }
            set
            {
                localIsZRotationLimit = value;
            }
        }

        /// <summary>
        /// Compared against the angles RotationLimitComponent derives from each quaternion
        /// component; with both bounds left at zero, an enabled axis is clamped to 0.
        /// </summary>
        [Key("minRotationLimit")]
        private Vector3 localIsMinRotation;

        [IgnoreMember]
        [ExposedProperty("Min")]
        public Vector3 minRotation
        {
            get
            {
                return localIsMinRotation;
            }
            set
            {
                localIsMinRotation = value;
            }
        }

        [Key("maxRotationLimit")]
        private Vector3 localIsMaxRotation;

        [IgnoreMember]
        [ExposedProperty("Max")]
        public Vector3 maxRotation
        {
            get
            {
                return localIsMaxRotation;
            }
            set
            {
                localIsMaxRotation = value;
            }
        }

        /// <summary>
        /// Not serialized, so after loading they are 0. The jump check needs a previous angle above
        /// 21 in magnitude, so it stays off until one is stored.
        /// </summary>
        [IgnoreMember]
        public float lastRotationX { get; set; }
        
        [IgnoreMember]
        public float lastRotationY { get; set; }
        
        [IgnoreMember]
        public float lastRotationZ { get; set; }
        
        /// <summary>
        /// readonly keeps the same reference object; the public constructor sets its component.
        /// </summary>
        [Key("rotationLimitComponent")]
        private readonly ComponentReference<RotationLimitComponent> localRotationLimitComponent = new ComponentReference<RotationLimitComponent>();

        /// <summary>
        /// Constructor needed, because Component Missing Setup.
        /// </summary>
        private RotationLimitDataContainer() { }
        
        /// <summary>
        /// Constructor needed for serialization.
        /// </summary>
        /// <param name="rotationLimitComponent">RotationLimitComponent</param>
        public RotationLimitDataContainer(RotationLimitComponent rotationLimitComponent)
        {
            // RotationLimitComponent passes itself here from its own constructor.
            localRotationLimitComponent.component = rotationLimitComponent;
            // Zero previous angles keep the jump check off on first use.
            lastRotationX = 0;
            lastRotationY = 0;
            lastRotationZ = 0;
        }
    }
}

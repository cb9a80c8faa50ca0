/*
 * Holds the serialized settings of a position limit: a master switch, per-axis switches, minimum
 * and maximum vectors, and a reference to the owning component. Each value lives in a private
 * field carrying its MessagePack key. A public property wraps each field, carries the editor
 * exposure and is ignored by the serializer, so each value is written once. PositionLimitComponent
 * reads these properties when clamping.
 */
using EntityTypes.ExposedDetails.Attributes;
using Entities.Abstractions;
using Entities.Components.Reference;
using MessagePack;
using Entities.Components.Limits;
using System.Numerics;

namespace Entities.Components.DataContainers
{
    /// <summary>
    /// With false, members are keyed by the string names in their Key attributes.
    /// </summary>
    [MessagePackObject(false)]
    public class PositionLimitDataContainer
    {
        /// <summary>
        /// When false, no axis is clamped, whatever the per-axis switches say.
        /// </summary>
        [Key("positionLimitEnabled")]
        private bool localIsPositionLimitEnabled;

        [IgnoreMember]
        [ExposedProperty("Enabled")]
        public bool isPositionLimitEnabled
        {
            get
            {
                return localIsPositionLimitEnabled;
            }
            set
            {
                localIsPositionLimitEnabled = value;
            }
        }

        [Key("xPositionLimit")]
        private bool localIsXPositionLimitEnabled;

        [IgnoreMember]
        [ExposedProperty("X Enabled")]
        public bool isXPositionLimitEnabled
        {
            get
            {
                return localIsXPositionLimitEnabled;
            }
            set
            {
                localIsXPositionLimitEnabled = value;
            }
        }

        [Key("yPositionLimit")]
        private bool localIsYPositionLimitEnabled;

        [IgnoreMember]
        [ExposedProperty("Y Enabled")]
        public bool isYPositionLimitEnabled
        {
            get
            {
                return localIsYPositionLimitEnabled;
            }
            set
            {
                localIsYPositionLimitEnabled = value;
            }
        }

        [Key("zPositionLimit")]
        private bool localIsZPositionLimitEnabled;

        [IgnoreMember]
        [ExposedProperty("Z Enabled")]
        public bool isZPositionLimitEnabled
        {
            get
            {
                return localIsZPositionLimitEnabled;
            }
            set
            {
                localIsZPositionLimitEnabled = value;
            }
        }

        /// <summary>
        /// Defaults to zero, as the max does, so enabling an axis without editing either bound pins
        /// that coordinate to 0.
        /// </summary>
        [Key("minPositionLimit")]
        private Vector3 localMinPosition;

        [IgnoreMember]
        [ExposedProperty("Min")]
        public Vector3 minPosition
        {
            get
            {
                return localMinPosition;
            }
            set
            {
                localMinPosition = value;
            }
        }

        /// <summary>
        /// Pairs with the min per axis: X with X, Y with Y, Z with Z.
        /// </summary>
        [Key("maxPositionLimit")]
        private Vector3 localMaxPosition;

        [IgnoreMember]
        [ExposedProperty("Max")]
        public Vector3 maxPosition
        {
            get
            {
                return localMaxPosition;
            }
            set
            {
                localMaxPosition = value; 
            }
        }

        /// <summary>
        /// readonly keeps the same reference object; only its component is set, by the public
        /// constructor.
        /// </summary>
        [Key("positionLimitComponent")]
        private readonly ComponentReference<PositionLimitComponent> localPositionLimitComponent = new ComponentReference<PositionLimitComponent>();

        /// <summary>
        /// Constructor needed, because Component Missing Setup.
        /// </summary>
        private PositionLimitDataContainer() {}
        
        /// <summary>
        /// Constructor needed for serialization.
        /// </summary>
        /// <param name="positionLimitComponent">PositionLimitComponent</param>
        public PositionLimitDataContainer(PositionLimitComponent positionLimitComponent)
        {
            // PositionLimitComponent passes itself here from its own constructor, which links
            // container and component both ways.
            localPositionLimitComponent.component = positionLimitComponent;
        }
    }
}

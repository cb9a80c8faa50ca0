using Entities.Abstractions;
using Entities.Components.DataContainers;
using MessagePack;
using System.Numerics;
using EntityMathematics;

namespace Entities.Components.Limits
{
    /// <summary>
    /// Provides Functionality to limit the position of an entity.
    /// </summary>
    public class PositionLimitComponent : EntityComponent
    {
        /// <summary>
        /// The container is the only serialized state; the component's behaviour depends entirely
        /// on it.
        /// </summary>
        [Key("positionLimitDataContainer")]
        [EntityTypes.ExposedDetails.Attributes.ExposedProperty("Limit Info")]
        private PositionLimitDataContainer positionLimitDataContainer;

        [IgnoreMember] public override string FriendlyName => "Position Limit";

        /// <summary>
        /// Gets the data container, that contains this component's serializable data.
        /// </summary>
        [IgnoreMember]
        public PositionLimitDataContainer PositionLimitDataContainer => positionLimitDataContainer;

        public PositionLimitComponent()
        {
            // The container keeps a reference back to this component, so it is created here rather
            // than left for deserialization to supply.
            positionLimitDataContainer = new PositionLimitDataContainer(this);
        }

        /// <summary>
        /// Limits the Position Vector to the set limits.
        /// </summary>
        /// <param name="value"></param>
        /// <returns> Limited Position as Position Vector. </returns>
        public Vector3 PositionLimit(Vector3 value)
        {
            // Axes whose limit is disabled pass through unchanged.
            var limited = value;

            //limit position
            if (positionLimitDataContainer != null && positionLimitDataContainer.isPositionLimitEnabled)
            {
                // Each axis is clamped on its own, so min and max are compared per component.
                if (positionLimitDataContainer.isXPositionLimitEnabled)
                {
                    // Clamping 12 between -5 and 5 gives 5; a min above the max on an axis is not
                    // checked here.
                    limited.X = Mathf.Clamp(value.X, positionLimitDataContainer.minPosition.X,
                        positionLimitDataContainer.maxPosition.X);
                }

                if (positionLimitDataContainer.isYPositionLimitEnabled)
                {
                    limited.Y = Mathf.Clamp(value.Y, positionLimitDataContainer.minPosition.Y,
                        positionLimitDataContainer.maxPosition.Y);
                }

                if (positionLimitDataContainer.isZPositionLimitEnabled)
                {
                    limited.Z = Mathf.Clamp(value.Z, positionLimitDataContainer.minPosition.Z,
                        positionLimitDataContainer.maxPosition.Z);
                }
            }

            // With the master switch off, or no container, the input is returned unchanged.
            return limited;
        }
    }
}

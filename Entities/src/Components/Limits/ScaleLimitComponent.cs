/*
 * Clamps a scale vector per axis between the minimum and maximum in its ScaleLimitDataContainer,
 * which the constructor creates and links back to this component. Axes whose switch is off, and
 * every axis while the master switch is off, pass through unchanged.
 */
using System.Numerics;
using Entities.Abstractions;
using Entities.Components.DataContainers;
using MessagePack;
using EntityMathematics;

namespace Entities.Components.Limits
{
    /// <summary>
    /// Component for limiting the scale of an entity
    /// </summary>
    public class ScaleLimitComponent : EntityComponent
    {
        [Key("scaleLimitDataContainer")]
        [EntityTypes.ExposedDetails.Attributes.ExposedProperty("Limit Info")]
        private ScaleLimitDataContainer scaleLimitDataContainer;

        [IgnoreMember] public override string FriendlyName => "Scale Limit";

        /// <summary>
        /// Gets the data container, that contains this component's serializable data.
        /// </summary>
        [IgnoreMember]
        public ScaleLimitDataContainer ScaleLimitDataContainer => scaleLimitDataContainer;

        public ScaleLimitComponent()
        {
            scaleLimitDataContainer = new ScaleLimitDataContainer(this);
        }

        /// <summary>
        /// Limits the scale of an Entity
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public Vector3 ScaleLimit(Vector3 value)
        {
            // A copy of the input, so axes that are not clamped keep their values.
            var limited = value;

            if (scaleLimitDataContainer.isScaleLimitEnabled)
            {
                if (scaleLimitDataContainer.isXScaleLimitEnabled)
                {
                    // Axes are clamped separately: min (1,1,1), max (2,2,2) and only X switched on
                    // turn (0.5, 3, 3) into (1, 3, 3).
                    limited.X = Mathf.Clamp(value.X, scaleLimitDataContainer.minScale.X,
                        scaleLimitDataContainer.maxScale.X);
                }

                if (scaleLimitDataContainer.isYScaleLimitEnabled)
                {
                    // Y and Z follow the same pattern, each with its own switch and bounds.
                    limited.Y = Mathf.Clamp(value.Y, scaleLimitDataContainer.minScale.Y,
                        scaleLimitDataContainer.maxScale.Y);
                }

                if (scaleLimitDataContainer.isZScaleLimitEnabled)
                {
                    limited.Z = Mathf.Clamp(value.Z, scaleLimitDataContainer.minScale.Z,
                        scaleLimitDataContainer.maxScale.Z);
                }
            }

            return limited;
        }
    }
}

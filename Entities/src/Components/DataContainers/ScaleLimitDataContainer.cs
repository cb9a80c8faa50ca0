/*
 * Holds the serialized settings of a scale limit: a master switch, per-axis switches, minimum and
 * maximum scale vectors, and a reference to the owning component. Private fields carry the
 * MessagePack keys, and public properties, ignored by the serializer, expose the same values to
 * the editor. ScaleLimitComponent reads the properties when clamping.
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
    /// Members are keyed by the string names in their Key attributes.
    /// </summary>
    [MessagePackObject(false)]
    public class ScaleLimitDataContainer
    {
        /// <summary>
        /// When false, ScaleLimit returns its input unchanged, whatever the per-axis switches say.
        /// </summary>
        [Key("scaleLimitEnabled")]
        private bool localIsScaleLimitEnabled;

        [IgnoreMember]
        [ExposedProperty("Enabled")]
        public bool isScaleLimitEnabled
        {
            get
            {
                return localIsScaleLimitEnabled;
            }
            set
            {
                localIsScaleLimitEnabled = value;
            }
        }

        /// <summary>
        /// The per-axis switches only count while the master switch is on.
        /// </summary>
        [Key("xScaleLimit")]
        private bool localIsXScaleLimit;
        [IgnoreMember]
        [ExposedProperty("X Enabled")]
        public bool isXScaleLimitEnabled
        {
            get
            {
                return localIsXScaleLimit;
            }
            set
            {
                localIsXScaleLimit = value;
            }
        }

        [Key("yScaleLimit")]
        private bool localIsYScaleLimit;
        [IgnoreMember]
        [ExposedProperty("Y Enabled")]
        public bool isYScaleLimitEnabled
        {
            get
            {
                return localIsYScaleLimit;
            }
            set
            {
                localIsYScaleLimit = value;
            }
        }

        [Key("zScaleLimit")]
        private bool localIsZScaleLimit;
        [IgnoreMember]
        [ExposedProperty("Z Enabled")]
        public bool isZScaleLimitEnabled
        {
            get
            {
                return localIsZScaleLimit;
            }
            set
            {
                localIsZScaleLimit = value;
            }
        }

        /// <summary>
        /// These wrap localMinScale and localMaxScale, which are declared further down and carry
        /// the keys.
        /// </summary>
        [IgnoreMember]
        [ExposedProperty("Min")]
        public Vector3 minScale
        {
            get
            {
                return localMinScale;
            }
            set
            {
                localMinScale = value;
            }
        }

        [IgnoreMember]
        [ExposedProperty("Max")]
        public Vector3 maxScale
        {
            get
            {
                return localMaxScale;
            }
            set
            {
                localMaxScale = value;
            }
        }

        /// <summary>
        /// readonly keeps the same reference object; only its component is set, by the public
        /// constructor.
        /// </summary>
        [Key("scaleLimitComponent")]
        private readonly ComponentReference<ScaleLimitComponent> localScaleLimitComponent = new ComponentReference<ScaleLimitComponent>();
        
        /// <summary>
        /// Defaults to one rather than zero, so enabling an axis without editing either bound pins
        /// that axis to scale 1.
        /// </summary>
        [Key("minScaleLimit")]
        private Vector3 localMinScale = Vector3.One;
        
        [Key("maxScaleLimit")]
        private Vector3 localMaxScale = Vector3.One;

        /// <summary>
        /// Constructor needed, because Component Missing Setup.
        /// </summary>
        private ScaleLimitDataContainer() { }
        
        /// <summary>
        /// Constructor needed for serialization.
        /// </summary>
        /// <param name="scaleLimitComponent">ScaleLimitComponent</param>
        public ScaleLimitDataContainer(ScaleLimitComponent scaleLimitComponent)
        {
            // ScaleLimitComponent passes itself here from its own constructor.
            localScaleLimitComponent.component = scaleLimitComponent;
        }
    }
}

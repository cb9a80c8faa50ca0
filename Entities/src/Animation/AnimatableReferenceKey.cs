/*
 * Union case of BaseAnimatableReference whose key can change after construction. The public Key
 * property reads and writes the serialized base key directly.
 */
using EntityTypes.ExposedDetails.Attributes;
using MessagePack;


namespace Entities.Animation
{
    [MessagePackObject]
    public class AnimatableReferenceKey : BaseAnimatableReference
    {
        [ExposedProperty("Key", false)]
        [IgnoreMember]
        public string Key
        {
            get
            {
                return baseKey;
            }
            set
            {
                baseKey = value;
            }
        }

        /// <summary>
        /// The parameterless constructor starts the key as an empty string rather than null.
        /// </summary>
        public AnimatableReferenceKey() : base()
        {
            Key = "";
        }

        public AnimatableReferenceKey(string key) : base()
        {
            Key = key;
        }

        /// <summary>
        /// Chains to the key constructor, then assigns the target component.
        /// </summary>
        public AnimatableReferenceKey(string key, Components.Animation.AnimatableComponent target) : this(key)
        {
            this.target.component = target;
        }
    }
}

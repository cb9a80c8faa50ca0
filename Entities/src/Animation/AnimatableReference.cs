/*
 * Serializable reference that pairs a read-only key with an animatable component target. It is one
 * of the two union cases of BaseAnimatableReference, and its key is set only through the
 * constructors.
 */
using EntityTypes.ExposedDetails.Attributes;
using MessagePack;


namespace Entities.Animation
{
    [MessagePackObject]
    public class AnimatableReference : BaseAnimatableReference
    {
        /// <summary>
        /// Read-only view of the base key. MessagePack ignores it and stores the base class's Key
        /// member instead.
        /// </summary>
        [IgnoreMember]
        [ExposedProperty("Key", false)]
        public string key => baseKey;

        /// <summary>
        /// Protected constructor for MessagePack deserialization, which fills the key and target
        /// from stored data.
        /// </summary>
        [SerializationConstructor]
        protected AnimatableReference() : base()
        {

        }

        public AnimatableReference(string key) : base()
        {
            this.baseKey = key;
        }

        public AnimatableReference(string key, Components.Animation.AnimatableComponent target):this(key)
        {
            this.target.component = target;
        }
    }
}

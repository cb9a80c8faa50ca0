/*
 * Abstract base for the serializable references that pair a key with a target. MessagePack
 * restores it as AnimatableReference or AnimatableReferenceKey through union tags 0 and 1. It
 * stores the key and a component reference to the animatable target, resolves that reference in
 * Deserialize, and offers lookups from the target to its entity and to components on that entity.
 */
using Entities.Components;
using Entities.Components.Reference;
using EntityTypes.ExposedDetails.Attributes;
using Entities.Persistence;
using Entities.Persistence.IWorld;
using MessagePack;


namespace Entities.Animation
{
    [MessagePackObject]
    [Union(0, typeof(AnimatableReference))]
    [Union(1, typeof(AnimatableReferenceKey))]
    public abstract class BaseAnimatableReference
    {
        /// <summary>
        /// Serialized as "Key"; the subclasses expose it through their own ignored properties.
        /// </summary>
        [Key("Key")]
        protected string baseKey {get; set;}

        /// <summary>
        /// Created empty, so component can be assigned without a null check; only this class can
        /// replace the reference object.
        /// </summary>
        [ExposedProperty("Target", false)]
        [Key("Target")]
        public ComponentReference<Components.Animation.AnimatableComponent> target {get; private set;} = new ComponentReference<Components.Animation.AnimatableComponent>();

        protected BaseAnimatableReference()
        {

        }

        public void SetTarget(Components.Animation.AnimatableComponent component)
        {
            target.component = component;
        }

        public virtual string GetFriendlyName()
        {
            // Produces "key:entityName", or "key:not set" when no component is assigned.
            string targetName = target.component != null ? target.component.entity.name : "not set";
            return baseKey + ":" + targetName;
        }

        public string GetKey()
        {
            return baseKey;
        }

        public virtual void Deserialize(IWorldOfEntities world)
        {
            // Resolves the stored target reference against the given world.
            target.Deserialize(world);
        }

        /// <summary>
        /// Returns false when there is no target entity or the entity has no component implementing
        /// T; in the first case component stays default.
        /// </summary>
        public bool TryGetTargetEntityComponentWithInterface<T>(out T component) where T : EntityComponent
        {
            component = default;
            if (TryGetTargetEntity(out Entity entity))
            {
                entity.TryGetComponentWithInterface<T>(out component);
            }

            return component != null;
        }

        public bool TryGetTargetEntity(out Entity entity)
        {
            // A null at any step yields false.
            entity = target?.component?.entity;
            return entity != null;
        }
    }


}

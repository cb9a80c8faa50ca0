namespace Entities.Persistence.IWorld
{
    using System;
    using System.Collections.Generic;
    using Entities.Animation;
    using Animation.Actions.LiveActions;
    using Animation.ClipPlayer;
    using Components.Animation;
    using Entities.Components;
    using Components.Physics;
    using Components.Reference;
    using Connection.DataTransport;
    using Events;
    using EntityTypes;

    /// <summary>
    /// A world of entities that represent a hierarchical structure of collaborating transform, component and animation data.
    /// </summary>
    public interface IWorldOfEntities
    {
        /// <summary>
        /// Raised when a component reference in the world is updated.
        /// </summary>
        event EventHandler<IComponentReference> onComponentReferenceUpdated;

        /// <summary>
        /// A callback event that is fired whenever a registered <see cref="EntityComponent"/> has had its property updated
        /// </summary>
        event EventHandler<ComponentPropertyChangedEvent> OnComponentPropertyValueChanged;

        string Name { get; }
        
        TimeLong liveInputWorldTime { get; set; }

        /// <summary>
        /// Get all Entities in the world
        /// </summary>
        IReadOnlyList<Entity> Entities { get; }

        /// <summary>
        /// Set the currently active (playing or watched in baking time) clip.
        /// This will prevent multiple clips being active simultaneously (such as
        /// running Live Action Take while trying to auto-play in TimeActionClipPlayer (time clip))
        /// </summary>
        void SetActiveClip(IClipPlayer clipPlayer);

        void RemoveActiveClip();

        /// <summary>
        /// Get the Active clip in the world. This should be used for any operation that
        /// is looking to do something with an active clip in the world as there should
        /// always be at most one active clip.
        /// If you only need to check whether an active clip is existing, this is likely to be faster
        /// as no parameter is fetched through the parameter.
        /// </summary>
        /// <param name="activeClip"></param>
        /// <returns></returns>
        bool TryGetActiveClip(out IClipPlayer activeClip);

        /// <summary>
        /// Gets current time as float in seconds
        /// </summary>
        /// <returns></returns>
        float GetCurrentTimeSeconds();

        IClipPlayer GetClipPlayerByID(Guid id);

        /// <summary>
        /// Get entity in the world by its <see cref="Guid"/>.
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        Entity GetEntityByID(Guid id);

        EntityComponent GetComponentByID(Guid id);
        
        BaseLiveAction GetLiveActionByID(Guid id);
        
        BaseLiveAction FindLiveActionFor(AnimatableComponent animatable);
        
        BaseClip FindClipFor(AnimatableComponent animatable);
        
        /// <summary>
        /// The indexer resolves guids to objects, as used by IEntityComponent.guid.
        /// </summary>
        WorldIndexer Indexer { get; set; }
        
        void AddEntityAsRoot( Entity entity );

        void Remove( Entity entity );
        
        /// <summary>
        /// Queues an action to run at the end of the pipeline, with the time passed to it.
        /// </summary>
        void FireInTheEndOfPipeline(Action<TimeLong> action);
        
        /// <summary>
        /// Register for updates when a specific <see cref="Components.EntityComponent"/> has its property value updated
        /// </summary>
        /// <param name="component">The component to listen for updates on</param>
        /// <param name="propertyName">The property to listen on</param>
        /// <returns>The changeId that can later be used to de-register the listener</returns>
        int RegisterComponentPropertyValueChange(EntityComponent component, string propertyName);

        /// <summary>
        /// Explicit <seealso cref="RegisterComponentPropertyValueChange"/>, this should be called when done listening for changes to a component
        /// to avoid memory leaks as well as performance drops when dynamically updating values.
        /// </summary>
        /// <param name="component">The component to de-register changes from</param>
        /// <param name="propertyName">The property name to de-register</param>
        void UnRegisterComponentPropertyValueChange(EntityComponent component, string propertyName);

        /// <summary>
        /// Explicit <seealso cref="RegisterComponentPropertyValueChange"/>, this should be called when done listening for changes to a component
        /// to avoid memory leaks as well as performance drops when dynamically updating values.
        /// </summary>
        /// <param name="changeId">The changeId to de-register</param>
        void UnRegisterComponentPropertyValueChange(int changeId);

        /// <summary>
        /// De-register all listeners to <seealso cref="ComponentPropertyChangedEvent"/>
        /// </summary>
        void RemoveAllComponentPropertyValueChange();
        
        /// <summary>
        /// Adds the entity and its hierarchy to the index so that ID lookups can find them.
        /// </summary>
        void IndexHierarchy(Entity entity);
        
        /// <summary>
        /// Connects cross-references after loading; ID lookups made before this can fail.
        /// </summary>
        void ResolveWorldDependencies();
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using Entities.Abstractions.Generics;
using Entities.Helper;
using Entities.Components;
using Entities.Components.Reference;
using Entities.Connection;
using Entities.Enumerators;
using Entities.Persistence;
using Entities.Persistence.IWorld;
using MessagePack;
using EntityTypes.ExposedDetails.Attributes;

using Entities.Reflection;
using Entities.Synchronization;

namespace Entities
{

    /// <summary>
    /// Scene object holding typed components and child entities, with type, id and child-name
    /// caches kept alongside the serialized lists so lookups avoid scanning them.
    /// </summary>
    [MessagePackObject]
    public class Entity : SceneElement, IPropertyAccessor, ISynchronizedMemberPathSegment, IHaveSyncing
    {
        #region AOT Enum Methods
        /// <summary>
        /// Gets a list of all component names usable as paths.
        /// </summary>
        /// <returns></returns>
        public IReadOnlyList<string> GetAllPaths()
        {
            // Component names need not be unique; a name appearing twice is listed twice.
            var paths = new List<string>();
            foreach (var c in components)
            {
                paths.Add(c.Name);
            }
            return paths;
        }

        /// <summary>
        /// Returns the first component whose name equals the path, so a later component with the
        /// same name is never reached here.
        /// </summary>
        public object GetValue(string path)
        {            
            foreach (var c in components)
            {
                if (c.Name == path)
                {
                    return c;
                }
            }
            // An unknown path throws rather than returning null.
            throw new Exception($"GetValue {path} path not found in entity {name}");
        }

        public void SetValue(string path, object value)
        {
            
        }
        #endregion

        /// <summary>
        /// Cached result of FindRoot, valid only while hierarchyChanged is false.
        /// </summary>
        [IgnoreMember] private Entity _root;

        /// <summary>
        ///     Storage for the actual components.
        /// </summary>
        [Key("components")]
        [PathContainer]
        public readonly EventList<EntityComponent> components = new EventList<EntityComponent>();

        [Key("children")]
        public readonly EventList<Entity> children = new EventList<Entity>();

        /// <summary>
        /// Starts true so the first read of root computes it instead of returning the unset cache.
        /// </summary>
        [IgnoreMember]
        private bool hierarchyChanged { get; set; } = true;

        public Entity() => guid = GuidFactory.GenerateUniqueGuid();

        public Entity(string name) : this()
        {
            this.name = name;
        }

        /// <summary>
        /// Takes the guid as given instead of generating one, so a known identity can be rebuilt.
        /// </summary>
        public Entity(string name, Guid guid)
        {
            this.name = name;
            this.guid = guid;
        }

        [IgnoreMember]
        public bool isLive { get; set; }

        private EventList<EntityComponent> GetAllComponents()
        {
            return components;
        }


        [IgnoreMember] 
        public IWorldOfEntities world { get; private set; }

        /// <summary>
        ///     Keep track of this so we don't have to iterate the component list to know if it has the trans.
        /// </summary>
        [IgnoreMember]
        public TransformComponent transform { get; private set; }

        /// <summary>
        ///     Whos your father!?
        /// </summary>
        [IgnoreMember]
        public Entity parent { get; private set; }

        [IgnoreMember]
        public int childCount => children.Count;

        [IgnoreMember]
        public EventList<Entity> ChildrenEvents => children;

        #region Generic Caching and Fetches

        /// <summary>
        ///     Cache to map a components type to the components itself.
        /// </summary>
        [IgnoreMember]
        public readonly Dictionary<Type, List<EntityComponent>> cacheTypedComponents =
            new Dictionary<Type, List<EntityComponent>>();


        /// <summary>
        ///     Adds the given component to the cache in the right lists.
        /// </summary>
        /// <param name="component">Component Instance</param>
        internal void CacheAddComponent(EntityComponent component)
        {
            // Keyed by the exact runtime type, so a subclass instance is not found by asking for
            // its base type here.
            var type = component.GetType();

            if (!cacheTypedComponents.ContainsKey(type))
                cacheTypedComponents.Add(type, new List<EntityComponent>());

            cacheTypedComponents[type].Add(component);

            
            // Lists per guid tolerate duplicate ids; lookups by id return the earliest added.
            var guid = component.guid;

            if (!cacheIdComponents.ContainsKey(guid))
                cacheIdComponents.Add(guid, new List<EntityComponent>());

            cacheIdComponents[guid].Add(component);
        }


        /// <summary>
        /// Assumes the component was cached; a component never added makes the dictionary indexer
        /// throw KeyNotFoundException.
        /// </summary>
        private void CacheRemoveComponent(EntityComponent component)
        {
            var type = component.GetType();
            cacheTypedComponents[type].Remove(component);
            if (cacheTypedComponents[type].Count == 0)
                cacheTypedComponents.Remove(type);

            var guid = component.guid;

            // Both caches must drop the component together, or type and id lookups disagree.
            cacheIdComponents[guid].Remove(component);
            if (cacheIdComponents[guid].Count == 0)
                cacheIdComponents.Remove(guid);
        }

        /// <summary>
        /// Clears both caches but leaves the components list and transform untouched.
        /// </summary>
        internal void CacheClearComponents()
        {
            cacheTypedComponents.Clear();
            cacheIdComponents.Clear();
        }

        #endregion

        #region Add Component
        /// <summary>
        /// Adds a new component of a given type T. It will create a new instance of the type T and execute its OnAttach method.
        /// </summary>
        /// <typeparam name="T">The type of component to add. This must inherit from EntityComponent.</typeparam>
        /// <returns>Returns the newly added component of type T.</returns>
        public T AddComponent<T>() where T : EntityComponent =>
            AddComponent(typeof(T)) as T;


        public T AddComponent<T>(Guid guid) where T : EntityComponent =>
            AddComponent(typeof(T), guid) as T;


        /// <summary>
        /// The component type itself is rejected, since IsSubclassOf is false for the same type,
        /// and so is any unrelated type.
        /// </summary>
        public EntityComponent AddComponent(Type type)
        {
            if (!type.IsSubclassOf(typeof(EntityComponent)))
                throw new Exception("Type must be subclass of Entity Component");

            // Requires a public parameterless constructor on the type.
            var comp = Activator.CreateInstance(type) as EntityComponent;

            return AddComponent(comp);
        }
        
        public EntityComponent AddComponent(Type type, Guid guid)
        {
            if (!type.IsSubclassOf(typeof(EntityComponent)))
                throw new Exception("Type must be subclass of Entity Component");

            var comp = Activator.CreateInstance(type) as EntityComponent;
            // Set before AddComponent so the id cache indexes the component under this guid rather
            // than its generated one.
            comp.guid = guid;
            
            return AddComponent(comp);
        }

        public EntityComponent AddComponent(EntityComponent entityComponent)
        {
            // The component learns its owner before it enters the list, so list-change listeners
            // see it attached.
            entityComponent.InitEntity(this);
            components.Add(entityComponent);

            // A later TransformComponent replaces the cached transform; removing one does not
            // clear this property.
            if (entityComponent is TransformComponent trans)
                transform = trans;

            CacheAddComponent(entityComponent);

            return entityComponent;
        }

        public void AddComponents(IEnumerable<EntityComponent> entityComponents)
        {
            foreach (var component in entityComponents)
            {
                AddComponent(component);
            }
        }

        /// <summary>
        ///     Add's a component to the entity if it does not exist. Otherwise returns the present component.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        public T AddComponentIfNotExist<T>() where T : EntityComponent
        {
            var comp = GetComponent<T>();
            if (comp != null)
                return comp;

            return AddComponent<T>();
        }

        #endregion

        #region Get Component
        /// <summary>
        ///     Gets the first component of a specified type from the Entity's list of components.
        /// </summary>
        /// <typeparam name="T">The type of component that should be returned.</typeparam>
        /// <returns>Returns the first component of the <see cref="T"/> the longest time present in this Entity.</returns>
        /// <example>For the below component composition: <see cref="TransformComponent"/>, TextComponent, TextComponent. Where the first added <see cref="TextComponent"/> has a Text value of "Foo" and the second has a Text value of "Bar". This method will return the <see cref="TextComponent"/> with the value "Foo" because it was added first.</example>
        public T GetComponent<T>() where T : EntityComponent
        {
            var type = typeof(T);

            // A type leaves the cache once its last component is removed, so a missing key means
            // none of this exact type exists.
            if (!cacheTypedComponents.ContainsKey(type))
                return null;

            // Index 0 holds the earliest added component still present.
            return cacheTypedComponents[type][0] as T;
        }

        public bool TryGetComponent<T>(out T component) where T : EntityComponent
        {
            component = GetComponent<T>();
            return component != null;
        }

        /// <summary>
        ///     Returns a list of all components of the type T.
        /// </summary>
        /// <typeparam name="T">Component Type to search for</typeparam>
        /// <returns></returns>
        public List<T> GetComponents<T>() where T : EntityComponent
        {
            var type = typeof(T);

            // Returns null, not an empty list, when nothing of the type is present.
            if (!cacheTypedComponents.ContainsKey(type))
                return null;

            var list = new List<T>();
            foreach (var component in cacheTypedComponents[type])
            {
                list.Add(component as T);
            }

            return list;
        }

        public int GetComponentsCount<T>() where T : EntityComponent
        {
            var type = typeof(T);

            if (!cacheTypedComponents.ContainsKey(type))
                return 0;
            
            return cacheTypedComponents[type].Count;
        }

        /// <summary>
        ///     Get all components of the type T.
        /// </summary>
        /// <typeparam name="T">The type of component to search for.</typeparam>
        /// <param name="arr">The destinated array should be of the same size as the returned value from GetComponentsCount<T></param>
        public void GetComponents<T>(EntityComponent[] arr) where T : EntityComponent
        {
            // The array must hold at least the exact-type count or an IndexOutOfRangeException
            // follows; extra slots stay untouched.
            if (cacheTypedComponents.TryGetValue(typeof(T), out var list))
            {
                for (int i = 0, c = list.Count; i < c; i++)
                {
                    arr[i] = list[i];
                }
            }
        }

        /// <summary>
        ///     Gets the component T on the first parent who has some instance of such.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        public T GetComponentInParent<T>() where T : EntityComponent
        {
            // Walks from this entity upward, checking itself first.
            foreach (var p in new EntityFromChildToParentEnumerable(this.root, this))
            {
                var t = p.GetComponent<T>();
                if (t != null)
                    return t;
            }

            return default(T);
        }

        public bool TryGetComponentInParent<T>(out T component) where T : EntityComponent
        {
            component = GetComponentInParent<T>();
            return component != null;
        }

        /// <summary>
        ///     Depth search through child entities to find component. DFS
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        public T GetComponentInChildren<T>() where T : EntityComponent
        {
            // Matches by assignability, so subclasses count here, unlike GetComponent<T>.
            var comp = GetComponentWithInterface<T>();
            if (comp != null) return comp;

            // Depth-first: a match deep in the first child wins over a direct match on a later
            // child.
            for (var i = 0; i < childCount; i++)
            {
                var childComponent = children[i].GetComponentInChildren<T>();
                if (childComponent != null) return childComponent;
            }

            return default(T);
        }

        public bool TryGetComponentInChildren<T>(out T component) where T : EntityComponent
        {
            component = GetComponentInChildren<T>();
            return component != null;
        }

        public T[] GetComponentsInChildren<T>() where T : EntityComponent
        {
            var list = new List<T>();

            foreach (var component in new ComponentsOfTypeInHierarchyEnumerable<T>(this))
            {
                if (component is T c)
                {
                    list.Add(c);
                }
            }

            return list.ToArray();
        }

        /// <summary>
        /// Counts exact-type matches only, which is what GetComponentsInChildren(arr) writes, so it
        /// sizes that array.
        /// </summary>
        public int GetComponentsInChildrenCount<T>() where T : EntityComponent
        {
            var total = GetComponentsCount<T>();

            for (var i = 0; i < childCount; i++)
            {
                total += children[i].GetComponentsInChildrenCount<T>();
            }

            return total;
        }

        /// <summary>
        /// Fills in the same pre-order as the count walk; index ends at the total number written.
        /// </summary>
        private void GetComponentsInChildrenInternal<T>(EntityComponent[] arr, ref int index) where T : EntityComponent
        {
            if (cacheTypedComponents.TryGetValue(typeof(T), out var list))
            {
                for (int i = 0, c = list.Count; i < c; i++)
                {
                    arr[index] = list[i];
                    index++;
                }
            }

            for (int i = 0; i < childCount; i++)
            {
                children[i].GetComponentsInChildrenInternal<T>(arr, ref index);
            }
        }

        public void GetComponentsInChildren<T>(EntityComponent[] arr) where T : EntityComponent
        {
            var index = 0;
            GetComponentsInChildrenInternal<T>(arr, ref index);
        }

        /// <summary>
        ///     Returns the first Component that implements the interface of T.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        public T GetComponentWithInterface<T>() where T : class
        {
            foreach (var c in components)
            {
                if (c is T t)
                    return t;
            }

            return default(T);
        }

        public bool TryGetComponentWithInterface<T>(out T component) where T : class
        {
            foreach (var c in components)
            {
                if (c is T t)
                {
                    component = t;
                    return true;
                }
            }

            component = default(T);
            return false;
        }

        /// <summary>
        ///     Returns the first component of the given type or of a subclass of it.
        /// </summary>
        /// <param name="componentType"></param>
        /// <returns></returns>
        public EntityComponent GetComponent(Type componentType) =>
            components.FirstOrDefault(c => c.GetType() == componentType || c.GetType().IsSubclassOf(componentType));

        #endregion

        /// <summary>
        ///     Dictionary cache for component's id to the instance.
        /// </summary>
        [IgnoreMember]
        public readonly Dictionary<Guid, List<EntityComponent>> cacheIdComponents =
            new Dictionary<Guid, List<EntityComponent>>();

        public EntityComponent GetComponentById(Guid id)
        {
            // Null when no component carries the id.
            if (!cacheIdComponents.ContainsKey(id))
                return null;
            return cacheIdComponents[id][0];
        }

        #region Remove Component

        /// <summary>
        /// Removes all Components that are of Type <see cref="T"/> an child of <see cref="T"/>.
        /// </summary>
        /// <typeparam name="T">The Type of Component.</typeparam>
        public void RemoveAllComponents<T>() where T : EntityComponent
        {
            // Iterates a copy because RemoveComponent changes the list being enumerated.
            foreach (var component in new List<EntityComponent>(components))
            {
                // Includes subclasses of T, so every component of a derived type goes too.
                if (component as T != null)
                {
                    RemoveComponent(component);
                }
            }
        }

        public void RemoveComponent(EntityComponent component)
        {
            // The cached transform is not cleared when a TransformComponent is removed.
            components.Remove(component);
            CacheRemoveComponent(component);
        }

        #endregion

        #region Renaming, parents and children, etc

        /// <summary>
        ///     Handy way to rename an entity. This takes care of the parent's child index.
        /// </summary>
        /// <param name="newName"></param>
        public const string NAME_SYNC_KEY = "entityRename";
        
        /// <summary>
        /// Invoked by name through SynchronizationFactory when a rename is replayed.
        /// </summary>
        [Syncable(NAME_SYNC_KEY)]
        public void Rename(string newName)
        {
            // The old name is kept because the parent's name index is keyed by it.
            var last = name;
            name = newName;
            // Listeners run before the parent's index is updated, so FindImmediateChild during the
            // event still finds the old name.
            onEntityRenamed?.Invoke(this, last);

            parent?.RemoveFromChildrenNameIndexCache(last, this);
            parent?.AddToChildrenNameIndexCache(newName, this);
        }

        public event EventHandler<String> onEntityRenamed;


        #region Children Caching
        /// <summary>
        ///     Keeps track of the children by the first order of their name.
        /// </summary>
        [IgnoreMember] 
        protected readonly Dictionary<string, List<Entity>> childrenCacheDictionary = new Dictionary<string, List<Entity>>();


        /// <summary>
        ///     Removes an entity from the children cache list.
        /// </summary>
        /// <param name="name">The name to remove from to index.</param>
        /// <param name="entity">The entity to remove</param>
        protected void RemoveFromChildrenNameIndexCache(string name, Entity entity)
        {
            // A missing name is ignored; an emptied list is dropped so ContainsKey means at least
            // one child.
            if (childrenCacheDictionary.TryGetValue(name, out var childrenWithName))
            {
                childrenWithName.Remove(entity);
                if (childrenWithName.Count == 0)
                    childrenCacheDictionary.Remove(name);
            }
        }

        /// <summary>
        ///     Adds an entity to the children cache list.
        /// </summary>
        /// <param name="name">The name to be cached under.</param>
        /// <param name="entity">The entity to add to the cache under this name.</param>
        protected void AddToChildrenNameIndexCache(string name, Entity entity)
        {
            if (!childrenCacheDictionary.TryGetValue(name, out var childrenWithName))
            {
                childrenWithName = new List<Entity>();
                childrenCacheDictionary.Add(name, childrenWithName);
            }

            childrenWithName.Add(entity);
        }

        public void SetWorld(IWorldOfEntities world)
        {
            this.world = world;
        }
        #endregion


        #region Serialized Events

        /// <summary>
        ///     An invokation of this method is required on load from disk. This is should only ever get executed once.
        /// </summary>
        public void OnDeserialize()
        {
            // Only the type cache is cleared here; id entries from earlier adds stay and repeated
            // calls append duplicates to them.
            cacheTypedComponents.Clear();
            foreach (var c in components)
            {
                c.InitEntity(this);

                if (c is TransformComponent trans)
                    transform = trans;

                CacheAddComponent(c);
            }

            // Parent is not serialized, so children are relinked here.
            for (var i = 0; i < childCount; i++)
            {
                children[i].parent = this;
            }

            // The name index is rebuilt from the deserialized child list.
            childrenCacheDictionary.Clear();
            foreach (var child in children)
            {
                AddToChildrenNameIndexCache(child.name, child);
            }
        }

        /// <summary>
        ///     This is needed because when we are deserializing an entity, entity in our case, you need to call an additional
        ///     set world.
        /// </summary>
        public void SetWorldAndDeserialize(IWorldOfEntities world)
        {
            // The world is set first so code reached during deserialization sees it.
            this.world = world;
            OnDeserialize();
        }

        #endregion

        #region ISelfResolvingComponent

        public void ResolveDependencies()
        {
            foreach (var component in components)
            {
                if (component is IDeserializerHandler selfResolve)
                    selfResolve.OnDeserialize();
            }
        }

        #endregion

        #region Sync Methods

        /// <summary>
        ///     This adds or persists changes made into the entity.
        /// </summary>
        /// <param name="sourceEntity"></param>
        public void SyncComponents(Entity sourceEntity)
        {
            // Needs a transform on both entities, else a NullReferenceException.
            transform.Copy(sourceEntity.transform);
            for (int i = 0; i < sourceEntity.components.Count; i++)
            {
                var sourceComponent = sourceEntity.components[i];
                SyncAddComponent(sourceComponent);
            }
        }

        public void SyncRemoveComponent(Guid componentId)
        {
            var srcComponent = GetComponentById(componentId);
            if (srcComponent != null)
            {
                RemoveComponent(srcComponent);
            }
        }

        public void SyncAddComponent(EntityComponent component)
        {
            // Matched by guid, not type: an existing input-syncable copies state, any other
            // existing component is left alone, and only unknown ids are added.
            var destComp = GetComponentById(component.guid);

            if (destComp is IInputSyncable inputSync)
            {
                inputSync.Copy(component);
                return;
            }

            if (destComp == null)
            {
                // AddComponent calls InitEntity again, so it runs twice for each added component.
                component.InitEntity(this);
                AddComponent(component);
            }
        }
        #endregion

        #region Hierarchy

        public override string ToString() => $"Entity:{name}";

        public event EventHandler<Entity> onParentChanged;

        public void SetParent(Entity newParent, bool persistLocalValues = false)
        {
            // Only self-parenting is rejected; a descendant as new parent is not checked.
            if (newParent == this)
                throw new EntityHierarchyException("Entity tries to set itself as a parent. An entity cannot be a child of itself.");

            // A root entity leaves the world's root set before gaining a parent.
            if (parent == null && newParent != null)
                world?.Remove(this);

            // Moving into another world reassigns the world on the whole subtree, then the old
            // world reindexes it.
            if (newParent != null && world != newParent.world)
            {
                foreach (var entity in new AllEntitiesInHierarchyEnumerable(this))
                {
                    entity.SetWorld(newParent.world);
                }

                world?.IndexHierarchy(this);
            }

            // Old parent detached before attaching, so the child is never in two child lists.
            parent?.RemoveChild(this);
            // AddChild only recurses into SetParent when the child is not already a descendant,
            // and the parent field is set only afterwards, so IsParent is checked against the old
            // parent.
            newParent?.AddChild(this, persistLocalValues);

            if (newParent == null)
                world?.AddEntityAsRoot(this);

            // Assigned late so the steps above still see the old parent.
            parent = newParent;
            // persistLocalValues is passed to the transform to decide how it handles the change of
            // parent.
            transform?.ChangeHierarchy(persistLocalValues);
            // Invalidates the cached root on this whole subtree.
            SetHierarchyChanged();
            onParentChanged?.Invoke(this, newParent);
        }

        internal void RemoveFromWorld()
        {
            // The world is cleared first so SetParent(null) finds no world to re-add this entity
            // as a root.
            SetWorld(null);
            SetParent(null, false);
        }

        internal void RemoveChild(Entity child)
        {
            if (!children.Contains(child))
                return;

            children.Remove(child);
            RemoveFromChildrenNameIndexCache(child.name, child);
        }

        internal void AddChild(Entity child, bool persistLocalValues = false)
        {
            if (child == null)
                throw new Exception("Entity.AddChild(Entity) :: Entity is not allowed to be null");

            // Repeat adds are ignored, keeping the name index free of duplicates.
            if (children.Contains(child))
                return;

            children.Add(child);

            if (!IsParent(child))
                child.SetParent(this, persistLocalValues);

            AddToChildrenNameIndexCache(child.name, child);
        }

        /// <summary>
        /// True when target is any descendant of this entity, not only a direct child.
        /// </summary>
        public bool IsParent(Entity target)
        {
            if (target.parent == this)
                return true;

            if (target.parent == null)
                return false;

            return IsParent(target.parent);
        }

        /// <summary>
        /// Direct parent only, unlike IsParent.
        /// </summary>
        public bool IsChildOf(Entity entity) => parent == entity;

        public Entity GetChild(int index) => children[index];

        [IgnoreMember]
        public Entity root
        {
            get
            {
                // Recomputed lazily; a change on an ancestor invalidates the cache through
                // SetHierarchyChanged.
                if (hierarchyChanged)
                {
                    _root = FindRoot();
                    hierarchyChanged = false;
                }

                return _root;
            }
        }

        public Entity FindRoot()
        {
            if (parent == null)
                return this;

            return parent.FindRoot();
        }

        public Entity FindImmediateChild(string name)
        {
            // Names can repeat; this gives the earliest indexed child with the name.
            if (childrenCacheDictionary.ContainsKey(name))
                return childrenCacheDictionary[name][0];

            return null;
        }

        /// <summary>
        /// Pre-order depth-first; this entity is checked before its children.
        /// </summary>
        public bool TryFindEntityInHierarchy(string name, out Entity entity)
        {
            if (this.name == name)
            {
                entity = this;
                return true;
            }

            for (var i = 0; i < children.Count; i++)
            {
                if (children[i].TryFindEntityInHierarchy(name, out entity))
                    return true;
            }

            entity = null;
            return false;
        }

        public bool IsRoot() => FindRoot() == this;

        private void SetHierarchyChanged()
        {
            hierarchyChanged = true;
            foreach (var child in children)
            {
                child.SetHierarchyChanged();
            }
        }

        #endregion

        #endregion

        #region Getters

        /// <summary>
        ///     Fires when the guid of the entity has changed.
        /// </summary>
        internal event EventHandler<(Guid, Guid)> OnHierarchyGuidChange;

        /// <summary>
        /// If an entity is part of the Hierarchy of another entity. If after some operations
        /// you have to check if it still belongs in some Hierarchy, use this method.
        /// </summary>
        /// <returns>Retuns true is it belongs in a Hierarchy, false if it's not part of any Hierarchy</returns>
        public bool BelongsInAWorld()
        {
            // Root is never null, so this reduces to having a world.
            return world != null && root != null;
        }

        /// <summary>
        /// Used to safely change the Guid of an Entity and it's references
        /// </summary>
        /// <param name="newId"></param>
        internal void ChangeId(Guid newId)
        {
            var oldGuid = guid;
            guid = newId;

            // Raised on the root so one subscriber hears changes from the whole hierarchy.
            root?.OnHierarchyGuidChange?.Invoke(this, (oldGuid, this.guid));
            // Throws when the entity has no world.
            world.Indexer.UpdateEntityReferenceIds(oldGuid, this.guid);
        }

        [IgnoreMember]
        public string PathSegment => guid.ToString();
        
        [IgnoreMember]
        public string TotalPath => SerializedPropertyChange.BuildPath(nameof(Entity), PathSegment);

        /// <summary>
        /// Replayed component additions run through the same guid-matching rules as
        /// SyncAddComponent.
        /// </summary>
        [Syncable(ADD_COMPONENT)]
        public void SubscribeAddComponent(EntityComponent component)
        {
            SyncAddComponent(component);
        }
        
        public const string ADD_COMPONENT = "addComponent";

        /// <summary>
        /// An unknown id is ignored.
        /// </summary>
        [Syncable(REMOVE_COMPONENT)]
        public void SubscribeRemoveComponent(Guid componentId)
        {
            SyncRemoveComponent(componentId);           
        }
        public const string REMOVE_COMPONENT = "removeComponent";
        #endregion
    }
}

/*
 * Turns string paths and reflection scans into AnimatablePath objects that point at animatable
 * members of components across the entity hierarchy rooted at the owning entity. ResolvePath
 * splits a dotted path into entity, component and target parts. It hands the tail to one of four
 * resolvers, which cache each result, including null for failures, in a concurrent dictionary
 * keyed by the full path string. The GetPath methods build the same path kinds directly from a
 * component plus a member name or curve tag. GetPathsForAnimationTargets enumerates every
 * AnimationTargetAttribute member, recursing into dynamic lists, and keeps a per-type member cache
 * behind a lock. InitEntity subscribes rename, child and component-list events across the
 * hierarchy; each of those handlers clears the path cache, and Dispose removes the same
 * subscriptions.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using Entities.Animation;
using Entities.Animation.AnimatablePaths;
using Entities.Animation.Constraints;
using Entities.Animation.CustomProperties;
using Entities.Animation.Layers;
using Entities.Enumerators;
using Entities.Extensions;
using Entities.Helper;
using Entities.Helper.Enums;
using Entities.Persistence;
using Entities.Reflection;
using EntityTypes.Animation;
using EntityTypes.Animation.Attributes;
using EntityTypes.ExposedDetails.Attributes;
using Serilog;

using Entities.Abstractions.Helper;

namespace Entities.Components.Animation
{
    /// <summary>
    /// For components to be animatable, they must:
    /// 1. Hold a reference to the animatable component that owns them.
    /// 2. Declare columns for those attributes which need to be animatable (fill in all fields custom to each animatable)
    /// 3. Declare objects used in KeySegments.
    /// 4. Register column(s) via the animatablecomponent
    /// </summary>
    [MessagePack.MessagePackObject(false)]
    public class AnimatableComponent : EntityComponent, IDisposable
    {
        #region Private Properties

        /// <summary>
        /// Created per instance in the constructor and marked IgnoreMember, so MessagePack does not
        /// serialize it; every Warning and Error raised by the resolvers goes through it.
        /// </summary>
        [MessagePack.IgnoreMember]
        private readonly ILogger _logger;

        #endregion

        #region Public Properties

        [MessagePack.IgnoreMember]
        public override string FriendlyName
        {
            // While entity is null the bare label is returned; an entity named Robot gives "Robot
            // Animatable".
            get { return entity == null ? "Animatable" : entity.name + " Animatable"; }
        }

        // Lock for all clips in actors' animator(s)
        [MessagePack.IgnoreMember] public readonly object AnimatableAccessLock = new object();

        /// <summary>
        /// Serialized under the string key visibilityState. The setter is private, so code outside
        /// this class changes it through SetEntityVisibilityState, which also calls
        /// PropagateVisibilityChangeToChildren on the owner entity.
        /// </summary>
        [MessagePack.Key("visibilityState")]
        [ExposedProperty("entityVisibilityState", "SetEntityVisibilityState", false, false)]
        [AnimationTarget("entityVisibilityState", true, false, false)]
        public EntityVisibilityState entityVisibilityState { get; private set; }

        /// <summary>
        /// IsVisible and IsHidden are derived from the stored state on every read and carry
        /// IgnoreMember, so they are never serialized themselves.
        /// </summary>
        [MessagePack.IgnoreMember] public bool IsVisible => entityVisibilityState.IsVisible();

        [MessagePack.IgnoreMember] public bool IsHidden => entityVisibilityState.IsHidden();

        /// <summary>
        /// New instances start at FULLBODY; this value is serialized under humanoidVisibilityState
        /// alongside the entity state.
        /// </summary>
        [MessagePack.Key("humanoidVisibilityState")]
        [ExposedProperty("Humanoid Mesh Visibility", "SetHumanoidMeshVisibilityState", false, false)]
        [AnimationTarget("HumanoidMeshVisibilityState", true, false, false)]
        public MeshVisibilityState HumanoidMeshVisibilityState { get; private set; } = MeshVisibilityState.FULLBODY;

        #endregion

        #region Functions

        public AnimatableComponent()
        {
            _logger = Abstractions.Helper.Logger.GetLogger<AnimatableComponent>();
        }

        public override void InitEntity(Entity entity)
        {
            base.InitEntity(entity);
            // Treating the owner entity as a newly added child reuses OnChildEntityAdded to hook
            // rename, child and component events on every entity already in the hierarchy, and
            // clears the path cache.
            OnChildEntityAdded(null, entity);
        }

        /// <summary>
        /// Builds a plain property path without requiring an attribute: if the member has no
        /// AnimationTargetAttribute, preExtrapolateAsDefault falls back to false. entities holds
        /// what EntityFromParentToChildEnumerable yields from the owner entity down to the target
        /// component's entity.
        /// </summary>
        public AnimatablePath GetPathForPropertyInComponent(EntityComponent component, string propertyName)
        {
            IDeepAccessor propertyAccesor = DeepAccessorFactory.Create(component, propertyName);
            AnimationTargetAttribute att = propertyAccesor.GetCustomAttribute<AnimationTargetAttribute>();

            AnimatablePropertyPath path = new AnimatablePropertyPath()
            {
                entities = new List<Entity>(new EntityFromParentToChildEnumerable(entity, component.entity)),
                component = component,
                property = propertyAccesor,
                isScale = propertyAccesor.IsAttributeDefined<ScaleVectorAttribute>(),
                preExtrapolateAsDefault = att?.preExtrapolateAsDefault ?? false
            };
            return path;
        }

        /// <summary>
        /// Same as the two-argument overload, then narrows to subProperty through the property
        /// accessor's GetAccessor. hasSubTargets is not consulted here, so any sub-accessor that
        /// the accessor exposes can be addressed.
        /// </summary>
        public AnimatablePath GetPathForPropertyInComponent(EntityComponent component, string property, string subProperty)
        {
            IDeepAccessor propertyAccesor = DeepAccessorFactory.Create(component, property);
            AnimationTargetAttribute att = propertyAccesor.GetCustomAttribute<AnimationTargetAttribute>();

            AnimatablePropertyPath path = new AnimatablePropertyPath()
            {
                entities = new List<Entity>(new EntityFromParentToChildEnumerable(entity, component.entity)),
                component = component,
                property = propertyAccesor,
                isScale = propertyAccesor.IsAttributeDefined<ScaleVectorAttribute>()
            };
            path.preExtrapolateAsDefault = att?.preExtrapolateAsDefault ?? false;
            IDeepAccessor subPropertyAccessor = path.property.GetAccessor(subProperty);
            path.subProperty = subPropertyAccessor;
            return path;
        }

        /// <summary>
        /// Resolves a path leading to a value with AnimatableAttribute.
        /// </summary>
        /// <param name="component"></param>
        /// <param name="propertyName"></param>
        /// <returns>Returns the path to a value or null if it cant be resolved.</returns>
        public AnimatablePath GetPathForAnimationAttributeInComponentByPropertyName(EntityComponent component, string propertyName)
        {
            // If property is added component path construct is simplified
            if (propertyName.Contains("."))
            {
                // Only a name with exactly one dot is split. "position.x" goes to the sub-property
                // overload as ("position", "x"), while "a.b.c" has three parts and the whole
                // string goes to DeepAccessorFactory below.
                string[] propertyParts = propertyName.Split('.');
                if (propertyParts.Length == 2)
                    return GetPathForAnimationAttributeInComponentByPropertyName(component, propertyParts[0], propertyParts[1]);
            }

            // A null accessor means the name did not resolve, and the method throws
            // ArgumentException instead of returning null.
            IDeepAccessor animatedPropertyAccessor = DeepAccessorFactory.Create(component, propertyName);
            if (animatedPropertyAccessor == null)
                throw new ArgumentException("Specified AnimationTargetAttribute '" + propertyName + "' does not exist in given component '" + component.Name + "'.");

            // The member must carry AnimationTargetAttribute, because the initializer below reads
            // its preExtrapolateAsDefault. Unlike the sub-property overload, hasSubTargets is not
            // checked, so a target with sub targets yields a whole-value path here.
            AnimationTargetAttribute animationTargetAttribute = animatedPropertyAccessor.GetCustomAttribute<AnimationTargetAttribute>();

            AnimatableAnimationTargetPath path = new AnimatableAnimationTargetPath()
            {
                entities = new List<Entity>(new EntityFromParentToChildEnumerable(entity, component.entity)),
                component = component,
                property = animatedPropertyAccessor,
                attribute = animationTargetAttribute,
                isScale = animatedPropertyAccessor.IsAttributeDefined<ScaleVectorAttribute>(),
                preExtrapolateAsDefault = animationTargetAttribute.preExtrapolateAsDefault
            };
            return path;
        }

        /// <summary>
        /// Resolves a path leading to a value with AnimatableAttribute.
        /// </summary>
        /// <param name="component"></param>
        /// <returns>Returns the path to a value or null if it cant be resolved.</returns>
        public AnimatablePath[] GetPathForAnimationAttributeInComponentByPropertyNames(EntityComponent component, params string[] propertyNames)
        {
            // The result holds one path per name, in the same order. The first name that throws
            // ends the loop, and no partial array is returned.
            AnimatablePath[] paths = new AnimatablePath[propertyNames.Length];

            for (int i = 0; i < propertyNames.Length; i++)
            {
                paths[i] = GetPathForAnimationAttributeInComponentByPropertyName(component, propertyNames[i]);
            }

            return paths;
        }

        /// <summary>
        /// Resolves a path leading to a value with AnimatableAttribute.
        /// </summary>
        /// <param name="component"></param>
        /// <param name="curveTag"></param>
        /// <returns>Returns the path to a value or null if it cant be resolved.</returns>
        public AnimatablePath GetPathForAnimationAttributeInComponent(EntityComponent component, string curveTag)
        {
            // Only this overload checks component for null up front; the other GetPath methods
            // read component.entity straight away.
            if (component == null) throw new ArgumentException("Component cannot be null.");


            // entities and component are filled before the member lookup. property, attribute and
            // the flags are set only once a matching member is found below.
            AnimatableAnimationTargetPath path = new AnimatableAnimationTargetPath()
            {
                entities = new List<Entity>(new EntityFromParentToChildEnumerable(entity, component.entity)),
                component = component
            };

            // The member is matched on the attribute's curveTag, not on its name, across public
            // and non-public instance members. Members whose attribute has sub targets are
            // rejected; those are served by the overload that also takes a subProperty.
            MemberInfo curveMemberInfo = ReflectionHelper.FindMemberOfAttribute<AnimationTargetAttribute>(component.GetType(), attr => attr.curveTag.Equals(curveTag), BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (curveMemberInfo != null)
            {
                AnimationTargetAttribute att = curveMemberInfo.GetCustomAttribute<AnimationTargetAttribute>();
                if (att.hasSubTargets)
                    throw new ArgumentException("Specified AnimationTargetAttribute has sub targets.");

                // The accessor is created from the found member's own name, so the curve tag and
                // the member name may differ.
                IDeepAccessor propertyAccessor = DeepAccessorFactory.Create(component, curveMemberInfo.Name);
                path.property = propertyAccessor;
                path.attribute = att;
                path.isScale = propertyAccessor.IsAttributeDefined<ScaleVectorAttribute>();
                path.preExtrapolateAsDefault = att.preExtrapolateAsDefault;
            }
            else throw new ArgumentException("Specified AnimationTargetAttribute '" + curveTag + "' does not exist in given component '" + component.Name + "'.");
            return path;
        }

        /// <summary>
        /// Builds an entity prefix in the form ResolvePath reads back. Each entity from the
        /// enumerable adds "@.&lt;name&gt;.", so a chain Arm then Hand gives "@.Arm.@.Hand.". An
        /// empty chain gives an empty string, and a non-empty result always ends with a dot.
        /// </summary>
        internal string GetPathForEntity(Entity entity)
        {
            StringBuilder path = new StringBuilder();
            List<Entity> entities = new List<Entity>(new EntityFromParentToChildEnumerable(this.entity, entity));
            foreach (Entity ent in entities)
            {
                path.Append("@.").Append(ent.name).Append('.');
            }

            return path.ToString();
        }

        /// <summary>
        /// Returns the path to a value or null if it cant be resolved.
        /// </summary>
        /// <param name="component"></param>
        /// <param name="propertyName"></param>
        /// <returns>Returns the path to a value or null if it cant be resolved.</returns>
        public AnimatablePath GetPathForAnimationAttributeInComponentByPropertyName(EntityComponent component, string propertyName, string subProperty)
        {
            // A name that DeepAccessorFactory cannot resolve ends in ArgumentException, as in the
            // single-name overload.
            IDeepAccessor animatedPropertyAccessor = DeepAccessorFactory.Create(component, propertyName);
            if (animatedPropertyAccessor == null)
                throw new ArgumentException("Specified AnimationTargetAttribute '" + propertyName + "' does not exist in given component '" + component.Name +
                                                "'.");

            AnimationTargetAttribute animationTargetAttribute = animatedPropertyAccessor.GetCustomAttribute<AnimationTargetAttribute>();
            // This rejects members whose attribute declares no sub targets. The subProperty name
            // itself is not compared with the attribute's subTargets list.
            if (!animationTargetAttribute.hasSubTargets)
                throw new ArgumentException("Specified AnimationTargetAttribute does not have sub targets.");

            IDeepAccessor subPropertyAccessor = animatedPropertyAccessor.GetAccessor(subProperty);

            AnimatableAnimationTargetPath path = new AnimatableAnimationTargetPath()
            {
                entities = new List<Entity>(new EntityFromParentToChildEnumerable(entity, component.entity)),
                component = component,
                property = animatedPropertyAccessor,
                attribute = animationTargetAttribute,
                isScale = animatedPropertyAccessor.IsAttributeDefined<ScaleVectorAttribute>(),
                preExtrapolateAsDefault = animationTargetAttribute.preExtrapolateAsDefault,
                subProperty = subPropertyAccessor
            };
            return path;
        }

        /// <summary>
        /// Curve-tag counterpart of the sub-property lookup. The member is found by curveTag and
        /// must declare sub targets; the sub-accessor is taken from an accessor built on the
        /// member's own name. A tag that matches no member falls through to the ArgumentException
        /// after the if block.
        /// </summary>
        public AnimatableAnimationTargetPath GetPathForAnimationAttributeInComponent(EntityComponent component, string curveTag, string subProperty)
        {
            AnimatableAnimationTargetPath path = new AnimatableAnimationTargetPath()
            {
                entities = new List<Entity>(new EntityFromParentToChildEnumerable(entity, component.entity)),
                component = component
            };

            MemberInfo curveMemberInfo =
                ReflectionHelper.FindMemberOfAttribute<AnimationTargetAttribute>(component.GetType(),
                    attr => attr.curveTag.Equals(curveTag), BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (curveMemberInfo != null)
            {
                AnimationTargetAttribute att = curveMemberInfo.GetCustomAttribute<AnimationTargetAttribute>();
                if (!att.hasSubTargets)
                    throw new ArgumentException("Specified AnimationTargetAttribute does not have sub targets.");

                IDeepAccessor propertyAccessor = DeepAccessorFactory.Create(component, curveMemberInfo.Name);
                path.property = propertyAccessor;
                path.attribute = att;
                path.isScale = propertyAccessor.IsAttributeDefined<ScaleVectorAttribute>();
                path.preExtrapolateAsDefault = att.preExtrapolateAsDefault;
                IDeepAccessor subPropertyAccessor = path.property.GetAccessor(subProperty);
                path.subProperty = subPropertyAccessor;

                return path;
            }

            throw new ArgumentException("Specified AnimationTargetAttribute '" + curveTag + "' does not exist in given component '" + component.Name + "'.");
        }

        /// <summary>
        /// Finds the member with Type.GetProperty(string), which sees public properties only, so
        /// fields and non-public members cannot be reached here although the curve-tag lookups
        /// include them. The attribute must be present, but hasSubTargets is not checked.
        /// </summary>
        public AnimatableAnimationTargetPath GetPathForAnimationMemberInComponent(EntityComponent component, string memberName, string subProperty)
        {
            AnimatableAnimationTargetPath path = new AnimatableAnimationTargetPath()
            {
                entities = new List<Entity>(new EntityFromParentToChildEnumerable(entity, component.entity)),
                component = component
            };

            PropertyInfo curveProperyInfo = component.GetType().GetProperty(memberName);
            AnimationTargetAttribute att = curveProperyInfo.GetCustomAttribute<AnimationTargetAttribute>();
            if (null != att)
            {
                IDeepAccessor propertyAccessor = DeepAccessorFactory.Create(component, memberName);
                path.property = propertyAccessor;
                path.attribute = att;
                path.isScale = propertyAccessor.IsAttributeDefined<ScaleVectorAttribute>();
                path.preExtrapolateAsDefault = att.preExtrapolateAsDefault;
                IDeepAccessor subPropertyAccessor = path.property.GetAccessor(subProperty);
                path.subProperty = subPropertyAccessor;
                return path;
            }
            else throw new ArgumentException("Specified AnimationTargetAttribute '" + memberName + "' does not exist in given component '" + component.Name + "'.");
        }

        /// <summary>
        /// Expands a member marked DynamicListAnimationTargetAttribute. Its value on parentObject
        /// is enumerated, each item is identified by its member named propertyID, and each
        /// AnimationTargetAttribute member of the item becomes one path, or one per sub target.
        /// Nested dynamic lists recurse with the item as the new parentObject, so attributeChain
        /// records every (attribute, id) pair from the component down. All paths keep
        /// parentComponent as component.
        /// </summary>
        private List<AnimatableAnimationTargetPath> GetPathsForDynamicAnimationTarget(EntityComponent parentComponent, Entity animatableEntity, object parentObject,
            MemberInfo memberInfo, DynamicListAnimationTargetAttribute dynamicListAnimationTargetAttribute,
            IEnumerable<(DynamicListAnimationTargetAttribute, string)> attributeChain)
        {
            List<AnimatableAnimationTargetPath> paths = new List<AnimatableAnimationTargetPath>();

            // A null member value skips the loop and yields an empty list.
            object systemInstance = ReflectionHelper.GetValue(memberInfo, parentObject);

            if (systemInstance != null)
            {
                IEnumerable enumerator = systemInstance as IEnumerable;
                // Built lazily on the first non-dynamic target and then shared by every path
                // created in this call, since all items belong to animatableEntity.
                List<Entity> entities = null;

                foreach (object itemInstance in enumerator)
                {
                    if (itemInstance != null)
                    {
                        // Only the first member named propertyID is used. A missing member throws,
                        // which ends the whole expansion rather than skipping the item.
                        MemberInfo[] memberInfos = itemInstance.GetType().GetMember(dynamicListAnimationTargetAttribute.propertyID);

                        if (memberInfos == null || memberInfos.Length == 0)
                            throw new Exception($"AnimatableComponent.GetPathsForDynamicAnimationTarget a propertyID member cannot be found in '{itemInstance}:{itemInstance.GetType()}' for '{dynamicListAnimationTargetAttribute.propertyID}'.");

                        object propertyValue = ReflectionHelper.GetValue(memberInfos[0], itemInstance);

                        // Items whose id is null or whose ToString is empty are skipped with a
                        // warning. ResolveDynamicAnimationTargetPath skips the same items, so
                        // enumerated paths and string-resolved paths agree on which items can be
                        // addressed.
                        if (propertyValue == null || propertyValue.ToString().Length == 0)
                        {
                            _logger.Warning($"AnimatableComponent.GetPathsForDynamicAnimationTarget propertyID is null or empty '{propertyValue?.ToString() ?? "<NULL>"}' and cannot be used in '{itemInstance}:{itemInstance.GetType()}' for '{dynamicListAnimationTargetAttribute.propertyID}'.");
                        }
                        else
                        {
                            // Each item gets a fresh copy, so sibling items do not share entries.
                            // For example, a chain [(limbs, "left")] plus an item with id "thumb"
                            // becomes [(limbs, "left"), (fingers, "thumb")] for this item only.
                            List<(DynamicListAnimationTargetAttribute, string)> localAttributeChain = new List<(DynamicListAnimationTargetAttribute, string)>(attributeChain)
                            {
                                (dynamicListAnimationTargetAttribute, propertyValue.ToString())
                            };

                            // Members are scanned on the item's runtime type, so items of
                            // different types in one list can expose different targets.
                            IEnumerable<MemberInfo> curveMemberInfos = ReflectionHelper.GetAllMembersOfAttribute(itemInstance.GetType(), typeof(AnimationTargetAttribute),
                                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                            foreach (MemberInfo curveMemberInfo in curveMemberInfos)
                            {
                                AnimationTargetAttribute att = curveMemberInfo.GetCustomAttribute<AnimationTargetAttribute>();

                                // A nested dynamic list recurses with this item as parentObject
                                // and the extended chain. Its paths are appended in member scan
                                // order, between the paths of neighbouring members.
                                if (att is DynamicListAnimationTargetAttribute ldyAtt)
                                {
                                    paths.AddRange(GetPathsForDynamicAnimationTarget(parentComponent, animatableEntity, itemInstance, curveMemberInfo, ldyAtt, localAttributeChain));
                                }
                                else
                                {
                                    IDeepAccessor propertyAccessor = null;

                                    // Only properties and fields can be accessed; any other member
                                    // type carrying the attribute throws.
                                    if (curveMemberInfo.MemberType == MemberTypes.Property)
                                        propertyAccessor = new PropertyDeepAccessor(itemInstance, (PropertyInfo)curveMemberInfo);
                                    else if (curveMemberInfo.MemberType == MemberTypes.Field)
                                        propertyAccessor = new FieldDeepAccessor(itemInstance, (FieldInfo)curveMemberInfo);
                                    else
                                        throw new Exception($"Unsupported MemberType '{curveMemberInfo.MemberType}'");

                                    if (entities == null)
                                        entities = new List<Entity>(new EntityFromParentToChildEnumerable(entity, animatableEntity));

                                    // Each name in subTargets gives its own path that shares
                                    // propertyAccessor, entities and the chain. A target with
                                    // subTargets x, y and z yields three paths that differ only in
                                    // subProperty.
                                    if (att.hasSubTargets)
                                    {
                                        foreach (string subTargetName in att.subTargets)
                                        {
                                            AnimatableDynamicAnimationTargetPath dynamicPath1 = new AnimatableDynamicAnimationTargetPath()
                                            {
                                                entities = entities,
                                                component = parentComponent,
                                                attribute = att,
                                                dynamicAttributes = localAttributeChain,
                                                property = propertyAccessor,
                                                isScale = propertyAccessor.IsAttributeDefined<ScaleVectorAttribute>(),
                                                preExtrapolateAsDefault = att.preExtrapolateAsDefault,
                                                subProperty = propertyAccessor.GetAccessor(subTargetName)
                                            };
                                            paths.Add(dynamicPath1);
                                        }
                                    }
                                    else
                                    {
                                        AnimatableDynamicAnimationTargetPath dynamicPath2 = new AnimatableDynamicAnimationTargetPath()
                                        {
                                            entities = entities,
                                            component = parentComponent,
                                            attribute = att,
                                            dynamicAttributes = localAttributeChain,
                                            property = propertyAccessor,
                                            isScale = propertyAccessor.IsAttributeDefined<ScaleVectorAttribute>(),
                                            preExtrapolateAsDefault = att.preExtrapolateAsDefault
                                        };
                                        paths.Add(dynamicPath2);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return paths;
        }

        /// <summary>
        /// Generic shorthand for the Type overload; like that overload, it reads only the cache.
        /// </summary>
        public IEnumerable<(MemberInfo, AnimationTargetAttribute)> GetMemberInfosWithAttributes<T>()
        {
            return GetMemberInfosWithAttributes(typeof(T));
        }

        /// <summary>
        /// Returns only what a GetPathsForAnimationTargets call has already cached; a type not
        /// scanned yet yields an empty sequence, not a fresh reflection scan. Reads the dictionary
        /// under _sharedCacheAccessLock.
        /// </summary>
        public IEnumerable<(MemberInfo, AnimationTargetAttribute)> GetMemberInfosWithAttributes(Type type)
        {
            lock (_sharedCacheAccessLock)
            {
                if (!_memberInfoWithAttributeSharedCache.TryGetValue(type, out List<(MemberInfo, AnimationTargetAttribute)> cached))
                    return Enumerable.Empty<(MemberInfo, AnimationTargetAttribute)>();
                // The cached list instance itself is returned, so enumeration by the caller
                // happens outside the lock.
                return cached;
            }
        }

        /// <summary>
        /// Keyed by component type and held per AnimatableComponent instance. Each value is the
        /// list of (member, attribute) pairs found by one reflection scan. Entries are added and
        /// removed only while _sharedCacheAccessLock is held.
        /// </summary>
        [MessagePack.IgnoreMember]
        private readonly Dictionary<Type, List<(MemberInfo, AnimationTargetAttribute)>> _memberInfoWithAttributeSharedCache = new Dictionary<Type, List<(MemberInfo, AnimationTargetAttribute)>>();
        /// <summary>
        /// Guards every access to the member cache. The path cache below is a ConcurrentDictionary
        /// and does not use this lock.
        /// </summary>
        [MessagePack.IgnoreMember]
        private readonly object _sharedCacheAccessLock = new object();

        /// <summary>
        /// Builds paths for every AnimationTargetAttribute member of one component, filling the
        /// per-type member cache first.
        /// </summary>
        public List<AnimatableAnimationTargetPath> GetPathsForAnimationTargets(EntityComponent component)
        {
            List<AnimatableAnimationTargetPath> paths = new List<AnimatableAnimationTargetPath>();

            Entity animatableEntity = component.entity;
            List<Entity> entities = null;
            List<(MemberInfo, AnimationTargetAttribute)> memberInfosWithAttributes;

            lock (_sharedCacheAccessLock)
            {
                // An empty cached list is dropped and the type is scanned again. As a result, a
                // type with no targets is reflected on every call through this overload, while the
                // hierarchy-wide overload keeps empty lists.
                if (_memberInfoWithAttributeSharedCache.ContainsKey(component.GetType()) && _memberInfoWithAttributeSharedCache[component.GetType()].Count == 0)
                    _memberInfoWithAttributeSharedCache.Remove(component.GetType());

                // The scan and the insert happen under one lock, so two threads cannot both add
                // the same type and trigger Dictionary.Add's duplicate-key exception.
                if (!_memberInfoWithAttributeSharedCache.ContainsKey(component.GetType()))
                {
                    List<(MemberInfo, AnimationTargetAttribute)> memberInfoWithAttributesCached = new List<(MemberInfo, AnimationTargetAttribute)>();
                    IEnumerable<MemberInfo> curveMemberInfos = ReflectionHelper.GetAllMembersOfAttribute(component.GetType(), typeof(AnimationTargetAttribute),
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    foreach (MemberInfo curveMemberInfo in curveMemberInfos)
                    {
                        AnimationTargetAttribute att = curveMemberInfo.GetCustomAttribute<AnimationTargetAttribute>();
                        // The attribute is read once here and stored with its member, so later
                        // calls skip GetCustomAttribute.
                        memberInfoWithAttributesCached.Add((curveMemberInfo, att));
                    }

                    _memberInfoWithAttributeSharedCache.Add(component.GetType(), memberInfoWithAttributesCached);
                }

                _memberInfoWithAttributeSharedCache.TryGetValue(component.GetType(), out memberInfosWithAttributes);
            }

            // The list is taken from the dictionary under the lock; a cached list is never changed,
            // so it is read outside the lock.
            if (memberInfosWithAttributes == null)
            {
                _logger.Error(
                    $"AnimatableComponent.GetPathsForAnimationTargets, cache misaligned with {component.GetType()}");
                // This returns null, not an empty list, so callers must handle null. A type with
                // no targets still returns an empty list, because its empty entry is found.
                return null;
            }
            
            foreach ((MemberInfo curveMemberInfo, AnimationTargetAttribute att) in memberInfosWithAttributes)
            {

                if (att is DynamicListAnimationTargetAttribute dyAtt)
                {
                    // Top-level dynamic lists start with an empty chain and use the component as
                    // both the owning component and parentObject.
                    paths.AddRange(GetPathsForDynamicAnimationTarget(component, animatableEntity, component, curveMemberInfo, dyAtt,
                        new List<(DynamicListAnimationTargetAttribute, string)>()));
                }
                else
                {
                    IDeepAccessor propertyAccessor = null;

                    if (curveMemberInfo.MemberType == MemberTypes.Property)
                        propertyAccessor = new PropertyDeepAccessor(component, (PropertyInfo)curveMemberInfo);
                    else if (curveMemberInfo.MemberType == MemberTypes.Field)
                        propertyAccessor = new FieldDeepAccessor(component, (FieldInfo)curveMemberInfo);
                    else
                        throw new Exception($"Unsupported MemberType '{curveMemberInfo.MemberType}'");

                    // Built on the first non-dynamic member and shared by every path from this
                    // component.
                    if (entities == null)
                        entities = new List<Entity>(new EntityFromParentToChildEnumerable(entity, animatableEntity));

                    if (att.hasSubTargets)
                    {
                        foreach (string subTargetName in att.subTargets)
                        {
                            AnimatableAnimationTargetPath path = new AnimatableAnimationTargetPath()
                            {
                                entities = entities,
                                component = component,
                                attribute = att,
                                property = propertyAccessor,
                                isScale = propertyAccessor.IsAttributeDefined<ScaleVectorAttribute>(),
                                preExtrapolateAsDefault = att.preExtrapolateAsDefault,
                                subProperty = propertyAccessor.GetAccessor(subTargetName)
                            };
                            paths.Add(path);
                        }
                    }
                    else
                    {
                        AnimatableAnimationTargetPath path = new AnimatableAnimationTargetPath()
                        {
                            entities = entities,
                            component = component,
                            attribute = att,
                            property = propertyAccessor,
                            isScale = propertyAccessor.IsAttributeDefined<ScaleVectorAttribute>(),
                            preExtrapolateAsDefault = att.preExtrapolateAsDefault
                        };
                        paths.Add(path);
                    }
                }
            }

            return paths;
        }

        /// <summary>
        /// Hierarchy-wide variant covering each component on each entity that
        /// AllEntitiesInHierarchyEnumerable yields from the owner. It runs in two phases. The first
        /// fills the member cache for all component types under a single lock. The second builds
        /// paths, taking the lock again only to fetch each list.
        /// </summary>
        public List<AnimatableAnimationTargetPath> GetPathsForAnimationTargets()
        {
            List<AnimatableAnimationTargetPath> paths = new List<AnimatableAnimationTargetPath>();

            // The hierarchy is copied into a list first, so both phases walk the same entities
            // even if the tree changes between them.
            List<Entity> allEntitiesInHierarchy = new List<Entity>(new AllEntitiesInHierarchyEnumerable(entity));
            lock (_sharedCacheAccessLock)
            {
                foreach (Entity animatableEntity in allEntitiesInHierarchy)
                {
                    foreach (EntityComponent component in animatableEntity.components)
                    {
                        // Unlike the single-component overload, an empty cached list is kept here,
                        // so a type with no targets is scanned at most once through this method.
                        if (!_memberInfoWithAttributeSharedCache.ContainsKey(component.GetType()))
                        {
                            List<(MemberInfo, AnimationTargetAttribute)> memberInfoWithAttributesCached =
                                new List<(MemberInfo, AnimationTargetAttribute)>();
                            IEnumerable<MemberInfo> curveMemberInfos = ReflectionHelper.GetAllMembersOfAttribute(
                                component.GetType(), typeof(AnimationTargetAttribute),
                                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                            foreach (MemberInfo curveMemberInfo in curveMemberInfos)
                            {
                                AnimationTargetAttribute att = curveMemberInfo.GetCustomAttribute<AnimationTargetAttribute>();
                                memberInfoWithAttributesCached.Add((curveMemberInfo, att));
                            }

                            _memberInfoWithAttributeSharedCache.Add(component.GetType(), memberInfoWithAttributesCached);
                        }
                    }
                }
            }

            foreach (Entity animatableEntity in allEntitiesInHierarchy)
            {
                // Reset per entity, because the chain from the owner differs for each entity;
                // within one entity it is shared by the paths of all its components.
                List<Entity> entities = null;

                foreach (EntityComponent component in animatableEntity.components)
                {
                    List<(MemberInfo, AnimationTargetAttribute)> memberInfosWithAttributes;
                    lock (_sharedCacheAccessLock)
                    {
                        _memberInfoWithAttributeSharedCache.TryGetValue(component.GetType(), out memberInfosWithAttributes);
                    }

                    if (memberInfosWithAttributes == null)
                    {
                        _logger.Error(
                            $"AnimatableComponent.GetPathsForAnimationTargets, cache misaligned with {component.GetType()}");
                        // A missing list skips only that component with an error, instead of
                        // returning null for the whole call.
                        continue;
                    }
                    
                    foreach ((MemberInfo curveMemberInfo, AnimationTargetAttribute att) in memberInfosWithAttributes)
                    {

                        if (att is DynamicListAnimationTargetAttribute dyAtt)
                        {
                            // Same expansion as in the single-component overload: dynamic members
                            // start from an empty chain on the component.
                            paths.AddRange(GetPathsForDynamicAnimationTarget(component, animatableEntity, component, curveMemberInfo, dyAtt,
                                new List<(DynamicListAnimationTargetAttribute, string)>()));
                        }
                        else
                        {
                            IDeepAccessor propertyAccessor = null;

                            if (curveMemberInfo.MemberType == MemberTypes.Property)
                                propertyAccessor = new PropertyDeepAccessor(component, (PropertyInfo)curveMemberInfo);
                            else if (curveMemberInfo.MemberType == MemberTypes.Field)
                                propertyAccessor = new FieldDeepAccessor(component, (FieldInfo)curveMemberInfo);
                            else
                                throw new Exception($"Unsupported MemberType '{curveMemberInfo.MemberType}'");

                            if (entities == null)
                                entities = new List<Entity>(new EntityFromParentToChildEnumerable(entity,
                                    animatableEntity));

                            if (att.hasSubTargets)
                            {
                                foreach (string subTargetName in att.subTargets)
                                {
                                    AnimatableAnimationTargetPath path = new AnimatableAnimationTargetPath()
                                    {
                                        entities = entities,
                                        component = component,
                                        attribute = att,
                                        property = propertyAccessor,
                                        isScale = propertyAccessor.IsAttributeDefined<ScaleVectorAttribute>(),
                                        preExtrapolateAsDefault = att.preExtrapolateAsDefault,
                                        subProperty = propertyAccessor.GetAccessor(subTargetName)
                                    };
                                    paths.Add(path);
                                }
                            }
                            else
                            {
                                AnimatableAnimationTargetPath path = new AnimatableAnimationTargetPath()
                                {
                                    entities = entities,
                                    component = component,
                                    attribute = att,
                                    property = propertyAccessor,
                                    isScale = propertyAccessor.IsAttributeDefined<ScaleVectorAttribute>(),
                                    preExtrapolateAsDefault = att.preExtrapolateAsDefault
                                };
                                paths.Add(path);
                            }
                        }
                    }
                }
            }

            return paths;
        }

        #region Dynamic Paths and Custom Properties

        /// <summary>
        /// Maps a full path string to its resolved path, or to null when resolution failed, so
        /// repeated lookups of a bad path skip reflection and logging. Every hierarchy event
        /// handler below clears it.
        /// </summary>
        [MessagePack.IgnoreMember]
        private readonly ConcurrentDictionary<string, AnimatablePath>
            _animatableCacheDictionary = new ConcurrentDictionary<string, AnimatablePath>();

        /// <summary>
        /// Parses a path split on '.'. Zero or more "@", name pairs walk down immediate children,
        /// then "!", type name picks a component, and the first character of the next part chooses
        /// the target kind. For example, "@.Arm.!.PoseComponent.&amp;.pos.x" walks to child Arm,
        /// takes its PoseComponent, and resolves curve tag pos with sub target x.
        /// </summary>
        public AnimatablePath ResolvePath(string path)
        {
            if (!string.IsNullOrEmpty(path))
            {
                // Cache hits include stored nulls, so a path that failed once keeps returning null
                // until an event handler clears the cache.
                if (_animatableCacheDictionary.ContainsKey(path))
                    return _animatableCacheDictionary[path];

                string[] pathParts = path.Split('.');
                int idx = 0;
                List<Entity> entities = new List<Entity>();

                Entity currentEntity = entity;
                // entities collects the entities found along the way but never the owner itself;
                // with no "@" parts it stays empty and the component is taken from the owner.
                while (pathParts[idx][0] == '@')
                {
                    Entity parent = currentEntity;
                    idx++;
                    string entityName = pathParts[idx];
                    // Only immediate children are searched at each step, so a deeper entity needs
                    // one "@", name pair per level.
                    currentEntity = currentEntity.FindImmediateChild(entityName);
                    if (currentEntity == null)
                    {
                        _logger.Warning($"AnimatableComponent.ResolvePath => cannot find child entity with name '{pathParts[idx]}' in path '{path}' in {parent}:{parent.parent}:{parent.childCount}:{pathParts[idx - 1]}");
                        // Failures are cached as null. TryAdd keeps any value that another thread
                        // stored first.
                        _animatableCacheDictionary.TryAdd(path, null);
                        return null;
                    }

                    entities.Add(currentEntity);
                    idx++;
                }
                
                EntityComponent component;
                
                if (pathParts[idx][0] == '!')
                {
                    idx++;
                    string componentName = pathParts[idx];
                    // The component is matched by its short type name, without namespace.
                    component = currentEntity.components.Find(x => x.GetType().Name == componentName);
                    if (component == null)
                    {
                        _logger.Warning($"AnimatableComponent.ResolvePath => cannot find component with name '{componentName}' in path '{path}' in entity '{currentEntity}'");
                        _animatableCacheDictionary.TryAdd(path, null);
                        return null;
                    }

                    idx++;
                }
                else if (pathParts[idx][0] == '?')
                {
                    // The path is not cached here, so it is parsed again on every call until the
                    // prefix changes.
                    return null; // Delayed clip no need to look this up yet.
                }
                else
                {
                    // Any marker other than '!' or '?' after the entity part throws, and the path
                    // is not cached.
                    throw new ArgumentException("Given path does not include a component part '" + path + "'");
                }

                // Each resolver receives idx pointing at this part: '&' means a curve tag, '#' a
                // custom property, '=' a dynamic list chain, and anything else is itself a member
                // name.
                if (pathParts[idx][0] == '&')
                {
                    return ResolveAnimationTargetPath(path, idx, pathParts, component, entities);
                }
                else if (pathParts[idx][0] == '#')
                {
                    return ResolveCustomPropertyPath(path, idx, pathParts, component, entities);
                }
                else if (pathParts[idx][0] == '=')
                {
                    return ResolveDynamicAnimationTargetPath(path, idx, pathParts, component, entities);
                }
                else
                {
                    return ResolvePropertyTargetPath(path, idx, pathParts, component, entities);
                }
            }

            _animatableCacheDictionary.TryAdd(path, null);
            return null;
        }

        /// <summary>
        /// Expects idx on the '&amp;' marker. The next part is the curve tag, and at most one more
        /// part names a sub target. "&amp;.pos" gives a whole-value path, "&amp;.pos.x" narrows to
        /// x, and "&amp;.pos.x.y" throws ArgumentException.
        /// </summary>
        private AnimatablePath ResolveAnimationTargetPath(string path, int idx, string[] pathParts, EntityComponent component, List<Entity> entities)
        {
            IDeepAccessor animatedPropertyAccessor = null;
            IDeepAccessor scalarPropertyAccessor = null;

            idx++;
            string animationTargetID = pathParts[idx];

            idx++;
            bool hasSubTarget = idx < pathParts.Length;

            MemberInfo memberInfo = null;
            AnimationTargetAttribute animationTargetAttribute = null;
            ScaleVectorAttribute scaleVector = null;

            // FindMemberOfAttribute is matched on curveTag. When no member has the tag, memberInfo
            // is null and the path is cached as null.
            memberInfo = ReflectionHelper.FindMemberOfAttribute<AnimationTargetAttribute>(component.GetType(), attr => { return attr.curveTag == animationTargetID; },
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (memberInfo == null)
            {
                _logger.Warning("AnimatableComponent.ResolvePath => cannot find AnimationTargetAttribute with tag '" + animationTargetID + "'");
                _animatableCacheDictionary.TryAdd(path, null);
                return null;
            }
            animationTargetAttribute = memberInfo.GetCustomAttribute<AnimationTargetAttribute>();
            // isScale is taken from ScaleVectorAttribute on the member itself, read directly
            // rather than through the accessor as the GetPath methods do.
            scaleVector = memberInfo.GetCustomAttribute<ScaleVectorAttribute>();

            if (memberInfo.MemberType == MemberTypes.Property)
                animatedPropertyAccessor = new PropertyDeepAccessor(component, (PropertyInfo)memberInfo);
            else if (memberInfo.MemberType == MemberTypes.Field)
                animatedPropertyAccessor = new FieldDeepAccessor(component, (FieldInfo)memberInfo);
            else
                throw new Exception($"Unsupported MemberType '{memberInfo.MemberType}'");

            // A sub-target name the accessor cannot supply is cached as null. An extra trailing
            // part throws instead and is not cached.
            if (hasSubTarget)
            {
                scalarPropertyAccessor = animatedPropertyAccessor.GetAccessor(pathParts[idx]);
                if (scalarPropertyAccessor == null)
                {
                    _logger.Warning("AnimatableComponent.ResolvePath => cannot find sub-accessor with name '" + pathParts[idx] + "'");
                    _animatableCacheDictionary.TryAdd(path, null);
                    return null;
                }

                if (idx + 1 < pathParts.Length)
                    throw new ArgumentException("Given path does not follow expected format '" + path + "'.");
            }
            
            if (animatedPropertyAccessor != null)
            {
                AnimatableAnimationTargetPath animationTargetPath = new AnimatableAnimationTargetPath()
                {
                    entities = entities,
                    component = component,
                    property = animatedPropertyAccessor,
                    subProperty = scalarPropertyAccessor,
                    attribute = animationTargetAttribute,
                    isScale = scaleVector != null,
                    preExtrapolateAsDefault = animationTargetAttribute.preExtrapolateAsDefault
                };
                // Only the first successful result per path string is kept. A concurrent resolve
                // of the same path may build and return its own object.
                _animatableCacheDictionary.TryAdd(path, animationTargetPath);
                return animationTargetPath;
            }

            _logger.Warning("AnimatableComponent.ResolvePath => cannot find AnimationTargetAttribute with tag '" + animationTargetID + "'");
            _animatableCacheDictionary.TryAdd(path, null);
            return null;
        }

        /// <summary>
        /// Expects idx on '#'; the next part names a custom property on a component implementing
        /// IHaveCustomProperties, and the path wraps an accessor on that property object's value
        /// member. A component without custom properties, or a null accessor, is cached as null.
        /// Parts after the property name are not read.
        /// </summary>
        private AnimatablePath ResolveCustomPropertyPath(string path, int idx, string[] pathParts, EntityComponent component, List<Entity> entities)
        {
            idx++;
            if (component is IHaveCustomProperties hasCustomProperties)
            {
                string propertyName = pathParts[idx];
                IDeepAccessor accessor = DeepAccessorFactory.Create(hasCustomProperties.GetPropertyByName(propertyName), "value");
                if (accessor != null)
                {
                    AnimatableCustomPropertyPath animatableCustomPropertyPath =
                        new AnimatableCustomPropertyPath(entities, component, accessor, propertyName);
                    _animatableCacheDictionary.TryAdd(path, animatableCustomPropertyPath);
                    return animatableCustomPropertyPath;
                }
            }

            _animatableCacheDictionary.TryAdd(path, null);
            return null;
        }

        /// <summary>
        /// Walks groups of "=", curve tag, "+", id. Each group finds the
        /// DynamicListAnimationTargetAttribute member with that tag on the current object, picks
        /// the item whose propertyID value, as a string, equals id, and makes that item the current
        /// object. The remaining parts then name a curve tag on the innermost item and an optional
        /// sub target.
        /// </summary>
        private AnimatablePath ResolveDynamicAnimationTargetPath(string path, int idx, string[] pathParts, EntityComponent component, List<Entity> entities)
        {
            List<(DynamicListAnimationTargetAttribute, string)> attributeChain = new List<(DynamicListAnimationTargetAttribute, string)>();

            object parentObject = component;
            
            while (pathParts[idx][0] == '=')
            {
                idx++;
                string curveTag = pathParts[idx];

                idx++;
                // The id must follow a '+' marker; any other part here throws ArgumentException.
                if (pathParts[idx][0] != '+')
                    throw new ArgumentException("Given path does not follow expected format '" + path + "'.");
                idx++;
                string dynamicTargetId = pathParts[idx];

                // The lookup uses the current object's runtime type, which for every group after
                // the first is an item type rather than the component type.
                MemberInfo dynamicContainerMemberInfo = ReflectionHelper.FindMemberOfAttribute<DynamicListAnimationTargetAttribute>(parentObject.GetType(), attr => { return attr.curveTag == curveTag; },
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (dynamicContainerMemberInfo == null)
                {
                    _logger.Warning("AnimatableComponent.ResolvePath => cannot find DynamicListAnimationTargetAttribute with tag '" + curveTag + "'");
                    _animatableCacheDictionary.TryAdd(path, null);
                    return null;
                }

                DynamicListAnimationTargetAttribute dynamicAt = dynamicContainerMemberInfo.GetCustomAttribute<DynamicListAnimationTargetAttribute>();

                IEnumerable enumerator = ReflectionHelper.GetValue(dynamicContainerMemberInfo, parentObject) as IEnumerable;

                bool foundDynamicInstance = false;
                foreach (object itemInstance in enumerator)
                {
                    if (itemInstance != null)
                    {
                        MemberInfo[] memberInfos = itemInstance.GetType().GetMember(dynamicAt.propertyID);

                        if (memberInfos == null || memberInfos.Length == 0)
                            throw new Exception($"AnimatableComponent.ResolvePath a propertyID member cannot be found in '{itemInstance}:{itemInstance.GetType()}' for '{dynamicAt.propertyID}'.");
                        
                        object propertyValue = ReflectionHelper.GetValue(memberInfos[0], itemInstance);

                        if (propertyValue == null || propertyValue.ToString().Length == 0)
                        {
                            _logger.Warning($"AnimatableComponent.ResolvePath propertyID is null or empty '{dynamicTargetId ?? "<NULL>"}' and cannot be used in '{itemInstance}:{itemInstance.GetType()}' for '{dynamicAt.propertyID}'.");
                        }
                        else if (propertyValue.ToString() == dynamicTargetId)
                        {
                            parentObject = itemInstance;
                            foundDynamicInstance = true;
                            break;
                        }
                    }
                }

                if (!foundDynamicInstance)
                {
                    _logger.Warning("AnimatableComponent.ResolvePath => cannot find dynamicTarget with propertyID '" + dynamicTargetId + "' in path '" + path + "'.");
                    // Unlike the other failures, this one is not cached, so the list is searched
                    // again on the next call and an item added later can still be found.
                    return null;
                }

                // The chain records (attribute, id) pairs in path order, outermost list first.
                attributeChain.Add((dynamicAt, dynamicTargetId));
                idx++;
            }

            IDeepAccessor animatedPropertyAccessor = null;
            IDeepAccessor scalarPropertyAccessor = null;
                
            // Steps past the part that ended the dynamic groups without checking its character.
            // For example, "=.limbs.+.left.&.pos.x" leaves "&" there, so "pos" becomes the curve
            // tag and "x" the sub target.
            idx++;
            string animationTargetID = pathParts[idx];

            idx++;
            bool hasSubTarget = idx < pathParts.Length;
            
            MemberInfo memberInfo = null;
            AnimationTargetAttribute animationTargetAttribute = null;
            ScaleVectorAttribute scaleVector = null;

            memberInfo = ReflectionHelper.FindMemberOfAttribute<AnimationTargetAttribute>(parentObject.GetType(), attr => { return attr.curveTag == animationTargetID; },
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (memberInfo == null)
            {
                _logger.Warning("AnimatableComponent.ResolvePath => cannot find AnimationTargetAttribute with tag '" + animationTargetID + "'");
                _animatableCacheDictionary.TryAdd(path, null);
                return null;
            }
            animationTargetAttribute = memberInfo.GetCustomAttribute<AnimationTargetAttribute>();
            scaleVector = memberInfo.GetCustomAttribute<ScaleVectorAttribute>();

            // The accessor is bound to the item instance found above, not to the component. The
            // cached path keeps pointing at that instance until one of the event handlers clears
            // the cache.
            if (memberInfo.MemberType == MemberTypes.Property)
                animatedPropertyAccessor = new PropertyDeepAccessor(parentObject, (PropertyInfo)memberInfo);
            else if (memberInfo.MemberType == MemberTypes.Field)
                animatedPropertyAccessor = new FieldDeepAccessor(parentObject, (FieldInfo)memberInfo);
            else
                throw new Exception($"Unsupported MemberType '{memberInfo.MemberType}'");

            if (hasSubTarget)
            {
                scalarPropertyAccessor = animatedPropertyAccessor.GetAccessor(pathParts[idx]);
                if (scalarPropertyAccessor == null)
                {
                    _logger.Warning("AnimatableComponent.ResolvePath => cannot find sub-accessor with name '" + pathParts[idx] + "'");
                    _animatableCacheDictionary.TryAdd(path, null);
                    return null;
                }

                if (idx + 1 < pathParts.Length)
                    throw new ArgumentException("Given path does not follow expected format '" + path + "'.");
            }
            
            if (animatedPropertyAccessor != null)
            {
                // component stays the top-level component while property lives on the innermost
                // item. dynamicAttributes carries the chain that identifies that item.
                AnimatableDynamicAnimationTargetPath dynamicAnimationTargetPath = new AnimatableDynamicAnimationTargetPath()
                {
                    entities = entities,
                    component = component,
                    property = animatedPropertyAccessor,
                    subProperty = scalarPropertyAccessor,
                    attribute = animationTargetAttribute,
                    dynamicAttributes = attributeChain,
                    isScale = scaleVector != null,
                    preExtrapolateAsDefault = animationTargetAttribute.preExtrapolateAsDefault
                };
                _animatableCacheDictionary.TryAdd(path, dynamicAnimationTargetPath);
                return dynamicAnimationTargetPath;
            }

            _logger.Warning("AnimatableComponent.ResolvePath => cannot find AnimationTargetAttribute with tag '" + animationTargetID + "'");
            _animatableCacheDictionary.TryAdd(path, null);
            return null;
        }

        /// <summary>
        /// Expects idx on a member name of the component itself, followed by at most one
        /// sub-property part. The member need not carry AnimationTargetAttribute.
        /// </summary>
        private AnimatablePath ResolvePropertyTargetPath(string path, int idx, string[] pathParts, EntityComponent component, List<Entity> entities)
        {
            string propertyName = pathParts[idx];
            IDeepAccessor accessor = DeepAccessorFactory.Create(component, propertyName);
            if (accessor != null)
            {
                AnimationTargetAttribute animationTargetAttribute = accessor.GetCustomAttribute<AnimationTargetAttribute>();

                AnimatablePropertyPath animatablePropertyPath = new AnimatablePropertyPath()
                {
                    entities = entities,
                    component = component,
                    property = accessor,
                    isScale = accessor.IsAttributeDefined<ScaleVectorAttribute>(),
                    preExtrapolateAsDefault = animationTargetAttribute?.preExtrapolateAsDefault ?? false
                };

                // A sub-property that cannot be found is cached as null; two or more parts after
                // the member name throw.
                idx++;
                if (idx < pathParts.Length)
                {
                    IDeepAccessor subPropertyAccessor = accessor.GetAccessor(pathParts[idx]);
                    if (subPropertyAccessor == null)
                    {
                        _logger.Warning("AnimatableComponent.ResolvePath => cannot find sub-accessor with name '" + pathParts[idx] + "'");
                        _animatableCacheDictionary.TryAdd(path, null);
                        return null;
                    }

                    if (idx + 1 < pathParts.Length)
                        throw new ArgumentException("Given path does not follow expected format '" + path + "'.");

                    animatablePropertyPath.subProperty = subPropertyAccessor;
                }
                _animatableCacheDictionary.TryAdd(path, animatablePropertyPath);
                return animatablePropertyPath;
            }

            _logger.Warning("AnimatableComponent.ResolvePath => cannot find accessor with name '" + propertyName + "'");
            _animatableCacheDictionary.TryAdd(path, null);
            return null;
        }

        #endregion

        #region ComponentPath

        /// <summary>
        /// Encodes the entity chain from the owner to the component's entity, together with the
        /// component's type, through AnimatablePath.BuildPathForComponent.
        /// </summary>
        public string GetPathForComponent(EntityComponent component)
        {
            return AnimatablePath.BuildPathForComponent(
                new List<Entity>(new EntityFromParentToChildEnumerable(entity, component.entity)),
                component.GetType());
        }

        /// <summary>
        /// Static form that takes only a type and no entity chain, so it needs no instance.
        /// </summary>
        public static string GetPathForComponentOfType(Type type)
        {
            return AnimatablePath.BuildPathForComponent(type);
        }

        /// <summary>
        /// Parses the same "@" and "!" prefix as ResolvePath but stops at the component and caches
        /// nothing. A missing entity or component returns null with a warning. A path whose part
        /// after the entities is not '!' throws, and a null or empty path returns null.
        /// </summary>
        public EntityComponent ResolvePathForComponent(string componentpath)
        {
            if (!string.IsNullOrEmpty(componentpath))
            {
                string[] pathParts = componentpath.Split('.');
                int idx = 0;
                List<Entity> entities = new List<Entity>();

                Entity currentEntity = entity;
                while (pathParts[idx][0] == '@')
                {
                    idx++;
                    string entityName = pathParts[idx];
                    // Unlike ResolvePath, failures here are not cached, so every call walks the
                    // tree again.
                    currentEntity = currentEntity.FindImmediateChild(entityName);
                    if (currentEntity == null)
                    {
                        _logger.Warning("AnimatableComponent.ResolvePathForComponent => cannot find child entity with name '" + entityName + "' in path '" + componentpath + "' in " + entity.name);
                        return null;
                    }

                    entities.Add(currentEntity);
                    idx++;
                }

                if (pathParts[idx][0] == '!')
                {
                    idx++;
                    string componentName = pathParts[idx];
                    // The component is matched by its short type name again, and the match is
                    // returned as is.
                    EntityComponent component = currentEntity.components.Find(x => x.GetType().Name == componentName);
                    if (component == null)
                    {
                        _logger.Warning("AnimatableComponent.ResolvePathForComponent => cannot find component with name '" + componentName + "'");
                        return null;
                    }

                    return component;
                }

                throw new ArgumentException("Given component path does not lead to a component '" + componentpath + "'");
            }

            return null;
        }

        #endregion

        #endregion

        #region Entity Events

        /// <summary>
        /// The state is stored before PropagateVisibilityChangeToChildren runs, so anything that
        /// call reads already sees the new value.
        /// </summary>
        public void SetEntityVisibilityState(EntityVisibilityState state)
        {
            entityVisibilityState = state;
            entity.PropagateVisibilityChangeToChildren();
        }

        /// <summary>
        /// Only stores the state; unlike the entity visibility setter, no propagation follows.
        /// </summary>
        public void SetHumanoidMeshVisibilityState(MeshVisibilityState state)
        {
            HumanoidMeshVisibilityState = state;
        }

        /// <summary>
        /// Newly added subtrees are subscribed recursively. The handler also subscribes
        /// onItemAdded, so each added entity gets the same hooks as the original hierarchy. The cache
        /// is cleared, because paths cached as null may now lead through the added subtree.
        /// </summary>
        private void OnChildEntityAdded(object eventObject, Entity childEntity)
        {
            // C# events keep duplicate handlers, so running this twice for the same entity makes
            // each hook fire twice. Each OnChildEntityRemoved call takes away one copy.
            AllEntitiesInHierarchyEnumerable
                entitiesEnumerable = new AllEntitiesInHierarchyEnumerable(childEntity);

            foreach (Entity entityEnumeratedEntity in entitiesEnumerable)
            {
                entityEnumeratedEntity.onEntityRenamed += OnEntityNameChanged;
                entityEnumeratedEntity.children.onItemRemoved += OnChildEntityRemoved;
                entityEnumeratedEntity.components.onItemRemoved += OnEntityComponentListChanged;
                entityEnumeratedEntity.components.onItemAdded += OnEntityComponentListChanged;
                entityEnumeratedEntity.children.onItemAdded += OnChildEntityAdded;
            }

            _animatableCacheDictionary.Clear();
        }

        /// <summary>
        /// Any component added to or removed from a subscribed entity clears every cached path,
        /// including cached nulls that the change may now satisfy.
        /// </summary>
        private void OnEntityComponentListChanged(object sender, EntityComponent e)
        {
            _animatableCacheDictionary.Clear();
        }

        /// <summary>
        /// Unhooks every entity in the removed subtree, so it no longer clears this cache, then
        /// clears the cache because cached paths may lead through the removed entities.
        /// </summary>
        private void OnChildEntityRemoved(object eventObject, Entity childEntity)
        {
            AllEntitiesInHierarchyEnumerable entitiesEnumerable = new AllEntitiesInHierarchyEnumerable(childEntity);

            foreach (Entity entityEnumeratedEntity in entitiesEnumerable)
            {
                entityEnumeratedEntity.onEntityRenamed -= OnEntityNameChanged;
                entityEnumeratedEntity.children.onItemRemoved -= OnChildEntityRemoved;
                entityEnumeratedEntity.components.onItemRemoved -= OnEntityComponentListChanged;
                entityEnumeratedEntity.components.onItemAdded -= OnEntityComponentListChanged;
                entityEnumeratedEntity.children.onItemAdded -= OnChildEntityAdded;
            }

            _animatableCacheDictionary.Clear();
        }

        /// <summary>
        /// Entity names appear in every "@" segment of a path, so a rename clears the whole cache
        /// rather than rewriting keys.
        /// </summary>
        private void OnEntityNameChanged(object sender, string s)
        {
            _animatableCacheDictionary.Clear();
        }

        public void Dispose()
        {
            // Unhooks the owner and its current hierarchy by treating the owner as a removed
            // child, which also clears the path cache.
            OnChildEntityRemoved(null, entity);
        }

        /// <summary>
        /// Inspects the clip that the world reports as active for this component, and only when it
        /// is an IActorClip. Layers are searched in GetLayers order. The first layer whose action
        /// has a constraint of constraintType makes the method return true, with isActive copied
        /// from that constraint's isConstraintActive. actorClip is set whenever the clip is an
        /// IActorClip, even when false is returned.
        /// </summary>
        public bool TryGetConstraintActive(Type constraintType, out IActorClip actorClip, out bool isActive)
        {
            // isActive stays false on every false return; actorClip stays null only when no
            // IActorClip was found.
            isActive = false;
            actorClip = null;

            // entity.world is cast with as to World to reach TryGetActiveClipForMainTarget,
            // passing this component as the main target.
            if ((entity.world as World).TryGetActiveClipForMainTarget(this, out var clip))
            {
                if (clip is IActorClip ac)
                {
                    actorClip = ac;
                    foreach (BaseLayer layerFound in clip.GetLayers())
                    {
                        BaseConstraint found = layerFound.action.baseConstraints.GetConstraintByType(constraintType);
                        if (found != null)
                        {
                            isActive = found.isConstraintActive;
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        #endregion
    }
}

/*
 * Builds trees of exposed-detail wrappers around components, clips, clip groups and actions by
 * reflecting over members marked with ExposedPropertyAttribute. It also builds the
 * separator-joined target paths that address one such member. The GetProperties overloads create
 * the root wrapper first and then call GetExposedDetails, which walks every attributed member,
 * picks a detail kind in a fixed order and recurses through GetListItem and the
 * PopulateExposedEventList overloads, so class, event-list and array members come back with their
 * children. The GetProperty overloads follow one path of names instead, building only the details
 * on that path through GetDirectExposedDetailForMember and GetListItemDirect. Both routes hand the
 * same root wrapper to every detail they create, and each container to its children as their
 * parent.
 */
using Entities.Abstractions.Generics;
using Entities.Animation;
using Entities.Animation.ClipPlayer;
using Entities.Animation.Actions;
using Entities.Components;
using Entities.Components.Reference;
using Entities.ExposedDetails.DetailContainers;
using Entities.Helper;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SDK = EntityTypes;
using EntityTypes.ExposedDetails.Attributes;
using Entities.ExposedDetails.RootContainers;
using Entities.Connection;
using Entities.Abstractions.Helper;
using Serilog;
using Entities.Persistence;
using System.Reflection;

namespace Entities.ExposedDetails
{
    /// <summary>
    /// Holds no state except the shared logger. Each GetProperties or GetProperty call creates a
    /// new root wrapper and new details, so two calls for the same element give two separate detail
    /// trees.
    /// </summary>
    public static class ExposedPropertyFactory
    {
        /// <summary>
        /// Logger scoped to this factory type. GetExposedDetails and GetListItem report skipped
        /// dictionaries as warnings and unsupported member types as errors through it, where the
        /// path-lookup builders throw instead.
        /// </summary>
        public static readonly ILogger _logger = Logger.GetLogger().ForContext(typeof(ExposedPropertyFactory));

        /// <summary>
        /// Gets the properties for a specific Component.
        /// They are returned in the ExposedComponent wrapper and have unique target paths according for all possible access points.
        /// </summary>
        public static ExposedComponent GetProperties(EntityComponent component, World world)
        {
            // The null check runs before the wrapper is built, so a null component never reaches
            // the ExposedComponent constructor.
            if (component == null)
                throw new ArgumentNullException("component");

            // The root wrapper has to exist before the details, because every detail produced
            // below receives it as its rootDetail. Top-level details get a null parent.
            ExposedComponent exposedComponent = new ExposedComponent(world, component);
            // Collects every attributed member of the component and recurses into class,
            // event-list and array members, so the returned wrapper holds the complete tree rather
            // than a single path.
            exposedComponent.exposedDetails = GetExposedDetails(component, exposedComponent);
            return exposedComponent;
        }

        /// <summary>
        /// Gets the properties for a specific BaseClip object.
        /// The BaseClip is returned in the ExposedClip wrapper and have unique target paths according for all possible access points.
        /// </summary>
        public static ExposedClip GetProperties(BaseClip clip, World world)
        {
            if (clip == null)
                throw new ArgumentNullException("clip");

            // Same order as the component overload: the wrapper is created first, then the details
            // that point back to it.
            ExposedClip exposedClip = new ExposedClip(world, clip);
            exposedClip.exposedDetails = GetExposedDetails(clip, exposedClip);
            return exposedClip;
        }

        /// <summary>
        /// Gets the properties for a specific Group object.
        /// The Group is returned in the ExposedClipGroup wrapper and have unique target paths according for all possible access points.
        /// </summary>
        public static ExposedClipGroup GetProperties(ClipGroup clipGroup, World world)
        {
            if (clipGroup == null)
                throw new ArgumentNullException("clipGroup");

            ExposedClipGroup exposedClipGroup = new ExposedClipGroup(world, clipGroup);
            exposedClipGroup.exposedDetails = GetExposedDetails(clipGroup, exposedClipGroup);
            return exposedClipGroup;
        }

        /// <summary>
        /// Builds the full detail tree for an action. It rejects a null action, creates the
        /// ExposedAction root and fills its exposedDetails from every ExposedPropertyAttribute
        /// member of the action's runtime type.
        /// </summary>
        public static ExposedAction GetProperties(BaseAction action, World world)
        {
            if (action == null)
                throw new ArgumentNullException("action");

            ExposedAction exposedAction = new ExposedAction(world, action);
            exposedAction.exposedDetails = GetExposedDetails(action, exposedAction);
            return exposedAction;
        }

        /// <summary>
        /// Gets a single property in a Component.
        /// </summary>
        public static DetailType GetProperty<DetailType>(EntityComponent component, World world, object[] names) where DetailType : BaseExposedDetail
        {
            ExposedComponent exposedComponent = new ExposedComponent(world, component);
            // Starts the path walk at position 0 with no parent container. The result is the
            // detail for the last name in the path, or null when a member name along the path
            // matches no attributed member.
            BaseExposedDetail exposedProperty = GetProperty(component, exposedComponent, null, 0, names);
            // The root's detail list holds just the resolved leaf, without the intermediate
            // containers the walk passed through.
            exposedComponent.exposedDetails = new List<BaseExposedDetail>() { exposedProperty };

            // This is a direct cast: asking for a DetailType the leaf is not throws
            // InvalidCastException, while a null leaf comes back as null.
            return (DetailType)exposedProperty;
        }

        /// <summary>
        /// Gets a single property in a Component.
        /// </summary>
        public static DetailType GetProperty<DetailType>(EntityComponent component, World world, string names) where DetailType : BaseExposedDetail
        {
            // Splitting turns every segment into a string, so list positions arrive as text such
            // as "[2]" or "2" and are parsed later by GetIndexFromDirectPropertyName. Member names
            // must match MemberInfo.Name exactly, including case.
            return GetProperty<DetailType>(component, world, names.Split(SerializedPropertyChange.PathSeparatorChar));
        }

        /// <summary>
        /// Gets a single property in a BaseClip.
        /// </summary>
        public static DetailType GetProperty<DetailType>(BaseClip clip, World world, object[] names) where DetailType : BaseExposedDetail
        {
            ExposedClip exposedClip = new ExposedClip(world, clip);
            // Same walk as the component overload, starting from the clip's attributed members.
            BaseExposedDetail exposedProperty = GetProperty(clip, exposedClip, null, 0, names);
            exposedClip.exposedDetails = new List<BaseExposedDetail>() { exposedProperty };

            return (DetailType)exposedProperty;
        }

        /// <summary>
        /// Gets a single property in a BaseClip.
        /// </summary>
        public static DetailType GetProperty<DetailType>(BaseClip clip, World world, string names) where DetailType : BaseExposedDetail
        {
            return GetProperty<DetailType>(clip, world, names.Split(SerializedPropertyChange.PathSeparatorChar));
        }

        /// <summary>
        /// Gets a single property in a Group.
        /// </summary>
        public static DetailType GetProperty<DetailType>(ClipGroup clipGroup, World world, object[] names) where DetailType : BaseExposedDetail
        {
            ExposedClipGroup exposedClipGroup = new ExposedClipGroup(world, clipGroup);
            // Same walk, starting from the clip group's attributed members.
            BaseExposedDetail exposedProperty = GetProperty(clipGroup, exposedClipGroup, null, 0, names);
            exposedClipGroup.exposedDetails = new List<BaseExposedDetail>() { exposedProperty };

            return (DetailType)exposedProperty;
        }

        /// <summary>
        /// Gets a single property in an ClipGroup.
        /// </summary>
        public static DetailType GetProperty<DetailType>(ClipGroup clipGroup, World world, string names) where DetailType : BaseExposedDetail
        {
            return GetProperty<DetailType>(clipGroup, world, names.Split(SerializedPropertyChange.PathSeparatorChar));
        }

        /// <summary>
        /// Single-path lookup for an action. It resolves names from the action's own attributed
        /// members and builds only the details that lie on that path.
        /// </summary>
        public static DetailType GetProperty<DetailType>(BaseAction action, World world, object[] names) where DetailType : BaseExposedDetail
        {
            ExposedAction exposedAction = new ExposedAction(world, action);
            BaseExposedDetail exposedProperty = GetProperty(action, exposedAction, null, 0, names);
            exposedAction.exposedDetails = new List<BaseExposedDetail>() { exposedProperty };

            return (DetailType)exposedProperty;
        }

        public static DetailType GetProperty<DetailType>(BaseAction action, World world, string names) where DetailType : BaseExposedDetail
        {
            // Text variant for actions: the path is split on the separator character, so indices
            // come through as strings.
            return GetProperty<DetailType>(action, world, names.Split(SerializedPropertyChange.PathSeparatorChar));
        }

        /// <summary>
        /// Builds a unique tag for a Component property; this can be set as a target for another property Connection.
        /// </summary>
        /// <param name="entityComponent">The ExposedComponent containing the target property.</param>
        /// <param name="names">The names of the properies, wherever there's:
        ///                                                      a string -> resolves the corresponding property
        ///                                                      and int -> resolves collection list
        /// </param>
        /// <example>instanceCamera.Camera.[0].rotation would be logged in code as 
        /// string pathTarget = ExposedPropertyFactory.BuildUniquePropertyTargetPath(cameraSceneObject.instanceCamera,"Camera",0, "rotation");
        /// </example>
        public static string BuildUniquePropertyTargetPath(EntityComponent entityComponent, params object[] names)
        {
            // Component paths are keyed by the component's guid under the EntityComponentProperty
            // prefix, so the same member names on two components give different paths.
            return BuildUniquePropertyTargetPath(entityComponent.guid, "EntityComponentProperty", names);
        }

        /// <summary>
        /// Builds a unique tag for an IClip property; this can be set as a target for another property Connection.
        /// </summary>
        /// <param name="clip">The ExposedClip containing the target property.</param>
        /// <param name="names">The names of the properies, wherever there's:
        ///                                                      a string -> resolves the corresponding property
        ///                                                      and int -> resolves collection list
        /// </param>
        /// <example>Clip.TransformOffset.ofPosition, ie:
        /// target.AddTransformRotation(0, "TransformOffset", "ofRotation");
        /// </example>
        public static string BuildUniquePropertyTargetPath(IClip clip, params object[] names)
        {
            // Clips use the Guid property of IClip and the TakeProperty prefix. The prefix keeps a
            // clip path distinct from paths of the other element kinds.
            return BuildUniquePropertyTargetPath(clip.Guid, "TakeProperty", names);
        }

        /// <summary>
        /// Builds a unique tag for an ClipGroup property; this can be set as a target for another property Connection.
        /// </summary>
        /// <param name="clipGroup">The ExposedClip containing the target property.</param>
        /// <param name="names">The names of the properies, wherever there's:
        ///                                                      a string -> resolves the corresponding property
        ///                                                      and int -> resolves collection list
        /// </param>
        /// <example>ClipGroup.TransformOffset.ofPosition, ie:
        /// target.AddTransformRotation(0, "TransformOffset", "ofRotation");
        /// </example>
        public static string BuildUniquePropertyTargetPath(ClipGroup clipGroup, params object[] names)
        {
            // Clip groups use the ClipGroupProperty prefix with the group's guid.
            return BuildUniquePropertyTargetPath(clipGroup.guid, "ClipGroupProperty", names);
        }

        public static string BuildUniquePropertyTargetPath(BaseAction action, params object[] names)
        {
            // Actions use the ActionProperty prefix with the action's guid.
            return BuildUniquePropertyTargetPath(action.guid, "ActionProperty", names);
        }

        /// <summary>
        /// Joins the prefix, the guid and the names with the separator character. For names
        /// ("Camera", 0, "rotation") the result is: prefix, separator, guid text, separator,
        /// Camera, separator, [0], separator, rotation. The guid is written through
        /// StringBuilder.Append(object), so its default ToString form appears.
        /// </summary>
        private static string BuildUniquePropertyTargetPath(Guid elementGuid, string prefixTag, params object[] names)
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append(prefixTag).Append(SerializedPropertyChange.PathSeparatorChar);
            stringBuilder.Append(elementGuid).Append(SerializedPropertyChange.PathSeparatorChar);
            // The separator after the guid is always written, so an empty names array leaves the
            // path ending in a separator.
            for (int i = 0; i < names.Length; i++)
            {
                // Only strings and ints add text. A name of any other type writes nothing but
                // still gets a separator after it, which leaves an empty segment.
                if (names[i] is string)
                {
                    stringBuilder.Append((string)names[i]);
                }
                else if (names[i] is int)
                {
                    // Indices are wrapped in brackets, so 3 becomes [3].
                    // GetIndexFromDirectPropertyName strips this form again when a split path is
                    // read back.
                    int index = (int)names[i];
                    stringBuilder.Append('[').Append(index).Append(']');
                }
                // Separators go only between names and never after the last one.
                if (i + 1 < names.Length)
                {
                    stringBuilder.Append(SerializedPropertyChange.PathSeparatorChar);
                }
            }
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Resolves names[index] against the attributed members of the instance's runtime type. It
        /// either returns the matching detail or continues down the path: it calls itself again for
        /// class containers, using the container's current value as the next instance, and calls
        /// the list or array overloads for collections. Each step advances index by one.
        /// </summary>
        private static BaseExposedDetail GetProperty(object instance, BaseExposedRootDetail rootDetail, ExposedContainer parentDetail, int index, object[] names)
        {
            if (instance != null)
            {
                // Members are found by attribute whether public or not, but only instance members
                // are searched, so static members never match.
                IEnumerable<MemberInfo> members = ReflectionHelper.GetAllMembersOfAttribute(instance.GetType(), typeof(ExposedPropertyAttribute), BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                // Member positions expect string names, because the comparison below casts to
                // string. An empty names array throws here on index 0.
                object name = names[index];
                foreach (MemberInfo member in members)
                {
                    // The first member whose name matches wins. If nothing matches, the loop ends
                    // and the method returns null.
                    if (member.Name == (string)name)
                    {
                        // The detail is built without children. The direct builder never populates
                        // collections or class members, so only the steps on the path get
                        // expanded.
                        BaseExposedDetail exposedDetail = GetDirectExposedDetailForMember(member, rootDetail, parentDetail);
                        if (index + 1 < names.Length)
                        {
                            // An event-list container is also passed where an
                            // ExposedArrayContainer is expected, so it would match the array
                            // branch too. It is therefore tested first and routed to its own
                            // overload.
                            if (exposedDetail is ExposedEventListContainer exposedEventListContainer)
                            {
                                return GetProperty(exposedEventListContainer, rootDetail, index + 1, names);
                            }
                            else if (exposedDetail is ExposedClassContainer exposedClassContainer)
                            {
                                // For a class member the walk continues on the member's current
                                // value, read through the container, and this container becomes
                                // the new parent.
                                return GetProperty(exposedClassContainer.GetValue(), rootDetail, exposedClassContainer, index + 1, names);
                            }
                            else if (exposedDetail is ExposedArrayContainer exposedArrayContainer)
                            {
                                return GetProperty(exposedArrayContainer, rootDetail, index + 1, names);
                            }
                            else
                            {
                                // Reached when a basic or reference detail still has names after
                                // it: a path cannot pass through a leaf.
                                throw new Exception($"End of the road but path contains more @{exposedDetail} next name {names[index + 1]}");
                            }
                        }
                        else
                        {
                            // The last name has been consumed, so this detail is the result.
                            return exposedDetail;
                        }
                    }
                }
            }
            // Reached for a null instance, for example a class member whose value is null, or when
            // no member matched.
            return null;
        }

        /// <summary>
        /// Steps into an event list. Here names[index] is a position; the item at that position is
        /// wrapped by GetListItemDirect and recorded in the container's nestedDetails.
        /// </summary>
        private static BaseExposedDetail GetProperty(ExposedEventListContainer instance, BaseExposedRootDetail rootDetail, int index, object[] names)
        {
            if (instance != null)
            {
                // The list is read from the container's current value. The parsed position goes
                // straight to the IEventList indexer, so an out-of-range position is handled by
                // that indexer.
                IEventList values = instance.GetValue() as IEventList;
                int indexResolver = GetIndexFromDirectPropertyName(names[index]);
                BaseExposedDetail exposedDetail = GetListItemDirect(values[indexResolver], indexResolver, rootDetail, instance);
                // Each walk creates its containers fresh and visits each one once, so the
                // container ends up holding only the item that lies on the path.
                instance.nestedDetails.Add(exposedDetail);

                // The same container kinds are followed as at member level. For example, names
                // ("Items", "[1]", "[0]") over a list of lists pass through this overload twice,
                // first for item 1 and then for item 0 inside it.
                if (index + 1 < names.Length)
                {
                    if (exposedDetail is ExposedEventListContainer exposedEventListContainer)
                    {
                        return GetProperty(exposedEventListContainer, rootDetail, index + 1, names);
                    }
                    else if (exposedDetail is ExposedArrayContainer exposedArrayContainer)
                    {
                        return GetProperty(exposedArrayContainer, rootDetail, index + 1, names);
                    }
                    else if (exposedDetail is ExposedClassContainer exposedClassContainer)
                    {
                        return GetProperty(exposedClassContainer.GetValue(), rootDetail, exposedClassContainer, index + 1, names);
                    }
                    else
                    {
                        // A non-container item that still has names after it ends the walk with an
                        // exception.
                        throw new Exception($"End of the road but path contains more.");
                    }
                }
                else
                {
                    return exposedDetail;
                }
            }
            return null;
        }

        /// <summary>
        /// Array counterpart of the event-list step, with the same parsing, recording and
        /// continuation. The item is read with Array.GetValue, which throws
        /// IndexOutOfRangeException for a position outside the array.
        /// </summary>
        private static BaseExposedDetail GetProperty(ExposedArrayContainer instance, BaseExposedRootDetail rootDetail, int index, object[] names)
        {
            if (instance != null)
            {
                Array values = instance.GetValue() as Array;
                int indexResolver = GetIndexFromDirectPropertyName(names[index]);
                BaseExposedDetail exposedDetail = GetListItemDirect(values.GetValue(indexResolver), indexResolver, rootDetail, instance);
                instance.nestedDetails.Add(exposedDetail);

                if (index + 1 < names.Length)
                {
                    // Event lists are tested before arrays for the same reason as in the
                    // member-level walk.
                    if (exposedDetail is ExposedEventListContainer exposedEventListContainer)
                    {
                        return GetProperty(exposedEventListContainer, rootDetail, index + 1, names);
                    }
                    else if (exposedDetail is ExposedArrayContainer exposedArrayContainer)
                    {
                        return GetProperty(exposedArrayContainer, rootDetail, index + 1, names);
                    }
                    else if (exposedDetail is ExposedClassContainer exposedClassContainer)
                    {
                        return GetProperty(exposedClassContainer.GetValue(), rootDetail, exposedClassContainer, index + 1, names);
                    }
                    else
                    {
                        throw new Exception($"End of the road but path contains more.");
                    }
                }
                else
                {
                    return exposedDetail;
                }
            }
            return null;
        }

        /// <summary>
        /// Accepts either a boxed int, which comes from object[] paths, or text, which comes from
        /// split string paths. For example, "[12]" loses its first and last characters and parses
        /// to 12, "7" parses to 7, and the int 4 is unboxed to 4. Non-numeric text makes int.Parse
        /// throw FormatException, and any other boxed type fails the cast.
        /// </summary>
        private static int GetIndexFromDirectPropertyName(object name)
        {
            int indexResolver;
            if (name is string)
            {
                string resolverName = (string)name;
                // Only the opening bracket is checked. The last character is dropped whatever it
                // is.
                if (resolverName.StartsWith("["))
                {
                    indexResolver = int.Parse(resolverName.Substring(1, resolverName.Length - 2));
                }
                else
                {
                    indexResolver = int.Parse(resolverName);
                }
            }
            else
            {
                indexResolver = (int)name;
            }
            return indexResolver;
        }

        /// <summary>
        /// Chooses the detail kind for one member in the same order as GetExposedDetails, but
        /// builds the detail empty. It throws on dictionaries and unsupported types instead of
        /// logging them, so a path that names such a member fails rather than returning null.
        /// </summary>
        private static BaseExposedDetail GetDirectExposedDetailForMember(MemberInfo member, BaseExposedRootDetail rootDetail, ExposedContainer parentDetail)
        {
            // The three exact-type reference checks and the two interface checks come first, so a
            // reference type never reaches the collection or class tests, even if those would also
            // match it.
            if (ReflectionHelper.GetObjectType(member) == typeof(EntityReference))
            {
                return new ExposedEntityReference(member, rootDetail, parentDetail, member.GetCustomAttribute<ExposedPropertyAttribute>());
            }
            else if (ReflectionHelper.GetObjectType(member) == typeof(ClipReference))
            {
                return new ExposedClipReference(member, rootDetail, parentDetail, member.GetCustomAttribute<ExposedPropertyAttribute>());
            }
            else if (ReflectionHelper.GetObjectType(member) == typeof(ClipGroupReference))
            {
                return new ExposedClipGroupReference(member, rootDetail, parentDetail, member.GetCustomAttribute<ExposedPropertyAttribute>());
            }
            else if (typeof(IActionReference).IsAssignableFrom(ReflectionHelper.GetObjectType(member)))
            {
                return new ExposedActionReference(member, rootDetail, parentDetail, member.GetCustomAttribute<ExposedPropertyAttribute>());
            }
            else if (typeof(IComponentReference).IsAssignableFrom(ReflectionHelper.GetObjectType(member)))
            {
                return new ExposedComponentReference(member, rootDetail, parentDetail, member.GetCustomAttribute<ExposedPropertyAttribute>());
            }
            else if (ReflectionHelper.IsCollection(member))
            {
                if (typeof(IEventList).IsAssignableFrom(ReflectionHelper.GetObjectType(member)))
                {
                    // The last constructor argument is false here, while the full-tree builder
                    // passes true.
                    return new ExposedEventListContainer(member, rootDetail, parentDetail, member.GetCustomAttribute<ExposedPropertyAttribute>(), false);
                }
                else if (typeof(IDictionary).IsAssignableFrom(ReflectionHelper.GetObjectType(member)))
                {
                    throw new ArgumentException($"Exposed dictionaries are not yet supported.");
                }
                else if (ReflectionHelper.GetObjectType(member).IsArray)
                {
                    return new ExposedArrayContainer(member, rootDetail, parentDetail, member.GetCustomAttribute<ExposedPropertyAttribute>());
                }
                else
                {
                    throw new ArgumentException($"Unsupported collection type: {member}:{ReflectionHelper.GetObjectType(member)} ");
                }
            }
            else if (ReflectionHelper.IsCustomClass(member) && ReflectionHelper.GetObjectType(member) != typeof(EntityTypes.TimeFrameRate))
            {
                return new ExposedClassContainer(member, rootDetail, parentDetail, member.GetCustomAttribute<ExposedPropertyAttribute>());
            }
            else if (ExposedBasicType.CalculatePropertyType(ReflectionHelper.GetObjectType(member)) != ExposedPropertyType.NONE)
            {
                return new ExposedBasicType(member, rootDetail, parentDetail, member.GetCustomAttribute<ExposedPropertyAttribute>());
            }
            else
            {
                throw new ArgumentException($"Member with name:{member?.Name} and type:{ReflectionHelper.GetObjectType(member)} is not supported by the details framework.");
            }
        }

        /// <summary>
        /// Builds one detail per attributed member of the instance, in the order ReflectionHelper
        /// returns them, and recurses so that nested classes, event lists and arrays come back
        /// populated. A null instance gives an empty list, which is how class members holding null
        /// end up as containers without children. parentDetail is null for top-level members and is
        /// the enclosing class container otherwise.
        /// </summary>
        private static List<BaseExposedDetail> GetExposedDetails(object instance, BaseExposedRootDetail rootDetail, ExposedContainer parentDetail = null)
        {
            List<BaseExposedDetail> exposedDetails = new List<BaseExposedDetail>();
            if (instance != null)
            {
                IEnumerable<MemberInfo> exposedProperties = ReflectionHelper.GetAllMembersOfAttribute(instance.GetType(), typeof(ExposedPropertyAttribute), BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                foreach (MemberInfo member in exposedProperties)
                {
                    if (ReflectionHelper.GetObjectType(member) == typeof(EntityReference))
                    {
                        ExposedEntityReference exposedEntityReference = new ExposedEntityReference(member, rootDetail, parentDetail, member.GetCustomAttribute<ExposedPropertyAttribute>());
                        exposedDetails.Add(exposedEntityReference);
                    }
                    else if (ReflectionHelper.GetObjectType(member) == typeof(ClipReference))
                    {
                        ExposedClipReference exposedClipReference = new ExposedClipReference(member, rootDetail, parentDetail, member.GetCustomAttribute<ExposedPropertyAttribute>());
                        exposedDetails.Add(exposedClipReference);
                    }
                    else if (ReflectionHelper.GetObjectType(member) == typeof(ClipGroupReference))
                    {
                        ExposedClipGroupReference exposedClipGroupReference = new ExposedClipGroupReference(member, rootDetail, parentDetail, member.GetCustomAttribute<ExposedPropertyAttribute>());
                        exposedDetails.Add(exposedClipGroupReference);
                    }
                    else if (typeof(IActionReference).IsAssignableFrom(ReflectionHelper.GetObjectType(member)))
                    {
                        ExposedActionReference exposedActionReference = new ExposedActionReference(member, rootDetail, parentDetail, member.GetCustomAttribute<ExposedPropertyAttribute>());
                        exposedDetails.Add(exposedActionReference);
                    }
                    else if (typeof(IComponentReference).IsAssignableFrom(ReflectionHelper.GetObjectType(member)))
                    {
                        ExposedComponentReference exposedComponentReference = new ExposedComponentReference(member, rootDetail, parentDetail, member.GetCustomAttribute<ExposedPropertyAttribute>());
                        exposedDetails.Add(exposedComponentReference);
                    }
                    else if (ReflectionHelper.IsCollection(member))
                    {
                        if (typeof(IEventList).IsAssignableFrom(ReflectionHelper.GetObjectType(member)))
                        {
                            // Constructed with true and then filled item by item. Overload
                            // resolution picks the event-list version of PopulateExposedEventList
                            // because this variable is typed as the event-list container.
                            ExposedEventListContainer exposedEventList = new ExposedEventListContainer(member, rootDetail, parentDetail, member.GetCustomAttribute<ExposedPropertyAttribute>(), true);
                            PopulateExposedEventList(exposedEventList, ReflectionHelper.GetValue(member, instance), rootDetail);

                            exposedDetails.Add(exposedEventList);
                        }
                        else if (typeof(IDictionary).IsAssignableFrom(ReflectionHelper.GetObjectType(member)))
                        {
                            // Dictionaries are skipped with a warning, so such a member simply has
                            // no detail in the list.
                            _logger.Warning($"Exposed dictionaries are not yet supported.");
                        }
                        else if (ReflectionHelper.GetObjectType(member).IsArray)
                        {
                            ExposedArrayContainer exposedArrayContainer = new ExposedArrayContainer(member, rootDetail, parentDetail, member.GetCustomAttribute<ExposedPropertyAttribute>());
                            // Same population step using the array overload, which reads elements
                            // through Array.GetValue.
                            PopulateExposedEventList(exposedArrayContainer, ReflectionHelper.GetValue(member, instance), rootDetail);
                            exposedDetails.Add(exposedArrayContainer);
                        }
                        else
                        {
                            // Collections that are neither event lists, dictionaries nor arrays
                            // stop the whole build with an exception, whereas other unsupported
                            // members are only logged.
                            throw new ArgumentException("Unsupported collection type");
                        }
                    }
                    else if (ReflectionHelper.IsCustomClass(member) && ReflectionHelper.GetObjectType(member) != typeof(EntityTypes.TimeFrameRate))
                    {
                        ExposedClassContainer exposedClassContainer = new ExposedClassContainer(member, rootDetail, parentDetail, member.GetCustomAttribute<ExposedPropertyAttribute>());
                        // The container is passed as the parent to the recursive call, so the
                        // nested members' details refer to it. The value read here is the member's
                        // current object.
                        exposedClassContainer.nestedDetails.AddRange(GetExposedDetails(ReflectionHelper.GetValue(member, instance), rootDetail, exposedClassContainer));
                        exposedDetails.Add(exposedClassContainer);
                    }
                    else if (ExposedBasicType.CalculatePropertyType(ReflectionHelper.GetObjectType(member)) != ExposedPropertyType.NONE)
                    {
                        ExposedBasicType basicType = new ExposedBasicType(member, rootDetail, parentDetail, member.GetCustomAttribute<ExposedPropertyAttribute>());
                        exposedDetails.Add(basicType);
                    }
                    else
                    {
                        // Unsupported non-collection members are logged and left out, and the
                        // build continues with the next member.
                        _logger.Error($"Member with name:{member?.Name} and type:{ReflectionHelper.GetObjectType(member)} is not supported by the details framework.");
                    }
                }
            }
            return exposedDetails;
        }

        /// <summary>
        /// Wraps a single collection item for the path lookup. The item's runtime type, not the
        /// declared element type, decides the detail kind, and the item's position is handed to the
        /// detail. Nothing is populated, and dictionaries or unsupported types throw.
        /// </summary>
        internal static BaseExposedDetail GetListItemDirect(object item, int index, BaseExposedRootDetail rootDetail, ExposedArrayContainer parentDetail)
        {
            // A null item has no runtime type to inspect, so it becomes a basic detail with a null
            // type.
            if (item is null)
            {
                // Every item detail receives the parent container's listItemFriendlyNameMethod.
                return new ExposedBasicType(index, null, rootDetail, parentDetail, parentDetail.listItemFriendlyNameMethod);
            }
            Type itemType = item.GetType();

            if (itemType == typeof(EntityReference))
            {
                return new ExposedEntityReference(index, itemType, rootDetail, parentDetail, parentDetail.listItemFriendlyNameMethod);
            }
            else if (itemType == typeof(ClipReference))
            {
                return new ExposedClipReference(index, itemType, rootDetail, parentDetail, parentDetail.listItemFriendlyNameMethod);
            }
            else if (itemType == typeof(ClipGroupReference))
            {
                return new ExposedClipGroupReference(index, itemType, rootDetail, parentDetail, parentDetail.listItemFriendlyNameMethod);
            }
            else if (typeof(IActionReference).IsAssignableFrom(itemType))
            {
                return new ExposedActionReference(index, itemType, rootDetail, parentDetail, parentDetail.listItemFriendlyNameMethod);
            }
            else if (typeof(IComponentReference).IsAssignableFrom(itemType))
            {
                return new ExposedComponentReference(index, itemType, rootDetail, parentDetail, parentDetail.listItemFriendlyNameMethod);
            }
            else if (ReflectionHelper.IsCollection(itemType))
            {
                if (typeof(IEventList).IsAssignableFrom(itemType))
                {
                    return new ExposedEventListContainer(index, itemType, rootDetail, parentDetail, parentDetail.listItemFriendlyNameMethod, false);
                }
                else if (typeof(IDictionary).IsAssignableFrom(itemType))
                {
                    throw new ArgumentException($"Exposed dictionaries are not yet supported.");
                }
                else if (itemType.IsArray)
                {
                    return new ExposedArrayContainer(index, itemType, rootDetail, parentDetail, parentDetail.listItemFriendlyNameMethod);
                }
                else
                {
                    throw new ArgumentException("Unsupported collection type");
                }
            }
            else if (ReflectionHelper.IsCustomClass(itemType))
            {
                return new ExposedClassContainer(index, itemType, rootDetail, parentDetail, parentDetail.listItemFriendlyNameMethod);
            }
            else if (ExposedBasicType.CalculatePropertyType(itemType) != ExposedPropertyType.NONE)
            {
                return new ExposedBasicType(index, itemType, rootDetail, parentDetail, parentDetail.listItemFriendlyNameMethod);
            }
            else
            {
                throw new ArgumentException($"Member with index:{index} and type:{itemType} is not supported by the details framework.");
            }
        }
        /// <summary>
        /// Full-tree counterpart of GetListItemDirect, used while populating lists and arrays.
        /// Items that are themselves lists, arrays or classes are filled recursively, so a list of
        /// lists gives a tree as deep as the data. Here dictionaries give null, and unknown types
        /// give a basic detail with a null type after being logged.
        /// </summary>
        internal static BaseExposedDetail GetListItem(object item, int index, BaseExposedRootDetail rootDetail, ExposedArrayContainer parentDetail, Func<object, string> listItemFriendlyNameMethod)
        {
            if (item is null)
            {
                return new ExposedBasicType(index, null, rootDetail, parentDetail, parentDetail.listItemFriendlyNameMethod);
            }
            Type itemType = item.GetType();

            if (itemType == typeof(EntityReference))
            {
                return new ExposedEntityReference(index, itemType, rootDetail, parentDetail, parentDetail.listItemFriendlyNameMethod);
            }
            else if (itemType == typeof(ClipReference))
            {
                return new ExposedClipReference(index, itemType, rootDetail, parentDetail, parentDetail.listItemFriendlyNameMethod);
            }
            else if (itemType == typeof(ClipGroupReference))
            {
                return new ExposedClipGroupReference(index, itemType, rootDetail, parentDetail, parentDetail.listItemFriendlyNameMethod);
            }
            else if (typeof(IActionReference).IsAssignableFrom(itemType))
            {
                return new ExposedActionReference(index, itemType, rootDetail, parentDetail, parentDetail.listItemFriendlyNameMethod);
            }
            else if (typeof(IComponentReference).IsAssignableFrom(itemType))
            {
                return new ExposedComponentReference(index, itemType, rootDetail, parentDetail, parentDetail.listItemFriendlyNameMethod);
            }
            else if (ReflectionHelper.IsCollection(itemType))
            {
                if (typeof(IEventList).IsAssignableFrom(itemType))
                {
                    ExposedEventListContainer exposedEventList = new ExposedEventListContainer(index, itemType, rootDetail, parentDetail, parentDetail.listItemFriendlyNameMethod, true);
                    // Nested event lists go back into population, and the nested container is
                    // created with true, like the member-level one.
                    PopulateExposedEventList(exposedEventList, item, rootDetail);
                    return exposedEventList;
                }
                else if (typeof(IDictionary).IsAssignableFrom(itemType))
                {
                    _logger.Warning($"Exposed dictionaries are not yet supported.");
                    // PopulateExposedEventList adds this null to the parent's nestedDetails as it
                    // is.
                    return null;
                }
                else if (itemType.IsArray)
                {
                    ExposedArrayContainer exposedList = new ExposedArrayContainer(index, itemType, rootDetail, parentDetail, parentDetail.listItemFriendlyNameMethod);
                    PopulateExposedEventList(exposedList, item, rootDetail);
                    return exposedList;
                }
                else
                {
                    throw new ArgumentException("Unsupported collection type");
                }
            }
            else if (ReflectionHelper.IsCustomClass(itemType))
            {
                var exposedClassContainer = new ExposedClassContainer(index, itemType, rootDetail, parentDetail, parentDetail.listItemFriendlyNameMethod);
                // Class items are expanded through GetExposedDetails with the item itself as the
                // instance, so their attributed members become children of this container.
                exposedClassContainer.nestedDetails.AddRange(GetExposedDetails(item, rootDetail, exposedClassContainer));
                return exposedClassContainer;
            }
            else if (ExposedBasicType.CalculatePropertyType(itemType) != ExposedPropertyType.NONE)
            {
                return new ExposedBasicType(index, itemType, rootDetail, parentDetail, parentDetail.listItemFriendlyNameMethod);
            }
            else
            {
                _logger.Error($"Member with index:{index} and type:{itemType} is not supported by the details framework.");
                // The item keeps its slot as a basic detail with a null type, so that entries in
                // nestedDetails stay aligned with item positions.
                return new ExposedBasicType(index, null, rootDetail, parentDetail, parentDetail.listItemFriendlyNameMethod);
            }
        }

        /// <summary>
        /// Appends one detail per list item in list order, so when the container started with no
        /// children, nestedDetails[i] belongs to item i. Every item adds exactly one entry, even
        /// when that entry is null. A null list adds nothing.
        /// </summary>
        private static void PopulateExposedEventList(ExposedEventListContainer exposedEventList, object listValue, BaseExposedRootDetail rootDetail)
        {
            if (listValue != null)
            {
                IEventList items = listValue as IEventList;
                // The count is read through ICollection, so the list object must implement
                // ICollection as well as IEventList.
                for (int i = 0; i < ((ICollection)items).Count; i++)
                {
                    object item = items[i];
                    // The event-list container is handed to GetListItem as the parent, in the slot
                    // typed as ExposedArrayContainer.
                    exposedEventList.nestedDetails.Add(GetListItem(item, i, rootDetail, exposedEventList, exposedEventList.listItemFriendlyNameMethod));
                }
            }
        }

        /// <summary>
        /// Array overload with the same one-entry-per-item contract. Array.GetValue(int) requires a
        /// one-dimensional array.
        /// </summary>
        private static void PopulateExposedEventList(ExposedArrayContainer exposedArrayContainer, object listValue, BaseExposedRootDetail rootDetail)
        {
            if (listValue != null)
            {
                Array items = listValue as Array;
                for (int i = 0; i < items.Length; i++)
                {
                    object item = items.GetValue(i);
                    exposedArrayContainer.nestedDetails.Add(GetListItem(item, i, rootDetail, exposedArrayContainer, exposedArrayContainer.listItemFriendlyNameMethod));
                }
            }
        }
    }
}

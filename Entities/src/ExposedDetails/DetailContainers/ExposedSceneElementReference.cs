/*
 * Lets the editor point a property at a scene element (action, component, clip group, clip or
 * entity) by its Guid. SetValue turns whatever it receives into a Guid, where null becomes
 * Guid.Empty, and hands it to the subclass's SetReference. Each subclass resolves the Guid through
 * rootDetail.world and writes to the reference object that GetValue returns. If the lookup fails,
 * only the id is stored. Action and component references can instead send the result to a setter
 * method named in the attribute.
 */
using Entities.Persistence;
using Entities.Animation.ClipPlayer;
using Entities.Helper;
using Entities.Components;
using Entities.Animation;
using Entities.Animation.Actions;
using Entities.Components.Reference;
using EntityTypes.ExposedDetails.Attributes;
using System;
using System.Reflection;

namespace Entities.ExposedDetails.DetailContainers
{
    /// <summary>
    /// The IHaveGuid constraint is what lets the typed SetValue read element.guid.
    /// </summary>
    public abstract class BaseExposedSceneElementReference<TElementType> : ExposedLeaf where TElementType : IHaveGuid
    {
        protected BaseExposedSceneElementReference(MemberInfo memberInfo, BaseExposedRootDetail rootDetail, ExposedContainer parentDetail, ExposedPropertyAttribute attribute) : base(memberInfo, rootDetail, parentDetail, attribute)
        {
        }

        protected BaseExposedSceneElementReference(int index, Type valueType, BaseExposedRootDetail rootDetail, ExposedContainer parentDetail, Func<object, string> listItemFriendlyNameMethod) : base(index, valueType, rootDetail, parentDetail, listItemFriendlyNameMethod)
        {
        }

        protected abstract void SetReference(Guid guid);

        public override void SetValue(object value)
        {
            // The value is parsed from its string form. A Guid or a Guid string works, while any
            // other text makes the Guid constructor throw a FormatException.
            SetReference(value == null ? Guid.Empty : new Guid(value.ToString()));
        }

        public void SetValue(TElementType element)
        {
            // A null element becomes a null object, which the overload above turns into
            // Guid.Empty, so the reference is cleared.
            SetValue((object)(element == null ? (Guid?)null : element.guid));
        }

        public abstract TElementType GetElement();

        /// <summary>
        /// Narrows the element to a subtype. A null element stays null, but an element of another
        /// subtype throws an InvalidCastException.
        /// </summary>
        public KElementSubType GetElement<KElementSubType>() where KElementSubType : TElementType
        {
            return (KElementSubType)GetElement();
        }

        /// <summary>
        /// Reference details are always editable, whatever the base class would report.
        /// </summary>
        public override bool IsReadOnly()
        {
            return false;
        }
    }

    public class ExposedActionReference : BaseExposedSceneElementReference<BaseAction>
    {
        /// <summary>
        /// Called with the resolved action, which may be null, and with the Guid that was
        /// requested.
        /// </summary>
        public Action<BaseAction, Guid> customSetter { get; protected set; }

        public ExposedActionReference(MemberInfo memberInfo, BaseExposedRootDetail rootDetail, ExposedContainer parentDetail, ExposedPropertyAttribute attribute) : base(memberInfo, rootDetail, parentDetail, attribute)
        {
            propertyType = ExposedPropertyType.ACTION;
            if (attribute.customSetter != null)
            {
                MethodInfo customSetterInfo = memberInfo.DeclaringType.GetMethod(attribute.customSetter);
                // Both arguments are passed to the owner's method in the order action, Guid.
                this.customSetter = (action, guid) => customSetterInfo.Invoke(GetOwner(), new object[] { action, guid });
            }
        }

        public ExposedActionReference(int index, Type valueType, BaseExposedRootDetail rootDetail, ExposedContainer parentDetail, Func<object, string> listItemFriendlyNameMethod) : base(index, valueType, rootDetail, parentDetail, listItemFriendlyNameMethod)
        {
            propertyType = ExposedPropertyType.ACTION;
        }

        protected override void SetReference(Guid guid)
        {
            // With a custom setter the lookup result is passed on even when it is null. The Guid
            // still goes along, so the owner's method can keep the id.
            if (customSetter != null)
            {
                if (guid != Guid.Empty)
                {
                    var targetAction = rootDetail.world.GetLiveActionByID(guid);
                    customSetter(targetAction, guid);
                }
                else
                {
                    customSetter(null, Guid.Empty);
                }
            } else
            {
                // The reference object held by the property is changed in place, not replaced.
                IActionReference actionReference = (IActionReference)GetValue();
                if (guid != Guid.Empty)
                {
                    var targetAction = rootDetail.world.GetLiveActionByID(guid);
                    // A Guid with no live action is kept as an id only. A found action is set
                    // directly.
                    if (targetAction == null)
                    {
                        actionReference.SetActionID(guid);
                    }
                    else
                    {
                        actionReference.SetBaseAction(targetAction);
                    }
                }
                else
                {
                    // Guid.Empty clears the reference.
                    actionReference.SetBaseAction(null);
                }
            }
        }

        public override BaseAction GetElement()
        {
            // The value is cast with "as", so a value that is not an IActionReference gives null
            // and the call on it throws.
            return (GetValue() as IActionReference).GetBaseAction();
        }


    }

    public class ExposedComponentReference : BaseExposedSceneElementReference<EntityComponent>
    {
        /// <summary>
        /// Receives the component found by the world lookup, which may be null, together with the
        /// requested Guid.
        /// </summary>
        public Action<EntityComponent, Guid> customSetter { get; protected set; }

        public ExposedComponentReference(MemberInfo memberInfo, BaseExposedRootDetail rootDetail, ExposedContainer parentDetail, ExposedPropertyAttribute attribute) : base(memberInfo, rootDetail, parentDetail, attribute)
        {
            propertyType = ExposedPropertyType.COMPONENT;

            if (attribute.customSetter != null)
            {
                MethodInfo customSetterInfo = memberInfo.DeclaringType.GetMethod(attribute.customSetter);
                // The method is resolved once here and runs on the owner fetched at call time.
                this.customSetter = (component, guid) => customSetterInfo.Invoke(GetOwner(), new object[] { component, guid });
            }
        }

        public ExposedComponentReference(int index, Type valueType, BaseExposedRootDetail rootDetail, ExposedContainer parentDetail, Func<object, string> listItemFriendlyNameMethod) : base(index, valueType, rootDetail, parentDetail, listItemFriendlyNameMethod)
        {
            propertyType = ExposedPropertyType.COMPONENT;
        }

        protected override void SetReference(Guid guid)
        {
            // Works the same way as the action reference, with the component lookup in place of
            // the action lookup.
            if (customSetter != null)
            {
                if (guid != Guid.Empty)
                {
                    var targetComponent = rootDetail.world.GetComponentByID(guid);
                    customSetter(targetComponent, guid);
                }
                else
                {
                    customSetter(null, Guid.Empty);
                }
            } else
            {
                // The reference object returned by GetValue is changed in place.
                IComponentReference componentReference = (IComponentReference)GetValue();
                if (guid != Guid.Empty)
                {
                    var targetComponent = rootDetail.world.GetComponentByID(guid);
                    // A component not found in the world keeps only its id through
                    // External_UpdateId. A found one is assigned directly.
                    if (targetComponent == null)
                    {
                        componentReference.External_UpdateId(guid);
                    }
                    else
                    {
                        componentReference.BaseComponent = targetComponent;
                    }
                }
                else
                {
                    // Guid.Empty clears the component.
                    componentReference.BaseComponent = null;
                }
            }
          
        }

        public override EntityComponent GetElement()
        {
            return (GetValue() as IComponentReference).BaseComponent;
        }
    }

    /// <summary>
    /// Has no custom setter, so every change goes through the reference object.
    /// </summary>
    public class ExposedClipGroupReference : BaseExposedSceneElementReference<Animation.ClipPlayer.ClipGroup>
    {
        public ExposedClipGroupReference(MemberInfo memberInfo, BaseExposedRootDetail rootDetail, ExposedContainer parentDetail, ExposedPropertyAttribute attribute) : base(memberInfo, rootDetail, parentDetail, attribute)
        {
            propertyType = ExposedPropertyType.CLIP_GROUP;
        }

        public ExposedClipGroupReference(int index, Type valueType, BaseExposedRootDetail rootDetail, ExposedContainer parentDetail, Func<object, string> listItemFriendlyNameMethod) : base(index, valueType, rootDetail, parentDetail, listItemFriendlyNameMethod)
        {
            propertyType = ExposedPropertyType.CLIP_GROUP;
        }

        protected override void SetReference(Guid guid)
        {
            // The value is cast directly, so a value of any other type throws here.
            ClipGroupReference take = (ClipGroupReference)GetValue();

            if (guid != Guid.Empty)
            {
                ClipGroup clipGroup = rootDetail.world.GetClipGroupByID(guid);
                // A found group is set directly. Otherwise only the id is kept, as the comments
                // below explain.
                if (clipGroup != null)
                {
                    //we found the clip.
                    take.SetClipGroup(clipGroup);
                }
                else
                {
                    //not returning null if we fail to locate the clip. this means that the consecutive scene is probably not loaded and the take will be assigned when the animSequence is enabled..
                    take.SetClipGroupID(guid);
                }
            }
            else
            {
                // Guid.Empty clears the group.
                take.SetClipGroup(null);
            }
        }

        public override ClipGroup GetElement()
        {
            return (GetValue() as Animation.ClipGroupReference).clipGroup;
        }
    }

    /// <summary>
    /// Clip references use the TAKE editor kind.
    /// </summary>
    public class ExposedClipReference : BaseExposedSceneElementReference<BaseClip>
    {

        public ExposedClipReference(MemberInfo memberInfo, BaseExposedRootDetail rootDetail, ExposedContainer parentDetail, ExposedPropertyAttribute attribute) : base(memberInfo, rootDetail, parentDetail, attribute)
        {
            propertyType = ExposedPropertyType.TAKE;
        }

        public ExposedClipReference(int index, Type valueType, BaseExposedRootDetail rootDetail, ExposedContainer parentDetail, Func<object, string> listItemFriendlyNameMethod) : base(index, valueType, rootDetail, parentDetail, listItemFriendlyNameMethod)
        {
            propertyType = ExposedPropertyType.TAKE;
        }

        protected override void SetReference(Guid guid)
        {
            // Clips follow the same pattern: set the object if found, keep the id if not, clear on
            // Guid.Empty.
            ClipReference take = (ClipReference)GetValue();

            if (guid != Guid.Empty)
            {
                var clip = rootDetail.world.GetAnimationClipByID(guid);
                if (clip != null)
                {
                    //we found the clip.
                    take.SetTake(clip);
                }
                else
                {
                    //not returning null if we fail to locate the clip. this means that the consecutive scene is probably not loaded and the take will be assigned when the animSequence is enabled..
                    take.SetTakeID(guid);
                }
            }
            else
            {
                take.SetTake(null);
            }
        }

        public override BaseClip GetElement()
        {
            // Reads the clip held by the reference, which may be null if only an id was set.
            return (GetValue() as Animation.ClipReference).clip;
        }

    }

    /// <summary>
    /// Entity references resolve through GetEntityByID in the same way.
    /// </summary>
    public class ExposedEntityReference : BaseExposedSceneElementReference<Entity>
    {
        public ExposedEntityReference(MemberInfo memberInfo, BaseExposedRootDetail rootDetail, ExposedContainer parentDetail, ExposedPropertyAttribute attribute) : base(memberInfo, rootDetail, parentDetail, attribute)
        {
            propertyType = ExposedPropertyType.ENTITY;
        }

        public ExposedEntityReference(int index, Type valueType, BaseExposedRootDetail rootDetail, ExposedContainer parentDetail, Func<object, string> listItemFriendlyNameMethod) : base(index, valueType, rootDetail, parentDetail, listItemFriendlyNameMethod)
        {
            propertyType = ExposedPropertyType.ENTITY;
        }

        protected override void SetReference(Guid guid)
        {
            EntityReference entityReference = (EntityReference)GetValue();

            if (guid != Guid.Empty)
            {
                // A found entity is assigned. A missing one keeps only its id through
                // External_UpdateId.
                Entity entity = rootDetail.world.GetEntityByID(guid);
                if (entity != null)
                {
                    //we found the entity.
                    entityReference.entity = entity;
                }
                else
                {
                    entityReference.External_UpdateId(guid);
                }
            }
            else
            {
                // Guid.Empty clears the entity.
                entityReference.entity = null;
            }
        }

        public override Entity GetElement()
        {
            // Returns the entity held by the reference, which may be null if only an id was
            // stored.
            return (GetValue() as EntityReference).entity;
        }
    }
}

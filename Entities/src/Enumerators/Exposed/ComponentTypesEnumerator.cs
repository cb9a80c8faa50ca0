/*
 * Yields a fixed list of fifteen component types in the order they are written below. No
 * reflection is used, so a component type appears in this sequence only if it is added to the
 * array.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Entities.Animation.Constraints;
using Entities.Components;
using Entities.Components.Animation;
using Entities.Components.Limits;
using Entities.Components.Physics;

namespace Entities.Enumerators.Exposed
{
    public class ComponentTypesEnumerator : IEnumerable<Type>
    {
        /// <summary>
        /// Entry order is the order callers receive. Each enumerator object builds its own array,
        /// covering animation, humanoid, limit, property, relationship, socket, collider and
        /// imported character components.
        /// </summary>
        private readonly Type[] items = new Type[]
        {
            typeof(AnimatableComponent),
            typeof(HumanoidComponent),
            typeof(HumanoidControlRigComponent),
            typeof(RetargetedSkinConfigurationsComponent),
            typeof(NullComponent),
            typeof(RotationLimitComponent),
            typeof(PositionLimitComponent),
            typeof(ScaleLimitComponent),
            typeof(CustomPropertiesComponent),
            typeof(RelationshipsComponent),
            typeof(SocketComponent),
            typeof(CapsuleColliderComponent),
            typeof(SphereColliderComponent),
            typeof(BoxColliderComponent),
            typeof(ImportedCharacterComponent),
        };

        public IEnumerator<Type> GetEnumerator()
        {
            foreach (Type item in items)
                yield return item;
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}

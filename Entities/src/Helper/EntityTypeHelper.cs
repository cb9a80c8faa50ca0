/*
 * Classifies entities by the components on their root and answers related queries about retarget
 * sources and visibility. GetEntityType relies on private component checks. Visibility is read
 * from the AnimatableComponent on the root and pushed down from it to the hierarchy.
 */
using Entities.Animation;
using Entities.Animation.ClipPlayer;
using Entities.Animation.Layers;
using Entities.Components;
using Entities.Components.Animation;
using Entities.Components.LiveInput;
using Entities.Enumerators;
using System.Collections.Generic;

namespace Entities.Helper
{
    public static class EntityTypeHelper
    {
        /// <summary>
        /// Non-root entities return ProperNonRoot at once. Roots are tested in the order actor,
        /// character, unpaired live input, CoilPro, and the first match wins. So a root with an
        /// actor's components and an ImportedCharacterComponent reports Actor, and a root matching
        /// none also falls back to ProperNonRoot.
        /// </summary>
        public static EntityTypes.Enums.EntityType GetEntityType(this Entity entity)
        {
            if (!entity.IsRoot())
            {
                return EntityTypes.Enums.EntityType.ProperNonRoot;
            }

            if (IsActor(entity))
            {
                return EntityTypes.Enums.EntityType.Actor;
            }

            if (IsCharacter(entity))
            {
                return EntityTypes.Enums.EntityType.Character;
            }

            if (IsUnpairedLiveInput(entity))
            {
                return EntityTypes.Enums.EntityType.UnpairedLiveInput;
            }

            if (IsCoilPro(entity))
            {
                return EntityTypes.Enums.EntityType.CoilPro;
            }

            return EntityTypes.Enums.EntityType.ProperNonRoot;
        }

        private static bool IsActor(this Entity entity)
        {
            // Actor and unpaired live input both need a NewtonComponent and are told apart by the
            // ghost check, so no entity satisfies both.
            return entity.TryGetComponent(out NewtonComponent newtonComponent) && !newtonComponent.IsUnpairedLiveInputGhost() && entity.TryGetComponent(out ActorProfileComponent _);
        }

        private static bool IsUnpairedLiveInput(this Entity entity)
        {
            return entity.TryGetComponent(out NewtonComponent newtonComponent) && newtonComponent.IsUnpairedLiveInputGhost();
        }

        private static bool IsCharacter(this Entity entity)
        {
            return entity.TryGetComponent(out ImportedCharacterComponent _);
        }

        private static bool IsCoilPro(this Entity entity)
        {
            return entity.TryGetComponent(out CoilProComponent _);
        }

        /// <summary>
        /// Returns the first entity whose root has a RetargetedSkinSourceComponent targeting the
        /// AnimatableComponent on characterEntity's root. Returns null if no entity matches.
        /// </summary>
        public static Entity GetSourceActor(this Entity characterEntity, IEnumerable<Entity> entities)
        {
            AnimatableComponent targetPerformer = characterEntity.root.GetComponent<AnimatableComponent>();

            foreach (Entity entity in entities)
            {
                if (entity.root.TryGetComponent(out RetargetedSkinSourceComponent skinSourceComponent))
                {
                    if (skinSourceComponent.target.component == targetPerformer)
                    {
                        return entity;
                    }
                }
            }

            return null;
        }

        public static bool IsVisible(this Entity entity)
        {
            return entity.root.TryGetComponent(out AnimatableComponent animatableComponent) && animatableComponent.IsVisible;
        }

        public static void PropagateVisibilityChangeToChildren(this Entity entity)
        {
            // With no AnimatableComponent on the root there is no state to pass on, so nothing is
            // notified. Otherwise each entity in the hierarchy that implements
            // IVisibilityStateHandler receives the root's visibility state.
            if (!entity.root.TryGetComponent(out AnimatableComponent animatableComponent)) return;

            foreach (Entity child in new AllEntitiesInHierarchyEnumerable(entity))
            {
                if (child.TryGetComponentWithInterface(out IVisibilityStateHandler eventFilter))
                    eventFilter.OnEntityVisibilityStateChange(animatableComponent.entityVisibilityState);
            }
        }
    }
}

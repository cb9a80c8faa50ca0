using Entities.Components;
using Entities.Components.Animation;
using Entities.Persistence;
using EntityMathematics;
using EntityTypes.Enums;
using MessagePack;
using System.Runtime.InteropServices;
using EntityType = EntityTypes.Enums.EntityType;

namespace Entities.Helper
{
    public static class RetargetingHelper
    {
        /// <summary>
        /// This method applies to Actors only.
        /// Checks if a <see cref="RetargetedSkinSourceComponent"/> is on the Actor and if the skinsource points to a
        /// entity that is a character.
        /// </summary>
        public static bool IsRetargetedToCharacter(this Entities.Entity actorEntity, out Entities.Entity characterEntity)
        {
            return IsRetargetedToCharacter(actorEntity, out characterEntity, out _);
        }

        /// <summary>
        /// This method applies to Actors only.
        /// Checks if a <see cref="RetargetedSkinSourceComponent"/> is on the Actor and if the skinsource points to a
        /// entity that is a character.
        /// </summary>
        public static bool IsRetargetedToCharacter(this Entities.Entity actorEntity, out Entities.Entity characterEntity, out RetargetedSkinSourceComponent retargetedSkinSourceComponent)
        {
            characterEntity = null;
            retargetedSkinSourceComponent = null;

            // Only actors qualify. Any other entity type returns false with both outputs left
            // null.
            if (actorEntity.GetEntityType() != EntityType.Actor)
            {
                return false;
            }

            if (actorEntity.TryGetComponentInChildren<RetargetedSkinSourceComponent>(out retargetedSkinSourceComponent))
            {
                // A component with no resolved target entity counts as not retargeted, but the
                // component is still returned through the out parameter.
                characterEntity = retargetedSkinSourceComponent.target?.component?.entity;
            }

            return characterEntity != null && retargetedSkinSourceComponent != null;
        }

        /// <summary>
        /// This method applies to Characters only.
        /// <br>Checks if any other actor(except itself) has a <see cref="RetargetedSkinSourceComponent"/> </br>
        /// <br>If so, check if the <see cref="RetargetedSkinSourceComponent"/> component is the parent of the</br>
        /// character entity.
        /// </summary>
        public static bool IsRetargetedToActor(this Entities.Entity characterEntity, out Entities.Entity matchingActor)
        {
            matchingActor = null;

            // The first actor whose retargeting resolves to this character wins, in the order
            // GetActors returns them.
            foreach (var actor in characterEntity.world.GetActors())
            {
                if (IsRetargetedToActor(characterEntity, actor))
                {
                    matchingActor = actor;
                    return true;
                }
            }
            return false;
        }

        public static bool IsRetargetedToActor(this Entities.Entity characterEntity, out NewtonComponent newtonComponent)
        {
            newtonComponent = null;
            // This is true only when a matching actor exists and it carries a NewtonComponent
            // directly.
            return IsRetargetedToActor(characterEntity, out Entities.Entity actorEntity) && actorEntity.TryGetComponent(out newtonComponent);
        }

        public static bool IsRetargetedToActor(this Entities.Entity character, Entities.Entity actor)
        {
            return IsRetargetedToCharacter(actor, out var entity) && entity == character;
        }
    }
}

/*
 * Queries over a world's entities. The helpers filter by component, by the root entity's type and
 * by visibility. They also collect the live input devices in use, and find the actor clip that
 * drives an entity. Devices and actor clips come from the active clip player when there is one;
 * otherwise they come from exposed actors' pairings or the world's live actor clip. Methods
 * returning IEnumerable are lazy and run the query on each enumeration, while the ToList ones
 * return snapshots.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Entities.Animation;
using Entities.Animation.ClipPlayer;
using Entities.Animator;
using Entities.Components;
using Entities.Components.Animation;
using Entities.Components.LiveInput;
using Entities.Persistence;
using Entities.Persistence.IWorld;
using Entities.Volumes;
using EntityTypes.Enums;

namespace Entities.Helper
{
    public static class WorldHelper
    {
        #region EntityProperties

        public static IEnumerable<T> GetAllEntitiesWithComponent<T>(this IWorldOfEntities world) where T : EntityComponent
        {
            return GetAllEntitiesWithComponent<T>(world.Entities);
        }

        public static IEnumerable<T> GetAllEntitiesWithComponent<T>(this IEnumerable<Entity> entities) where T : EntityComponent
        {
            // Yields the T components themselves, not the entities. Each entity is tested with
            // TryGetComponent and then looked up again with GetComponent.
            return entities.Where(x => x.TryGetComponent<T>(out T t)).Select(x => x.GetComponent<T>());
        }

        public static List<Entity> GetActors(this IWorldOfEntities world)
        {
            // The type test uses each entity's root, so any listed entity whose root is an Actor
            // is included.
            return world.Entities.Where(x => x.root.GetEntityType() == EntityType.Actor).ToList();
        }

        public static List<Entity> GetCharacters(this IWorldOfEntities world)
        {
            return world.Entities.Where(x => x.root.GetEntityType() == EntityType.Character).ToList();
        }

        public static IEnumerable<Entity> GetVisibleActorsAndCharacters(this IWorldOfEntities world)
        {
            // Visibility comes from an AnimatableComponent found through the root's
            // TryGetComponentInChildren. An actor or character without one is left out.
            return world.Entities
                .Where(entity => entity.root.GetEntityType() == EntityType.Actor || entity.root.GetEntityType() == EntityType.Character)
                .Where(entity => entity.root.TryGetComponentInChildren(out AnimatableComponent a) && a.IsVisible);
        }

        public static IEnumerable<Entity> GetVisibleActorsAndCharacters(this IWorldOfEntities world, string entityName)
        {
            // The name match is an exact, case-sensitive comparison with the root's name.
            return world.GetVisibleActorsAndCharacters().Where(entity => entity.root.name == entityName);
        }

        /// <summary>
        /// Returns the unique list of every livedevice components. If there are an active clip, only the livedevices of the active clip will be found.
        /// Otherwise, the livedevices paired to the exposed actors of the current world will be found.
        /// </summary>
        public static IEnumerable<BaseLiveInputComponent> GetUniqueLiveInputComponents(this IWorldOfEntities world, ExposedEntityOptions options)
        {
            if (world.TryGetActiveClip(out IClipPlayer clipPlayer))
            {
                // With an active clip, the result comes entirely from the clip player and exposed
                // actors are not consulted.
                return clipPlayer.GetUniqueLiveInputComponents();
            }
            else
            {
                // The set removes duplicates, so a device paired to several actors or slots is
                // listed once.
                HashSet<BaseLiveInputComponent> set = new HashSet<BaseLiveInputComponent>();
                IEnumerable<NewtonComponent> newtonComponents = world.GetWorldExposedEntities(options)
                    .Where(x => x.GetEntityType() == EntityType.Actor)
                    .Select(x => x.GetComponent<NewtonComponent>());

                foreach (NewtonComponent newtonComponent in newtonComponents)
                {
                    // Each exposed actor contributes up to five paired devices: body capture, left
                    // and right glove, face capture, and coil. Slots that are not paired are
                    // skipped.
                    if(newtonComponent.TryGetPairedBodyCapture(out PairedSensorhubDevice<BaseLiveInputComponent> paired))
                    {
                        set.Add(paired.device);
                    }

                    if(newtonComponent.TryGetPairedSmartgloveLeft(out PairedSensorhubDevice<SmartglovesComponent> pairedLeft))
                    {
                        set.Add(pairedLeft.device);
                    }

                    if(newtonComponent.TryGetPairedSmartgloveRight(out PairedSensorhubDevice<SmartglovesComponent> pairedRight))
                    {
                        set.Add(pairedRight.device);
                    }

                    if(newtonComponent.TryGetPairedFaceCapture(out PairedSensorhubDevice<FaceCaptureComponent> pairedFace))
                    {
                        set.Add(pairedFace.device);
                    }

                    if(newtonComponent.TryGetPairedCoilPro(out PairedSensorhubDevice<CoilProComponent> pairedCoilPro))
                    {
                        set.Add(pairedCoilPro.device);
                    }
                }
                return set;
            }
        }

        #endregion

        public static bool TryGetActorClip(this Entity entity, out IActorClip foundActorClip)
        {
            foundActorClip = default;
            // A null entity, or one not in a world, returns false with a null clip.
            if (entity == null || entity.world == null)
            {
                return false;
            }

            if (entity.world.TryGetActiveClip(out IClipPlayer currentClip))
            {
                foreach (AnimationClip clip in currentClip.GetClips())
                {
                    // Clips are matched by the main target's guid rather than by reference, and
                    // the first match wins.
                    if (clip is IActorClip actorClip && actorClip.TryGetMainTargetEntity(out Entity actor) && actor.guid == entity.guid)
                    {
                        foundActorClip = actorClip;
                        break;
                    }
                }
            }
            else
            {
                // Without an active clip, the world's live actor clip for this entity is used.
                foundActorClip = (entity.world as World).GetLiveActorClip(entity);
            }
            // Success means only that a clip was found. An active clip with no matching actor clip
            // returns false.
            return foundActorClip != null;
        }
    }
}

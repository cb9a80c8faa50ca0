/*
 * Works out which root entities are exposed, starting from the active clip's animated targets when
 * a clip is playing and from the world otherwise. GetExposedEntities turns each candidate into its
 * exposed roots. It filters out roots carrying live input, MediaPipe or vision components, filters
 * out hidden roots when the options ask for it, and may swap in a retargeted character. Results
 * are collected in hash sets, so an entity reached through several paths appears once.
 */
using Entities.Animation;
using Entities.Animation.ClipPlayer;
using Entities.Animation.Layers;
using Entities.Components.Animation;
using JetBrains.Annotations;
using System.Collections.Generic;
using System.Linq;
using Entities.Persistence;

namespace Entities.Helper
{
    [PublicAPI]
    public static class ExposedEntityHelper
    {
        /// <summary>
        /// An active clip takes precedence; the world is used only when TryGetActiveClip fails.
        /// </summary>
        public static IEnumerable<Entity> GetCurrentExposedEntities(this Persistence.IWorld.IWorldOfEntities world, ExposedEntityOptions exposedEntityOptions)
        {
            if (world.TryGetActiveClip(out IClipPlayer clip))
            {
                return clip.GetClipExposedEntities(exposedEntityOptions);
            }

            return world.GetWorldExposedEntities(exposedEntityOptions);
        }

        public static IEnumerable<Entity> GetClipExposedEntities(this IClipPlayer clip, ExposedEntityOptions exposedEntityOptions)
        {
            HashSet<Entity> hashSet = new HashSet<Entity>();

            // Flattens every clip's layers into their animatable references. References with an
            // invalid target, or whose entity cannot be resolved, are skipped.
            foreach (AnimatableReference animatableReference in clip.GetClips().SelectMany(i => i.GetLayers()).SelectMany(layer => layer.animatables))
            {
                if (animatableReference.target.IsValid && animatableReference.TryGetTargetEntity(out Entity entity))
                {
                    foreach (Entity exposedEntity in GetExposedEntities(entity, exposedEntityOptions))
                    {
                        hashSet.Add(exposedEntity);
                    }
                }
            }

            return hashSet;
        }

        public static bool HasClipExposedEntities(this IClipPlayer clip, ExposedEntityOptions exposedEntityOptions)
        {
            // Builds the full set before counting, so this costs as much as a full
            // GetClipExposedEntities call.
            return clip.GetClipExposedEntities(exposedEntityOptions).Count() > 0;
        }

        internal static IEnumerable<Entity> GetWorldExposedEntities(this Persistence.IWorld.IWorldOfEntities world, ExposedEntityOptions exposedEntityOptions)
        {
            IEnumerable<Entity> entities;

            // With IncludeLiveInputOnly false, every world entity is a candidate. Otherwise only
            // the entities of the recordable clips are used, which requires world to be a
            // Persistence.World.
            if (!exposedEntityOptions.IncludeLiveInputOnly)
            {
                entities = world.Entities;
            }
            else
            {
                global::Entities.Persistence.World defaultWorld = world as global::Entities.Persistence.World;
                
                IEnumerable<BaseClip> activeClips = defaultWorld.GetRecordableClips(exposedEntityOptions);
                entities = activeClips.GetClipEntities();
            }

            return entities.SelectMany(entity => entity.GetExposedEntities(exposedEntityOptions)).ToHashSet();
        }

        public static bool IsExposedEntity(this Entity entity, ExposedEntityOptions exposedEntityOptions)
        {
            return entity.GetExposedEntities(exposedEntityOptions).Count() > 0;
        }

        internal static IEnumerable<Entity> GetExposedEntities(this Entity entity, ExposedEntityOptions exposedEntityOptions)
        {
            // A null options object means the defaults, with all three switches true.
            exposedEntityOptions ??= new ExposedEntityOptions();

            HashSet<Entity> entities = new HashSet<Entity>();

            if (entity.root.IsValidExposedEntity(exposedEntityOptions))
            {
                entities.Add(entity.root);
            }

            // For a root retargeted to a valid character, IsNewtonSkeleton picks which side is
            // exposed: the character's root when true, the source root otherwise. If the source
            // root was already added above, the hash set drops the duplicate.
            if (RetargetingHelper.IsRetargetedToCharacter(entity.root, out Entity character, out var retargetComponent))
            {
                if (retargetComponent.target.IsValid && character.IsValidExposedEntity(exposedEntityOptions))
                {
                    entities.Add(exposedEntityOptions.IsNewtonSkeleton ? character.root : entity.root);
                }
            }

            return entities;
        }

        private static bool IsValidExposedEntity(this Entity entity, ExposedEntityOptions exposedEntityOptions)
        {
            bool isValid = entity?.root != null &&
                           entity.root.BelongsInAWorld() &&
                           !entity.root.TryGetComponentWithInterface<Components.LiveInput.BaseLiveInputComponent>(out _) &&
                           !entity.root.TryGetComponentWithInterface<Components.MediaPipeDotsComponent>(out _) &&
                           !entity.root.TryGetComponentWithInterface<Components.MediaPipeSkeletonComponent>(out _) &&
                           !entity.root
                               .TryGetComponentWithInterface<
                                   global::Entities.Components.VisionLandmarksComponent>(
                                   out _) && !entity.root
                               .TryGetComponentWithInterface<Components.VisionSkeletonComponent>(out _);

            // Visibility filters only roots that have an AnimatableComponent; roots without one
            // keep the result of the component checks.
            if (entity.root.TryGetComponent(out AnimatableComponent animatableComponent))
            {
                if (exposedEntityOptions.IncludeVisibleOnly && !animatableComponent.IsVisible)
                {
                    isValid = false;
                }
            }

            return isValid;
        }
    }

    [PublicAPI]
    public class ExposedEntityOptions
    {
        /// <summary>
        /// All three defaults are true, and GetExposedEntities also falls back to them when passed
        /// null.
        /// </summary>
        public bool IncludeLiveInputOnly = true;
        public bool IncludeVisibleOnly = true;
        public bool IsNewtonSkeleton = true;
    }
}

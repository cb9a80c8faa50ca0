/*
 * These extension methods on IClipPlayer reach through its clips to their entities, to their
 * layers' live input components, or to a clip of a given type that targets a given entity.
 */
using Entities.Animation;
using Entities.Animation.ClipPlayer;
using Entities.Components.LiveInput;
using System.Collections.Generic;
using System.Linq;

namespace Entities.Helper
{
    public static class ClipPlayerHelper
    {
        public static IEnumerable<Entity> GetClipEntities(this IClipPlayer clipPlayer)
        {
            return clipPlayer.GetClips().GetClipEntities();
        }

        /// <summary>
        /// A component shared by several layers appears once, and the list follows the set's order,
        /// not clip or layer order.
        /// </summary>
        public static List<BaseLiveInputComponent> GetUniqueLiveInputComponents(this IClipPlayer clipPlayer)
        {
            HashSet<BaseLiveInputComponent> allLiveInputComponents = new ();
            foreach (var liveInputComponent in clipPlayer.GetClips().SelectMany(clip => clip.GetLayers()).SelectMany(layer => layer.GetAllLayerLiveInputComponents<BaseLiveInputComponent>()))
            {
                allLiveInputComponents.Add(liveInputComponent);
            }
            return allLiveInputComponents.ToList();
        }

        /// <summary>
        /// Returns first clip of the given type whose main target entity is the target entity
        /// </summary>
        public static bool TryGetClipWithTargetEntity<T>(this IClipPlayer clipPlayer, Entity targetEntity, out T clip) where T : BaseClip
        {
            // Filtering by type before the cast keeps Cast<T> from throwing. With no match, clip
            // is null and the method returns false.
            clip = clipPlayer.GetClips()
                            .Where(x => x is T)
                            .Cast<T>()
                            .FirstOrDefault(x => x.TryGetMainTargetEntity(out var entity) && entity == targetEntity);
            return clip != null;
        }
    }
}

/*
 * Maps clips to the root entities of every animatable on their layers, skipping animatables
 * without an entity; nothing is deduplicated, so a root shared by several animatables or clips
 * repeats.
 */
using System.Collections.Generic;
using System.Linq;
using Entities.Animation;

namespace Entities.Helper
{
    public static class BaseClipHelper
    {
        public static IEnumerable<Entity> GetClipEntities(this IEnumerable<BaseClip> clips)
        {
            return clips.SelectMany(clip => GetClipEntities(clip));
        }

        public static IEnumerable<Entity> GetClipEntities(this BaseClip clip)
        {
            return Animation.BaseClip.GetAllAnimatables(clip.GetLayers())
                .Where(animatable => animatable.entity != null)
                .Select(animatable => animatable.entity.root);
        }
    }
}

using System.Collections.Generic;
using System.Linq;
using Entities;
using Entities.Animation.ClipPlayer;
using Entities.Helper;
using Entities.Persistence.IWorld;
using EntitiesExporters.Export;

namespace EntitiesExporters.Helper
{
    /// <summary>
    /// Picks the root entities an export writes: the exposed entities of the clips the task names
    /// (or, with no clip, of the active clip or the whole world), each once.
    /// </summary>
    public static class FilterExportTargets
    {
        public static IEnumerable<Entity> FilterExposedEntities(IWorldOfEntities world, ExportTask task)
        {
            var options = new ExposedEntityOptions
            {
                // Exports read recorded clips, not live input.
                IncludeLiveInputOnly = false,
                IncludeVisibleOnly = true,
                // A Newton export writes the character an actor is retargeted to; any other skeleton
                // target retargets the actor itself during the export.
                IsNewtonSkeleton = task.Options.SkeletonTarget == ExportSkeletonTarget.Newton,
            };

            var clips = task.ClipGuidsToExport
                .Select(world.GetClipPlayerByID)
                .Where(clip => clip != null)
                .ToList();

            if (clips.Count == 0)
            {
                return world.GetCurrentExposedEntities(options);
            }

            return clips.SelectMany(clip => clip.GetClipExposedEntities(options)).Distinct();
        }

        /// <summary>
        /// The entities an export with these options writes for one clip (chosen as
        /// FilterExposedEntities chooses them).
        /// </summary>
        public static IEnumerable<Entity> GetClipExportedEntities(this IClipPlayer clip, ExportOptions exportOptions)
        {
            return clip.GetClipExposedEntities(new ExposedEntityOptions
            {
                IncludeLiveInputOnly = false,
                IncludeVisibleOnly = true,
                IsNewtonSkeleton = exportOptions.SkeletonTarget == ExportSkeletonTarget.Newton,
            });
        }
    }
}

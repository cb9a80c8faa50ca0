/*
 * Gathers export warnings from a clip player's clips, one line for each clip with a problem, and
 * returns null when no clip has any.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Entities;
using Entities.Animation;
using Entities.Animation.ClipPlayer;
using Entities.Components;
using EntitiesExporters.Export;
using EntitiesExporters.Helper;

namespace StudioRuntimes.Utilities{
    public static class StudioClipHelper{
        public static string GetExportWarnings(this IClipPlayer clipPlayer, ExportOptions exportOptions){
            string warnings = null;
            foreach (var warning in clipPlayer.GetClips().Select(x => x.GetExportWarnings(exportOptions)).Where(x=>!string.IsNullOrWhiteSpace(x)))
                warnings += warning + Environment.NewLine;
            // TrimEnd strips the newline characters left after the last warning; warnings stays
            // null if nothing was appended.
            return warnings?.TrimEnd(Environment.NewLine.ToCharArray());
        }
        private static string GetExportWarnings(this AnimationClip clip, ExportOptions exportOptions){
            // Grouped clips are labelled "group - clip"; other clips use just their own name.
            string clipName = clip.clipGroupReference != null ? clip.clipGroupReference?.clipGroup.name + " - " + clip.Name : clip.Name;

            // The checks run in order and only the first failure is reported: no valid target,
            // then (for USD) no exported entity with a NewtonComponent, then no exported entities
            // at all. An empty USD export therefore gets "No visible Actors."
            if (clip.GetMainTarget() == null || !clip.mainTarget.IsValid){
                return $"<b>{clipName}:</b> No target Actor set.";
            }
            List<Entity> exportedEntities = clip.GetClipExportedEntities(exportOptions).ToList();
            if (exportOptions.Format == ExportFormats.USD && exportedEntities.Count(e=>e.TryGetComponent<NewtonComponent>(out _)) == 0){
                return $"<b>{clipName}:</b> No visible Actors.";
            }
            if(exportedEntities.Count==0){
                return $"<b>{clipName}:</b> No visible Actors or Characters.";
            }
            return null;
        }
    }
}

/*
 * Maps between the remote preset types and Studio preset types, and from each Studio type to the
 * class that holds its data. It also compares a preset's data with another object according to the
 * preset's concrete interface. Every switch throws NotImplementedException for a case it does not
 * list, so a new preset kind needs an entry in each mapping here.
 */
using System;
using Entities.Animation.Constraints;
using Entities.Components;
using EntitiesExporters.Export;
using JalvorixTeams.models;
using StudioRuntimes.Presets;

namespace StudioRuntimes.Utilities
{
    public static class PresetsHelper
    {
        /// <summary>
        /// Equality comes from the Equals of the preset's data type, and otherData must be of a
        /// compatible type for a match. A preset implementing none of the three interfaces throws.
        /// </summary>
        public static bool PresetDataEquals(this IStudioPreset preset, object otherData)
        {
            return preset switch
            {
                IActorProfilePreset actorProfilePreset => actorProfilePreset.PresetData.Equals(otherData),
                IExportOptionsPreset exportOptionsPreset => exportOptionsPreset.PresetData.Equals(otherData),
                IFaceFiltersPreset faceFiltersPreset => faceFiltersPreset.PresetData.Equals(otherData),
                _ => throw new NotImplementedException(preset.GetType().ToString())
            };
        }

        /// <summary>
        /// Gives the class used to hold each preset kind's data; face filters are stored as
        /// FaceCorrectionConfiguration.
        /// </summary>
        internal static Type StudioPresetDataType(this StudioPresetType presetType)
        {
            return presetType switch
            {
                StudioPresetType.ACTOR_PROFILE => typeof(ActorProfileData),
                StudioPresetType.EXPORT_OPTIONS => typeof(ExportOptions),
                StudioPresetType.FACE_FILTERS => typeof(FaceCorrectionConfiguration),
                _ => throw new NotImplementedException(presetType.ToString())
            };
        }

        /// <summary>
        /// The remote FACE_FILTER maps to the Studio FACE_FILTERS; ToRmpPresetType below performs
        /// the inverse, so the three listed values round-trip.
        /// </summary>
        internal static StudioPresetType ToStudioPresetType(this RmpPresetType type)
        {
            switch (type)
            {
                case RmpPresetType.ACTOR_PROFILE:
                    return StudioPresetType.ACTOR_PROFILE;
                case RmpPresetType.EXPORT_OPTIONS:
                    return StudioPresetType.EXPORT_OPTIONS;
                case RmpPresetType.FACE_FILTER:
                    return StudioPresetType.FACE_FILTERS;
                default:
                    throw new NotImplementedException();
            }
        }

        internal static StudioPresetType ToStudioPresetType(this RmpPreset preset)
        {
            return preset.PresetType.ToStudioPresetType();
        }

        internal static RmpPresetType ToRmpPresetType(this StudioPresetType type)
        {
            switch (type)
            {
                case StudioPresetType.ACTOR_PROFILE:
                    return RmpPresetType.ACTOR_PROFILE;
                case StudioPresetType.EXPORT_OPTIONS:
                    return RmpPresetType.EXPORT_OPTIONS;
                case StudioPresetType.FACE_FILTERS:
                    return RmpPresetType.FACE_FILTER;
                default:
                    throw new NotImplementedException();
            }
        }
    }
}

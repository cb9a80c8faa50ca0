/*
 * Creates, updates and deletes studio presets. For each preset type, it exposes the presets as a
 * read-only event list, along with the custom preset count, the limit, and whether custom presets
 * can be added or accessed.
 */
using Entities.Abstractions.Generics;
using JalvorixTeams.models.ValueObjects;
using StudioRuntimes.Presets;
using System.Threading.Tasks;

namespace StudioRuntimes.Managers
{
    public interface IPresetsManager
    {
        Task<IStudioPreset> AddPreset<T>(StudioPresetType type, string presetName, T presetData);
        /// <summary>
        /// One UpdatePreset overload takes untyped object data; the next takes data of the preset's
        /// own type T.
        /// </summary>
        Task UpdatePreset<T>(IStudioPreset<T> preset, object presetData);
        Task UpdatePreset<T>(IStudioPreset<T> preset, T presetData);
        Task DeletePreset(IStudioPreset preset);

        IReadOnlyEventList<IStudioPreset> GetPresets(StudioPresetType type);

        int GetCustomPresetsCount(StudioPresetType type);
        int GetCustomPresetsLimit(StudioPresetType type);

        bool HasCustomPresets(StudioPresetType type);
        bool CanAddCustomPreset(StudioPresetType type);
        bool HasReachedCustomPresetsLimit(StudioPresetType type);
        bool HasCustomPresetsAccess(StudioPresetType type);
    }
}

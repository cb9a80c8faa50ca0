using Entities.Animation.Constraints;
using Entities.Components;
using EntitiesExporters.Export;

namespace StudioRuntimes.Presets
{
    /// <summary>
    /// Presets by the kind of data they hold (see <see cref="StudioPresetType"/>).
    /// </summary>
    public interface IActorProfilePreset : IStudioPreset<ActorProfileData> { }

    public interface IExportOptionsPreset : IStudioPreset<ExportOptions> { }

    public interface IFaceFiltersPreset : IStudioPreset<FaceCorrectionConfiguration> { }
}

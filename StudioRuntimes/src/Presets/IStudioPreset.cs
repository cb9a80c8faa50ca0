/*
 * Defines presets: a base identity with id, name, type, type name and a flag for whether it can be
 * modified, and a generic form whose typed data can be replaced and compared. Enums name the
 * preset types and the built-in export option and face filter presets.
 */
using System;
using System.ComponentModel;

namespace StudioRuntimes.Presets
{
    public interface IStudioPreset : IEquatable<IStudioPreset>
    {
        string PresetId { get; }
        string PresetName { get; }
        StudioPresetType PresetType { get; }
        string PresetTypeName { get; }
        bool CanBeModified { get; }
    }

    public interface IStudioPreset<T> : IStudioPreset
    {
        T PresetData { get; }

        void UpdatePresetData(T presetData);

        /// <summary>
        /// Compares preset data, separately from the IEquatable&lt;IStudioPreset&gt; equality that
        /// the base interface declares.
        /// </summary>
        bool PresetDataEquals(IStudioPreset<T> other);
    }

    public enum StudioPresetType
    {
        [Description("Actor profile")]
        ACTOR_PROFILE,
        [Description("Export options")]
        EXPORT_OPTIONS,
        [Description("Face filters")]
        FACE_FILTERS
    }

    public enum DefinedExportOptionsPresets
    {
        [Description("Default")]
        DEFAULT,
        [Description("Unreal Engine 5 Manny")]
        UNREAL_ENGINE_5_MANNY,
        [Description("Unreal Engine 5 Newton")]
        UNREAL_ENGINE_5_NEWTON
    }

    public enum DefinedFaceFiltersPresets
    {
        [Description("Default")]
        DEFAULT,
        [Description("iPhone 14 Pro by Jamie Doe")]
        MELBELIX_REED_IPHONE14
    }
}

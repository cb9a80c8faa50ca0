/*
 * Defines the preset model in layers. A base class holds the id, name and type. A generic layer
 * holds typed preset data. Built-in presets are read-only and made from enum values. Custom
 * presets can be edited and are built from an RmpPreset whose JSON data is deserialized into the
 * data type. Equality and hashing rest on PresetId alone, so presets compare the same regardless
 * of name or data changes.
 */
using Entities.Abstractions.Generics;
using EntitiesExporters.Export;
using Entities.Animation.Constraints;
using Entities.Components;
using Entities.Helper;
using JalvorixTeams.models;
using JalvorixTeams.models.ValueObjects;
using Newtonsoft.Json;
using System;
using Entities.Extensions;
using StudioRuntimes.Utilities;

namespace StudioRuntimes.Presets
{
    #region Classes
    #region Base Classes
    [Serializable]
    public abstract class StudioPreset : IStudioPreset {
        public string PresetId { get; }
        public string PresetName { get; set; }
        public StudioPresetType PresetType { get; }
        public string PresetTypeName { get; }

        public abstract bool CanBeModified { get; }

        /// <summary>
        /// Throws on a null id or name; the readable type name is computed once here from the
        /// type's description.
        /// </summary>
        [JsonConstructor]
        public StudioPreset(string presetId, string presetName, StudioPresetType presetType) {
            PresetId = presetId ?? throw new ArgumentNullException("presetId");
            PresetName = presetName ?? throw new ArgumentNullException("presetName");
            PresetType = presetType;
            PresetTypeName = PresetType.GetDescription();
        }

        /// <summary>
        /// Two presets with the same id are equal even when their names or data differ; use
        /// PresetDataEquals to compare data.
        /// </summary>
        public bool Equals(IStudioPreset other) {
            return other != null ? PresetId == other.PresetId : false;
        }

        public override bool Equals(object obj) {
            if (obj is IStudioPreset other) {
                return Equals(other);
            }
            return false;
        }

        /// <summary>
        /// PresetId is get-only and non-null, so the hash stays stable while PresetName or
        /// PresetData change.
        /// </summary>
        public override int GetHashCode() {
            return PresetId.GetHashCode();
        }

        public override string ToString() {
            return $"Preset ID: {this.PresetId}";
        }
    }

    [Serializable]
    public abstract class StudioPreset<T> : StudioPreset, IStudioPreset<T> {
        public T PresetData { get; private set; }

        [JsonConstructor]
        public StudioPreset(string presetId, string presetName, StudioPresetType presetType, T presetData) : base(presetId, presetName, presetType) {
            PresetData = presetData ?? throw new ArgumentNullException(nameof(presetData));
        }

        /// <summary>
        /// Virtual so that subclasses can react to new data; a null value throws and leaves the old
        /// data in place.
        /// </summary>
        public virtual void UpdatePresetData(T presetData) {
            PresetData = presetData ?? throw new ArgumentNullException(nameof(presetData));
        }

        public bool PresetDataEquals(IStudioPreset<T> other) {
            // Returns false when either preset or either data is null, so two presets that both
            // lack data are not data-equal.
            return PresetData != null && other != null && other.PresetData != null ? PresetData.Equals(other.PresetData) : false;
        }

        public override string ToString() {
            return $"Preset ID: {PresetId}\n{PresetData}";
        }
    }
    #endregion
    #region Defined Presets
    public class DefinedExportOptionsPreset : DefinedPresetBase<ExportOptions>, IExportOptionsPreset {
        /// <summary>
        /// The enum value's name becomes the id, and its description becomes the display name.
        /// </summary>
        public DefinedExportOptionsPreset(DefinedExportOptionsPresets preset, ExportOptions presetData) : base(preset.ToString(), preset.GetDescription(), StudioPresetType.EXPORT_OPTIONS, presetData) { }
    }

    public class DefinedFaceFiltersPreset : DefinedPresetBase<FaceCorrectionConfiguration>, IFaceFiltersPreset {
        public DefinedFaceFiltersPreset(DefinedFaceFiltersPresets preset, FaceCorrectionConfiguration presetData) : base(preset.ToString(), preset.GetDescription(), StudioPresetType.FACE_FILTERS, presetData) { }
    }
    #endregion
    #region Customs Presets
    [Serializable]
    public class CustomActorProfilePreset : CustomPresetBase<ActorProfileData>, IActorProfilePreset {
        [JsonConstructor]
        public CustomActorProfilePreset(RmpPreset preset) : base(preset) { }

        /// <summary>
        /// The base call runs first, so a null value throws before the name changes and the scaling
        /// applies to the newly stored data. The preset name then follows the actor profile's name.
        /// </summary>
        public override void UpdatePresetData(ActorProfileData presetData) {
            base.UpdatePresetData(presetData);

            PresetName = presetData.Name;
            ActorProfileHelper.AutoScaleDimensions(this.PresetData);
        }
    }

    [Serializable]
    public class CustomExportOptionsPreset : CustomPresetBase<ExportOptions>, IExportOptionsPreset {
        [JsonConstructor]
        public CustomExportOptionsPreset(RmpPreset preset) : base(preset) { }
    }

    [Serializable]
    public class CustomFaceFiltersPreset : CustomPresetBase<FaceCorrectionConfiguration>, IFaceFiltersPreset {
        [JsonConstructor]
        public CustomFaceFiltersPreset(RmpPreset preset) : base(preset) { }
    }

    #endregion
    #endregion
    #region Base Classes
    public abstract class DefinedPresetBase<T> : StudioPreset<T> {
        /// <summary>
        /// Built-in presets report that they cannot be modified.
        /// </summary>
        public override bool CanBeModified { get; } = false;

        public DefinedPresetBase(string presetId, string presetName, StudioPresetType presetType, T presetData) : base(presetId, presetName, presetType, presetData) { }
    }

    public abstract class CustomPresetBase<T> : StudioPreset<T>, ICustomPreset {
        public long CreatedAt { get; }
        public long LastModified { get; }
        public UserId CreatedBy { get; }

        public override bool CanBeModified { get; } = true;

        public CustomPresetBase(RmpPreset preset) :
            base(preset.preset_id, preset.name, preset.ToStudioPresetType(), JsonConvert.DeserializeObject<T>(preset.preset_data)) {
            CreatedAt = preset.created_at;
            LastModified = preset.last_modified;
            CreatedBy = preset.created_by;
        }
    }
    #endregion
}

/*
 * Keeps an in-memory list of presets for each StudioPresetType, built from the static built-in
 * presets plus the selected team's stored RmpPreset records, and pushes custom preset creates,
 * updates and soft deletes to the team API. The constructor creates an empty list for every enum
 * value. Initialize must supply the team and login APIs before LoadPresets or any custom-preset
 * call, because those read team data through them. LoadPresets rebuilds every list from scratch.
 * Custom preset counts are checked against entitlement limits from the commercial manager before
 * an add, and every successful change posts a notification.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Entities.Abstractions.Generics;
using Entities.Animation.Constraints;
using Entities.Extensions;
using Entities.Persistence.Notifications;
using EntitiesExporters.Export;
using Newtonsoft.Json;
using Serilog;
using StudioRuntimes.Exceptions;
using StudioRuntimes.FileAPI.Team;
using StudioRuntimes.Login;
using Entities.Persistence;
using StudioRuntimes.Presets;
using StudioRuntimes.Syncing;
using StudioRuntimes.Utilities;
using JalvorixTeams.models;

namespace StudioRuntimes.Managers
{
    public class PresetsManager : IPresetsManager
    {
        /// <summary>
        /// Built-in presets per type; not every type has an entry (ACTOR_PROFILE has none here),
        /// which is why LoadPresets looks them up with TryGetValue.
        /// </summary>
        internal static readonly Dictionary<StudioPresetType, List<IStudioPreset>> s_definedPresets = new Dictionary<StudioPresetType, List<IStudioPreset>>()
        {
            {
                StudioPresetType.EXPORT_OPTIONS, new List<IStudioPreset>()
                {
                    new DefinedExportOptionsPreset(DefinedExportOptionsPresets.DEFAULT, new ExportOptions()),
                    new DefinedExportOptionsPreset(DefinedExportOptionsPresets.UNREAL_ENGINE_5_MANNY, new ExportOptions()
                    {
                        SkeletonPreset = ExportSkeletonPreset.UE5,
                        AlwaysExportMeshAsSceneRoot = true,
                        ExportAsSeparateFiles = true,
                    }),
                    new DefinedExportOptionsPreset(DefinedExportOptionsPresets.UNREAL_ENGINE_5_NEWTON, new ExportOptions()
                    {
                        SkeletonPreset = ExportSkeletonPreset.Default,
                        AlwaysExportMeshAsSceneRoot = true,
                        RootNodeNaming = ExportRootNodeNaming.TrackOnly,
                        ExportAsSeparateFiles = true,
                        SkipActorSecondRootBone = true,
                    }),
                }
            },
            {
                StudioPresetType.FACE_FILTERS, new List<IStudioPreset>()
                {
                    new DefinedFaceFiltersPreset(DefinedFaceFiltersPresets.DEFAULT, new FaceCorrectionConfiguration()),
                    new DefinedFaceFiltersPreset(DefinedFaceFiltersPresets.MELBELIX_REED_IPHONE14, new FaceCorrectionConfiguration()
                    {
                        IsApplyEyesSync = true,
                        SyncEyesThreshold = 21f,
                        ApplyMultipliers = true,
                        EyesMult = 0.75f,
                        BrowsMult = 0.39f,
                        MouthMult = 0.77f,
                        ApplyEyeBlinkRange = true,
                    }),
                }
            }
        };

        /// <summary>
        /// Null until Initialize runs; every method that reaches team data or the user would fail
        /// before then.
        /// </summary>
        private ITeamAPI _teamAPI;
        private ILoginAPI _loginAPI;
        private readonly ICommercialManager _commercialManager;
        private readonly ILogger _logger;
        /// <summary>
        /// Holds a list for every enum value from construction on, so _presets[type] lookups in
        /// GetPresets, AddPreset and DeletePreset do not throw for any defined type.
        /// </summary>
        private readonly Dictionary<StudioPresetType, EventList<IStudioPreset>> _presets = new Dictionary<StudioPresetType, EventList<IStudioPreset>>();

        internal PresetsManager(ILogger logger, ICommercialManager commercialManager)
        {
            _logger = logger.ForContext<PresetsManager>();
            _commercialManager = commercialManager ?? throw new ArgumentNullException(nameof(commercialManager));

            // Iterating the enum guarantees a list even for types with no built-in or stored
            // presets.
            foreach (var value in Enum.GetValues(typeof(StudioPresetType)))
                _presets.Add((StudioPresetType)value, new EventList<IStudioPreset>());
        }

        internal void Initialize(ITeamAPI teamAPI, ILoginAPI loginAPI)
        {
            _teamAPI = teamAPI ?? throw new ArgumentNullException(nameof(teamAPI));
            _loginAPI = loginAPI ?? throw new ArgumentNullException(nameof(loginAPI));
        }

        /// <summary>
        /// Each list is cleared and refilled with the built-in presets first, then the team's
        /// non-deleted records of that type; records that fail conversion come back as null and are
        /// filtered out, so one bad record does not stop the load.
        /// </summary>
        internal void LoadPresets()
        {
            foreach (var presetList in _presets)
            {
                presetList.Value.Clear();

                if (s_definedPresets.TryGetValue(presetList.Key, out var list))
                    presetList.Value.AddRange(list);

                presetList.Value.AddRange(GetRmpPresets(presetList.Key)
                    .Select(x => ToStudioPreset(x))
                    .Where(x => x != null));
            }
        }

        /// <summary>
        /// Any exception, including the NotImplementedException for an unmapped type or one thrown
        /// by a preset constructor on bad data, is logged and turned into a null result.
        /// </summary>
        IStudioPreset ToStudioPreset(RmpPreset rmpPreset)
        {
            try
            {
                return PresetsHelper.ToStudioPresetType(rmpPreset.PresetType) switch
                {
                    StudioPresetType.ACTOR_PROFILE => new CustomActorProfilePreset(rmpPreset),
                    StudioPresetType.EXPORT_OPTIONS => new CustomExportOptionsPreset(rmpPreset),
                    StudioPresetType.FACE_FILTERS => new CustomFaceFiltersPreset(rmpPreset),
                    _ => throw new NotImplementedException(),
                };
            }
            catch (Exception e)
            {
                _logger.Error(e, "StudioPreset could not be created from RmpPreset '{Name}' ({Type})", rmpPreset.name, rmpPreset.PresetType.GetDescription());
            }

            return null;
        }

        /// <summary>
        /// Returns the live list itself, not a copy, so callers see later adds, removes and reloads
        /// through the same object.
        /// </summary>
        public IReadOnlyEventList<IStudioPreset> GetPresets(StudioPresetType type)
        {
            return _presets[type];
        }

        /// <summary>
        /// Checks run in order: name, null data, the Serializable attribute on T, an exact runtime
        /// type match with the type expected for presetType (a subclass fails), then the
        /// entitlement limit. For example, with a limit of 3 and 3 custom presets already present,
        /// it throws before any server call. The record is created on the server first, so if that
        /// call throws, the local list is unchanged.
        /// </summary>
        public async Task<IStudioPreset> AddPreset<T>(StudioPresetType presetType, string presetName, T presetData)
        {
            if (string.IsNullOrWhiteSpace(presetName))
                throw new ArgumentNullException("Preset name cannot be null or whitespace");

            if (presetData == null)
                throw new ArgumentNullException("Preset data cannot be null");

            var attributes = typeof(T).GetCustomAttributes(typeof(SerializableAttribute), true);

            if (attributes == null || attributes.Length == 0)
                throw new NotSupportedException($"Preset data class {typeof(T)} does not have the {nameof(SerializableAttribute)}");

            if (PresetsHelper.StudioPresetDataType(presetType) != presetData.GetType())
                throw new InvalidCastException($"Preset data type {presetData.GetType()} does not match the expected type {PresetsHelper.StudioPresetDataType(presetType)}");

            if (HasReachedCustomPresetsLimit(presetType))
                throw new EntitlementAccessViolationException($"{presetType.GetDescription()} presets limit has been reached.");

            var rmpPreset = await CreateRmpPreset(PresetsHelper.ToRmpPresetType(presetType), presetName, presetData);

            // Same mapping as ToStudioPreset, but an unknown type throws here instead of yielding
            // null.
            IStudioPreset preset = presetType switch
            {
                StudioPresetType.ACTOR_PROFILE => new CustomActorProfilePreset(rmpPreset),
                StudioPresetType.EXPORT_OPTIONS => new CustomExportOptionsPreset(rmpPreset),
                StudioPresetType.FACE_FILTERS => new CustomFaceFiltersPreset(rmpPreset),
                _ => throw new NotImplementedException(presetType.ToString()),
            };

            _presets[preset.PresetType].Add(preset);

            NotificationSystem.Log($"{preset.PresetTypeName} preset <b>{preset.PresetName}</b> added");

            return preset;
        }

        /// <summary>
        /// Entry point for callers holding untyped data; the cast to T throws InvalidCastException
        /// when the object is not a T.
        /// </summary>
        public async Task UpdatePreset<T>(IStudioPreset<T> preset, object presetData)
        {
            if (presetData == null)
            {
                throw new ArgumentNullException("Preset data cannot be null");
            }

            await UpdatePreset(preset, (T)presetData);
        }

        public async Task UpdatePreset<T>(IStudioPreset<T> preset, T presetData)
        {
            if (presetData == null)
            {
                throw new ArgumentNullException("Preset data cannot be null");
            }

            // Only custom presets can be updated; built-in presets fail this check.
            if (preset is not CustomPresetBase<T>)
                throw new InvalidOperationException($"{preset.PresetName} ({preset.PresetType}) is not a custom preset and cannot be updated; is type {preset.GetType()}");

            // Write changes and push to server
            preset.UpdatePresetData(presetData);
            // The in-memory preset already holds the new data at this point, so if the server call
            // throws, the local preset and the server record no longer match.
            await UpdateRmpPreset(preset);

            NotificationSystem.Log($"{preset.PresetTypeName} preset <b>{preset.PresetName}</b> updated");
        }

        /// <summary>
        /// Removes the preset by flagging its server record as deleted rather than erasing it; the
        /// local list is changed only after that call succeeds, so a failed archive leaves the
        /// preset listed.
        /// </summary>
        public async Task DeletePreset(IStudioPreset preset)
        {
            if (!_presets[preset.PresetType].Contains(preset))
                throw new InvalidOperationException($"Could not find preset {preset.PresetName} ({preset.PresetTypeName}) in the presets list");

            await ArchiveRmpPreset(preset);

            _presets[preset.PresetType].Remove(preset);

            NotificationSystem.Log($"{preset.PresetTypeName} preset <b>{preset.PresetName}</b> deleted");
        }

        /// <summary>
        /// Counts only presets whose CanBeModified is true. The KeyNotFoundException can only occur
        /// for a value outside the enum, since the constructor adds every defined one.
        /// </summary>
        public int GetCustomPresetsCount(StudioPresetType type)
        {
            if (!_presets.TryGetValue(type, out var presets))
                throw new KeyNotFoundException($"Type {type} presets not found in the presets dictionary");

            return _presets[type].Where(x => x.CanBeModified).Count();
        }

        /// <summary>
        /// Limits are read from the selected team's entitlements on every call, so they follow a
        /// change of team without a reload.
        /// </summary>
        public int GetCustomPresetsLimit(StudioPresetType type)
        {
            return type switch
            {
                StudioPresetType.ACTOR_PROFILE => _commercialManager.GetSelectedTeamEntitlementsOrDefault().ActorPresetsLimit,
                StudioPresetType.EXPORT_OPTIONS => _commercialManager.GetSelectedTeamEntitlementsOrDefault().ExportOptionsPresetsLimit,
                StudioPresetType.FACE_FILTERS => _commercialManager.GetSelectedTeamEntitlementsOrDefault().FaceFiltersPresetsLimit,
                _ => throw new NotImplementedException(type.ToString()),
            };
        }

        public bool HasCustomPresets(StudioPresetType type)
        {
            return GetCustomPresetsCount(type) > 0;
        }

        public bool CanAddCustomPreset(StudioPresetType type)
        {
            return !HasReachedCustomPresetsLimit(type);
        }

        /// <summary>
        /// Uses &gt;=, so a limit of 0 always counts as reached; with a limit of 5 and 5 custom
        /// presets it returns true and AddPreset throws.
        /// </summary>
        public bool HasReachedCustomPresetsLimit(StudioPresetType type)
        {
            return GetCustomPresetsCount(type) >= GetCustomPresetsLimit(type);
        }

        /// <summary>
        /// True for any positive limit, regardless of how many custom presets already exist.
        /// </summary>
        public bool HasCustomPresetsAccess(StudioPresetType type)
        {
            return GetCustomPresetsLimit(type) > 0;
        }

        /// <summary>
        /// Builds a new record with a fresh GUID, the current user as creator and the data
        /// serialized to JSON, and returns the record the team API gives back, which AddPreset
        /// wraps.
        /// </summary>
        async Task<RmpPreset> CreateRmpPreset<T>(RmpPresetType type, string presetName, T presetData)
        {
            return await _teamAPI.CreateTeamPreset(_teamAPI.selectedTeamId, new RmpPreset
            {
                team_id = _teamAPI.selectedTeamId,
                preset_id = GuidFactory.GenerateUniqueGuidAsString(),
                PresetType = type,
                last_modified = SyncingHelper.GetUnixNow(),
                created_at = SyncingHelper.GetUnixNow(),
                created_by = _loginAPI.user.userId,
                name = presetName,
                preset_data = JsonConvert.SerializeObject(presetData),
            });
        }

        /// <summary>
        /// Searches the team's cached presets by ID, including ones flagged as deleted.
        /// </summary>
        bool TryGetRmpPreset(IStudioPreset preset, out RmpPreset rmpPreset)
        {
            rmpPreset = _teamAPI.teamData.teamPresets.Find(x => x.preset_id == preset.PresetId);
            return rmpPreset != null;
        }

        /// <summary>
        /// With excludeDeleted left true, archived records are skipped, which is how soft-deleted
        /// presets drop out on the next LoadPresets.
        /// </summary>
        IEnumerable<RmpPreset> GetRmpPresets(StudioPresetType type, bool excludeDeleted = true)
        {
            return _teamAPI.teamData.teamPresets.Where(x => x.PresetType == PresetsHelper.ToRmpPresetType(type) && (!excludeDeleted || !x.is_deleted));
        }

        /// <summary>
        /// Changes the cached record in place before sending it, so the local team data reflects
        /// the update even if the server call fails.
        /// </summary>
        async Task UpdateRmpPreset<T>(IStudioPreset<T> preset)
        {
            var found = TryGetRmpPreset(preset, out var rmpPreset);

            if (!found)
                throw new InvalidOperationException($"{nameof(RmpPreset)} with {preset.PresetId} not found for team ID {_teamAPI.selectedTeamId}.");

            rmpPreset.name = preset.PresetName;
            rmpPreset.preset_data = JsonConvert.SerializeObject(preset.PresetData);
            rmpPreset.last_modified = SyncingHelper.GetUnixNow();

            await _teamAPI.UpdateTeamPreset(_teamAPI.selectedTeamId, rmpPreset);
        }

        /// <summary>
        /// Soft delete: the record stays in the team's preset list with is_deleted set and a new
        /// modification time.
        /// </summary>
        async Task ArchiveRmpPreset(IStudioPreset preset)
        {
            var found = TryGetRmpPreset(preset, out var rmpPreset);

            if (!found)
                throw new InvalidOperationException($"{nameof(RmpPreset)} with {preset.PresetId} not found for team ID {_teamAPI.selectedTeamId}.");

            rmpPreset.is_deleted = true;
            rmpPreset.last_modified = SyncingHelper.GetUnixNow();

            await _teamAPI.UpdateTeamPreset(_teamAPI.selectedTeamId, rmpPreset);
        }

        /// <summary>
        /// Removes the record on the server by its ID instead of flagging it, and posts the same
        /// deleted notification as DeletePreset.
        /// </summary>
        async Task DeleteRmpPreset(IStudioPreset preset)
        {
            var found = TryGetRmpPreset(preset, out var rmpPreset);

            if (!found)
                throw new InvalidOperationException($"{nameof(RmpPreset)} with {preset.PresetId} not found for team ID {_teamAPI.selectedTeamId}.");

            await _teamAPI.DeleteTeamPreset(_teamAPI.selectedTeamId, rmpPreset.preset_id);

            NotificationSystem.Log($"{preset.PresetTypeName} preset <b>{preset.PresetName}</b> deleted");
        }
    }
}

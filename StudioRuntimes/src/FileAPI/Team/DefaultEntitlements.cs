/*
 * Three IPlanEntitlements implementations each describe what a plan allows. DefaultEntitlements is
 * a fixed free-plan profile. PublicTestEnvironmentEntitlements turns every feature flag on and
 * raises the preset limits, but takes its plan type and seat limit from its constructor.
 * TeamExtraInfo is a mutable per-team record that maps to JSON. TeamExtraInfo.CreateDefaultInfo
 * builds a record by copying values from the shared DefaultEntitlements instance, so a default
 * changed there also changes every record created afterwards.
 */
using System;
using Newtonsoft.Json;
using JalvorixTeams.models;
using JalvorixTeams.models.ValueObjects;

namespace StudioRuntimes.FileAPI.Team
{
    public sealed class DefaultEntitlements : IPlanEntitlements
    {
        /// <summary>
        /// One shared instance is enough because every member returns a constant and the class
        /// holds no state.
        /// </summary>
        public static readonly IPlanEntitlements Entitlements = new DefaultEntitlements();
        /// <summary>
        /// This array is returned by reference from AccessExportFileFormats and copied into default
        /// TeamExtraInfo records, so all of them share this single array instance.
        /// </summary>
        public static readonly AccessExportFileFormat[] DefaultExportFileFormats =
        {
            AccessExportFileFormat.None,
        };

        /// <summary>
        /// Free-plan profile: one-day offline window, every feature flag off, zero export and
        /// face-filter presets, three actor presets and three creator seats.
        /// </summary>
        public RmpPlanType PlanType => RmpPlanType.FREE_PLAN;
        public DateTimeOffset? ExpiresAt => null;
        public TimeSpan OfflineDuration => TimeSpan.FromDays(1);
        public bool AccessFaceCapture => false;
        public bool AccessLiveStreaming => false;
        public AccessExportFileFormat[] AccessExportFileFormats => DefaultExportFileFormats;
        public bool AccessExportSkeletonPresetOverrides => false;
        public bool AccessExportAdvancedOptions => false;
        public int ExportOptionsPresetsLimit => 0;
        public int ActorPresetsLimit => 3;
        public int FaceFiltersPresetsLimit => 0;
        public bool AccessCommandApiAdvancedCommands => false;
        public bool AccessRetargeting => false;
        public bool AccessImportCharacter => false;
        public bool AccessRecordingTriggerMessages => false;
        public int CreatorSeatsLimit => 3;
        public bool DisableSyncing => false;
        public bool TrialRejected => false;
    }

    /// <summary>
    /// All feature flags return true and the offline window is 21 days, yet export formats stay the
    /// single-entry None array, the same as the free profile.
    /// </summary>
    public sealed class PublicTestEnvironmentEntitlements : IPlanEntitlements
    {
        public static readonly IPlanEntitlements Entitlements = new PublicTestEnvironmentEntitlements();
        public static readonly AccessExportFileFormat[] DefaultExportFileFormats =
        {
            AccessExportFileFormat.None,
        };

        /// <summary>
        /// Get-only, so the value is fixed by whichever constructor runs; the same holds for
        /// CreatorSeatsLimit.
        /// </summary>
        public RmpPlanType PlanType { get; }
        public DateTimeOffset? ExpiresAt => null;
        public TimeSpan OfflineDuration => TimeSpan.FromDays(21);
        public bool AccessFaceCapture => true;
        public bool AccessLiveStreaming => true;
        public AccessExportFileFormat[] AccessExportFileFormats => DefaultExportFileFormats;
        public bool AccessExportSkeletonPresetOverrides => true;
        public bool AccessExportAdvancedOptions => true;
        public int ExportOptionsPresetsLimit => 20;
        public int ActorPresetsLimit => 50;
        public int FaceFiltersPresetsLimit => 20;
        public bool AccessCommandApiAdvancedCommands => true;
        public bool AccessRetargeting => true;
        public bool AccessImportCharacter => true;
        public bool AccessRecordingTriggerMessages => true;
        public int CreatorSeatsLimit { get; }
        public bool DisableSyncing => false;
        public bool TrialRejected => false;

        /// <summary>
        /// Uses the same plan type and seat count as DefaultEntitlements (FREE_PLAN, 3) while
        /// keeping the broad feature flags above.
        /// </summary>
        public PublicTestEnvironmentEntitlements()
        {
            PlanType = RmpPlanType.FREE_PLAN;
            CreatorSeatsLimit = 3;
        }

        /// <summary>
        /// Both arguments are stored as given; a zero or negative seat limit is not rejected.
        /// </summary>
        public PublicTestEnvironmentEntitlements(
            RmpPlanType planType,
            int creatorSeatsLimit)
        {
            PlanType = planType;
            CreatorSeatsLimit = creatorSeatsLimit;
        }
    }

    /// <summary>
    /// Every property has a setter and a snake_case JsonProperty name, so Json.NET can fill a
    /// record straight from a team's extra-info JSON.
    /// </summary>
    public sealed class TeamExtraInfo : IPlanEntitlements
    {
        /// <summary>
        /// Copies each value from DefaultEntitlements.Entitlements, except export formats, which
        /// take the static array itself rather than a copy. TrialRejected is not assigned and keeps
        /// its default of false.
        /// </summary>
        public static TeamExtraInfo CreateDefaultInfo(TeamId teamId)
        {
            return new TeamExtraInfo
            {
                TeamId = teamId,
                PlanType = DefaultEntitlements.Entitlements.PlanType,
                ExpiresAt = DefaultEntitlements.Entitlements.ExpiresAt,
                OfflineDuration = DefaultEntitlements.Entitlements.OfflineDuration,
                AccessFaceCapture = DefaultEntitlements.Entitlements.AccessFaceCapture,
                AccessLiveStreaming = DefaultEntitlements.Entitlements.AccessLiveStreaming,
                AccessExportFileFormats = DefaultEntitlements.DefaultExportFileFormats,
                AccessExportSkeletonPresetOverrides = DefaultEntitlements.Entitlements.AccessExportSkeletonPresetOverrides,
                AccessExportAdvancedOptions = DefaultEntitlements.Entitlements.AccessExportAdvancedOptions,
                ExportOptionsPresetsLimit = DefaultEntitlements.Entitlements.ExportOptionsPresetsLimit,
                ActorPresetsLimit = DefaultEntitlements.Entitlements.ActorPresetsLimit,
                FaceFiltersPresetsLimit = DefaultEntitlements.Entitlements.FaceFiltersPresetsLimit,
                AccessCommandApiAdvancedCommands = DefaultEntitlements.Entitlements.AccessCommandApiAdvancedCommands,
                AccessRetargeting = DefaultEntitlements.Entitlements.AccessRetargeting,
                AccessImportCharacter = DefaultEntitlements.Entitlements.AccessImportCharacter,
                AccessRecordingTriggerMessages = DefaultEntitlements.Entitlements.AccessRecordingTriggerMessages,
                CreatorSeatsLimit = DefaultEntitlements.Entitlements.CreatorSeatsLimit,
                DisableSyncing = DefaultEntitlements.Entitlements.DisableSyncing,
            };
        }

        [JsonProperty("team_id")]
        public TeamId TeamId { get; set; }

        [JsonProperty("plan_type")]
        public RmpPlanType PlanType { get; set; }

        [JsonProperty("expires_at")]
        public DateTimeOffset? ExpiresAt { get; set; }

        [JsonProperty("offline_duration")]
        public TimeSpan OfflineDuration { get; set; }

        [JsonProperty("access_face_capture")]
        public bool AccessFaceCapture { get; set; }

        [JsonProperty("access_livestreaming")]
        public bool AccessLiveStreaming { get; set; }

        [JsonProperty("access_export_file_formats")]
        public AccessExportFileFormat[] AccessExportFileFormats { get; set; }

        [JsonProperty("access_export_skeleton_preset_overrides")]
        public bool AccessExportSkeletonPresetOverrides { get; set; }

        [JsonProperty("access_export_advanced_options")]
        public bool AccessExportAdvancedOptions { get; set; }

        [JsonProperty("export_options_presets_limit")]
        public int ExportOptionsPresetsLimit { get; set; }

        [JsonProperty("actor_presets_limit")]
        public int ActorPresetsLimit { get; set; }

        [JsonProperty("face_filters_presets_limit")]
        public int FaceFiltersPresetsLimit { get; set; }

        [JsonProperty("access_command_api_advanced_commands")]
        public bool AccessCommandApiAdvancedCommands { get; set; }

        [JsonProperty("access_retargeting")]
        public bool AccessRetargeting { get; set; }

        [JsonProperty("access_import_character")]
        public bool AccessImportCharacter { get; set; }

        [JsonProperty("access_recording_trigger_messages")]
        public bool AccessRecordingTriggerMessages { get; set; }

        [JsonProperty("creator_seats_limit")]
        public int CreatorSeatsLimit { get; set; }

        [JsonProperty("disable_syncing")]
        public bool DisableSyncing { get; set; }

        /// <summary>
        /// Not set by CreateDefaultInfo, so it is false unless deserialized or assigned later.
        /// </summary>
        [JsonProperty("trial_rejected")]
        public bool TrialRejected { get; set; }
    }
}

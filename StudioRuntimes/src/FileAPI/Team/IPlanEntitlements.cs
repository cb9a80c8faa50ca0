/*
 * Read-only view of what a team's plan grants: the plan type, an optional expiry, an offline
 * duration, feature access flags, the allowed export file formats, and numeric limits for presets
 * and creator seats.
 */
using System;
using JalvorixTeams.models;

namespace StudioRuntimes.FileAPI.Team
{
    public interface IPlanEntitlements
    {
        RmpPlanType PlanType { get; }
        /// <summary>
        /// Nullable, so an implementation may report no expiry at all.
        /// </summary>
        DateTimeOffset? ExpiresAt { get; }
        TimeSpan OfflineDuration { get; }
        bool AccessFaceCapture { get; }
        bool AccessLiveStreaming { get; }
        AccessExportFileFormat[] AccessExportFileFormats { get; }
        bool AccessExportSkeletonPresetOverrides { get; }
        bool AccessExportAdvancedOptions { get; }
        int ExportOptionsPresetsLimit { get; }
        int ActorPresetsLimit { get; }
        int FaceFiltersPresetsLimit { get; }
        bool AccessCommandApiAdvancedCommands { get; }
        bool AccessRetargeting { get; }
        bool AccessImportCharacter { get; }
        bool AccessRecordingTriggerMessages { get; }
        int CreatorSeatsLimit { get; }
        bool DisableSyncing { get; }
        bool TrialRejected { get; }
    }
}

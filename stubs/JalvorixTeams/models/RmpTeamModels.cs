// Stand-in for the cloud client library's team, user and device records (the library is not in this
// repository): plain data with the fields the Studio reads and writes.
using System;
using System.Collections.Generic;
using JalvorixTeams.models.ValueObjects;

namespace JalvorixTeams.models
{
    public class RmpTeam
    {
        public TeamId team_id { get; set; }
        public string name { get; set; }
        public long created_at { get; set; }
        public UserId created_by { get; set; }
        public RmpTeamLicense TeamLicense { get; set; }
    }

    public class RmpTeamLicense
    {
        public RmpPlanType Plan { get; set; }

        /// <summary>When the licence ends, on this machine's clock; null when it does not end.</summary>
        public DateTimeOffset? ExpiresAtRelative { get; set; }

        public RmpPlanEntitlements PlanEntitlements { get; set; }

        /// <summary>The trial subscription the licence runs on; empty when it is not a trial.</summary>
        public string TrialSubId { get; set; }
    }

    /// <summary>What a plan allows a team.</summary>
    public class RmpPlanEntitlements
    {
        /// <summary>How many days the Studio may run without reaching the server; 0 when the plan does not say.</summary>
        public int OfflineDays { get; set; }

        public bool AccessFaceCapture { get; set; }
        public bool AccessLiveStreaming { get; set; }
        public AccessExportFileFormat[] AccessExportFileFormats { get; set; }
        public bool AccessExportSkeletonPresetOverrides { get; set; }
        public bool AccessExportAdvancedOptions { get; set; }
        public int ExportOptionsPresetsLimit { get; set; }
        public int ActorPresetsLimit { get; set; }
        public int FaceFiltersPresetsLimit { get; set; }
        public bool AccessCommandApiAdvancedCommands { get; set; }
        public bool AccessRetargeting { get; set; }
        public bool AccessImportCharacter { get; set; }
        public bool AccessRecordingTriggerMessages { get; set; }
        public int CreatorSeatsLimit { get; set; }
        public bool DisableSyncing { get; set; }
    }

    public class RmpTeamTag
    {
    }

    public class RmpTeamAssetCount
    {
    }

    public class RmpTrialSubscription
    {
    }

    public class RmpTeamAvatar
    {
        public string image_url { get; set; }
    }

    public class RmpUser
    {
        public UserId user_id { get; set; }
        public string email { get; set; }
        public string role { get; set; }
    }

    public class RmpUserAvatar
    {
        public UserId user_id { get; set; }
        public string image_url { get; set; }
    }

    public class RmpTeamUsersLastSeen
    {
        public TeamId team_id { get; set; }
        public UserId user_id { get; set; }

        /// <summary>Unix time in seconds.</summary>
        public int last_seen { get; set; }
    }

    /// <summary>The devices a user has signed in on for one team, and how many the team allows.</summary>
    public class RmpUserDevices
    {
        public TeamId team_id { get; set; }
        public UserId user_id { get; set; }
        public int device_limit { get; set; }
        public List<RmpDevice> devices { get; set; } = new List<RmpDevice>();
    }

    public class RmpDevice
    {
        public string device_id { get; set; }
        public DateTime time_invoked { get; set; }
    }

    /// <summary>Another device asks this one to give up its seat in the team.</summary>
    public class RmpRevokeDeviceRequest
    {
        public TeamId team_id { get; set; }
        public UserId user_id { get; set; }
        public string device_id { get; set; }
    }

    public class RmpPreset : RmpAssetBase
    {
        public override string ID => preset_id;

        public string preset_id { get; set; }
        public TeamId team_id { get; set; }
        public UserId user_id { get; set; }
        public RmpPresetType PresetType { get; set; }

        /// <summary>The preset's settings as a JSON string.</summary>
        public string preset_data { get; set; }
    }

    public class RmpPromoTile
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Title { get; set; }
        public string Category { get; set; }
        public string ImageUrl { get; set; }
        public string Link { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
    }
}

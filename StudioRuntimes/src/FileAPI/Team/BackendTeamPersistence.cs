/*
 * Team persistence backed by the remote session rather than local files. Team lists, members,
 * assets, avatars and presets are fetched from or sent to the session's APIs, and the in-memory
 * RootData and TeamData hold the results. LoadTeams rebuilds RootData and derives a TeamExtraInfo
 * of plan entitlements for each team from its license. It falls back to defaults when the license
 * check throws or a trial is rejected. The selected team is stored in RootData per logged-in user,
 * so SetLoggedInUser should be called before SelectTeam or selectedTeamId. The bulk-update methods
 * throw NotSupportedException.
 */
using Entities;
using Entities.Abstractions.Generics;
using Entities.Abstractions.Helper;
using Entities.Helper;
using BeldaRel;
using BeldaRel.models;
using JalvorixTeams.models;
using JalvorixTeams.models.assets;
using JalvorixTeams.models.inputs;
using JalvorixTeams.models.ValueObjects;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace StudioRuntimes.FileAPI.Team
{
    public class BackendTeamPersistence : ITeamPersistence
    {
        private UserId _loggedInUserId;
        private readonly Session _session;
        /// <summary>
        /// Optional. When it is null, RejectTrial never rejects.
        /// </summary>
        private readonly IKeyValueStore _keyValueStore;

        /// <summary>
        /// Read from rootData on each access for the current _loggedInUserId, so it changes when
        /// either the user or the stored selection changes.
        /// </summary>
        public TeamId selectedTeamId => rootData.GetSelectedTeamId(_loggedInUserId);

        public BackendTeamPersistence(Session session , IKeyValueStore keyValueStore = null)
        {
            _session = session;
            _keyValueStore = keyValueStore;
        }
        public TeamData teamData { get; } = new TeamData();
        public RootData rootData { get; } = new RootData();

        public void Dispose()
        {
        }

        public async Task<bool> SelectTeam(TeamId teamId)
        {
            // Selecting the team that is already selected skips the session call and reports
            // success.
            if (selectedTeamId == teamId) return true;

            rootData.SetSelectedTeamId(_loggedInUserId, teamId);
            // Passes the value just stored, read back through rootData for the same user.
            await _session.SetCurrentTeamId(selectedTeamId);
            return true;
        }

        public Task UpdateTeams(List<RmpTeam> rmpTeams)
        {
            throw new NotSupportedException();
        }

        public Task UpdateTeamsExtraInfos(List<TeamExtraInfo> teamExtraInfos)
        {
            throw new NotSupportedException();
        }

        public Task UpdateTeamData(TeamData data)
        {
            throw new NotSupportedException();
        }

        public List<TeamExtraInfo> GetTeamsExtraInfo()
        {
            // Returns a new list, so later changes to rootData do not show up in it.
            return rootData.teamExtraInfos.Values.ToList();
        }

        public TeamExtraInfo FindTeamExtraInfos(TeamId teamId)
        {
            // An unknown team gives null rather than throwing.
            if (!rootData.teamExtraInfos.TryGetValue(teamId, out TeamExtraInfo teamExtraInfo))
            {
                return null;
            }
            return teamExtraInfo;
        }

        public Task<List<RmpPreset>> LoadPresets(TeamId teamId)
        {
            return _session.teamApi.ListPresets(teamId, true);
        }

        public Task<RmpPreset> CreateTeamPreset(TeamId teamId, RmpPreset rmpPreset)
        {
            // This method is not async, so the mismatch exception reaches the caller directly
            // instead of being stored in the returned Task.
            if (rmpPreset.team_id != teamId)
                throw new InvalidOperationException("TeamId mismatch");

            // Copies the preset field by field into the API input. Unlike the update path,
            // is_deleted is not copied here.
            var rmpPresetInput = new RmpPresetInput
            {
                team_id = teamId,
                preset_id = rmpPreset.preset_id,
                PresetType = rmpPreset.PresetType,
                name = rmpPreset.name,
                preset_data = rmpPreset.preset_data,
                last_modified = rmpPreset.last_modified,
                created_at = rmpPreset.created_at,
                created_by = rmpPreset.created_by,
                UserId = rmpPreset.user_id
            };
            return _session.teamApi.CreatePreset(rmpPresetInput, true);
           
        }

        public async Task UpdateTeamPreset(TeamId teamId, RmpPreset rmpPreset)
        {
            // This method is async, so the mismatch surfaces only when the returned Task is
            // awaited.
            if (rmpPreset.team_id != teamId)
                throw new InvalidOperationException("TeamId mismatch");

            var rmpPresetInput = new RmpPresetInput
            {
                team_id = teamId,
                preset_id = rmpPreset.preset_id,
                PresetType = rmpPreset.PresetType,
                name = rmpPreset.name,
                preset_data = rmpPreset.preset_data,
                is_deleted = rmpPreset.is_deleted,
                last_modified = rmpPreset.last_modified,
                created_at = rmpPreset.created_at,
                created_by = rmpPreset.created_by,
                UserId = rmpPreset.user_id
            };

            await _session.teamApi.UpdatePreset(rmpPresetInput, true);
        }

        public Task DeleteTeamPreset(TeamId teamId, string presetId)
        {
            return _session.teamApi.DeletePreset(presetId, teamId, true);
            
        }

        public void SetLoggedInUser(UserId loggedInUserId)
        {
            _loggedInUserId = loggedInUserId;
        }

        public async Task<List<RmpTeam>> LoadTeams()
        {
            // rootData is cleared only after the fetch completes, so a failed fetch leaves the
            // previous teams and extra infos in place.
            var teams = await _session.ListMyTeamsWithLicenses();
            rootData.Clear();
            rootData.teams.AddRange(teams);

            foreach (var team in teams)
            {
                // This default is kept if the license code below throws or the trial is rejected.
                // Its offline window is one minute under the minutes flag, otherwise one day.
                TeamExtraInfo teamExtraInfo = TeamExtraInfo.CreateDefaultInfo(team.team_id);
                teamExtraInfo.OfflineDuration = FeatureFlags.NewSyncingFramework.UseOfflineDaysAsMinutes
                    ? TimeSpan.FromMinutes(1)
                    : TimeSpan.FromDays(1);

                try
                {
                    var license = team.TeamLicense;

                    // Trial already consumed
                    if (RejectTrial(license))
                    {
                        //Take default params
                        Logger.GetLogger<BackendTeamPersistence>().Warning(
                            "Rejected trial for team {TeamId}, defaulting to starter plan",
                            team.team_id);
                        teamExtraInfo.TrialRejected = true;
                    }
                    else
                    {
                        var planEntitlements = license.PlanEntitlements;
                        // Zero OfflineDays means not set: Creator plans fall back to 1 and every
                        // other plan to 2. For example OfflineDays 0 on Creator gives 1, which
                        // becomes one day, or one minute under UseOfflineDaysAsMinutes.
                        int offlineDays = planEntitlements.OfflineDays != 0 ?
                            planEntitlements.OfflineDays : (license.Plan == RmpPlanType.Creator ? 1 : 2);
                        TimeSpan offlineDuration = FeatureFlags.NewSyncingFramework.UseOfflineDaysAsMinutes
                            ? TimeSpan.FromMinutes(offlineDays)
                            : TimeSpan.FromDays(offlineDays);

                        // Replaces the default object, so TrialRejected stays false and any field
                        // not listed keeps TeamExtraInfo's own default.
                        teamExtraInfo = new TeamExtraInfo()
                        {
                            TeamId = team.team_id,

                            PlanType = license.Plan,
                            ExpiresAt = license.ExpiresAtRelative,
                            OfflineDuration = offlineDuration,

                            AccessFaceCapture = planEntitlements.AccessFaceCapture,
                            AccessLiveStreaming = planEntitlements.AccessLiveStreaming,

                            AccessExportFileFormats = planEntitlements.AccessExportFileFormats,
                            AccessExportSkeletonPresetOverrides = planEntitlements.AccessExportSkeletonPresetOverrides,
                            AccessExportAdvancedOptions = planEntitlements.AccessExportAdvancedOptions,

                            ExportOptionsPresetsLimit = planEntitlements.ExportOptionsPresetsLimit,
                            ActorPresetsLimit = planEntitlements.ActorPresetsLimit,
                            FaceFiltersPresetsLimit = planEntitlements.FaceFiltersPresetsLimit,

                            AccessCommandApiAdvancedCommands = planEntitlements.AccessCommandApiAdvancedCommands,
                            AccessRetargeting = planEntitlements.AccessRetargeting,

                            AccessImportCharacter = planEntitlements.AccessImportCharacter,
                            AccessRecordingTriggerMessages = planEntitlements.AccessRecordingTriggerMessages,

                            CreatorSeatsLimit = planEntitlements.CreatorSeatsLimit,
                            DisableSyncing = planEntitlements.DisableSyncing
                        };
                    }
                }
                catch (Exception e)
                {
                    // Any exception, such as a null license or null entitlements, is logged and
                    // the default info is used. teamExtraInfo is only reassigned once construction
                    // finishes, so a partly built object is never stored.
                    Logger.GetLogger<BackendTeamPersistence>().WithSourceInfo().Warning(e,
                        "Failed to fetch TeamLicense for team {TeamId}, defaulting to starter plan",
                        team.team_id);
                }
                // Added on every path, so each fetched team gets an entry.
                rootData.teamExtraInfos.Add(team.team_id, teamExtraInfo);
            }

            // Returns rootData.teams itself, not a copy.
            return rootData.teams;
        }

        public Task<List<StudioUser>> LoadTeamMembers(TeamId teamId)
        {
            // Fetches members for selectedTeamId and replaces the contents of teamData.teamMembers
            // in place.
            return LoadDataTask(_session.ListTeamMembers(selectedTeamId), teamData.teamMembers);
        }

        public Task<List<RmpAsset>> LoadTeamAssets(TeamId teamId)
        {
            return LoadDataTask(_session.ListTeamAssets(teamId), teamData.teamAssets);
        }

        public Task LoadTeamMemberAvatars(TeamId teamId)
        {
            // Avatars are matched against teamData.teamMembers, so LoadTeamMembers must fill it
            // first. An empty list only logs a warning and returns a completed task.
            if (teamData.teamMembers.Count == 0)
            {
                Logger.GetLogger<BackendTeamPersistence>().Warning(GetType().Name + ".LoadTeamMemberAvatars() || Trying to load user avatars for 0 team members");
                return Task.CompletedTask;
            }
            
            // Runs on the thread pool. A failure in ListTeamMembersAvatars faults the returned
            // task. Failures for a single user are logged and skipped, so the remaining members
            // still get their avatars.
            return Task.Run(async () =>
            {
                var userAvatars = await _session.ListTeamMembersAvatars(teamId);
                
                foreach (var user in teamData.teamMembers)
                {
                    try
                    {
                        var currentUserAvatarMatch = userAvatars.Find(a => a.user_id == user.userId);
                        // Members with no matching entry, or with a blank image_url, keep their
                        // current avatar.
                        if (!string.IsNullOrWhiteSpace(currentUserAvatarMatch?.image_url))
                        {
                            var customAvatarData = await _session.GenerateAvatarFromURL(currentUserAvatarMatch.image_url);
                            user.UpdateAvatar(customAvatarData);
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.GetLogger<BackendTeamPersistence>().Warning($"Failed to load avatar for user: {user.userId}, with exception:{e}");
                    }
                }
            });
        }

        public Task<RmpTeamUsersLastSeen> ReportLastSeen(TeamId teamId)
        {
            return _session.ReportLastSeen(teamId);
        }

        /// <summary>
        /// Awaits the fetch and, when the result is non-null, replaces the list's contents in
        /// place, so existing references to the EventList see the new items; it returns that same
        /// list instance. A null result logs an error, leaves the list as it was and returns null.
        /// </summary>
        private async Task<List<T>> LoadDataTask<T>(Task<List<T>> task, EventList<T> list)
        {
            var collection = await task;
            if (collection == null)
            {
                Logger.GetLogger<BackendTeamPersistence>().Error("Cannot add incoming list as being null");
                return null;
            }
            list.Clear();
            list.AddRange(collection);
            return list;
        }

        private bool RejectTrial(RmpTeamLicense license)
        {
            // A trial is accepted when there is no store or the license has no TrialSubId.
            // Otherwise the first trial subscription seen for a plan is recorded under that plan's
            // key, and later licenses for the same plan are rejected when their TrialSubId differs
            // from the recorded one. The same id is accepted again.
            if (_keyValueStore == null || string.IsNullOrWhiteSpace(license.TrialSubId)) return false;
            var key = Obf($"trial_{license.Plan}");
            var value = Obf(license.TrialSubId);
            if (!_keyValueStore.HasKey(key))
            {
                _keyValueStore.SaveString(key, value);
                return false;
            }
            else
            {
                return _keyValueStore.LoadString(key) != value;
            }
        }
        
        private string Obf(string str)
        {
            // Base64 of the UTF-8 bytes with the '=' padding removed. For example "ab" becomes
            // "YWI=" and then "YWI".
            return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(str)).Replace("=", "");
        }
    }
}

/*
 * Fronts a team persistence layer for team selection, preset edits and team list loading, and
 * wraps the longer steps in progress tasks from its ProgressionAPI base. Team and root data are
 * read live from the persistence object rather than cached here. SelectTeam and SelectTeamForSync
 * both store the selected id and load members; only SelectTeam reports progress and raises
 * onTeamChanged, while SelectTeamForSync also waits for presets. Preset edits can raise
 * onSyncRequested, and the stored selection decides the offline duration that is reported.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Entities.Helper;
using BeldaRel.models;
using JalvorixTeams.models;
using JalvorixTeams.models.ValueObjects;
using Serilog;
using StudioRuntimes.Exceptions;
using StudioRuntimes.Syncing;

namespace StudioRuntimes.FileAPI.Team
{
    public class TeamAPI : ProgressionAPI, ITeamAPI
    {
        /// <summary>
        /// Returned by GetOfflineDuration when no team is selected or the selected team has no
        /// extra info entry.
        /// </summary>
        private readonly TimeSpan _fallbackOfflineTimeSpan = TimeSpan.FromDays(1);

        private readonly ILogger _logger;
        private readonly ITeamPersistence _teamPersistence;
        
        public event EventHandler<TeamChangedEventArgs> onTeamChanged;
        public event EventHandler<RaiseSyncEventArgs> onSyncRequested;

        public TeamData teamData => _teamPersistence.teamData;
        public RootData rootData => _teamPersistence.rootData;

        public TeamId selectedTeamId { get; private set; }

        public TeamAPI(ILogger logger, ITeamPersistence teamPersistence)
        {
            _logger = logger.ForContext<TeamAPI>();
            _teamPersistence = teamPersistence;
        }

        public virtual void Dispose()
        {

        }
        
        public List<TeamExtraInfo> GetTeamsExtraInfo()
        {
            return _teamPersistence.GetTeamsExtraInfo();
        }
        
        public TeamExtraInfo GetTeamExtraInfo(TeamId teamId)
        {
            // First throws InvalidOperationException when no entry has a matching TeamId.
            return GetTeamsExtraInfo().First(x => x.TeamId == teamId);
        }
        
        public RmpTeam GetTeam(TeamId teamId)
        {
            return _teamPersistence.rootData.teams.Find(x => x.team_id == teamId);
        }

        public virtual async Task<bool> SelectTeam(TeamId teamId)
        {
            // Null is rejected before any progress task is created or the selection changes.
            if (teamId == null) throw new ArgumentNullException(nameof(teamId));

            var selectTeamProgressor = CreateAutoProgressingTask("Loading selected team", StudioRuntimeTaskId.SelectingTeam, duration: 20f);
            selectTeamProgressor.Report(0.1f);
            
            _logger.Information($"[{_teamPersistence.GetType().Name}]: Selecting as active team: {teamId}");
           
            // The id is stored before the persistence calls, so it stays set even if SelectTeam or
            // LoadTeamMembers below throws.
            selectedTeamId = teamId;
            await _teamPersistence.SelectTeam(selectedTeamId);
            selectTeamProgressor.Report(0.3f);
            
            await _teamPersistence.LoadTeamMembers(teamId);
            selectTeamProgressor.Report(0.5f);
            
            // Avatar loading and last-seen reporting are started without awaiting, so the reports
            // 0.7 and 0.9 only mark that they were launched, not that they finished.
            TaskHelper.FireAndForgetExecute(_teamPersistence.LoadTeamMemberAvatars(teamId));
            selectTeamProgressor.Report(0.7f);
            
            TaskHelper.FireAndForgetExecute(_teamPersistence.ReportLastSeen(teamId));
            selectTeamProgressor.Report(0.9f);
            
            var team = GetTeam(teamId);
            // Handlers get the team found in rootData, which can be null if the id is not among
            // the loaded teams.
            onTeamChanged?.Invoke(this, new TeamChangedEventArgs(team));

            FinalizeProgressionTask(selectTeamProgressor);
            return true;
        }

        /// <summary>
        /// Selects a team without progress reporting or onTeamChanged; members and presets load
        /// concurrently, and both must finish before avatars and last-seen reporting are started.
        /// </summary>
        public async Task SelectTeamForSync(TeamId teamId)
        {
            selectedTeamId = teamId;
            await _teamPersistence.SelectTeam(selectedTeamId);
            
            var teamMemberTask = _teamPersistence.LoadTeamMembers(teamId);
            var presetTask = _teamPersistence.LoadPresets(teamId);

            await Task.WhenAll(teamMemberTask, presetTask);
                
            TaskHelper.FireAndForgetExecute(_teamPersistence.LoadTeamMemberAvatars(teamId));
            TaskHelper.FireAndForgetExecute(_teamPersistence.ReportLastSeen(teamId));
        }

        public TimeSpan GetOfflineDuration()
        {
            if (selectedTeamId == null || !_teamPersistence.rootData.teamExtraInfos.TryGetValue(selectedTeamId, out var info))
            {
                return _fallbackOfflineTimeSpan;
            }

            return info.OfflineDuration;
        }

        public async Task<RmpPreset> CreateTeamPreset(TeamId teamId, RmpPreset rmpPreset, bool raiseSync)
        {
            var newRmpPreset = await _teamPersistence.CreateTeamPreset(teamId, rmpPreset);

            // With raiseSync false the preset is still created through persistence, but no sync
            // request is raised.
            if (raiseSync)
            {
                onSyncRequested?.Invoke(this, new RaiseSyncEventArgs(teamId));
            }
            
            return newRmpPreset;
        }
        
        public async Task UpdateTeamPreset(TeamId teamId, RmpPreset rmpPreset, bool raiseSync)
        {
            await _teamPersistence.UpdateTeamPreset(teamId, rmpPreset);

            if (raiseSync)
            {
                onSyncRequested?.Invoke(this, new RaiseSyncEventArgs(teamId));
            }
        }
        
        public async Task DeleteTeamPreset(TeamId teamId, string presetId, bool raiseSync)
        {
            await _teamPersistence.DeleteTeamPreset(teamId, presetId);

            if (raiseSync)
            {
                onSyncRequested?.Invoke(this, new RaiseSyncEventArgs(teamId));
            }
        }

        public async Task UpdateTeams(List<RmpTeam> rmpTeams, List<TeamExtraInfo> teamExtraInfos)
        {
            // Extra infos are written before the team list, one after the other, inside a single
            // task that the progress wrapper tracks as one unit.
            var asyncTask = Task.Run(async () =>
            {
                await _teamPersistence.UpdateTeamsExtraInfos(teamExtraInfos);
                await _teamPersistence.UpdateTeams(rmpTeams);
            });

            await ExecuteProgressionTask(asyncTask, "Loading teams", StudioRuntimeTaskId.LoadingTeams);
        }
        
        public async Task UpdateTeamData(TeamData data)
        {
            var asyncTask = _teamPersistence.UpdateTeamData(data);

            await ExecuteProgressionTask(asyncTask, "Loading teams", StudioRuntimeTaskId.LoadingTeams);
        }

        public async Task<List<RmpTeam>> LoadTeams()
        {
            var loadDataTask = _teamPersistence.LoadTeams();
            
            await ExecuteProgressionTask(loadDataTask, "Loading teams", StudioRuntimeTaskId.LoadingTeams);
            
            return loadDataTask.Result;
        }

        public Task<List<RmpPreset>> LoadPresets(TeamId teamId)
        {
            return _teamPersistence.LoadPresets(teamId);
        }
        
        public StudioUser GetTeamUserById(UserId userId)
        {
            // Searches only teamData.teamMembers and returns null when no member has this userId.
            return teamData.teamMembers.Find(x => x.userId == userId);
        }
        
        public string GetTeamUsernameById(UserId userId)
        {
            // A missing member raises UserNotFoundException instead of yielding a null name.
            return (GetTeamUserById(userId) ?? throw new UserNotFoundException(userId)).displayName;
        }

        public void SetLoggedInUser(UserId userId)
        {
            _teamPersistence.SetLoggedInUser(userId);
        }
    }
}

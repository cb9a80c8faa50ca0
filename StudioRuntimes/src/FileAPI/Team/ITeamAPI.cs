/*
 * Team-level API, disposable and extending IProgressionAPI. It exposes the selected team and its
 * team and root data, loads teams and a team's presets, switches the selected team, and creates,
 * updates and deletes team presets. Team changes and sync requests are announced through
 * onTeamChanged and onSyncRequested.
 */
using EntityTypes;
using BeldaRel.models;
using JalvorixTeams.models;
using JalvorixTeams.models.ValueObjects;
using StudioRuntimes.Syncing;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace StudioRuntimes.FileAPI.Team
{
    public interface ITeamAPI : IProgressionAPI, IDisposable
    {
        event EventHandler<TeamChangedEventArgs> onTeamChanged;
        event EventHandler<RaiseSyncEventArgs> onSyncRequested;


        TeamId selectedTeamId { get; }
        TeamData teamData { get; }
        RootData rootData { get; }

        Task<List<RmpTeam>> LoadTeams();
        RmpTeam GetTeam(TeamId teamId);

        List<TeamExtraInfo> GetTeamsExtraInfo();
        TeamExtraInfo GetTeamExtraInfo(TeamId teamId);

        Task<List<RmpPreset>> LoadPresets(TeamId teamId);

        Task<bool> SelectTeam(TeamId teamId);

        /// <summary>
        /// Takes teams and their extra info together, whereas ITeamPersistence stores them through
        /// two separate calls.
        /// </summary>
        Task UpdateTeams(List<RmpTeam> rmpTeams, List<TeamExtraInfo> teamExtraInfos);
        Task UpdateTeamData(TeamData data);

        [Obsolete("FIXME")]
        Task SelectTeamForSync(TeamId teamId);

        TimeSpan GetOfflineDuration();

        /// <summary>
        /// raiseSync defaults to true on all three preset methods, so a caller must pass false
        /// explicitly to change that.
        /// </summary>
        Task<RmpPreset> CreateTeamPreset(TeamId teamId, RmpPreset rmpPreset, bool raiseSync = true);
        Task UpdateTeamPreset(TeamId teamId, RmpPreset rmpPreset, bool raiseSync = true);
        Task DeleteTeamPreset(TeamId teamId, string presetId, bool raiseSync = true);

        StudioUser GetTeamUserById(UserId userId);
        string GetTeamUsernameById(UserId userId);

        void SetLoggedInUser(UserId userId);
    }
}

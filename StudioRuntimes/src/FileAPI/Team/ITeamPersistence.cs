/*
 * Storage side of team data. It holds the current team data, root data and selected team, and it
 * loads a team's assets, members, member avatars and presets. It also reports last-seen times and
 * stores teams, extra infos and team data. Unlike ITeamAPI, its preset methods take no raiseSync
 * flag, and it declares no events.
 */
using EntityTypes;
using BeldaRel.models;
using JalvorixTeams.models;
using JalvorixTeams.models.assets;
using JalvorixTeams.models.ValueObjects;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace StudioRuntimes.FileAPI.Team
{
    public interface ITeamPersistence : System.IDisposable
    {
        TeamData teamData { get; }
        RootData rootData { get; }
        TeamId selectedTeamId { get; }

        Task<List<RmpAsset>> LoadTeamAssets(TeamId teamId);
        /// <summary>
        /// Returns a bare Task, so no avatars are handed back by this call itself.
        /// </summary>
        Task LoadTeamMemberAvatars(TeamId teamId);
        Task<List<StudioUser>> LoadTeamMembers(TeamId teamId);
        Task<List<RmpTeam>> LoadTeams();
        Task<RmpTeamUsersLastSeen> ReportLastSeen(TeamId teamId);
        Task<bool> SelectTeam(TeamId teamId);

        Task UpdateTeams(List<RmpTeam> rmpTeams);
        Task UpdateTeamsExtraInfos(List<TeamExtraInfo> teamExtraInfos);
        Task UpdateTeamData(TeamData data);

        List<TeamExtraInfo> GetTeamsExtraInfo();
        /// <summary>
        /// Looks up one team's extra info by id.
        /// </summary>
        TeamExtraInfo FindTeamExtraInfos(TeamId teamId);

        Task<List<RmpPreset>> LoadPresets(TeamId teamId);

        Task<RmpPreset> CreateTeamPreset(TeamId teamId, RmpPreset rmpPreset);
        Task UpdateTeamPreset(TeamId teamId, RmpPreset rmpPreset);
        Task DeleteTeamPreset(TeamId teamId, string presetId);

        void SetLoggedInUser(UserId loggedInUserId);
    }
}

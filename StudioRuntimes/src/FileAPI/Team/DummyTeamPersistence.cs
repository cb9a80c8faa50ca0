/*
 * In-memory ITeamPersistence that needs no backend. Loading members and assets gives empty lists,
 * avatar loading completes at once, LoadTeams offers one fixed test team, and SelectTeam only
 * records the id. The preset, update, extra-info and SetLoggedInUser methods all throw
 * NotSupportedException, so callers that need them cannot use this type.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BeldaRel.models;
using JalvorixTeams.models;
using JalvorixTeams.models.assets;
using JalvorixTeams.models.ValueObjects;

namespace StudioRuntimes.FileAPI.Team
{
    public class DummyTeamPersistence : ITeamPersistence
    {
        public TeamId selectedTeamId { get; private set; }

        public Task<List<RmpAsset>> LoadTeamAssets(TeamId teamId)
        {
            return Task.FromResult(new List<RmpAsset>());
        }

        public Task LoadTeamMemberAvatars(TeamId teamId)
        {
            return Task.CompletedTask;
        }

        public Task<List<StudioUser>> LoadTeamMembers(TeamId teamId)
        {
            return Task.FromResult(new List<StudioUser>());
        }

        public Task<List<RmpTeam>> LoadTeams()
        {
            // Appends to rootData.teams without clearing it, so each call adds one more copy of
            // the fixed team. The returned list is rootData.teams itself.
            rootData.teams.AddRange(new List<RmpTeam>
            {
                new RmpTeam {team_id=TeamId.FromString("de3b1e54-1faf-4f8a-869b-6bf78675c879"),name="DummyTestTeam1"}
            });

            return Task.FromResult<List<RmpTeam>>(rootData.teams);
        }

        public Task<RmpTeamUsersLastSeen> ReportLastSeen(TeamId teamId)
        {
            // Builds a record with a newly generated user id and the current Unix time in seconds,
            // cast to int.
            return Task.FromResult(new RmpTeamUsersLastSeen
            {
                team_id = teamId,
                user_id = UserId.New(),
                last_seen = (int)DateTimeOffset.UtcNow.ToUnixTimeSeconds()
            });
        }

        public Task<bool> SelectTeam(TeamId teamId)
        {
            // Stores the id as given with no check, null included.
            selectedTeamId = teamId;
            return Task.FromResult(true);
        }

        public Task UpdateTeams(List<RmpTeam> rmpTeams)
        {
            throw new NotSupportedException(nameof(UpdateTeams));
        }

        public Task UpdateTeamsExtraInfos(List<TeamExtraInfo> teamExtraInfos)
        {
            throw new NotSupportedException();
        }

        public Task UpdateTeamData(TeamData data)
        {
            throw new NotSupportedException(nameof(UpdateTeamData));
        }

        public List<TeamExtraInfo> GetTeamsExtraInfo()
        {
            throw new NotSupportedException();
        }

        public TeamExtraInfo FindTeamExtraInfos(TeamId teamId)
        {
            throw new NotSupportedException();
        }

        public Task<List<RmpPreset>> LoadPresets(TeamId teamId)
        {
            throw new NotSupportedException();
        }



        public Task<RmpPreset> CreateTeamPreset(TeamId teamId, RmpPreset rmpPreset)
        {
            throw new NotSupportedException();
        }

        public Task UpdateTeamPreset(TeamId teamId, RmpPreset rmpPreset)
        {
            throw new NotSupportedException();
        }

        public Task DeleteTeamPreset(TeamId teamId, string presetId)
        {
            throw new NotSupportedException();
        }

        public void SetLoggedInUser(UserId loggedInUserId)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Nothing in this class fills teamData, so its lists start and stay empty unless a caller
        /// changes them.
        /// </summary>
        public TeamData teamData { get; private set; } = new TeamData();
        public RootData rootData { get; } = new RootData();

        public void Dispose()
        {
        }
    }
}

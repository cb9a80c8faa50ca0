/*
 * Stores team information on disk in two layers. A root file (RootData) holds the team list,
 * per-team extra info, and each user's selected team. Per-team TeamData (members, assets, presets)
 * is loaded and saved by the LocalDataPersistenceBase base through LoadData and SaveData, keyed by
 * team id. SetLoggedInUser should run before any selection call because the selection is looked up
 * by the stored user id. SelectTeam records the choice, saves the root file, then clears and
 * reloads TeamData, and later preset and team-data edits are saved under that selected team.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Entities.Abstractions.Generics;
using Entities.Abstractions.Helper.IO;
using Entities.Persistence.Serializer;
using Newtonsoft.Json;
using BeldaRel.models;
using JalvorixTeams.models;
using JalvorixTeams.models.assets;
using JalvorixTeams.models.ValueObjects;
using StudioRuntimes.Utilities;

namespace StudioRuntimes.FileAPI.Team
{
    public class LocalTeamPersistence : LocalDataPersistenceBase<TeamData>, ITeamPersistence
    {
        /// <summary>
        /// Read only by SaveRootData; LoadRootData always tries to decrypt and falls back to raw
        /// bytes.
        /// </summary>
        private readonly bool _encrypt;
        public TeamData teamData => data;
        /// <summary>
        /// Looked up in rootData on every read for the current _userId, and null while that user
        /// has no stored selection.
        /// </summary>
        public TeamId selectedTeamId => rootData.GetSelectedTeamId(_userId);
        public RootData rootData { get; } = new RootData();

        private const string TEAM_DATA_FILE_NAME = "TeamData.json";

        private UserId _userId;

        public LocalTeamPersistence(string applicationPath, bool encrypt = true)
            : base(applicationPath, null)
        {
            _encrypt = encrypt;
        }

        protected override string GetDataFileName()
        {
            return TEAM_DATA_FILE_NAME;
        }

        /// <summary>
        /// Copies into the existing lists instead of replacing them, so references already handed
        /// out (for example by LoadTeamAssets) keep pointing at current data.
        /// </summary>
        protected override void UpdateFromLocalFile(TeamData teamData)
        {
            data.teamMembers.Clear();
            data.teamMembers.AddRange(teamData.teamMembers);
            data.teamAssets.Clear();
            data.teamAssets.AddRange(teamData.teamAssets);
            data.teamPresets.Clear();
            data.teamPresets.AddRange(teamData.teamPresets);
        }

        public Task<List<RmpAsset>> LoadTeamAssets(TeamId teamId)
        {
            // The teamId argument is not consulted; the live list for the currently loaded team is
            // returned, not a copy, so callers that modify it change the in-memory data.
            return Task.FromResult<List<RmpAsset>>(teamData.teamAssets);
        }

        private string GetRootDataPath()
        {
            // Root path is applicationPath, the platform separator, then the name from
            // GetDataFileName, e.g. "app/TeamData.json" on Unix.
            return $"{applicationPath}{System.IO.Path.DirectorySeparatorChar}{GetDataFileName()}";
        }

        public Task LoadTeamMemberAvatars(TeamId teamId)
        {
            return Task.CompletedTask;
        }

        public Task<List<StudioUser>> LoadTeamMembers(TeamId teamId)
        {
            return Task.FromResult<List<StudioUser>>(teamData.teamMembers);
        }

        /// <summary>
        /// When no root file exists, LoadRootData returns without change and the in-memory list is
        /// returned, which is empty on a first run.
        /// </summary>
        public async Task<List<RmpTeam>> LoadTeams()
        {
            await LoadRootData();
            return rootData.teams;
        }

        /// <summary>
        /// Builds a fresh record with a new id from UserId.New() and the current time as Unix
        /// seconds cast to int; nothing is stored.
        /// </summary>
        public Task<RmpTeamUsersLastSeen> ReportLastSeen(TeamId teamId)
        {
            return Task.FromResult(new RmpTeamUsersLastSeen
            {
                team_id = teamId,
                user_id = UserId.New(),
                last_seen = (int)DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            });
        }

        public async Task<bool> SelectTeam(TeamId teamId)
        {
            // When the team is already selected, the existence check and the root save are
            // skipped, but the team data below is still cleared and reloaded.
            if (selectedTeamId != teamId)
            {
                // All returns true on an empty list, so before any teams are loaded every new id
                // fails here.
                if (rootData.teams.All(x => x.team_id != teamId))
                {
                    throw new Exception("Team not found.");
                }
                rootData.SetSelectedTeamId(_userId, teamId);
                await SaveRootData();
            }

            // Dropping the previous team's entries first keeps them from mixing with what LoadData
            // brings in for the new team.
            teamData.teamPresets.Clear();
            teamData.teamAssets.Clear();
            teamData.teamMembers.Clear();
            await LoadData(rootData.GetSelectedTeamId(_userId), null);
            return true;
        }

        public async Task UpdateTeams(List<RmpTeam> rmpTeams)
        {
            rootData.teams.Clear();
            rootData.teams.AddRange(rmpTeams);
            await SaveRootData();
        }

        public async Task UpdateTeamsExtraInfos(List<TeamExtraInfo> teamExtraInfos)
        {
            rootData.teamExtraInfos.Clear();
            foreach (var teamExtraInfo in teamExtraInfos)
            {
                // Add throws on a duplicate TeamId, which leaves the dictionary partly filled and
                // the root file unsaved.
                rootData.teamExtraInfos.Add(teamExtraInfo.TeamId, teamExtraInfo);
            }

            await SaveRootData();
        }

        /// <summary>
        /// Replaces members and assets only; the presets already in memory are kept and saved with
        /// them.
        /// </summary>
        public async Task UpdateTeamData(TeamData data)
        {
            teamData.teamMembers.Clear();
            teamData.teamMembers.AddRange(data.teamMembers);
            teamData.teamAssets.Clear();
            teamData.teamAssets.AddRange(data.teamAssets);
            await SaveData(selectedTeamId);
        }

        public List<TeamExtraInfo> GetTeamsExtraInfo()
        {
            // Returns a new list, so adding or removing entries in it does not touch rootData.
            return rootData.teamExtraInfos.Values.ToList();
        }

        public TeamExtraInfo FindTeamExtraInfos(TeamId teamId)
        {
            return rootData.teamExtraInfos.TryGetValue(teamId, out var info) ? info : null;
        }

        public Task<List<RmpPreset>> LoadPresets(TeamId teamId)
        {
            return Task.FromResult(teamData.teamPresets);
        }

        public async Task<RmpPreset> CreateTeamPreset(TeamId teamId, RmpPreset rmpPreset)
        {
            // Both the requested team and the preset's own team_id must equal the selected team.
            // For example, with team A selected, a call for B or a preset tagged B throws.
            if (teamId != selectedTeamId || teamId != rmpPreset.team_id)
            {
                throw new System.InvalidOperationException("TeamId mismatch");
            }
            teamData.teamPresets.Add(rmpPreset);
            await SaveData(selectedTeamId);
            return rmpPreset;
        }
        public async Task UpdateTeamPreset(TeamId teamId, RmpPreset rmpPreset)
        {
            if (teamId != selectedTeamId || teamId != rmpPreset.team_id)
            {
                throw new System.InvalidOperationException("TeamId mismatch");
            }
            // The stored object is updated field by field rather than swapped out, so any
            // reference to it held elsewhere sees the new values; preset_id and team_id stay as
            // they were.
            var item = teamData.teamPresets.Find(x => x.team_id == teamId && x.preset_id == rmpPreset.preset_id);
            if (item == null)
            {
                throw new System.InvalidOperationException("RmpPreset with id:" + rmpPreset.preset_id + " not found");
            }

            item.PresetType = rmpPreset.PresetType;
            item.name = rmpPreset.name;
            item.preset_data = rmpPreset.preset_data;
            item.last_modified = rmpPreset.last_modified;
            item.created_at = rmpPreset.created_at;
            item.created_by = rmpPreset.created_by;
            await SaveData(selectedTeamId);
        }

        public async Task DeleteTeamPreset(TeamId teamId, string presetId)
        {
            // No team check is made, and the file is written only when something was removed, so
            // deleting an unknown id causes no write.
            int removedCount = teamData.teamPresets.RemoveAll(x => x.team_id == teamId && x.preset_id == presetId);
            if (removedCount > 0)
            {
                await SaveData(selectedTeamId);
            }
        }

        public void SetLoggedInUser(UserId loggedInUserId)
        {
            _userId = loggedInUserId;
        }

        private async Task LoadRootData()
        {
            var rootDataFilePath = GetRootDataPath();
            if (!IOHelper.FileExists(rootDataFilePath))
            {
                return;
            }

            byte[] unserializedData;
            byte[] encodedData = await IOHelper.ReadFileBytesAsync(rootDataFilePath);
            //encryption header for files is using Base64 encoded text
            //if failed it likely indicates legacy files where
            //we have to avoid decoding base64 to text as we perform the decryption with original serialized data
            try
            {
                unserializedData = Convert.FromBase64String(Encoding.ASCII.GetString(encodedData));
                unserializedData = CryptoHelper.Decrypt(unserializedData);
            }
            catch (Exception)
            {
                unserializedData = encodedData;
            }

            // UpdateFrom refills the existing rootData instead of replacing it, so the instance
            // exposed by the property stays the same; a deserialization error propagates to the
            // caller.
            rootData.UpdateFrom(RootData.Deserialize(dataSerializer, unserializedData));
        }

        private async Task SaveRootData()
        {
            var serializedData = RootData.Serialize(dataSerializer, rootData);
            // Encrypt, Base64-encode, then take ASCII bytes, the reverse of the decode order in
            // LoadRootData.
            var encodedData = _encrypt ?
                Encoding.ASCII.GetBytes(Convert.ToBase64String(CryptoHelper.Encrypt(serializedData))) :
                serializedData;
            await IOHelper.WriteToFileAsync(GetRootDataPath(), encodedData);
        }
    }

    public class RootData
    {
        public readonly EventList<RmpTeam> teams = new EventList<RmpTeam>();
        public readonly Dictionary<TeamId, TeamExtraInfo> teamExtraInfos = new Dictionary<TeamId, TeamExtraInfo>();
        /// <summary>
        /// Keyed by UserId, so several users on one machine each keep their own selected team.
        /// </summary>
        private readonly Dictionary<UserId, TeamId> _selectedTeamPerUser = new Dictionary<UserId, TeamId>();

        public TeamId GetSelectedTeamId(UserId userId)
        {
            return _selectedTeamPerUser.TryGetValue(userId, out var teamId) ? teamId : null;
        }

        public void SetSelectedTeamId(UserId userId, TeamId teamId)
        {
            _selectedTeamPerUser[userId] = teamId;
        }

        /// <summary>
        /// Converts value-object keys to strings through their Value so that the Persisted shape
        /// has only string keys.
        /// </summary>
        public static byte[] Serialize(IDataSerializer dataSerializer, RootData rootData)
        {
            var serializableData = new Persisted();
            foreach (var item in rootData._selectedTeamPerUser)
            {
                serializableData.selectedTeamPerUser.Add(item.Key.Value, item.Value.Value);
            }
            serializableData.teams.AddRange(rootData.teams);

            foreach (var item in rootData.teamExtraInfos)
            {
                serializableData.teamExtraInfos.Add(item.Key.Value, item.Value);
            }

            return dataSerializer.Serialize(serializableData);
        }

        /// <summary>
        /// Reverses Serialize with FromString; a duplicate key in the raw data makes Add throw.
        /// </summary>
        public static RootData Deserialize(IDataSerializer dataSerializer, byte[] rawData)
        {
            var serializableData = dataSerializer.Deserialize<Persisted>(rawData);
            var rootData = new RootData();
            foreach (var item in serializableData.selectedTeamPerUser)
            {
                rootData._selectedTeamPerUser.Add(UserId.FromString(item.Key), TeamId.FromString(item.Value));
            }

            foreach (var item in serializableData.teamExtraInfos)
            {
                rootData.teamExtraInfos.Add(TeamId.FromString(item.Key), item.Value);
            }

            rootData.teams.AddRange(serializableData.teams);
            return rootData;
        }

        /// <summary>
        /// Per-user selections are left in place; only teams and extra infos are emptied.
        /// </summary>
        public void Clear()
        {
            teams.Clear();
            teamExtraInfos.Clear();
        }

        /// <summary>
        /// Replaces all three collections with the other instance's entries, including the
        /// selections that Clear does not touch.
        /// </summary>
        public void UpdateFrom(RootData other)
        {
            teams.Clear();
            teams.AddRange(other.teams);

            teamExtraInfos.Clear();
            foreach (var item in other.teamExtraInfos)
            {
                teamExtraInfos.Add(item.Key, item.Value);
            }

            _selectedTeamPerUser.Clear();
            foreach (var item in other._selectedTeamPerUser)
            {
                _selectedTeamPerUser.Add(item.Key, item.Value);
            }
        }

        /// <summary>
        /// String-keyed mirror of RootData, used only as the serializer's input and output.
        /// </summary>
        private class Persisted
        {
            public readonly EventList<RmpTeam> teams = new EventList<RmpTeam>();
            public readonly Dictionary<string, TeamExtraInfo> teamExtraInfos = new Dictionary<string, TeamExtraInfo>();
            public readonly Dictionary<string, string> selectedTeamPerUser = new Dictionary<string, string>();
        }
    }

    public class TeamData
    {
        public readonly EventList<StudioUser> teamMembers = new EventList<StudioUser>();
        public readonly EventList<RmpAsset> teamAssets = new EventList<RmpAsset>();
        /// <summary>
        /// Unlike the other two collections, presets use a plain List, and SelectTeam and
        /// UpdateTeamData handle them differently.
        /// </summary>
        public readonly List<RmpPreset> teamPresets = new List<RmpPreset>();
    }
}

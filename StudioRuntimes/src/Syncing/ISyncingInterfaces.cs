/*
 * Contracts for three sync services (scenes, a team's dashboard, and team data with presets), each
 * reporting start, progress and completion through events and exposing what it is syncing as an
 * EventList. The dashboard and scene services work together: a dashboard request with
 * triggerSceneSync can lead to a scene sync, and SyncTeam is given the SceneSyncing to use.
 */
using System;
using System.Threading.Tasks;
using Entities.Abstractions.Generics;
using JalvorixTeams.models;
using JalvorixTeams.models.ValueObjects;
using StudioRuntimes.FileAPI.Dashboard;
using StudioRuntimes.FileAPI.Scene;

namespace StudioRuntimes.Syncing
{
    /// <summary>
    /// Syncs the assets of scenes between the local store and the cloud (see <see cref="SceneSyncing"/>).
    /// </summary>
    public interface ISceneSyncing
    {
        event EventHandler<SyncingSceneStartedArgs> onSyncingStarted;
        event EventHandler<SyncProgressEventArgs> onSyncingProgress;
        event EventHandler<SyncingSceneCompletedArgs> onSyncingCompleted;

        EventList<SyncedScene> scenes { get; }

        SceneAPI TryGetAttachedSceneAPI(TeamId teamId, ProjectId projectId, SceneId sceneId);
        void AttachEvents(SceneAPI sceneAPI, TeamId teamId, ProjectId projectId, SceneId sceneId);
        void DetachEvents(SceneAPI sceneAPI);
        SyncQueuedJob RequestSync(SceneAPI sceneAPI, TeamId teamId, ProjectId projectId, SceneId sceneId, bool syncNow = false, bool stopOnRemoteChanges = true, IProgress<SyncProgressEventArgs> progress = null);
    }

    /// <summary>
    /// Syncs a team's projects and scenes list (the dashboard) between the local store and the cloud
    /// (see <see cref="DashboardSyncing"/>).
    /// </summary>
    public interface IDashboardSyncing
    {
        /// <summary>
        /// In DashboardSyncing, this is raised for a team after a dashboard sync that reports
        /// changes, with the team id in the args.
        /// </summary>
        event EventHandler<ChangesEventArgs> RemoteChanged;
        /// <summary>
        /// Raised when a dashboard sync gets an Unauthorized API answer, after that team's queued
        /// jobs have been failed.
        /// </summary>
        event EventHandler onUserLogout;
        event EventHandler onSyncingStarted;
        event EventHandler<SyncProgressEventArgs> onSyncingProgress;
        event EventHandler<SyncingDashboardCompletedArgs> onSyncingCompleted;

        EventList<SyncingDashboardItem> syncingItems { get; }

        Task<byte[]> GetThumbnailForScene(RmpScene scene, Action<byte[]> onLoadRemoteSuccess);
        Task<RmpProjectSceneThumbnail> UploadSceneThumbnailAsync(SceneId sceneId, ProjectId projectId, TeamId teamId, byte[] buffer);
        Task SyncTeam(TeamId teamId, SceneSyncing sceneSyncing, Func<TeamId, ProjectId, SceneId, Task<SceneAPI>> localSceneAPIFactory, Func<TeamId, Task> refreshLocalDashboard, IProgress<float> progress);
        /// <summary>
        /// In DashboardSyncing, queued requests are handled later by the sync timer, with one
        /// dashboard sync per team. triggerSceneSync also syncs the scene, but only when sceneId is
        /// not null. Among a team's queued requests, the first non-null dashboardAPI is used.
        /// </summary>
        void RequestSync(TeamId teamId, ProjectId projectId, SceneId sceneId = null, bool triggerSceneSync = false, DashboardAPI dashboardAPI = null);
    }

    /// <summary>
    /// Syncs team data and presets between the local store and the cloud (see <see cref="TeamSyncing"/>).
    /// </summary>
    public interface ITeamSyncing
    {
        event EventHandler onSyncingStarted;
        event EventHandler<SyncProgressEventArgs> onSyncingProgress;
        event EventHandler<SyncingTeamCompletedArgs> onSyncingCompleted;

        bool isSyncing { get; }
        EventList<SyncingDashboardItem> syncingItems { get; }

        Task SyncTeams(Action<float> onProgress = null);
        Task SyncTeamData(UserId userId, TeamId teamId, IProgress<float> progress);
        void RequestSync(TeamId teamId, ProjectId projectId, SceneId sceneId, bool triggerSceneSync = false);
    }
}

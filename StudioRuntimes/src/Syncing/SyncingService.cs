/*
 * Defines the event arguments and queued-job records for syncing teams, dashboards and scenes.
 * Started, completed, progress and change events each carry identifiers and, where relevant, an
 * optional exception. A SyncQueuedJob wraps a TaskCompletionSource, so code holding the job can
 * await EnqueuedTask until SetResult, SetCanceled or SetException completes it. Each dashboard or
 * scene queue record bundles an API object, ids and flags with a fresh job made in its
 * constructor.
 */
using StudioRuntimes.FileAPI.Dashboard;
using StudioRuntimes.FileAPI.Scene;
using System;
using System.Threading.Tasks;

namespace StudioRuntimes.Syncing
{
    /// <summary>
    /// Only the team id is required; project, scene and asset ids default to null, so handlers must
    /// allow for each being absent.
    /// </summary>
    public class RaiseSyncEventArgs : EventArgs
    {
        public JalvorixTeams.models.ValueObjects.TeamId team_id { get; }
        public JalvorixTeams.models.ValueObjects.ProjectId project_id { get; }
        public JalvorixTeams.models.ValueObjects.SceneId scene_id { get; }
        public JalvorixTeams.models.ValueObjects.AssetId asset_id { get; }
        public bool TriggerSceneSync { get; }

        /// <summary>
        /// The parameter order differs from the property order: triggerSceneSync comes before
        /// assetId, so passing an asset id by position also needs the flag, or a named argument.
        /// </summary>
        public RaiseSyncEventArgs(JalvorixTeams.models.ValueObjects.TeamId teamId,
            JalvorixTeams.models.ValueObjects.ProjectId projectId = null,
            JalvorixTeams.models.ValueObjects.SceneId sceneId = null,
            bool triggerSceneSync = false,
            JalvorixTeams.models.ValueObjects.AssetId assetId = null)
        {
            this.team_id = teamId;
            this.project_id = projectId;
            this.scene_id = sceneId;
            this.TriggerSceneSync = triggerSceneSync;
            this.asset_id = assetId;
        }
    }

    /// <summary>
    /// A parameterless instance has success false, error null and syncTimeInMillis 0, so a failure
    /// without an exception looks the same as an empty result.
    /// </summary>
    public class SyncingCompletedArgs : EventArgs
    {
        public SyncerType syncerType { get; }
        public long syncTimeInMillis { get; }
        public bool success { get; }
        public Exception error { get; }

        public SyncingCompletedArgs()
        {
        }

        /// <summary>
        /// Leaves success false, syncTimeInMillis 0 and syncerType at its default, so only error
        /// tells what happened.
        /// </summary>
        public SyncingCompletedArgs(Exception exception)
        {
            this.error = exception;
        }

        public SyncingCompletedArgs(SyncerType syncerType, long syncTimeInMillis, bool success, Exception error)
        {
            this.syncerType = syncerType;
            this.syncTimeInMillis = syncTimeInMillis;
            this.success = success;
            this.error = error;
        }
    }

    public class SyncingTeamCompletedArgs : EventArgs
    {
        /// <summary>
        /// Null when built with the parameterless constructor, which is how a run with no failure
        /// is reported.
        /// </summary>
        public Exception error { get; }

        public SyncingTeamCompletedArgs()
        {
        }

        public SyncingTeamCompletedArgs(Exception exception)
        {
            this.error = exception;
        }
    }

    public class SyncingDashboardCompletedArgs : EventArgs
    {
        /// <summary>
        /// Null when built with the parameterless constructor, which is how a run with no failure
        /// is reported.
        /// </summary>
        public Exception error { get; }

        public SyncingDashboardCompletedArgs()
        {
        }

        public SyncingDashboardCompletedArgs(Exception exception)
        {
            this.error = exception;
        }
    }

    public class SyncingSceneStartedArgs : EventArgs
    {
        public JalvorixTeams.models.ValueObjects.SceneId SceneId { get; }

        public SyncingSceneStartedArgs(JalvorixTeams.models.ValueObjects.SceneId sceneId)
        {
            this.SceneId = sceneId;
        }
    }

    /// <summary>
    /// The scene id lets a completion be matched to its SyncingSceneStartedArgs; error is null
    /// unless the caller passed an exception.
    /// </summary>
    public class SyncingSceneCompletedArgs : EventArgs
    {
        public JalvorixTeams.models.ValueObjects.SceneId SceneId { get; }
        public Exception error { get; }

        public SyncingSceneCompletedArgs(JalvorixTeams.models.ValueObjects.SceneId sceneId, Exception exception)
        {
            this.SceneId = sceneId;
            this.error = exception;
        }
    }

    public class SyncProgressEventArgs : EventArgs
    {
        public string /* nullable */ Title { get; }
        /// <summary>
        /// No range is enforced here; whatever value the reporter passes through is kept.
        /// </summary>
        public float Percent { get; }

        /// <summary>
        /// Chains to the two-argument constructor with a null title, so only the percent is
        /// reported.
        /// </summary>
        public SyncProgressEventArgs(float percent) : this(null, percent)
        {
        }

        public SyncProgressEventArgs(string /* nullable */ title, float percent)
        {
            this.Title = title;
            this.Percent = percent;
        }
    }

    public class ChangesEventArgs : EventArgs
    {
        public JalvorixTeams.models.ValueObjects.TeamId TeamId { get; }

        public ChangesEventArgs(JalvorixTeams.models.ValueObjects.TeamId teamId)
        {
            this.TeamId = teamId;
        }
    }

    public class SyncQueuedJob
    {
        private readonly Task _task;
        /// <summary>
        /// Null only for s_completedJob, whose setters therefore do nothing because of the
        /// null-conditional calls.
        /// </summary>
        private readonly TaskCompletionSource<object> /* nullable */ _taskCompletionSource;

        public JalvorixTeams.models.ValueObjects.TeamId TeamId { get; }
        public JalvorixTeams.models.ValueObjects.ProjectId ProjectId { get; }
        public JalvorixTeams.models.ValueObjects.SceneId SceneId { get; }

        /// <summary>
        /// Stays pending until one of the three internal setters runs; s_completedJob returns an
        /// already finished task.
        /// </summary>
        public Task EnqueuedTask => _task;

        internal void SetResult()
        {
            // TrySet calls keep the first outcome: SetResult followed by SetException leaves the
            // task successful, and the second call is ignored.
            this._taskCompletionSource?.TrySetResult(null);
        }

        internal void SetCanceled()
        {
            this._taskCompletionSource?.TrySetCanceled();
        }

        internal void SetException(Exception exception)
        {
            this._taskCompletionSource?.TrySetException(exception);
        }

        public SyncQueuedJob(
            JalvorixTeams.models.ValueObjects.TeamId teamId,
            JalvorixTeams.models.ValueObjects.ProjectId projectId,
            JalvorixTeams.models.ValueObjects.SceneId sceneId)
        {
            TeamId = teamId;
            ProjectId = projectId;
            SceneId = sceneId;
            // The source is created without options, so code awaiting EnqueuedTask may continue
            // inline on the thread that completes the job.
            _taskCompletionSource = new TaskCompletionSource<object>();
            _task = _taskCompletionSource.Task;
        }

        /// <summary>
        /// Leaves TeamId, ProjectId and SceneId null and gives no completion source, so this
        /// instance can never be cancelled or faulted.
        /// </summary>
        private SyncQueuedJob()
        {
            _task = Task.CompletedTask;
        }

        /// <summary>
        /// One shared instance for callers that need a job which is already done; awaiting it
        /// returns at once.
        /// </summary>
        internal static readonly SyncQueuedJob s_completedJob = new SyncQueuedJob();
    }

    /// <summary>
    /// Carries one dashboard sync request together with the job that reports its outcome.
    /// </summary>
    internal class SyncDashboardQueueData
    {
        public DashboardAPI DashboardAPI { get; }
        public JalvorixTeams.models.ValueObjects.TeamId teamId { get; }
        public JalvorixTeams.models.ValueObjects.ProjectId projectId { get; }
        public JalvorixTeams.models.ValueObjects.SceneId sceneId { get; }
        public bool TriggerSceneSync { get; }
        public SyncQueuedJob Job { get; }
        public SyncDashboardQueueData(DashboardAPI dashboardAPI, JalvorixTeams.models.ValueObjects.TeamId teamId, JalvorixTeams.models.ValueObjects.ProjectId projectId, JalvorixTeams.models.ValueObjects.SceneId sceneId, bool triggerSceneSync)
        {
            DashboardAPI = dashboardAPI;
            this.teamId = teamId;
            this.projectId = projectId;
            this.sceneId = sceneId;
            this.TriggerSceneSync = triggerSceneSync;
            // Each record gets its own job with the same ids, so two requests for the same scene
            // still complete separately.
            Job = new SyncQueuedJob(teamId, projectId, sceneId);
        }
    }

    internal class SyncSceneQueueData
    {
        public SceneAPI SceneAPI { get; }
        public JalvorixTeams.models.ValueObjects.TeamId teamId { get; }
        public JalvorixTeams.models.ValueObjects.ProjectId projectId { get; }
        public JalvorixTeams.models.ValueObjects.SceneId sceneId { get; }
        public bool TriggerSceneSync { get; }
        /// <summary>
        /// Defaults to false; it is set only when the caller asks for it at construction.
        /// </summary>
        public bool StopOnRemoteChanges { get; }
        /// <summary>
        /// Optional, so progress reporting must check for null before calling Report.
        /// </summary>
        public IProgress<SyncProgressEventArgs> /* nullable */ Progress { get; }
        public SyncQueuedJob Job { get; }

        public SyncSceneQueueData(SceneAPI sceneAPI, JalvorixTeams.models.ValueObjects.TeamId teamId, JalvorixTeams.models.ValueObjects.ProjectId projectId, JalvorixTeams.models.ValueObjects.SceneId sceneId, bool triggerSceneSync, bool stopOnRemoteChanges = false, IProgress<SyncProgressEventArgs> /* nullable */ progress = null)
        {
            SceneAPI = sceneAPI;
            this.teamId = teamId;
            this.projectId = projectId;
            this.sceneId = sceneId;
            this.TriggerSceneSync = triggerSceneSync;
            this.StopOnRemoteChanges = stopOnRemoteChanges;
            // The job is made before Progress is set, but neither depends on the other.
            Job = new SyncQueuedJob(teamId, projectId, sceneId);
            this.Progress = progress;
        }
    }

}

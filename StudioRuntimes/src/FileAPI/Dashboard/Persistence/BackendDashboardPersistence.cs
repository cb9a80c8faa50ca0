/*
 * Backs the dashboard with a remote session. LoadData fetches a team's projects with their scenes,
 * drops any project or scene whose team differs, and refills the one shared dashboardData object
 * while reporting progress. Most create, update and delete calls check the team and then forward
 * to the session, with deletes sent as updates flagged true. The Mark...Deleted methods send a
 * flagged copy first and mark the caller's object only after that call completes. Rename and
 * MarkProjectAndSceneAsModified throw NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BeldaRel;
using JalvorixTeams.models;
using JalvorixTeams.models.assets;
using JalvorixTeams.models.inputs;
using JalvorixTeams.models.ValueObjects;
using StudioRuntimes.Syncing;
using Serilog;

namespace StudioRuntimes.FileAPI.Dashboard.Persistence
{
	public class BackendDashboardPersistence : IDashboardPersistence, IDisposable
	{
		/// <summary>
		/// LoadData and UpdateSampleScenes clear and refill this same instance, so callers holding
		/// it see the new contents after each load.
		/// </summary>
		public DashboardData dashboardData { get; } = new DashboardData();

		/// <summary>
		/// Cached for the process; it holds the logger and session captured when it was first
		/// built.
		/// </summary>
		private static IDashboardPersistenceFactory s_dashboardPersistenceFactoryInstance = null;
		private readonly ILogger _logger;
		private readonly Session _session;

		public static IDashboardPersistenceFactory GetFactory(ILogger logger, Session session)
		{
			// Builds the factory only on the first call. Later calls return it unchanged even when
			// given a different logger or session, so every persistence it creates uses the first
			// pair, and its teamId argument is not used.
			return s_dashboardPersistenceFactoryInstance ??
				   (s_dashboardPersistenceFactoryInstance =
					   new DelegateDashboardPersistenceFactory<BackendDashboardPersistence>(
						   teamId => Task.FromResult(new BackendDashboardPersistence(logger, session))));
		}

		public BackendDashboardPersistence(ILogger logger, Session session)
		{
			_logger = logger.ForContext<BackendDashboardPersistence>();
			_session = session;
		}

		public void Dispose()
		{
		}

		public async Task<DashboardData> LoadData(TeamId teamId, IProgress<float> progress)
		{
			_logger.Information("Getting list of projects with scenes");
			var projectsWithScenes = await _session.ListProjectsWithScenes(teamId);
			_logger.Information("{numberOfProjects} projects fetched.", projectsWithScenes.Count);
			// The session may return projects of other teams, so only those matching teamId are
			// kept before anything is stored.
			if (projectsWithScenes.Any(x => x.TeamId != teamId))
			{
				_logger.Debug($"[VALIDATION] There are projects from other teams.");
				_logger.Debug($"[VALIDATION] Skipping projects from other teams.");
				projectsWithScenes = projectsWithScenes.Where(x => x.TeamId == teamId).ToList();
			}

			progress?.Report(0.2f);
			var progressStep = 0.4f / projectsWithScenes.Count + 1;
			var progressValue = 0.2f;
			progress?.Report(progressValue);

			// Clearing first means a repeat load starts from empty instead of adding to the
			// earlier results.
			dashboardData.Clear();
			dashboardData.projects.AddRange(projectsWithScenes.Select(RmpProject.FromDTO));
			// Spreads 0.3 of the bar across projects. With 3 projects the step is 0.1, so reports
			// run 0.2, 0.3, 0.4, 0.5 and then 1. With no projects the loop never runs and only 0.2
			// and 1 are reported.
			progressStep = 0.3f / dashboardData.projects.Count;
			foreach (var projectWithScene in projectsWithScenes)
			{
				var projectScenes = projectWithScene.Scenes;
				// Scenes are filtered by team separately for each project, even when the project
				// itself matched.
				if (projectWithScene.Scenes.Any(x => x.team_id != teamId))
				{
					_logger.Debug("[VALIDATION] There are scenes from other teams for project: {project}.", projectWithScene.ProjectId);
					_logger.Debug("[VALIDATION_FIX] Ignoring scenes from other teams.");
					projectScenes = projectWithScene.Scenes.Where(x => x.team_id == teamId).ToList();
				}

				_logger.Verbose("Adding {NumberOfScenes} scenes to project {ProjectId}", projectScenes.Count, projectWithScene.ProjectId);
				foreach (var scene in projectScenes)
				{
					_logger.Verbose(" ... adding scene {@Scene}", scene);
				}
				// Scenes are keyed by project id and wrapped in an EventList.
				dashboardData.projectScenes.Add(projectWithScene.ProjectId, new Entities.Abstractions.Generics.EventList<RmpScene>(projectScenes));

				progressValue += progressStep;
				progress?.Report(progressValue);
			}

			progress?.Report(1);
			return dashboardData;
		}

		public Task<RmpProject> CreateProject(TeamId teamId, RmpProject project)
		{
			// Each team-checked method throws before the session is called, so nothing is sent for
			// a mismatched team.
			if (project.team_id != teamId) throw new InvalidOperationException("Team mismatch");
			return _session.CreateProject(teamId, project, true);
		}

		public async Task DeleteProject(TeamId teamId, RmpProject rmpProject)
		{
			if (rmpProject.team_id != teamId)
				throw new InvalidOperationException("Team mismatch");
			// Deletion goes through UpdateProject with the flag set to true; UpdateProject below
			// sends false.
			await _session.UpdateProject(teamId, rmpProject, true);
		}

		public Task<RmpScene> CreateScene(TeamId teamId, ProjectId projectId, RmpScene rmpScene)
		{
			if (rmpScene.team_id != teamId) throw new InvalidOperationException("Team mismatch");
			return _session.CreateScene(teamId, rmpScene, true);
		}

		public async Task DeleteScene(TeamId teamId, RmpScene scene)
		{
			if (scene.team_id != teamId)
				throw new InvalidOperationException("Team mismatch");
			await _session.UpdateScene(scene, true);
		}

		public Task UpdateProject(TeamId teamId, RmpProject rmpProject)
		{
			if (rmpProject.team_id != teamId) throw new InvalidOperationException("Team mismatch");
			return _session.UpdateProject(teamId, rmpProject, false);
		}

		public Task UpdateScene(RmpScene rmpScene)
		{
			// Unlike the other update and delete methods, this one does no team check.
			return _session.UpdateScene(rmpScene, false);
		}

		public async Task<RmpCopySampleAssetsResult> CopySampleScene(TeamId teamId, RmpScene scene)
		{
			// A null target project is passed to the session, whereas CopySampleSceneToProject
			// passes a chosen one.
			return await _session.CopySampleAssetsToNewScene(teamId, targetProjectId: null, scene.scene_id);
		}

		public async Task<RmpCopySampleAssetsResult> CopySampleSceneToProject(TeamId teamId, ProjectId targetProjectId, RmpScene scene)
		{
			return await _session.CopySampleAssetsToNewScene(teamId, targetProjectId, scene.scene_id);
		}

		public string GetThumbnailURLForScene(TeamId teamId, ProjectId projectId, SceneId sceneId)
		{
			// Only the scene id reaches the session; teamId and projectId do not affect the URL.
			return _session.GetThumbnailURLForScene(sceneId);
		}

		public Task<byte[]> DownloadFileFromUrlAsync(string fileUrl, CancellationToken cancellationToken)
		{
			// The download is queued without the session's access token.
			return _session.assetDownloader.EnqueueDownloadFileFromUrlAsync(fileUrl, cancellationToken, useSessionAccessToken: false);
		}

		public Task<RmpProjectSceneThumbnail> UploadSceneThumbnailAsync(TeamId teamId, ProjectId projectId, SceneId sceneId, byte[] buffer)
		{
			// The image bytes are sent as a Base64 string, marked as a scene thumbnail.
			return _session.teamApi.UploadSceneOrProjectThumbnail(new RmpProjectSceneThumbnailInput()
			{
				project_id = projectId,
				scene_id = sceneId,
				is_scene_thumb = true,
				team_id = teamId,
				base64_string = Convert.ToBase64String(buffer)
			}, fromUi: true);
		}

		public Task RenameProject(RmpProject project, string projectName) => throw new NotSupportedException();

		public async Task MarkProjectDeleted(RmpProject project)
		{
			// Copy the project before updating it.
			var projectToDelete = new RmpProject();
			// The session receives a separate copy, so if the update throws, the caller's project
			// is left unmarked.
			projectToDelete.UpdateFrom(project);
			projectToDelete.SetDeleted(true);
			projectToDelete.last_modified = TimestampHelper.GetUnixNow();

			await _session.UpdateProject(projectToDelete.team_id, projectToDelete, true);

			// Update the original project last modified time.
			project.last_modified = projectToDelete.last_modified;
			// Done only after the await succeeds, keeping the caller's object in step with what
			// was sent.
			project.SetDeleted(true);
		}

		public Task MarkProjectAndSceneAsModified(RmpProject project, RmpScene scene) => throw new NotSupportedException();
		public Task RenameScene(RmpScene scene, string sceneName) => throw new NotSupportedException();

		public async Task MarkSceneDeleted(RmpScene scene)
		{
			// Copy the scene before updating it.
			var sceneToDelete = new RmpScene();
			// As with projects, a copy is sent and the original is marked only after UpdateScene
			// completes.
			sceneToDelete.UpdateFrom(scene);
			sceneToDelete.SetDeleted(true);
			sceneToDelete.last_modified = TimestampHelper.GetUnixNow();

			await _session.UpdateScene(sceneToDelete, true);

			// Update the original scene last modified time.
			scene.last_modified = sceneToDelete.last_modified;
			scene.SetDeleted(true);
		}

		public void UpdateSampleScenes(List<RmpScene> sampleScenes)
		{
			// Replaces the whole list rather than merging, so scenes left out of the argument are
			// dropped.
			dashboardData.sampleScenes.Clear();
			dashboardData.sampleScenes.AddRange(sampleScenes);
		}
	}
}

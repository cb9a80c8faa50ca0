/*
 * Wraps an async callback as an IScenePersistenceFactory; Create passes the team, project and
 * scene ids unchanged to the callback and returns its T result as IScenePersistence.
 */
using System;
using System.Threading.Tasks;
using JalvorixTeams.models.ValueObjects;
using StudioRuntimes.FileAPI.Scene.Persistence;

namespace StudioRuntimes
{
	public class DelegateScenePersistenceFactory<T>
		: IScenePersistenceFactory
		where T : IScenePersistence
	{
		public delegate Task<T> CreateCallback(
			TeamId teamId,
			ProjectId projectId,
			SceneId sceneId
		);

		private readonly CreateCallback _callback;
		
		public DelegateScenePersistenceFactory(
			CreateCallback callback
		)
		{
			// A null callback fails here, at construction, rather than later at the first Create
			// call.
			_callback = callback ?? throw new ArgumentNullException(nameof(callback));
		}

		public async Task<IScenePersistence> Create(
			TeamId teamId,
			ProjectId projectId,
			SceneId sceneId
		) =>
			await _callback(teamId, projectId, sceneId);
	}
}
